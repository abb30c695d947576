/*
 * Resolves the theme settings in the launcher config, with optional per-server overrides, into a
 * translucent tint colour and blur settings, then applies them to the open main window. ApplyTheme
 * publishes the tint as application resources and blurs or unblurs the named background image. It
 * then walks the window's visual tree through VisualTreeUtil and repaints panel Borders with one
 * shared frozen brush. Each stage runs inside a try block, so a failure skips that stage instead
 * of throwing to the caller.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EvlaTra.Launcher.Models;

namespace EvlaTra.Launcher.Services
{
    public static class AppearanceService
    {
        /// Applies PanelTintBrush globally + tints background panels of the main window.
        public static void ApplyTheme(LauncherConfig cfg, string activeServerId)
        {
            try
            {
                // 1) Resolve effective theme values
                string colorHex = cfg?.Theme?.Global?.AccentColorRgb ?? "#0A1018";
                // Each setting falls back to its default when the config, its theme or its global
                // section is null. The two opacities are separate: accentOpacity becomes the
                // tint's alpha, while panelOpacity becomes each Border's Opacity.
                double accentOpacity = cfg?.Theme?.Global?.AccentOpacity ?? 0.82;
                string argbFallback = cfg?.Theme?.Global?.AccentColor ?? "#D10A1018";
                double panelOpacity = cfg?.Theme?.Global?.Opacity ?? 0.82;

                bool blurEnabled = cfg?.Theme?.Global?.BlurEnabled ?? false;
                bool blurBackgroundOnly = cfg?.Theme?.Global?.BlurBackgroundOnly ?? true;
                double blurAmount = cfg?.Theme?.Global?.BlurAmount ?? 12.0;

                // Per-server values are used only when ApplyToAll is explicitly false. Each
                // override field replaces the global value only if it is set, so a partly filled
                // entry mixes with the global settings; a null or unknown server id keeps the
                // global values.
                if (!(cfg?.Theme?.ApplyToAll ?? true))
                {
                    if (cfg?.Theme?.PerServer != null &&
                        cfg.Theme.PerServer.TryGetValue(activeServerId ?? "", out var per) &&
                        per != null)
                    {
                        if (!string.IsNullOrWhiteSpace(per.AccentColorRgb)) colorHex = per.AccentColorRgb;
                        if (per.AccentOpacity.HasValue) accentOpacity = per.AccentOpacity.Value;
                        if (!string.IsNullOrWhiteSpace(per.AccentColor)) argbFallback = per.AccentColor;
                        if (per.Opacity.HasValue) panelOpacity = per.Opacity.Value;

                        if (per.BlurEnabled.HasValue) blurEnabled = per.BlurEnabled.Value;
                        if (per.BlurBackgroundOnly.HasValue) blurBackgroundOnly = per.BlurBackgroundOnly.Value;
                        if (per.BlurAmount.HasValue) blurAmount = per.BlurAmount.Value;
                    }
                }

                accentOpacity = Math.Clamp(accentOpacity, 0.0, 1.0);
                panelOpacity = Math.Clamp(panelOpacity, 0.30, 1.0);
                blurAmount = Math.Clamp(blurAmount, 0.0, 40.0);

                // 2) Build PanelTintBrush from Rgb + AccentOpacity (fallback: ARGB)
                Color c = TryParseRgb(colorHex);
                // A failed RGB parse returns default(Color), which has alpha 0, while any
                // successful parse comes back opaque from FromRgb. So even "#000000" counts as a
                // success, and only a parse failure switches to the ARGB fallback.
                if (c == default) c = ParseArgb(argbFallback);
                // The parsed colour's own alpha is discarded and alpha always comes from
                // accentOpacity, e.g. 0.82 * 255 = 209.1, rounded to 209.
                Color tint = Color.FromArgb((byte)Math.Round(accentOpacity * 255.0), c.R, c.G, c.B);
                var tintBrush = new SolidColorBrush(tint);
                // Freezing makes the brush read-only, so the same instance can be assigned to
                // every panel Border below.
                tintBrush.Freeze();

                // With no open MainWindow, the method returns before any application resource is
                // set.
                if (Application.Current?.Windows?.OfType<MainWindow>()?.FirstOrDefault() is not MainWindow win)
                    return;

                // 3) Set global Application resources:
                //    - PanelTintBrush: SolidColorBrush with the tint
                //    - PanelTintColor: the tint color itself
                TrySetAppResource("PanelTintBrush", tintBrush);
                TrySetAppResource("PanelTintColor", tint);

                // 4) Apply blur to launcher background image if enabled (only if blurBackgroundOnly == true)
                try
                {
                    // The background image is blurred only when blur is enabled and limited to the
                    // background; every other combination removes its effect.
                    if (win.FindName("BackgroundImage") is Image bg)
                        bg.Effect = (blurEnabled && blurBackgroundOnly)
                            ? new BlurEffect { Radius = blurAmount }
                            : null;
                }
                catch { /* ignore */ }

                // 5) Walk the visual tree and apply tinted background brush to known panel containers.
                foreach (var border in VisualTreeUtil.FindVisualChildren<Border>(win))
                {
                    try
                    {
                        // Do not touch Borders that are part of a ControlTemplate
                        if (border.TemplatedParent != null) continue;

                        // Skip the full-window shell if present
                        if ((border.Name ?? "").Equals("OuterShell", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Skip any Border that covers nearly the entire window
                        if (win.ActualWidth > 0 && border.ActualWidth >= win.ActualWidth * 0.95 &&
                            win.ActualHeight > 0 && border.ActualHeight >= win.ActualHeight * 0.95)
                            continue;

                        // Replace background with the tinted panel brush
                        if (border.Background != null)
                        {
                            // Only Borders whose background is already non-null are repainted, and
                            // all of them share the same tintBrush instance.
                            border.Background = tintBrush;
                            border.Opacity = panelOpacity;
                            // A Border's effect is cleared unless blur is enabled beyond the
                            // background only; in that one case its existing effect stays.
                            if (!blurEnabled || blurBackgroundOnly)
                                border.Effect = null;
                        }
                    }
                    catch { /* keep going even if a border fails */ }
                }
            }
            catch { /* never crash UI on theme apply */ }
        }

        // === Helpers ===

        private static void TrySetAppResource(object key, object value)
        {
            try
            {
                // The indexer adds the key or overwrites it, so each call replaces the previous
                // tint. Nothing happens when there is no application or resource dictionary.
                var app = Application.Current;
                if (app?.Resources is null) return;
                app.Resources[key] = value; // replaces existing if present
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Accepts exactly six hex digits after trimming whitespace and leading '#', e.g.
        /// "#0A1018". Any other length, including eight-digit ARGB, returns default(Color) as the
        /// failure signal.
        /// </summary>
        private static Color TryParseRgb(string hex)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hex)) return default;
                string rgb = hex.Trim().TrimStart('#');
                if (rgb.Length != 6) return default;

                byte r = byte.Parse(rgb.Substring(0, 2), NumberStyles.HexNumber);
                byte g = byte.Parse(rgb.Substring(2, 2), NumberStyles.HexNumber);
                byte b = byte.Parse(rgb.Substring(4, 2), NumberStyles.HexNumber);
                return Color.FromRgb(r, g, b);
            }
            catch { return default; }
        }

        private static Color ParseArgb(string hex)
        {
            try
            {
                // A null input uses a built-in ARGB string. Eight digits are read as alpha then
                // RGB, and six as opaque RGB; any other length or a bad digit ends at the opaque
                // charcoal below.
                string s = (hex ?? "#D10E0E10").Trim().TrimStart('#');
                if (s.Length == 8)
                {
                    byte a = byte.Parse(s.Substring(0, 2), NumberStyles.HexNumber);
                    byte r = byte.Parse(s.Substring(2, 2), NumberStyles.HexNumber);
                    byte g = byte.Parse(s.Substring(4, 2), NumberStyles.HexNumber);
                    byte b = byte.Parse(s.Substring(6, 2), NumberStyles.HexNumber);
                    return Color.FromArgb(a, r, g, b);
                }
                if (s.Length == 6)
                {
                    byte r = byte.Parse(s.Substring(0, 2), NumberStyles.HexNumber);
                    byte g = byte.Parse(s.Substring(2, 2), NumberStyles.HexNumber);
                    byte b = byte.Parse(s.Substring(4, 2), NumberStyles.HexNumber);
                    return Color.FromRgb(r, g, b);
                }
            }
            catch { /* ignore */ }

            // Fallback deep charcoal
            return Color.FromRgb(0x0E, 0x0E, 0x10);
        }
    }

    internal static class VisualTreeUtil
    {
        /// <summary>
        /// Depth-first and pre-order: a child is yielded before its descendants, and the search
        /// continues below matches, so nested Borders are returned too. The sequence is lazy and
        /// reads the tree only as it is enumerated.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null) yield break;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                if (child is T t) yield return t;

                foreach (var c2 in FindVisualChildren<T>(child))
                    yield return c2;
            }
        }
    }
}
