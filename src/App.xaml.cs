using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlteTix.Licensing;
using DorraVan.Services.P2P;
using System.Windows.Interop;
using System.Windows.Threading;
using DorraVan.Services;
using DorraVan.Services.RemoteAccess;
using DorraVan.ViewModels;
using DorraVan.Views;
using WpfApplication = System.Windows.Application;

namespace DorraVan
{
    /// <summary>
    /// Composition root: builds the dashboard, wires its notifications, services the command line
    /// (setup / uninstall / elevation task) and creates the main window.
    /// </summary>
    public partial class App : WpfApplication
    {
        private ShellViewModel? _shell;
        private TrayIconService? _tray;
        private GlobalHotkeys? _hotkeys;
        private MainWindow? _window;
        private bool _exiting;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // cpanel.exe --dns-run → one ColdLink DNS pass, then exit. Checked first, before the
            // single-instance check or any of the panel's own services: it is a background worker,
            // and it must not wait on (or be refused by) the running dashboard.
            if (e.Args.Contains(ColdLink.RunArgument))
            {
                try
                {
                    bool force = e.Args.Contains(ColdLink.ForceArgument);
                    // Run on the thread pool so the async DNS pass does not resume on the UI
                    // dispatcher, which has no window to keep it alive.
                    var result = await Task.Run(() => DnsUpdater.RunAsync(force, enforceHome: true));
                    // Environment.Exit ends the process at once; the return that follows never
                    // runs.
                    Environment.Exit(result.Quiet ? 0 : 1);
                }
                catch (Exception ex)
                {
                    // The DNS pass logs to its own store; LaunchLog and settings are never touched
                    // in this mode.
                    ColdLinkStore.Log($"Crashed: {ex.Message}", "ERROR");
                    Environment.Exit(1);
                }
                return;
            }

            LaunchLog.Write(
                $"start v{InstallManager.CurrentVersion} args=[{string.Join(' ', e.Args)}] "
                + $"exe={Environment.ProcessPath}");
            // Loaded before the installer and uninstaller branches so their dialogs appear in the
            // user's language.
            Loc.Initialise(SettingsStore.Load().Language);

            // cpanel.exe --setup-apply [--no-admin-task] [--with-apollo] [--apollo-silent]
            // [--with-moonlight] [--moonlight-silent] — the elevated worker half of the installer.
            // It applies the install, then exits.
            if (e.Args.Contains("--setup-apply"))
            {
                Environment.Exit(InstallManager.ApplyElevated(
                    createAdminTask: !e.Args.Contains("--no-admin-task"),
                    installApollo: e.Args.Contains("--with-apollo"),
                    apolloSilent: e.Args.Contains("--apollo-silent"),
                    installMoonlight: e.Args.Contains("--with-moonlight"),
                    moonlightSilent: e.Args.Contains("--moonlight-silent")));
                return;
            }

            // cpanel.exe --extract-apollo=folder — writes the bundled payload into `folder`, and
            // nothing else. Exits 0/1 — see InstallManager.ExtractAllTo.
            var apolloExtractArg = e.Args.FirstOrDefault(
                a => a.StartsWith("--extract-apollo=", StringComparison.OrdinalIgnoreCase));
            if (apolloExtractArg != null)
            {
                Environment.Exit(InstallManager.ExtractAllTo(
                    apolloExtractArg["--extract-apollo=".Length..].Trim('"')) > 0 ? 0 : 1);
                return;
            }

            // cpanel.exe --uninstall-apply — the elevated worker half of the uninstaller.
            if (e.Args.Contains("--uninstall-apply"))
            {
                // The caller's pid is taken from the arguments so the elevated worker can act on
                // the process that launched it.
                Environment.Exit(InstallManager.UninstallElevated(InstallManager.CallerPid(e.Args)));
                return;
            }

            // cpanel.exe --uninstall [--silent] — asks, then uninstalls.
            if (e.Args.Contains("--uninstall"))
            {
                Environment.Exit(RunUninstaller(silent: e.Args.Contains("--silent")));
                return;
            }

