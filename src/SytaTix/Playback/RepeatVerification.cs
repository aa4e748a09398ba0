/*
 * Verifies that the repeat preference persists through RepeatSettings and that MpvPlayer honours
 * it at the end of a file, then writes repeat-result.json. The settings are checked first through
 * fresh instances that reread the file. Looping is then checked by seeking half a second before
 * the end and watching whether playback pauses or wraps. Each passing step appends a description.
 * The first failure throws, its text becomes Error, and the result file is written in every case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using SytaTix.Playback;
using SytaTix.UI;

namespace SytaTix.Verification
{
    internal sealed class RepeatVerification : Form
    {
        private readonly string video;
        private readonly string output;

        public RepeatVerification(string video, string output)
        {
            this.video = video;
            this.output = output;
        }
        /// <summary>
        /// The window is shown without taking focus from whatever is active.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            var checks = new List<string>();
            Directory.CreateDirectory(output);
            MpvPlayer? player = null;
            string? error = null;
            try
            {
                string settingsPath = Path.Combine(output, "settings.json");
                // Deleting any earlier file makes the first load exercise the default value.
                if (File.Exists(settingsPath)) File.Delete(settingsPath);
                var settings = new RepeatSettings(settingsPath);
                if (settings.Enabled) throw new Exception("Initial repeat must be off");
                checks.Add("First launch defaults to OFF");
                settings.SetEnabled(true);
                // A new instance reads from disk, so this proves the value was written and not
                // just held in memory.
                if (!new RepeatSettings(settingsPath).Enabled) throw new Exception("ON not persisted");
                checks.Add("ON survives reloading settings");
                settings.SetEnabled(false);
                if (new RepeatSettings(settingsPath).Enabled) throw new Exception("OFF not persisted");
                checks.Add("OFF survives reloading settings");
                File.WriteAllText(settingsPath, "invalid json");
                // Unparseable content must load as OFF.
                if (new RepeatSettings(settingsPath).Enabled) throw new Exception("Invalid settings fallback");
                checks.Add("Corrupt settings recover to OFF");

                // Simulate the app's loaded preference on the real libmpv
                // player and verify both the OFF boundary and ON wraparound.
                player = new MpvPlayer(Handle);
                player.Initialize();
                player.LoadFile(video);
                // Requiring more than 3 seconds keeps duration − 0.5 clearly beyond the 2-second
                // wrap threshold used below.
                await WaitAsync(s => s.IsLoaded && s.Duration > 3, player);
                player.SetMute(true);
                player.SetRepeat(false);
                player.SeekAbsolute(player.GetSnapshot().Duration - 0.5);
                player.SetPause(false);
                // With repeat off, playback must end paused within 0.2 s of the duration.
                await WaitAsync(s => s.IsPaused && s.Position > s.Duration - 0.2, player);
                checks.Add("OFF stops at the final frame");

                player.SetRepeat(true);
                player.SeekAbsolute(player.GetSnapshot().Duration - 0.5);
                player.SetPause(false);
                // Being unpaused below 2 seconds shows that playback wrapped to the start instead
                // of stopping.
                await WaitAsync(s => !s.IsPaused && s.Position < 2, player);
                checks.Add("ON returns to the beginning and continues playback");

                // Emulate Home > Open: reloading must preserve ON unless the
                // preference changes, and the new boundary loops again.
                player.LoadFile(video);
                await Task.Delay(300);
                await WaitAsync(s => s.IsLoaded && s.Duration > 3, player);
                player.SeekAbsolute(player.GetSnapshot().Duration - 0.5);
                // No resume is issued here; the wait relies on playback still running from the
                // previous loop, first reaching the end and then wrapping.
                await WaitAsync(s => s.Position > s.Duration - 1, player);
                await WaitAsync(s => !s.IsPaused && s.Position < 2, player);
                checks.Add("ON remains effective after loading another file");
                player.SetRepeat(false);
                player.SeekAbsolute(player.GetSnapshot().Duration - 0.5);
                await WaitAsync(s => s.IsPaused && s.Position > s.Duration - 0.2, player);
                checks.Add("Switching back OFF stops the next loop");
            }
            catch (Exception ex) { error = ex.ToString(); }
            finally
            {
                player?.Dispose();
                // The result file is written even after a failure, and Passed is true only when no
                // exception was stored.
                File.WriteAllText(Path.Combine(output, "repeat-result.json"),
                    JsonSerializer.Serialize(new { Passed = error == null, Checks = checks, Error = error }, new JsonSerializerOptions { WriteIndented = true }));
                Close();
            }
        }

        /// <summary>
        /// Polls every 40 ms for up to 7 seconds and throws with the snapshot's text when the
        /// predicate never holds.
        /// </summary>
        private static async Task WaitAsync(Func<PlaybackSnapshot, bool> predicate, MpvPlayer player)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 7000)
            {
                if (predicate(player.GetSnapshot())) return;
                await Task.Delay(40);
            }
            throw new Exception("Playback condition timed out: " + player.GetSnapshot()?.ToString());
        }
    }
}
