/*
 * Holds the product-name prefixes that SqlUtils matches against the first line of @@version to
 * shorten the reported server version.
 */
namespace Brironix.BraraLia.EnvironmentDetection
{
    using System.Collections.Generic;

    internal static class KnownSqlDatabaseVersions
    {
        public static IList<string> All { get; }
            = new[] {
                "Microsoft SQL Server 2000",
                "Microsoft SQL Server 2005",
                "Microsoft SQL Server 2008",
                "Microsoft SQL Server 2012",
                "Microsoft SQL Server 2014",
                "Microsoft SQL Server 2016",
                "Microsoft SQL Server 2017",
            };
    }
}
