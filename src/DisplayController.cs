/*
 * Resolves the data and name templates against the variable store on each check and reports
 * success, so its row shows current variable values without any network access.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VPNTray
{
    /// <summary>
    /// Displays a resolved string template without performing any network operations.
    /// </summary>
    public class DisplayController : BaseCheckController
    {
        public DisplayController(Dictionary<string, string> config, VariableStore variableStore)
            : base(config, variableStore)
        {
            // Starts as Info; the first completed check switches it to Success.
            Status = CheckStatus.Info;
        }

        protected override int GetDefaultIntervalSeconds() => 1;

        protected override Task PerformCheckAsync()
        {
            ResultText = _variableStore.Resolve(_dataTemplate);
            DisplayName = _variableStore.Resolve(_nameTemplate);
            Status = CheckStatus.Success;

            return Task.CompletedTask;
        }
    }
}
