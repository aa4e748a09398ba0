/*
 * Builds real MainForm instances with an injected preview loader and eligibility callback, then
 * drives their private hover-preview and volume members by reflection. Run creates the output
 * directory and pumps a message loop for the hidden Runner form. Once Runner is shown it posts
 * VerifyAsync, which runs the preview checks and then the volume checks, adding each named result
 * to one shared list. Whatever happens, the list, an overall pass flag and any exception text are
 * written to interaction-result.json, and the runner closes itself, which ends the loop and lets
 * Run return.
 */
using System.Reflection;
using System.Text.Json;
using SytaTix.Controls;
using SytaTix.UI;

namespace SytaTix.Verification;

internal static class InteractionVerification
{
    /// <summary>
    /// Blocks until Runner closes. The directory is created first because the result file is
    /// written into it at the end.
    /// </summary>
    internal static void Run(string directory)
    {
        Directory.CreateDirectory(directory);
        using var runner = new Runner(directory);
        System.Windows.Forms.Application.Run(runner);
    }

    /// <summary>
    /// An invisible 1x1 form whose role is to own the message loop, so the tested forms, their
    /// popups and the awaited continuations all run on a WinForms UI thread.
    /// </summary>
    private sealed class Runner : System.Windows.Forms.Form
    {
        private readonly string _directory;
        /// <summary>
        /// Holds every check in the order it ran. It is serialized as is, and any false entry fails
        /// the run.
        /// </summary>
        private readonly System.Collections.Generic.List<CheckResult> _checks = new();

        internal Runner(string directory)
        {
            _directory = directory;
            // Keeps the host out of the taskbar, far off the visible area and fully transparent,
            // so the run needs no user interaction.
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Location = new System.Drawing.Point(-32000, -32000);
            Size = new System.Drawing.Size(1, 1);
            Opacity = 0;
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Posted with BeginInvoke so OnShown returns and the loop is pumping before the first
            // await. Nothing observes the lambda's task, so VerifyAsync catches its own
            // exceptions.
            BeginInvoke(new Action(async () => await VerifyAsync()));
        }

        private async System.Threading.Tasks.Task VerifyAsync()
        {
            string? error = null;
            try
            {
                // Preview checks run before volume checks. An exception in the first skips the
                // second.
                await VerifyPreviewAsync();
                VerifyVolume();
            }
            catch (Exception exception)
            {
                // A non-null error both records a failed harness_completed check and forces Passed
                // to false.
                error = exception.ToString();
                Check("harness_completed", false, error);
            }
            finally
            {
                // Written in finally so a failed run still leaves a report.
                var outputPath = Path.Combine(_directory, "interaction-result.json");
                File.WriteAllText(outputPath, JsonSerializer.Serialize(new
                {
                    Passed = error is null && _checks.All(check => check.Passed),
                    CoverageBoundary = "Real WinForms popup visibility, delayed decode success/failure, production dismissal handlers, and volume UI. Cursor/foreground eligibility is injected; no user input or external app is controlled.",
                    Checks = _checks,
                    Error = error
                }, new JsonSerializerOptions { WriteIndented = true }));
                // Closing the host is what lets Application.Run in Run return.
                Close();
            }
        }

