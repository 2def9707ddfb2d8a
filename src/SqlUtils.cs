/*
 * Runs queries against a SQL Server connection string and reads single values from the results.
 * ExecuteQuery opens a fresh connection for each call and fills a DataSet. The other methods read
 * the first cell of its first table.
 */
namespace Brironix.BraraLia.EnvironmentDetection
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    internal static class SqlUtils
    {
        public static string DbNameFrom(string connectionString)
        {
            return new SqlConnectionStringBuilder(connectionString).InitialCatalog;
        }

        public static bool IsForBrironixUnicodeDb(string connectionString)
        {
            var resultSet = ExecuteQuery(connectionString, "SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Company' AND COLUMN_NAME = 'Company'");
            // Throws when there is no Company.Company column, because then no row exists.
            var dataTypeName = (string)resultSet.Tables[0].Rows[0][0];
            // A case-insensitive match, so NVARCHAR or nvarchar both count as Unicode.
            return dataTypeName.StartsWith("nvarchar", StringComparison.InvariantCultureIgnoreCase);
        }

        public static string SqlServerVersionFor(string connectionString)
        {
            var resultSet = ExecuteQuery(connectionString, "SELECT @@version");
            var versionText = (string)resultSet.Tables[0].Rows[0][0];
            // @@version spans several lines, and only the first is kept.
            var firstLine = versionText.Split('\r', '\n')[0];
            // For example, "Microsoft SQL Server 2016 (SP1)…" becomes "Microsoft SQL Server 2016".
            // Unrecognised versions return the whole first line.
            return KnownSqlDatabaseVersions.All.FirstOrDefault(version => firstLine.StartsWith(version)) ?? firstLine;
        }

        public static DataSet ExecuteQuery(string connectionString, string commandText)
        {
            var dataSet = new DataSet();
            using (var sqlConnection = new SqlConnection(connectionString))
            {
                sqlConnection.Open();

                using (var sqlCommand = new SqlCommand(commandText, sqlConnection))
                {
                    // A value of zero means the command waits without limit.
                    sqlCommand.CommandTimeout = 0;
                    new SqlDataAdapter(sqlCommand).Fill(dataSet);
                }

                sqlConnection.Close();
            }
            return dataSet;
        }
    }
}
