using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VPNTray
{
    /// <summary>
    /// Holds the shared variables written by ITCParser and GeoIpController and read by every check.
    /// All members are thread-safe; callbacks run outside the lock.
    /// </summary>
    public class VariableStore
    {
        private class Variable
        {
            public string Value;
            public string OwnerId;
            public Guid ChangeId;
        }

        private static readonly Regex _placeholder = new Regex(@"\{([^{}]+)\}");
        private readonly object _lock = new object();
        private readonly Dictionary<string, Variable> _variables = new Dictionary<string, Variable>();
        private readonly Dictionary<string, List<Action>> _callbacks = new Dictionary<string, List<Action>>();

        /// <summary>
        /// Stores the value with its owner and change id; registered callbacks run only when the
        /// value really changes, since the data file is rewritten on every poll.
        /// </summary>
        public void Set(string name, string value, string ownerId, Guid changeId)
        {
            bool changed;
            lock (_lock)
            {
                changed = !_variables.TryGetValue(name, out var variable) || variable.Value != value;
                _variables[name] = new Variable { Value = value, OwnerId = ownerId, ChangeId = changeId };
            }

            if (changed)
                InvokeCallbacks(new[] { name });
        }

        /// <summary>
        /// Removes every variable of the owner whose last change id is not the given one.
        /// </summary>
        public void DiscardStale(string ownerId, Guid changeId)
        {
            List<string> stale;
            lock (_lock)
            {
                stale = _variables
                    .Where(v => v.Value.OwnerId == ownerId && v.Value.ChangeId != changeId)
                    .Select(v => v.Key)
                    .ToList();
                foreach (var name in stale)
                    _variables.Remove(name);
            }

            InvokeCallbacks(stale);
        }

        /// <summary>
        /// Replaces each {NAME} with the variable's value; unknown variables become empty.
        /// </summary>
        public string Resolve(string template)
        {
            if (template == null)
                return string.Empty;

            lock (_lock)
            {
                return _placeholder.Replace(template,
                    m => _variables.TryGetValue(m.Groups[1].Value, out var variable) ? variable.Value : string.Empty);
            }
        }

        /// <summary>
        /// Runs the callback whenever one of the named variables changes, appears or is removed.
        /// </summary>
        public void RegisterCallback(IEnumerable<string> names, Action callback)
        {
            lock (_lock)
            {
                foreach (var name in names)
                {
                    if (!_callbacks.TryGetValue(name, out var list))
                        _callbacks[name] = list = new List<Action>();
                    list.Add(callback);
                }
            }
        }

        private void InvokeCallbacks(IEnumerable<string> names)
        {
            List<Action> toRun;
            lock (_lock)
            {
                toRun = names
                    .Where(_callbacks.ContainsKey)
                    .SelectMany(n => _callbacks[n])
                    .Distinct()
                    .ToList();
            }

            foreach (var callback in toRun)
                callback();
        }
    }
}
