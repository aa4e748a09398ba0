using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using SytaTix.Controls;
using SytaTix.Playback;
using SytaTix.UI;
using static SytaTix.Tests.Media;

namespace SytaTix.Tests;

/// <summary>
/// Tests in this collection share one running player, so state such as the repeat choice, position
/// and open windows carries from one test to the next.
/// </summary>
[Collection("player")]
public class PlayerWindowTests(PlayerFixture app)
{
    /// <summary>
    /// The status colour expected whenever an error is reported.
    /// </summary>
    private static readonly Color ErrorColor = Color.FromArgb(244, 145, 145);
    private MainForm Player => app.Player;
    private MpvPlayer Engine => Field<MpvPlayer>(Player, "_player");
    private string Text(MainForm window, string label) => app.Ui(() => Field<Label>(window, label).Text);

    [Fact]
    public void StartShowsTheEmptyWindowWithTheEngineLoaded()
    {
        MainForm start = app.Windows[0];
        app.Until(() => Field<Label>(start, "_statusLabel").Text == "動画を開いてください");
        Assert.Equal("動画をここにドロップ", Text(start, "_emptyTitle"));
        Assert.Equal("ファイル未選択", Text(start, "_fileNameLabel"));
        Assert.StartsWith("mpv ", Field<MpvPlayer>(start, "_player").EngineVersion);
        app.Activate(start);
        // Gives the window time to paint before the screen is copied.
        Thread.Sleep(300);
        // The title is on screen, not hidden beneath the engine's window.
        using var shot = app.Ui(() =>
        {
            var title = Field<Label>(start, "_emptyTitle");
            var bitmap = new Bitmap(title.Width, title.Height);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.CopyFromScreen(title.PointToScreen(Point.Empty), Point.Empty, title.Size);
            return bitmap;
        });
        // One pixel brighter than 0.8 is enough to show the light title text is visible; the index
        // walks every pixel row by row.
        Assert.Contains(Enumerable.Range(0, shot.Width * shot.Height).Select(i => shot.GetPixel(i % shot.Width, i / shot.Width)), pixel => pixel.GetBrightness() > 0.8);
    }

