/*
 * Builds, once per process, a read-only list of every valid environment, creating one candidate
 * per web.config path of each IIS application.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brironix.BraraLia.EnvironmentDetection
{
    public static class E10Environments
    {
        public static IList<E10Environment> All => LazyEnvironmentList.Value;

        static Lazy<IList<E10Environment>> LazyEnvironmentList { get; } = new Lazy<IList<E10Environment>>(() => AllEnvironments().ToList().AsReadOnly());

        static IEnumerable<E10Environment> AllEnvironments()
        {
            foreach (var application in IisApplications.All())
            {
                foreach (var webConfigPath in application.WebConfigPaths)
                {
                    var environment = new E10Environment(application.Name, webConfigPath);
                    // Checking validity loads each config file and connection string right away.
                    // An application with several config paths can yield several environments
                    // sharing one name.
                    if (environment.IsValid)
                    {
                        yield return environment;
                    }
                }
            }
        }
    }
}
