/*
 * Describes one HTML tag by its name, attributes and trailing slash. HasAttribute needs Attributes
 * to be assigned and matches names with the dictionary's own comparer.
 */
namespace GarraNor.HTMLParser
{
    using System.Collections.Generic;

    public class HtmlTag
    {
        public string Name { get; set; }

        public Dictionary<string, string> Attributes { get; set; }

        public bool TrailingSlash { get; set; }

        public bool HasAttribute(string name)
        {
            return Attributes.ContainsKey(name);
        }
    }
}
