/*
 * Plays the launcher's click and play-button sounds from wav files under Assets/sounds beside the
 * executable. The paths are rebuilt on each call.
 */
using System;
using System.IO;
using System.Media;
using EvlaTra.Launcher.Helpers;

namespace EvlaTra.Launcher.Services
{
    public static class SoundService
    {
        private static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;
        private static string SoundsDir => Path.Combine(BaseDir, "Assets", "sounds");

        private static string ClickPath => Path.Combine(SoundsDir, "click.wav");
        private static string PlayPath  => Path.Combine(SoundsDir, "play_button_aaa.wav");

        // Hover SFX intentionally removed.
        public static void PlayHover() { }

        public static void PlayClick()
            => TryPlay(ClickPath);

        public static void PlayPlay()
            => TryPlay(PlayPath);

        /// <summary>
        /// A missing file returns silently and any playback error is swallowed, so a click never
        /// fails because of a sound.
        /// </summary>
        private static void TryPlay(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                using var sp = new SoundPlayer(path);
                sp.Play();
            }
            catch
            {
                // Best-effort
            }
        }
    }
}
