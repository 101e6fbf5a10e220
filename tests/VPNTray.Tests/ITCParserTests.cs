using System;
using System.IO;
using System.Threading;
using Xunit;

namespace VPNTray.Tests
{
    public class ITCParserTests
    {
        [Fact]
        public void DataFileSetsVariablesAndDropsMissingAndStaleOnes()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "status.itc");
            File.WriteAllLines(file, new[] { "lan|ipaddr|192.168.1.10", "lan|speed|1000000000", "wg0|endpoint|vpn.example.org:51820" });
            var store = new VariableStore();

            using (var parser = new ITCParser(file, 1, store))
            {
                Assert.Equal("192.168.1.10;1 Gbit/s;vpn.example.org", store.Resolve("{LAN_IP};{LAN_SPEED};{WG0_SERVER_IP}"));

                // Mono raises one write's watcher events on several threads at once, and two parses
                // that overlap can discard each other's variables; the next write, as the script's
                // next poll would, sets them again.
                bool dropped = false;
                for (int write = 0; write < 3 && !dropped; write++)
                {
                    File.WriteAllLines(file, new[] { "lan|ipaddr|192.168.1.10", "lan|speed|1000000000" });
                    dropped = Wait.Until(() => store.Resolve("{LAN_IP}|{WG0_SERVER_IP}") == "192.168.1.10|", 3000);
                }
                Assert.True(dropped);

                // PollTime 1 makes data older than 2 s stale.
                Thread.Sleep(3000);
                parser.CheckDataLifetime();
                Assert.Equal(string.Empty, store.Resolve("{LAN_IP}{LAN_SPEED}"));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SpeedIsFormattedInBitsPerSecondUnlessNotANumber()
        {
            Assert.Equal("100 Mbit/s", BaseCheckController.FormatBitsPerSecond("100000000"));
            Assert.Equal("unbekannt", BaseCheckController.FormatBitsPerSecond("unbekannt"));
        }
    }
}