        /// <summary>
        /// For each dismissal path, checks that a hover request shows the loading popup, that
        /// dismissal hides it at once and cancels the decoder token, and that a late success or
        /// failure keeps it hidden. It then checks loss of eligibility, and that a stale decoder
        /// failure cannot disturb a newer request.
        /// </summary>
        private async System.Threading.Tasks.Task VerifyPreviewAsync()
        {
            // The loader closure reads completion when it is called, so reassigning completion
            // before a request hands that request a fresh pending task. decoderToken keeps the
            // token the form passed in, so cancellation can be inspected afterwards.
            System.Threading.Tasks.TaskCompletionSource<System.Drawing.Bitmap> completion = null!;
            var decoderToken = default(System.Threading.CancellationToken);
            // Read by the eligibility callback on every call. Setting it to false simulates lost
            // eligibility without touching the real cursor or foreground window.
            var eligible = true;
            using var form = CreateForm(
                (_, token) =>
                {
                    decoderToken = token;
                    return completion.Task;
                },
                () => eligible);

            // Fields are looked up by exact private name. Renaming them in MainForm makes these
            // lookups throw.
            var popup = Field<ThumbnailPopup>(form, "_thumbnailPopup");
            var seekBar = Field<SeekBar>(form, "_seekBar");

            // Each entry drives one production dismissal path: a protected override invoked
            // directly, a raw key message through the form's message filter, or a window message
            // through WndProc.
            var dismissals = new (string Name, Action Dismiss)[]
            {
                ("deactivate", () => InvokeMember(form, "OnDeactivate", EventArgs.Empty)),
                ("unassigned_key", () => KeyMessage(form, 0x0100, Keys.A)),
                ("alt_system_key", () => KeyMessage(form, 0x0104, Keys.Menu)),
                ("key_up", () => KeyMessage(form, 0x0101, Keys.A)),
                ("mouse_leave", () => InvokeMember(seekBar, "OnMouseLeave", EventArgs.Empty)),
                ("activateapp_false", () =>
                {
                    // wParam is zero, the case the activateapp_false label names.
                    var message = Message.Create(form.Handle, 0x001C, IntPtr.Zero, IntPtr.Zero);
                    InvokeMember(form, "WndProc", message);
                })
            };

            foreach (var dismissal in dismissals)
            {
                // Every dismissal runs twice, with the pending decode later succeeding and then
                // failing, which gives labels such as preview_deactivate_success and
                // preview_deactivate_failure.
                foreach (var fail in new[] { false, true })
                {
                    var label = $"preview_{dismissal.Name}_{(fail ? "failure" : "success")}";
                    // A new pending source is needed each time, because Finish completes it and a
                    // TaskCompletionSource can be completed only once.
                    completion = NewCompletion();
                    
                    SetField(form, "_hoverPosition", 12d);
                    // Started but not awaited. Its task waits on the pending completion, so the
                    // loading state can be checked right away.
                    var request = (System.Threading.Tasks.Task)InvokeMember(form, "RequestHoverThumbnailAsync")!;
                    Check($"{label}_loading_visible", popup.IsVisible);

                    dismissal.Dismiss();
                    Check($"{label}_dismissed_immediately", !popup.IsVisible);
                    // decoderToken holds the token from the most recent loader call, so this
                    // confirms that the dismissal cancelled the in-flight decode.
                    Check($"{label}_decode_cancelled", decoderToken.IsCancellationRequested);
                    Finish(completion, fail);
                    // In the failure case the request must absorb the decoder exception itself, or
                    // the await rethrows and fails the whole run. The three-second limit turns a
                    // hung request into a TimeoutException, which fails the run the same way.
                    await request.WaitAsync(TimeSpan.FromSeconds(3));
                    Check($"{label}_late_result_stays_hidden", !popup.IsVisible);
                }
            }

            // Nothing dismisses the popup here. Eligibility is switched off before the decode
            // finishes, so the completion handling itself must refuse to show the result.
            foreach (var fail in new[] { false, true })
            {
                var label = $"preview_environment_lost_{(fail ? "failure" : "success")}";
                // Reset because the previous iteration left eligibility false.
                eligible = true;
                completion = NewCompletion();

                SetField(form, "_hoverPosition", 14d);
                var request = (System.Threading.Tasks.Task)InvokeMember(form, "RequestHoverThumbnailAsync")!;
                Check($"{label}_loading_visible", popup.IsVisible);

                eligible = false;
                Finish(completion, fail);
                await request.WaitAsync(TimeSpan.FromSeconds(3));
                Check($"{label}_completion_rejected", !popup.IsVisible);
            }

            eligible = true;
            completion = NewCompletion();
            // staleCompletion keeps the first request's source reachable after completion is
            // reassigned for the second request at position 20.
            var staleCompletion = completion;
            SetField(form, "_hoverPosition", 10d);
            var stale = (System.Threading.Tasks.Task)InvokeMember(form, "RequestHoverThumbnailAsync")!;
            InvokeMember(form, "HideThumbnail");
            completion = NewCompletion();
            SetField(form, "_hoverPosition", 20d);
            var newRequest = (System.Threading.Tasks.Task)InvokeMember(form, "RequestHoverThumbnailAsync")!;
            // The first decoder fails only after the newer request has started. The popup must
            // keep showing the newer request's loading state.
            staleCompletion.SetException(new InvalidOperationException(
                "Expected stale decoder failure"));
            await stale.WaitAsync(TimeSpan.FromSeconds(3));
            Check("preview_stale_failure_preserves_new_loading", popup.IsVisible);

            // A known bitmap lets the check below confirm by reference that the popup's surface
            // received this exact object.
            var frame = new System.Drawing.Bitmap(8, 8);
            completion.SetResult(frame);
            await newRequest.WaitAsync(TimeSpan.FromSeconds(3));
            Check("preview_current_success_visible", popup.IsVisible);
            var surface = Field<object>(popup, "_surface");
            Check("preview_current_frame_transferred",
                ReferenceEquals(Field<System.Drawing.Bitmap?>(surface, "_frame"), frame));
            InvokeMember(form, "HideThumbnail");
            form.Close();
        }

