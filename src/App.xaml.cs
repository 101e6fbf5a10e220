/*
 * Builds the program at startup and keeps it in the tray. It reads the ini from the executable's
 * folder and creates one VariableStore, which the ITCParser and every controller share. The same
 * controller list goes to the CheckEngine, which runs it, and to the window, which shows it.
 * Window visibility is copied into the engine. Power events reach the parser first and then the
 * engine. The tray icon is the only way to show, hide or end the program, and OnExit detaches the
 * static power handler before disposing what it calls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace VPNTray
{
    /// <summary>
    /// Loads VPNTray.ini, starts the parser, the checks and the engine, and lives in the tray until
    /// Beenden is chosen.
    /// </summary>
    public partial class App : Application
    {
        private ITCParser _itcParser;
        private CheckEngine _checkEngine;
        private MainWindow _mainWindow;
        private Forms.NotifyIcon _notifyIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // BaseDirectory is used so the ini is found beside the executable, whatever the
            // working directory is.
            var config = AppConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VPNTray.ini"));
            var variableStore = new VariableStore();
            // The store must exist before the parser and controllers, because both write to and
            // read from this one instance.
            _itcParser = new ITCParser(config.ItcFile, config.PollTime, variableStore);
            var controllers = config.CreateControllers(variableStore);
            _checkEngine = new CheckEngine(controllers, _itcParser, config.PowerMode);

            _mainWindow = new MainWindow(controllers);
            // Shown: every check runs and names are refreshed; hidden: only service monitors run.
            _mainWindow.IsVisibleChanged += (s, a) => _checkEngine.IsUiVisible = _mainWindow.IsVisible;

            _notifyIcon = new Forms.NotifyIcon
            {
                Icon = SystemIcons.Shield,
                Text = "VPNTray",
                ContextMenuStrip = new Forms.ContextMenuStrip(),
                Visible = true
            };
            // Shutdown raises OnExit, where the engine, parser and icon are disposed.
            _notifyIcon.ContextMenuStrip.Items.Add("Beenden", null, (s, a) => Shutdown());
            _notifyIcon.MouseClick += (s, a) =>
            {
                // The right button opens the context menu strip, so only a left click toggles the
                // window.
                if (a.Button != Forms.MouseButtons.Left)
                    return;
                if (_mainWindow.IsVisible)
                    _mainWindow.Hide();
                else
                {
                    _mainWindow.Show();
                    // Show alone can leave the window behind others; Activate brings it to the
                    // front.
                    _mainWindow.Activate();
                }
            };

            // SystemEvents is static and would hold this handler for the life of the process, so
            // OnExit removes it.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // After sleep the script needs time to write again before its data counts as stale.
            if (e.Mode == PowerModes.Resume)
                _itcParser.SetLastResume();
            _checkEngine.PowerEventHandler(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Detached first, so a power event during shutdown cannot reach an engine or parser
            // that is already disposed.
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _checkEngine.Dispose();
            _itcParser.Dispose();
            _notifyIcon.Dispose();
            base.OnExit(e);
        }
    }
}
