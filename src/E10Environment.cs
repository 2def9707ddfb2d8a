/*
 * Describes one installation found through a web.config path: its directory, config document,
 * database connection, assembly folders, version, license settings and report server URL. The
 * constructor does no work. Each value is a Lazy computed on first read and cached, and the
 * factories chain, so reading Version loads the config, splits its assembly folders and probes
 * them for a versioned DLL. Failures reading the path, the XML, the connection string or the DLL
 * are reported through EnvironmentDetectionEvents and become null, while a missing version throws.
 */
using System.Xml.Linq;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Data.EntityClient;

namespace Brironix.BraraLia.EnvironmentDetection
{
    public class E10Environment
    {
        public string Name { get; }

        /// <summary>
        /// Order matters: &amp;&amp; stops at a null WebConfigFile before ConnectionString is read,
        /// because the connection-string factory dereferences the document's Root. Reading this
        /// property loads the XML file.
        /// </summary>
        internal bool IsValid => ServerDirectory != null
            && WebConfigFile != null
            && ConnectionString != null;

        public string ServerDirectory => LazyServerDirectory.Value;
        Lazy<string> LazyServerDirectory { get; }

        public XDocument WebConfigFile => LazyWebConfigFile.Value;
        Lazy<XDocument> LazyWebConfigFile { get; }

        public string ConnectionString => LazyConnectionString.Value;
        Lazy<string> LazyConnectionString { get; }

        public IList<string> AssemblyFileSystem => LazyAssemblyFileSystem.Value;
        Lazy<IList<string>> LazyAssemblyFileSystem { get; }

        public IList<string> ExternalsStorage => LazyExternalsStorage.Value;
        Lazy<IList<string>> LazyExternalsStorage { get; }

        public string VersionOrNull => LazyVersionOrNull.Value;
        Lazy<string> LazyVersionOrNull { get; }

        public string Version => LazyVersion.Value;
        Lazy<string> LazyVersion { get; }

        public LicenseSource LicenseSource => LazyLicenseSource.Value;
        Lazy<LicenseSource> LazyLicenseSource { get; }

        public string LicenseFolder => LazyLicenseFolder.Value;
        Lazy<string> LazyLicenseFolder { get; }

        public string DbName => LazyDbName.Value;
        Lazy<string> LazyDbName { get; }

        public bool HasUnicodeDb => LazyHasUnicodeDb.Value;
        Lazy<bool> LazyHasUnicodeDb { get; }

        public string SqlServerVersion => LazySqlServerVersion.Value;
        Lazy<string> LazySqlServerVersion { get; }

        public string SSRSUrl => LazySSRSBaseUrl.Value;
        Lazy<string> LazySSRSBaseUrl { get; }

        public E10Environment(string name, string webConfigPath)
        {
            Name = name;

            // Only the path is captured in the closures; nothing touches the disk until a property
            // is read.
            LazyServerDirectory = new Lazy<string>(() => ServerDirectoryOrNullFrom(webConfigPath));
            LazyWebConfigFile = new Lazy<XDocument>(() => WebConfigFileOrNullFrom(webConfigPath));
            LazyConnectionString = new Lazy<string>(() => ConnectionStringOrNullFrom(WebConfigFile));
            LazyAssemblyFileSystem = new Lazy<IList<string>>(() => AssemblyFileSystemFrom(WebConfigFile));
            LazyExternalsStorage = new Lazy<IList<string>>(() => ExternalsStorageFrom(WebConfigFile));
            LazyVersionOrNull = new Lazy<string>(() => VersionOrNullFrom(AssemblyFileSystem));
            // Lazy caches an exception thrown by its factory. Once the version can't be found,
            // every read of Version rethrows, and so does every read of LicenseSource, which needs
            // it.
            LazyVersion = new Lazy<string>(() => ValidatedVersionFrom(VersionOrNull, Name));
            LazyLicenseSource = new Lazy<LicenseSource>(() => LicenseSourceFrom(WebConfigFile, Version));
            LazyLicenseFolder = new Lazy<string>(() => LicenseFolderFrom(WebConfigFile, ServerDirectory));
            // These three are passed ConnectionString as is, null included, so they belong to
            // environments that passed IsValid.
            LazyDbName = new Lazy<string>(() => SqlUtils.DbNameFrom(ConnectionString));
            LazyHasUnicodeDb = new Lazy<bool>(() => SqlUtils.IsForBrironixUnicodeDb(ConnectionString));
            LazySqlServerVersion = new Lazy<string>(() => SqlUtils.SqlServerVersionFor(ConnectionString));
            LazySSRSBaseUrl = new Lazy<string>(() => SSRSUrlStringOrNullFrom(WebConfigFile));
        }

