/*
 * Configures the ASP.NET Core host: ConfigureServices registers CORS, MVC with Newtonsoft JSON,
 * Swagger generation and a TCP server, and Configure builds the request pipeline and starts that
 * server. The runtime calls ConfigureServices before Configure, which matters because the
 * TcpServer is created in the first and started in the second through a shared field. The Swagger
 * document name and the UI endpoint path both come from _version, so they must stay in step.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Swashbuckle.AspNetCore.Filters;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;
using System.Reflection;
using CommonClasses;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using POSServer;
using POSServer.Controllers;
using POSServer.DMS.Swager.Filters.Documents;
using POSServer.ScalesServer;
using POSServer.Servers.TcpServer;
using POSServer.Servers.WebSocketServer;
using POSServer.Swagger;
using ProtocolType = CommonClasses.ProtocolType;
namespace POSServer
{
    internal class Startup
    {
        private readonly string _title = "Contoso PayLink API";
        private readonly string _version = "v1";
        /// <summary>
        /// Set in ConfigureServices and read in Configure. The same instance is registered as a
        /// singleton, so injected consumers and the started server are one object.
        /// </summary>
        private TcpServer tcpSocketServer;

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            // Replaces the field initializer's title with one built from the application name, so
            // the Swagger title follows the running app.
            _title = "Contoso " + CommonClasses.AppEnvironment.AppEnvironment.Get<CommonClasses.AppEnvironment.AppInfo>().Name;


        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Lets code in the pipeline do blocking reads and writes on request and response
            // bodies, which Kestrel rejects by default.
            services.Configure<KestrelServerOptions>(options => { options.AllowSynchronousIO = true; /* не для stream! */ });
            services.AddRouting(options => options.LowercaseUrls = true);

            services.AddCors(options =>
            {
                options.AddPolicy("OpenCors",
                    builder =>
                    {
                        builder.AllowAnyOrigin()
                            .AllowAnyHeader()
                            .AllowAnyMethod();
                    });
            });

            services.AddSingleton<ScalesService>();
            // Listens on all IPv4 interfaces, with the configured port value cast to int.
            tcpSocketServer = new TcpServer("0.0.0.0", (int)Program.POSConfig.TcpSocketPort);
            services.AddSingleton(tcpSocketServer);
            // Endpoint routing has to be off because the pipeline uses UseMvc.
            services.AddMvc(options =>
            {
                // Важно: отключаем Endpoint маршрутизацию для обычных контроллеров.
                options.EnableEndpointRouting = false;
                // Order int.MinValue puts this validation filter ahead of filters with any higher
                // order value.
                options.Filters.Add<ValidationFilterAttribute>(int.MinValue);
            })
                .SetCompatibilityVersion(CompatibilityVersion.Version_2_2)
                .AddNewtonsoftJson(options =>
                {
                    // Enums are written as camelCase strings and property names as camelCase.
                    options.SerializerSettings.Converters.Add(new StringEnumConverter { CamelCaseText = true });
                    options.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                });

            services.AddOptions();

            CommonClasses.AppEnvironment.AppInfo serviceInfo = CommonClasses.AppEnvironment.AppEnvironment.Get<CommonClasses.AppEnvironment.AppInfo>();
            string xmlFilename = serviceInfo.Name + ".xml";
            services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc(_version ?? "", new OpenApiInfo
                {
                    Version = _version ?? "",
                    Title = _title ?? "",
                    Description = $"{serviceInfo.Name} ({serviceInfo.Version})<BR>Build : {serviceInfo.BuildDate}"
                });

                // The XML documentation file is expected next to the binaries and is named after
                // the application, for example MyApp.xml for an app named MyApp.
                options.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, xmlFilename));
                options.UseOneOfForPolymorphism();
                options.SchemaFilter<EnumFilter>();
                options.SchemaFilter<JsonConnectParamsSchemaFilter>();
                options.SchemaFilter<JsonIgnoreSchemaFilter>();
                options.DocumentFilter<RemoveSchemaFilter>();
                options.DocumentFilter<AppEnvironmentSchema>();
                options.OperationFilter<SwaggerRequestBodyWithModelAttributeFilter>();
                options.ExampleFilters();
            });

            // Example providers are found by scanning this assembly. If some of its types fail to
            // load, each loader error and the index of each failed type are printed, and the
            // exception is then rethrown so startup still stops.
            try
            {
                services.AddSwaggerExamplesFromAssemblyOf<Program>();
            }
            catch (ReflectionTypeLoadException ex)
            {
                Console.WriteLine("=== ReflectionTypeLoadException ===");
                foreach (var le in ex.LoaderExceptions)
                {
                    Console.WriteLine("Loader exception: " + le?.Message);
                    Console.WriteLine(le.ToString());
                    if (le is FileNotFoundException fnf && !string.IsNullOrEmpty(fnf.FusionLog))
                    {
                        Console.WriteLine("FusionLog: " + fnf.FusionLog);
                    }
                }

                // ReflectionTypeLoadException.Types holds null where a type failed to load. With
                // Types { A, null, B, null } this prints indices 1 and 3.
                var typeIndices = ex.Types?
                    .Select((t, i) => new { t, i })
                    .Where(x => x.t == null)
                    .Select(x => x.i)
                    .ToArray() ?? Array.Empty<int>();
                foreach (var idx in typeIndices)
                    Console.WriteLine($"Тип не завантажився. Індекс = {idx}");

                throw;
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            // CORS comes first so that responses from the later middleware, including static
            // files, get the OpenCors headers.
            app.UseCors("OpenCors");

            app.UseStaticFiles();
            app.UseMiddleware<ControllerLogMiddleware>();
            // The developer page shows exception details only in the Development environment.
            // Elsewhere, errors are re-executed at /Error.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
            }

            // Registered before UseMvc so that requests reaching controllers can already be
            // upgraded. Keep-alive pings go every 60 seconds, and the receive buffer is 10 * 1024
            // = 10240 bytes.
            app.UseWebSockets(new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromSeconds(60),
                ReceiveBufferSize = 10 * 1024
            });

            // The TCP server starts on the thread pool and its task is discarded, so Configure
            // returns without waiting for it to listen.
            _ = Task.Run(() => tcpSocketServer.StartAsync());

            app.UseMvc();



            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                // The path uses the same _version as SwaggerDoc, e.g. /swagger/v1/swagger.json,
                // and the label reads as the title followed by (v1).
                c.SwaggerEndpoint($"/swagger/{_version}/swagger.json", _title + " (" + _version + ")");
            });
        }
    }
}
