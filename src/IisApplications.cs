/*
 * Lists the IIS applications on the local machine, each with its application pool name and the
 * web.config files that exist under its virtual directories. Microsoft.Web.Administration is
 * loaded at runtime from the Windows inetsrv folder and used through dynamic, so there is no
 * compile-time reference to it. If that DLL is absent, All yields nothing. Results are produced
 * lazily, so the ServerManager exists only while a caller enumerates All.
 */
namespace Brironix.BraraLia.EnvironmentDetection
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    internal static class IisApplications
    {
        private static Assembly MicrosoftWebAdministration { get { return LazyMicrosoftWebAdministration.Value; } }

        public static IEnumerable<IisApplication> All()
        {
            if (MicrosoftWebAdministration != null)
            {
                // The ServerManager is disposed when enumeration finishes or the caller stops
                // early.
                using (dynamic serverManager = NewServerManager())
                {
                    foreach (dynamic site in serverManager.Sites)
                    {
                        foreach (dynamic application in site.Applications)
                        {
                            // The path sequence is lazy too, so the File.Exists checks run only
                            // when the consumer enumerates it.
                            yield return new IisApplication(
                                application.ApplicationPoolName,
                                WebConfigPathsOf(application));
                        }
                    }
                }
            }
        }

        private static object NewServerManager()
        {
            var serverManagerType = MicrosoftWebAdministration.GetType("Microsoft.Web.Administration.ServerManager");
            var serverManagerConstructor = serverManagerType.GetConstructor(Type.EmptyTypes);
            // Calls the public parameterless constructor found by reflection.
            return serverManagerConstructor.Invoke(new object[0]);
        }

        private static IEnumerable<string> WebConfigPathsOf(dynamic application)
        {
            foreach (var virtualDirectory in application.VirtualDirectories)
            {
                // PhysicalPath can hold variables such as %SystemDrive%, which must be expanded
                // before the file check.
                var webConfigPath = Path.Combine(
                    Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath),
                    "web.config");
                // Directories without a web.config are skipped, so an application can yield an
                // empty list.
                if (File.Exists(webConfigPath))
                {
                    yield return webConfigPath;
                }
            }
        }

        /// <summary>
        /// The true argument makes initialisation thread-safe. A missing DLL gives null, which All
        /// checks.
        /// </summary>
        private static Lazy<Assembly> LazyMicrosoftWebAdministration { get; }
            = new Lazy<Assembly>(() => File.Exists(MicrosoftWebAdministrationPath) ? Assembly.LoadFrom(MicrosoftWebAdministrationPath) : null, true);

        private static string MicrosoftWebAdministrationPath { get; }
            = Environment.ExpandEnvironmentVariables(@"%WINDIR%\System32\inetsrv\Microsoft.Web.Administration.dll");
    }
}
