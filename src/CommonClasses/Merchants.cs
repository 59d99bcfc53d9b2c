/*
 * Holds a list of merchants, each with an id and a name.
 */
namespace CommonClasses
{
    public class Merchant
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class Merchants
    {
        public Merchant[] merchants { get; set; }
    }
}
