/*
 * The launcher's main window. It loads the launcher config, merges servers.json into that config's
 * server list and keeps one server selected. Choosing a server stores the choice, fills the
 * install folder, login and link buttons from the entry, applies its background and theme, and
 * starts a cancellable status and scan check. Play and Full scan run through RunBusyAsync, which
 * locks both buttons and turns failures into message boxes, while service progress reaches the
 * controls through the Dispatcher. Changes this window makes to the shared config are written at
 * once with JsonUtil.Save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EvlaTra.Launcher.Helpers;
using EvlaTra.Launcher.Models;
using EvlaTra.Launcher.Services;
using EvlaTra.Launcher.Views;

namespace EvlaTra.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one config instance for the session. It is changed in place and handed to the
        /// Backgrounds and Server settings dialogs, so their edits and this window's edits land in
        /// the same object.
        /// </summary>
        private readonly LauncherConfig _cfg;
        /// <summary>
        /// Belongs to the most recent status and scan look-up. Each refresh cancels it and replaces
        /// it.
        /// </summary>
        private CancellationTokenSource? _infoCts;

        public MainWindow()
        {
            InitializeComponent();

            _cfg = JsonUtil.LoadOrCreate();
            // At startup nothing is removed, so a custom server that exists only in launcher.json
            // survives. Removal happens only after Server settings has saved.
            JoinServersFile(removeDeleted: false);
            // If the saved id is no longer in the list, the first server is selected instead.
            SelectServer(_cfg.SelectedServerId);
        }

        /// <summary>
        /// Null while the combo is empty or while SelectServer has just reset its ItemsSource.
        /// </summary>
        private ServerEntry? Selected => ServerCombo.SelectedItem as ServerEntry;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyResolvedBackground();
            AppearanceService.ApplyTheme(_cfg, _cfg.SelectedServerId);
        }

        /// <summary>
        /// Called by BackgroundsWindow on its Owner by reflection whenever a background setting
        /// changes.
        /// </summary>
        public void ApplyResolvedBackground()
        {
            // An empty or null path means no background resolves, and the image is cleared.
            var path = BackgroundResolver.GetEffectiveBackgroundPath(_cfg, _cfg.SelectedServerId);
            try
            {
                if (string.IsNullOrEmpty(path)) { BackgroundImage.Source = null; return; }

                // OnLoad reads the file now and releases it, so the picture can still be deleted
                // from the Backgrounds window while it is shown here.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // A relative path throws UriFormatException here, and an unreadable image fails at
                // EndInit. Both land in the catch and clear the background instead of propagating.
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit();
                BackgroundImage.Source = bmp;
            }
            catch { BackgroundImage.Source = null; }
        }

        /// <summary>
        /// Each servers.json entry replaces the entry with the same id or is appended. Server
        /// settings never shows the talon- profiles, so their install folder, login and last scan
        /// are kept from the entry they replace. After Server settings saved, a custom server the
        /// file no longer lists was deleted there and is removed here too.
        /// </summary>
        private void JoinServersFile(bool removeDeleted)
        {
            List<ServerEntry> file;
            // If the file is missing or malformed, the method returns without touching or saving
            // the config. A file holding just null counts as an empty list.
            try { file = JsonSerializer.Deserialize<List<ServerEntry>>(File.ReadAllText(ServersBootstrap.ServersPath)) ?? new(); }
            catch { return; }

            foreach (var entry in file)
            {
                // Ids match ignoring case, so an entry "Talon-NGE" replaces a stored "talon-nge".
                var i = _cfg.Servers.FindIndex(s => string.Equals(s.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
                if (i < 0) { _cfg.Servers.Add(entry); continue; }

                var old = _cfg.Servers[i];
                if (ServersBootstrap.IsPrebaked(entry))
                {
                    entry.InstallDir = old.InstallDir;
                    entry.SavedUsername = old.SavedUsername;
                    entry.RememberMe = old.RememberMe;
                    entry.LastScanUtc = old.LastScanUtc;
                }
                // The entry object itself replaces the old one. Anything still holding the old
                // object, such as the combo's selected item, is stale until SelectServer rebinds.
                _cfg.Servers[i] = entry;
            }

            // Prebaked entries are never removed here, even when the file omits them.
            if (removeDeleted)
                _cfg.Servers.RemoveAll(s => !ServersBootstrap.IsPrebaked(s) &&
                    !file.Any(f => string.Equals(f.Id, s.Id, StringComparison.OrdinalIgnoreCase)));

            JsonUtil.Save(_cfg);
        }

        private void SelectServer(string? id)
        {
            // Resetting to null first makes the combo re-read the list. Assigning the same List
            // instance again would not refresh it.
            ServerCombo.ItemsSource = null;
            ServerCombo.ItemsSource = _cfg.Servers;
            // Example: id "gone" with servers [a, b] selects a. With an empty list, nothing is
            // selected.
            ServerCombo.SelectedItem =
                _cfg.Servers.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? _cfg.Servers.FirstOrDefault();
        }

        private async void ServerCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also catches the null selection caused by the ItemsSource reset in SelectServer, so
            // that transient change saves nothing.
            if (Selected is not ServerEntry s) return;

            _cfg.SelectedServerId = s.Id;
            JsonUtil.Save(_cfg);

            InstallDirBox.Text = s.InstallDir ?? string.Empty;
            UsernameBox.Text = s.SavedUsername ?? string.Empty;
            RememberMeChk.IsChecked = s.RememberMe;
            // A link button is enabled only when its URL is not blank.
            foreach (var (button, url) in Links(s))
                button.IsEnabled = !string.IsNullOrWhiteSpace(url);

            ApplyResolvedBackground();
            AppearanceService.ApplyTheme(_cfg, s.Id);
            await RefreshServerInfoAsync(s);
        }

        /// <summary>
        /// A newer call cancels the look-ups of the older one, so a slow server cannot overwrite
        /// the status of the one selected after it.
        /// </summary>
        private async Task RefreshServerInfoAsync(ServerEntry s)
        {
            _infoCts?.Cancel();
            // The local cts pins this call's token. The field may already belong to a newer call
            // by the time the awaits return.
            var cts = _infoCts = new CancellationTokenSource();
            StatusText.Text = "Checking server...";
            ScanStatusText.Text = string.Empty;

            try
            {
                var status = await StatusService.GetStatusAsync(s, cts.Token);
                // A look-up that finishes without throwing after being superseded must still not
                // overwrite the newer server's status.
                if (cts.IsCancellationRequested) return;
                // Example: PingMs 42 with Uptime null shows "Online - 42 ms".
                StatusText.Text = status.Online
                    ? $"Online - {status.PingMs} ms" + (status.Uptime != null ? $" - uptime {status.Uptime}" : "")
                    : "Offline";

                var last = string.Empty;
                // Only the last progress message is kept, and it is shown once the evaluation
                // ends.
                await FullScanService.EvaluateAsync(s, p => last = p.Message, cts.Token);
                if (!cts.IsCancellationRequested) ScanStatusText.Text = last;
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Typed text is committed when the box loses focus.
        /// </summary>
        private void InstallDirBox_LostFocus(object sender, RoutedEventArgs e) => SetInstallDir(InstallDirBox.Text);

        private void BrowseInstall_Click(object sender, RoutedEventArgs e)
        {
            ClickSound();
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select install directory"
            };

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                InstallDirBox.Text = dlg.SelectedPath;
                SetInstallDir(dlg.SelectedPath);
            }
        }

        private async void SetInstallDir(string dir)
        {
            // The comparison uses the trimmed input, but the untrimmed text is stored. A stored
            // null equals "", so clearing an already empty box does nothing.
            if (Selected is not ServerEntry s || string.Equals(s.InstallDir ?? "", dir.Trim())) return;
            s.InstallDir = dir;
            JsonUtil.Save(_cfg);
            // The status and scan evaluation re-run for the new folder.
            await RefreshServerInfoAsync(s);
        }

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            ClickSound(play: true);
            if (Selected is not ServerEntry s) return;

            s.RememberMe = RememberMeChk.IsChecked == true;
            // The username is kept only while RememberMe is checked. The password is never stored
            // here and goes only to LaunchAsync.
            s.SavedUsername = s.RememberMe ? UsernameBox.Text : null;
            JsonUtil.Save(_cfg);

            await RunBusyAsync("Launch", () =>
                LaunchService.LaunchAsync(s, UsernameBox.Text, PasswordBox.Password, p => ShowProgress(p.Percent, p.Message)));
        }

        private async void FullScan_Click(object sender, RoutedEventArgs e)
        {
            ClickSound();
            if (Selected is not ServerEntry s) return;

            await RunBusyAsync("Full scan", async () =>
            {
                // If RunAsync throws, this save is skipped and RunBusyAsync shows the error.
                await FullScanService.RunAsync(s, p => ShowProgress(p.Percent, p.Message));
                // The scan sets LastScanUtc.
                JsonUtil.Save(_cfg);
            });
        }

        /// <summary>
        /// Play and Full scan stay disabled while either runs. A failure is shown to the user and
        /// the launcher keeps running.
        /// </summary>
        private async Task RunBusyAsync(string title, Func<Task> work)
        {
            // Both buttons are locked before the work starts, so a second click cannot start a
            // parallel launch or scan.
            PlayBtn.IsEnabled = FullScanBtn.IsEnabled = false;
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs after success and after failure alike, so the buttons never stay
                // locked.
                PlayBtn.IsEnabled = FullScanBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Progress arrives off the UI thread, so it goes through the Dispatcher.
        /// </summary>
        private void ShowProgress(double percent, string message) =>
            Dispatcher.BeginInvoke(() =>
            {
                // BeginInvoke queues the update, so the bar can change shortly after the work
                // itself has returned.
                ProgressBar.Value = percent;
                ProgressText.Text = message;
            });

        private void ServerSettings_Click(object sender, RoutedEventArgs e)
        {
            ClickSound();
            if (Selected is not ServerEntry s) return;

            // The dialog gets the live Servers list. A result of true means it saved.
            var dlg = new ServerSettingsWindow(s, _cfg.Servers) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            JoinServersFile(removeDeleted: true);
            // If the dialog names no server, the current id is kept. If that server was just
            // removed, SelectServer falls back to the first one.
            SelectServer(dlg.SelectedServerIdAfterClose ?? _cfg.SelectedServerId);
        }

        private void Backgrounds_Click(object sender, RoutedEventArgs e)
        {
            ClickSound();
            // The dialog's result is ignored, because background changes are applied while it is
            // open.
            new BackgroundsWindow(_cfg, _cfg.SelectedServerId) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Pairs each link button with its URL. These pairs both enable the buttons and find the
        /// clicked button's URL. With no server, every URL is null.
        /// </summary>
        private (Button Button, string? Url)[] Links(ServerEntry? s) => new[]
        {
            (WebsiteBtn, s?.WebsiteUrl),
            (DiscordBtn, s?.DiscordUrl),
            (DonateBtn, s?.DonateUrl),
            (PatchNotesBtn, s?.PatchNotesUrl)
        };

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            ClickSound();
            // A sender that is none of the four buttons yields the default tuple. Its null Url
            // makes the method return.
            var url = Links(Selected).FirstOrDefault(l => l.Button == sender).Url;
            if (string.IsNullOrWhiteSpace(url)) return;

            // UseShellExecute hands the URL to the system's default handler. Without it, .NET
            // would try to start the URL as a program.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Open link", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClickSound(bool play = false)
        {
            // Every click sound, the Play sound included, is gated by this one setting.
            if (!_cfg.Ui.LauncherClickSoundsEnabled) return;
            if (play) SoundService.PlayPlay();
            else SoundService.PlayClick();
        }
    }
}
