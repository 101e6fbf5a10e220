using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VPNTray
{
    /// <summary>
    /// Manages the timing and execution of all BaseCheckController instances.
    /// It runs on a separate background thread to prevent UI blocking.
    /// </summary>
    public class CheckEngine : IDisposable
    {
        /// <summary>
        /// Shared with the caller; the engine thread iterates this list on every tick, so it must
        /// not be modified after construction.
        /// </summary>
        private readonly List<BaseCheckController> _controllers;
        private readonly Thread _engineThread;
        /// <summary>
        /// Volatile so the loop on the engine thread sees the write made by Stop on another thread.
        /// </summary>
        private volatile bool _isRunning;
        private readonly ITCParser _itcParser;
        /// <summary>
        /// Lets the very first tick run every due check even while hidden, so rows have values once
        /// the UI is first shown.
        /// </summary>
        private bool _firstRun = true;

        /// <summary>
        /// Gets or sets a value indicating whether the UI is currently visible.
        /// When false, only certain background checks are executed.
        /// </summary>
        public bool IsUiVisible { get; set; }

        // When true, every due check runs even while the UI is hidden.
        private bool _powerMode;

        public CheckEngine(List<BaseCheckController> controllers, ITCParser itcParser, bool powerMode)
        {
            _controllers = controllers;
            _itcParser = itcParser;
            _isRunning = true;
            _powerMode = powerMode;
            IsUiVisible = false;

            // Background thread, so a loop that is still running cannot keep the process alive
            // after the UI exits.
            _engineThread = new Thread(EngineLoop) { IsBackground = true, Name = "CheckEngineThread" };
            _engineThread.Start();
        }

        private void EngineLoop()
        {
            while (_isRunning)
            {
                try
                {
                    // Runs on every tick regardless of visibility, so stale script data is dropped
                    // even while hidden.
                    _itcParser?.CheckDataLifetime();

                    // Update the controllers while the UI is visible.
                    // This is needed to refresh the displayed values.
                    foreach (var controller in _controllers)
                    {
                        if(IsUiVisible)
                            controller.Update();
                    }

                    // Power mode, the first tick or a visible UI run every due check; otherwise
                    // only ServiceMonitorController instances run.
                    List<BaseCheckController> checksToExecute;

                    // Check whether the UI is visible in order to reduce resource usage.
                    if (IsUiVisible || _firstRun || _powerMode)
                    {
                        // Execute all due checks.
                        checksToExecute = _controllers
                            .Where(c => c.NextRun <= DateTime.Now && !c.IsExecuting)
                            .ToList();
                    }
                    else
                    {
                        // UI is not visible, execute only certain/allowed checks.
                        checksToExecute = _controllers
                            .Where(c => c.NextRun <= DateTime.Now && !c.IsExecuting && c is ServiceMonitorController)
                            .ToList();
                    }

                    if (checksToExecute.Any())
                    {
                        foreach (var controller in checksToExecute)
                        {
                            // Not awaited: checks run concurrently, and IsExecuting is what keeps
                            // a still-running check from being started again on the next tick.
                            controller.ExecuteAsync();
                        }
                    }

                    // Cleared even when nothing was due, so the full run happens on the first tick
                    // only.
                    _firstRun = false;
                }
                catch (Exception)
                {
                    // Suppress exceptions to keep the engine loop running.
                    // This is intended.
                }

                // With a 100 ms tick, a NextRun is noticed at most about 100 ms late.
                Thread.Sleep(100); // Sleep to keep CPU usage low.
            }
        }

        public void Stop()
        {
            _isRunning = false;
            // Waits at most 2 s; if a tick is still running after that, Dispose goes on and
            // disposes controllers that tick may still be using.
            _engineThread.Join(2000);
        }

        /// <summary>
        /// Handler für Änderungen des Energiemodus. Führt keine Aktion aus.
        /// </summary>
        /// <param name="e">Die Ereignisdaten.</param>
        public void PowerEventHandler(PowerModeChangedEventArgs e)
        {
        }

        public void Dispose()
        {
            Stop();
            // Controllers are disposed here, so the engine owns them once constructed.
            foreach (var controller in _controllers)
            {
                controller.Dispose();
            }
        }
    }
}
