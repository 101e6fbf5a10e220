using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace VPNTray
{
    /// <summary>
    /// Base of every check: holds the config templates, the displayed values and the schedule that
    /// CheckEngine reads on every tick.
    /// </summary>
    public abstract class BaseCheckController : INotifyPropertyChanged, IDisposable
    {
        protected readonly VariableStore _variableStore;
        protected readonly string _nameTemplate;
        protected readonly string _dataTemplate;
        /// <summary>
        /// Seconds until the next run; subclasses may shorten it for quick retries.
        /// </summary>
        protected int _intervalSeconds;
        /// <summary>
        /// The configured Interval, else the type's default; retries return to it.
        /// </summary>
        protected readonly int _normalIntervalSeconds;

        public event PropertyChangedEventHandler PropertyChanged;

        private string _displayName;
        public string DisplayName { get => _displayName; protected set { _displayName = value; OnPropertyChanged(nameof(DisplayName)); } }

        private string _resultText;
        public string ResultText { get => _resultText; protected set { _resultText = value; OnPropertyChanged(nameof(ResultText)); } }

        private CheckStatus _status;
        public CheckStatus Status { get => _status; protected set { _status = value; OnPropertyChanged(nameof(Status)); } }

        /// <summary>
        /// A new check is due at once.
        /// </summary>
        public DateTime NextRun { get; private set; } = DateTime.MinValue;

        public bool IsExecuting { get; private set; }

        protected BaseCheckController(Dictionary<string, string> config, VariableStore variableStore)
        {
            _variableStore = variableStore;
            _nameTemplate = config.GetValueOrDefault("Name", string.Empty);
            _dataTemplate = config.GetValueOrDefault("Data", string.Empty);
            if (!int.TryParse(config.GetValueOrDefault("Interval", null), out _intervalSeconds))
                _intervalSeconds = GetDefaultIntervalSeconds();
            _normalIntervalSeconds = _intervalSeconds;
        }

        /// <summary>
        /// Runs the check; IsExecuting is set before the first await, so the engine does not start
        /// it twice.
        /// </summary>
        public async Task ExecuteAsync()
        {
            IsExecuting = true;
            try
            {
                await PerformCheckAsync();
            }
            catch (Exception)
            {
                Status = CheckStatus.Error;
            }
            finally
            {
                NextRun = DateTime.Now.AddSeconds(_intervalSeconds);
                IsExecuting = false;
            }
        }

        protected abstract Task PerformCheckAsync();

        protected virtual int GetDefaultIntervalSeconds() => 60;

        /// <summary>
        /// Refreshes the displayed name while the UI is visible.
        /// </summary>
        public virtual void Update()
        {
            DisplayName = _variableStore.Resolve(_nameTemplate);
        }

        public virtual void Dispose() { }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Formats an adapter speed in bits per second, e.g. 1000000000 gives "1 Gbit/s"; a value
        /// that is not a number is returned unchanged.
        /// </summary>
        public static string FormatBitsPerSecond(string value)
        {
            if (!long.TryParse(value, out long bits))
                return value;

            string[] units = { "bit/s", "kbit/s", "Mbit/s", "Gbit/s", "Tbit/s" };
            double speed = bits;
            int unit = 0;
            while (speed >= 1000 && unit < units.Length - 1)
            {
                speed /= 1000;
                unit++;
            }
            return $"{speed:0.#} {units[unit]}";
        }
    }
}
