/*
 * Looks up the public address, organisation and city from a web service that returns "key: value"
 * lines, and publishes every returned key as a GEO_ variable in the shared store. A lookup runs
 * once at construction and again whenever the store reports a change to LAN_IP, WG0_IP or WG1_IP.
 * An interlocked flag lets only one lookup run at a time. The small DictionaryExtensions helper
 * supplies a default for missing keys here and for configuration values in PingCheckController.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace VPNTray
{
    public class GeoIpController : BaseCheckController
    {
        /// <summary>
        /// 0 means idle and 1 means a lookup is running. It is only changed through Interlocked, so
        /// the callback path and the engine path cannot both start a lookup.
        /// </summary>
        private int _isChecking = 0;

        private string _geoIp;
        /// <summary>
        /// These setters raise PropertyChanged only when the value actually differs.
        /// </summary>
        public string GeoIp { get => _geoIp; private set { if (_geoIp != value) { _geoIp = value; OnPropertyChanged(nameof(GeoIp)); } } }

        private string _geoOrg;
        public string GeoOrg { get => _geoOrg; private set { if (_geoOrg != value) { _geoOrg = value; OnPropertyChanged(nameof(GeoOrg)); } } }

        private string _geoCity;
        public string GeoCity { get => _geoCity; private set { if (_geoCity != value) { _geoCity = value; OnPropertyChanged(nameof(GeoCity)); } } }

        /// <summary>
        /// The unique ownerId of the VariableStore for this class, used to handle concurrent executions when setting variables.
        /// </summary>
        private const string OWNER_ID = nameof(GeoIpController);

        public GeoIpController(Dictionary<string, string> config, VariableStore variableStore)
            : base(config, variableStore)
        {
            GeoIp = "Initialisiere...";
            GeoOrg = string.Empty;
            GeoCity = string.Empty;
            Status = CheckStatus.Pending;

            // The task is not awaited. Errors cannot escape it because PerformCheckAsync catches
            // every exception itself.
            var handler = new Action(() =>
            {
                PerformCheckAsync();
            });

            // Register callback to perform a check if the relevant variables are changed.
            var registerVariables = new List<string> { "LAN_IP", "WG0_IP", "WG1_IP" };
            _variableStore.RegisterCallback(registerVariables, handler);

            // Perform one time check on instance creation.
            handler.Invoke();
        }

        /// <summary>
        /// Left empty because the displayed values change only through lookups.
        /// </summary>
        public override void Update() { }

        protected override async Task PerformCheckAsync()
        {
            // The flag becomes 1 only if it was 0. Any other result means a lookup is already
            // running, so this call returns at once and is not queued.
            if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0)
                return;

            try
            {
                Status = CheckStatus.Pending;
                GeoIp = "Ermittle IP...";
                GeoOrg = string.Empty;
                GeoCity = string.Empty;

                // Short pause so the new route is in place before the lookup; a network
                // change often sets several variables at once.
                await Task.Delay(500);

                string apiResponse;
                // An empty or whitespace data template falls back to the default service URL.
                string url = _variableStore.Resolve(_dataTemplate);
                if (string.IsNullOrWhiteSpace(url))
                    url = "https://ipapi.co/yaml";

                // DownloadString blocks, so it runs on the thread pool and the caller only awaits
                // it.
                using (var client = new WebClient())
                {
                    // Run call to external API asynchronously without blocking UI.
                    apiResponse = await Task.Run(() =>
                    {
                        return client.DownloadString(url);
                    });
                }

                if (string.IsNullOrWhiteSpace(apiResponse))
                    throw new InvalidDataException("Leere Antwort von der GeoIP API erhalten.");

                // Generate a unique guid for this change, used to see if they are frequently changed.
                Guid changeId = Guid.NewGuid();

                // Each line is split at its first colon only. For example, "ip: 2001:db8::1" gives
                // key ip and value 2001:db8::1, and "org: 'Example Net'" loses its quotes and is
                // stored as GEO_ORG.
                var lines = apiResponse.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // The comparer is case-insensitive, so the lookups below find "ip", "org" and
                // "city" whatever case the service uses.
                var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var line in lines)
                {
                    var parts = line.Split(new[] { ':' }, 2);
                    if (parts.Length == 2)
                    {
                        var key = parts[0].Trim();
                        var value = parts[1].Trim().Trim('\'');
                        data[key] = value;
                        _variableStore.Set($"GEO_{key.ToUpperInvariant()}", value, OWNER_ID, changeId);
                    }
                }

                // This runs after the loop, so every key from this response already carries
                // changeId when the store discards stale entries for this owner.
                _variableStore.DiscardStale(OWNER_ID, changeId);

                // Any key the response lacked is shown as N/A.
                GeoIp = data.GetValueOrDefault("ip", "N/A");
                GeoOrg = data.GetValueOrDefault("org", "N/A");
                GeoCity = data.GetValueOrDefault("city", "N/A");
                Status = CheckStatus.Success;
            }
            catch (Exception)
            {
                // Network errors, an empty response and parse failures all end here with Error
                // status.
                GeoIp = "Fehler bei Abfrage";
                GeoOrg = string.Empty;
                GeoCity = string.Empty;
                Status = CheckStatus.Error;
            }
            finally
            {
                // The flag is reset in finally on every path, so the next variable change or run
                // can start a lookup.
                Interlocked.Exchange(ref _isChecking, 0);
            }
        }
    }

    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Returns the given default when the key is absent instead of throwing.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