        string ServerDirectoryOrNullFrom(string webConfigPath)
        {
            try
            {
                // Returns null for a root path such as C:\ as well as when the path is rejected;
                // either way the environment is invalid.
                return Path.GetDirectoryName(webConfigPath);
            }
            catch (Exception exception)
            {
                EnvironmentDetectionEvents.RaiseExceptionHandledEvent(exception);
                return null;
            }
        }

        XDocument WebConfigFileOrNullFrom(string webConfigPath)
        {
            try
            {
                // A missing file or malformed XML is reported and yields null, which IsValid
                // treats as invalid.
                return XDocument.Load(webConfigPath);
            }
            catch (Exception exception)
            {
                EnvironmentDetectionEvents.RaiseExceptionHandledEvent(exception);
                return null;
            }
        }

        /// <summary>
        /// Takes the ErpContext entry and keeps only its inner provider connection string. Entries
        /// lacking the attribute or failing to parse are skipped, so a later matching entry can
        /// still win.
        /// </summary>
        string ConnectionStringOrNullFrom(XDocument webConfigFile) => webConfigFile.Root
            .DescendantsOfType("connectionStrings")
            .SelectMany(node => node.DescendantsOfType("add"))
            .Where(node => node.Attribute("name")?.Value == "ErpContext")
            .Select(node => node.Attribute("connectionString")?.Value)
            .Where(@string => @string != null)
            .Select(ProviderConnectionStringOrNull)
            .Where(@string => @string != null)
            .FirstOrDefault();

        /// <summary>
        /// The key match is case-sensitive, and the result is null when no such setting exists.
        /// </summary>
        string SSRSUrlStringOrNullFrom(XDocument webConfigFile) => webConfigFile.Root
            .DescendantsOfType("appSettings")
            .SelectMany(node => node.DescendantsOfType("add"))
            .Where(node => node.Attribute("key")?.Value == "SSRSBaseURL")
            .Select(node => node.Attribute("value")?.Value)
            .Where(value => value != null)
            .FirstOrDefault();

        string ProviderConnectionStringOrNull(string entityConnectionString)
        {
            try
            {
                // The builder throws on text that isn't a well-formed entity connection string;
                // that is reported and mapped to null so the caller's filter drops it.
                return new EntityConnectionStringBuilder(entityConnectionString).ProviderConnectionString;
            }
            catch (Exception exception)
            {
                EnvironmentDetectionEvents.RaiseExceptionHandledEvent(exception);
                return null;
            }
        }

        /// <summary>
        /// Every AssemblyFileSystem value is split on semicolons and flattened in document order.
        /// Empty pieces are kept, so "C:\a;C:\b;" gives three entries, the last one empty.
        /// </summary>
        IList<string> AssemblyFileSystemFrom(XDocument webConfigFile) => webConfigFile.Root
            .DescendantsOfType("appSettings")
            .SelectMany(node => node.DescendantsOfType("add"))
            .Where(node => node.Attribute("key")?.Value == "AssemblyFileSystem")
            .Select(node => node.Attribute("value")?.Value)
            .Where(value => value != null)
            .SelectMany(value => value.Split(';'))
            .ToList();

