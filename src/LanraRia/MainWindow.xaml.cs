/*
 * Code-behind for the launcher's main window: it sets the default font, binds the window's caption
 * commands, and forwards button and slider events to static methods on MainLogic, which receives
 * the window once it has loaded. Two embedded Awesomium browsers share one set of back, forward,
 * reload and home buttons, and each handler checks the selected tab to pick the browser.
 * Frame-loading events switch a shared loading animation and the reload button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Awesomium.Core;
using Awesomium.Windows.Controls;

namespace LanraRia {
    public partial class MainWindow : Window {
        public MainWindow() {
            InitializeComponent();

            // Changing default metadata affects every TextElement and TextBlock in the application
            // that sets no font of its own, not just this window; the family is looked up by name
            // in the application's pack resources.
            TextElement.FontFamilyProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(new FontFamily(new Uri("pack://application:,,,/"), "./#Ubuntu")));
            TextBlock.FontFamilyProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(new FontFamily(new Uri("pack://application:,,,/"), "./#Ubuntu")));

            // WPF gives the SystemCommands no built-in handlers, so each is bound here; the
            // can-execute callbacks enable maximize, restore and minimize according to ResizeMode.
            this.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow, OnCanResizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow, OnCanMinimizeWindow));
            this.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow, OnCanResizeWindow));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // MainLogic receives the window here, after the XAML tree is built and loaded, rather
            // than in the constructor.
            MainLogic.Init(this);
        }

        private void ServerButton_Click(object sender, RoutedEventArgs e) {
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            MainLogic.GUI_CancelTask();
        }

        private void UpdateButtonMain_Click(object sender, RoutedEventArgs e) {
            MainLogic.GUI_CheckForUpdates();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e) {
            MainLogic.GUI_Play();
        }

        private void saveLauncherSettingsButton_Click(object sender, RoutedEventArgs e) {
            MainLogic.GUI_SaveLauncherSettings();
        }

        private void saveModSettingsButton_Click(object sender, RoutedEventArgs e) {
            MainLogic.GUI_SaveGameModSettings();
        }

        private void UpdateButtonSetup_Click(object sender, RoutedEventArgs e) {
            MainLogic.GUI_CheckForUpdates();
        }

        private void DeleteInstalledFilesButton_Click(object sender, RoutedEventArgs e) {
            MainLogic.GUI_DeleteInstalledFiles();
        }

        private void DeleteDlFilesButton_Click(object sender, RoutedEventArgs e) {
            MainLogic.GUI_DeleteDlFiles();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            // A press on any area whose MouseDown bubbles to the window starts a drag-move of the
            // whole window.
            DragMove();
        }

        private void webControl_WindowClose(object sender, WindowCloseEventArgs e) {
            // Close requests raised inside a child frame are ignored; only a page-level close
            // shuts the launcher down.
            if (!e.IsCalledFromFrame) {
                MainLogic.Shutdown();
            }
        }

        private void GameServerBrowser_GotFocus(object sender, RoutedEventArgs e) {
            // Each time a browser gains focus it reloads; false means the cache is not bypassed.
            GameServerBrowser.Reload(false);
        }

        private void HomeBrowser_GotFocus(object sender, RoutedEventArgs e) {
            HomeBrowser.Reload(false);
        }

        private void OnCanResizeWindow(object sender, CanExecuteRoutedEventArgs e) {
            // Maximize and restore need one of the two resizable modes; minimize is allowed in
            // every mode except NoResize, including CanMinimize.
            e.CanExecute = ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip;
        }

        private void OnCanMinimizeWindow(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = ResizeMode != ResizeMode.NoResize;
        }

        private void OnCloseWindow(object target, ExecutedRoutedEventArgs e) {
            SystemCommands.CloseWindow(this);
        }

        private void OnMaximizeWindow(object target, ExecutedRoutedEventArgs e) {
            SystemCommands.MaximizeWindow(this);
        }

        private void OnMinimizeWindow(object target, ExecutedRoutedEventArgs e) {
            SystemCommands.MinimizeWindow(this);
        }

        private void OnRestoreWindow(object target, ExecutedRoutedEventArgs e) {
            SystemCommands.RestoreWindow(this);
        }

        private void transparency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            MainLogic.GUI_TransparencyChanged(e.NewValue);
        }

        private void BrowserBackButton_Click(object sender, RoutedEventArgs e) {
            // The shared navigation buttons drive GameServerBrowser while the server tab is
            // selected and HomeBrowser for any other tab.
            if (GameserverTab.IsSelected) {
                GameServerBrowser.GoBack();
                return;
            }
            HomeBrowser.GoBack();
        }

        private void BrowserFordward_Click(object sender, RoutedEventArgs e) {
            if (GameserverTab.IsSelected) {
                GameServerBrowser.GoForward();
                return;
            }
            HomeBrowser.GoForward();
        }

        private void UpdateBrowserButtons(WebControl browser) {
            // A browser whose view is not live is not asked for its history, so the buttons keep
            // their previous state.
            if (!browser.IsLive) {
                return;
            }
            BrowserBackButton.IsEnabled = browser.CanGoBack();
            BrowserForwardButton.IsEnabled = browser.CanGoForward();
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // SelectionChanged bubbles up from nested selectors such as list boxes, so only events
            // whose source is a TabControl are handled.
            if (e.Source is TabControl) {
                if (GameserverTab.IsSelected) {
                    BrowserControlButtons.Visibility = Visibility.Visible;
                    UpdateBrowserButtons(GameServerBrowser);
                    return;
                }
                if (HomeTab.IsSelected) {
                    BrowserControlButtons.Visibility = Visibility.Visible;
                    UpdateBrowserButtons(HomeBrowser);
                    return;
                }
                // Tabs without a browser use Hidden, which keeps the buttons' layout space.
                BrowserControlButtons.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Main-frame loads start the storyboard and lighten the material brush; completion stops
        /// it and restores gray.
        /// </summary>
        private void BrowserLoading() {
            BrowserReloadButton.IsEnabled = false;
            LoadingCubeSB.Begin();
            matDiffuseMain.Brush = Brushes.AliceBlue;
        }

        private void BrowserLoadComplete() {
            BrowserReloadButton.IsEnabled = true;
            LoadingCubeSB.Stop();
            matDiffuseMain.Brush = Brushes.DarkGray;
        }

        private void HomeBrowser_LoadingFrame(object sender, FrameEventArgs e) {
            if (e.IsMainFrame) {
                BrowserLoading();
            }
            // Child-frame loads leave the indicator alone but still refresh the history buttons
            // when this browser's tab is showing.
            if (HomeTab.IsSelected) {
                UpdateBrowserButtons(HomeBrowser);
            }
        }

        private void HomeBrowser_LoadingFrameComplete(object sender, FrameEventArgs e) {
            if (e.IsMainFrame) {
                BrowserLoadComplete();
            }
        }

        private void GameBrowser_LoadingFrame(object sender, FrameEventArgs e) {
            if (e.IsMainFrame) {
                BrowserLoading();
            }
            if (GameserverTab.IsSelected) {
                UpdateBrowserButtons(GameServerBrowser);
            }
        }

        private void GameBrowser_LoadingFrameComplete(object sender, FrameEventArgs e) {
            if (e.IsMainFrame) {
                BrowserLoadComplete();
            }
        }

        private void BrowserReloadButton_Click(object sender, RoutedEventArgs e) {
            if (GameserverTab.IsSelected) {
                GameServerBrowser.Reload(false);
                return;
            }
            HomeBrowser.Reload(false);
        }

        private void BrowserHomeButton_Click(object sender, RoutedEventArgs e) {
            if (GameserverTab.IsSelected) {
                GameServerBrowser.Source = new Uri("http://modsite.example/");
                return;
            }
            HomeBrowser.Source = new Uri("http://modsite.example/launcher/version.php");
        }
    }
}
