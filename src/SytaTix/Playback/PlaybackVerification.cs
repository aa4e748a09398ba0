/*
 * Drives a real MpvPlayer through a scripted sequence of pause, frame-step, seek, speed, volume,
 * mute, burst-seek, thumbnail and error-handling checks, then writes the outcome to result.json in
 * the output folder. Each step issues a player command, polls snapshots through WaitFor or At
 * until the expected state appears, and records the result through Check. The first failed check
 * or timeout throws, which ends the run. Frame identity is compared by hashing the decoded
 * screenshots that CaptureFrame produces. All of the state lives in the player instance and the
 * shared _checks list, which Save serializes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using SytaTix.Playback;

namespace SytaTix.Verification
{
    /// <summary>
    /// A window that exists only to host the player's video output and run the verification script
    /// once it is shown.
    /// </summary>
    internal sealed class PlaybackVerification : Form
    {
        private readonly string _video;
        private readonly string _output;
        private MpvPlayer? _player;
        /// <summary>
        /// Holds anonymous objects of two shapes: Name/Passed pairs from Check and
        /// Name/Milliseconds timing entries. Save serializes them in the order they were added.
        /// </summary>
        private readonly List<object> _checks = new List<object>();

        internal PlaybackVerification(string video, string output)
        {
            // Both paths are made absolute once, so screenshots, thumbnails and the result file
            // all resolve against the same folder.
            _video = Path.GetFullPath(video);
            _output = Path.GetFullPath(output);
            Text = "SytaTix — Playback verification";
            ClientSize = new System.Drawing.Size(640, 360);
            StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// Runs as async void on the UI thread after the window has a handle, which the player
        /// needs for rendering. Every await resumes on that thread.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The output folder is created before the try block, so Save in the catch path can
            // still write result.json when the player fails to start.
            Directory.CreateDirectory(_output);
            try
            {
                _player = new MpvPlayer(Handle);
                _player.Initialize();
                _player.LoadFile(_video);
                // Blocks until the file is loaded and reports more than 15 seconds, because later
                // steps seek well past the start.
                await WaitFor(s => s.IsLoaded && s.Duration > 15, "load video");
                // Autoplay is judged as not paused immediately after the load completes.
                Check("Unicode file path and autoplay", !_player.GetSnapshot().IsPaused);
                Check("Native mixer starts at 100 percent", Math.Abs(_player.GetSnapshot().Volume - 100) < .01);
                _player.SetPause(true);
                await WaitFor(s => s.IsPaused, "pause");

                _player.SeekAbsolute(4.0);
                await At(4.0);
                Check("Absolute seek preserves pause", _player.GetSnapshot().IsPaused);
                // The hash of the paused frame at 4.0 s becomes the reference for both frame-step
                // comparisons.
                string original = await CaptureFrame("01-original.png");
                _player.StepFrame(1);
                await At(4.0 + 1.0 / 30.0);
                string forward = await CaptureFrame("02-next-frame.png");
                // One frame at 30 fps is 1/30 ≈ 0.0333 s, so the expected position is about
                // 4.0333. Near accepts only ±0.006, less than a fifth of a frame.
                Check("Forward step advances exactly one 30fps frame", Near(_player.GetSnapshot().Position, 4.0 + 1.0 / 30.0));
                Check("Forward step changes the rendered numbered frame", original != forward);
                Check("Forward step stays paused", _player.GetSnapshot().IsPaused);
                _player.StepFrame(-1);
                await At(4.0);
                string backward = await CaptureFrame("03-previous-frame.png");
                // Equal hashes mean the decoded pixels after stepping back are identical to the
                // original frame.
                Check("Backward step returns to the previous frame", backward == original);
                Check("Backward step stays paused", _player.GetSnapshot().IsPaused);

                // Issue the two requests back-to-back; neither advance may be lost.
                _player.SeekAbsolute(12.0);
                // The step is sent without waiting for the seek, so it must apply to 12.0 and land
                // at 12.0333.
                _player.StepFrame(1);
                await At(12.0 + 1.0 / 30.0);
                Check("Immediate seek then step uses the destination frame", Near(_player.GetSnapshot().Position, 12.0 + 1.0 / 30.0));

                // Three more steps from 12 + 1/30 should give 12 + 4/30 ≈ 12.1333; any merged or
                // dropped step would miss Near's window.
                _player.StepFrame(1);
                _player.StepFrame(1);
                _player.StepFrame(1);
                await At(12.0 + 4.0 / 30.0);
                Check("Rapid frame requests advance individually", Near(_player.GetSnapshot().Position, 12.0 + 4.0 / 30.0));

                _player.SeekAbsolute(4.0);
                await At(4.0);
                _player.SeekRelative(5);
                await At(9.0);
                Check("Five-second forward seek", Near(_player.GetSnapshot().Position, 9.0));
                _player.SeekRelative(-5);
                await At(4.0);
                Check("Five-second backward seek", Near(_player.GetSnapshot().Position, 4.0));
                _player.SeekRelative(30);
                await At(34.0);
                Check("Thirty-second seek", Near(_player.GetSnapshot().Position, 34.0));
                _player.SeekRelative(-30);
                await At(4.0);
                // The duration is captured first so the 50 percent target, duration/2, can be
                // checked with a looser 0.04 s tolerance.
                double duration = _player.GetSnapshot().Duration;
                _player.SeekPercent(50);
                await WaitFor(s => !s.IsSeeking && Math.Abs(s.Position - duration / 2) < .04, "percentage jump");
                Check("Percentage jump preserves pause", _player.GetSnapshot().IsPaused);
                // From the midpoint, a 100-second backward jump overshoots the start, and the
                // position is expected to clamp to 0.
                _player.SeekRelative(-100);
                await At(0.0);
                Check("Seek clamps at the start", _player.GetSnapshot().Position < .05);

                // Speed stays at 1.5 through all the volume and mute checks until it is reset
                // further down.
                _player.SetSpeed(1.5);
                await WaitFor(s => Math.Abs(s.Speed - 1.5) < .01, "set speed");
                // Passing true is enough here, because WaitFor has already thrown if the speed
                // never reached 1.5.
                Check("Playback speed 1.5x", true);
                _player.SetVolume(200);
                await WaitFor(s => Math.Abs(s.Volume - 200) < .01, "native volume 200 percent");
                Check("Native mixer accepts 200 percent", Math.Abs(_player.GetSnapshot().Volume - 200) < .01);
                _player.SetVolume(35);
                await WaitFor(s => Math.Abs(s.Volume - 35) < .01, "set volume 35 percent");
                Check("Native mixer accepts 35 percent", Math.Abs(_player.GetSnapshot().Volume - 35) < .01);
                _player.SetVolume(350);
                // A request of 350 is expected to settle at the 200 percent ceiling, not at 350.
                await WaitFor(s => Math.Abs(s.Volume - 200) < .01, "volume above maximum clamps to 200");
                Check("Volume above maximum is clamped at 200 percent", Math.Abs(_player.GetSnapshot().Volume - 200) < .01);
                _player.SetVolume(-50);
                await WaitFor(s => Math.Abs(s.Volume) < .01, "negative volume clamps to zero");
                Check("Negative volume is clamped at zero", Math.Abs(_player.GetSnapshot().Volume) < .01);
                _player.SetVolume(35);
                await WaitFor(s => Math.Abs(s.Volume - 35) < .01, "restore 35 percent before mute");
                _player.SetMute(true);
                await WaitFor(s => s.IsMuted, "mute");
                Check("Muting preserves the configured 35 percent volume", Math.Abs(_player.GetSnapshot().Volume - 35) < .01);
                // Stepping from the clamped start position 0 lands on 1/30, while mute must stay
                // on.
                _player.StepFrame(1);
                await At(1.0 / 30.0);
                Check("Stepping preserves user's mute setting", _player.GetSnapshot().IsMuted);
                _player.SetMute(false);
                await WaitFor(s => !s.IsMuted && Math.Abs(s.Volume - 35) < .01, "unmute preserves 35 percent volume");
                Check("Unmuting preserves the configured volume", Math.Abs(_player.GetSnapshot().Volume - 35) < .01);
                _player.SetVolume(100);
                await WaitFor(s => !s.IsMuted && Math.Abs(s.Volume - 100) < .01, "restore unmuted volume 100 percent");
                Check("Volume returns to unmuted 100 percent", !_player.GetSnapshot().IsMuted && Math.Abs(_player.GetSnapshot().Volume - 100) < .01);
                _player.SetSpeed(1.0);

                _player.SetPause(false);
                // The position threshold of 0.1 confirms that playback actually advanced, not just
                // that the pause flag cleared.
                await WaitFor(s => !s.IsPaused && s.Position > .1, "resume");
                _player.SeekAbsolute(10.0);
                // Playback continues after the seek, so the position is accepted anywhere in [10,
                // 11), not at exactly 10.
                await WaitFor(s => !s.IsSeeking && !s.IsPaused && s.Position >= 10 && s.Position < 11, "playing seek");
                Check("Seek while playing continues playback", true);
                _player.StepFrame(1);
                // A frame step issued while playing is expected to leave the player paused.
                await WaitFor(s => s.IsPaused && !s.IsSeeking, "step from playback");
                Check("Step from playback pauses", _player.GetSnapshot().IsPaused);

                // A real drag-bar burst must coalesce immediately. At most one
                // in-flight request and one latest destination may exist, even
                // before the mpv event loop processes the replacement command.
                _player.SeekAbsolute(4.0);
                await At(4.0);
                // SubmittedSeekCount is cumulative, so every burst check measures the difference
                // from a baseline taken just before the burst.
                long burstBaseline = _player.SubmittedSeekCount;
                // Six relative +5 requests from 4.0 must add up to 34.0, while reaching the native
                // player in no more than three submitted seeks.
                for (int i = 0; i < 6; i++)
                    _player.SeekRelativeResponsive(5);
                _player.EndResponsiveSeek(false);
                await At(34.0);
                Check("Responsive relative repeat accumulates its intended target", Near(_player.GetSnapshot().Position, 34.0));
                Check("Responsive seek has at most one pending destination", _player.PendingResponsiveSeekCount <= 1);
                Check("Repeat burst is coalesced into a bounded number of native seeks", _player.SubmittedSeekCount - burstBaseline <= 3);

                burstBaseline = _player.SubmittedSeekCount;
                // The burst sweeps absolute targets from 0 to 15.92 in 0.08 steps and finishes
                // with 17.0. Only that last target must win, with fewer than 20 native seeks.
                for (int i = 0; i < 200; i++)
                    _player.SeekAbsoluteResponsive(i * 0.08);
                _player.SeekAbsoluteResponsive(17.0);
                _player.EndResponsiveSeek(false);
                await At(17.0);
                Check("Scrubbing follows the final target of a 200-position burst", Near(_player.GetSnapshot().Position, 17.0));
                Check("Scrubbing does not queue every intermediate position", _player.SubmittedSeekCount - burstBaseline < 20);

                burstBaseline = _player.SubmittedSeekCount;
                _player.SeekRelativeResponsive(2.0);
                // Waiting for the first submission ensures a seek is already in flight before the
                // small increments pile up behind it.
                await WaitFor(_ => _player.SubmittedSeekCount > burstBaseline, "held-key seek submitted");
                for (int i = 0; i < 200; i++)
                    _player.SeekRelativeResponsive(.01);
                // With cancelPending true, the queued 0.01 increments may be discarded. The check
                // therefore compares against wherever the player settled rather than a computed
                // target.
                _player.EndResponsiveSeek(cancelPending: true);
                await WaitFor(s => !s.IsSeeking && _player.PendingResponsiveSeekCount == 0, "key release settled");
                await System.Threading.Tasks.Task.Delay(100);
                double releasedPosition = _player.GetSnapshot().Position;
                long releasedCount = _player.SubmittedSeekCount;
                // Over the following 550 ms, both the submission count and the position must stay
                // unchanged.
                await System.Threading.Tasks.Task.Delay(550);
                Check("Key release stops pending repeat submissions", releasedCount == _player.SubmittedSeekCount);
                Check("Released repeat does not continue moving the paused video", Near(_player.GetSnapshot().Position, releasedPosition));

                // Five continuous seconds with backward-pressure delays between
                // updates. The input paces at ten messages per second; after the
                // last message, release must leave no pending command and must
                // not start a catch-up seek queue.
                for (int i = 0; i < 50; i++)
                {
                    // Fifty updates, 100 ms apart, make about five seconds of input asking for a
                    // total of +2.5 s.
                    _player.SeekRelativeResponsive(.05);
                    await System.Threading.Tasks.Task.Delay(100);
                }
                // The timing covers release, settling and the 550 ms of fixed delays, so it is
                // reported as a measurement and not as a pass/fail check.
                var releaseWatch = Stopwatch.StartNew();
                _player.EndResponsiveSeek(cancelPending: true);
                await WaitFor(s => !s.IsSeeking && _player.PendingResponsiveSeekCount == 0, "five-second held gesture release");
                await System.Threading.Tasks.Task.Delay(100);
                releasedPosition = _player.GetSnapshot().Position;
                releasedCount = _player.SubmittedSeekCount;
                await System.Threading.Tasks.Task.Delay(450);
                Check("Five-second held gesture stops without a trailing seek queue", releasedCount == _player.SubmittedSeekCount && Near(_player.GetSnapshot().Position, releasedPosition));
                _checks.Add(new { Name = "Five-second held gesture release plus observation", Milliseconds = releaseWatch.Elapsed.TotalMilliseconds });

                _player.SetPause(false);
                await WaitFor(s => !s.IsPaused, "resume for live scrubbing");
                for (int i = 0; i < 10; i++)
                {
                    // Targets run from 8 to 17 at 10 Hz while playing. Because playback continues
                    // after the final seek, a window of [17, 18.5) is accepted.
                    _player.SeekAbsoluteResponsive(8 + i);
                    await System.Threading.Tasks.Task.Delay(100);
                }
                _player.EndResponsiveSeek(cancelPending: false);
                await WaitFor(s => !s.IsPaused && !s.IsSeeking && s.Position >= 17 && s.Position < 18.5, "playing scrub final target");
                Check("Ten-hertz scrubbing during playback preserves playing state", !_player.GetSnapshot().IsPaused);
                _player.SetPause(true);
                await WaitFor(s => s.IsPaused, "pause after scrub");

                // A quick key press and release must commit its target.
                _player.SeekAbsolute(4.0);
                await At(4.0);
                // A single relative request followed immediately by release must still commit the
                // jump from 4.0 to 9.0.
                _player.SeekRelativeResponsive(5);
                _player.EndResponsiveSeek(false);
                await At(9.0);
                Check("A quick key tap is retained without any repeat", Near(_player.GetSnapshot().Position, 9.0));

                // The frame at 9.0 is hashed before any thumbnail work, so the main output can be
                // compared afterwards.
                string beforePreview = await CaptureFrame("04-before-preview.png");
                // The thumbnail provider opens its own copy of the file and is disposed at the end
                // of the block, separate from the main player.
                using (var previews = new ThumbnailProvider())
                {
                    previews.LoadFile(_video);
                    var clock = Stopwatch.StartNew();
                    using (var preview = await previews.GetThumbnailAsync(20.0))
                    {
                        Check("Independent thumbnail decoding returns a small image", preview is not null && preview.Width <= 320 && preview.Height <= 180);
                        // The null-forgiving operator is safe to reach because Check above throws
                        // whenever preview is null.
                        preview!.Save(Path.Combine(_output, "thumbnail.png"));
                        // A second request for the same 20-second time is expected to come from
                        // the cache, so only a matching size is checked.
                        using var cached = await previews.GetThumbnailAsync(20.0);
                        Check("Repeated thumbnail request returns its cached image", cached is not null && cached.Size == preview.Size);
                        Check("Thumbnail requests leave the main player paused at the original position", _player.GetSnapshot().IsPaused && Near(_player.GetSnapshot().Position, 9.0));
                        // The elapsed time includes both thumbnail requests and the checks between
                        // them.
                        _checks.Add(new { Name = "Thumbnail first-and-cached request duration", Milliseconds = clock.Elapsed.TotalMilliseconds });
                    }
                }
                string afterPreview = await CaptureFrame("05-after-preview.png");
                Check("Thumbnail decoding does not alter the main video frame", beforePreview == afterPreview);

                bool missingFailed = false;
                // A missing path must fail synchronously with FileNotFoundException. Any other
                // exception type escapes to the outer catch and fails the whole run.
                try { _player.LoadFile(Path.Combine(_output, "missing-video.mp4")); }
                catch (FileNotFoundException) { missingFailed = true; }
                Check("Missing file reports an error", missingFailed);

                var invalid = Path.Combine(_output, "invalid.mp4");
                // A text file with a video extension is not expected to throw on load; the failure
                // should surface later in the snapshot's Error field.
                File.WriteAllText(invalid, "This is deliberately not a video.");
                _player.LoadFile(invalid);
                await WaitFor(s => !string.IsNullOrEmpty(s.Error), "invalid file error");
                Check("Unsupported content reports native decode error", true);
                _player.LoadFile(_video);
                // Recovery requires both a loaded state and a cleared Error after reloading the
                // real video.
                await WaitFor(s => s.IsLoaded && string.IsNullOrEmpty(s.Error), "recover from error");
                Check("Valid video recovers after an error", true);

                // Save runs inside the try block, while _player is still alive, so the engine
                // version and license can still be read.
                Save(true, null);
            }
            catch (Exception ex)
            {
                Save(false, ex.ToString());
            }
            finally
            {
                // The player is disposed and cleared before Close, whether the run passed or
                // failed.
                _player?.Dispose();
                _player = null;
                Close();
            }
        }

        private async System.Threading.Tasks.Task At(double position)
        {
            // The formatted position appears only in the timeout message, to show which target was
            // never reached.
            await WaitFor(s => s.IsLoaded && !s.IsSeeking && Near(s.Position, position), $"position {position:0.000000}");
            // Every At call adds a fixed 180 ms after the position matches, so each one costs at
            // least that long.
            await System.Threading.Tasks.Task.Delay(180);
        }

        /// <summary>
        /// Polls a fresh snapshot every 40 ms for up to 12 seconds. On timeout it throws with the
        /// last snapshot serialized as JSON, so the report shows the state that never matched.
        /// </summary>
        private async System.Threading.Tasks.Task WaitFor(Func<PlaybackSnapshot, bool> condition, string operation)
        {
            var clock = Stopwatch.StartNew();
            PlaybackSnapshot? last = null;
            while (clock.Elapsed < TimeSpan.FromSeconds(12))
            {
                last = _player!.GetSnapshot();
                if (condition(last)) return;
                await System.Threading.Tasks.Task.Delay(40);
            }
            throw new TimeoutException($"Timed out waiting for {operation}: {JsonSerializer.Serialize(last)}");
        }

        /// <summary>
        /// Asks the player to write a screenshot, then polls for up to 8 seconds until the file
        /// exists and can be decoded.
        /// </summary>
        private async System.Threading.Tasks.Task<string> CaptureFrame(string name)
        {
            string path = Path.Combine(_output, name);
            _player!.Screenshot(path);
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(8))
            {
                if (File.Exists(path))
                {
                    try
                    {
                        using var bitmap = new System.Drawing.Bitmap(path);
                        using var stream = new MemoryStream();
                        // The image is re-encoded as BMP before hashing, so the SHA-256 hex string
                        // depends on the decoded pixels rather than on the PNG file's bytes.
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
                    }
                    catch (IOException) { }
                    catch (ArgumentException) { }
                }
                await System.Threading.Tasks.Task.Delay(50);
            }
            throw new IOException("No rendered screenshot produced: " + path);
        }

        /// <summary>
        /// The 0.006 s tolerance is below a 30 fps frame length of 0.0333 s, so neighbouring frames
        /// never count as near each other.
        /// </summary>
        private static bool Near(double actual, double expected) => Math.Abs(actual - expected) < .006;
        private void Check(string name, bool passed)
        {
            // The entry is added before throwing, so result.json also lists the check that failed.
            _checks.Add(new { Name = name, Passed = passed });
            if (!passed) throw new InvalidOperationException("Check failed: " + name);
        }

        /// <summary>
        /// The engine fields are written as null when no player exists, for example after a failed
        /// start that was already cleared.
        /// </summary>
        private void Save(bool passed, string? error) => File.WriteAllText(
            Path.Combine(_output, "result.json"),
            JsonSerializer.Serialize(new { Passed = passed, Timestamp = DateTime.UtcNow, _player?.EngineVersion, _player?.EngineLicense, Checks = _checks, Error = error }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