            // Setup mode: silently installs with --silent, otherwise shows the setup window.
            if (InstallManager.IsSetupMode(e.Args))
            {
                if (e.Args.Contains("--silent"))
                {
                    // In a silent install, each bundled product is installed only when it is
                    // missing and its payload ships with this build.
                    var options = InstallOptions.Default with
                    {
                        Launch = !e.Args.Contains("--no-launch"),
                        InstallApollo = !ApolloLocator.IsInstalled && InstallManager.HasApolloPayload,
                        ApolloSilent = true,
                        InstallMoonlight = !MoonlightLocator.IsInstalled && InstallManager.HasMoonlightPayload,
                        MoonlightSilent = true
                    };
                    Environment.Exit(InstallManager.Install(options) is null ? 0 : 1);
                    return;
                }

                // The setup window alone decides the lifetime here; closing it ends the process.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                base.OnStartup(e);
                var setup = new SetupWindow();
                MainWindow = setup;
                setup.Show();
                return;
            }

            // cpanel.exe --install-admin-task / --remove-admin-task — background tasks, no UI.
            if (e.Args.Contains("--install-admin-task"))
            {
                Environment.Exit(ElevationManager.InstallTask(out _) ? 0 : 1);
                return;
            }
            if (e.Args.Contains("--remove-admin-task"))
            {
                Environment.Exit(ElevationManager.RemoveTask(out _) ? 0 : 1);
                return;
            }

            bool startInTray = StartupManager.WasLaunchedByWindows(e.Args);
            // When started by the admin task, the tray choice comes from the state stored by the
            // launcher that handed off, not from this process's arguments.
            if (e.Args.Contains(ElevationManager.ViaTaskArgument))
                startInTray = ElevationManager.ConsumePendingStartToTray();

            // Not elevated, but the stream-ping monitor is on and the admin task is registered:
            // hand off to the task, which starts an already-elevated panel without a UAC prompt.
            if (!ElevationManager.IsElevated && !e.Args.Contains("--no-elevate"))
            {
                var pre = SettingsStore.Load();
                // IsTaskInstalled is only queried when the stream-ping monitor is on.
                bool taskInstalled = pre.StreamPingEnabled && ElevationManager.IsTaskInstalled();
                LaunchLog.Write($"hand-off check: stream_ping={pre.StreamPingEnabled} task_installed={taskInstalled}");
                if (taskInstalled)
                {
                    // Another panel may already be open, in which case handing off again would
                    // make this one exit too: ask that one to show itself instead.
                    if (SingleInstance.AnotherInstanceRunning())
                    {
                        LaunchLog.Write("another panel is already running: asked it to show itself, exiting");
                        SingleInstance.SignalExistingInstance();
                        Environment.Exit(0);
                        return;
                    }

                    if (ElevationManager.LaunchViaTask(startInTray))
                    {
                        LaunchLog.Write($"handed off to the admin task (tray={startInTray}), exiting");
                        Environment.Exit(0);
                        return;
                    }

                    // A failed hand-off falls through to a normal, unelevated start.
                    LaunchLog.Write("admin task failed to start: continuing without admin rights");
                }
            }

            // One panel at a time: ask the running one to show itself before exiting.
            if (!SingleInstance.TryClaim())
            {
                LaunchLog.Write("single-instance lock is held by another panel: asked it to show itself, exiting");
                SingleInstance.SignalExistingInstance();
                Environment.Exit(0);
                return;
            }
            LaunchLog.Write($"panel starting (tray={startInTray})");

            // A crash in an event handler must not leave the user without a panel.
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // The main window only hides on close, so the process must stay alive until
            // ExitApplication or RestartViaTaskCore calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            SessionEnding += (_, _) =>
            {
                // Lets the window close during logoff instead of only hiding, which would
                // otherwise hold up the session end.
                if (_window is not null) _window.AllowClose = true;
                // Guests are reset here as on a normal exit, with a 4-second limit to fit inside
                // the logoff time.
                _shell?.Guard.ResetGuestsNow(Loc.T("Guard.Reason.Shutdown"), TimeSpan.FromSeconds(4));
            };
            base.OnStartup(e);

            // Tell the P2P add-on the app version and UI language, and keep its language in step.
            P2PAddon.Configure(InstallManager.CurrentVersion, Loc.Language);
            // Keeps the add-on's language following later changes, after the initial Configure.
            Loc.LanguageChanged += () => P2PAddon.SetLanguage(Loc.Language);

            _shell = new ShellViewModel();
            // Resume Friend Link if the user had accepted the P2P licence.
            if (_shell.Settings.FriendsLicenceStarted)
                P2PAddon.EnsureStartedAsync(_shell.Settings);

