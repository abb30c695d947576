using System;
using System.Collections.Generic;
using System.Linq;

namespace EvlaTra.Launcher.Models
{
    public class FileItem
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string? Md5 { get; set; }
        public string? Url { get; set; }
    }

    // ====== Launcher config (single source of truth for all UI screens) ======
    

    public class LauncherConfig
{
    public List<ServerEntry> Servers { get; set; } = new();
    public string SelectedServerId { get; set; } = "";
    public bool RememberMe { get; set; } = true;
    public BackgroundConfig Background { get; set; } = new();
    public ThemeConfig Theme { get; set; } = new();
    public UiConfig Ui { get; set; } = new();
}

public class BackgroundConfig
{
    public bool ApplyToAll { get; set; } = true;
    public GlobalBackground Global { get; set; } = new();
    // key = server.Id
    public Dictionary<string, PerServerBackground> PerServer { get; set; } = new();
}

public class GlobalBackground
{
    public string SelectedId { get; set; } = "builtin:bg_15";
    public bool RandomOnStart { get; set; } = false;
}

public class PerServerBackground
{
    public string? SelectedId { get; set; }
    public bool RandomOnStart { get; set; } = false;
}

public class ThemeConfig
{
    public bool ApplyToAll { get; set; } = true;
    public GlobalTheme Global { get; set; } = new();
    /// <summary>
    /// Also keyed by server Id. Null fields in PerServerTheme mean "use Global".
    /// </summary>
    public Dictionary<string, PerServerTheme> PerServer { get; set; } = new();
}

public class GlobalTheme
{
    // Background overlay color (RGB only; opacity handled separately)
    public string AccentColorRgb { get; set; } = "#0A1018";

    // Background overlay opacity (0..1)
    public double AccentOpacity { get; set; } = 0.82;

    // Legacy ARGB field kept for backwards compatibility (#AARRGGBB)
    public string AccentColor { get; set; } = "#D10A1018";
    public double Opacity { get; set; } = 0.82;

    public bool BlurEnabled { get; set; } = false;
    public bool BlurBackgroundOnly { get; set; } = true;
    public double BlurAmount { get; set; } = 12;

    // Back-compat alias: older UI code may call this BlurRadius.
    [System.Text.Json.Serialization.JsonIgnore]
    public double BlurRadius { get => BlurAmount; set => BlurAmount = value; }
}

public class PerServerTheme
{
    // Background overlay color (RGB only; opacity handled separately)
    public string? AccentColorRgb { get; set; }
    public double? AccentOpacity { get; set; }

    // Legacy ARGB field kept for backwards compatibility (#AARRGGBB)
    public string? AccentColor { get; set; }
    public double? Opacity { get; set; }

    // Overrides
    public bool? BlurEnabled { get; set; }
    public bool? BlurBackgroundOnly { get; set; }
    public double? BlurAmount { get; set; }

    // Back-compat alias: older code may use BlurRadius.
    [System.Text.Json.Serialization.JsonIgnore]
    public double? BlurRadius { get => BlurAmount; set => BlurAmount = value; }
}

public class UiConfig
{
    // If user toggles these BEFORE opening Control Panel, we apply at Control Panel open.
    public bool? ShowPatchNotes { get; set; }
    public bool? ShowControlPanel { get; set; } = true;

