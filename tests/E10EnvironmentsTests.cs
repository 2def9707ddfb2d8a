/*
 * Builds a fake IIS host in a temporary folder. It holds Microsoft.Web.Administration.dll copied
 * into Windows/System32/inetsrv with an applicationHost.config beside it, and web.config files for
 * some of the listed physical paths. WINDIR and SystemDrive are pointed at that folder, so both
 * the dll and the %SystemDrive% paths resolve there.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Brironix.BraraLia.EnvironmentDetection.Tests.TestFiles;

namespace Brironix.BraraLia.EnvironmentDetection.Tests
{
    public class E10EnvironmentsTests
    {
        [Fact]
        public void AllHoldsTheValidEnvironmentsOfTheIisHostNamedByTheirPool()
        {
            var host = NewFolder();
            var inetsrv = Directory.CreateDirectory(Path.Combine(host, "Windows", "System32", "inetsrv", "config")).Parent.FullName;
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.Web.Administration.dll"), Path.Combine(inetsrv, "Microsoft.Web.Administration.dll"));
            File.WriteAllText(Path.Combine(inetsrv, "config", "applicationHost.config"), @"<configuration><system.applicationHost><sites>
                <site name=""A"">
                  <application applicationPool=""Live""><virtualDirectory physicalPath=""%SystemDrive%\Live"" /><virtualDirectory physicalPath=""%SystemDrive%\Missing"" /></application>
                  <application applicationPool=""Broken""><virtualDirectory physicalPath=""%SystemDrive%\Broken"" /></application>
                </site>
                <site name=""B"">
                  <application applicationPool=""Pilot""><virtualDirectory physicalPath=""%SystemDrive%\Pilot"" /><virtualDirectory physicalPath=""%SystemDrive%\Garbled"" /></application>
                </site>
              </sites></system.applicationHost></configuration>");
            WebConfig(ErpContext("Initial Catalog=Live"), Path.Combine(host, "Live"));
            WebConfig("<appSettings />", Path.Combine(host, "Broken"));
            WebConfig(ErpContext("Initial Catalog=Pilot"), Path.Combine(host, "Pilot"));
            WebConfig("<unclosed>", Path.Combine(host, "Garbled"));
            Environment.SetEnvironmentVariable("WINDIR", Path.Combine(host, "Windows"));
            Environment.SetEnvironmentVariable("SystemDrive", host);

            // Only Live and Pilot are expected. Missing has no web.config, Broken's web.config has
            // no ErpContext, and Garbled's is not well-formed XML.
            Assert.Equal(new[] { "Live: Live", "Pilot: Pilot" }, E10Environments.All.Select(environment => $"{environment.Name}: {environment.DbName}"));
        }
    }
}
