/*
 * A custom-painted horizontal seek slider that shows a playback position within a duration as a
 * rounded track with a thumb. The host sets Duration and Position. The user scrubs with the left
 * mouse button, and during a drag a separate drag position is painted instead of Position while
 * ScrubPreviewChanged reports the time under the pointer. Releasing the button commits the drop
 * point through SeekRequested. Losing capture, disabling the control or a zero duration cancels
 * the scrub through CancelScrub. Pixel sizes scale with DeviceDpi relative to 96.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SytaTix.Controls;

public sealed class SeekBar : Control
{
    private double _duration;
    private double _position;
    /// <summary>
    /// Time reported through ScrubPreviewChanged for hover or drag; null when no preview is active.
    /// </summary>
    private double? _previewPosition;
    /// <summary>
    /// Time under the pointer while the left button is held; painted in preference to _position, so
    /// host updates during a drag do not move the thumb.
    /// </summary>
    private double? _dragPosition;
    private bool _isSeeking;
    private bool _mouseOver;

    public SeekBar()
    {
        // ResizeRedraw repaints when the track bounds change with the size, and Selectable lets
        // the control take focus for the focus cue.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable
            | ControlStyles.UserPaint,
            true);

        BackColor = Color.FromArgb(25, 28, 34);
        ForeColor = Color.FromArgb(78, 205, 190);
        Cursor = Cursors.Hand;
        Size = new Size(320, 32);
        MinimumSize = new Size(40, 24);
        TabStop = true;
        AccessibleName = "再生位置";
        AccessibleRole = AccessibleRole.Slider;
        AccessibleDescription = "クリックまたはドラッグで移動。左右キーで5秒、Ctrlと左右キーで30秒移動します。";
    }

    [DefaultValue(0d)]
    public double Duration
    {
        get => _duration;
        set
        {
            // Non-finite, zero and negative durations all become 0, which leaves the control inert
            // until a positive value arrives.
            var normalized = double.IsFinite(value) && value > 0
                ? value
                : 0;
            if (_duration == normalized)
            {
                return;
            }

            _duration = normalized;
            // The stored position is re-clamped to the new length; for example, position 90
            // becomes 60 when the duration shrinks to 60.
            _position = ClampPosition(_position);
            if (_duration == 0)
            {
                CancelScrub();
            }
            else
            {
                if (_dragPosition is { } dragPosition)
                {
                    _dragPosition = ClampPosition(dragPosition);
                }

                if (_previewPosition is { } previewPosition)
                {
                    // Goes through UpdatePreview so listeners are notified only if clamping
                    // actually changed the preview.
                    UpdatePreview(ClampPosition(previewPosition));
                }
            }

            Invalidate();
        }
    }

    [DefaultValue(0d)]
    public double Position
    {
        get => _position;
        set
        {
            // Values are clamped into 0..Duration, and every value becomes 0 while Duration is 0.
            var normalized = ClampPosition(value);
            if (_position == normalized)
            {
                return;
            }

            _position = normalized;
            // During a drag the thumb follows _dragPosition, so host-driven changes are stored
            // without a repaint.
            if (!_isSeeking)
            {
                Invalidate();
            }
        }
    }

    [Browsable(false)]
    public double? PreviewPosition => _previewPosition;

    [Browsable(false)]
    public bool IsSeeking => _isSeeking;

    public event Action<double>? SeekRequested;
    public event Action<double?>? ScrubPreviewChanged;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // Each side gets a DPI-scaled 12 px inset; a control too narrow for this yields right <=
        // left, and nothing is drawn.
        GetTrackBounds(out var left, out var right, out var centerY);
        if (right <= left)
        {
            return;
        }

        var enabled = Enabled && _duration > 0;
        var trackHeight = ScalePixels(_mouseOver || _isSeeking ? 5 : 4);
        var trackColor = Color.FromArgb(59, 64, 74);
        var fillColor = enabled ? ForeColor : Color.FromArgb(90, 98, 109);

        using (var track = new Pen(trackColor, trackHeight) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            graphics.DrawLine(track, left, centerY, right, centerY);
        }

        var displayPosition = _dragPosition ?? _position;
        // For example, a width of 320 at 96 DPI gives a track from 12 to 308, and 30 s of 120 s
        // puts the thumb at 12 + 296 * 0.25 = 86.
        var x = left + (right - left) * (float)(_duration > 0 ? displayPosition / _duration : 0);
        x = Math.Clamp(x, left, right);

        // No fill line is drawn when the thumb sits at the very start.
        if (enabled && x > left)
        {
            using var fill = new Pen(fillColor, trackHeight) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            graphics.DrawLine(fill, left, centerY, x, centerY);
        }

        if (enabled)
        {
            var radius = ScalePixels(_mouseOver || _isSeeking || Focused ? 6 : 4);
            // A translucent halo with alpha 45 marks an active drag or keyboard focus.
            if (_isSeeking || Focused)
            {
                var halo = radius + ScalePixels(4);
                using var haloBrush = new SolidBrush(Color.FromArgb(45, fillColor));
                graphics.FillEllipse(haloBrush, x - halo, centerY - halo, halo * 2, halo * 2);
            }

            using var brush = new SolidBrush(fillColor);
            graphics.FillEllipse(brush, x - radius, centerY - radius, radius * 2, radius * 2);
        }

        if (Focused && ShowFocusCues)
        {
            var focusBounds = ClientRectangle;
            focusBounds.Inflate(-2, -2);
            if (focusBounds.Width > 0 && focusBounds.Height > 0)
            {
                ControlPaint.DrawFocusRectangle(
                    graphics,
                    focusBounds,
                    Color.FromArgb(116, 133, 149),
                    BackColor);
            }
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _mouseOver = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _mouseOver = false;
        // An active drag keeps its preview after the pointer leaves; otherwise the hover preview
        // ends.
        if (!_isSeeking)
        {
            UpdatePreview(null);
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!Enabled || _duration <= 0)
        {
            return;
        }

        // Plain hovering still produces a preview time, but only a drag moves the thumb and
        // repaints.
        var position = PositionForX(e.X);
        if (_isSeeking)
        {
            _dragPosition = position;
        }
        UpdatePreview(position);

        if (_isSeeking)
        {
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled || _duration <= 0)
        {
            return;
        }

        Focus();
        _isSeeking = true;
        _dragPosition = PositionForX(e.X);
        // Capturing the mouse lets moves and the release outside the control still arrive here.
        Capture = true;
        UpdatePreview(_dragPosition);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !_isSeeking)
        {
            return;
        }

        // The release point is committed rather than the last drag value, and PositionForX clamps
        // it so that releasing past either end seeks to 0 or Duration.
        var position = PositionForX(e.X);
        _isSeeking = false;
        _dragPosition = null;
        _position = position;
        Capture = false;
        UpdatePreview(null);
        Invalidate();
        // State is reset before SeekRequested, so a handler that sets Position finds the control
        // no longer seeking and gets a repaint.
        SeekRequested?.Invoke(position);
        AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Capture lost while still seeking aborts the drag without a seek; OnMouseUp clears
        // _isSeeking before releasing capture, so its own release skips this.
        if (_isSeeking && !Capture)
        {
            CancelScrub();
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        if (!Enabled)
        {
            CancelScrub();
        }
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    private void CancelScrub()
    {
        _isSeeking = false;
        _dragPosition = null;
        if (Capture)
        {
            Capture = false;
        }
        UpdatePreview(null);
        Invalidate();
    }

    private void UpdatePreview(double? position)
    {
        // Equal values, including null to null, raise no event, so repeated moves over the same
        // time stay quiet.
        if (_previewPosition == position)
        {
            return;
        }

        _previewPosition = position;
        ScrubPreviewChanged?.Invoke(position);
    }

    private double PositionForX(int x)
    {
        GetTrackBounds(out var left, out var right, out _);
        if (right <= left || _duration <= 0)
        {
            return 0;
        }

        // Maps a pixel to a time; x = 160 on track 12..308 with 120 s gives (148 / 296) * 120 =
        // 60.
        var fraction = Math.Clamp((double)(x - left) / (right - left), 0, 1);
        return fraction * _duration;
    }

    private double ClampPosition(double value)
    {
        if (!double.IsFinite(value) || _duration <= 0)
        {
            return 0;
        }

        return Math.Clamp(value, 0, _duration);
    }

    /// <summary>
    /// Converts 96-DPI design pixels to device pixels; 12 becomes 18 at 144 DPI.
    /// </summary>
    private float ScalePixels(float value) => value * this.DeviceDpi / 96f;

    private void GetTrackBounds(out float left, out float right, out float centerY)
    {
        var inset = ScalePixels(12);
        // Min and Max keep left <= right on narrow controls; at a width of 20, the inset is capped
        // to 10 and right equals left.
        left = Math.Min(inset, ClientSize.Width / 2f);
        right = Math.Max(left, ClientSize.Width - inset);
        centerY = ClientSize.Height / 2f;
    }
}
