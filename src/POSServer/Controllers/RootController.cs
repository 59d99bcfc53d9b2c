/*
 * Serves a small HTML page at the site root that links to the Swagger documentation, hidden from
 * the API explorer.
 */
using Microsoft.AspNetCore.Mvc;

namespace POSServer.Controllers
{
    [ApiController]
    [Route("/")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class RootController : ControllerBase
    {
        [HttpGet]
        [HttpHead]
        public IActionResult Index() =>
            Content("Open the <a href=\"/swagger\">Swagger</a> documentation", "text/html");
    }
}
