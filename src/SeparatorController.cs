using System.Collections.Generic;
using System.Threading.Tasks;

namespace VPNTray
{
    /// <summary>
    /// A check controller that serves as a visual separator in the UI.
    /// It performs no actions and has an empty name.
    /// </summary>
    public class SeparatorController : BaseCheckController
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SeparatorController"/> class.
        /// </summary>
        public SeparatorController(Dictionary<string, string> config, VariableStore variableStore)
            : base(config, variableStore)
        {
            // An empty name and result make the row render only as a divider.
            DisplayName = string.Empty;
            ResultText = string.Empty;
            Status = CheckStatus.Info;
        }

        /// <summary>
        /// The check does nothing, so the Info status set in the constructor stays.
        /// </summary>
        protected override Task PerformCheckAsync() => Task.CompletedTask;

        public override void Update() {}
    }
}