    [Fact]
    public void DroppedVideoLoadsPlaysAndNamesItself()
    {
        app.Activate(Player);
        var files = new DataObject(DataFormats.FileDrop, new[] { ShortVideo });
        app.Ui(() => Call(Player, "OnDragDrop", new DragEventArgs(files, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
        app.Until(() => app.Shown(Player)?.IsLoaded == true && app.Engine(Player).FileName == "二本目.mp4" && !app.Engine(Player).IsPaused, "playback");
        Assert.Equal("二本目.mp4", Text(Player, "_fileNameLabel"));
        app.Until(() => Regex.IsMatch(Field<Label>(Player, "_timeLabel").Text, @"^00:\d\d / 00:20$"), "the time label");
    }

    [Fact]
    public void SpacePlaysAndPausesAndRestartsAtTheEnd()
    {
        // Repeat is shared state, so it is switched off here; otherwise reaching the end would
        // loop instead of pausing.
        app.Ui(() => RepeatSettings.Shared.SetEnabled(false));
        app.PausedAt(39);
        app.Press(Player, Keys.Space);
        var play = Field<PlayerButton>(Player, "_playButton");
        app.Until(() => play.Icon == PlayerButtonIcon.Pause, "playing");
        // Starting at 39 s, playback reaches the end within about a second and must stop there,
        // paused, with the button back to Play.
        app.Until(() => app.Engine(Player).IsPaused && app.Engine(Player).Position > 39.5 && play.Icon == PlayerButtonIcon.Play, "the end");
        app.Press(Player, Keys.Space);
        app.Until(() => !app.Engine(Player).IsPaused && app.Engine(Player).Position < 2, "restart from 0");
        app.Press(Player, Keys.Space);
        app.Until(() => app.Engine(Player).IsPaused, "pause");
        // The release of a Space the player took does not click the focused button.
        int windows = app.Windows.Count;
        // Sends a Space release straight to the "new window" button; an unchanged window count
        // shows the release did not click it.
        app.Ui(() => Call(Descendants(Player).OfType<PlayerButton>().Single(button => button.Text == "新しいウィンドウ"), "OnKeyUp", new KeyEventArgs(Keys.Space)));
        Assert.Equal(windows, app.Windows.Count);
    }

    [Fact]
    public void DigitsArrowsAndSeekBarClicksMoveThePosition()
    {
        app.PausedAt(0);
        app.Press(Player, Keys.D5);
        // Digit 5 seeks to 50 %: half of the 40 s video is 20 s.
        app.Until(() => PlayerFixture.Near(app.Engine(Player), 20, 0.05) && !app.Engine(Player).IsSeeking, "50 %");
        app.Press(Player, Keys.Right);
        // Right adds 5 s: 20 + 5 = 25.
        app.Until(() => PlayerFixture.Near(app.Engine(Player), 25, 0.05) && !app.Engine(Player).IsSeeking, "+5 s");
        var bar = Field<SeekBar>(Player, "_seekBar");
        app.Ui(() =>
        {
            // Maps 10 s onto a track taken as inset 12 px on each side, e.g. width 424 and
            // duration 40 give 12 + round(400 × 10 / 40) = 112.
            int x = 12 + (int)Math.Round((bar.Width - 24) * 10 / bar.Duration);
            Call(bar, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, bar.Height / 2, 0));
            Call(bar, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, bar.Height / 2, 0));
        });
        app.Until(() => PlayerFixture.Near(app.Engine(Player), 10, 0.1) && app.Engine(Player).IsPaused, "the clicked time");
        app.Until(() => Field<Label>(Player, "_timeLabel").Text == "00:10 / 00:40", "the time label");
    }

    [Fact]
    public void HeldArrowCoalescesAndStopsWhenReleased()
    {
        app.PausedAt(0);
        long before = Engine.SubmittedSeekCount;
        app.Ui(() =>
        {
            // All 20 key-downs are queued in one UI call with no release between them, so seeks
            // can coalesce.
            for (int i = 0; i < 20; i++) app.Key(Player, Keys.Right, up: false);
            app.Key(Player, Keys.Right, up: true);
        });
        app.Until(() => !app.Engine(Player).IsSeeking && Engine.PendingResponsiveSeekCount == 0, "release");
        Thread.Sleep(300);
        double released = app.Engine(Player).Position;
        long submitted = Engine.SubmittedSeekCount;
        // Nothing may be submitted or move after the release has settled.
        Thread.Sleep(600);
        Assert.Equal(submitted, Engine.SubmittedSeekCount);
        Assert.Equal(released, app.Engine(Player).Position);
        // At least one 5 s step must have landed.
        Assert.InRange(released, 5, 100);
        // Coalescing means fewer seeks than key-downs.
        Assert.True(submitted - before < 20, $"{submitted - before} seeks for 20 key-downs");
    }

    [Fact]
    public void PeriodAndCommaStepOneFrame()
    {
        app.PausedAt(4);
        app.Press(Player, Keys.OemPeriod);
        // One frame at 30 fps is about 0.033 s; the 0.006 tolerance is well under a frame, so a
        // skipped or missed frame fails.
        app.Until(() => PlayerFixture.Near(app.Engine(Player), 4 + 1 / 30.0, 0.006) && app.Engine(Player).IsPaused, "the next frame");
        app.Press(Player, Keys.Oemcomma);
        app.Until(() => PlayerFixture.Near(app.Engine(Player), 4, 0.006) && app.Engine(Player).IsPaused, "the previous frame");
    }

    [Fact]
    public void SpeedChoiceSetsTheEngineSpeed()
    {
        app.PausedAt(0);
        var speed = Field<ComboBox>(Player, "_speedCombo");
        app.Ui(() => speed.SelectedIndex = speed.Items.Cast<object>().ToList().FindIndex(item => item.ToString() == "1.5×"));
        app.Until(() => Math.Abs(app.Engine(Player).Speed - 1.5) < 0.001, "1.5x");
        // Index 2 is expected to be the 1× entry.
        app.Ui(() => speed.SelectedIndex = 2);
        app.Until(() => Math.Abs(app.Engine(Player).Speed - 1) < 0.001, "1x");
    }

    [Fact]
    public void WheelOverTheVideoChangesVolumeAndMTogglesMute()
    {
        app.PausedAt(0);
        int volume = (int)Math.Round(app.Engine(Player).Volume);
        var video = Field<Panel>(Player, "_videoPanel");
        app.Ui(() =>
        {
            Point center = video.PointToScreen(new Point(video.Width / 2, video.Height / 2));
            // One wheel notch (delta 120 in the high word), with the screen point packed as Y in
            // the high word and X in the low word.
            var wheel = Message.Create(Player.Handle, 0x20a, (IntPtr)(120 << 16), (IntPtr)((center.Y << 16) | center.X));
            // True means the window took the wheel message itself.
            Assert.True(Player.PreFilterMessage(ref wheel));
        });
        app.Until(() => Math.Abs(app.Engine(Player).Volume - (volume + 5)) < 0.01 && Field<Label>(Player, "_volumeLabel").Text == $"{volume + 5}%", "+5 %");
        var mute = Field<PlayerButton>(Player, "_muteButton");
        app.Press(Player, Keys.M);
        app.Until(() => app.Engine(Player).IsMuted && mute.Icon == PlayerButtonIcon.MutedSpeaker, "mute");
        app.Ui(mute.PerformClick);
        app.Until(() => !app.Engine(Player).IsMuted && mute.Icon == PlayerButtonIcon.Speaker, "unmute");
    }

    [Fact]
    public void RepeatIsSavedSharedByWindowsAndLoopsTheFile()
    {
        app.PausedAt(38);
        var button = Field<PlayerButton>(Player, "_repeatButton");
        // Brings repeat to OFF first, so the next click always turns it ON, whatever earlier tests
        // left.
        app.Ui(() => { if (RepeatSettings.Shared.Enabled) button.PerformClick(); });
        app.Ui(button.PerformClick);
        // The first window shows the change made in this one, so the setting is shared.
        Assert.Equal("リピート ON", app.Ui(() => Field<PlayerButton>(app.Windows[0], "_repeatButton").Text));
        // Reads the file again from disk, so this checks what was saved and not only the copy in
        // memory.
        Assert.True(new RepeatSettings(Path.Combine(app.DataHome, "SytaTix", "settings.json")).Enabled);
        Engine.SetPause(false);
        app.Until(() => !app.Engine(Player).IsPaused && app.Engine(Player).Position < 2, "the loop");
        app.Ui(button.PerformClick);
        Assert.Equal("リピート OFF", app.Ui(() => Field<PlayerButton>(app.Windows[0], "_repeatButton").Text));
        Assert.False(new RepeatSettings(Path.Combine(app.DataHome, "SytaTix", "settings.json")).Enabled);
    }

    [Fact]
    public void RepeatThatCannotBeSavedIsReported()
    {
        app.PausedAt(0);
        string folder = Path.Combine(app.DataHome, "SytaTix");
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        // A file where the settings folder must go makes the save fail.
        File.WriteAllText(folder, "a file where the settings folder belongs");
        try
        {
            bool enabled = RepeatSettings.Shared.Enabled;
            var (status, color) = app.Ui(() =>
            {
                Field<PlayerButton>(Player, "_repeatButton").PerformClick();
                var label = Field<Label>(Player, "_statusLabel");
                return (label.Text, label.ForeColor);
            });
            Assert.StartsWith("リピート設定を保存できません", status);
            Assert.Equal(ErrorColor.ToArgb(), color.ToArgb());
            // A failed save leaves the current choice unchanged.
            Assert.Equal(enabled, RepeatSettings.Shared.Enabled);
        }
        finally
        {
            // Removed so later tests can save settings again.
            File.Delete(folder);
        }
    }

    [Fact]
    public void HoveringTheSeekBarPreviewsThatFrame()
    {
        app.PausedAt(0);
        var bar = Field<SeekBar>(Player, "_seekBar");
        var popup = Field<ThumbnailPopup>(Player, "_thumbnailPopup");
        object surface = Field<object>(popup, "_surface");
        app.Ui(() =>
        {
            var middle = new Point(bar.Width / 2, bar.Height / 2);
            // Resets any hover left over, so the move below starts a fresh preview.
            Call(bar, "OnMouseLeave", EventArgs.Empty);
            // The real cursor is placed where the synthetic move says it is.
            Cursor.Position = bar.PointToScreen(middle);
            Call(bar, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, middle.X, middle.Y, 0));
        });
        app.Until(() => popup.IsVisible && Field<Bitmap?>(surface, "_frame") is not null, "the preview frame", 40);
        Assert.Equal(MainForm.FormatTime(bar.PreviewPosition ?? -1), app.Ui(() => Field<string>(surface, "_time")));
        app.Ui(() => Call(bar, "OnMouseLeave", EventArgs.Empty));
        app.Until(() => !popup.IsVisible, "the preview to hide");
    }