            // Mark the startup default as settled. Run once, ever.
            if (!_shell.Settings.StartupInitialised)
            {
                _shell.Settings.StartupInitialised = true;
                SettingsStore.Save(_shell.Settings);
            }

            // Bring the startup entry in line with the setting.
            StartupManager.Reconcile(_shell.Settings.RunAtStartup);

            // Elevated instance only: refresh the admin task if it is stale, off the UI thread.
            if (ElevationManager.IsElevated)
                _ = Task.Run(ElevationManager.RefreshTaskIfStale);

            _tray = new TrayIconService();
            _tray.SetStartupChecked(_shell.Settings.RunAtStartup);
            _tray.OpenRequested          += ShowMainWindow;
            _tray.ExitRequested          += ExitApplication;
            // The tray's "Run automatically" box and Settings should be one control.
            _tray.StartupToggleRequested += OnTrayStartupToggled;
            // The tray check box is set only from the view model's change notification, so both
            // hotkey and tray toggles keep it in sync.
            _tray.OverlayToggleRequested += () => _shell.Overlay.Toggle();
            _shell.Overlay.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(OverlayViewModel.IsOverlayVisible))
                    _tray?.SetOverlayChecked(_shell.Overlay.IsOverlayVisible);
            };
            _shell.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName is nameof(ShellViewModel.IsConnected) or nameof(ShellViewModel.ConnectionDetail))
                    _tray?.SetStatus(_shell.IsConnected, _shell.ConnectionDetail);
            };
            _tray.SetStatus(false, "");

            // Guard notices go to a balloon only while the window is hidden; friend notices always do.
            _shell.Guard.Attention += (title, text) =>
            {
                if (!(_window?.IsVisible ?? false)) _tray?.ShowBalloon(title, text);
            };
            _shell.Friends.Attention += (title, text) => _tray?.ShowBalloon(title, text);

            _window = new MainWindow { DataContext = _shell };
            _window.HideRequested += HideMainWindow;
            // The main window is set even when the panel starts in the tray.
            MainWindow = _window;
            // A second launch signals this window to show itself.
            SingleInstance.ListenForShow(new WindowInteropHelper(_window).EnsureHandle(), ShowMainWindow);
            if (!startInTray) _window.Show();

            // Global shortcuts — system-wide, not tied to keyboard focus: Ctrl+Alt+P shows or
            // hides the overlay, Ctrl+Alt+L toggles its lock.
            _hotkeys = new GlobalHotkeys();
            // Both hotkeys are tried even if the first fails; the &= folds both results into one
            // warning.
            bool hotkeyOk  = _hotkeys.Register(
                global::System.Windows.Input.ModifierKeys.Control | global::System.Windows.Input.ModifierKeys.Alt,
                global::System.Windows.Input.Key.P,
                () => _shell.Overlay.Toggle());
            hotkeyOk &= _hotkeys.Register(
                global::System.Windows.Input.ModifierKeys.Control | global::System.Windows.Input.ModifierKeys.Alt,
                global::System.Windows.Input.Key.L,
                () => _shell.Overlay.ToggleLock());

            _shell.WelcomeRequested += ShowWelcome;
            // First run: introduce the product — but not when the panel starts in the tray.
            if (!startInTray && !_shell.Settings.WelcomeSeen) ShowWelcome();

            // Awaited after the window exists so startup work can report to the dashboard; overlay
            // restore waits for it to finish.
            await _shell.StartupAsync();

            // Restore an overlay that was left showing and is not on automatic, once startup has finished.
            if (_shell.Settings.OverlayVisible && !_shell.Settings.OverlayAuto)
                _shell.Overlay.ShowOverlay(false);

            // The warning is posted after startup so it lands in the dashboard's notice list.
            if (!hotkeyOk)
                _shell.Notify(Loc.T("Hotkey.Taken"), NoticeKind.Warning);
        }

        /// <summary>
        /// Asks for confirmation (unless silent), uninstalls and reports the outcome; returns the
        /// process exit code.
        /// </summary>
        private static int RunUninstaller(bool silent)
        {
            if (!silent)
            {
                var answer = System.Windows.MessageBox.Show(
                    Loc.T("Uninstall.Body"), Loc.T("Uninstall.Title"),
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                // Declining is reported as exit code 1, the same as a failed uninstall.
                if (answer != System.Windows.MessageBoxResult.Yes) return 1;
            }

            string? error = InstallManager.Uninstall();

            if (!silent)
            {
                System.Windows.MessageBox.Show(
                    error ?? Loc.T("Uninstall.Done"), Loc.T("Uninstall.Title"),
                    System.Windows.MessageBoxButton.OK,
                    error is null ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            }

            return error is null ? 0 : 1;
        }

        private void ShowWelcome()
        {
            // A welcome requested during shutdown is ignored.
            if (_shell is null || _exiting) return;

            ShowMainWindow();
            var win = new WelcomeWindow(_shell);
            // The dialog is owned only when the window is visible, so it is not tied to a hidden
            // window.
            if (_window?.IsVisible == true) win.Owner = _window;
            win.ShowDialog();
            // Marked as seen however the dialog was closed.
            _shell.Settings.WelcomeSeen = true;

            // "Set it up" takes the guided tour once the user is looking at the dashboard; anything
            // else counts as having seen the introduction.
            if (win.StartTour)
                _shell.Tour.Start("welcome");
            else
                _shell.Settings.SeenTours.Add("welcome");

            SettingsStore.Save(_shell.Settings);
        }

        private void ShowMainWindow()
        {
            if (_window is null) return;
            if (!_window.IsVisible) _window.Show();
            if (_window.WindowState == System.Windows.WindowState.Minimized)
                _window.WindowState = System.Windows.WindowState.Normal;
            _window.ShowInTaskbar = true;
            _window.Activate();
            // Switching Topmost on and off brings the window to the front without leaving it
            // pinned above others.
            _window.Topmost = true;
            _window.Topmost = false;
        }

        private void HideMainWindow()
        {
            if (_window is null) return;
            _window.Hide();
            _window.ShowInTaskbar = false;
            _tray?.ShowHiddenHint();
        }

        private void OnTrayStartupToggled(bool enabled)
        {
            if (_shell is null) return;
            // Set through the connection view model so the startup entry and setting change
            // together; the tray then reads back the value actually stored.
            _shell.Connection.RunAtStartup = enabled;
            _tray?.SetStartupChecked(_shell.Settings.RunAtStartup);
        }

        /// <summary>
        /// Re-checks the tray's run-on-startup entry against the live setting.
        /// </summary>
        public static void SyncTrayStartupState()
        {
            if (Current is App app && app._shell is not null)
                app._tray?.SetStartupChecked(app._shell.Settings.RunAtStartup);
        }

        /// <summary>
        /// Starts a fresh panel through the admin task and shuts this one down.
        /// </summary>
        public static void RestartViaTask()
        {
            if (Current is App app) app.RestartViaTaskCore();
        }

        private void RestartViaTaskCore()
        {
            if (_exiting) return;
            _exiting = true;

            _shell?.Shutdown();
            _hotkeys?.Dispose();
            _hotkeys = null;
            _tray?.Dispose();
            _tray = null;

            // The lock is released before the task starts the new panel so it can claim it instead
            // of signalling this one and exiting.
            SingleInstance.Release();
            // The new panel opens as a window, not in the tray; its result is not checked, so this
            // panel shuts down even if the task fails.
            ElevationManager.LaunchViaTask(startInTray: false);
            if (_window is not null)
            {
                _window.AllowClose = true;
                _window.Close();
            }
            Shutdown();
        }

        /// <summary>
        /// The only real exit. The window's close button merely hides; the tray's Exit comes
        /// here. Idempotent.
        /// </summary>
        public void ExitApplication()
        {
            if (_exiting) return;
            _exiting = true;

            // Before anything else lets go of the hook or this process goes away: the keyboard
            // belongs to the user again the moment the panel is not running.
            _shell?.Guard.ResetGuestsNow(Loc.T("Guard.Reason.Closed"), TimeSpan.FromSeconds(5));
            // Each step is null-guarded, so an exit before startup finished still completes.
            _shell?.Shutdown();
            _hotkeys?.Dispose();
            _hotkeys = null;
            _tray?.Dispose();
            _tray = null;
            SingleInstance.Release();

            if (_window is not null)
            {
                _window.AllowClose = true;
                _window.Close();
            }
            Shutdown();
        }

        /// <summary>
        /// Last-resort guard: an unhandled exception on the UI thread shows a message instead of
        /// ending the panel.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show(
                "ColdStream hit an unexpected error:\n\n" + e.Exception.Message,
                Loc.T("App.Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher, and therefore the panel,
            // running.
            e.Handled = true;
        }
    }
}
