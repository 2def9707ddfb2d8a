using System.IO;
using Xunit;

// Several tests read the process-wide ExceptionHandled event and WINDIR, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brironix.BraraLia.EnvironmentDetection.Tests
{
    static class TestFiles
    {
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>Writes a web.config holding the given elements and returns its path.</summary>
        public static string WebConfig(string elements, string folder = null)
        {
            var path = Path.Combine(Directory.CreateDirectory(folder ?? NewFolder()).FullName, "web.config");
            File.WriteAllText(path, $"<configuration>{elements}</configuration>");
            return path;
        }

        public static string ErpContext(string providerConnectionString) =>
            $"<connectionStrings><add name=\"ErpContext\" connectionString=\"metadata=res://*/;provider=System.Data.SqlClient;provider connection string=&quot;{providerConnectionString}&quot;\" /></connectionStrings>";
    }
}