        /// <summary>
        /// Uses the same split, but only externalsStorage nodes whose provider is FileSystem count.
        /// </summary>
        IList<string> ExternalsStorageFrom(XDocument webConfigFile) => webConfigFile.Root
            .DescendantsOfType("customizationSettings")
            .SelectMany(node => node.DescendantsOfType("externalsStorage"))
            .Where(node => node.Attribute("provider")?.Value == "FileSystem")
            .Select(node => node.Attribute("settings")?.Value)
            .Where(value => value != null)
            .SelectMany(value => value.Split(';'))
            .ToList();

        /// <summary>
        /// Select is lazy, so FirstOrDefault stops at the first folder yielding a version and later
        /// folders are never probed. The result is null when none does, including for an empty
        /// list.
        /// </summary>
        string VersionOrNullFrom(IList<string> assemblyFileSystem) => assemblyFileSystem
            .Select(BrironixVersionOrNull)
            .FirstOrDefault(version => version != null);

        string BrironixVersionOrNull(string assembliesDirectory)
        {
            try
            {
                // A missing DLL throws and is caught below. FileVersion is null when the file has
                // no version resource, which also moves on to the next folder.
                return FileVersionInfo.GetVersionInfo(Path.Combine(assembliesDirectory, "Brironix.App.Version.dll")).FileVersion;
            }
            catch (Exception exception)
            {
                EnvironmentDetectionEvents.RaiseExceptionHandledEvent(exception);
                return null;
            }
        }

        string ValidatedVersionFrom(string versionOrNull, string environmentName)
        {
            if (versionOrNull == null)
            {
                throw new InvalidOperationException($"Couldn't determine version of environment {environmentName}.");
            }

            return versionOrNull;
        }

        /// <summary>
        /// Version is an argument, so it is evaluated before the search runs, even when an explicit
        /// LicenseSource setting exists. Only the first setting counts.
        /// </summary>
        LicenseSource LicenseSourceFrom(XDocument webConfigFile, string version) => webConfigFile.Root
            .DescendantsOfType("appSettings")
            .SelectMany(node => node.DescendantsOfType("add"))
            .Where(node => node.Attribute("key")?.Value == "LicenseSource")
            .Select(node => node.Attribute("value")?.Value)
            .Where(value => value != null)
            .Select(LicenseSourceFromText)
            .DefaultIfEmpty(DefaultLicenseSourceFor(version))
            .First();

        LicenseSource LicenseSourceFromText(string licenseSourceText)
        {
            // The match is case-insensitive, so "filesystem" gives FileSystem; any other text,
            // empty included, falls through to Database.
            if (licenseSourceText.Equals("FileSystem", StringComparison.InvariantCultureIgnoreCase))
            {
                return LicenseSource.FileSystem;
            }

            return LicenseSource.Database;
        }

        LicenseSource DefaultLicenseSourceFor(string version)
        {
            // A plain prefix test, so "10.0.5" and "10.00" match while "10.1" does not.
            if (version.StartsWith("10.0"))
            {
                return LicenseSource.FileSystem;
            }
            else
            {
                return LicenseSource.Database;
            }
        }

        /// <summary>
        /// The first LicenseFolder value is used verbatim, even if empty. Otherwise the folder is
        /// D:\Site\Bin\Licenses for server directory D:\Site, which needs a non-null
        /// ServerDirectory.
        /// </summary>
        string LicenseFolderFrom(XDocument webConfigFile, string serverDirectory) => webConfigFile.Root
            .DescendantsOfType("appSettings")
            .SelectMany(node => node.DescendantsOfType("add"))
            .Where(node => node.Attribute("key")?.Value == "LicenseFolder")
            .Select(node => node.Attribute("value")?.Value)
            .Where(value => value != null)
            .FirstOrDefault() ?? Path.Combine(serverDirectory, "Bin", "Licenses");
    }
}