    // Launcher UI (not game-client) sounds.
    // Kept as optional for forward/backward JSON compatibility.
    public bool LauncherClickSoundsEnabled { get; set; } = true;
}

    public class Options
    {
        public string LoginHost { get; set; } = "";
        public int LoginPort { get; set; }

        // Remember-me saves the last launched account.
        public string Username { get; set; } = "";

        /// <summary>
        /// Stored as plain text in whatever this object is serialized to.
        /// </summary>
        public string Password { get; set; } = "";

        public int VSync { get; set; } = 0;            // 0 = off, 1 = on
        public int MaxFps { get; set; } = 144;         // snapped at launch
        public int CameraMaxZoom { get; set; } = 27;

        public bool AutoConnect { get; set; }
    }

    /// <summary>
    /// Every constructor maps a null message to "", so Message is never null.
    /// </summary>
    public sealed class ScanProgress
    {
        public string Message { get; set; } = string.Empty;
        public double Percent { get; set; } // 0..100

        public ScanProgress() { }
        public ScanProgress(string message, double percent)
        {
            Message = message ?? string.Empty;
            Percent = percent;
        }

        // IMPORTANT:
        // Some call sites pass (message, int) and others pass (int, message).
        // We support all overload orders so the compiler doesn't hunt anymore.
        public ScanProgress(string message, int percent)
        {
            Message = message ?? string.Empty;
            Percent = percent;
        }
        public ScanProgress(int percent, string message)
        {
            Message = message ?? string.Empty;
            Percent = percent;
        }
        // Percent overload that allows double/float (but prevents int->double from
        // winning overload resolution and creating an integer-only pair ambiguity).
        public ScanProgress(double percent, string message)
        {
            Message = message ?? string.Empty;
            Percent = percent;
        }
    }


    /// <summary>
    /// Property order matters for JSON deserialization: LoginCfgFiles, declared after Type,
    /// replaces the auto list with the saved one.
    /// </summary>
    public class ServerEntry
    {
        private string _type = "PreCU";
        private string _exeName = "SWGEmu.exe";
        /// <summary>
        /// True while ExeName follows Type. Setting a non-blank ExeName freezes it, and a blank one
        /// returns it to auto.
        /// </summary>
        private bool _exeIsAuto = true;

        /// <summary>
        /// New entries default to Id "precu", so several unsaved entries can share an Id.
        /// </summary>
        public string Id { get; set; } = "precu";
        public string Name { get; set; } = "New Server";

        // "PreCU" or "NGE"
        public string Type
        {
            get => _type;
            set
            {
                var v = string.IsNullOrWhiteSpace(value) ? "PreCU" : value.Trim();
                _type = v;
                // Changing Type swaps the auto cfg list and auto EXE to match the new type;
                // user-set values stay.
                MaybeApplyDefaultLoginCfgFiles();
                if (_exeIsAuto)
                    _exeName = DefaultExeForType(_type);
            }
        }

        public string LoginHost { get; set; } = "";
        public int LoginPort { get; set; } = 44453;

        // Which .cfg files get updated with loginServerAddress0 + loginServerPort0
        // A list set from outside, by JSON or an editor, is user-owned until it is emptied.
        private List<string> _loginCfgFiles = new();
        public List<string> LoginCfgFiles
        {
            get => _loginCfgFiles;
            set { _loginCfgFiles = value; _loginListIsAuto = false; }
        }
        private bool _loginListIsAuto = true;

        public bool FullScanEnabled { get; set; } = true;

        // Optional remote manifest ("server JSON")
        public string? FullScanUrl { get; set; }

        // Optional: your live server status endpoint (JSON)
        public string? StatusUrl { get; set; }

        // Optional override for mods folder (if you later want per-server mods behavior)
        public string? ModsPath { get; set; }

        public string? DonateUrl { get; set; }

        public bool ShowPlayers { get; set; } = true;
        public bool RememberMe { get; set; } = true;

        public bool RestoreConfigsOnLaunch { get; set; } = true;

        // Patches tab
        public bool FpsOn { get; set; } = true;
        public int FpsLimit { get; set; } = 144;

        public bool CameraOn { get; set; } = true;

        public bool RamLAAOn { get; set; } = true;

        public bool ReapplyPatchesAfterScan { get; set; } = true;
        public DateTime? LastScanUtc { get; set; } = null;

        public string? PatchNotesUrl { get; set; }

        public string? WebsiteUrl { get; set; }
        public string? DiscordUrl { get; set; }
        public string? PingUrl { get; set; }

        public string? SavedUsername { get; set; }

        // Absolute install dir chosen by user
        private string? _installDir;
        public string? InstallDir
        {
            get => _installDir;
            // Blank input is stored as null and other values are trimmed.
            set => _installDir = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }


        // Optional: specify exe to run ("SwgClient.exe")
        // If left blank, we auto-pick based on Type.
        public string ExeName
        {
            get => _exeName;
            set
            {
                var v = value?.Trim();
                if (string.IsNullOrWhiteSpace(v))
                {
                    _exeIsAuto = true;
                    _exeName = DefaultExeForType(_type);
                }
                else
                {
                    _exeIsAuto = false;
                    _exeName = v;
                }
            }
        }

        public ServerEntry()
        {
            _exeName = DefaultExeForType(_type);
            _exeIsAuto = true;
            MaybeApplyDefaultLoginCfgFiles();
        }

        public bool IsNge => _type.Equals("NGE", StringComparison.OrdinalIgnoreCase);

        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(_type)) _type = "PreCU";
            Name = Name?.Trim() ?? "Unnamed Server";
            LoginHost = LoginHost?.Trim() ?? "127.0.0.1";

            if (string.IsNullOrWhiteSpace(_exeName))
            {
                _exeIsAuto = true;
                _exeName = DefaultExeForType(_type);
            }

            // An automatic or blank list is refilled with the type default; a list set from
            // outside stays.
            MaybeApplyDefaultLoginCfgFiles();

            WebsiteUrl = NormalizeUrl(WebsiteUrl);
            DonateUrl = NormalizeUrl(DonateUrl);
            DiscordUrl = NormalizeUrl(DiscordUrl);
            StatusUrl = NormalizeUrl(StatusUrl);
            PatchNotesUrl = NormalizeUrl(PatchNotesUrl);
            FullScanUrl = NormalizeUrl(FullScanUrl);
            PingUrl = NormalizeUrl(PingUrl);
            ModsPath = string.IsNullOrWhiteSpace(ModsPath) ? null : ModsPath.Trim();
            FpsLimit = NormalizeFpsLimit(FpsLimit);
        }

        private void MaybeApplyDefaultLoginCfgFiles()
        {
            // Null, empty or auto lists are reset to the type default. Otherwise the list is
            // marked user-owned.
            if (LoginCfgFiles == null || LoginCfgFiles.Count == 0 || _loginListIsAuto)
            {
                LoginCfgFiles = DefaultLoginCfgFilesForType(_type);
                _loginListIsAuto = true;
            }
            else
            {
                _loginListIsAuto = false;
            }
        }

        private static string DefaultExeForType(string type)
            => type.Equals("NGE", StringComparison.OrdinalIgnoreCase) ? "SwgClient_r.exe" : "SWGEmu.exe";

        private static List<string> DefaultLoginCfgFilesForType(string type)
        {
            // PreCU -> swgemu_login.cfg + swgemu.cfg
            // NGE  -> login.cfg
            return type.Equals("NGE", StringComparison.OrdinalIgnoreCase)
                ? new List<string> { "login.cfg" }
                : new List<string> { "swgemu_login.cfg", "swgemu.cfg" };
        }

        private static string? NormalizeUrl(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;

            s = s.Trim();
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                s = "https://" + s;
            }

            return s;
        }

        /// <summary>
        /// Snaps to the nearest allowed rate, with ties going to the lower one: 100 becomes 90, 105
        /// becomes 90, 130 becomes 120. Values outside 30..144 clamp to the ends.
        /// </summary>
        public static int NormalizeFpsLimit(int fps)
        {
            int[] allowed = { 30, 60, 75, 90, 120, 144 };
            if (allowed.Contains(fps)) return fps;

            if (fps <= allowed[0]) return allowed[0];
            if (fps >= allowed[^1]) return allowed[^1];

            return allowed.OrderBy(v => Math.Abs(v - fps)).ThenBy(v => v).First();
        }
    }

    public class StatusModel
{
    public int Online { get; set; }
    public int MaxPlayers { get; set; }
    public long UptimeSeconds { get; set; }
    /// <summary>
    /// LatencyMs is 0 when unknown, unlike ServerLiveStatus.PingMs, which uses null.
    /// </summary>
    public int LatencyMs { get; set; }   // 0 if unknown/offline
    public string? Message { get; set; }
}
}
