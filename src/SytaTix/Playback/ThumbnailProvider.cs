/*
 * Produces small preview bitmaps for positions in a media file by driving a private libmpv
 * instance from one background thread. Callers on any thread choose the file with LoadFile and ask
 * for a time with GetThumbnailAsync. Each request replaces the single pending slot, and the worker
 * takes it, waits out a short throttle, loads or seeks the file, grabs a raw BGRA frame and copies
 * it into a Bitmap. Finished frames go into a least-recently-used cache keyed by half-second
 * steps, and callers get clones rather than the cached images. State shared between callers and
 * the worker is guarded by _gate, and generation and sequence counters let the worker drop
 * requests that a newer call has superseded.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SytaTix.Playback;

public sealed class ThumbnailProvider : IDisposable
{
    /// <summary>
    /// Upper bound on cached frames; once it is exceeded, the least recently used entry is evicted
    /// and disposed.
    /// </summary>
    private const int CacheCapacity = 48;
    /// <summary>
    /// Minimum gap between decode starts, so a burst of hovers collapses to the newest one.
    /// </summary>
    private const int DecodeIntervalMilliseconds = 180;
    private readonly object _gate = new();
    /// <summary>
    /// Wakes the worker for a new request, a file change or shutdown; the idle worker also polls
    /// every 100 ms.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _worker;
    /// <summary>
    /// Maps a half-second key to its node in _lru; the front of _lru is the most recently used
    /// entry.
    /// </summary>
    private readonly Dictionary<long, LinkedListNode<CachedImage>> _cache = [];
    private readonly LinkedList<CachedImage> _lru = [];
    private Request? _pending;
    private string? _filePath;
    /// <summary>
    /// Incremented by each LoadFile; a request carrying an older value is obsolete.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Incremented by LoadFile and by every request, so only the newest request still matches.
    /// </summary>
    private long _sequence;
    private bool _disposed;
    /// <summary>
    /// Volatile because the worker loop tests it without taking _gate.
    /// </summary>
    private volatile bool _stop;
    private string? _lastError;

    // These fields form one owning handle used only by the worker after it starts.
    private IntPtr _handle;
    private string? _loadedPath;
    /// <summary>
    /// Starts at -1, which never equals a real generation (LoadFile raises it to at least 1), so
    /// the first request always issues loadfile.
    /// </summary>
    private long _loadedGeneration = -1;
    private bool _fileLoaded;
    /// <summary>
    /// Set once a PlaybackRestart has confirmed a decodable frame after loading or seeking.
    /// </summary>
    private bool _fileReady;
    /// <summary>
    /// Once set, every later request is finished with null without touching the native library
    /// again.
    /// </summary>
    private bool _nativeUnavailable;
    /// <summary>
    /// Stopwatch timestamp of the last decode start; zero means no decode yet, so the first request
    /// skips the throttle.
    /// </summary>
    private long _lastDecodeStarted;

    public ThumbnailProvider()
    {
        _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "SytaTix thumbnail preview" };
        _worker.Start();
    }

    public string? LastError { get { lock (_gate) return _lastError; } }

    /// <summary>
    /// Normalises the path, then bumps the generation and sequence so any in-flight decode becomes
    /// obsolete. The pending request completes with null, and the cache is emptied because its keys
    /// belonged to the previous file. Calls made after disposal are ignored.
    /// </summary>
    public void LoadFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = Path.GetFullPath(path);
        lock (_gate)
        {
            if (_disposed) return;
            _filePath = full; _generation++; _sequence++; _lastError = null;
            _pending?.Finish(null); _pending = null; ClearCache();
            _wake.Set();
        }
    }

    /// <summary>
    /// Non-finite times yield null and negative times clamp to zero. A cache hit returns a clone at
    /// once; a miss publishes a new Request that the worker completes. Both paths bump the
    /// sequence, which makes any earlier request obsolete.
    /// </summary>
    public Task<Bitmap?> GetThumbnailAsync(double seconds, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<Bitmap?>(cancellationToken);
        if (!double.IsFinite(seconds)) return Task.FromResult<Bitmap?>(null);
        seconds = Math.Max(0, seconds);
        lock (_gate)
        {
            if (_disposed || _filePath is null) return Task.FromResult<Bitmap?>(null);
            // Key is the time in half seconds: 12.3 s gives round(24.6) = 25, decoded at 12.5 s.
            // The clamp keeps the cast in range for huge inputs.
            long key = (long)Math.Min(long.MaxValue / 2, Math.Round(seconds * 2));
            long request = ++_sequence;
            _pending?.Finish(null); _pending = null;
            if (_cache.TryGetValue(key, out LinkedListNode<CachedImage>? cached))
            {
                // Setting _wake cuts short a worker sleeping in its throttle so it notices the
                // sequence change.
                _lru.Remove(cached); _lru.AddFirst(cached); _wake.Set();
                return Task.FromResult<Bitmap?>((Bitmap)cached.Value.Image.Clone());
            }
            // Each hover supersedes the previous one; readers return a clone of the resident image.
            Request next = new(_filePath, _generation, request, key, key / 2.0, cancellationToken);
            _pending = next; _wake.Set();
            return next.Completion.Task;
        }
    }

    private void WorkerLoop()
    {
        try
        {
            while (!_stop)
            {
                Request? request;
                lock (_gate) { request = _pending; _pending = null; }
                if (request is null) { _wake.WaitOne(100); continue; }
                Bitmap? result = null;
                try
                {
                    // Coalesce brief pointer jitter so only the newest stopped position reaches mpv.
                    while (!IsObsolete(request) && _lastDecodeStarted != 0)
                    {
                        double remaining = DecodeIntervalMilliseconds - Stopwatch.GetElapsedTime(_lastDecodeStarted).TotalMilliseconds;
                        if (remaining <= 0) break;
                        _wake.WaitOne((int)Math.Min(remaining + 1, 40));
                    }
                    // A continue inside the try still runs the finally, so the caller's task
                    // completes with null or as canceled.
                    if (IsObsolete(request) || _nativeUnavailable) continue;
                    _lastDecodeStarted = Stopwatch.GetTimestamp();
                    EnsureInitialized();
                    if (!EnsureLoaded(request) || IsObsolete(request)) continue;

                    double duration = ReadDouble("duration", 0);
                    // Keeps the seek just inside the file: with a 60 s duration, a 75 s request
                    // seeks to 59.999 s. An unknown duration leaves the time unchanged.
                    double target = duration > 0 ? Math.Min(request.Seconds, Math.Max(0, duration - 0.001)) : request.Seconds;
                    double position = ReadDouble("time-pos", double.NaN);
                    // Skips the seek when mpv already sits within 20 ms of the target, for example
                    // the frame just shown after loading.
                    if (!double.IsFinite(position) || Math.Abs(position - target) > 0.02)
                    {
                        // Stale events are drained first so the Seek and PlaybackRestart that
                        // WaitForFrame sees belong to this seek; "R" with the invariant culture
                        // keeps a full-precision, dot-decimal number.
                        DrainEvents();
                        Command("seek", target.ToString("R", CultureInfo.InvariantCulture), "absolute+exact");
                        if (!WaitForFrame(request, loading: false, timeoutMilliseconds: 1800)) continue;
                    }
                    if (IsObsolete(request)) continue;
                    result = ReadFrame();
                    if (result is null) continue;

                    lock (_gate)
                    {
                        // Rechecked under the lock because LoadFile may have cleared the cache
                        // during the decode; the frame stays in result and the finally disposes
                        // it.
                        if (IsObsoleteLocked(request)) continue;
                        CachedImage image = new(request.Key, result);
                        LinkedListNode<CachedImage> node = _lru.AddFirst(image);
                        _cache.Add(request.Key, node);
                        // Ownership passes to the cache, so the finally must not dispose it.
                        result = null;
                        while (_cache.Count > CacheCapacity)
                        {
                            LinkedListNode<CachedImage> old = _lru.Last!;
                            _lru.RemoveLast(); _cache.Remove(old.Value.Key); old.Value.Image.Dispose();
                        }
                        _lastError = null;
                        // The caller receives its own clone; the cached bitmap stays owned by the
                        // cache until eviction or ClearCache.
                        request.Finish((Bitmap)image.Image.Clone());
                    }
                }
                catch (Exception ex)
                {
                    // A missing or incompatible native library is recorded permanently, while
                    // other errors only set LastError when they concern the current file.
                    if (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException) _nativeUnavailable = true;
                    lock (_gate) { if (!_disposed && request.Generation == _generation) _lastError = ex.Message; }
                }
                finally
                {
                    result?.Dispose();
                    // Finish(null) has no effect on a task that has already completed, so this
                    // completes only requests that were dropped or failed.
                    request.Finish(null);
                }
            }
        }
        catch (Exception ex) { lock (_gate) _lastError = ex.Message; }
        finally
        {
            // The handle is destroyed on the worker thread that created it, and the provider is
            // marked disposed even if the loop ended on an unexpected exception.
            if (_handle != IntPtr.Zero) { Native.mpv_terminate_destroy(_handle); _handle = IntPtr.Zero; }
            lock (_gate)
            {
                _disposed = true; _stop = true; _pending?.Finish(null); _pending = null; ClearCache(); _wake.Dispose();
            }
        }
    }

    private bool IsObsolete(Request request) { lock (_gate) return IsObsoleteLocked(request); }
    /// <summary>
    /// A request is obsolete on shutdown, on a newer file, on a newer request, or when its caller
    /// cancels.
    /// </summary>
    private bool IsObsoleteLocked(Request request) => _stop || request.Generation != _generation || request.Sequence != _sequence || request.CancellationToken.IsCancellationRequested;

    /// <summary>
    /// Creates the mpv handle lazily on the first decode; if setup fails, the handle is destroyed
    /// and _handle stays zero, so the next request tries again.
    /// </summary>
    private void EnsureInitialized()
    {
        if (_handle != IntPtr.Zero) return;
        IntPtr handle = Native.mpv_create();
        if (handle == IntPtr.Zero) throw new InvalidOperationException("サムネイル用のデコーダーを作成できません。");
        try
        {
            string[] options =
            [
                "config=no", "load-scripts=no", "osc=no", "ytdl=no", "terminal=no", "input-terminal=no",
                "input-default-bindings=no", "input-vo-keyboard=no", "input-media-keys=no", "msg-level=all=no",
                "vo=null", "audio=no", "sid=no", "sub-auto=no", "pause=yes", "idle=yes", "keep-open=yes", "hwdec=no",
                "hr-seek=yes", "hr-seek-framedrop=no", "vd-lavc-threads=1", "vd-lavc-fast=yes", "vd-lavc-skiploopfilter=all",
                "vf=lavfi=[scale=w=256:h=144:force_original_aspect_ratio=decrease]",
                "access-references=no", "autoload-files=no", "demuxer-lavf-o=protocol_whitelist=file",
                "demuxer-max-bytes=8MiB", "demuxer-max-back-bytes=1MiB", "cache=no"
            ];
            foreach (string option in options)
            {
                // Splitting at the first '=' lets values contain '=': "vf=lavfi=[...]" becomes
                // name "vf" and value "lavfi=[...]".
                int separator = option.IndexOf('=');
                string name = option[..separator], value = option[(separator + 1)..];
                int error = Native.mpv_set_option_string(handle, name, value);
                // Builds that do not know osc or ytdl skip them; any other failure aborts setup.
                if (error == Native.UnknownOption && name is "osc" or "ytdl") continue;
                Check(error, name);
            }
            Check(Native.mpv_initialize(handle), "thumbnail initialize");
            _handle = handle;
        }
        catch { Native.mpv_terminate_destroy(handle); throw; }
    }

    /// <summary>
    /// Reloads when the generation or the case-insensitively compared path differs. A ready file
    /// returns true at once; otherwise it waits up to 4 s for the first frame.
    /// </summary>
    private bool EnsureLoaded(Request request)
    {
        if (_loadedGeneration != request.Generation || !string.Equals(_loadedPath, request.Path, StringComparison.OrdinalIgnoreCase))
        {
            DrainEvents();
            _loadedPath = request.Path; _loadedGeneration = request.Generation; _fileLoaded = false; _fileReady = false;
            Command("loadfile", request.Path, "replace");
        }
        return _fileReady || WaitForFrame(request, loading: true, timeoutMilliseconds: 4000);
    }

    /// <summary>
    /// Polls mpv events in 25 ms slices until timeout or obsolescence. After loadfile, a
    /// PlaybackRestart counts only after FileLoaded; after a seek, only after a Seek event, so an
    /// earlier restart cannot satisfy it. An end-file with reason Error clears _loadedPath to force
    /// a reload and throws with mpv's error text, read at offset 4 of the event data.
    /// </summary>
    private bool WaitForFrame(Request request, bool loading, int timeoutMilliseconds)
    {
        long started = Stopwatch.GetTimestamp();
        bool seekHasFrame = false;
        while (!IsObsolete(request) && Stopwatch.GetElapsedTime(started).TotalMilliseconds < timeoutMilliseconds)
        {
            IntPtr evt = Native.mpv_wait_event(_handle, .025);
            if (evt == IntPtr.Zero) continue;
            NativeEvent item = Marshal.PtrToStructure<NativeEvent>(evt);
            if (item.Id == (int)EventId.FileLoaded) _fileLoaded = true;
            if (item.Id == (int)EventId.Seek) seekHasFrame = true;
            if (item.Id == (int)EventId.PlaybackRestart && (loading ? _fileLoaded : seekHasFrame))
            {
                _fileReady = true; return true;
            }
            if (item.Id == (int)EventId.EndFile && item.Data != IntPtr.Zero && Marshal.ReadInt32(item.Data) == (int)EventReason.Error)
            {
                _loadedPath = null; _fileReady = false;
                throw new InvalidOperationException(ErrorText(Marshal.ReadInt32(item.Data, 4)));
            }
            if (item.Id == (int)EventId.Shutdown) return false;
        }
        return false;
    }

    private void DrainEvents()
    {
        // Non-blocking reads of at most 256 queued events, stopping at the first empty slot.
        for (int i = 0; i < 256; i++)
        {
            IntPtr evt = Native.mpv_wait_event(_handle, 0);
            if (evt == IntPtr.Zero || Marshal.ReadInt32(evt) == (int)EventId.None) return;
        }
    }

    /// <summary>
    /// Requests a raw BGRA screenshot as an mpv map and reads w, h, stride, format and data from
    /// it. Non-BGRA frames and frames outside 1x1 to 320x180 return null. The node is freed in the
    /// finally, so the pixels must be copied out before returning.
    /// </summary>
    private Bitmap? ReadFrame()
    {
        NativeNode response = default;
        try
        {
            CommandWithResult(ref response, "screenshot-raw", "video", "bgra");
            if (response.Format != (int)NodeFormat.Map || response.Value.Pointer == IntPtr.Zero) return null;
            NativeNodeList values = Marshal.PtrToStructure<NativeNodeList>(response.Value.Pointer);
            if (values.Count is < 1 or > 32 || values.Values == IntPtr.Zero || values.Keys == IntPtr.Zero) return null;
            int width = 0, height = 0, stride = 0;
            NativeByteArray data = default;
            string? format = null;
            for (int i = 0; i < values.Count; i++)
            {
                string? key = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(values.Keys, i * IntPtr.Size));
                NativeNode node = Marshal.PtrToStructure<NativeNode>(IntPtr.Add(values.Values, i * Marshal.SizeOf<NativeNode>()));
                if (node.Format == (int)NodeFormat.Int64 && key == "w") width = checked((int)node.Value.Integer);
                else if (node.Format == (int)NodeFormat.Int64 && key == "h") height = checked((int)node.Value.Integer);
                else if (node.Format == (int)NodeFormat.Int64 && key == "stride") stride = checked((int)node.Value.Integer);
                else if (key == "format" && node.Format == (int)NodeFormat.String) format = Marshal.PtrToStringUTF8(node.Value.Pointer);
                else if (key == "data" && node.Format == (int)NodeFormat.ByteArray && node.Value.Pointer != IntPtr.Zero) data = Marshal.PtrToStructure<NativeByteArray>(node.Value.Pointer);
            }
            if (format != "bgra" || width is < 1 or > 320 || height is < 1 or > 180 || data.Data == IntPtr.Zero) return null;
            int rowLength = checked(width * 4);
            // Bounds check: width 256, height 144 and stride 1024 need 1024 × 143 + 1024 = 147456
            // bytes in the buffer.
            if (Math.Abs((long)stride) < rowLength || (ulong)(Math.Abs((long)stride) * (height - 1) + rowLength) > data.Length.ToUInt64()) return null;
            Bitmap bitmap = new(width, height, PixelFormat.Format32bppArgb);
            try
            {
                BitmapData target = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Rows go through a managed buffer because the source and bitmap strides can
                    // differ; Format32bppArgb stores bytes in BGRA order, so no channel swap is
                    // needed.
                    byte[] row = new byte[rowLength];
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(IntPtr.Add(data.Data, checked(y * stride)), row, 0, rowLength);
                        Marshal.Copy(row, 0, IntPtr.Add(target.Scan0, y * target.Stride), rowLength);
                    }
                }
                finally { bitmap.UnlockBits(target); }
                return bitmap;
            }
            catch { bitmap.Dispose(); throw; }
        }
        finally { Native.mpv_free_node_contents(ref response); }
    }

    /// <summary>
    /// Runs a command, discards its result and frees the result node.
    /// </summary>
    private void Command(params string[] arguments) { NativeNode result = default; try { CommandWithResult(ref result, arguments); } finally { Native.mpv_free_node_contents(ref result); } }
    /// <summary>
    /// Builds a null-terminated argv of UTF-8 strings for mpv_command_ret. Every string is freed in
    /// the finally, even after a partial build, because unset slots stay zero. Failures throw with
    /// the command name.
    /// </summary>
    private void CommandWithResult(ref NativeNode result, params string[] arguments)
    {
        IntPtr argv = Marshal.AllocHGlobal((arguments.Length + 1) * IntPtr.Size);
        IntPtr[] strings = new IntPtr[arguments.Length];
        try
        {
            for (int i = 0; i < arguments.Length; i++) { strings[i] = Marshal.StringToCoTaskMemUTF8(arguments[i]); Marshal.WriteIntPtr(argv, i * IntPtr.Size, strings[i]); }
            Marshal.WriteIntPtr(argv, arguments.Length * IntPtr.Size, IntPtr.Zero);
            Check(Native.mpv_command_ret(_handle, argv, ref result), arguments[0]);
        }
        finally
        {
            foreach (IntPtr ptr in strings) if (ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptr);
            Marshal.FreeHGlobal(argv);
        }
    }

    /// <summary>
    /// Returns the fallback when the property cannot be read or is not finite, for example
    /// "time-pos" before any frame.
    /// </summary>
    private double ReadDouble(string name, double fallback)
    {
        double value = 0;
        return Native.mpv_get_property(_handle, name, (int)NodeFormat.Double, ref value) >= 0 && double.IsFinite(value) ? value : fallback;
    }

    /// <summary>
    /// mpv reports failures as negative codes.
    /// </summary>
    private static void Check(int error, string operation)
    {
        if (error < 0) throw new InvalidOperationException($"{operation}: {ErrorText(error)}");
    }

    private static string ErrorText(int error)
    {
        IntPtr ptr = Native.mpv_error_string(error);
        return Marshal.PtrToStringUTF8(ptr) ?? $"error {error}";
    }
    /// <summary>
    /// Must be called under _gate; disposes only cached bitmaps, so clones already handed out stay
    /// usable.
    /// </summary>
    private void ClearCache() { foreach (CachedImage image in _lru) image.Image.Dispose(); _cache.Clear(); _lru.Clear(); }

    /// <summary>
    /// Repeated calls do nothing. Dispose wakes the worker and waits up to one second for it to
    /// destroy the mpv handle, without joining when it runs on the worker thread itself.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true; _stop = true; _pending?.Finish(null); _pending = null; ClearCache(); _wake.Set();
        }
        // The worker owns the active mpv handle; wait briefly for its own destruction.
        if (!ReferenceEquals(_worker, Thread.CurrentThread)) _worker.Join(TimeSpan.FromSeconds(1));
        GC.SuppressFinalize(this);
    }

    private sealed record CachedImage(long Key, Bitmap Image);

    /// <summary>
    /// One hover, carrying the path, generation and sequence it was issued under. Continuations run
    /// asynchronously so awaiting code does not run on the worker or under _gate.
    /// </summary>
    private sealed class Request
    {
        public Request(string path, long generation, long sequence, long key, double seconds, CancellationToken cancellationToken)
        {
            Path = path; Generation = generation; Sequence = sequence; Key = key; Seconds = seconds; CancellationToken = cancellationToken;
            Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        public string Path { get; }
        public long Generation { get; }
        public long Sequence { get; }
        public long Key { get; }
        public double Seconds { get; }
        public CancellationToken CancellationToken { get; }
        public TaskCompletionSource<Bitmap?> Completion { get; }
        public void Finish(Bitmap? result)
        {
            // A canceled token takes precedence, and a bitmap that cannot be delivered is disposed
            // instead of leaking.
            if (CancellationToken.IsCancellationRequested) { result?.Dispose(); Completion.TrySetCanceled(CancellationToken); return; }
            if (!Completion.TrySetResult(result)) result?.Dispose();
        }
    }

    private static class Native
    {
        private const string Library = "libmpv-2.dll";
        internal const int UnknownOption = -5;
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr mpv_create();
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void mpv_terminate_destroy(IntPtr handle);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_initialize(IntPtr handle);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_set_option_string(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr mpv_wait_event(IntPtr handle, double timeout);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_command_ret(IntPtr handle, IntPtr args, ref NativeNode result);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void mpv_free_node_contents(ref NativeNode node);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int mpv_get_property(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref double value);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr mpv_error_string(int error);
    }

    private enum EventId { None = 0, Shutdown = 1, EndFile = 7, FileLoaded = 8, Seek = 20, PlaybackRestart = 21 }
    private enum EventReason { Eof = 0, Stop = 2, Quit = 3, Error = 4, Redirect = 5 }
    private enum NodeFormat { None = 0, String = 1, Flag = 3, Int64 = 4, Double = 5, Map = 8, ByteArray = 9 }

    /// <summary>
    /// Union of the node value: the same eight bytes are read as an integer or as a pointer
    /// depending on the node's Format.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] private struct NativeValue { [FieldOffset(0)] public long Integer; [FieldOffset(0)] public IntPtr Pointer; }
    private struct NativeNode { public NativeValue Value; public int Format; }
    private struct NativeNodeList { public int Count; public IntPtr Values; public IntPtr Keys; }
    private struct NativeByteArray { public IntPtr Data; public nuint Length; }
    private struct NativeEvent { public int Id; public int Error; public ulong UserData; public IntPtr Data; }
}
