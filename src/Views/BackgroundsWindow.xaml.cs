/*
 * Edits the launcher's background picture and theme settings in a window with a backgrounds tab
 * and an appearance tab. Every change is written straight into the shared LauncherConfig, saved
 * with JsonUtil and then pushed to the owner window and AppearanceService. Each tab has its own
 * apply-to-all flag, which decides whether edits land in a global entry or in the entry for
 * _activeServerId, a server id that both tabs share and keep in step through their server combos.
 * Background tiles are rebuilt from BackgroundResolver and the config after each change.
 * Appearance controls are loaded from the config while _suspendAppearanceSave is set, so filling
 * them does not write back. The constructor sets initial control values before attaching handlers,
 * so opening the window saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvlaTra.Launcher.Helpers;
using EvlaTra.Launcher.Models;
using EvlaTra.Launcher.Services;

namespace EvlaTra.Launcher.Views
{
    public partial class BackgroundsWindow : Window
    {
        /// <summary>
        /// The configuration object is edited in place and passed whole to JsonUtil.Save after
        /// every change, so other holders of the same instance see the edits at once.
        /// </summary>
        private readonly LauncherConfig _cfg;
        /// <summary>
        /// Server whose per-server background and theme entries are read and written while the
        /// matching apply-to-all flag is off; both server combos update it.
        /// </summary>
        private string _activeServerId;
        /// <summary>
        /// Id of the background chosen in the active scope, prefixed builtin: or user:, reloaded
        /// from config by PopulateTiles and used to highlight a tile and to enable deleting.
        /// </summary>
        private string? _selectedId;
        /// <summary>
        /// While true, the appearance change handlers and SaveAppearance return early, so control
        /// values set from config or defaults are not saved back.
        /// </summary>
        private bool _suspendAppearanceSave;

        public BackgroundsWindow(LauncherConfig cfg, string activeServerId)
        {
            InitializeComponent();

            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            // With no server id given, the first configured server is used, or a fixed literal id
            // when the server list is empty.
            _activeServerId = string.IsNullOrWhiteSpace(activeServerId)
                ? (cfg.Servers.FirstOrDefault()?.Id ?? "precu")
                : activeServerId;

            // Initial toggle
            ApplyToAllCheckBox.IsChecked = _cfg.Background?.ApplyToAll ?? false;
            // The server combo only matters in per-server mode, so it is disabled while
            // apply-to-all is on.
            ServerSelectCombo.IsEnabled = !(ApplyToAllCheckBox.IsChecked ?? false);
            // The random-on-start box is set before its Checked and Unchecked handlers are
            // attached below, so this initial value does not call SaveRandom.
            RandomOnStartCheck.IsChecked = ResolveRandom();

            // Populate servers dropdown
            PopulateServers();

            // Populate backgrounds
            PopulateTiles();

            // Server selection changed
            ServerSelectCombo.SelectionChanged += (_, __) =>
            {
                // Items built by PopulateServers carry the server id in Tag; a selection without
                // one, such as a cleared combo, is ignored.
                if (ServerSelectCombo.SelectedItem is ComboBoxItem item && item.Tag is string id)
                {
                    _activeServerId = id;
                    // Setting IsChecked here raises Checked or Unchecked, but SaveRandom skips a
                    // value the server already resolves to, so browsing creates no entry.
                    RandomOnStartCheck.IsChecked = ResolveRandom(); // load per-server setting
                    // PopulateTiles rereads the selected id for the new server, so the highlighted
                    // tile follows the server.
                    PopulateTiles();
                    // Both tabs write to _activeServerId, so the Appearance tab shows the same
                    // server.
                    AppearanceServerCombo.SelectedIndex = ServerSelectCombo.SelectedIndex;
                }
            };

            // Apply-to-all toggled
            ApplyToAllCheckBox.Checked += (_, __) =>
            {
                // The flag is saved first so that ResolveRandom and PopulateTiles below read from
                // the newly chosen scope.
                SaveBackgroundApplyToAll(true);
                ServerSelectCombo.IsEnabled = false;
                RandomOnStartCheck.IsChecked = ResolveRandom();
                PopulateTiles();
            };
            ApplyToAllCheckBox.Unchecked += (_, __) =>
            {
                // Turning apply-to-all off hands control back to per-server entries; servers
                // without an entry still fall back to the global values.
                SaveBackgroundApplyToAll(false);
                ServerSelectCombo.IsEnabled = true;
                RandomOnStartCheck.IsChecked = ResolveRandom();
                PopulateTiles();
            };

            // Random on start toggled
            RandomOnStartCheck.Checked += (_, __) => SaveRandom(true);
            RandomOnStartCheck.Unchecked += (_, __) => SaveRandom(false);

            // Add / Reset
            AddBackgroundButton.Click += AddBackgroundButton_Click;
            ResetBackgroundButton.Click += ResetBackgroundButton_Click;

            // Delete
            if (this.FindName("DeleteSelectedButton") is Button deleteBtn)
                deleteBtn.Click += DeleteSelectedButton_Click;

            // ---- Appearance tab
            InitAppearanceTab();

            // Close
            if (this.FindName("CloseButton") is Button close)
                close.Click += (_, __) => Close();
        }

        // Drag helpers (hooked from XAML)
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is still down, and any exception it
            // raises is swallowed, so the click then does nothing.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        }

        // ---------- Background logic ----------
        private bool ResolveRandom()
        {
            // In per-server mode the active server's entry is read when one exists; otherwise,
            // including apply-to-all mode, the global flag is used, or false when no global entry
            // is saved. For example, with apply-to-all off and no entry for the active server, a
            // global RandomOnStart of true gives true.
            if (!(_cfg.Background?.ApplyToAll ?? false) &&
                _cfg.Background?.PerServer != null &&
                _cfg.Background.PerServer.TryGetValue(_activeServerId, out var per))
                return per.RandomOnStart;

            return _cfg.Background?.Global?.RandomOnStart ?? false;
        }

        private string? ReadSelectedFromConfig()
        {
            // Same precedence as ResolveRandom: an existing per-server entry wins even when its
            // SelectedId is null, and then null is returned rather than the global id.
            if (!(_cfg.Background?.ApplyToAll ?? false) &&
                _cfg.Background?.PerServer != null &&
                _cfg.Background.PerServer.TryGetValue(_activeServerId, out var per))
                return per.SelectedId;

            return _cfg.Background?.Global?.SelectedId;
        }

        private void SaveBackgroundApplyToAll(bool applyAll)
        {
            // The background section is created on first use so the flag can be stored in a config
            // that had none.
            _cfg.Background ??= new BackgroundConfig();
            _cfg.Background.ApplyToAll = applyAll;
            JsonUtil.Save(_cfg);
            NotifyOwnerToApply();
        }

        private void SaveRandom(bool enabled)
        {
            // A value the active scope already resolves to is only being shown, not changed.
            if (enabled == ResolveRandom()) return;
            // Past the guard, the flag goes into the active server's entry, created if missing, or
            // into the global entry in apply-to-all mode.
            _cfg.Background ??= new BackgroundConfig();
            if (!_cfg.Background.ApplyToAll)
            {
                _cfg.Background.PerServer ??= new Dictionary<string, PerServerBackground>();
                // Creating a per-server entry here also detaches this server from the global
                // picture, since ReadSelectedFromConfig then returns the new entry's SelectedId
                // instead of the global one.
                if (!_cfg.Background.PerServer.TryGetValue(_activeServerId, out var per))
                    _cfg.Background.PerServer[_activeServerId] = per = new PerServerBackground();
                per.RandomOnStart = enabled;
            }
            else
            {
                _cfg.Background.Global ??= new GlobalBackground();
                _cfg.Background.Global.RandomOnStart = enabled;
            }

            // Only a real change reaches this save, so the owner is notified only then.
            JsonUtil.Save(_cfg);
            NotifyOwnerToApply();
        }

        private void PopulateServers()
        {
            // The combo is rebuilt from cfg.Servers with each id in the item's Tag; if no item
            // matches _activeServerId, the combo is left with no selection.
            ServerSelectCombo.Items.Clear();
            foreach (var s in _cfg.Servers)
                ServerSelectCombo.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });

            for (int i = 0; i < ServerSelectCombo.Items.Count; i++)
            {
                if ((ServerSelectCombo.Items[i] as ComboBoxItem)?.Tag as string == _activeServerId)
                {
                    ServerSelectCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Choosing a picture explicitly turns random-on-start off in the same scope. Unchecking
        /// the box raises SaveRandom, which finds the flag already off and saves nothing.
        /// </summary>
        private void SetSelectedBackground(string id, bool refreshTiles = true)
        {
            try
            {
                _cfg.Background ??= new BackgroundConfig();

                if (!_cfg.Background.ApplyToAll)
                {
                    _cfg.Background.PerServer ??= new Dictionary<string, PerServerBackground>();
                    if (!_cfg.Background.PerServer.TryGetValue(_activeServerId, out var per))
                        _cfg.Background.PerServer[_activeServerId] = per = new PerServerBackground();

                    per.SelectedId = id;
                    per.RandomOnStart = false;
                }
                else
                {
                    _cfg.Background.Global ??= new GlobalBackground();
                    _cfg.Background.Global.SelectedId = id;
                    _cfg.Background.Global.RandomOnStart = false;
                }

                RandomOnStartCheck.IsChecked = false;
                // _selectedId is set here so the delete button reflects the choice even when tiles
                // are not rebuilt; PopulateTiles would reread the same id from the scope just
                // written.
                _selectedId = id;

                JsonUtil.Save(_cfg);
                NotifyOwnerToApply();
                // Callers that rebuild the tiles themselves pass refreshTiles false so they are
                // not built twice.
                if (refreshTiles) PopulateTiles();
                UpdateDeleteButtonState();
            }
            catch { /* ignore */ }
        }

        private void PopulateTiles()
        {
            // The grid is cleared and _selectedId reread from the current scope first, so the
            // delete button state and the tile highlight in MakeTile agree with the config.
            BackgroundTileGrid.Children.Clear();
            _selectedId = ReadSelectedFromConfig();
            UpdateDeleteButtonState();

            // An exception from the resolver stops filling the grid and leaves the tiles added
            // before it in place.
            try
            {
                // Built-ins
                foreach (var key in BackgroundResolver.EnumerateBuiltins())
                {
                    // Built-in tiles come before user tiles, and any id whose mapped path is blank
                    // or whose file does not exist gets no tile.
                    var id = $"builtin:{key}";
                    var path = BackgroundResolver.MapIdToPath(id);
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                    BackgroundTileGrid.Children.Add(MakeTile(id, key, path));
                }

                // User (deletable)
                foreach (var name in BackgroundResolver.EnumerateUsers())
                {
                    var id = $"user:{name}";
                    var path = BackgroundResolver.MapIdToPath(id);
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                    BackgroundTileGrid.Children.Add(MakeTile(id, name, path));
                }
            }
            catch { /* ignore */ }
        }

        private void ResetBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _cfg.Background ??= new BackgroundConfig();

                // A per-server reset removes the server's whole entry, so both its picture and its
                // random flag fall back to the global values; an apply-to-all reset sets the
                // global entry to a fixed built-in id with random off.
                if (!_cfg.Background.ApplyToAll)
                {
                    _cfg.Background.PerServer ??= new Dictionary<string, PerServerBackground>();
                    if (_cfg.Background.PerServer.ContainsKey(_activeServerId))
                        _cfg.Background.PerServer.Remove(_activeServerId);
                }
                else
                {
                    _cfg.Background.Global ??= new GlobalBackground();
                    _cfg.Background.Global.SelectedId = "builtin:bg_15";
                    _cfg.Background.Global.RandomOnStart = false;
                }

                // In per-server mode this shows the global value the server falls back to.
                RandomOnStartCheck.IsChecked = ResolveRandom();
                JsonUtil.Save(_cfg);
                NotifyOwnerToApply();
                PopulateTiles();
                UpdateDeleteButtonState();
            }
            catch { /* ignore */ }
        }

        private void AddBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only one file can be picked; the filter lists common image extensions but also
                // offers all files.
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Add Background Image",
                    Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All files|*.*",
                    Multiselect = false
                };
                // Cancelling the dialog returns before anything is copied or saved.
                if (ofd.ShowDialog() != true) return;

                // Warn if not ~3:2 (just a heads-up)
                try
                {
                    // The image is decoded with OnLoad caching and frozen only to read its pixel
                    // size; a file that cannot be decoded skips the warning and is still copied.
                    var src = new BitmapImage();
                    src.BeginInit();
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.UriSource = new Uri(ofd.FileName, UriKind.Absolute);
                    src.EndInit();
                    src.Freeze();

                    // Math.Max returns a double, so the division is floating point and a zero
                    // height cannot divide by zero. For example, 1920×1280 gives 1.50 and passes,
                    // while 1920×1080 gives 1.78 and shows the warning.
                    double ratio = src.PixelWidth / Math.Max(1.0, src.PixelHeight);
                    if (ratio < 1.4 || ratio > 1.6)
                    {
                        MessageBox.Show(
                            $"That image is {src.PixelWidth}×{src.PixelHeight} (~{ratio:0.00}:1).\n" +
                            "Recommended is 3:2 (e.g., 1920×1280) to avoid cropping.",
                            "Heads up", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch { /* ignore if not an image view */ }

                // Copy into user folder (created 'on-demand' if missing)
                bool copied = false;
                string? importedPath = null;
                // The target folder comes from a BackgroundResolver member found by reflection, or
                // from a path next to the executable.
                string userDir = GetResolverUserFolder();

                try
                {
                    Directory.CreateDirectory(userDir);
                    // Only the file name is kept, so the copy lands directly in the user folder
                    // whatever folder it came from.
                    var fileName = Path.GetFileName(ofd.FileName);
                    var dest = Path.Combine(userDir, fileName);

                    // Avoid accidental overwrite: add suffix if exists
                    if (File.Exists(dest))
                    {
                        var baseName = Path.GetFileNameWithoutExtension(fileName);
                        var ext = Path.GetExtension(fileName);
                        int i = 1;
                        // Numbered names are tried until one is free: if photo.png exists, photo
                        // (1).png is tried, then photo (2).png, and so on.
                        while (File.Exists(dest))
                        {
                            dest = Path.Combine(userDir, $"{baseName} ({i++}){ext}");
                        }
                    }

                    // With overwrite false, a file that appears at dest after the checks makes the
                    // copy throw, which shows the error below rather than replacing that file.
                    File.Copy(ofd.FileName, dest, overwrite: false);
                    copied = true;
                    importedPath = dest;
                }
                catch (Exception ex)
                {
                    // A failed copy is reported here, but the method goes on to refresh the tiles
                    // and show the closing message.
                    MessageBox.Show("Failed to copy to\n" + userDir + "\n\n" + ex.Message,
                        "Add background", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Refresh tiles & auto-select the new one
                PopulateTiles();
                try
                {
                    // Prefer exact match by absolute path if we just copied
                    string? newId = null;
                    // The id is found by resolving each user id back to a path rather than built
                    // from the file name, and full paths are compared ignoring case.
                    if (!string.IsNullOrWhiteSpace(importedPath))
                    {
                        // enumerate user ids and find the one whose resolved path equals importedPath
                        newId = BackgroundResolver.EnumerateUsers()
                            .Select(u => $"user:{u}")
                            .FirstOrDefault(id =>
                            {
                                var p = BackgroundResolver.MapIdToPath(id);
                                return !string.IsNullOrWhiteSpace(p) &&
                                       File.Exists(p) &&
                                       string.Equals(Path.GetFullPath(p), Path.GetFullPath(importedPath), StringComparison.OrdinalIgnoreCase);
                            });
                    }

                    // If we didn't find by path (rare), pick the newest file in the user set; a
                    // failed copy selects nothing.
                    if (string.IsNullOrWhiteSpace(newId) && copied)
                    {
                        // The fallback takes the existing user file with the latest last-write
                        // time.
                        newId = BackgroundResolver.EnumerateUsers()
                            .Select(u => new { Id = $"user:{u}", Path = BackgroundResolver.MapIdToPath($"user:{u}") })
                            .Where(x => !string.IsNullOrWhiteSpace(x.Path) && File.Exists(x.Path))
                            .OrderBy(x => File.GetLastWriteTime(x.Path))
                            .LastOrDefault()?.Id;
                    }

                    // SetSelectedBackground stores the choice in the current scope, turns random
                    // off and rebuilds the tiles again with the new highlight.
                    if (!string.IsNullOrWhiteSpace(newId))
                        SetSelectedBackground(newId);
                }
                catch { /* ignore */ }

                MessageBox.Show(copied
                        ? "Background added."
                        : "Background added. If it doesn’t appear, ensure the image was copied next to the EXE under Assets/Backgrounds/user.",
                    copied ? "Success" : "Added",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch
            {
                // ignore
            }
        }

        private void DeleteSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            // Deletes whichever background is selected in the active scope; DeleteBackgroundById
            // returns at once for built-in ids.
            if (!string.IsNullOrWhiteSpace(_selectedId))
                DeleteBackgroundById(_selectedId);
        }

        private void DeleteBackgroundById(string id)
        {
            if (!id.StartsWith("user:", StringComparison.OrdinalIgnoreCase))
                return; // only user files are deletable

            // A user id whose file is already gone is only reported, and nothing else changes.
            string path = BackgroundResolver.MapIdToPath(id);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show("Could not locate the file on disk.", "Delete background",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var name = Path.GetFileName(path);
            var res = MessageBox.Show($"Delete '{name}'?", "Delete background",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the box, cancels.
            if (res != MessageBoxResult.Yes) return;

            try
            {
                // A failed delete shows the error and returns before any selection or tile change.
                File.Delete(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not delete file.\n\n" + ex.Message, "Delete background",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // If we just deleted the current selection, revert to built-in
            if (string.Equals(_selectedId, id, StringComparison.OrdinalIgnoreCase))
                SetSelectedBackground("builtin:bg_15", refreshTiles: false);

            // refreshTiles was false above, so this is the only rebuild, and the deleted tile
            // drops out because its file no longer exists.
            PopulateTiles();
            UpdateDeleteButtonState();
        }

        // ---------- Appearance tab ----------
        private void InitAppearanceTab()
        {
            // The checkbox and the server combo are set before any handler is attached, so this
            // setup saves nothing.
            ApplyToAllAppearanceCheck.IsChecked = _cfg.Theme?.ApplyToAll ?? false;
            AppearanceServerCombo.IsEnabled = !(ApplyToAllAppearanceCheck.IsChecked ?? false);

            AppearanceServerCombo.Items.Clear();
            foreach (var s in _cfg.Servers)
                AppearanceServerCombo.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });

            for (int i = 0; i < AppearanceServerCombo.Items.Count; i++)
            {
                if ((AppearanceServerCombo.Items[i] as ComboBoxItem)?.Tag as string == _activeServerId)
                {
                    AppearanceServerCombo.SelectedIndex = i;
                    break;
                }
            }

            AppearanceServerCombo.SelectionChanged += (_, __) =>
            {
                if (AppearanceServerCombo.SelectedItem is ComboBoxItem item && item.Tag is string id)
                {
                    // _activeServerId is shared with the Backgrounds tab, so ServerSelectCombo is
                    // moved to the same server and the Backgrounds tab shows where it writes.
                    _activeServerId = id;
                    LoadAppearanceIntoUi();
                    // Setting the other combo to the index it already has raises no further
                    // change, so the two SelectionChanged handlers do not keep calling each other.
                    ServerSelectCombo.SelectedIndex = AppearanceServerCombo.SelectedIndex;
                }
            };

            // Fills the controls for the initial scope before their change handlers are attached
            // below.
            LoadAppearanceIntoUi();

            ApplyToAllAppearanceCheck.Checked += (_, __) =>
            {
                // Only the flag is saved here; LoadAppearanceIntoUi then shows the values of the
                // new scope without writing them, so neither scope's stored values change until
                // the user edits a control.
                _cfg.Theme ??= new ThemeConfig();
                _cfg.Theme.ApplyToAll = true;
                JsonUtil.Save(_cfg);
                AppearanceServerCombo.IsEnabled = false;
                LoadAppearanceIntoUi();
            };
            ApplyToAllAppearanceCheck.Unchecked += (_, __) =>
            {
                _cfg.Theme ??= new ThemeConfig();
                _cfg.Theme.ApplyToAll = false;
                JsonUtil.Save(_cfg);
                AppearanceServerCombo.IsEnabled = true;
                // Setting the index when nothing is selected raises SelectionChanged, which points
                // _activeServerId at the first server before the load below.
                if (AppearanceServerCombo.SelectedIndex < 0 && AppearanceServerCombo.Items.Count > 0)
                    AppearanceServerCombo.SelectedIndex = 0;
                LoadAppearanceIntoUi();
            };

            // Preset combo -> set hex RGB and keep current alpha
            AccentPresetCombo.SelectionChanged += (_, __) =>
            {
                if (_suspendAppearanceSave) return;
                if (AccentPresetCombo.SelectedItem is ComboBoxItem item && item.Tag is string rgb)
                {
                    // Special: Default behaves like the "reset" button
                    var content = item.Content?.ToString();
                    // The item whose content is Default restores the defaults instead of using its
                    // Tag; the defaults are put into the controls with saving suspended and then
                    // saved once.
                    if (string.Equals(content, "Default", StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyDefaultAppearanceToUi();
                        SaveAppearance();
                        return;
                    }

                    // The preset's Tag gives the RGB part and the alpha slider the AA part: slider
                    // 128 with Tag #336699 gives #80336699.
                    int a = (int)AccentAlphaSlider.Value;  // 0..255
                    string rgbHex = rgb.Trim().TrimStart('#').ToUpperInvariant();
                    AccentColorPicker.Text = $"#{a:X2}{rgbHex}";
                    SaveAppearance();
                }
            };

            // Alpha slider -> recompute preview and save
            AccentAlphaSlider.ValueChanged += (_, __) =>
            {
                if (_suspendAppearanceSave) return;
                AccentAlphaValue.Text = ((int)AccentAlphaSlider.Value).ToString();

                // recompute hex from current RGB and new alpha
                var rgb = ExtractRgbFromHex(AccentColorPicker.Text); // "0A1018" from "#D10A1018"
                int a = (int)AccentAlphaSlider.Value;
                // A text that is not 6 or 8 hex digits yields the fallback RGB from
                // ExtractRgbFromHex, so moving the slider replaces such a text with a full ARGB
                // value.
                AccentColorPicker.Text = $"#{a:X2}{rgb}";

                SaveAppearance();
            };

            // Hex text changed -> save
            AccentColorPicker.TextChanged += (_, __) =>
            {
                // Every change to the text box saves, including the assignments made by the preset
                // and alpha handlers above.
                if (_suspendAppearanceSave) return;
                SaveAppearance();
            };

            // Opacity slider
            PanelOpacitySlider.ValueChanged += (_, __) =>
            {
                if (_suspendAppearanceSave) return;
                // The slider value is shown with two decimals, so 0.8 appears as 0.80.
                OpacityValueText.Text = PanelOpacitySlider.Value.ToString("0.00");
                SaveAppearance();
            };

            // Blur
            EnableBlurCheck.Checked += (_, __) => { if (!_suspendAppearanceSave) SaveAppearance(); };
            EnableBlurCheck.Unchecked += (_, __) => { if (!_suspendAppearanceSave) SaveAppearance(); };
            BlurStrengthSlider.ValueChanged += (_, __) =>
            {
                if (_suspendAppearanceSave) return;
                BlurStrengthValue.Text = ((int)BlurStrengthSlider.Value).ToString();
                SaveAppearance();
            };

            // Reset appearance
            ResetAppearanceButton.Click += (_, __) => ResetAppearance();
        }

        private void LoadAppearanceIntoUi()
        {
            // Values are layered: hard-coded defaults, then the global theme, then, in per-server
            // mode, each field that the active server's entry sets.
            var g = _cfg.Theme?.Global;

            // Defaults if nothing is saved yet
            var rgb = g?.AccentColorRgb ?? "#0A1018";
            double accentOpacity = g?.AccentOpacity ?? 0.82;
            double panelOpacity = g?.Opacity ?? 0.82;
            bool blur = g?.BlurEnabled ?? false;
            double blurAmt = g?.BlurAmount ?? 12.0;

            if (!(_cfg.Theme?.ApplyToAll ?? false))
            {
                if (_cfg.Theme?.PerServer != null && _cfg.Theme.PerServer.TryGetValue(_activeServerId, out var per))
                {
                    // A per-server field overrides only when it is set, so a partly filled entry
                    // still shows global values for the rest.
                    if (!string.IsNullOrWhiteSpace(per.AccentColorRgb)) rgb = per.AccentColorRgb;
                    if (per.AccentOpacity.HasValue) accentOpacity = per.AccentOpacity.Value;

                    // legacy compat
                    if (!string.IsNullOrWhiteSpace(per.AccentColor))
                    {
                        // When the ARGB AccentColor field is present, it is applied after
                        // AccentColorRgb and AccentOpacity and so decides the accent; #80336699
                        // gives RGB #336699 and opacity 128/255, about 0.50.
                        var (A, R, G, B) = ParseArgbHex(per.AccentColor);
                        rgb = $"#{R:X2}{G:X2}{B:X2}";
                        accentOpacity = A / 255.0;
                    }

                    if (per.Opacity.HasValue) panelOpacity = per.Opacity.Value;
                    if (per.BlurEnabled.HasValue) blur = per.BlurEnabled.Value;
                    if (per.BlurAmount.HasValue) blurAmt = per.BlurAmount.Value;
                }
            }

            // The suspend flag stops the handlers fired by the assignments below from saving, and
            // finally clears it even if an assignment throws.
            _suspendAppearanceSave = true;
            try
            {
                // Compose visible hex by combining current RGB + alpha(0..255)
                AccentColorPicker.Text = ComposeArgbHex(rgb, accentOpacity);
                // Opacity maps to 0..255 by rounding, so 0.82 × 255 = 209.1 becomes 209.
                AccentAlphaSlider.Value = (int)Math.Round(accentOpacity * 255);
                AccentAlphaValue.Text = ((int)AccentAlphaSlider.Value).ToString();

                // Panel opacity is clamped to 0.30..0.95 and blur to 0..40 before display, the
                // same ranges SaveAppearance enforces.
                PanelOpacitySlider.Value = Math.Max(0.30, Math.Min(0.95, panelOpacity));
                OpacityValueText.Text = PanelOpacitySlider.Value.ToString("0.00");

                EnableBlurCheck.IsChecked = blur;
                BlurStrengthSlider.Value = Math.Max(0, Math.Min(40, blurAmt));
                BlurStrengthValue.Text = ((int)BlurStrengthSlider.Value).ToString();

                // This runs inside the suspended block, so selecting the matching preset does not
                // trigger the preset handler's save.
                SelectAccentPresetByRgb(rgb);
            }
            finally
            {
                _suspendAppearanceSave = false;
            }
        }

        private void SaveAppearance()
        {
            try
            {
                if (_suspendAppearanceSave) return;

                // Missing theme sections are created so the writes below always have a target.
                _cfg.Theme ??= new ThemeConfig();
                _cfg.Theme.Global ??= new GlobalTheme();
                _cfg.Theme.PerServer ??= new Dictionary<string, PerServerTheme>();

                // The scope is taken from the checkbox rather than the stored flag and is stored
                // back so the two agree.
                bool applyAll = ApplyToAllAppearanceCheck.IsChecked ?? false;
                _cfg.Theme.ApplyToAll = applyAll;

                // Accent pieces
                var hex = string.IsNullOrWhiteSpace(AccentColorPicker.Text) ? "#D10A1018" : AccentColorPicker.Text.Trim();
                // Text of any length other than 6 or 8 digits parses to ParseArgbHex's fallback
                // tuple, and that colour is what gets saved.
                var (A, R, G, B) = ParseArgbHex(hex);
                string rgb = $"#{R:X2}{G:X2}{B:X2}";
                // Alpha over 255 already lies within 0..1; the clamp keeps it there.
                double accentOpacity = Math.Max(0.0, Math.Min(1.0, A / 255.0));

                // Panel
                double panelOpacity = Math.Max(0.30, Math.Min(0.95, PanelOpacitySlider.Value));
                bool blur = EnableBlurCheck.IsChecked ?? false;
                double blurAmt = Math.Max(0.0, Math.Min(40.0, BlurStrengthSlider.Value));

                // Per-server mode writes every field into the active server's entry, so that entry
                // then overrides all global values for that server; AccentColor is written
                // alongside so the ARGB value agrees with AccentColorRgb and AccentOpacity.
                if (!applyAll)
                {
                    if (!_cfg.Theme.PerServer.TryGetValue(_activeServerId, out var per))
                        _cfg.Theme.PerServer[_activeServerId] = per = new PerServerTheme();

                    per.AccentColorRgb = rgb;
                    per.AccentOpacity = accentOpacity;
                    per.AccentColor = ComposeArgbHex(rgb, accentOpacity); // legacy

                    per.Opacity = panelOpacity;
                    per.BlurEnabled = blur;
                    per.BlurBackgroundOnly = true;
                    per.BlurAmount = blurAmt;
                }
                else
                {
                    _cfg.Theme.Global.AccentColorRgb = rgb;
                    _cfg.Theme.Global.AccentOpacity = accentOpacity;
                    _cfg.Theme.Global.AccentColor = ComposeArgbHex(rgb, accentOpacity);

                    _cfg.Theme.Global.Opacity = panelOpacity;
                    _cfg.Theme.Global.BlurEnabled = blur;
                    _cfg.Theme.Global.BlurBackgroundOnly = true;
                    _cfg.Theme.Global.BlurAmount = blurAmt;
                }

                JsonUtil.Save(_cfg);
                AppearanceService.ApplyTheme(_cfg, _activeServerId);
                NotifyOwnerToApply();
            }
            catch { /* ignore */ }
        }

        private void ResetAppearance()
        {
            try
            {
                // The defaults are written to config first and then loaded into the controls with
                // saving suspended, so no handler saves midway; the single save follows.
                ApplyDefaultAppearanceToConfig();
                LoadAppearanceIntoUi();
                JsonUtil.Save(_cfg);
                AppearanceService.ApplyTheme(_cfg, _activeServerId);
                NotifyOwnerToApply();
            }
            catch { /* ignore */ }
        }

        // ----- tiny helpers for appearance -----

        private void ApplyDefaultAppearanceToUi()
        {
            // Only the controls change here; the preset handler that calls this saves them with
            // SaveAppearance afterwards.
            _suspendAppearanceSave = true;
            try
            {
                // Same values as ApplyDefaultAppearanceToConfig: an accent alpha of 0.82 becomes
                // 209 on the slider.
                int aInt = (int)Math.Round(0.82 * 255);
                AccentAlphaSlider.Value = aInt;
                AccentAlphaValue.Text = aInt.ToString();
                AccentColorPicker.Text = ComposeArgbHex("#0A1018", 0.82);
                PanelOpacitySlider.Value = 0.82;
                OpacityValueText.Text = "0.82";
                EnableBlurCheck.IsChecked = false;
                BlurStrengthSlider.Value = 12;
                BlurStrengthValue.Text = "12";
            }
            finally { _suspendAppearanceSave = false; }
        }

        private void ApplyDefaultAppearanceToConfig()
        {
            _cfg.Theme ??= new ThemeConfig();
            _cfg.Theme.Global ??= new GlobalTheme();
            _cfg.Theme.PerServer ??= new Dictionary<string, PerServerTheme>();

            // The scope again comes from the checkbox, as in SaveAppearance.
            bool applyAll = ApplyToAllAppearanceCheck.IsChecked ?? false;
            _cfg.Theme.ApplyToAll = applyAll;

            const string rgb = "#0A1018";
            const double accentOpacity = 0.82; // accent overlay alpha (0..1)
            const double panelOpacity = 0.82; // panel opacity (0.30..0.95)

            string composed = ComposeArgbHex(rgb, accentOpacity);

            // A per-server reset overwrites the listed fields of the server's entry, while an
            // apply-to-all reset replaces the whole global object, dropping any global fields not
            // set here.
            if (!applyAll)
            {
                if (!_cfg.Theme.PerServer.TryGetValue(_activeServerId, out var per))
                    _cfg.Theme.PerServer[_activeServerId] = per = new PerServerTheme();

                // new fields
                per.AccentColorRgb = rgb;
                per.AccentOpacity = accentOpacity;

                // legacy compat (keep both in sync)
                per.AccentColor = composed;

                // panel
                per.Opacity = panelOpacity;
                per.BlurEnabled = false;
                per.BlurBackgroundOnly = true;
                per.BlurAmount = 12.0;
            }
            else
            {
                _cfg.Theme.Global = new GlobalTheme
                {
                    AccentColorRgb = rgb,
                    AccentOpacity = accentOpacity,
                    AccentColor = composed,

                    Opacity = panelOpacity,
                    BlurEnabled = false,
                    BlurBackgroundOnly = true,
                    BlurAmount = 12.0
                };
            }
        }

        private void SelectAccentPresetByRgb(string rgb)
        {
            try
            {
                if (AccentPresetCombo == null) return;

                // Tags and the given RGB are compared without '#', surrounding spaces or letter
                // case, so #0a1018 matches a Tag of 0A1018; no match clears the preset selection.
                var needle = (rgb ?? "").Trim().TrimStart('#').ToUpperInvariant();

                foreach (var o in AccentPresetCombo.Items)
                {
                    if (o is ComboBoxItem item && item.Tag is string t)
                    {
                        var v = (t ?? "").Trim().TrimStart('#').ToUpperInvariant();
                        if (v == needle)
                        {
                            AccentPresetCombo.SelectedItem = item;
                            return;
                        }
                    }
                }

                // If not found -> custom
                AccentPresetCombo.SelectedIndex = -1;
            }
            catch
            {
                /* ignore */
            }
        }

        private void NotifyOwnerToApply()
        {
            try
            {
                if (Owner != null)
                {
                    // The owner is reached by reflection: an instance method named
                    // ApplyResolvedBackground, public or not, is invoked with no arguments. An
                    // owner without it is skipped, and errors, such as a method that needs
                    // parameters or an ambiguous overload, are swallowed.
                    var m = Owner.GetType().GetMethod("ApplyResolvedBackground",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    m?.Invoke(Owner, null);
                }
                // The theme is reapplied even when there is no owner.
                AppearanceService.ApplyTheme(_cfg, _activeServerId);
            }
            catch { /* ignore */ }
        }

        // ---------- color helpers ----------

        // Parse a hex into A,R,G,B (supports 6 or 8 hex digits, with or without leading '#')
        private static (int a, int r, int g, int b) ParseArgbHex(string hex)
        {
            // Blank input, and later any length other than 6 or 8 digits, gives the same fixed
            // fallback tuple.
            if (string.IsNullOrWhiteSpace(hex)) return (0xD1, 0x0E, 0x0E, 0x10);
            var s = hex.Trim().TrimStart('#').ToUpperInvariant();

            // Eight digits are read as AARRGGBB, so #800A1018 gives (128, 10, 16, 24); non-hex
            // characters make int.Parse throw to the caller.
            if (s.Length == 8)
            {
                int a = int.Parse(s.Substring(0, 2), NumberStyles.HexNumber);
                int r = int.Parse(s.Substring(2, 2), NumberStyles.HexNumber);
                int g = int.Parse(s.Substring(4, 2), NumberStyles.HexNumber);
                int b = int.Parse(s.Substring(6, 2), NumberStyles.HexNumber);
                return (a, r, g, b);
            }
            if (s.Length == 6) // treat as fully opaque
            {
                int r = int.Parse(s.Substring(0, 2), NumberStyles.HexNumber);
                int g = int.Parse(s.Substring(2, 2), NumberStyles.HexNumber);
                int b = int.Parse(s.Substring(4, 2), NumberStyles.HexNumber);
                return (0xFF, r, g, b);
            }
            // fallback
            return (0xD1, 0x0E, 0x0E, 0x10);
        }

        // Combine an RGB hex ("#RRGGBB" or "RRGGBB") and alpha(0..1) into "#AARRGGBB"
        private static string ComposeArgbHex(string rgb, double alpha01)
        {
            try
            {
                // The first six characters after '#' are taken as RRGGBB and any extra ones are
                // ignored; fewer than six, or non-hex, throw and return the fallback. For example,
                // #0A1018 with 0.82 gives alpha 209 and #D10A1018.
                var s = rgb.Trim().TrimStart('#');
                int a = (int)Math.Round(Clamp01(alpha01) * 255);
                int r = int.Parse(s.Substring(0, 2), NumberStyles.HexNumber);
                int g = int.Parse(s.Substring(2, 2), NumberStyles.HexNumber);
                int b = int.Parse(s.Substring(4, 2), NumberStyles.HexNumber);
                return $"#{a:X2}{r:X2}{g:X2}{b:X2}";
            }
            catch
            {
                return "#D10A1018"; // safe fallback
            }
        }

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        // extract "RRGGBB" from "#AARRGGBB" to keep RGB stable when only alpha changes
        private static string ExtractRgbFromHex(string argb)
        {
            // Null or blank input, or any length other than 6 or 8 digits, returns the fixed
            // fallback; the result carries no '#', which the callers add.
            var s = (argb ?? "").Trim().TrimStart('#').ToUpperInvariant();
            if (s.Length == 8) return s.Substring(2); // drop AA
            if (s.Length == 6) return s;              // no alpha provided
            return "0E0E10"; // fallback
        }

        private static string GetResolverUserFolder()
        {
            // Static properties and then fields of BackgroundResolver are probed under four
            // candidate names, public or not; the first string member with a non-blank value wins,
            // and members that throw when read are skipped.
            var t = typeof(BackgroundResolver);

            // Try common property names
            foreach (var name in new[] { "UserDir", "UserFolder", "UsersPath", "UserPath" })
            {
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (p != null && p.PropertyType == typeof(string))
                {
                    try { var v = (string?)p.GetValue(null); if (!string.IsNullOrWhiteSpace(v)) return v; } catch { }
                }

                // Or fields
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(string))
                {
                    try { var v = (string?)f.GetValue(null); if (!string.IsNullOrWhiteSpace(v)) return v; } catch { }
                }
            }

            // Fallback to "Assets\\Backgrounds\\user" next to the executable
            try
            {
                // Without such a member, the folder is Assets/Backgrounds/user under the
                // application base directory; the Data path is used only if building that path
                // throws.
                var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(exeDir, "Assets", "Backgrounds", "user");
            }
            catch
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Backgrounds", "user");
            }
        }

        private void UpdateDeleteButtonState()
        {
            // Deleting is enabled only while a user: background is selected; a built-in or no
            // selection disables it.
            if (this.FindName("DeleteSelectedButton") is Button b)
                b.IsEnabled = !string.IsNullOrWhiteSpace(_selectedId) && _selectedId.StartsWith("user:", StringComparison.OrdinalIgnoreCase);
        }

        // ---------- Thumbnails ----------
        private UIElement MakeTile(string id, string display, string path)
        {
            // Each tile is a fixed 220×124 grid holding the image, a border on top and, for user
            // files, a delete badge, all wrapped in a borderless button whose tooltip is the
            // display name.
            var root = new Grid { Width = 220, Height = 124, Margin = new Thickness(8), Background = Brushes.Transparent };

            var img = new Image { Stretch = Stretch.UniformToFill, SnapsToDevicePixels = true };
            // OnLoad caching reads the whole file during EndInit, and Freeze makes the bitmap
            // read-only; a file that fails to load leaves an empty image, but the tile is still
            // shown.
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path, UriKind.Absolute);
                bmp.EndInit(); bmp.Freeze();
                img.Source = bmp;
            }
            catch { /* ignore */ }

            root.Children.Add(img);

            // The selected tile gets an opaque grey border and the others a faint translucent
            // white one; ids are compared ignoring case.
            var border = new Border
            {
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                BorderBrush = string.Equals(id, _selectedId, StringComparison.OrdinalIgnoreCase)
                    ? new SolidColorBrush(Color.FromArgb(255, 170, 170, 170))
                    : new SolidColorBrush(Color.FromArgb(96, 255, 255, 255))
            };
            root.Children.Add(border);

            // Delete badge only on user files
            if (id.StartsWith("user:", StringComparison.OrdinalIgnoreCase))
            {
                // The badge sits in the top-right corner over the image.
                var del = new Button
                {
                    Content = "🗑",
                    Width = 24,
                    Height = 24,
                    Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)),
                    Foreground = Brushes.White,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 4, 4, 0),
                    ToolTip = "Delete"
                };
                // The click is marked handled so it does not bubble to the tile button and
                // select the image being deleted.
                del.Click += (_, args) => { args.Handled = true; DeleteBackgroundById(id); };
                root.Children.Add(del);
            }

            // Clicking the tile selects it (Set as background)
            root.MouseLeftButtonUp += (_, __) => SetSelectedBackground(id);

            // Context menu (right-click on tile)
            var menu = new ContextMenu();
            // The context menu offers the same select action, plus a delete entry for user files
            // only.
            var setItem = new MenuItem { Header = "Set as background" };
            setItem.Click += (_, __) => SetSelectedBackground(id);
            menu.Items.Add(setItem);

            if (id.StartsWith("user:", StringComparison.OrdinalIgnoreCase))
            {
                menu.Items.Add(new Separator());
                var del = new MenuItem { Header = "Delete..." };
                del.Click += (_, __) => DeleteBackgroundById(id);
                menu.Items.Add(del);
            }
            root.ContextMenu = menu;

            var btn = new Button
            {
                Content = root,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = display
            };
            // The returned button, not the inner grid, is what PopulateTiles adds to the tile
            // grid.
            btn.Click += (_, __) => SetSelectedBackground(id);

            return btn;
        }
    }
}
