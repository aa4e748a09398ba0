/*
 * Keeps all player windows in one process. A new launch tries a named pipe first: it sends the
 * file path as one line and exits if the running copy answers "ok". Otherwise it opens its own
 * window and, in single-instance mode, listens on that pipe from a background thread. Each
 * received path is run synchronously on the UI thread. There Launch reuses the most recently
 * activated open window, or opens a new one if none is left. _windows is reordered on activation,
 * and the message loop ends when the last window closes.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using SytaTix.UI;

namespace SytaTix.Hosting;

public sealed class PlayerApplication
{
    private const int HandOverTimeoutMilliseconds = 500;
    private static readonly Size WindowOffset = new(32, 32);

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private readonly string _channelName;
    private readonly Func<string?, MainForm> _createWindow;
    private readonly Action<MainForm> _bringForward;
    private readonly bool _singleInstance;
    private readonly List<MainForm> _windows = []; // the window activated last comes last
    private readonly ApplicationContext _context = new();
    private readonly object _listenerGate = new();
    private NamedPipeServerStream? _listener;
    private bool _stopped;

    public PlayerApplication(string? channelName, Func<string?, MainForm>? createWindow, Action<MainForm>? bringForward, bool singleInstance)
    {
        // The default channel name includes the user name, so launches under different accounts
        // reach different pipes.
        _channelName = channelName ?? "SytaTix-" + Environment.UserName;
        _createWindow = createWindow ?? (file => new MainForm(file));
        _bringForward = bringForward ?? BringForward;
        _singleInstance = singleInstance;
    }

    /// <summary>
    /// Paths are made absolute here because the running copy that receives them may have a
    /// different working directory.
    /// </summary>
    public static string[] NormalizeArguments(string[] args) =>
        args.Where(argument => !string.IsNullOrWhiteSpace(argument)).Select(Path.GetFullPath).ToArray();

    public static void GrantForegroundToRunningCopy()
    {
        try
        {
            // Lets the already-running process take the foreground, so BringForward can activate
            // its window after a hand-over.
            AllowSetForegroundWindow(-1); // ASFW_ANY
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without user32 there is no foreground lock to lift.
        }
    }

    public void Run(string[] args)
    {
        string? file = args.FirstOrDefault();
        // A successful hand-over ends this process without showing any window.
        if (_singleInstance && TryHandOver(file))
        {
            return;
        }

        OpenWindow(file, null);
        if (_singleInstance)
        {
            // Created on the UI thread so that Send from the listener thread runs Launch on this
            // thread.
            var ui = new WindowsFormsSynchronizationContext();
            new Thread(() => Listen(ui)) { IsBackground = true, Name = "SytaTix launches" }.Start();
        }
        try
        {
            Application.Run(_context);
        }
        finally
        {
            // _stopped is set and the current pipe disposed under the same lock Listen uses to
            // publish each pipe. Either the listener sees _stopped before waiting, or its pending
            // WaitForConnection fails and the IsStopped filter ends the thread.
            lock (_listenerGate)
            {
                _stopped = true;
                _listener?.Dispose();
            }
        }
    }

    private bool TryHandOver(string? file)
    {
        using var channel = new NamedPipeClientStream(".", _channelName, PipeDirection.InOut);
        try
        {
            // With no copy listening, this times out after 500 ms, TryHandOver returns false and
            // this process starts normally.
            channel.Connect(HandOverTimeoutMilliseconds);
            var writer = new StreamWriter(channel, new UTF8Encoding(false)) { AutoFlush = true };
            // An empty line means "no file"; the listener turns it back into null.
            writer.WriteLine(file ?? string.Empty);
            // Only the exact reply "ok" counts; a closed pipe reads as null and gives false.
            return new StreamReader(channel, Encoding.UTF8).ReadLine() == "ok";
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
            return false;
        }
    }

    private void Listen(SynchronizationContext ui)
    {
        while (true)
        {
            try
            {
                using var channel = new NamedPipeServerStream(_channelName, PipeDirection.InOut, 1);
                lock (_listenerGate)
                {
                    if (_stopped) return;
                    _listener = channel;
                }
                channel.WaitForConnection();
                string? file = new StreamReader(channel, Encoding.UTF8).ReadLine();
                // Send blocks until Launch has finished, so "ok" is written only after the window
                // has handled the file.
                ui.Send(_ => Launch(string.IsNullOrEmpty(file) ? null : file), null);
                var writer = new StreamWriter(channel, new UTF8Encoding(false)) { AutoFlush = true };
                writer.WriteLine("ok");
            }
            catch (Exception) when (IsStopped())
            {
                // Once stopped, any failure, including one from the disposed pipe, ends the thread
                // instead of looping.
                return;
            }
            catch (IOException)
            {
                // A launch that hung up early; wait for the next one.
            }
        }
    }

    private bool IsStopped()
    {
        lock (_listenerGate) return _stopped;
    }

    private void Launch(string? file)
    {
        // Searches from the tail, which holds the most recent activation, and skips windows
        // already closing.
        MainForm? window = _windows.LastOrDefault(candidate => !candidate.IsClosingWindow);
        if (window is null)
        {
            OpenWindow(file, null);
            return;
        }
        if (file is not null)
        {
            window.OpenVideoFromLaunch(file);
        }
        _bringForward(window);
    }

    private void OpenWindow(string? file, MainForm? origin)
    {
        MainForm window = _createWindow(file);
        _windows.Add(window);
        window.Activated += (_, _) =>
        {
            // Moving the window to the end keeps the list ordered by last activation.
            _windows.Remove(window);
            _windows.Add(window);
        };
        window.NewWindowRequested += (_, _) => OpenWindow(null, window);
        window.FormClosed += (_, _) =>
        {
            _windows.Remove(window);
            // Closing the last window exits the message loop, so Run's finally block stops the
            // listener.
            if (_windows.Count == 0) _context.ExitThread();
        };
        window.Show();
        if (origin is not null)
        {
            // Cascades the new window from the one that asked for it, e.g. an origin at (100, 50)
            // places it at (132, 82).
            window.Location = origin.Location + WindowOffset;
        }
    }

    private static void BringForward(MainForm window)
    {
        if (window.WindowState == FormWindowState.Minimized)
        {
            window.WindowState = FormWindowState.Normal;
        }
        window.Activate();
    }
}
