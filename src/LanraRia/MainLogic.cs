/*
 * Coordinates the launcher window with one shared background worker that checks for, downloads,
 * applies and deletes mod files and updates the launcher itself. A UI action calls
 * DoBackgroundWork, which refuses to start while another task runs or the game or a local server
 * is open, sets up the task view and hands a BACKGROUND_WORK value to the worker. bWorker_DoWork
 * maps that value to a SetupTools call, and bWorker_RunWorkerCompleted reads the result, updates
 * the mod status and often queues the next task. ModDownloadUpdate compares build numbers to pick
 * the next step, so success after success forms a chain until everything matches. Init must run
 * first, because nearly every method reads mainWindow.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using LanraRia.Data;
using System.IO;

namespace LanraRia
{
    static class MainLogic
    {
        #region public variables/objects
        /// <summary>
        /// Set once by Init; almost every method here dereferences it, so none of them may run
        /// before Init.
        /// </summary>
        public static MainWindow mainWindow = null;
        #endregion

        #region private variables
        /// <summary>
        /// The single worker shared by every task type; _currentTask, not the worker itself, is
        /// what keeps two tasks from overlapping.
        /// </summary>
        private static System.ComponentModel.BackgroundWorker _bWorker = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Handles of the game process and a local server process; IsGameOrServerRunning checks
        /// them and resets them to null once closed.
        /// </summary>
        private static Process flProc = null, flServerProc = null;
        /// <summary>
        /// Overall readiness shown on the status label and used by GUI_Play to decide what the play
        /// button does.
        /// </summary>
        public enum MOD_STATE
        {
            UNKNOWN_NO_INTERNET,
            MOD_OK,
            SERVERMOD_OUTDATED,
            BASEMOD_OUTDATED,
            LAUNCHER_OUTDATED,
        };
        /// <summary>
        /// Starts as UNKNOWN_NO_INTERNET so the play button means re-check until the first update
        /// check returns; changed only through UpdateModStatus.
        /// </summary>
        private static MOD_STATE _modStatus = MOD_STATE.UNKNOWN_NO_INTERNET;

        /// <summary>
        /// Each value selects both the task title in DoBackgroundWork and the SetupTools routine in
        /// bWorker_DoWork; NONE means the launcher is idle.
        /// </summary>
        public enum BACKGROUND_WORK
        {
            NONE,
            CHECK_FOR_UPDATES,
            CHECK_FOR_UPDATES_FORCED,
            LAUNCHER_DOWNLOAD,
            BASEMOD_DOWNLOAD,
            BASEMOD_UPDATE,
            SERVERMOD_DOWNLOAD,
            SERVERMOD_UPDATE,
            DELETE_DL_FILES,
            DELETE_INSTALLED_FILES,
        };

        /// <summary>
        /// Set just before the worker starts and cleared first thing in bWorker_RunWorkerCompleted;
        /// any value other than NONE blocks new tasks and diverts the play button to the setup tab.
        /// </summary>
        private static BACKGROUND_WORK _currentTask = BACKGROUND_WORK.NONE;

        /// <summary>
        /// True only while the worker runs and CancelAsync has been requested; once the worker is
        /// idle it reads false even if a cancel was requested earlier.
        /// </summary>
        public static bool CancellationPending { get { return _bWorker.IsBusy && _bWorker.CancellationPending; } }
        #endregion

        #region init
        /// <summary>
        /// Startup sequence; the order matters because the GUI refresh reads settings loaded above
        /// it, and the worker handlers must be attached before the first DoBackgroundWork call.
        /// </summary>
        public static void Init(MainWindow window)
        {
            try
            {
                mainWindow = window;
                mainWindow.LogWindow.Document.Blocks.Clear();
                mainWindow.VersionText.Text = "Launcher Build " + Constants.LAUNCHER_BUILD_NO;
                
                // Puts the task area into its idle state before anything is logged or loaded.
                SetTaskUI(null);
                Logger.Init();
                Logger.Log("##############################", Logger.DEBUGLEVEL.ALWAYS_LOG);
                Logger.Log("Launcher (Build " + Constants.LAUNCHER_BUILD_NO + ") loading...", Logger.DEBUGLEVEL.ALWAYS_LOG);          
                Settings.LoadLocalData();
                Settings.LoadRemoteModData();
                Settings.LoadRemoteServermodData();
                SetupTools.LoadLauncherSettings();
                SetupTools.LoadGameSettings();
                // A missing animation file under the install folder is taken as proof that no
                // usable game installation exists; the check is relative to the current working
                // directory.
                if (!File.Exists(@".\Freelancer\DATA\CHARACTERS\ANIMATIONS\FACIALMALE.ANM"))
                {
                    Logger.Log("Critical Error: Could not find valid Freelancer installation!", Logger.DEBUGLEVEL.ALWAYS_LOG);
                    BoxPopup.DisplayCriticalError("Could not find valid Freelancer installation!");
                }
                SetupTools.CheckDownloadFolders();
                RefreshGUI();

                _bWorker.WorkerReportsProgress = true;
                _bWorker.WorkerSupportsCancellation = true;
                _bWorker.DoWork += bWorker_DoWork;
                _bWorker.RunWorkerCompleted += bWorker_RunWorkerCompleted;

                Logger.Log("Launcher load complete!", Logger.DEBUGLEVEL.ALWAYS_LOG);
                // The first check is the quiet variant: if it reports anything other than MOD_OK,
                // the completion handler escalates to the forced check, which asks the user what
                // to do.
                DoBackgroundWork(BACKGROUND_WORK.CHECK_FOR_UPDATES);
            }
            catch (Exception ex)
            {
                // Any failure during startup is treated as fatal, and the launcher closes after
                // the message.
                Logger.Log("Error starting the Launcher program: " + ex.Message, Logger.DEBUGLEVEL.ALWAYS_LOG);
                BoxPopup.DisplayCriticalError("Error starting the Launcher program: '" + ex.Message + "' - The launcher will now close.");
                MainLogic.Shutdown();
            }
        }

        /// <summary>
        /// Builds the label from installed build numbers, for example base 4 and server 2 give
        /// "4.2".
        /// </summary>
        private static void RefreshModBuildGUI()
        {
            // The sum is only a quick test for a missing install: base -1 plus server 0 gives -1,
            // so the label shows "---" instead of "-1.0".
            int ver = Settings.LocalModSettings.InstalledModBuild + Settings.LocalModSettings.InstalledServermodBuild;
            mainWindow.ModBuildLabel.Content = ver < 0 ? "---" : Settings.LocalModSettings.InstalledModBuild + "." + Settings.LocalModSettings.InstalledServermodBuild;
            // The tooltip shows "-" for a base build below 0, a servermod build below 1, or remote
            // data that has not been loaded (null).
            mainWindow.ModBuildLabel.ToolTip = "Installed Basemod Build: " + (Settings.LocalModSettings.InstalledModBuild < 0 ? "-" : Settings.LocalModSettings.InstalledModBuild.ToString())
                + "\nInstalled Servermod Build: " + (Settings.LocalModSettings.InstalledServermodBuild < 1 ? "-" : Settings.LocalModSettings.InstalledServermodBuild.ToString())
                + "\nRemote Basemod Build: " + (Settings.RemoteModSettings == null ? "-" : Settings.RemoteModSettings.RemoteModBuildNo.ToString())
                + "\nRemote Servermod Build: " + (Settings.RemoteServermodSettings == null ? "-" : Settings.RemoteServermodSettings.RemoteServermodBuildNo.ToString());
        }

        /// <summary>
        /// Refreshes the three status labels; bWorker_RunWorkerCompleted calls it after every task,
        /// so custom mod settings are reloaded each time.
        /// </summary>
        private static void RefreshGUI()
        {
            //Label0 zone
            RefreshModBuildGUI();
            
            //Label1 zone
            SetupTools.LoadCustomModSettings();
            mainWindow.SelectedServerLabel.Content = SetupTools.GetGameserverName();

            //Label2 zone
            mainWindow.ServerStatusLabel.Content = "Unknown";
        }

        /// <summary>
        /// Rewrites the play button title and status label for the given state every time, even
        /// when the state is unchanged.
        /// </summary>
        private static void UpdateModStatus(MOD_STATE status)
        {
            switch (status)
            {
                case MOD_STATE.UNKNOWN_NO_INTERNET:
                    mainWindow.PlayButtonTitle.Text = "Re-Check Internet Connection";
                    mainWindow.ModStatusLabel.Content = "Unknown";
                    mainWindow.ModStatusLabel.Foreground = Brushes.LightSlateGray;
                    break;
                case MOD_STATE.MOD_OK:
                    mainWindow.PlayButtonTitle.Text = "Play Selnelia";
                    mainWindow.ModStatusLabel.Content = "Ready to play!";
                    mainWindow.ModStatusLabel.Foreground = Brushes.Green;
                    break;
                case MOD_STATE.BASEMOD_OUTDATED:
                    // A downloaded build number of -1 means nothing has been downloaded yet, so
                    // the button offers a first install rather than an update.
                    if (Settings.LocalModSettings.ModBuildNo == -1)
                    mainWindow.PlayButtonTitle.Text = "Download & Install Mod Files";
                    else
                    mainWindow.PlayButtonTitle.Text = "Update Base Mod Files";
                    mainWindow.ModStatusLabel.Content = "Base mod files outdated!";
                    mainWindow.ModStatusLabel.Foreground = Brushes.Red;
                    break;
                case MOD_STATE.SERVERMOD_OUTDATED:
                    mainWindow.PlayButtonTitle.Text = "Update Mod Files";
                    mainWindow.ModStatusLabel.Content = "Server mod files outdated!";
                    mainWindow.ModStatusLabel.Foreground = Brushes.Red;
                    break;
                case MOD_STATE.LAUNCHER_OUTDATED:
                    mainWindow.PlayButtonTitle.Text = "Update Launcher";
                    mainWindow.ModStatusLabel.Content = "Launcher outdated!";
                    mainWindow.ModStatusLabel.Foreground = Brushes.LightSlateGray;
                    break;
            }

            // Only real changes are stored and logged. Calling this with _modStatus therefore just
            // restores the button title that SetTaskUI replaced with the task title.
            if (_modStatus != status)
            {
                _modStatus = status;
                Logger.Log("New Mod Status: " + mainWindow.ModStatusLabel.Content, Logger.DEBUGLEVEL.MIN);
            }
        }

        /// <summary>
        /// Switches the task area between idle (null title) and busy; when busy, the play button
        /// shows the task title and a progress gradient.
        /// </summary>
        private static void SetTaskUI(string title)
        {
            Border Border;
            if (title == null)
            {
                // -1 is the no-op value of both progress setters, so going idle leaves the last
                // progress values in place rather than clearing them.
                SetTaskProgress(-1);
                SetSetupProgress(-1);
                mainWindow.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                mainWindow.CurrentTaskExp.Header = "Idle";
                mainWindow.ManualTasks.IsEnabled = true;
                mainWindow.CurrentTaskExp.IsEnabled = false;
                mainWindow.CurrentTaskExp.IsExpanded = false;
                mainWindow.TaskCancelButton.IsEnabled = false;
                // Looks up the named Border inside the play button template; the cast result is
                // used without a null check, so the template must contain an element named
                // "Border".
                Border = mainWindow.PlayButton.Template.FindName("Border", mainWindow.PlayButton) as Border;
                // Restores the plain background in place of the per-task gradient clone.
                Border.Background = Application.Current.Resources["ButtonBackgroundColorBrush"] as SolidColorBrush;
                mainWindow.PlayButtonProgress.Text = "";
                return;
            }
            
            Logger.Log(title, Logger.DEBUGLEVEL.ALWAYS_LOG);
            mainWindow.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
            SetTaskProgress(0);
            SetSetupProgress(0);
            mainWindow.ManualTasks.IsEnabled = false;
            mainWindow.CurrentTaskExp.IsEnabled = true;
            mainWindow.CurrentTaskExp.IsExpanded = true;
            mainWindow.TaskCancelButton.IsEnabled = true;
            mainWindow.CurrentTaskExp.Header = title;
            Border = mainWindow.PlayButton.Template.FindName("Border", mainWindow.PlayButton) as Border;
            // Cloning gives this task its own modifiable gradient, so SetSetupProgress can move
            // its stops without touching the shared resource.
            LinearGradientBrush myLinearGradientBrushClone = (Application.Current.Resources["ProgressButtonGradient"] as LinearGradientBrush).Clone();
            Border.Background = myLinearGradientBrushClone;
            mainWindow.PlayButtonTitle.Text = title;
        }

        private static void SwitchToSetupTab()
        {
            // The index is the position of the setup tab in MainTabControl; reordering the tabs
            // changes what this selects.
            mainWindow.MainTabControl.SelectedIndex = 2;
        }

        private static void SwitchToLogTab()
        {
            // The index is the position of the log tab, used when a mod update fails.
            mainWindow.MainTabControl.SelectedIndex = 3;
        }
        #endregion

        #region state handling
        /// <summary>
        /// Stores the setting and applies it inverted: a transparency of 0.2 gives a window opacity
        /// of 0.8.
        /// </summary>
        public static void GUI_TransparencyChanged(double newVal)
        {
            Settings.LocalModSettings.LauncherSettings.Transparency = newVal;
            mainWindow.Opacity = 1 - newVal;
        }

        public static void GUI_DeleteDlFiles()
        {
            // The dialog defaults to No; any result other than No starts the deletion.
            MessageBoxResult result = BoxPopup.DisplayDialog("Are you sure you want to delete all downloaded files?", MessageBoxButton.YesNo, MessageBoxResult.No);
            if (result == MessageBoxResult.No)
                return;
            DoBackgroundWork(BACKGROUND_WORK.DELETE_DL_FILES);
        }

        public static void GUI_DeleteInstalledFiles()
        {
            // Same confirmation pattern as for downloaded files, but it starts removal of
            // installed mod files.
            MessageBoxResult result = BoxPopup.DisplayDialog("Are you sure you want to delete all installed mod files?", MessageBoxButton.YesNo, MessageBoxResult.No);
            if (result == MessageBoxResult.No)
                return;
            DoBackgroundWork(BACKGROUND_WORK.DELETE_INSTALLED_FILES);
        }

        /// <summary>
        /// The play button acts by state: while a task runs it only shows the setup tab; otherwise
        /// it launches, updates or re-checks depending on _modStatus.
        /// </summary>
        public static void GUI_Play()
        {
            if (_currentTask != BACKGROUND_WORK.NONE)
            {
                SwitchToSetupTab();
                return;
            }

            switch (_modStatus)
            {
                case MOD_STATE.MOD_OK:
                    // Even when the status is MOD_OK, a forced check runs here on the calling
                    // thread before launching, so the game starts only if the remote data still
                    // matches.
                    MOD_STATE res = SetupTools.CheckForUpdates(true);
                    if (res == MOD_STATE.MOD_OK)
                    {
                        // Game and mod settings are saved before launch so the game starts with
                        // the current choices.
                        GUI_SaveGameModSettings();
                        StartGameOnline();
                        return;
                    }
                    else if (res != MOD_STATE.UNKNOWN_NO_INTERNET)
                        BoxPopup.DisplayInfo("A mod update has been released!");
                    // Reached when the fresh check reports anything other than MOD_OK; a notice is
                    // shown only for a real update, not when the check could not reach the server.
                    DoBackgroundWork(BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED);
                    SwitchToSetupTab();
                    break;
                case MOD_STATE.SERVERMOD_OUTDATED:
                case MOD_STATE.BASEMOD_OUTDATED:
                    // Either outdated state goes through ModDownloadUpdate, which decides between
                    // download, apply and delete steps.
                    ModDownloadUpdate();
                    SwitchToSetupTab();
                    break;
                case MOD_STATE.LAUNCHER_OUTDATED:
                    DoBackgroundWork(BACKGROUND_WORK.LAUNCHER_DOWNLOAD);
                    SwitchToSetupTab();
                    break;
                case MOD_STATE.UNKNOWN_NO_INTERNET:
                    DoBackgroundWork(BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED);
                    SwitchToSetupTab();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds one " -s" argument per connection entry as Ip, a colon and Port, then appends "
        /// -w" for windowed mode; the string keeps its leading space.
        /// </summary>
        private static void StartGameOnline()
        {
            string args = "";
            foreach (Connection data in Settings.RemoteServermodSettings.ConnectionData)
                args += " -s" + data.Ip + ":" + data.Port;
            if (Settings.LocalModSettings.GameSettings.Windowed)
                args += " -w";
            // The relative path resolves against the current working directory; the process handle
            // is kept so IsGameOrServerRunning can detect the running game later.
            flProc = Process.Start(@".\game\exe\Freelancer.exe", args);
        }

        /// <summary>
        /// Returns true only when a tracked process is still running and the user declined to close
        /// it; exited processes have their handles closed and reset to null.
        /// </summary>
        public static bool IsGameOrServerRunning() //check for other instance
        {
            if (flProc != null) //process might exit before check, else do not launch game!
            {
                if (flProc.HasExited)
                {
                    flProc.Close();
                    flProc = null;
                }
                else
                {
                    MessageBoxResult res = BoxPopup.DisplayDialog("The game is running. Do you want to force the game to close?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxResult.No);
                    if (res == MessageBoxResult.Yes)
                    {
                        flProc.Kill(); //OH MY GOD, DON'T DO THAT, KILLING A PROCESS IS VERY HARSH!
                        // Waits at most five seconds for the killed game to exit before releasing
                        // the handle.
                        flProc.WaitForExit(5000);
                        flProc.Close();
                        flProc = null;
                    }
                    else
                        return true;
                }
            }
            if (flServerProc != null) //process might exit before check, else do not launch game!
            {
                if (flServerProc.HasExited)
                {
                    flServerProc.Close();
                    flServerProc = null;
                }
                else
                {
                    MessageBoxResult res = BoxPopup.DisplayDialog("A local game server is running. Do you want to close the local game server?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxResult.No);
                    if (res == MessageBoxResult.Yes)
                    {
                        // The local server is first asked to close its main window and given up to
                        // 30 seconds, and only then is the user asked about killing it.
                        flServerProc.CloseMainWindow();
                        flServerProc.WaitForExit(30000);
                        if (!flServerProc.HasExited)
                        {
                            MessageBoxResult res2 = BoxPopup.DisplayDialog("The local game server is not responding. Do you want to force the local game server to close?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxResult.No);
                            if (res2 == MessageBoxResult.Yes)
                            {
                                flServerProc.Kill(); //OH MY GOD, DON'T DO THAT, KILLING A PROCESS IS VERY HARSH!
                                flServerProc.WaitForExit(5000);
                                flServerProc.Close();
                                flServerProc = null;
                            }
                            else
                                return true;
                        }
                        flServerProc.Close();
                        flServerProc = null;
                    }
                    else
                        return true;
                }
            }
            // False means nothing tracked is running, so callers may start a task or the game.
            return false;
        }

        /// <summary>
        /// The forced check shows a dialog for every outcome, unlike the quiet startup check.
        /// </summary>
        public static void GUI_CheckForUpdates()
        {
            DoBackgroundWork(BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED);
        }

        /// <summary>
        /// Saves game settings and custom mod settings; GUI_Play calls it right before starting the
        /// game.
        /// </summary>
        public static void GUI_SaveGameModSettings()
        {
            SetupTools.SaveGameSettings();
            SetupTools.SaveCustomModSettings();
        }

        public static void GUI_SaveLauncherSettings()
        {
            SetupTools.SaveLauncherSettings();
        }
        #endregion

        #region BackgroundWork
        /// <summary>
        /// CancelAsync only sets the worker's cancellation flag, exposed through
        /// CancellationPending; the task stops only where the running routine checks that flag.
        /// </summary>
        public static void GUI_CancelTask()
        {
            if (_currentTask != BACKGROUND_WORK.NONE)
            {
                _bWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Single entry point for starting a task; returns false without starting when a task is
        /// already running or when a tracked game or server process stays open.
        /// </summary>
        public static bool DoBackgroundWork(BACKGROUND_WORK work)
        {
            if (_currentTask != BACKGROUND_WORK.NONE)
            {
                BoxPopup.DisplayError("Another task is in progress. Please wait for it to finish or stop it manually.");
                SwitchToSetupTab();
                return false;
            }

            // This may show dialogs and close processes before any task starts.
            if (IsGameOrServerRunning())
                return false;

            switch (work)
            {
                case BACKGROUND_WORK.CHECK_FOR_UPDATES:
                    SetTaskUI("Checking for updates...");
                    break;
                case BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED:
                    SetTaskUI("Checking for new updates...");
                    break;
                case BACKGROUND_WORK.LAUNCHER_DOWNLOAD:
                    SetTaskUI("Downloading updated launcher...");
                    break;
                case BACKGROUND_WORK.BASEMOD_DOWNLOAD:
                    SetTaskUI("Downloading base mod files...");
                    break;
                case BACKGROUND_WORK.BASEMOD_UPDATE:
                    SetTaskUI("Applying base mod files...");
                    break;
                case BACKGROUND_WORK.SERVERMOD_DOWNLOAD:
                    SetTaskUI("Downloading server mod files...");
                    break;
                case BACKGROUND_WORK.SERVERMOD_UPDATE:
                    SetTaskUI("Applying server mod files...");
                    break;
                case BACKGROUND_WORK.DELETE_DL_FILES:
                    SetTaskUI("Deleting downloaded mod files...");
                    break;
                case BACKGROUND_WORK.DELETE_INSTALLED_FILES:
                    SetTaskUI("Deleting installed mod files...");
                    break;
            }
            // _currentTask must be set before the worker starts, because the completion handler
            // reads it to know which task finished.
            _currentTask = work;
            // The enum value travels as the worker argument and is cast back in bWorker_DoWork.
            _bWorker.RunWorkerAsync(work);
            return true;
        }
        #endregion

        #region miscWork
        /// <summary>
        /// Logger is shut down before the application ends.
        /// </summary>
        public static void Shutdown()
        {
            Logger.Shutdown();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Appends each message as a new paragraph in the log view through the window's Dispatcher,
        /// so it can be called from the worker thread; statusbarMsg is not used here.
        /// </summary>
        public static void LogMsgCB(string msg, string statusbarMsg)
        {
            mainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => { Paragraph p = new Paragraph(); p.Inlines.Add(msg); mainWindow.LogWindow.Document.Blocks.Add(p); }));
        }
        
        /// <summary>
        /// Runs on the worker thread and only dispatches to SetupTools; the result type depends on
        /// the task: MOD_STATE for both checks, RESULT_CODE for all others.
        /// </summary>
        static void bWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                switch ((BACKGROUND_WORK)e.Argument)
                {
                    case BACKGROUND_WORK.LAUNCHER_DOWNLOAD:
                        e.Result = SetupTools.UpdateLauncher();
                        break;
                    case BACKGROUND_WORK.CHECK_FOR_UPDATES:
                        e.Result = SetupTools.CheckForUpdates(false);
                        break;
                    case BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED:
                        e.Result = SetupTools.CheckForUpdates(true);
                        break;
                    case BACKGROUND_WORK.BASEMOD_DOWNLOAD:
                        e.Result = SetupTools.DownloadBaseMod();
                        break;
                    case BACKGROUND_WORK.BASEMOD_UPDATE:
                        e.Result = SetupTools.UpdateBaseMod();
                        break;
                    case BACKGROUND_WORK.SERVERMOD_DOWNLOAD:
                        e.Result = SetupTools.DownloadServerMod();
                        break;
                    case BACKGROUND_WORK.SERVERMOD_UPDATE:
                        e.Result = SetupTools.UpdateServerMod();
                        break;
                    case BACKGROUND_WORK.DELETE_INSTALLED_FILES:
                        e.Result = SetupTools.DeleteInstalledFiles();
                        break;
                    case BACKGROUND_WORK.DELETE_DL_FILES:
                        e.Result = SetupTools.DeleteDownloadedFiles();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Unhandled exception: " + ex.Message, Logger.DEBUGLEVEL.ALWAYS_LOG);
                BoxPopup.DisplayCriticalError("Error, unhandled exception encountered: " + ex.Message);
                // On an exception the result keeps the type the completion handler expects for
                // that task, so its casts still succeed: a check becomes UNKNOWN_NO_INTERNET and
                // every other task becomes RESULT_UNKNOWN_ERROR.
                if ((BACKGROUND_WORK)e.Argument == BACKGROUND_WORK.CHECK_FOR_UPDATES || (BACKGROUND_WORK)e.Argument == BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED)
                    e.Result = MOD_STATE.UNKNOWN_NO_INTERNET;
                else
                    e.Result = RESULT_CODE.RESULT_UNKNOWN_ERROR;
            }
        }

        /// <summary>
        /// Invoke is synchronous, so a worker-thread caller waits until the task text has been set
        /// on the UI thread.
        /// </summary>
        public static void SetTaskInfo(string info)
        {
            mainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => { mainWindow.CurrentTaskText.Text = info; }));
        }

        /// <summary>
        /// Expects a fraction from 0 to 1. For 0.374 it moves gradient stops 1 and 2 to 0.374, sets
        /// the taskbar progress, and shows "(37%)" because the percentage is floored.
        /// </summary>
        public static void SetSetupProgress(float progress)
        {
            // -1 is the sentinel SetTaskUI passes when going idle; it leaves everything unchanged.
            if (progress == -1)
                return;
            mainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => { mainWindow.TaskbarItemInfo.ProgressValue = progress;
                                                              Border Border = mainWindow.PlayButton.Template.FindName("Border", mainWindow.PlayButton) as Border;
                                                              // The gradient only exists while a task runs; in
                                                              // idle state the background is a solid brush and
                                                              // only the taskbar value and text change.
                                                              if (Border.Background is LinearGradientBrush)
                                                              {
                                                                  LinearGradientBrush myLinearGradientBrush = Border.Background as LinearGradientBrush;
                                                                  // Indexes 1 and 2 require the gradient resource to
                                                                  // have at least three stops; placing both at the
                                                                  // same offset gives a hard edge at the progress
                                                                  // point.
                                                                  myLinearGradientBrush.GradientStops[1].Offset = progress; 
                                                                  myLinearGradientBrush.GradientStops[2].Offset = progress;
                                                              }
                                                              mainWindow.PlayButtonProgress.Text = "(" + Math.Floor(progress * 100) + "%)"; 
                                                        }));
        }

        /// <summary>
        /// Same -1 sentinel as SetSetupProgress; other values go straight to the task progress bar.
        /// </summary>
        public static void SetTaskProgress(float progress)
        {
            if (progress == -1)
                return;
            mainWindow.TaskProgressBar.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => { mainWindow.TaskProgressBar.Value = progress; }));
        }
        #endregion

        #region smartMod
        /// <summary>
        /// Decides the next mod step from three numbers per mod part: the downloaded build
        /// (ModBuildNo), the remote build, and the installed build. It starts at most one task and
        /// returns; a successful task calls this method again, so the steps chain.
        /// </summary>
        private static void ModDownloadUpdate()
        {
            if (IsGameOrServerRunning())
                return;

            // Example: downloaded 3, remote 5 means a download; when downloaded and remote are
            // both 5 but installed is 3, the apply branch below runs on the next pass.
            if (Settings.LocalModSettings.ModBuildNo < Settings.RemoteModSettings.RemoteModBuildNo) { //outdated mod version
                UpdateModStatus(MOD_STATE.BASEMOD_OUTDATED);
                DoBackgroundWork(BACKGROUND_WORK.BASEMOD_DOWNLOAD);
                return;
            }
            else if (Settings.LocalModSettings.ModBuildNo > Settings.RemoteModSettings.RemoteModBuildNo) { //corrupted mod setup
                Logger.Log("Invalid mod setup detected: BM(" + Settings.LocalModSettings.ModBuildNo + ") RBM(" + Settings.RemoteModSettings.RemoteModBuildNo + ")", Logger.DEBUGLEVEL.ALWAYS_LOG);
                UpdateModStatus(MOD_STATE.BASEMOD_OUTDATED);
                DoBackgroundWork(BACKGROUND_WORK.DELETE_DL_FILES);
                return;
            }
            else if (Settings.LocalModSettings.ModBuildNo > Settings.LocalModSettings.InstalledModBuild) { //not installed mod version
                UpdateModStatus(MOD_STATE.BASEMOD_OUTDATED);
                DoBackgroundWork(BACKGROUND_WORK.BASEMOD_UPDATE);
                return;
            }
            else if (Settings.LocalModSettings.InstalledModBuild > Settings.LocalModSettings.ModBuildNo) { //corrupted mod setup
                Logger.Log("Invalid mod setup detected: IBM(" + Settings.LocalModSettings.InstalledModBuild + ") BM(" + Settings.LocalModSettings.ModBuildNo + ")", Logger.DEBUGLEVEL.ALWAYS_LOG);
                UpdateModStatus(MOD_STATE.BASEMOD_OUTDATED);
                DoBackgroundWork(BACKGROUND_WORK.DELETE_INSTALLED_FILES);
                return;
            }

            // Reached only when the base mod matches on all three numbers; without remote
            // servermod data the servermod steps are skipped for a new forced check.
            if (Settings.RemoteServermodSettings == null) //server not online, skip servermod tasks
            {
                DoBackgroundWork(BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED);
                return;
            }

            // Same ladder as for the base mod, using the servermod build numbers.
            if (Settings.LocalModSettings.ServermodBuildNo < Settings.RemoteServermodSettings.RemoteServermodBuildNo) { //outdated mod version
                UpdateModStatus(MOD_STATE.SERVERMOD_OUTDATED);
                DoBackgroundWork(BACKGROUND_WORK.SERVERMOD_DOWNLOAD);
                return;
            }
            else if (Settings.LocalModSettings.ServermodBuildNo > Settings.RemoteServermodSettings.RemoteServermodBuildNo) { //corrupted mod setup
                Logger.Log("Invalid mod setup detected: SM(" + Settings.LocalModSettings.ServermodBuildNo + ") RSM(" + Settings.RemoteServermodSettings.RemoteServermodBuildNo + ")", Logger.DEBUGLEVEL.ALWAYS_LOG);
                // This corrupt-servermod branch sets the base mod status, as it is written.
                UpdateModStatus(MOD_STATE.BASEMOD_OUTDATED);
                DoBackgroundWork(BACKGROUND_WORK.DELETE_DL_FILES);
                return;
            }
            else if (Settings.LocalModSettings.ServermodBuildNo > Settings.LocalModSettings.InstalledServermodBuild) { //not installed mod version
                UpdateModStatus(MOD_STATE.SERVERMOD_OUTDATED);
                DoBackgroundWork(BACKGROUND_WORK.SERVERMOD_UPDATE);
                return;
            }
            else if (Settings.LocalModSettings.InstalledServermodBuild > Settings.LocalModSettings.ServermodBuildNo) { //corrupted mod setup
                Logger.Log("Invalid mod setup detected: ISM(" + Settings.LocalModSettings.InstalledServermodBuild + ") SM(" + Settings.LocalModSettings.ServermodBuildNo + ")", Logger.DEBUGLEVEL.ALWAYS_LOG);
                UpdateModStatus(MOD_STATE.BASEMOD_OUTDATED);
                DoBackgroundWork(BACKGROUND_WORK.DELETE_INSTALLED_FILES);
                return;
            }

            // Reached only when all build numbers match, which ends the chain.
            UpdateModStatus(MOD_STATE.MOD_OK);
            BoxPopup.DisplayInfo("The mod files are up to date and you are ready to play. May the force be with you!");
        }
        #endregion

        #region background worker complete
        /// <summary>
        /// Runs when a task finishes. It clears the task state first so any follow-up task started
        /// here passes the busy check in DoBackgroundWork, then routes on the finished task.
        /// </summary>
        static void bWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The task must be copied before _currentTask is cleared, as it decides the branch
            // below.
            BACKGROUND_WORK completedWork = _currentTask;
            _currentTask = BACKGROUND_WORK.NONE;
            SetTaskUI(null);
            Logger.Log("Background operation complete: " + completedWork, Logger.DEBUGLEVEL.MAX);

            switch (completedWork)
            {
                case BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED:
                    // The status is applied first; the dialogs below only add the user's choice of
                    // follow-up.
                    UpdateModStatus((MOD_STATE)e.Result);
                    switch ((MOD_STATE)e.Result)
                    {
                        case MOD_STATE.LAUNCHER_OUTDATED:
                            MessageBoxResult resI = BoxPopup.DisplayDialog("The launcher application is outdated. Download and install the update?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxResult.Yes);
                            if (resI == MessageBoxResult.Yes)
                            {
                                DoBackgroundWork(BACKGROUND_WORK.LAUNCHER_DOWNLOAD);
                                SwitchToSetupTab();
                            }
                            break;
                        case MOD_STATE.SERVERMOD_OUTDATED:
                        case MOD_STATE.BASEMOD_OUTDATED:
                            MessageBoxResult res;
                            // A downloaded build of -1 means no mod files exist yet, so the prompt
                            // asks for a first download instead of an update.
                            if (Settings.LocalModSettings.ModBuildNo == -1)
                                res = BoxPopup.DisplayDialog("You need to download the mod files to play Selnelia. Proceed?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxResult.Yes);
                            else
                                res = BoxPopup.DisplayDialog("The mod files are outdated. Download and install updated mod files?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxResult.Yes);
                            if (res == MessageBoxResult.Yes)
                            {
                                ModDownloadUpdate();
                                SwitchToSetupTab();
                            }
                            break;
                        case MOD_STATE.UNKNOWN_NO_INTERNET:
                            BoxPopup.DisplayError("The mod config files could not be downloaded. Please check your internet connection.");
                            SwitchToSetupTab();
                            break;
                        case MOD_STATE.MOD_OK:
                            Logger.Log("Mod files are up to date!", Logger.DEBUGLEVEL.MIN);
                            BoxPopup.DisplayInfo("The mod files are up to date!");
                            break;
                    }
                    break;
                // The quiet startup check: MOD_OK only updates the status, and any other result
                // escalates to the forced check, which asks the user.
                case BACKGROUND_WORK.CHECK_FOR_UPDATES:
                    UpdateModStatus((MOD_STATE)e.Result);
                    if ((MOD_STATE)e.Result != MOD_STATE.MOD_OK)
                        DoBackgroundWork(BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED);
                    break;
                case BACKGROUND_WORK.LAUNCHER_DOWNLOAD:
                    // Aborted and failed launcher updates both keep the launcher-outdated status,
                    // and only the log text differs.
                    if ((RESULT_CODE)e.Result == RESULT_CODE.RESULT_ABORTED) {
                        Logger.Log("Launcher Update aborted!", Logger.DEBUGLEVEL.MIN);
                        UpdateModStatus(MOD_STATE.LAUNCHER_OUTDATED);
                    }
                    else if ((RESULT_CODE)e.Result != RESULT_CODE.RESULT_OK) {
                        Logger.Log("Launcher Update failed!", Logger.DEBUGLEVEL.MIN);
                        UpdateModStatus(MOD_STATE.LAUNCHER_OUTDATED);
                    }
                    else
                        Shutdown();
                    break;
                case BACKGROUND_WORK.BASEMOD_DOWNLOAD:
                case BACKGROUND_WORK.BASEMOD_UPDATE:
                case BACKGROUND_WORK.SERVERMOD_DOWNLOAD:
                case BACKGROUND_WORK.SERVERMOD_UPDATE:
                    // A successful step calls the decision ladder again so the next step starts,
                    // or MOD_OK is reached.
                    if ((RESULT_CODE)e.Result == RESULT_CODE.RESULT_OK) //recheck
                        ModDownloadUpdate();
                    else if ((RESULT_CODE)e.Result == RESULT_CODE.RESULT_ABORTED)
                    {
                        Logger.Log("Mod Update aborted!", Logger.DEBUGLEVEL.MIN);
                        // Passing the current status restores the play button title that the task
                        // title replaced.
                        UpdateModStatus(_modStatus);
                    }
                    else {
                        Logger.Log("Mod Update failed!", Logger.DEBUGLEVEL.MIN);
                        BoxPopup.DisplayError("Mod Update failed. Please check the log for more info!");
                        SwitchToLogTab();
                        UpdateModStatus(_modStatus);
                    }
                    break;
                case BACKGROUND_WORK.DELETE_DL_FILES:
                case BACKGROUND_WORK.DELETE_INSTALLED_FILES:
                    if ((RESULT_CODE)e.Result == RESULT_CODE.RESULT_OK)
                        Logger.Log("Deletion successful!", Logger.DEBUGLEVEL.MIN);
                    else if ((RESULT_CODE)e.Result == RESULT_CODE.RESULT_ABORTED)
                        Logger.Log("Deletion aborted!", Logger.DEBUGLEVEL.MIN);
                    else
                        Logger.Log("Deletion failed!", Logger.DEBUGLEVEL.MIN);
                    // Whatever the deletion outcome, a forced check runs next, so the status
                    // reflects the files that remain.
                    DoBackgroundWork(BACKGROUND_WORK.CHECK_FOR_UPDATES_FORCED); //might mean update / has to be updated!
                    break;
            }

            // Runs after any follow-up task has been queued, so the labels update while that task
            // runs.
            RefreshGUI();
        }
        #endregion
    }
}
