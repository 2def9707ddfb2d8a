/*
 * Pairs an IIS application's name with its web.config paths, copied into a read-only list when
 * constructed.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brironix.BraraLia.EnvironmentDetection
{
    class IisApplication
    {
        public string Name { get; }
        public IList<string> WebConfigPaths { get; }

        public IisApplication(string name, IEnumerable<string> webConfigPaths)
        {
            Name = name;
            WebConfigPaths = webConfigPaths.ToList().AsReadOnly();
        }
    }
}
