/*
 * Checks E10Environment against web.config files written to temporary folders. The tests cover the
 * settings it reads, the LicenseFolder default, the version read from a freshly compiled version
 * dll and the LicenseSource chosen from it. They also cover the error when no folder holds that
 * dll and the reporting of handled exceptions to ExceptionHandled subscribers.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.CSharp;
using Xunit;
using static Brironix.BraraLia.EnvironmentDetection.Tests.TestFiles;

namespace Brironix.BraraLia.EnvironmentDetection.Tests
{
    public class E10EnvironmentTests
    {
        [Fact]
        public void ReadsTheSettingsOfItsWebConfig()
        {
            // AssemblyFileSystem and the FileSystem externalsStorage entry are semicolon lists
            // expected back as arrays; the Database externalsStorage entry is expected to be left
            // out.
            var path = WebConfig(ErpContext("Data Source=db;Initial Catalog=Live")
                + "<appSettings><add key=\"AssemblyFileSystem\" value=\"/srv/a;/srv/b\" /><add key=\"SSRSBaseURL\" value=\"http://reports/Live\" />"
                + "<add key=\"LicenseFolder\" value=\"/srv/licenses\" /></appSettings>"
                + "<customizationSettings><externalsStorage provider=\"Database\" settings=\"/srv/db\" />"
                + "<externalsStorage provider=\"FileSystem\" settings=\"/srv/x;/srv/y\" /></customizationSettings>");

            var environment = new E10Environment("Live", path);

            Assert.Equal(Path.GetDirectoryName(path), environment.ServerDirectory);
            // ErpContext wraps this text in an Entity Framework connection string, and only the
            // inner provider connection string is expected back.
            Assert.Equal("Data Source=db;Initial Catalog=Live", environment.ConnectionString);
            Assert.Equal("Live", environment.DbName);
            Assert.Equal(new[] { "/srv/a", "/srv/b" }, environment.AssemblyFileSystem);
            Assert.Equal(new[] { "/srv/x", "/srv/y" }, environment.ExternalsStorage);
            Assert.Equal("http://reports/Live", environment.SSRSUrl);
            Assert.Equal("/srv/licenses", environment.LicenseFolder);
        }

        [Fact]
        public void LicenseFolderDefaultsToBinLicensesOfTheServerDirectory()
        {
            var path = WebConfig("<appSettings />");

            Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "Bin", "Licenses"), new E10Environment("Live", path).LicenseFolder);
        }

        [Theory]
        [InlineData("10.0.700.4", null, LicenseSource.FileSystem)]
        [InlineData("10.1.400.1", null, LicenseSource.Database)]
        [InlineData("10.1.400.1", "fileSYSTEM", LicenseSource.FileSystem)]
        [InlineData("10.0.700.4", "Other", LicenseSource.Database)]
        public void VersionComesFromTheAssemblyFoldersAndLicenseSourceFromSettingOrVersion(string version, string licenseSource, LicenseSource expected)
        {
            var versionFolder = NewFolder();
            // The compiled assembly holds only an AssemblyFileVersion. It goes into the second
            // AssemblyFileSystem folder, behind an empty first one, so the version must be found
            // by searching the listed folders in turn.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(versionFolder, "Brironix.App.Version.dll") },
                $"[assembly: System.Reflection.AssemblyFileVersion(\"{version}\")]");
            Assert.Empty(compiled.Errors);
            var setting = licenseSource == null ? "" : $"<add key=\"LicenseSource\" value=\"{licenseSource}\" />";

            var environment = new E10Environment("Live", WebConfig($"<appSettings><add key=\"AssemblyFileSystem\" value=\"{NewFolder()};{versionFolder}\" />{setting}</appSettings>"));

            Assert.Equal(version, environment.VersionOrNull);
            Assert.Equal(version, environment.Version);
            Assert.Equal(expected, environment.LicenseSource);
        }

        [Fact]
        public void VersionThrowsNamingTheEnvironmentWhenNoFolderHoldsTheVersionDll()
        {
            var environment = new E10Environment("Pilot", WebConfig($"<appSettings><add key=\"AssemblyFileSystem\" value=\"{NewFolder()}\" /></appSettings>"));

            // Version throws where VersionOrNull would give null, and the message must name the
            // environment.
            Assert.Contains("Pilot", Assert.Throws<InvalidOperationException>(() => environment.Version).Message);
        }

        [Fact]
        public void HandledErrorsReachTheSubscriberAndReadingGoesOn()
        {
            var handled = new List<Exception>();
            Action<Exception> handler = handled.Add;
            EnvironmentDetectionEvents.ExceptionHandled += handler;
            try
            {
                // Malformed XML is expected to leave WebConfigFile null and deliver exactly one
                // XmlException to the subscriber instead of throwing.
                Assert.Null(new E10Environment("Garbled", WebConfig("<unclosed>")).WebConfigFile);
                Assert.IsType<XmlException>(Assert.Single(handled));

                handled.Clear();
                // The first ErpContext entry holds a plain connection string with no provider
                // part. It is expected to cost one ArgumentException and be skipped, so the second
                // entry supplies the connection string.
                var badThenGood = WebConfig("<connectionStrings><add name=\"ErpContext\" connectionString=\"Data Source=db\" /></connectionStrings>" + ErpContext("Initial Catalog=Live"));
                Assert.Equal("Initial Catalog=Live", new E10Environment("Live", badThenGood).ConnectionString);
                Assert.IsType<ArgumentException>(Assert.Single(handled));

                handled.Clear();
                var noVersion = WebConfig($"<appSettings><add key=\"AssemblyFileSystem\" value=\"{NewFolder()}\" /></appSettings>");
                // A missing dll turns into null here and one FileNotFoundException for the
                // subscriber.
                Assert.Null(new E10Environment("Pilot", noVersion).VersionOrNull);
                Assert.IsType<FileNotFoundException>(Assert.Single(handled));
            }
            finally
            {
                // The event is process-wide, so unsubscribing in finally keeps this handler from
                // collecting exceptions of later tests even when an assertion fails.
                EnvironmentDetectionEvents.ExceptionHandled -= handler;
            }
        }
    }
}
