using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace VPNTray
{
    /// <summary>
    /// Shows the state of the Windows service named by the resolved data; CheckEngine runs it even
    /// while the UI is hidden.
    /// </summary>
    public class ServiceMonitorController : BaseCheckController
    {
        public ServiceMonitorController(Dictionary<string, string> config, VariableStore variableStore)
            : base(config, variableStore)
        {
        }

        protected override int GetDefaultIntervalSeconds() => 5;

        protected override Task PerformCheckAsync()
        {
            try
            {
                using (var service = new ServiceController(_variableStore.Resolve(_dataTemplate)))
                {
                    ServiceControllerStatus state = service.Status;
                    if (state == ServiceControllerStatus.Running)
                    {
                        Status = CheckStatus.Success;
                        ResultText = "Läuft";
                    }
                    else if (state == ServiceControllerStatus.Stopped)
                    {
                        Status = CheckStatus.Error;
                        ResultText = "Gestoppt";
                    }
                    else
                    {
                        Status = CheckStatus.Warning;
                        ResultText = state.ToString();
                    }
                }
            }
            catch (Exception)
            {
                // Also the path under Mono, which has no service manager.
                Status = CheckStatus.Error;
                ResultText = "Dienst nicht abfragbar";
            }

            return Task.CompletedTask;
        }
    }
}
