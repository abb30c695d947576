/*
 * Edits the launcher's list of server entries in a window. A constructor builds a private working
 * list, either from the servers file at ServersBootstrap.ServersPath plus one given entry or from
 * a supplied collection, and leaves out every entry whose Id starts with "talon-". The list is
 * bound to ServersList. Choosing an item makes it Entry and copies its fields into the form, and
 * form values are written back only into the selected entry when Save is pressed. Add, duplicate
 * and delete change the working list in memory; Save then serializes the whole list over the file
 * and closes with a true result, while Cancel writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using EvlaTra.Launcher.Models;
using EvlaTra.Launcher.Services;

namespace EvlaTra.Launcher
{
    public partial class ServerSettingsWindow : Window
    {
        /// <summary>
        /// Points at the entry whose values fill the form; after construction it is the selected
        /// list item itself, or a fresh blank entry when nothing is selected, not the object passed
        /// to the constructor.
        /// </summary>
        public ServerEntry Entry { get; private set; }
        /// <summary>
        /// Set to true by add, duplicate, a confirmed delete and by Save when an item is selected,
        /// even if no value actually changed; Cancel does not reset it.
        /// </summary>
        public bool Modified { get; private set; }
        /// <summary>
        /// Id of the item that was selected when Save succeeded, so the caller can reselect it; it
        /// stays null after Cancel or when nothing was selected.
        /// </summary>
        public string? SelectedServerIdAfterClose { get; private set; }

        /// <summary>
        /// Working copy of every editable server; the ListBox is bound to this plain list, which
        /// raises no change notifications, hence the ItemsSource resets after each change.
        /// </summary>
        private readonly List<ServerEntry> _servers = new List<ServerEntry>();
        /// <summary>
        /// Set when servers.json exists but could not be read, so saving must not replace it with
        /// the partial list.
        /// </summary>
        private bool _diskUnreadable;

        /// <summary>
        /// Starts from the servers file on disk, then merges the given entry in by Id; the first
        /// remaining item is selected.
        /// </summary>
        public ServerSettingsWindow(ServerEntry entry)
        {
            InitializeComponent();
            // The null check runs before loading; Entry is replaced again by BindListAndSelect
            // below.
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));

            // Load all servers from disk, excluding prebaked "Talon Servers"
            LoadServersFromDiskOrSingle(entry);

            // Never expose prebaked entries to the editor UI
            _servers.RemoveAll(s => IsPrebaked(s));

            // Example: if the list is [A, B] after prebaked entries are removed, A is selected; an
            // empty list gives null and a blank form.
            var firstId = _servers.FirstOrDefault()?.Id;
            BindListAndSelect(firstId);
        }

        /// <summary>
        /// Builds the working list from a caller-supplied collection instead of the file, so
        /// _diskUnreadable stays false and Save will overwrite the file with this list. Each entry
        /// is cloned, so edits in this window do not change the caller's objects.
        /// </summary>
        public ServerSettingsWindow(ServerEntry entry, IEnumerable<ServerEntry> allServers)
        {
            InitializeComponent();
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            _servers.Clear();
            if (allServers != null)
                _servers.AddRange(allServers.Where(s => !IsPrebaked(s)).Select(Clone));
            // A prebaked entry passed in is not added, matching the first constructor, where it is
            // removed after the upsert.
            if (!IsPrebaked(entry)) Upsert(entry);

            var firstId = _servers.FirstOrDefault()?.Id;
            BindListAndSelect(firstId);
        }

        /// <summary>
        /// Example: Id " Talon-East " trims and lowercases to "talon-east" and counts as prebaked;
        /// a null, empty or blank Id never does.
        /// </summary>
        private static bool IsPrebaked(ServerEntry s)
        {
            if (s == null) return false;
            if (string.IsNullOrWhiteSpace(s.Id)) return false;
            return s.Id.Trim().ToLowerInvariant().StartsWith("talon-");
        }

        /// <summary>
        /// The Id is matched ignoring case, and an unknown or blank Id leaves no selection. The
        /// selection is set before the handler is attached, so the form is filled explicitly below.
        /// </summary>
        private void BindListAndSelect(string? idToSelect)
        {
            // Clearing first makes the ListBox rebuild its items from the list, since assigning
            // the same instance again would not refresh it.
            ServersList.ItemsSource = null;
            ServersList.ItemsSource = _servers;

            if (!string.IsNullOrWhiteSpace(idToSelect))
            {
                var match = _servers.FirstOrDefault(s => s.Id.Equals(idToSelect, StringComparison.OrdinalIgnoreCase));
                if (match != null) ServersList.SelectedItem = match;
            }

            // Removing before adding keeps exactly one subscription when this method runs more
            // than once.
            ServersList.SelectionChanged -= ServersList_SelectionChanged;
            ServersList.SelectionChanged += ServersList_SelectionChanged;

            var selected = ServersList.SelectedItem as ServerEntry;
            if (selected != null) { Entry = selected; LoadValues(selected); }
            else { Entry = new ServerEntry(); ClearValues(); }

            UpdateToolbarButtons();
        }

        /// <summary>
        /// Each selection change discards unsaved form edits, because the boxes are refilled from
        /// the newly selected entry. Resetting ItemsSource also clears the selection briefly, which
        /// goes through the else branch.
        /// </summary>
        private void ServersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = ServersList.SelectedItem as ServerEntry;
            if (selected != null) { Entry = selected; LoadValues(selected); }
            else { Entry = new ServerEntry(); ClearValues(); }

            UpdateToolbarButtons();
        }

        /// <summary>
        /// Duplicate and delete need a selected entry, so both are disabled when none is selected;
        /// the null checks and the catch keep this harmless if it runs before the named controls
        /// exist.
        /// </summary>
        private void UpdateToolbarButtons()
        {
            try
            {
                var has = ServersList.SelectedItem is ServerEntry;
                if (DupBtn != null) DupBtn.IsEnabled = has;
                if (DelBtn != null) DelBtn.IsEnabled = has;
            }
            catch { }
        }

        /// <summary>
        /// Blank-form defaults are the PreCU type at index 0, port 44453 and all five behavior
        /// boxes checked, matching the fallbacks LoadValues uses for type and port.
        /// </summary>
        private void ClearValues()
        {
            try
            {
                NameBox.Text = string.Empty;
                TypeCombo.SelectedIndex = 0;
                InstallDirBox.Text = string.Empty;
                ExeNameBox.Text = string.Empty;
                LoginHostBox.Text = string.Empty;
                LoginPortBox.Text = "44453";
                ModsPathBox.Text = string.Empty;

                FullScanUrlBox.Text = string.Empty;
                PatchNotesUrlBox.Text = string.Empty;
                StatusUrlBox.Text = string.Empty;
                PingUrlBox.Text = string.Empty;
                WebsiteUrlBox.Text = string.Empty;
                DonateUrlBox.Text = string.Empty;
                DiscordUrlBox.Text = string.Empty;

                FpsOnChk.IsChecked = true;
                CameraOnChk.IsChecked = true;
                RamLAAOnChk.IsChecked = true;
                RememberMeChk.IsChecked = true;
                RestoreCfgsChk.IsChecked = true;
            }
            catch { }
        }

        /// <summary>
        /// The given entry always ends up in the list, either appended or merged over a disk entry
        /// with the same Id.
        /// </summary>
        private void LoadServersFromDiskOrSingle(ServerEntry single)
        {
            try
            {
                var path = ServersBootstrap.ServersPath;
                if (File.Exists(path))
                {
                    // A missing or empty file leaves the list empty; a read or parse error marks
                    // the file unreadable and the passed entry is still upserted.
                    var disk = JsonSerializer.Deserialize<List<ServerEntry>>(File.ReadAllText(path)) ?? new List<ServerEntry>();
                    _servers.AddRange(disk);
                }
            }
            catch { _diskUnreadable = true; }

            Upsert(single);
        }

        /// <summary>
        /// A blank Id gets a new GUID written onto the caller's object itself. A match by Id,
        /// ignoring case, is overwritten field by field but keeps its own Id and position;
        /// otherwise a clone is appended, so the list never holds the caller's instance.
        /// </summary>
        private void Upsert(ServerEntry incoming)
        {
            if (string.IsNullOrWhiteSpace(incoming.Id))
                incoming.Id = Guid.NewGuid().ToString();

            var existing = _servers.FirstOrDefault(s => s.Id.Equals(incoming.Id, StringComparison.OrdinalIgnoreCase));
            if (existing == null) _servers.Add(Clone(incoming));
            else CopyInto(incoming, existing);
        }

        private void LoadValues(ServerEntry e)
        {
            NameBox.Text = e.Name ?? string.Empty;
            // Only "NGE", in any case, selects index 1; any other value, including blank, shows
            // index 0 (PreCU).
            var t = string.IsNullOrWhiteSpace(e.Type) ? "PreCU" : e.Type;
            TypeCombo.SelectedIndex = t.Equals("NGE", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            InstallDirBox.Text = e.InstallDir ?? string.Empty;
            ExeNameBox.Text = e.ExeName ?? string.Empty;

            LoginHostBox.Text = e.LoginHost ?? string.Empty;
            // A port of 0 or less shows 44453, for example on an entry whose port was never set.
            LoginPortBox.Text = (e.LoginPort > 0 ? e.LoginPort : 44453).ToString();

            ModsPathBox.Text = e.ModsPath ?? string.Empty;

            FullScanUrlBox.Text = e.FullScanUrl ?? string.Empty;
            PatchNotesUrlBox.Text = e.PatchNotesUrl ?? string.Empty;
            StatusUrlBox.Text = e.StatusUrl ?? string.Empty;
            PingUrlBox.Text = e.PingUrl ?? string.Empty;
            WebsiteUrlBox.Text = e.WebsiteUrl ?? string.Empty;
            DonateUrlBox.Text = e.DonateUrl ?? string.Empty;
            DiscordUrlBox.Text = e.DiscordUrl ?? string.Empty;

            FpsOnChk.IsChecked = e.FpsOn;
            CameraOnChk.IsChecked = e.CameraOn;
            RamLAAOnChk.IsChecked = e.RamLAAOn;
            RememberMeChk.IsChecked = e.RememberMe;
            RestoreCfgsChk.IsChecked = e.RestoreConfigsOnLaunch;
        }

        /// <summary>
        /// Writes the form into the given entry in place and is called only by Save, for the
        /// selected item. FullScanEnabled and FpsLimit have no control here and keep their existing
        /// values.
        /// </summary>
        private void SaveValuesInto(ServerEntry e)
        {
            e.Name = (NameBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(e.Name)) e.Name = "New Server";

            // The type is the text of the chosen ComboBoxItem, so it follows the item content
            // defined for the combo box, not its index.
            e.Type = (TypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "PreCU";
            if (string.IsNullOrWhiteSpace(e.Type)) e.Type = "PreCU";

            e.InstallDir = string.IsNullOrWhiteSpace(InstallDirBox.Text) ? null : InstallDirBox.Text.Trim();
            // A blank executable box falls back by type: "NGE" gives SwgClient_r.exe, and any
            // other type gives SWGEmu.exe.
            e.ExeName = string.IsNullOrWhiteSpace(ExeNameBox.Text) ? DefaultExeForType(e.Type) : ExeNameBox.Text.Trim();

            // Login target
            e.LoginHost = string.IsNullOrWhiteSpace(LoginHostBox.Text) ? (e.LoginHost ?? string.Empty) : LoginHostBox.Text.Trim();
            // A blank host box keeps the entry's previous host instead of clearing it. The port
            // changes only on a positive integer, so "abc", "" or "0" keep the old port.
            if (int.TryParse(LoginPortBox.Text, out var port) && port > 0) e.LoginPort = port;

            // Canonical login-layer cfgs for the client type
            e.LoginCfgFiles = DefaultLoginCfgFilesForType(e.Type);

            // Optional mods
            e.ModsPath = string.IsNullOrWhiteSpace(ModsPathBox.Text) ? null : ModsPathBox.Text.Trim();

            // URLs
            e.FullScanUrl = string.IsNullOrWhiteSpace(FullScanUrlBox.Text) ? null : FullScanUrlBox.Text.Trim();
            e.PatchNotesUrl = string.IsNullOrWhiteSpace(PatchNotesUrlBox.Text) ? null : PatchNotesUrlBox.Text.Trim();
            e.StatusUrl = string.IsNullOrWhiteSpace(StatusUrlBox.Text) ? null : StatusUrlBox.Text.Trim();
            e.PingUrl = string.IsNullOrWhiteSpace(PingUrlBox.Text) ? null : PingUrlBox.Text.Trim();

            // Links
            e.WebsiteUrl = string.IsNullOrWhiteSpace(WebsiteUrlBox.Text) ? null : WebsiteUrlBox.Text.Trim();
            e.DonateUrl = string.IsNullOrWhiteSpace(DonateUrlBox.Text) ? null : DonateUrlBox.Text.Trim();
            e.DiscordUrl = string.IsNullOrWhiteSpace(DiscordUrlBox.Text) ? null : DiscordUrlBox.Text.Trim();

            // Behavior
            e.FpsOn = FpsOnChk.IsChecked == true;
            e.CameraOn = CameraOnChk.IsChecked == true;
            e.RamLAAOn = RamLAAOnChk.IsChecked == true;
            e.RememberMe = RememberMeChk.IsChecked == true;
            e.RestoreConfigsOnLaunch = RestoreCfgsChk.IsChecked == true;

            // Both steps run after every field is set; an exception from Normalize or from the
            // CfgService call is swallowed, so Save still goes on to write the list.
            try { e.Normalize(); } catch { }
            try { CfgService.ApplyServerNetworkToCfg(e); } catch { }
        }

        /// <summary>
        /// Returns a new list on each call, so entries never share one list instance; NGE gets one
        /// file and every other type gets two.
        /// </summary>
        private static List<string> DefaultLoginCfgFilesForType(string type)
        {
            if (!string.IsNullOrWhiteSpace(type) && type.Equals("NGE", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "login.cfg" };
            return new List<string> { "swgemu_login.cfg", "swgemu.cfg" };
        }

        private static string DefaultExeForType(string type)
        {
            if (!string.IsNullOrWhiteSpace(type) && type.Equals("NGE", StringComparison.OrdinalIgnoreCase))
                return "SwgClient_r.exe";
            return "SWGEmu.exe";
        }

        private void AddServer_Click(object sender, RoutedEventArgs e)
        {
            var s = new ServerEntry
            {
                Id = Guid.NewGuid().ToString(),
                Name = "New Server",
                Type = "PreCU",
                ExeName = "SWGEmu.exe",
                LoginHost = "127.0.0.1",
                LoginPort = 44453,
                LoginCfgFiles = DefaultLoginCfgFilesForType("PreCU"),
                FullScanEnabled = false
            };

            _servers.Add(s);
            // Setting SelectedItem raises SelectionChanged, which updates Entry;
            // RefreshListAndSelect then loads the form again.
            RefreshListAndSelect(s);
            Modified = true;
        }

        /// <summary>
        /// The copy is taken from the stored entry, so unsaved form edits of the current item are
        /// not in it. A new Id keeps Id lookups from matching the original, and "Main" becomes
        /// "Main (Copy)".
        /// </summary>
        private void DuplicateServer_Click(object sender, RoutedEventArgs e)
        {
            var cur = ServersList.SelectedItem as ServerEntry;
            if (cur == null) return;

            var cpy = Clone(cur);
            cpy.Id = Guid.NewGuid().ToString();
            cpy.Name = cur.Name + " (Copy)";

            _servers.Add(cpy);
            RefreshListAndSelect(cpy);
            Modified = true;
        }

        private void DeleteServer_Click(object sender, RoutedEventArgs e)
        {
            var cur = ServersList.SelectedItem as ServerEntry;
            if (cur == null) return;

            var r = MessageBox.Show(this, "Delete '" + cur.Name + "'?", "Server Settings", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes) return;

            int idx = _servers.IndexOf(cur);
            _servers.RemoveAt(idx);

            // Resetting the source clears the selection, and the handler then blanks the form and
            // Entry until a new item is chosen.
            ServersList.ItemsSource = null;
            ServersList.ItemsSource = _servers;

            if (_servers.Count > 0)
            {
                // Keeps the same position, or moves to the new last item when the last one was
                // removed: deleting index 2 of 3 leaves 2 items and selects index 1.
                int next = Math.Min(idx, _servers.Count - 1);
                ServersList.SelectedIndex = next;
            }
            else
            {
                ServersList.SelectedItem = null;
                ClearValues();
            }

            Modified = true;
            UpdateToolbarButtons();
        }

        /// <summary>
        /// Rebinds the list and selects s; the explicit LoadValues fills the form even if setting
        /// the selection raised no event.
        /// </summary>
        private void RefreshListAndSelect(ServerEntry s)
        {
            ServersList.ItemsSource = null;
            ServersList.ItemsSource = _servers;
            ServersList.SelectedItem = s;
            LoadValues(s);
        }

        /// <summary>
        /// Picking a folder fills the install path, and proposes its Plugins subfolder only when
        /// the mods box is blank, so an existing mods path is left alone.
        /// </summary>
        private void BrowseInstall_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select install directory"
            };

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                InstallDirBox.Text = dlg.SelectedPath;

                // Optional default for Plugins
                if (string.IsNullOrWhiteSpace(ModsPathBox.Text))
                {
                    // Path.Combine can throw on invalid path characters; the suggestion is then
                    // skipped and the install path is still set.
                    try { ModsPathBox.Text = System.IO.Path.Combine(dlg.SelectedPath, "Plugins"); }
                    catch { }
                }
            }
        }

        private void BrowseMods_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select mods/plugins folder"
            };

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ModsPathBox.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Only the selected entry receives the form's values; every other entry is written as it
        /// is held in memory.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var cur = ServersList.SelectedItem as ServerEntry;
            if (cur != null)
            {
                SaveValuesInto(cur);
                Modified = true;
            }

            SelectedServerIdAfterClose = (ServersList.SelectedItem as ServerEntry)?.Id;

            // Every server in the list is written, including ones added, duplicated or deleted in
            // this session, whether or not the form was changed. A failed write keeps the window
            // open, so the caller never takes the servers for saved.
            if (_diskUnreadable || !PersistServersToDisk(_servers))
            {
                // Also shown when the file could not be read at startup; in that case no write is
                // attempted, because the _diskUnreadable check short-circuits
                // PersistServersToDisk.
                MessageBox.Show(this, "Could not save " + ServersBootstrap.ServersPath + ".", "Server Settings", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A true DialogResult tells a caller that opened this window with ShowDialog that the
            // list was written.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Nothing is written to disk, and in-memory adds, duplicates and deletes are dropped with
        /// the window.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Replaces the whole file with indented JSON of the list; any exception, such as an
        /// unwritable path, yields false instead of propagating.
        /// </summary>
        private static bool PersistServersToDisk(List<ServerEntry> list)
        {
            try
            {
                var path = ServersBootstrap.ServersPath;
                var json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Makes a deep copy by a JSON round trip, so lists are not shared with the source, and
        /// LoginCfgFiles is never null in the result. If the round trip throws, the properties
        /// listed below are copied by hand instead.
        /// </summary>
        private static ServerEntry Clone(ServerEntry s)
        {
            try
            {
                var json = JsonSerializer.Serialize(s);
                var copy = JsonSerializer.Deserialize<ServerEntry>(json) ?? new ServerEntry();
                copy.LoginCfgFiles = copy.LoginCfgFiles ?? new List<string>();
                return copy;
            }
            catch
            {
                return new ServerEntry
                {
                    Id = s.Id,
                    Name = s.Name,
                    Type = s.Type,
                    InstallDir = s.InstallDir,
                    ExeName = s.ExeName,
                    LoginHost = s.LoginHost,
                    LoginPort = s.LoginPort,
                    ModsPath = s.ModsPath,
                    FullScanEnabled = s.FullScanEnabled,
                    FullScanUrl = s.FullScanUrl,
                    PatchNotesUrl = s.PatchNotesUrl,
                    StatusUrl = s.StatusUrl,
                    PingUrl = s.PingUrl,
                    WebsiteUrl = s.WebsiteUrl,
                    DonateUrl = s.DonateUrl,
                    DiscordUrl = s.DiscordUrl,
                    RememberMe = s.RememberMe,
                    FpsOn = s.FpsOn,
                    FpsLimit = s.FpsLimit,
                    CameraOn = s.CameraOn,
                    RamLAAOn = s.RamLAAOn,
                    RestoreConfigsOnLaunch = s.RestoreConfigsOnLaunch,
                    LoginCfgFiles = s.LoginCfgFiles != null ? new List<string>(s.LoginCfgFiles) : new List<string>()
                };
            }
        }

        /// <summary>
        /// Copies every field except Id, so dst keeps its identity and list position; LoginCfgFiles
        /// goes into a new list, and a null source list becomes an empty one.
        /// </summary>
        private static void CopyInto(ServerEntry src, ServerEntry dst)
        {
            dst.Name = src.Name;
            dst.Type = src.Type;

            dst.InstallDir = src.InstallDir;
            dst.ExeName = src.ExeName;

            dst.LoginHost = src.LoginHost;
            dst.LoginPort = src.LoginPort;

            dst.ModsPath = src.ModsPath;

            dst.FullScanEnabled = src.FullScanEnabled;
            dst.FullScanUrl = src.FullScanUrl;
            dst.PatchNotesUrl = src.PatchNotesUrl;
            dst.StatusUrl = src.StatusUrl;
            dst.PingUrl = src.PingUrl;

            dst.WebsiteUrl = src.WebsiteUrl;
            dst.DonateUrl = src.DonateUrl;
            dst.DiscordUrl = src.DiscordUrl;

            dst.RememberMe = src.RememberMe;
            dst.FpsOn = src.FpsOn;
            dst.FpsLimit = src.FpsLimit;
            dst.CameraOn = src.CameraOn;
            dst.RamLAAOn = src.RamLAAOn;
            dst.RestoreConfigsOnLaunch = src.RestoreConfigsOnLaunch;

            dst.LoginCfgFiles = src.LoginCfgFiles != null ? new List<string>(src.LoginCfgFiles) : new List<string>();
        }
    }
}
