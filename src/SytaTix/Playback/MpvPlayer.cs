using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace SytaTix.Playback;

public sealed class MpvPlayer : IDisposable
{
    private enum Format { None = 0, String = 1, Flag = 3, Double = 5 }
    private sealed record Operation(string Name, Action Action, bool IsFrameStep, bool IsSeek, bool WaitsForNavigation);

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NativeEvent
    {
        public readonly int EventId; public readonly int Error; public readonly ulong ReplyUserData; public readonly nint Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NativeProperty
    {
        public readonly nint Name; public readonly Format Format; public readonly nint Data;
    }

    private static class Native
    {
        private const string Library = "libmpv-2.dll";

#if NET
        static Native() => NativeLibrary.SetDllImportResolver(typeof(MpvPlayer).Assembly, Resolve);
        private static nint Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (name != Library) return nint.Zero;
            return NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libmpv-2.dll"), assembly,
                DllImportSearchPath.SafeDirectories | DllImportSearchPath.UseDllDirectoryForDependencies);
        }
#endif

        [DllImport(Library, EntryPoint = "mpv_create", CallingConvention = CallingConvention.Cdecl)] internal static extern nint mpv_create();
        [DllImport(Library, EntryPoint = "mpv_terminate_destroy", CallingConvention = CallingConvention.Cdecl)] internal static extern void mpv_terminate_destroy(nint handle);
        [DllImport(Library, EntryPoint = "mpv_initialize", CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_initialize(nint handle);
        [DllImport(Library, EntryPoint = "mpv_set_option_string", CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_set_option_string(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport(Library, EntryPoint = "mpv_observe_property", CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_observe_property(nint handle, ulong replyUserData, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, Format format);
        [DllImport(Library, EntryPoint = "mpv_wait_event", CallingConvention = CallingConvention.Cdecl)] internal static extern nint mpv_wait_event(nint handle, double timeout);
        [DllImport(Library, EntryPoint = "mpv_wakeup", CallingConvention = CallingConvention.Cdecl)] internal static extern void mpv_wakeup(nint handle);
        [DllImport(Library, EntryPoint = "mpv_command", CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_command(nint handle, nint args);
        [DllImport(Library, EntryPoint = "mpv_set_property", CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_set_property_flag(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, Format format, ref int value);
        [DllImport(Library, EntryPoint = "mpv_set_property", CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_set_property_double(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, Format format, ref double value);
        [DllImport(Library, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_get_property_flag(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, Format format, ref int value);
        [DllImport(Library, EntryPoint = "mpv_get_property", CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_get_property_double(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, Format format, ref double value);
        [DllImport(Library, EntryPoint = "mpv_get_property_string", CallingConvention = CallingConvention.Cdecl)] internal static extern nint mpv_get_property_string(nint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Library, EntryPoint = "mpv_error_string", CallingConvention = CallingConvention.Cdecl)] internal static extern nint mpv_error_string(int error);
        [DllImport(Library, EntryPoint = "mpv_free", CallingConvention = CallingConvention.Cdecl)] internal static extern void mpv_free(nint data);
    }

    private readonly nint _videoWindow;
    private nint _handle;
    private Thread? _worker;
    private readonly ConcurrentQueue<Operation> _operations = new();
    private readonly ConcurrentQueue<Operation> _settings = new();
    private volatile bool _stop;
    private bool _disposed;
    private readonly object _stateGate = new();
    private readonly object _lifetimeGate = new();
    private readonly object _responsiveGate = new();
    private PlaybackSnapshot _snapshot = new(false, true, false, 0, 0, 1, 100, false, string.Empty, null);
    private double? _pendingSeekTarget;
    private long _seekStartedAt;
    private bool _seekStartedSeen;
    private bool _seekFailed;
    private bool _framePending;
    private double _frameStartPosition;
    private long _frameStartedAt;
    private double? _responsiveTarget;
    private double? _responsiveAnchor;
    private bool _responsiveOperationQueued;
    private long _responsiveGeneration;
    private long _submittedSeekCount;

    public string EngineVersion { get; private set; } = string.Empty;
    public string EngineConfiguration { get; private set; } = string.Empty;
    public string EngineLicense { get; private set; } = "同梱の licenses フォルダーを参照";

    public MpvPlayer(nint videoWindowHandle)
    {
        if (videoWindowHandle == nint.Zero) throw new ArgumentException("動画の表示先ウィンドウが作成されていません。", nameof(videoWindowHandle));
        _videoWindow = videoWindowHandle;
    }

    public int PendingResponsiveSeekCount
    {
        get { lock (_responsiveGate) return _responsiveTarget is not null ? 1 : 0; }
    }

    public long SubmittedSeekCount => Interlocked.Read(ref _submittedSeekCount);

    public void Initialize()
    {
        lock (_lifetimeGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_handle != nint.Zero) return;
            try
            {
                _handle = Native.mpv_create();
                if (_handle == nint.Zero) throw new InvalidOperationException("動画再生エンジンを作成できませんでした。");
                SetOption("config", "no");
                SetOption("load-scripts", "no");
                DisableOptionalScript("osc");
                DisableOptionalScript("ytdl");
                SetOption("input-default-bindings", "no");
                SetOption("input-builtin-bindings", "no");
                SetOption("input-vo-keyboard", "no");
                SetOption("input-cursor", "no");
                SetOption("input-cursor-passthrough", "yes");
                SetOption("input-media-keys", "no");
                SetOption("drag-and-drop", "no");
                SetOption("input-terminal", "no");
                SetOption("terminal", "no");
                SetOption("osd-level", "0");
                SetOption("msg-level", "all=no");
                SetOption("idle", "yes");
                SetOption("keep-open", "yes");
                SetOption("keep-open-pause", "yes");
                SetOption("force-window", "yes");
                SetOption("wid", _videoWindow.ToInt64().ToString(CultureInfo.InvariantCulture));
                SetOption("vo", "gpu");
                SetOption("gpu-api", "d3d11");
                SetOption("hwdec", "no");
                SetOption("video-unscaled", "no");
                SetOption("keepaspect", "yes");
                SetOption("hr-seek", "yes");
                SetOption("hr-seek-framedrop", "no");
                SetOption("audio-pitch-correction", "yes");
                SetOption("volume-max", "200");
                SetOption("volume", "100");
                SetOption("access-references", "no");
                SetOption("autoload-files", "no");
                SetOption("demuxer-lavf-o", "protocol_whitelist=file");
                Check(Native.mpv_initialize(_handle), "再生エンジンの初期化");
                double initialVolume = ReadDouble("volume", 100);
                Update(s => s with { Volume = initialVolume });
                EngineVersion = ReadString("mpv-version");
                EngineConfiguration = ReadString("mpv-configuration");
                if (EngineConfiguration.Contains("gpl=false", StringComparison.OrdinalIgnoreCase)) EngineLicense = "LGPL モードのビルド（同梱のライセンス情報を参照）";
                Observe("time-pos", Format.Double); Observe("duration", Format.Double); Observe("speed", Format.Double); Observe("volume", Format.Double);
                Observe("pause", Format.Flag); Observe("seeking", Format.Flag); Observe("mute", Format.Flag); Observe("filename", Format.String);
                _worker = new(WorkerLoop) { IsBackground = true, Name = "SytaTix playback" };
                _worker.Start();
            }
            catch (DllNotFoundException exception)
            {
                DestroyUnstartedHandle();
                throw new InvalidOperationException("再生エンジン libmpv-2.dll が見つかりません。配布ZIPをすべて展開し、EXEとDLLを同じフォルダーに置いてください。", exception);
            }
            catch (BadImageFormatException exception)
            {
                DestroyUnstartedHandle();
                throw new InvalidOperationException("再生エンジンのビット数が一致しません。Windows x64 用の配布物を使用してください。", exception);
            }
            catch
            {
                DestroyUnstartedHandle();
                throw;
            }
        }
    }
    public PlaybackSnapshot GetSnapshot()
    {
        lock (_stateGate)
            return _snapshot;
    }

    public void LoadFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath)) throw new FileNotFoundException("動画ファイルが見つかりません。", fullPath);
        Queue("動画を開く", () =>
        {
            _pendingSeekTarget = null;
            _seekStartedSeen = false;
            _seekFailed = false;
            _framePending = false;
            Update(s => s with { IsLoaded = false, IsSeeking = true, Position = 0, Duration = 0, FileName = Path.GetFileName(fullPath), Error = null });
            SetFlag("pause", false);
            Command("loadfile", fullPath, "replace");
        }, waitsForNavigation: true, replacesNavigation: true);
    }

    public void TogglePause()
    {
        Queue("再生・一時停止", () =>
        {
            if (!GetSnapshot().IsLoaded) return;
            bool paused = ReadFlag("pause", GetSnapshot().IsPaused);
            // At the natural end of playback, the requested play action restarts from the beginning on desktop players.
            if (paused && ReadFlag("eof-reached", false)) SeekTo(0);
            SetFlag("pause", !paused);
            Update(s => s with { IsPaused = !paused });
        });
    }

    public void SetPause(bool paused)
    {
        Queue("再生・一時停止", () =>
        {
            SetFlag("pause", paused);
            Update(s => s with { IsPaused = paused });
        });
    }

    public void SeekRelative(double seconds)
    {
        RequireFinite(seconds, nameof(seconds));
        ClearResponsiveSeek();
        Queue("シーク", () =>
        {
            if (!GetSnapshot().IsLoaded) return;
            double current = _pendingSeekTarget ?? ReadDouble("time-pos", GetSnapshot().Position);
            SeekTo(current + seconds);
        }, isSeek: true);
    }

    public void SeekAbsolute(double seconds)
    {
        RequireFinite(seconds, nameof(seconds));
        ClearResponsiveSeek();
        Queue("シーク", () => SeekTo(seconds), isSeek: true);
    }

    public void SeekPercent(double percent)
    {
        RequireFinite(percent, nameof(percent));
        ClearResponsiveSeek();
        Queue("再生位置の移動", () =>
        {
            double duration = ReadDouble("duration", GetSnapshot().Duration);
            if (duration > 0) SeekTo(duration * Math.Clamp(percent, 0, 100) / 100.0);
        }, isSeek: true);
    }

    public void SeekRelativeResponsive(double seconds)
    {
        RequireFinite(seconds, nameof(seconds));
        QueueResponsiveSeek(state => (_responsiveTarget ?? _responsiveAnchor ?? state.Position) + seconds);
    }

    public void SeekAbsoluteResponsive(double seconds)
    {
        RequireFinite(seconds, nameof(seconds));
        QueueResponsiveSeek(_ => seconds);
    }

    public void EndResponsiveSeek(bool cancelPending = false)
    {
        lock (_lifetimeGate)
        {
            if (_disposed || _handle == nint.Zero) return;
            lock (_responsiveGate)
            {
                _responsiveAnchor = null;
                if (cancelPending)
                {
                    _responsiveTarget = null;
                    _responsiveOperationQueued = false;
                    _responsiveGeneration++;
                }
            }
            Native.mpv_wakeup(_handle);
        }
    }

    private void QueueResponsiveSeek(Func<PlaybackSnapshot, double> destination)
    {
        lock (_lifetimeGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_handle == nint.Zero || _worker is null) throw new InvalidOperationException("再生エンジンが初期化されていません。");
            PlaybackSnapshot snapshot = GetSnapshot();
            if (!snapshot.IsLoaded) return;
            lock (_responsiveGate)
            {
                double target = Math.Max(0, destination(snapshot));
                if (snapshot.Duration > 0) target = Math.Min(target, snapshot.Duration);
                _responsiveTarget = target;
                _responsiveAnchor = target;
                if (!_responsiveOperationQueued)
                {
                    _responsiveOperationQueued = true;
                    long generation = _responsiveGeneration;
                    _operations.Enqueue(new("再生位置の移動", () => PerformResponsiveSeek(generation), IsFrameStep: false, IsSeek: true, WaitsForNavigation: false));
                }
            }
            Native.mpv_wakeup(_handle);
        }
    }

    private void PerformResponsiveSeek(long generation)
    {
        double? target;
        lock (_responsiveGate)
        {
            if (generation != _responsiveGeneration) return;
            target = _responsiveTarget;
            _responsiveTarget = null;
            _responsiveOperationQueued = false;
        }
        if (target is not null) SeekTo(target.Value);
    }

    private void ClearResponsiveSeek()
    {
        lock (_responsiveGate)
        {
            _responsiveTarget = null;
            _responsiveAnchor = null;
            _responsiveOperationQueued = false;
            _responsiveGeneration++;
        }
    }

    public void StepFrame(int direction)
    {
        if (direction is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(direction));
        Queue(direction > 0 ? "コマ送り" : "コマ戻し", () =>
        {
            if (!GetSnapshot().IsLoaded || _seekFailed) return;
            _pendingSeekTarget = null;
            SetFlag("pause", true);
            _frameStartPosition = ReadDouble("time-pos", GetSnapshot().Position);
            if ((direction < 0 && _frameStartPosition <= 0.000001) || (direction > 0 && ReadFlag("eof-reached", false)))
            {
                Update(s => s with { IsPaused = true });
                return;
            }
            _frameStartedAt = Stopwatch.GetTimestamp();
            _framePending = true;
            Update(s => s with { IsPaused = true });
            if (direction > 0) Command("frame-step", "1", "mute");
            else Command("frame-back-step");
        }, isFrameStep: true);
    }

    public void SetSpeed(double speed)
    {
        RequireFinite(speed, nameof(speed));
        if (speed is < 0.25 or > 4) throw new ArgumentOutOfRangeException(nameof(speed));
        Queue("再生速度の変更", () => { SetDouble("speed", speed); Update(s => s with { Speed = speed }); }, isSetting: true);
    }

    public void SetVolume(double volume)
    {
        RequireFinite(volume, nameof(volume));
        double safeVolume = Math.Clamp(volume, 0, 200);
        Queue("音量の変更", () =>
        {
            SetDouble("volume", safeVolume);
            double actualVolume = ReadDouble("volume", safeVolume);
            Update(s => s with { Volume = actualVolume });
        }, isSetting: true);
    }
    public void SetRepeat(bool enabled) => Queue("リピートの変更", () => Command("set", "loop-file", enabled ? "inf" : "no"), isSetting: true);
    public void SetMute(bool muted)
    {
        Queue("ミュートの切り替え", () => { SetFlag("mute", muted); Update(s => s with { IsMuted = muted }); }, isSetting: true);
    }

    public void Screenshot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        string? directory = Path.GetDirectoryName(fullPath);
        if (directory is not null) Directory.CreateDirectory(directory);
        Queue("フレームの保存", () => Command("screenshot-to-file", fullPath, "video"), waitsForNavigation: true);
    }

    private void SeekTo(double seconds)
    {
        var snapshot = GetSnapshot();
        if (!snapshot.IsLoaded) return;
        double duration = ReadDouble("duration", snapshot.Duration);
        double position = Math.Max(0, seconds);
        if (duration > 0) position = Math.Min(position, duration);
        _framePending = false;
        _seekFailed = false;
        double current = ReadDouble("time-pos", snapshot.Position);
        if (!ReadFlag("seeking", false) && Math.Abs(current - position) < 0.000001)
        {
            Update(s => s with { Position = current, IsSeeking = false, Error = null });
            return;
        }
        _pendingSeekTarget = position;
        _seekStartedAt = Stopwatch.GetTimestamp();
        _seekStartedSeen = false;
        Interlocked.Increment(ref _submittedSeekCount);
        Command("seek", Number(position), "absolute+exact");
        Update(s => s with { Position = position, IsSeeking = true, Error = null });
    }

    private void Queue(string name, Action action, bool isFrameStep = false, bool isSeek = false, bool isSetting = false, bool waitsForNavigation = false, bool replacesNavigation = false)
    {
        lock (_lifetimeGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_handle == nint.Zero || _worker is null) throw new InvalidOperationException("再生エンジンが初期化されていません。");
            if (replacesNavigation)
            {
                _operations.Clear();
                ClearResponsiveSeek();
            }
            (isSetting ? _settings : _operations).Enqueue(new(name, action, isFrameStep, isSeek, waitsForNavigation));
            Native.mpv_wakeup(_handle);
        }
    }

    private void WorkerLoop()
    {
        try
        {
            while (!_stop)
            {
                if (_pendingSeekTarget is not null && Stopwatch.GetElapsedTime(_seekStartedAt).TotalSeconds > 8)
                {
                    _pendingSeekTarget = null;
                    _seekStartedSeen = false;
                    _seekFailed = true;
                    Update(s => s with { IsSeeking = false, Error = "再生位置への移動が完了しませんでした。もう一度シークするか、動画を開き直してください。" });
                }
                if (_framePending && Stopwatch.GetElapsedTime(_frameStartedAt).TotalSeconds > 1) _framePending = false;
                for (int count = 0; !_stop && count < 32 && _settings.TryDequeue(out var setting); count++) Execute(setting);
                for (int count = 0; !_stop && count++ < 32 && _operations.TryPeek(out var next);)
                {
                    if ((next.IsFrameStep || next.IsSeek || next.WaitsForNavigation) && (_framePending || _pendingSeekTarget is not null)) break;
                    if (_operations.TryDequeue(out var operation))
                    {
                        Execute(operation);
                        if (operation.IsFrameStep) break;
                    }
                }
                for (int count = 0; !_stop && count < 128; count++)
                {
                    nint eventPointer = Native.mpv_wait_event(_handle, count == 0 ? 0.025 : 0);
                    if (eventPointer == nint.Zero) break;
                    var value = Marshal.PtrToStructure<NativeEvent>(eventPointer);
                    if (value.EventId == 0) break;
                    HandleEvent(value);
                }
            }
        }
        catch (Exception exception)
        {
            Update(s => s with { IsLoaded = false, IsSeeking = false, Error = "再生エンジン: " + exception.Message });
        }
        finally
        {
            nint handle;
            lock (_lifetimeGate) { handle = _handle; _handle = nint.Zero; }
            if (handle != nint.Zero) Native.mpv_terminate_destroy(handle);
        }
    }

    private void Execute(Operation operation)
    {
        try { operation.Action(); }
        catch (Exception exception)
        {
            _framePending = false;
            _pendingSeekTarget = null;
            _seekStartedSeen = false;
            if (operation.IsSeek) _seekFailed = true;
            Update(s => s with { IsSeeking = false, Error = operation.Name + ": " + exception.Message });
        }
    }

    private void HandleEvent(NativeEvent value)
    {
        switch (value.EventId)
        {
            case 1: _stop = true; break; // MPV_EVENT_SHUTDOWN
            case 6: // START_FILE
                _pendingSeekTarget = null; _seekStartedSeen = false; _seekFailed = false;
                _framePending = false;
                Update(s => s with { IsLoaded = false, IsSeeking = true, Error = null });
                break;
            case 7: // END_FILE
            {
                _framePending = false;
                _pendingSeekTarget = null;
                _seekStartedSeen = false;
                _seekFailed = false;
                int reason = value.Data == 0 ? 0 : Marshal.ReadInt32(value.Data);
                int error = value.Data == 0 ? 0 : Marshal.ReadInt32(value.Data, 4);
                Update(s => s with { IsLoaded = false, IsSeeking = false, Error = reason == 4 ? "動画を読み込めませんでした: " + ErrorText(error) : s.Error });
                break;
            }
            case 8: // FILE_LOADED
                _pendingSeekTarget = null;
                _seekStartedSeen = false;
                _seekFailed = false;
                Update(s => s with { IsLoaded = true, IsSeeking = false, Error = null });
                break;
            case 20: // SEEK
                if (_pendingSeekTarget is not null) _seekStartedSeen = true;
                break;
            case 21: // PLAYBACK_RESTART
                // Preserve exactness until that seek has really started; then any restart has landed on the latest requested target.
                if (_pendingSeekTarget is not null && !_seekStartedSeen) break;
                _pendingSeekTarget = null;
                _seekStartedSeen = false;
                _framePending = false;
                Update(s => s with { IsSeeking = false });
                break;
            case 22: HandleProperty(value.Data); break;
        }
    }

    private void HandleProperty(nint data)
    {
        if (data == nint.Zero) return;
        var value = Marshal.PtrToStructure<NativeProperty>(data);
        if (value.Data == nint.Zero || value.Format == Format.None) return;
        string name = Marshal.PtrToStringUTF8(value.Name) ?? string.Empty;
        switch (name)
        {
            case "time-pos":
                {
                    double position = Marshal.PtrToStructure<double>(value.Data);
                    if (!double.IsFinite(position)) break;
                    // A manual seek owns the timeline until playback has really restarted at the target.
                    if (_pendingSeekTarget is null) Update(s => s with { Position = Math.Max(0, position) });
                    if (_framePending && Math.Abs(position - _frameStartPosition) > 0.000001)
                    {
                        _framePending = false;
                    }
                    break;
                }
            case "duration":
                {
                    double duration = Marshal.PtrToStructure<double>(value.Data);
                    if (double.IsFinite(duration)) Update(s => s with { Duration = Math.Max(0, duration) });
                    break;
                }
            case "speed":
                {
                    double speed = Marshal.PtrToStructure<double>(value.Data);
                    Update(s => s with { Speed = speed });
                    break;
                }
            case "volume":
                {
                    double volume = Marshal.PtrToStructure<double>(value.Data);
                    Update(s => s with { Volume = volume });
                    break;
                }
            case "pause":
                {
                    bool paused = Marshal.ReadInt32(value.Data) != 0;
                    Update(s => s with { IsPaused = paused });
                    break;
                }
            case "seeking":
                {
                    bool seeking = Marshal.ReadInt32(value.Data) != 0;
                    Update(s => s with { IsSeeking = seeking });
                    break;
                }
            case "mute":
                {
                    bool muted = Marshal.ReadInt32(value.Data) != 0;
                    Update(s => s with { IsMuted = muted });
                    break;
                }
            case "filename":
                {
                    string fileName = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(value.Data)) ?? string.Empty;
                    Update(s => s with { FileName = fileName });
                    break;
                }
        }
    }

    private void Update(Func<PlaybackSnapshot, PlaybackSnapshot> updater)
    {
        lock (_stateGate)
            _snapshot = updater(_snapshot);
    }
    private void SetOption(string name, string value) => Check(Native.mpv_set_option_string(_handle, name, value), "再生設定 " + name);
    private void DisableOptionalScript(string name)
    {
        int result = Native.mpv_set_option_string(_handle, name, "no");
        // Scripts are disabled globally via load-scripts=no; missing or optional script names are not fatal.
        if (result != -5) Check(result, "再生設定 " + name);
    }
    private void Observe(string name, Format format) => Check(Native.mpv_observe_property(_handle, 0, name, format), "状態監視 " + name);
    private void SetFlag(string name, bool value) { int number = value ? 1 : 0; Check(Native.mpv_set_property_flag(_handle, name, Format.Flag, ref number), name); }
    private void SetDouble(string name, double value) => Check(Native.mpv_set_property_double(_handle, name, Format.Double, ref value), name);
    private bool ReadFlag(string name, bool fallback) { int value = 0; return Native.mpv_get_property_flag(_handle, name, Format.Flag, ref value) < 0 ? fallback : value != 0; }
    private double ReadDouble(string name, double fallback) { double value = 0; return Native.mpv_get_property_double(_handle, name, Format.Double, ref value) < 0 || !double.IsFinite(value) ? fallback : value; }
    private string ReadString(string name)
    {
        nint pointer = Native.mpv_get_property_string(_handle, name);
        if (pointer == nint.Zero) return string.Empty;
        try { return Marshal.PtrToStringUTF8(pointer) ?? string.Empty; }
        finally { Native.mpv_free(pointer); }
    }
    private void Command(params string[] arguments)
    {
        nint args = Marshal.AllocHGlobal((arguments.Length + 1) * nint.Size);
        nint[] strings = new nint[arguments.Length];
        try
        {
            for (int i = 0; i < arguments.Length; i++) { strings[i] = Marshal.StringToCoTaskMemUTF8(arguments[i]); Marshal.WriteIntPtr(args, i * nint.Size, strings[i]); }
            Marshal.WriteIntPtr(args, arguments.Length * nint.Size, nint.Zero);
            Check(Native.mpv_command(_handle, args), arguments[0]);
        }
        finally
        {
            foreach (nint value in strings) if (value != nint.Zero) Marshal.FreeCoTaskMem(value);
            Marshal.FreeHGlobal(args);
        }
    }
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static void RequireFinite(double value, string name) { if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(name); }
    private static string ErrorText(int error) => Marshal.PtrToStringUTF8(Native.mpv_error_string(error)) ?? $"error {error}";
    private static void Check(int error, string operation)
    {
        if (error < 0) throw new InvalidOperationException(operation + ": " + ErrorText(error));
    }
    private void DestroyUnstartedHandle()
    {
        if (_handle == nint.Zero) return;
        Native.mpv_terminate_destroy(_handle);
        _handle = nint.Zero;
    }

    public void Dispose()
    {
        Thread? worker;
        lock (_lifetimeGate)
        {
            if (_disposed) return;
            _disposed = true;
            _stop = true;
            worker = _worker;
            if (_handle != nint.Zero)
            {
                if (worker is null) DestroyUnstartedHandle();
                else Native.mpv_wakeup(_handle);
            }
        }
        if (worker is not null && worker != Thread.CurrentThread) worker.Join(TimeSpan.FromSeconds(2));
        GC.SuppressFinalize(this);
    }
}