        /// <summary>
        /// The expected wheel rules follow from the checks below: each 120-unit delta moves the
        /// volume by 5, smaller deltas accumulate until they reach 120, and the value is clamped to
        /// 0..200.
        /// </summary>
        private void VerifyVolume()
        {
            // The loader always yields a null bitmap and eligibility is always true, because only
            // the volume controls are exercised.
            using var form = CreateForm((_, _) => System.Threading.Tasks.Task.FromResult<System.Drawing.Bitmap?>(null), () => true);
            var slider = Field<System.Windows.Forms.TrackBar>(form, "_volumeSlider");
            var label = Field<System.Windows.Forms.Label>(form, "_volumeLabel");
            var muteButton = Field<PlayerButton>(form, "_muteButton");
            Check("volume_default_100", slider.Value == 100 && label.Text == "100%");
            Check("volume_range_0_200", slider.Minimum == 0 && slider.Maximum == 200);
            Check("volume_speaker_is_vector", muteButton.Icon == PlayerButtonIcon.Speaker && muteButton.Text.Length == 0);
            // Three detents from the default 100 must all count and reach 115.
            for (var i = 0; i < 3; i++) InvokeMember(form, "AdjustVolumeFromWheel", 120);
            Check("volume_rapid_wheel_accumulates", slider.Value == 115 && label.Text == "115%");
            InvokeMember(form, "AdjustVolumeFromWheel", -120);
            Check("volume_wheel_down_five", slider.Value == 110 && label.Text == "110%");
            // 40 + 40 = 80 is below one detent, so the volume stays at 110. The third 40 brings
            // the total to 120 and adds 5.
            InvokeMember(form, "AdjustVolumeFromWheel", 40);
            InvokeMember(form, "AdjustVolumeFromWheel", 40);
            Check("volume_partial_detents_wait", slider.Value == 110);
            InvokeMember(form, "AdjustVolumeFromWheel", 40);
            Check("volume_partial_detents_accumulate", slider.Value == 115);
            // 12000 is 100 detents, or 500 points, so the value must clamp at 200. The opposite
            // delta must clamp at 0 and switch to the muted icon.
            InvokeMember(form, "AdjustVolumeFromWheel", 12000);
            Check("volume_upper_limit_200", slider.Value == 200 && label.Text == "200%");
            InvokeMember(form, "AdjustVolumeFromWheel", -12000);
            Check("volume_lower_limit_0_and_muted_icon", slider.Value == 0 && label.Text == "0%" && muteButton.Icon == PlayerButtonIcon.MutedSpeaker);
            // From 0, one detent gives 5, which is above zero, so the normal speaker icon must
            // come back.
            InvokeMember(form, "AdjustVolumeFromWheel", 120);
            Check("volume_above_zero_restores_speaker", slider.Value == 5 && muteButton.Icon == PlayerButtonIcon.Speaker);
            // This snapshot differs from CreateForm's only in the seventh and eighth arguments.
            // UpdateMuteIcon(true) must then show the muted icon and an accessible name containing
            // the expected text.
            SetField(form, "_snapshot", new SytaTix.Playback.PlaybackSnapshot(true, true, false, 10, 40, 1, 5, true, "test.mp4", null));
            InvokeMember(form, "UpdateMuteIcon", true);
            Check("volume_muted_icon_and_accessibility", muteButton.Icon == PlayerButtonIcon.MutedSpeaker && (muteButton.AccessibleName ?? "").Contains("解除"));
            form.Close();
        }

