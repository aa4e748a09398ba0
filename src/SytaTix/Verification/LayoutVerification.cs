/*
 * Renders the main window at three sizes and standalone player buttons at four sizes with four
 * icons, saving each render as a PNG and writing the measurements to layout-result.json. For each
 * window it requires every visible control to fit inside all of its ancestors' client areas, no
 * button's accessible name to contain a given substring, and a text-free play button of at least
 * 30 DPI-scaled pixels each way. For each button it compares an icon render with an iconless one
 * and requires the drawn area to keep at least one pixel from every edge. Every check feeds one
 * success flag.
 */
using System.Text.Json;
using SytaTix.UI;

namespace SytaTix.Verification;

internal static class LayoutVerification
{
    internal static void Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var records = new List<object>();
        var buttonIconRecords = new List<object>();
        var success = true;

        foreach (var variant in new[] { "minimum", "default", "large" })
        {
            // A fresh form per variant, so no size or layout state carries over between variants.
            using var form = new MainForm(null) { IsLayoutVerification = true, ShowInTaskbar = false, StartPosition = System.Windows.Forms.FormStartPosition.Manual, Location = new System.Drawing.Point(-32000, -32000) };
            form.Show();
            // DoEvents lets the form process pending messages before resizing, and again after
            // PerformLayout, so measurements see the settled layout.
            System.Windows.Forms.Application.DoEvents();
            // minimum sets the outer size to MinimumSize, while the other two variants set the
            // client size.
            if (variant == "minimum") form.Size = form.MinimumSize;
            else if (variant == "default") form.ClientSize = new System.Drawing.Size(1100, 690);
            else form.ClientSize = new System.Drawing.Size(1600, 1000);
            form.PerformLayout();
            System.Windows.Forms.Application.DoEvents();
            var controls = Descendants(form).Where(c => c.Visible).ToArray();
            var buttons = controls.OfType<Controls.PlayerButton>().ToArray();
            // topLevelControls actually holds the visible controls that escape some ancestor's
            // client area. The window passes only when this array is empty, and the TopLevel
            // record lists these offenders.
            var topLevelControls = controls.Where(c => !IsContainedByAncestors(c)).ToArray();
            var allTopLevelContained = topLevelControls.Length == 0;
            // Reported below as NoTextInButtons, though it tests accessible names, not Text.
            var noFrameStepButtons = buttons.All(b =>
                !(b.AccessibleName ?? "").Contains("フレーム"));
            // Single throws unless exactly one visible button shows the play icon, which aborts
            // the run before any result file is written.
            var playButton = buttons.Single(b => b.Icon == Controls.PlayerButtonIcon.Play);
            // At 144 DPI, scale is 1.5, so the play button must be at least 45 pixels wide and
            // tall.
            var scale = form.DeviceDpi / 96f;
            var floatingControlUsesBasePlayerSize = playButton.Width >= 30 * scale &&
                playButton.Height >= 30 * scale;
            var passed = allTopLevelContained && noFrameStepButtons && floatingControlUsesBasePlayerSize &&
                string.IsNullOrEmpty(playButton.Text);
            using var bitmap = new System.Drawing.Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, form.Size));
            bitmap.Save(Path.Combine(directory, $"layout-{variant}.png"));
            records.Add(new
            {
                Variant = variant,
                Dpi = form.DeviceDpi,
                Passed = passed,
                allTopLevelContained,
                NoTextInButtons = noFrameStepButtons,
                floatingControlUsesBasePlayerSize,
                Form = new { Width = form.Width, Height = form.Height },
                Client = new { Width = form.ClientSize.Width, Height = form.ClientSize.Height },
                TopLevel = topLevelControls.Select(BoundsRecord).ToArray(),
                Buttons = buttons.Select(BoundsRecord).ToArray()
            });
            success &= passed;
            form.Close();
        }

        var buttonSizes = new[]
        {
            new System.Drawing.Size(32, 28),
            new System.Drawing.Size(48, 44),
            new System.Drawing.Size(72, 66),
            new System.Drawing.Size(96, 88)
        };
        var buttonIcons = new[]
        {
            Controls.PlayerButtonIcon.Play,
            Controls.PlayerButtonIcon.Pause,
            Controls.PlayerButtonIcon.Speaker,
            Controls.PlayerButtonIcon.MutedSpeaker
        };
        foreach (var size in buttonSizes)
        {
            foreach (var icon in buttonIcons)
            {
                using var button = new Controls.PlayerButton { Size = size, IsAccent = true, Text = string.Empty, AccessibleName = icon.ToString() };
                button.CreateControl();
                // The background is drawn before the icon is assigned, so any pixel that differs
                // afterwards belongs to the icon.
                using var background = new System.Drawing.Bitmap(size.Width, size.Height);
                button.DrawToBitmap(background, new System.Drawing.Rectangle(System.Drawing.Point.Empty, size));
                button.Icon = icon;
                using var bitmap = new System.Drawing.Bitmap(size.Width, size.Height);
                button.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, size));
                bitmap.Save(Path.Combine(directory, $"icon-{icon.ToString().ToLowerInvariant()}-{size.Width}x{size.Height}.png"), System.Drawing.Imaging.ImageFormat.Png);
                var visibleBounds = FindIconBounds(bitmap, background);
                // For a 32x28 button, bounds (1,1,30,26) give Right 31 < 32 and Bottom 27 < 28 and
                // pass. An icon pixel in column 31 makes Right 32 and fails. An empty diff also
                // fails.
                var directMarginIsContained = !visibleBounds.IsEmpty && visibleBounds.Left >= 1 && visibleBounds.Top >= 1 &&
                    visibleBounds.Right < size.Width && visibleBounds.Bottom < size.Height;
                buttonIconRecords.Add(new
                {
                    Icon = icon.ToString(),
                    ControlSize = new { Width = size.Width, Height = size.Height },
                    Dpi = button.DeviceDpi,
                    DirectMarginIsContained = directMarginIsContained,
                    VisibleBounds = new { visibleBounds.X, visibleBounds.Y, visibleBounds.Width, visibleBounds.Height }
                });
                success &= directMarginIsContained;
            }
        }

        // Written only after every render. An exception earlier leaves no result file.
        File.WriteAllText(Path.Combine(directory, "layout-result.json"), JsonSerializer.Serialize(new
        {
            Passed = success,
            DpiBoundary = "Native Windows DPI, minimum/default/large windows, plus standalone vector icon clipping at physical control sizes; no simulated DPI claim.",
            Records = records,
            ButtonIconRecords = buttonIconRecords
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Left and Top are relative to the parent, so the parent's client size is recorded alongside
    /// them. AccessibleName is preferred over Text, which the icon buttons leave empty.
    /// </summary>
    private static object BoundsRecord(System.Windows.Forms.Control control) => new
    {
        Type = control.GetType().Name,
        Text = control.AccessibleName ?? control.Text,
        control.Left,
        control.Top,
        control.Width,
        control.Height,
        ParentType = control.Parent?.GetType().Name,
        ParentClientWidth = control.Parent?.ClientSize.Width,
        ParentClientHeight = control.Parent?.ClientSize.Height
    };

    /// <summary>
    /// Compares pixels by ARGB and returns the smallest rectangle covering every difference, with
    /// exclusive right and bottom edges. If only (3,4) differs, the result is (3,4,1,1). With no
    /// differences, right stays -1 and Empty is returned. background must be at least as large as
    /// image.
    /// </summary>
    private static System.Drawing.Rectangle FindIconBounds(System.Drawing.Bitmap image, System.Drawing.Bitmap background)
    {
        var left = image.Width; var top = image.Height; var right = -1; var bottom = -1;
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                    if (image.GetPixel(x, y).ToArgb() != background.GetPixel(x, y).ToArgb())
                    {
                        left = Math.Min(left, x); top = Math.Min(top, y);
                        right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                    }
            }
        return right >= left ? System.Drawing.Rectangle.FromLTRB(left, top, right + 1, bottom + 1) : System.Drawing.Rectangle.Empty;
    }

    /// <summary>
    /// Tests the bounds against each parent's client rectangle, then shifts them by that parent's
    /// Left and Top into the next ancestor's coordinates. For example, a child at (5,5) in a panel
    /// at (100,20) is tested at (5,5), then at (105,25) in the form.
    /// </summary>
    private static bool IsContainedByAncestors(System.Windows.Forms.Control control)
    {
        var bounds = control.Bounds;
        for (var parent = control.Parent; parent is not null; parent = parent.Parent)
        {
            if (!parent.ClientRectangle.Contains(bounds)) return false;
            bounds.Offset(parent.Left, parent.Top);
        }

        return true;
    }

    /// <summary>
    /// Pre-order and depth-first: each child comes before its own descendants. Visibility is not
    /// filtered here.
    /// </summary>
    private static IEnumerable<System.Windows.Forms.Control> Descendants(System.Windows.Forms.Control root)
    {
        foreach (System.Windows.Forms.Control child in root.Controls)
        {
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
}
