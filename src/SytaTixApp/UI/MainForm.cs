using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using SytaTix.Controls;
using SytaTix.Playback;

namespace SytaTix.UI;

public sealed class MainForm : Form, IMessageFilter
{
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetAncestor")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    private static readonly Color Background = Color.FromArgb(19, 22, 28);
    private static readonly Color Surface = Color.FromArgb(25, 28, 34);
    private static readonly Color TextColor = Color.FromArgb(229, 234, 241);
    private static readonly Color MutedColor = Color.FromArgb(143, 155, 171);
    private static readonly Color AccentColor = Color.FromArgb(78, 205, 190);
    private static readonly Color ErrorColor = Color.FromArgb(244, 145, 145);

    private readonly string? _initialFile;
    private MpvPlayer? _player;
    private PlaybackSnapshot? _snapshot;
    private string? _requestedFile;
    private string? _engineError;
    private string? _openError;
    private bool _isLoading;
    private bool _updatingUi;
    private bool _isFullScreen;
    private bool _filterInstalled;
    private bool _closing;
    private Rectangle _windowedBounds;
    private FormWindowState _windowedState;
    private bool _initialBoundsApplied;
    private double? _scrubTarget;
    private double? _lastScrubSubmitted;
    private bool _scrubActive;
    private double? _hoverPosition;
    private double? _lastThumbnailRequested;
    private long _thumbnailRequest;
    private readonly Func<double, CancellationToken, Task<Bitmap?>>? _thumbnailLoader;
    private readonly Func<bool>? _thumbnailEnvironment;
    private Keys? _heldSeekKey;
    private bool _heldSeekHadRepeat;
    private readonly HashSet<Keys> _keysDown = [];

    private readonly TableLayoutPanel _layout = new();
    private readonly Panel _header = new();
    private readonly Panel _videoPanel = new();
    private readonly Panel _emptyState = new();
    private readonly Label _emptyTitle = new();
    private readonly Label _emptyDescription = new();
    private readonly Label _fileNameLabel = new();
    private readonly Label _timeLabel = new();
    private readonly Label _statusLabel = new();
    private readonly SeekBar _seekBar = new();
    private readonly PlayerButton _playButton = new();
    private readonly PlayerButton _muteButton = new();
    private readonly ComboBox _speedCombo = new();
    private readonly PlayerButton _repeatButton = new();
    private readonly TrackBar _volumeSlider = new() { Minimum = 0, Maximum = 200, Value = 100, TickStyle = TickStyle.None };
    private readonly Label _volumeLabel = new();
    private int _volumeWheelRemainder;
    private readonly System.Windows.Forms.Timer _pollTimer = new() { Interval = 120 };
    private readonly System.Windows.Forms.Timer _scrubTimer = new() { Interval = 100 };
    private readonly System.Windows.Forms.Timer _previewTimer = new() { Interval = 180 };
    private readonly ThumbnailProvider _thumbnails = new();
    private readonly ThumbnailPopup _thumbnailPopup = new();
    private CancellationTokenSource _thumbnailCancellation = new();
    private readonly ToolTip _toolTip = new() { InitialDelay = 450, ReshowDelay = 150 };
    private int _layoutDpi = 96;
    private long _volumeRequestedAt;
    private int _volumeTarget = 100;

    internal event EventHandler? NewWindowRequested;
    internal bool IsClosingWindow => _closing || IsDisposed || Disposing;
    internal bool IsLayoutVerification { get; set; }
    protected override bool ShowWithoutActivation => IsLayoutVerification || base.ShowWithoutActivation;

    public MainForm(string? initialFile = null)
    {
        _initialFile = initialFile;
        Text = "SytaTix";
        BackColor = Background;
        ForeColor = TextColor;
        Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Regular);
        ClientSize = new Size(1100, 690);
        MinimumSize = new Size(740, 460);
        StartPosition = FormStartPosition.CenterScreen;
        try
        {
            Icon? applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (applicationIcon is not null)
                Icon = applicationIcon;
        }
        catch (ArgumentException)
        {
            // Ignore platforms where the native icon cannot be loaded.
        }
        catch (Win32Exception)
        {
        }
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.None;
        KeyPreview = true;