        /// <summary>
        /// Shows the form off-screen and transparent so its handle and child controls exist. It
        /// then seeds a playback snapshot, a seek bar duration of 40 and enabled controls before
        /// any check runs.
        /// </summary>
        private static MainForm CreateForm(
            Func<double, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Drawing.Bitmap?>> previewLoader,
            Func<bool> previewEnvironmentAvailable)
        {
            var form = new MainForm(previewLoader, previewEnvironmentAvailable)
            {
                IsLayoutVerification = true,
                ShowInTaskbar = false,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                Location = new System.Drawing.Point(-32000, -32000),
                Opacity = 0
            };
            form.Show();
            SetField(form, "_snapshot", new SytaTix.Playback.PlaybackSnapshot(true, true, false, 10, 40, 1, 100, false, "test.mp4", null));
            Field<SeekBar>(form, "_seekBar").Duration = 40;
            InvokeMember(form, "SetControlsEnabled", true);
            // The popup's inner ToolStripDropDown is made transparent and shadowless, so showing
            // it during the run puts nothing visible on screen.
            var popupForm = Field<System.Windows.Forms.ToolStripDropDown>(Field<ThumbnailPopup>(form, "_thumbnailPopup"), "_popup");
            popupForm.Opacity = 0;
            popupForm.DropShadowEnabled = false;
            return form;
        }


        /// <summary>
        /// Builds a raw message with the key code in wParam and passes it to the form's public
        /// PreFilterMessage.
        /// </summary>
        private static void KeyMessage(MainForm form, int messageId, Keys key)
        {
            var message = Message.Create(form.Handle, messageId, (IntPtr)key, IntPtr.Zero);
            form.PreFilterMessage(ref message);
        }

        /// <summary>
        /// RunContinuationsAsynchronously queues the form's awaiting code instead of running it
        /// inline inside SetResult or SetException, so those calls return to the harness first.
        /// </summary>
        private static System.Threading.Tasks.TaskCompletionSource<System.Drawing.Bitmap> NewCompletion() =>
            new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Produces the two outcomes each preview scenario is run with: an 8x8 bitmap or a delayed
        /// exception.
        /// </summary>
        private static void Finish(System.Threading.Tasks.TaskCompletionSource<System.Drawing.Bitmap> completion, bool fail)
        {
            if (fail) completion.SetException(new InvalidOperationException("Expected delayed decoder failure"));
            else completion.SetResult(new System.Drawing.Bitmap(8, 8));
        }

        private void Check(string name, bool passed, string? details = null) =>
            _checks.Add(new CheckResult(name, passed, details));
    }

    private sealed record CheckResult(string Name, bool Passed, string? Details);
    /// <summary>
    /// Looks up non-public instance fields by exact name on the runtime type. A missing name ends
    /// in a NullReferenceException.
    /// </summary>
    private static T Field<T>(object instance, string name) =>
        (T)instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(instance)!;
    private static void SetField(object instance, string name, object value) =>
        instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(instance, value);
    /// <summary>
    /// An overloaded name makes GetMethod throw AmbiguousMatchException. Exceptions thrown by the
    /// invoked method arrive wrapped in TargetInvocationException.
    /// </summary>
    private static object? InvokeMember(object instance, string name, params object?[] arguments) =>
        instance.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(instance, arguments);
}
