/*
 * Runs each controller type against a real VariableStore. The display row resolves its templates.
 * The ping row reaches loopback, and one with no target retries soon. The GeoIp row queries a
 * local HttpListener again whenever LAN_IP changes. The service row reports a missing service as
 * Error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace VPNTray.Tests
{
    public class CheckControllerTests
    {
        [Fact]
        public async Task DisplayRowResolvesNameAndData()
        {
            var store = new VariableStore();
            // Separate change ids do no harm here, because DiscardStale is never called.
            store.Set("LAN_NAME", "Ethernet", "ITC", Guid.NewGuid());
            store.Set("LAN_IP", "192.168.1.10", "ITC", Guid.NewGuid());
            var row = new DisplayController(new Dictionary<string, string> { ["Name"] = "{LAN_NAME}", ["Data"] = "IP {LAN_IP}" }, store);

            await row.ExecuteAsync();

            Assert.Equal("Ethernet", row.DisplayName);
            Assert.Equal("IP 192.168.1.10", row.ResultText);
            Assert.Equal(CheckStatus.Success, row.Status);
        }

        [Fact]
        public async Task PingRowPingsLoopbackAndRetriesSoonWithoutTarget()
        {
            var store = new VariableStore();
            // An Interval of 300 s is why NextRun lies more than 200 s ahead after a normal run.
            var loopback = new PingCheckController(new Dictionary<string, string> { ["Data"] = "127.0.0.1", ["Interval"] = "300" }, store);
            // WG0_SERVER_IP is never set, so the target resolves empty. The row warns and its
            // NextRun falls within two seconds, shorter than its normal interval.
            var noTarget = new PingCheckController(new Dictionary<string, string> { ["Data"] = "{WG0_SERVER_IP}" }, store);

            await Task.WhenAll(loopback.ExecuteAsync(), noTarget.ExecuteAsync());

            Assert.Equal(CheckStatus.Success, loopback.Status);
            Assert.StartsWith("5/5", loopback.PingTime);
            Assert.True(loopback.NextRun > DateTime.Now.AddSeconds(200));
            Assert.Equal(CheckStatus.Warning, noTarget.Status);
            Assert.Equal("Kein Ziel angegeben", noTarget.ResolvedIp);
            Assert.True(noTarget.NextRun < DateTime.Now.AddSeconds(2));
        }

        [Fact]
        public void GeoIpRowAsksAgainWhenAddressChanges()
        {
            // Binding to port 0 lets the OS pick a free port; it is released again so HttpListener
            // can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Served in order, one per request. The second answer has no org line, and the third
            // is empty.
            string[] answers = { "ip: 203.0.113.5\norg: Example Net\ncity: 'Berlin'\n", "ip: 203.0.113.6\ncity: 'Hamburg'\n", "" };
            // Answers exactly three requests, then stops serving.
            Task.Run(() =>
            {
                foreach (var answer in answers)
                {
                    var context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            var store = new VariableStore();

            var geo = new GeoIpController(new Dictionary<string, string> { ["Data"] = url }, store);
            // ExecuteAsync is never called; the test waits for the query the controller starts on
            // its own.
            Assert.True(Wait.Until(() => geo.Status == CheckStatus.Success));
            Assert.Equal("203.0.113.5 Example Net Berlin", $"{geo.GeoIp} {geo.GeoOrg} {geo.GeoCity}");
            // The results are also published as GEO_ variables in the shared store.
            Assert.Equal("Berlin Example Net", store.Resolve("{GEO_CITY} {GEO_ORG}"));

            // A new LAN_IP value fires the registered callback, and the controller asks again,
            // getting the second answer.
            store.Set("LAN_IP", "192.168.1.20", "ITC", Guid.NewGuid());
            Assert.True(Wait.Until(() => geo.Status == CheckStatus.Success && geo.GeoCity == "Hamburg"));
            Assert.Equal("N/A", geo.GeoOrg);
            // GEO_ORG resolves empty, which leaves the trailing space, while the GeoOrg property
            // shows N/A.
            Assert.Equal("Hamburg ", store.Resolve("{GEO_CITY} {GEO_ORG}"));

            store.Set("LAN_IP", "192.168.1.21", "ITC", Guid.NewGuid());
            // The empty third answer ends in Error.
            Assert.True(Wait.Until(() => geo.Status == CheckStatus.Error));
            Assert.Equal("Fehler bei Abfrage", geo.GeoIp);
            listener.Close();
        }

        [Fact]
        public async Task ServiceRowOfMissingServiceIsError()
        {
            // No service has this name, so reading its status fails and the row becomes Error.
            var row = new ServiceMonitorController(new Dictionary<string, string> { ["Data"] = "VPNTrayNoSuchService" }, new VariableStore());

            await row.ExecuteAsync();

            Assert.Equal(CheckStatus.Error, row.Status);
        }
    }
}
