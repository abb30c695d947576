/*
 * Rebuilds the saved server list each time EnsureDefaults runs. It reads the user's servers file
 * and the shipped launcher.json, drops retired profiles and merges in the shipped profiles with
 * Upsert. It then keeps only the profiles with Ids talon-nge and talon-precu, puts NGE first and
 * writes the result back. If nothing survives, the hardcoded profiles are written instead. Both
 * loaders turn any read or parse failure into an empty list, so a missing or broken file behaves
 * like an empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvlaTra.Launcher.Helpers;
using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Services;

/// <summary>
/// Seeds the launcher with the canonical Talon PRECU and NGE server profiles.
/// These IDs must stay stable across launcher and website updates.
/// </summary>
public static class ServersBootstrap
{
    public static string DataDir => AppPaths.DataDir;
    public static string ServersPath => AppPaths.ServersPath;
    private static string ShippedDefaultsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings", "launcher.json");

    public static void EnsureDefaults()
    {
        try
        {
            Directory.CreateDirectory(DataDir);

            // User entries are loaded first, so Upsert updates them in place and appends any
            // shipped profile that has no match after them.
            var userServers = LoadUserServers();
            var shippedServers = LoadShippedServers();

            // Remove obsolete promotional/personal profiles from the user config.
            userServers.RemoveAll(s =>
                IsLegacyNewBeginnings(s) ||
                IsTemporaryReturnsSeed(s) ||
                IsObsoleteOfficialProfile(s));

            // Layer the shipped launcher.json under the user's saved values.
            // That keeps custom user servers intact while always restoring the
            // official PRECU/NGE dev-server fields on app start.
            foreach (var server in shippedServers)
                Upsert(userServers, server);

            // Keep only the two official Talon profiles. Order is stable: NGE first,
            // then PRECU, which is the order shown in the server dropdown.
            userServers.RemoveAll(s =>
                !string.Equals(s.Id, "talon-nge", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(s.Id, "talon-precu", StringComparison.OrdinalIgnoreCase));

            // OrderBy is stable, so entries with the same rank keep their order. Every profile
            // with any other Id has already been dropped above, including user-added ones.
            // Duplicate talon-nge or talon-precu entries from the user file would both remain,
            // because Upsert updates only the first match.
            userServers = userServers
                .OrderBy(s => string.Equals(s.Id, "talon-nge", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();

            // The list is empty when neither the user file nor launcher.json yielded a Talon
            // profile, for example when launcher.json is missing. The hardcoded profiles are then
            // written in the same NGE-first order.
            if (userServers.Count == 0)
            {
                // This fallback runs only when the list is empty. If just one profile survived,
                // for example talon-precu alone, the missing one is not added back.
                userServers.Add(CreateOfficialNgeServer());
                userServers.Add(CreateOfficialPreCuServer());
            }

            // The catch below swallows any exception from the steps above, including this write,
            // so EnsureDefaults never throws.
            File.WriteAllText(ServersPath, JsonSerializer.Serialize(userServers, JsonOpts));
        }
        catch
        {
            // Best effort only.
        }
    }

    private static List<ServerEntry> LoadUserServers()
    {
        try
        {
            // A missing file, blank text, invalid JSON or a literal null all yield an empty list,
            // which EnsureDefaults treats like a first run.
            if (!File.Exists(ServersPath)) return new List<ServerEntry>();
            var json = File.ReadAllText(ServersPath);
            if (string.IsNullOrWhiteSpace(json)) return new List<ServerEntry>();
            return JsonSerializer.Deserialize<List<ServerEntry>>(json, JsonOpts) ?? new List<ServerEntry>();
        }
        catch
        {
            return new List<ServerEntry>();
        }
    }

    private static List<ServerEntry> LoadShippedServers()
    {
        try
        {
            if (!File.Exists(ShippedDefaultsPath)) return new List<ServerEntry>();
            var json = File.ReadAllText(ShippedDefaultsPath);
            if (string.IsNullOrWhiteSpace(json)) return new List<ServerEntry>();

            using var doc = JsonDocument.Parse(json);
            // Only a top-level Servers array is read, and the property name is matched
            // case-sensitively. If the root isn't an object, TryGetProperty throws, and the outer
            // catch turns that into an empty list.
            if (!doc.RootElement.TryGetProperty("Servers", out var serversEl) || serversEl.ValueKind != JsonValueKind.Array)
                return new List<ServerEntry>();

            var result = new List<ServerEntry>();
            foreach (var item in serversEl.EnumerateArray())
            {
                try
                {
                    // Each element is deserialized on its own, so one bad profile is skipped while
                    // the rest still load. Property names must match ServerEntry's casing, because
                    // JsonOpts leaves case-insensitive matching off.
                    var entry = JsonSerializer.Deserialize<ServerEntry>(item.GetRawText(), JsonOpts);
                    if (entry != null) result.Add(entry);
                }
                catch
                {
                    // Skip one malformed server profile without nuking all saved launcher servers.
                }
            }
            return result;
        }
        catch
        {
            return new List<ServerEntry>();
        }
    }

    /// <summary>
    /// Any Id that begins with talon- after trimming, in any case, counts as managed. Upsert uses
    /// this test to choose which merge rules apply.
    /// </summary>
    internal static bool IsPrebaked(ServerEntry s) =>
        (s.Id ?? string.Empty).Trim().StartsWith("talon-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A profile counts as retired if any one test matches: the newbeginnings- Id prefix, a fixed
    /// name text, or a fixed domain in its website, full-scan or patch-notes URL. Null fields are
    /// read as empty strings, so the checks never throw.
    /// </summary>
    private static bool IsLegacyNewBeginnings(ServerEntry? s)
    {
        if (s == null) return false;
        var id = s.Id ?? string.Empty;
        var name = s.Name ?? string.Empty;
        var website = s.WebsiteUrl ?? string.Empty;
        var scan = s.FullScanUrl ?? string.Empty;
        var notes = s.PatchNotesUrl ?? string.Empty;
        return id.StartsWith("newbeginnings-", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("New Beginnings", StringComparison.OrdinalIgnoreCase) ||
               website.Contains("swgnb.com", StringComparison.OrdinalIgnoreCase) ||
               scan.Contains("swgnb.com", StringComparison.OrdinalIgnoreCase) ||
               notes.Contains("swgnb.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All four conditions must hold, so a returns-live profile that has a login host or a
    /// full-scan URL is not matched here.
    /// </summary>
    private static bool IsTemporaryReturnsSeed(ServerEntry? s)
    {
        if (s == null) return false;
        return string.Equals(s.Id, "returns-live", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(s.Name, "SWG Returns", StringComparison.OrdinalIgnoreCase) &&
               string.IsNullOrWhiteSpace(s.LoginHost) &&
               string.IsNullOrWhiteSpace(s.FullScanUrl);
    }

    private static bool IsObsoleteOfficialProfile(ServerEntry? s)
    {
        if (s == null) return false;
        return (s.Id ?? string.Empty).Trim().StartsWith("returns-official-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Setting ExeName explicitly turns off automatic exe selection, and setting LoginCfgFiles
    /// marks the list as user-owned. As a result, later Type changes leave both values alone.
    /// </summary>
    private static ServerEntry CreateOfficialPreCuServer() => new()
    {
        Id = "talon-precu",
        Name = "Talon Pre-CU",
        Type = "PreCU",
        ExeName = "SWGEmu.exe",
        LoginHost = "203.0.113.10",
        LoginPort = 44453,
        LoginCfgFiles = new List<string> { "swgemu_login.cfg", "swgemu.cfg" },
        FullScanEnabled = true,
        FpsLimit = 144,
        FullScanUrl = "https://patches.example/patches/precu/required-files.json",
        PatchNotesUrl = "https://register.example/precu-patch-notes.html",
        WebsiteUrl = "https://register.example/",
        DiscordUrl = "https://discord.gg/example",
        DonateUrl = "https://paypal.me/exampledonor"
    };

    private static ServerEntry CreateOfficialNgeServer() => new()
    {
        Id = "talon-nge",
        Name = "Talon NGE",
        Type = "NGE",
        ExeName = "SwgClient_r.exe",
        LoginHost = "203.0.113.20",
        LoginPort = 44453,
        LoginCfgFiles = new List<string> { "login.cfg" },
        FullScanEnabled = true,
        FpsLimit = 144,
        FullScanUrl = "https://patches.example/patches/nge/required-files.json",
        PatchNotesUrl = "https://register.example/nge-patch-notes.html",
        WebsiteUrl = "https://register.example/",
        DiscordUrl = "https://discord.gg/example",
        DonateUrl = "https://paypal.me/exampledonor"
    };

    /// <summary>
    /// Merges one shipped profile into the list in place. A matching entry is updated field by
    /// field; otherwise the incoming object itself is appended. A profile with a blank Id is
    /// ignored.
    /// </summary>
    private static void Upsert(List<ServerEntry> list, ServerEntry incoming)
    {
        if (incoming == null) return;
        if (string.IsNullOrWhiteSpace(incoming.Id)) return;

        // Prefer Id, but don't allow a bare same-Name entry to overwrite a managed Talon server.
        var existing =
            list.FirstOrDefault(s => string.Equals(s.Id, incoming.Id, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(s => !IsPrebaked(incoming) && !string.IsNullOrWhiteSpace(s.Name) &&
                                        string.Equals(s.Name, incoming.Name, StringComparison.OrdinalIgnoreCase));

        // Name matching is used only when the incoming profile is not a talon- one. So a shipped
        // talon-nge that finds no Id match is appended, even if a user profile is named "Talon
        // NGE".
        if (existing == null)
        {
            list.Add(incoming);
            return;
        }

        // The shipped Talon profiles are built-in hosted profiles.
        // Always adopt these URL/host settings so later builds can switch
        // the user's existing installed launcher back onto the canonical hosts.
        if (IsPrebaked(existing) || IsPrebaked(incoming))
        {
            // When either side is managed, each non-blank incoming value overwrites the saved one.
            // LoginPort is copied only when above zero, and FullScanEnabled is always copied. The
            // existing Id never changes, and LoginCfgFiles, FpsLimit and InstallDir keep the
            // user's values.
            existing.Name = string.IsNullOrWhiteSpace(incoming.Name) ? existing.Name : incoming.Name;
            existing.Type = string.IsNullOrWhiteSpace(incoming.Type) ? existing.Type : incoming.Type;
            // Assigning ExeName, even its current value, marks the name as explicitly chosen, so
            // the Type setter will no longer switch it.
            existing.ExeName = string.IsNullOrWhiteSpace(incoming.ExeName) ? existing.ExeName : incoming.ExeName;
            existing.LoginHost = string.IsNullOrWhiteSpace(incoming.LoginHost) ? existing.LoginHost : incoming.LoginHost;
            existing.LoginPort = incoming.LoginPort > 0 ? incoming.LoginPort : existing.LoginPort;
            existing.FullScanEnabled = incoming.FullScanEnabled;
            existing.FullScanUrl = string.IsNullOrWhiteSpace(incoming.FullScanUrl) ? existing.FullScanUrl : incoming.FullScanUrl;
            existing.PatchNotesUrl = string.IsNullOrWhiteSpace(incoming.PatchNotesUrl) ? existing.PatchNotesUrl : incoming.PatchNotesUrl;
            existing.StatusUrl = string.IsNullOrWhiteSpace(incoming.StatusUrl) ? existing.StatusUrl : incoming.StatusUrl;
            existing.PingUrl = string.IsNullOrWhiteSpace(incoming.PingUrl) ? existing.PingUrl : incoming.PingUrl;
            existing.WebsiteUrl = string.IsNullOrWhiteSpace(incoming.WebsiteUrl) ? existing.WebsiteUrl : incoming.WebsiteUrl;
            existing.DiscordUrl = string.IsNullOrWhiteSpace(incoming.DiscordUrl) ? existing.DiscordUrl : incoming.DiscordUrl;
            existing.DonateUrl = string.IsNullOrWhiteSpace(incoming.DonateUrl) ? existing.DonateUrl : incoming.DonateUrl;
            return;
        }

        // For user-owned profiles, keep user choices first but fill missing URLs/sizes from shipped defaults.
        existing.Type = string.IsNullOrWhiteSpace(existing.Type) ? incoming.Type : existing.Type;
        // Example: a saved profile with LoginPort 0 and a blank FullScanUrl takes the shipped port
        // and URL, while its own non-blank LoginHost stays.
        existing.ExeName = string.IsNullOrWhiteSpace(existing.ExeName) ? incoming.ExeName : existing.ExeName;
        if (string.IsNullOrWhiteSpace(existing.LoginHost)) existing.LoginHost = incoming.LoginHost;
        if (existing.LoginPort <= 0 && incoming.LoginPort > 0) existing.LoginPort = incoming.LoginPort;
        if (string.IsNullOrWhiteSpace(existing.FullScanUrl)) existing.FullScanUrl = incoming.FullScanUrl;
        if (string.IsNullOrWhiteSpace(existing.PatchNotesUrl)) existing.PatchNotesUrl = incoming.PatchNotesUrl;
        if (string.IsNullOrWhiteSpace(existing.WebsiteUrl)) existing.WebsiteUrl = incoming.WebsiteUrl;
        if (string.IsNullOrWhiteSpace(existing.DiscordUrl)) existing.DiscordUrl = incoming.DiscordUrl;
        if (string.IsNullOrWhiteSpace(existing.DonateUrl)) existing.DonateUrl = incoming.DonateUrl;
    }

    /// <summary>
    /// One options object serves both reading and writing: indented output for the saved file and
    /// default, case-sensitive property matching on load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