    [Fact]
    public void FTogglesFullScreenAndEscapeLeavesIt()
    {
        app.PausedAt(0);
        var header = Field<Panel>(Player, "_header");
        app.Press(Player, Keys.F);
        app.Until(() => Player.FormBorderStyle == FormBorderStyle.None && !header.Visible
            && Player.Bounds == Screen.FromHandle(Player.Handle).Bounds, "full screen");
        app.Press(Player, Keys.Escape);
        app.Until(() => Player.FormBorderStyle == FormBorderStyle.Sizable && header.Visible, "the window");
    }

    [Fact]
    public void F1ShowsHelpAndItsButtonOpensTheLicensesFolder()
    {
        string opener = NewFolder("opener"), opened = Path.Combine(opener, "opened.txt");
        File.WriteAllText(Path.Combine(opener, "xdg-open"), $"#!/bin/sh\necho \"$1\" > \"{opened}\"\n");
        Process.Start("chmod", $"+x \"{Path.Combine(opener, "xdg-open")}\"")!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", opener + ":" + path);
        try
        {
            app.Activate(Player);
            // Posted rather than waited on, so this thread can look for the help window while the
            // key is handled.
            app.Later(() => app.Key(Player, Keys.F1, up: false));
            Form? help = null;
            app.Until(() => (help = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text.Contains("操作方法"))) is not null, "the help");
            string text = app.Ui(() => Descendants(help!).OfType<TextBox>().Single().Text);
            Assert.Contains("Space", text);
            Assert.Contains(Engine.EngineVersion, text);
            Assert.Contains(Engine.EngineLicense, text);
            app.Ui(() => Descendants(help!).OfType<PlayerButton>().Single(button => button.Text == "ライセンスを開く").PerformClick());
            app.Until(() => File.Exists(opened), "the opener", 10);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licenses"), File.ReadAllText(opened).Trim());
            app.Ui(() => help!.Close());
            // Releases F1 so no held key carries into later tests.
            app.Ui(() => app.Key(Player, Keys.F1, up: true));
        }
        finally
        {
            // PATH is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void NewWindowButtonOpensAnEmptyWindowBesideIt()
    {
        app.Activate(Player);
        int count = app.Windows.Count;
        app.Ui(() => Descendants(Player).OfType<PlayerButton>().Single(button => button.Text == "新しいウィンドウ").PerformClick());
        app.Until(() => app.Windows.Count == count + 1 && app.Windows[count].Visible, "the new window");
        MainForm added = app.Windows[count];
        Assert.Equal("ファイル未選択", Text(added, "_fileNameLabel"));
        // A new window opens 32 px right of and below its source window.
        Assert.Equal(app.Ui(() => Player.Location + new Size(32, 32)), app.Ui(() => added.Location));
        app.Ui(added.Close);
        Assert.True(added.IsDisposed);
    }

    [Fact]
    public void MissingAndBrokenFilesAreShownAndAGoodFileRecovers()
    {
        app.Activate(Player);
        // A file that cannot be played is reported only after loading is tried, hence the wait.
        app.Ui(() => Call(Player, "LoadVideo", NotAVideo));
        app.Until(() => Field<Label>(Player, "_emptyTitle").Text == "動画を再生できませんでした" && Field<Panel>(Player, "_emptyState").Visible
            && Field<Label>(Player, "_statusLabel").ForeColor.ToArgb() == ErrorColor.ToArgb(), "the playback error");
        Assert.Contains("動画を読み込めませんでした", Text(Player, "_emptyDescription"));

        string missing = Path.Combine(Folder, "ない.mp4");
        app.Ui(() => Call(Player, "LoadVideo", missing));
        // A missing file is reported while LoadVideo runs, so no wait is needed.
        Assert.Equal("ファイルが見つかりません", Text(Player, "_emptyTitle"));
        Assert.Equal(missing, Text(Player, "_emptyDescription"));

        // Loading a good file must clear the error state left by the two failures.
        app.Ui(() => Call(Player, "LoadVideo", Video));
        app.Until(() => app.Shown(Player)?.IsLoaded == true && !Field<Panel>(Player, "_emptyState").Visible
            && Field<Label>(Player, "_statusLabel").ForeColor.ToArgb() != ErrorColor.ToArgb(), "recovery");
    }

    /// <summary>
    /// Depth-first over all nested controls; the root itself is left out.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