        BuildLayout();
        RepeatChanged();
        RepeatSettings.Shared.Changed += RepeatChanged;
        EnableFileDrop(this);
        _pollTimer.Tick += (_, _) => PollPlayback();
        _scrubTimer.Tick += (_, _) => UpdateScrub();
        _previewTimer.Tick += (_, _) => _ = RequestHoverThumbnailAsync();
        LocationChanged += (_, _) => HideThumbnail();
        ResizeBegin += (_, _) => HideThumbnail();
        VisibleChanged += (_, _) => { if (!Visible) HideThumbnail(); };
    }

    internal MainForm(Func<double, CancellationToken, Task<Bitmap?>> thumbnailLoader,
        Func<bool> thumbnailEnvironment) : this(null)
    {
        _thumbnailLoader = thumbnailLoader;
        _thumbnailEnvironment = thumbnailEnvironment;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int useDarkMode = 1;
            DwmSetWindowAttribute(Handle, 20, ref useDarkMode, sizeof(int));
        }
        catch (DllNotFoundException)
        {
            // Native title-bar theming is unavailable outside Windows 10/11.
        }
        catch (EntryPointNotFoundException)
        {
            // Older Windows versions do not expose this DWM entry point.
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ApplyDpiLayout();
        if (IsLayoutVerification)
        {
            return;
        }
        Application.AddMessageFilter(this);
        _filterInstalled = true;
        TryInitializeEngine();
        _pollTimer.Start();
        if (!string.IsNullOrWhiteSpace(_initialFile))
        {
            LoadVideo(_initialFile);
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _closing = true;
        RepeatSettings.Shared.Changed -= RepeatChanged;
        _pollTimer.Stop();
        _pollTimer.Dispose();
        _toolTip.Dispose();
        _scrubTimer.Dispose();
        _previewTimer.Dispose();
        _thumbnailCancellation.Cancel();
        _thumbnailCancellation.Dispose();
        _thumbnailPopup.Dispose();
        _thumbnails.Dispose();
        if (_filterInstalled)
        {
            Application.RemoveMessageFilter(this);
        }
        _player?.Dispose();
        _player = null;
        base.OnFormClosed(e);
    }

    public bool PreFilterMessage(ref Message message)
    {
        if (_closing)
        {
            return false;
        }
        if (message.Msg is 0x100 or 0x101 or 0x104 or 0x105)
        {
            HideThumbnail();
        }
        // Mono marks every key-down as previously down; a key-down repeats only while its key is held.
        bool keyHeld = message.Msg is 0x100 or 0x104 && !_keysDown.Add((Keys)(long)message.WParam);
        if (message.Msg is 0x101 or 0x105) _keysDown.Remove((Keys)(long)message.WParam);
        if (message.Msg == 0x20a)
        {
            long raw = (long)message.LParam;
            var pointer = new Point(unchecked((short)raw), unchecked((short)(raw >> 16)));
            int delta = unchecked((short)((long)message.WParam >> 16));
            if (TryHandleVideoVolumeWheel(pointer, delta))
            {
                return true;
            }
        }
        if (!_closing && message.Msg is 0x101 or 0x105 && (Keys)(long)message.WParam is Keys.Left or Keys.Right
            && _heldSeekKey is not null)
        {
            _heldSeekKey = null;
            bool discardRepeatedTarget = _heldSeekHadRepeat;
            _heldSeekHadRepeat = false;
            RunPlayerAction(player => player.EndResponsiveSeek(discardRepeatedTarget), requireLoaded: false);
            return true;
        }
        if (_closing || message.Msg is not (0x100 or 0x104))
        {
            return false;
        }
        if (!IsOwnForegroundWindow()
            || _speedCombo.DroppedDown)
        {
            return false;
        }

        Keys key = (Keys)(long)message.WParam;
        Keys modifiers = ModifierKeys;
        bool repeat = ((long)message.LParam & 0x4000_0000) != 0 && keyHeld;
        if ((modifiers & Keys.Alt) != 0)
        {
            return false;
        }

        bool ctrl = (modifiers & Keys.Control) != 0;
        if (ctrl && key == Keys.N)
        {
            if (!repeat)
            {
                RequestNewWindow();
            }
            return true;
        }
        if (ctrl && key == Keys.O)
        {
            if (!repeat)
            {
                OpenVideoDialog();
            }
            return true;
        }
        if (key is Keys.Left or Keys.Right)
        {
            double seconds = (modifiers & Keys.Shift) != 0 ? 300d : ctrl ? 30d : 5d;
            _heldSeekHadRepeat = repeat;
            _heldSeekKey = key;
            RunPlayerAction(player => player.SeekRelativeResponsive(key == Keys.Left ? -seconds : seconds));
            return true;
        }
        if (ctrl)
        {
            return false;
        }

        switch (key)
        {
            case Keys.Space:
                if (!repeat)
                {
                    TogglePause();
                }
                return true;
            case Keys.F:
                if (!repeat)
                {
                    ToggleFullScreen();
                }
                return true;
            case Keys.Escape:
                if (_isFullScreen)
                {
                    SetFullScreen(false);
                }
                return true;
            case Keys.Oemcomma:
                RunPlayerAction(player => player.StepFrame(-1));
                return true;
            case Keys.OemPeriod:
                RunPlayerAction(player => player.StepFrame(1));
                return true;
            case Keys.M:
                if (!repeat)
                {
                    ToggleMute();
                }
                return true;
            case Keys.F1:
                if (!repeat)
                {
                    ShowHelp();
                }
                return true;
            default:
                int digit = key is >= Keys.D0 and <= Keys.D9
                    ? (int)key - (int)Keys.D0
                    : key is >= Keys.NumPad0 and <= Keys.NumPad9
                        ? (int)key - (int)Keys.NumPad0
                        : -1;
                if (digit >= 0)
                {
                    RunPlayerAction(player => player.SeekPercent(digit * 10));
                    return true;
                }
                return false;
        }
    }

    private bool IsOwnForegroundWindow()
    {
        try
        {
            nint foreground = GetForegroundWindow();
            return foreground == Handle || (foreground != IntPtr.Zero && GetAncestor(foreground, 2) == Handle); // 2 = GA_ROOT
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without user32 the foreground window is the active form.
            return ActiveForm == this;
        }
    }

    protected override void OnDeactivate(EventArgs e)
    {
        _heldSeekKey = null;
        _keysDown.Clear();
        _scrubTarget = null;
        _scrubActive = false;
        _lastScrubSubmitted = null;
        _scrubTimer.Stop();
        if (!_closing)
        {
            RunPlayerAction(player => player.EndResponsiveSeek(true), requireLoaded: false);
        }
        HideThumbnail();
        base.OnDeactivate(e);
    }

    protected override void WndProc(ref Message message)
    {
        // WM_ACTIVATEAPP with wParam == FALSE.
        if (message.Msg == 0x001C && message.WParam == IntPtr.Zero && !_closing)
        {
            HideThumbnail();
        }
        base.WndProc(ref message);
    }

    private void BuildLayout()
    {
        _layout.Dock = DockStyle.Fill;
        _layout.Margin = Padding.Empty;
        _layout.Padding = Padding.Empty;
        _layout.ColumnCount = 1;
        _layout.RowCount = 4;
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        Controls.Add(_layout);

        BuildHeader();
        _layout.Controls.Add(_header, 0, 0);

        _videoPanel.Dock = DockStyle.Fill;
        _videoPanel.Margin = Padding.Empty;
        _videoPanel.BackColor = Color.FromArgb(11, 13, 17);
        _videoPanel.AccessibleName = "動画表示領域";
        _videoPanel.MouseWheel += (_, mouseEvent) =>
        {
            if (TryHandleVideoVolumeWheel(_videoPanel.PointToScreen(mouseEvent.Location), mouseEvent.Delta)
                && mouseEvent is HandledMouseEventArgs handledEvent)
            {
                handledEvent.Handled = true;
            }
        };
        _videoPanel.DoubleClick += (_, _) =>
        {
            if (_snapshot?.IsLoaded == true) ToggleFullScreen();
            else OpenVideoDialog();
        };
        BuildEmptyState();
        _videoPanel.Controls.Add(_emptyState);
        _layout.Controls.Add(_videoPanel, 0, 1);

        _layout.Controls.Add(BuildPlaybackControls(), 0, 2);
        _layout.Controls.Add(BuildStatusBar(), 0, 3);
        SetControlsEnabled(false);
    }

    private void BuildHeader()
    {
        _header.Dock = DockStyle.Fill;
        _header.Margin = Padding.Empty;
        _header.BackColor = Surface;
        var headerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 12, 16, 12),
            ColumnCount = 5,
            RowCount = 1,
            Margin = Padding.Empty,
        };
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 144F));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42F));

        headerLayout.Controls.Add(new Label
        {
            Text = "SytaTix",
            ForeColor = AccentColor,
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = Padding.Empty,
        }, 0, 0);

        _fileNameLabel.Text = "ファイル未選択";
        _fileNameLabel.ForeColor = MutedColor;
        _fileNameLabel.Dock = DockStyle.Fill;
        _fileNameLabel.TextAlign = ContentAlignment.MiddleLeft;
        _fileNameLabel.AutoEllipsis = true;
        _fileNameLabel.Margin = new Padding(10, 0, 14, 0);
        headerLayout.Controls.Add(_fileNameLabel, 1, 0);

        PlayerButton newWindowButton = CreateButton("新しいウィンドウ", "新しいウィンドウを開く (Ctrl+N)");
        newWindowButton.Click += (_, _) => RequestNewWindow();
        headerLayout.Controls.Add(newWindowButton, 2, 0);

        PlayerButton openButton = CreateButton("動画を開く", "動画ファイルを開く (Ctrl+O)");
        openButton.Click += (_, _) => OpenVideoDialog();
        headerLayout.Controls.Add(openButton, 3, 0);

        PlayerButton helpButton = CreateButton("?", "操作方法・ライセンス (F1)");
        helpButton.Click += (_, _) => ShowHelp();
        headerLayout.Controls.Add(helpButton, 4, 0);
        _header.Controls.Add(headerLayout);
    }

    private void BuildEmptyState()
    {
        _emptyState.Size = new Size(510, 190);
        _emptyState.BackColor = _videoPanel.BackColor;
        _emptyState.Anchor = AnchorStyles.None;
        _emptyState.Resize += (_, _) => CenterEmptyState();
        _videoPanel.Resize += (_, _) => CenterEmptyState();

        var icon = new Label
        {
            Text = "▷",
            ForeColor = AccentColor,
            Font = new Font("Segoe UI Symbol", 34F),
            Dock = DockStyle.Top,
            Height = 65,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        _emptyTitle.Text = "動画をここにドロップ";
        _emptyTitle.Font = new Font("Yu Gothic UI", 17F, FontStyle.Bold);
        _emptyTitle.ForeColor = TextColor;
        _emptyTitle.Dock = DockStyle.Top;
        _emptyTitle.Height = 42;
        _emptyTitle.TextAlign = ContentAlignment.MiddleCenter;
        _emptyDescription.Text = "または「動画を開く」からファイルを選択\nMP4 / MKV / MOV / AVI / WebM など";
        _emptyDescription.ForeColor = MutedColor;
        _emptyDescription.Dock = DockStyle.Top;
        _emptyDescription.Height = 76;
        _emptyDescription.TextAlign = ContentAlignment.TopCenter;
        _emptyDescription.Padding = new Padding(8, 12, 8, 0);
        _emptyState.Controls.Add(_emptyDescription);
        _emptyState.Controls.Add(_emptyTitle);
        _emptyState.Controls.Add(icon);
        CenterEmptyState();
    }

    private void CenterEmptyState()
    {
        int width = Math.Max(100, _videoPanel.ClientSize.Width - (int)LogicalPixels(36F));
        _emptyState.Width = Math.Min((int)LogicalPixels(510F), width);
        _emptyState.Height = (int)LogicalPixels(190F);
        _emptyState.Location = new Point(
            Math.Max(0, (_videoPanel.ClientSize.Width - _emptyState.Width) / 2),
            Math.Max(0, (_videoPanel.ClientSize.Height - _emptyState.Height) / 2));
    }

    private Control BuildPlaybackControls()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Surface,
            Margin = Padding.Empty,
            Padding = new Padding(14, 2, 14, 10),
            ColumnCount = 1,
            RowCount = 2,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _seekBar.Dock = DockStyle.Fill;
        _seekBar.Margin = Padding.Empty;
        _seekBar.BackColor = Surface;
        _seekBar.SeekRequested += SeekTo;
        _seekBar.ScrubPreviewChanged += OnSeekPreviewChanged;
        _seekBar.MouseLeave += (_, _) => HideThumbnail();
        layout.Controls.Add(_seekBar, 0, 0);

        var buttons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 7,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(6, 5, 6, 5),
        };
        buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88F));

        ConfigureButton(_playButton, string.Empty, "再生・一時停止 (Space)");
        _playButton.IsAccent = true;
        _playButton.Icon = PlayerButtonIcon.Play;
        _playButton.Click += (_, _) => TogglePause();
        buttons.Controls.Add(_playButton, 0, 0);

        _timeLabel.Dock = DockStyle.Fill;
        _timeLabel.Font = new Font("Consolas", 10.5F);
        _timeLabel.ForeColor = TextColor;
        _timeLabel.TextAlign = ContentAlignment.MiddleLeft;
        _timeLabel.Margin = new Padding(16, 0, 4, 0);
        _timeLabel.Text = "00:00 / 00:00";
        buttons.Controls.Add(_timeLabel, 1, 0);

        ConfigureButton(_muteButton, string.Empty, "ミュート切替 (M)");
        _muteButton.Icon = PlayerButtonIcon.Speaker;
        _muteButton.Click += (_, _) => ToggleMute();
        buttons.Controls.Add(_muteButton, 2, 0);

        _volumeSlider.Dock = DockStyle.Fill;
        _volumeSlider.Margin = new Padding(4, 8, 4, 0);
        _volumeSlider.AutoSize = false;
        _volumeSlider.BackColor = Surface;
        _volumeSlider.AccessibleName = "音量";
        _volumeSlider.Scroll += (_, _) => { if (!_updatingUi) SetVolume(_volumeSlider.Value); };
        _toolTip.SetToolTip(_volumeSlider, "音量 0～200%（100%が元の音量）");

        var volumeLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            ColumnCount = 2,
            RowCount = 1,
        };
        volumeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        volumeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F));
        volumeLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _volumeLabel.Text = "100%";
        _volumeLabel.AccessibleName = "音量の割合";
        _volumeLabel.Dock = DockStyle.Fill;
        _volumeLabel.TextAlign = ContentAlignment.MiddleRight;
        _volumeLabel.Font = new Font("Consolas", 9.5F);
        _volumeLabel.ForeColor = MutedColor;
        _volumeLabel.Margin = new Padding(0, 0, 6, 0);
        volumeLayout.Controls.Add(_volumeSlider, 0, 0);
        volumeLayout.Controls.Add(_volumeLabel, 1, 0);
        buttons.Controls.Add(volumeLayout, 3, 0);
        buttons.Controls.Add(new Label
        {
            Text = "速度",
            ForeColor = MutedColor,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = Padding.Empty,
        }, 4, 0);
        _speedCombo.Dock = DockStyle.Fill;
        _speedCombo.Margin = new Padding(0, 9, 0, 5);
        _speedCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _speedCombo.FlatStyle = FlatStyle.Flat;
        _speedCombo.BackColor = Color.FromArgb(36, 41, 49);
        _speedCombo.ForeColor = TextColor;
        _speedCombo.Font = new Font("Segoe UI", 10F);
        _speedCombo.AccessibleName = "再生速度";
        foreach (double speed in new[] { 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0 })
        {
            _speedCombo.Items.Add(new SpeedChoice(speed));
        }
        _speedCombo.SelectedIndex = 2;
        _speedCombo.SelectedIndexChanged += (_, _) =>
        {
            if (!_updatingUi && _speedCombo.SelectedItem is SpeedChoice choice)
            {
                RunPlayerAction(player => player.SetSpeed(choice.Value), requireLoaded: false);
            }
        };
        _toolTip.SetToolTip(_speedCombo, "音程を保って再生速度を変更");
        buttons.Controls.Add(_speedCombo, 5, 0);
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        ConfigureButton(_repeatButton, "リピート OFF", "1ファイルのリピートを切り替え");
        _repeatButton.Font = new Font("Yu Gothic UI", 9F);
        _repeatButton.Click += (_, _) =>
        {
            try
            {
                RepeatSettings.Shared.SetEnabled(!RepeatSettings.Shared.Enabled);
            }
            catch (Exception error)
            {
                SetStatus($"リピート設定を保存できません: {error.Message}", isError: true);
            }
        };
        buttons.Controls.Add(_repeatButton, 6, 0);
        layout.Controls.Add(buttons, 0, 1);
        return layout;
    }

    private Control BuildStatusBar()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Background,
            Margin = Padding.Empty,
            Padding = new Padding(20, 0, 20, 0),
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Percent, 38F),
                new ColumnStyle(SizeType.Percent, 62F),
            },
        };

        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.ForeColor = MutedColor;
        _statusLabel.AutoEllipsis = true;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.Font = new Font("Yu Gothic UI", 8.5F);
        _statusLabel.Text = "動画を開いてください";
        layout.Controls.Add(_statusLabel, 0, 0);

        var shortcutLabel = new Label
        {
            Text = "← → 5秒   Ctrl 30秒   Shift 5分   , . コマ送り   F 全画面",
            ForeColor = MutedColor,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            AutoEllipsis = true,
            Font = new Font("Yu Gothic UI", 8.5F),
        };
        layout.Controls.Add(shortcutLabel, 1, 0);
        return layout;
    }

    private PlayerButton CreateButton(string text, string toolTip)
    {
        var button = new PlayerButton();
        ConfigureButton(button, text, toolTip);
        return button;
    }

    private void ConfigureButton(PlayerButton button, string text, string toolTip)
    {
        button.Text = text;
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(3, 0, 3, 0);
        button.AccessibleName = toolTip;
        _toolTip.SetToolTip(button, toolTip);
    }

    private bool TryInitializeEngine()
    {
        if (_player is not null)
        {
            return true;
        }
        MpvPlayer? player = null;
        try
        {
            player = new MpvPlayer(_videoPanel.Handle);
            player.Initialize();
            _player = player;
            player.SetRepeat(RepeatSettings.Shared.Enabled);
            _engineError = null;
            _emptyState.BringToFront();
            SetStatus("動画を開いてください");
            return true;
        }
        catch (Exception error)
        {
            player?.Dispose();
            _engineError = error.Message;
            ShowPlaybackError("再生エンジンを読み込めません", error.Message);
            return false;
        }
    }

    private void OpenVideoDialog()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "動画ファイルを開く",
            InitialDirectory = _requestedFile is null ? string.Empty : Path.GetDirectoryName(_requestedFile) ?? string.Empty,
            Filter = "動画ファイル|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.webm;*.m4v;*.mpg;*.mpeg;*.ts;*.mts;*.m2ts|すべてのファイル|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            LoadVideo(dialog.FileName);
        }
    }

    private void RequestNewWindow()
    {
        HideThumbnail();
        NewWindowRequested?.Invoke(this, EventArgs.Empty);
    }

    internal void OpenVideoFromLaunch(string path)
    {
        if (!IsClosingWindow)
        {
            LoadVideo(path);
        }
    }

    private void LoadVideo(string path)
    {
        try
        {
            string filePath = Path.GetFullPath(path);
            if (!File.Exists(filePath))
            {
                ShowOpenError("ファイルが見つかりません", filePath);
                return;
            }
            if (!TryInitializeEngine())
            {
                return;
            }

            _player!.LoadFile(filePath);
            HideThumbnail();
            _scrubTimer.Stop();
            _scrubTarget = null;
            _thumbnails.LoadFile(filePath);
            _openError = null;
            _requestedFile = filePath;
            _isLoading = true;
            _snapshot = null;
            _emptyState.Visible = false;
            _fileNameLabel.Text = Path.GetFileName(filePath);
            _fileNameLabel.ForeColor = TextColor;
            _toolTip.SetToolTip(_fileNameLabel, filePath);
            Text = Path.GetFileName(filePath) + " — SytaTix";
            _seekBar.Duration = 0;
            _seekBar.Position = 0;
            _timeLabel.Text = "00:00 / --:--";
            SetControlsEnabled(false);
            SetStatus("動画を読み込み中…");
        }
        catch (Exception error)
        {
            ShowOpenError("動画を開けませんでした", error.Message);
        }
    }

    private void EnableFileDrop(Control control)
    {
        control.AllowDrop = true;
        control.DragEnter += static (_, e) =>
        {
            e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        };
        control.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            {
                LoadVideo(paths[0]);
            }
        };
        foreach (Control child in control.Controls)
        {
            EnableFileDrop(child);
        }
    }

    private void PollPlayback()
    {
        if (!_closing && (_hoverPosition is not null || _thumbnailPopup.IsVisible) && !CanShowThumbnail())
        {
            HideThumbnail();
        }
        if (_closing || _player is null)
        {
            return;
        }
        try
        {
            PlaybackSnapshot snapshot = _player.GetSnapshot();
            _snapshot = snapshot;
            if (!string.IsNullOrWhiteSpace(snapshot.Error))
            {
                _isLoading = false;
                ShowPlaybackError("動画を再生できませんでした", snapshot.Error);
                return;
            }
            if (!snapshot.IsLoaded)
            {
                SetControlsEnabled(false);
                if (_isLoading) SetStatus("動画を読み込み中…");
                return;
            }

            _isLoading = false;
            _emptyState.Visible = false;
            SetControlsEnabled(true);
            _seekBar.Duration = snapshot.Duration;
            _seekBar.Position = snapshot.Position;
            if (!_seekBar.IsSeeking)
            {
                UpdateTimeLabel(snapshot.Position);
            }
            _playButton.Icon = snapshot.IsPaused ? PlayerButtonIcon.Play : PlayerButtonIcon.Pause;
            _playButton.AccessibleName = snapshot.IsPaused ? "再生 (Space)" : "一時停止 (Space)";
            UpdateMuteIcon(snapshot.IsMuted || snapshot.Volume <= 0);
            _updatingUi = true;
            try
            {
                if (!_volumeSlider.Capture)
                {
                    int actualVolume = Math.Clamp((int)Math.Round(snapshot.Volume), 0, 200);
                    if (actualVolume == _volumeTarget || Environment.TickCount64 - _volumeRequestedAt > 1000)
                    {
                        _volumeTarget = actualVolume;
                        UpdateVolumeDisplay();
                    }
                }
                if (!_speedCombo.DroppedDown)
                {
                    for (int index = 0; index < _speedCombo.Items.Count; index++)
                    {
                        if (_speedCombo.Items[index] is SpeedChoice speed
                            && Math.Abs(speed.Value - snapshot.Speed) < 0.001)
                        {
                            _speedCombo.SelectedIndex = index;
                            break;
                        }
                    }
                }
            }
            finally
            {
                _updatingUi = false;
            }
            SetStatus(_seekBar.IsSeeking
                ? "移動先を選択中…"
                : snapshot.IsSeeking
                    ? "再生位置を移動中…"
                    : snapshot.IsPaused ? "一時停止" : "再生中");
        }
        catch (Exception error)
        {
            ShowPlaybackError("再生状態を取得できません", error.Message);
        }
    }

    private void SetControlsEnabled(bool loaded)
    {
        _seekBar.Enabled = loaded;
        _playButton.Enabled = loaded;
        _muteButton.Enabled = loaded;
        _volumeSlider.Enabled = loaded;
        _speedCombo.Enabled = loaded;
    }

    private void RunPlayerAction(Action<MpvPlayer> action, bool requireLoaded = true)
    {
        if (_player is null || (requireLoaded && _snapshot?.IsLoaded != true))
        {
            return;
        }
        try
        {
            action(_player);
        }
        catch (Exception error)
        {
            SetStatus(error.Message, isError: true);
        }
    }

    private void RepeatChanged()
    {
        bool enabled = RepeatSettings.Shared.Enabled;
        _repeatButton.Text = enabled ? "リピート ON" : "リピート OFF";
        _repeatButton.IsAccent = enabled;
        _repeatButton.AccessibleName = enabled ? "リピート ON（クリックでOFF）" : "リピート OFF（クリックでON）";
        RunPlayerAction(player => player.SetRepeat(enabled), requireLoaded: false);
    }

    private void TogglePause()
    {
        RunPlayerAction(player => player.TogglePause());
    }

    private void ToggleMute()
    {
        RunPlayerAction(player => player.SetMute(!(_snapshot?.IsMuted ?? false)));
    }

    private void AdjustVolumeFromWheel(int delta)
    {
        _volumeWheelRemainder += delta;
        int steps = _volumeWheelRemainder / 120;
        _volumeWheelRemainder %= 120;
        if (steps != 0)
        {
            SetVolume(_volumeTarget + steps * 5);
        }
    }

    private bool TryHandleVideoVolumeWheel(Point pointer, int delta)
    {
        if (_closing || !IsOwnForegroundWindow() || _snapshot?.IsLoaded != true
            || !_videoPanel.RectangleToScreen(_videoPanel.ClientRectangle).Contains(pointer))
        {
            return false;
        }
        HideThumbnail();
        AdjustVolumeFromWheel(delta);
        return true;
    }

    private void SetVolume(int volume)
    {
        _volumeTarget = Math.Clamp(volume, 0, 200);
        _volumeRequestedAt = Environment.TickCount64;
        UpdateVolumeDisplay();
        RunPlayerAction(player => player.SetVolume(_volumeTarget), requireLoaded: false);
    }

    private void UpdateVolumeDisplay()
    {
        _volumeSlider.Value = _volumeTarget;
        _volumeLabel.Text = $"{_volumeTarget}%";
        _volumeLabel.ForeColor = _volumeTarget > 100 ? AccentColor : MutedColor;
        UpdateMuteIcon((_snapshot?.IsMuted ?? false) || _volumeTarget == 0);
    }

    private void UpdateMuteIcon(bool muted)
    {
        _muteButton.Icon = muted ? PlayerButtonIcon.MutedSpeaker : PlayerButtonIcon.Speaker;
        string toolTip = (_snapshot?.IsMuted ?? false) ? "ミュートを解除 (M)" : "ミュート (M)";
        _muteButton.AccessibleName = toolTip;
        _toolTip.SetToolTip(_muteButton, toolTip);
    }

    private void OnSeekPreviewChanged(double? position)
    {
        UpdateTimeLabel(_seekBar.IsSeeking ? position ?? _snapshot?.Position ?? 0 : _snapshot?.Position ?? 0);
        if (_seekBar.IsSeeking && position is not null)
        {
            if (!_scrubActive)
            {
                _lastScrubSubmitted = null;
                _scrubActive = true;
            }
            // Do not cover the player while the final position is changing.
            HideThumbnail();
            _scrubTarget = position;
            _scrubTimer.Start();
            return;
        }
        if (position is null || !CanShowThumbnail())
        {
            if (!_seekBar.IsSeeking)
            {
                _scrubTarget = null;
                _scrubActive = false;
                _scrubTimer.Stop();
            }
            HideThumbnail();
            return;
        }
        _hoverPosition = position;
        _previewTimer.Start();
    }

    private void UpdateScrub()
    {
        if (!_seekBar.IsSeeking)
        {
            _scrubTarget = null;
            // One final responsive seek was committed by the release event.
            _scrubTimer.Stop();
            return;
        }
        if (_scrubTarget is not { } position)
        {
            return;
        }

        _scrubTarget = null;
        if (_lastScrubSubmitted is { } previous && Math.Abs(previous - position) <= 0.001)
        {
            return;
        }
        _lastScrubSubmitted = position;
        RunPlayerAction(player => player.SeekAbsoluteResponsive(position));
    }

    private Point ThumbnailAnchor()
    {
        int x = Math.Clamp(_seekBar.PointToClient(Cursor.Position).X, 0, _seekBar.Width);
        return _seekBar.PointToScreen(new Point(x, 0));
    }

    private async Task RequestHoverThumbnailAsync()
    {
        if (_hoverPosition is null || !CanShowThumbnail())
        {
            HideThumbnail();
            return;
        }
        double position = _hoverPosition.Value;
        if (_lastThumbnailRequested is not null && Math.Abs(_lastThumbnailRequested.Value - position) < 0.2)
        {
            return;
        }
        _lastThumbnailRequested = position;
        long request = ++_thumbnailRequest;
        _thumbnailPopup.ShowLoading(this, ThumbnailAnchor(), position);
        Bitmap? thumbnail = null;
        try
        {
            thumbnail = await (_thumbnailLoader?.Invoke(position, _thumbnailCancellation.Token)
                ?? _thumbnails.GetThumbnailAsync(position, _thumbnailCancellation.Token));
            if (!IsCurrentThumbnailRequest(request, position))
            {
                if (request == _thumbnailRequest) HideThumbnail();
                return;
            }
            _thumbnailPopup.ShowFrame(this, ThumbnailAnchor(), position, thumbnail);
            thumbnail = null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (IsCurrentThumbnailRequest(request, position))
            {
                _thumbnailPopup.ShowFrame(this, ThumbnailAnchor(), position, null);
            }
            else if (request == _thumbnailRequest)
            {
                HideThumbnail();
            }
        }
        finally
        {
            thumbnail?.Dispose();
        }
    }

    private void HideThumbnail()
    {
        if (_closing)
        {
            return;
        }
        // Skip cancellation when no hover preview or request is active.
        if (_hoverPosition is null && _lastThumbnailRequested is null && !_previewTimer.Enabled)
        {
            _thumbnailPopup.Hide();
            return;
        }
        _hoverPosition = null;
        _lastThumbnailRequested = null;
        _thumbnailRequest++;
        _previewTimer.Stop();
        _thumbnailCancellation.Cancel();
        _thumbnailCancellation.Dispose();
        _thumbnailCancellation = new CancellationTokenSource();
        _thumbnailPopup.Hide();
    }

    private bool CanShowThumbnail()
    {
        if (_closing || !Visible || WindowState == FormWindowState.Minimized || _isLoading || _snapshot?.IsLoaded != true
            || _seekBar.IsSeeking)
        {
            return false;
        }
        if (_thumbnailEnvironment is not null)
        {
            return _thumbnailEnvironment();
        }
        return IsOwnForegroundWindow()
            && _seekBar.RectangleToScreen(_seekBar.ClientRectangle).Contains(Cursor.Position);
    }

    private bool IsCurrentThumbnailRequest(long request, double position)
        => request == _thumbnailRequest
            && _hoverPosition is not null
            && CanShowThumbnail()
            && Math.Abs(_hoverPosition.Value - position) < 0.2;

    private void UpdateTimeLabel(double position)
    {
        double duration = _snapshot?.Duration ?? _seekBar.Duration;
        _timeLabel.Text = $"{FormatTime(position)} / {FormatTime(duration)}";
        _timeLabel.ForeColor = _seekBar.IsSeeking ? AccentColor : TextColor;
    }

    internal static string FormatTime(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
        {
            seconds = 0;
        }
        var time = TimeSpan.FromSeconds(Math.Min(seconds, TimeSpan.MaxValue.TotalSeconds - 1));
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{(int)time.TotalMinutes:00}:{time.Seconds:00}";
    }

    private void SetStatus(string text, bool isError = false)
    {
        if (!isError && _openError is not null)
        {
            text = _openError;
            isError = true;
        }
        _statusLabel.Text = text;
        _statusLabel.ForeColor = isError ? ErrorColor : MutedColor;
        _toolTip.SetToolTip(_statusLabel, text);
    }

    private void ShowOpenError(string title, string details)
    {
        _openError = $"{title} — {details}";
        if (_snapshot?.IsLoaded == true)
        {
            SetStatus(_openError, isError: true);
            return;
        }
        ShowPlaybackError(title, details);
    }

    private void ShowPlaybackError(string title, string details)
    {
        _isLoading = false;
        _emptyTitle.Text = title;
        _emptyTitle.ForeColor = ErrorColor;
        _emptyDescription.Text = details.Length > 260 ? details[..260] + "…" : details;
        _toolTip.SetToolTip(_emptyDescription, details);
        _emptyState.Visible = true;
        _emptyState.BringToFront();
        SetStatus(details, isError: true);
        SetControlsEnabled(false);
    }

    private void ToggleFullScreen()
    {
        SetFullScreen(!_isFullScreen);
    }

    private void SetFullScreen(bool enabled)
    {
        if (_isFullScreen == enabled)
        {
            return;
        }
        HideThumbnail();
        SuspendLayout();
        try
        {
            if (enabled)
            {
                _windowedState = WindowState;
                _windowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                Rectangle screen = Screen.FromHandle(Handle).Bounds;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = screen;
                _header.Visible = false;
                _layout.RowStyles[0].Height = 0;
                _layout.RowStyles[3].Height = 0;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = _windowedBounds;
                WindowState = _windowedState;
                _header.Visible = true;
                _layout.RowStyles[0].Height = LogicalPixels(62F);
                _layout.RowStyles[3].Height = LogicalPixels(28F);
            }
            _isFullScreen = enabled;
        }
        finally
        {
            ResumeLayout(performLayout: true);
        }
    }

    private float LogicalPixels(float value) => value * this.DeviceDpi / 96F;

