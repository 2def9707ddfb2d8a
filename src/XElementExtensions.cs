/*
 * Finds descendant elements by local name alone, so elements match whatever XML namespace they
 * carry.
 */
namespace Brironix.BraraLia.EnvironmentDetection
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    internal static class XElementExtensions
    {
        public static IEnumerable<XElement> DescendantsOfType(this XElement self, string type)
        {            
            return self.Descendants().Where(descendant => descendant.Name.LocalName == type);
        }
    }
}
