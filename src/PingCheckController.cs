/*
 * Resolves a host taken from a template through DNS, then sends five pings to the first address,
 * each after a random pause. It turns the replies into a status, an average round-trip text and an
 * estimated hop count. Failure paths shorten the check interval to 1 or 5 seconds, and a
 * successful resolve restores the normal interval. Update only refreshes the display name, which
 * the engine calls on each tick while the UI is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace VPNTray
{
    public class PingCheckController : BaseCheckController
    {
        public string Name { get; private set; }
        /// <summary>
        /// One Random is shared by all instances. Checks run concurrently and Random is not
        /// thread-safe, so each call to it takes _randomLock.
        /// </summary>
        private readonly static Random _random = new Random();
        private readonly static object _randomLock = new object();
        /// <summary>
        /// This is the per-ping timeout in milliseconds, from the Timeout setting.
        /// </summary>
        private readonly int _timeout;

        private string _resolvedIp;
        /// <summary>
        /// Unlike GeoIpController, these setters raise PropertyChanged on every assignment, even
        /// when the value is unchanged.
        /// </summary>
        public string ResolvedIp { get => _resolvedIp; private set { _resolvedIp = value; OnPropertyChanged(nameof(ResolvedIp)); } }

        private string _pingTime;
        public string PingTime { get => _pingTime; private set { _pingTime = value; OnPropertyChanged(nameof(PingTime)); } }

        private string _hopCount;
        public string HopCount { get => _hopCount; private set { _hopCount = value; OnPropertyChanged(nameof(HopCount)); } }

        private string _hostNameToDisplay;
        public string HostNameToDisplay { get => _hostNameToDisplay; private set { _hostNameToDisplay = value; OnPropertyChanged(nameof(HostNameToDisplay)); } }

        public PingCheckController(Dictionary<string, string> config, VariableStore variableStore)
            : base(config, variableStore)
        {
            // A missing or non-numeric setting falls back to 1000. For example, "abc" fails
            // TryParse and gives 1000.
            if (!int.TryParse(config.GetValueOrDefault("Timeout", "1000"), out _timeout))
                _timeout = 1000;

            Name = _variableStore.Resolve(_nameTemplate);
            PingTime = "...";
            HopCount = string.Empty;
            HostNameToDisplay = string.Empty;
        }

        protected override int GetDefaultIntervalSeconds() => 30;

        public override void Update()
        {
            Name = _variableStore.Resolve(_nameTemplate);
            OnPropertyChanged(nameof(Name));
        }

        protected override async Task PerformCheckAsync()
        {
            string hostNameOrAddress = _variableStore.Resolve(_dataTemplate);

            // With no target, the check warns and retries after 1 second, so a target that later
            // appears in the store is picked up quickly.
            if (string.IsNullOrWhiteSpace(hostNameOrAddress))
            {
                Status = CheckStatus.Warning;
                ResolvedIp = "Kein Ziel angegeben";
                PingTime = "N/A";
                HopCount = string.Empty;
                HostNameToDisplay = string.Empty;
                _intervalSeconds = 1;
                return;
            }

            IPAddress[] addresses;

            try
            {
                // A literal address resolves to itself, which the comparison below relies on.
                addresses = await Dns.GetHostAddressesAsync(hostNameOrAddress);

                if (addresses.Length == 0)
                {
                    Status = CheckStatus.Error;
                    ResolvedIp = "Host nicht gefunden";
                    PingTime = "N/A";
                    HopCount = string.Empty;
                    HostNameToDisplay = string.Empty;
                    _intervalSeconds = 5;
                    return;
                }

                ResolvedIp = addresses[0].ToString();
                if (hostNameOrAddress.Equals(ResolvedIp, StringComparison.OrdinalIgnoreCase))
                {
                    HostNameToDisplay = string.Empty;
                }
                else
                {
                    HostNameToDisplay = hostNameOrAddress;
                }
            }
            catch (Exception)
            {
                Status = CheckStatus.Error;
                ResolvedIp = "DNS Fehler";
                PingTime = "N/A";
                HopCount = string.Empty;
                HostNameToDisplay = string.Empty;
                _intervalSeconds = 5;
                return;
            }

            // This restores the normal interval after the shortened retry intervals set by the
            // failure paths.
            _intervalSeconds = _normalIntervalSeconds;
            int successfulPings = 0;
            var roundtripTimes = new List<long>();
            var pingTarget = addresses[0];
            // The starting value 64 is kept when no successful reply carries Options.
            int minHopCount = 64;

            // Next excludes its upper bound, so each pause is 700–1299 ms. Five rounds therefore
            // take roughly 3.5–6.5 seconds plus ping time.
            for (int i = 0; i < 5; i++)
            {
                int randomDelay;
                lock (_randomLock)
                {
                    randomDelay = _random.Next(700, 1300);
                }
                await Task.Delay(randomDelay);

                using (var ping = new Ping())
                {
                    try
                    {
                        // Timeouts come back as a non-success status without throwing, so they
                        // simply are not counted.
                        PingReply reply = await ping.SendPingAsync(pingTarget, _timeout);
                        if (reply.Status == IPStatus.Success)
                        {
                            successfulPings++;
                            roundtripTimes.Add(reply.RoundtripTime);

                            if (reply.Options != null)
                            {
                                int ttl = reply.Options.Ttl;
                                // Guesses the sender's initial TTL from common defaults: a reply
                                // with TTL 120 gives 128 − 120 = 8 hops, TTL 57 gives 64 − 57 = 7,
                                // TTL 250 gives 255 − 250 = 5.
                                int estimatedInitialTtl = (ttl <= 64) ? 64 : (ttl <= 128) ? 128 : 255;
                                int currentHopCount = estimatedInitialTtl - ttl;
                                // The smallest estimate across the replies is kept.
                                minHopCount = Math.Min(currentHopCount, minHopCount);
                            }
                        }
                    }
                    catch (PingException)
                    {
                        // Ignore the ping exception and proceed to retry.
                    }
                }
            }

            // Five replies give Success, two to four give Warning, and zero or one give Error.
            if(successfulPings == 5)
                Status = CheckStatus.Success;
            else if(successfulPings >= 2)
                Status = CheckStatus.Warning;
            else
                Status = CheckStatus.Error;

            if (successfulPings > 0)
            {
                // Only successful replies are averaged. For example, three replies of 20, 30 and
                // 40 ms give "3/5, Ø 30 ms".
                double averageRtt = roundtripTimes.Average();
                PingTime = $"{successfulPings}/5, Ø {averageRtt:F0} ms";
                HopCount = $"{minHopCount} ↪";
            }
            else
            {
                // With no replies there is no average or hop estimate to show.
                PingTime = "0/5 OK";
                HopCount = string.Empty;
            }
        }
    }
}