#if NET
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        ApplyDpiLayout();
        HideThumbnail();
    }
#endif

    private void ApplyDpiLayout()
    {
        int targetDpi = this.DeviceDpi;
        float ratio = (float)targetDpi / _layoutDpi;
        if (Math.Abs(ratio - 1F) > 0.001F)
        {
            SuspendLayout();
            ScaleMetrics(_layout, ratio);
            _layoutDpi = targetDpi;
            CenterEmptyState();
            ResumeLayout(performLayout: true);
        }

        Rectangle workingArea = Screen.FromControl(this).WorkingArea;
        MinimumSize = new Size(
            Math.Min((int)LogicalPixels(740F), Math.Max(600, workingArea.Width - 24)),
            Math.Min((int)LogicalPixels(460F), Math.Max(400, workingArea.Height - 24)));
        if (!_initialBoundsApplied && !IsLayoutVerification)
        {
            _initialBoundsApplied = true;
            Size = new Size(
                Math.Min((int)LogicalPixels(1100F), workingArea.Width - 32),
                Math.Min((int)LogicalPixels(730F), workingArea.Height - 32));
            Location = new Point(
                workingArea.Left + (workingArea.Width - Width) / 2,
                workingArea.Top + (workingArea.Height - Height) / 2);
        }
    }

    private static void ScaleMetrics(Control control, float ratio)
    {
        Padding Scaled(Padding value, float factor) => new(
            (int)Math.Round(value.Left * factor),
            (int)Math.Round(value.Top * factor),
            (int)Math.Round(value.Right * factor),
            (int)Math.Round(value.Bottom * factor));

        control.SuspendLayout();
        control.Padding = Scaled(control.Padding, ratio);
        control.Margin = Scaled(control.Margin, ratio);
        if (control.Dock == DockStyle.Top)
        {
            control.Height = (int)Math.Round(control.Height * ratio);
        }
        if (control is TableLayoutPanel table)
        {
            foreach (RowStyle style in table.RowStyles)
            {
                if (style.SizeType == SizeType.Absolute) style.Height *= ratio;
            }
            foreach (ColumnStyle style in table.ColumnStyles)
            {
                if (style.SizeType == SizeType.Absolute) style.Width *= ratio;
            }
        }
        foreach (Control child in control.Controls)
        {
            ScaleMetrics(child, ratio);
        }
        control.ResumeLayout(performLayout: true);
    }

    private void ShowHelp()
    {
        using var dialog = new Form
        {
            Text = "SytaTix — 操作方法とライセンス",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(650, 580),
            MinimumSize = new Size(560, 460),
            BackColor = Surface,
            ForeColor = TextColor,
            Font = Font,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
        };
        var details = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Surface,
            ForeColor = TextColor,
            Font = new Font("Yu Gothic UI", 10F),
            Text = "SytaTix  1.0.0\r\n会議録画を、少しずつ見返すための動画プレイヤー\r\n\r\n"
                + "操作\r\n"
                + "← / →\u3000\u3000\u3000\u3000\u30005秒戻す / 進める\r\n"
                + "Ctrl + ← / →\u3000\u300030秒戻す / 進める\r\n"
                + "Shift + ← / →\u3000 5分戻す / 進める\r\n"
                + "Space\u3000\u3000\u3000\u3000\u3000再生 / 一時停止\r\n"
                + "F\u3000\u3000\u3000\u3000\u3000\u3000\u3000全画面の切り替え\r\n"
                + "Esc\u3000\u3000\u3000\u3000\u3000\u3000全画面の解除\r\n"
                + ", / .\u3000\u3000\u3000\u3000\u3000\u30001フレーム戻す / 進める（停止）\r\n"
                + "0 ～ 9\u3000\u3000\u3000\u3000\u3000先頭 ～ 全体の90％へ移動\r\n"
                + "Ctrl + O\u3000\u3000\u3000\u3000動画ファイルを開く\r\n"
                + "Ctrl + N\u3000\u3000\u3000\u3000空の新しいウィンドウ\r\n"
                + "M\u3000\u3000\u3000\u3000\u3000\u3000\u3000ミュート切り替え\r\n"
                + "動画上のホイール\u3000音量を5%ずつ調整\r\n\r\n"
                + "ファイルをウィンドウへドラッグ＆ドロップして開けます。\r\n"
                + "動画ファイルからの起動は、最後に操作したウィンドウで開きます。\r\n"
                + "比較するときは「新しいウィンドウ」に別の動画をドロップします。\r\n"
                + "シーク後も再生・一時停止の状態を維持します。\r\n"
                + "再生速度を変えても、音程は維持します。\r\n"
                + "音量は初期値100%、最大200%に増幅できます。\r\n\r\n"
                + "コマ戻しは動画の形式などにより少し時間がかかる場合があります。\r\n"
                + "静止した資料の録画では、隣のフレームも同じ画像になることがあります。\r\n\r\n"
                + "再生エンジン\r\n"
                + (_player?.EngineVersion ?? "未読み込み")
                + "\r\n"
                + (_player?.EngineLicense ?? _engineError ?? "")
                + "\r\n\r\n著作権・ライセンス条件は、同梱の licenses フォルダーをご覧ください。",
        };
        var detailPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
        };
        detailPanel.Controls.Add(details);

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(18, 8, 18, 8),
            FlowDirection = FlowDirection.RightToLeft,
        };
        var closeButton = new PlayerButton
        {
            Text = "閉じる",
            Size = new Size(90, 34),
            IsAccent = true,
        };
        closeButton.Click += (_, _) => dialog.Close();
        var licenseButton = new PlayerButton
        {
            Text = "ライセンスを開く",
            Size = new Size(158, 34),
        };
        licenseButton.Click += (_, _) => OpenLicensesFolder(dialog);
        buttonPanel.Controls.Add(closeButton);
        buttonPanel.Controls.Add(licenseButton);
        dialog.Controls.Add(detailPanel);
        dialog.Controls.Add(buttonPanel);
        dialog.AcceptButton = closeButton;
        dialog.CancelButton = closeButton;
        dialog.ShowDialog(this);
    }

    private static void OpenLicensesFolder(IWin32Window owner)
    {
        string licenses = Path.Combine(AppContext.BaseDirectory, "licenses");
        try
        {
            if (!Directory.Exists(licenses))
            {
                MessageBox.Show(owner, "licenses フォルダーが見つかりません。配布ZIPをすべて展開してください。",
                    "ライセンス情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = licenses,
                    UseShellExecute = true,
                });
            }
            catch (Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono cannot shell-execute a folder; the desktop's opener can.
                System.Diagnostics.Process.Start("xdg-open", $"\"{licenses}\"");
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(owner, error.Message, "ライセンス情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void SeekTo(double seconds)
    {
        _scrubTarget = null;
        _scrubTimer.Stop();
        bool needsFinalSeek = _lastScrubSubmitted is not { } submitted
            || Math.Abs(submitted - seconds) > 0.001;
        RunPlayerAction(player =>
        {
            if (needsFinalSeek)
            {
                player.SeekAbsoluteResponsive(seconds);
            }
            player.EndResponsiveSeek(false);
        });
        _lastScrubSubmitted = null;
        UpdateTimeLabel(needsFinalSeek ? seconds : _snapshot?.Position ?? seconds);
    }

    private sealed record SpeedChoice(double Value)
    {
        public override string ToString() => $"{Value:0.##}×";
    }
}
