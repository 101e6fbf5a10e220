/*
 * Writes a temporary ini that contains a comment line, a blank line, lower-case keys, an unknown
 * check type and each known type. It then checks the parsed settings and that the controllers come
 * out in file order.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VPNTray.Tests
{
    public class AppConfigTests
    {
        [Fact]
        public void IniLoadsSettingsAndControllersInFileOrder()
        {
            // A GUID folder keeps parallel test runs from sharing one ini.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string ini = Path.Combine(dir, "VPNTray.ini");
            // "itcfile" and "type" are lower case on purpose, to exercise case-insensitive keys.
            File.WriteAllText(ini, string.Join(Environment.NewLine,
                "; test config",
                "[Settings]", "itcfile = status.itc", "PollTime=5", "PowerMode=true", "",
                "[Check]", "Type=Display", "Data={LAN_IP}",
                "[Check]", "Type=Ping", "Data=127.0.0.1",
                "[Check]", "Type=Unbekannt",
                "[Check]", "type=GeoIp", "Data=http://127.0.0.1:1/",
                "[Check]", "Type=Separator",
                "[Check]", "Type=Service", "Data=VPNTrayNoSuchService"));

            var config = AppConfig.Load(ini);
            var controllers = config.CreateControllers(new VariableStore());

            // The relative ItcFile is joined to the ini's own folder.
            Assert.Equal(Path.Combine(dir, "status.itc"), config.ItcFile);
            Assert.Equal(5, config.PollTime);
            Assert.True(config.PowerMode);
            // The Unbekannt section produces no controller, so six sections give five types.
            Assert.Equal(
                new[] { typeof(DisplayController), typeof(PingCheckController), typeof(GeoIpController), typeof(SeparatorController), typeof(ServiceMonitorController) },
                controllers.Select(c => c.GetType()));
            Directory.Delete(dir, true);
        }
    }
}
