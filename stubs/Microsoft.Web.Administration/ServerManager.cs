// Stand-in for IIS's Microsoft.Web.Administration assembly, which no package registry serves: it
// reads config/applicationHost.config beside its own dll, as IIS keeps it, and has only the members
// that the library calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public IList<Site> Sites { get; }

        public ServerManager()
        {
            var directory = Path.GetDirectoryName(typeof(ServerManager).Assembly.Location);
            Sites = XDocument.Load(Path.Combine(directory, "config", "applicationHost.config"))
                .Descendants("sites").Elements("site")
                .Select(site => new Site(site))
                .ToList();
        }

        /// <summary>Disposable as IIS's is; the configuration is read whole, so nothing is held open.</summary>
        public void Dispose()
        {
        }
    }

    public class Site
    {
        public IList<Application> Applications { get; }

        internal Site(XElement site) => Applications = site.Elements("application")
            .Select(application => new Application(application))
            .ToList();
    }

    public class Application
    {
        public string ApplicationPoolName { get; }
        public IList<VirtualDirectory> VirtualDirectories { get; }

        internal Application(XElement application)
        {
            ApplicationPoolName = (string)application.Attribute("applicationPool");
            VirtualDirectories = application.Elements("virtualDirectory")
                .Select(virtualDirectory => new VirtualDirectory(virtualDirectory))
                .ToList();
        }
    }

    public class VirtualDirectory
    {
        /// <summary>As written in the configuration, variables such as %SystemDrive% unexpanded.</summary>
        public string PhysicalPath { get; }

        internal VirtualDirectory(XElement virtualDirectory) => PhysicalPath = (string)virtualDirectory.Attribute("physicalPath");
    }
}
