using SytaTix.Hosting;
using SytaTix.Playback;
using SytaTix.UI;

namespace SytaTix.Tests;

[CollectionDefinition("player")]
public sealed class PlayerCollection : ICollectionFixture<PlayerFixture>;

/// <summary>
/// The program as Program.Main joins it: a PlayerApplication on its own UI thread, started with no file.
/// Windows[0] stays the untouched start window; Windows[1], opened by its new-window request, plays the videos.
/// </summary>
public sealed class PlayerFixture : IDisposable
{
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _started = new();
    private Control? _marshal;

    public PlayerFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        _thread = new Thread(() =>
        {
            _marshal = new Control();
            _marshal.CreateControl();
            new PlayerApplication("SytaTix-" + User, file =>
            {
                var window = new MainForm(file);
                Windows.Add(window);
                window.Shown += (_, _) => _started.Set();
                return window;
            }, null, true).Run([]);
        }) { IsBackground = true };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        Assert.True(_started.Wait(TimeSpan.FromSeconds(60)), "the first window did not open");
        Ui(() => Media.Call(Windows[0], "RequestNewWindow"));
        Until(() => Windows.Count == 2 && Windows[1].Visible);
    }

    public string DataHome { get; } = Media.NewFolder("data");
    public string User { get; } = "sytatix-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    public List<MainForm> Windows { get; } = [];
    public MainForm Player => Windows[1];

    public T Ui<T>(Func<T> action) => (T)_marshal!.Invoke(action);
    public void Ui(Action action) => _marshal!.Invoke(action);
    public void Later(Action action) => _marshal!.BeginInvoke(action);

    public void Until(Func<bool> condition, string? what = null, double seconds = 20)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!Ui(condition))
        {
            if (clock.Elapsed.TotalSeconds > seconds) Assert.Fail($"Timed out waiting for {what ?? "the window"}: {Ui(() => Media.Field<Label>(Player, "_statusLabel").Text)}");
            Thread.Sleep(50);
        }
    }

    public PlaybackSnapshot Engine(MainForm window) => Media.Field<MpvPlayer>(window, "_player").GetSnapshot();
    public PlaybackSnapshot? Shown(MainForm window) => Media.Field<PlaybackSnapshot?>(window, "_snapshot");

    public void Activate(MainForm window)
    {
        Ui(window.Activate);
        Until(() => Form.ActiveForm == window, "activation");
    }

    /// <summary>A key pressed and released, as Mono's message loop hands it to the window's filter.</summary>
    public void Press(MainForm window, Keys key) => Ui(() => Key(window, key, up: false) | Key(window, key, up: true));

    public bool Key(MainForm window, Keys key, bool up)
    {
        // Mono sets the previous-state bit (30) on every key-down, and bits 30 and 31 on a key-up.
        var message = Message.Create(window.Handle, up ? 0x101 : 0x100, (IntPtr)key, (IntPtr)(up ? unchecked((int)0xC0000001) : 0x40000001));
        return window.PreFilterMessage(ref message);
    }

    /// <summary>The player window with the 40 s test video loaded at 1x, unmuted, paused at the given time.</summary>
    public void PausedAt(double seconds)
    {
        Activate(Player);
        if (Engine(Player).FileName != Path.GetFileName(Media.Video) || !Engine(Player).IsLoaded)
        {
            Ui(() => Player.OpenVideoFromLaunch(Media.Video));
        }
        Until(() => Shown(Player)?.IsLoaded == true && Engine(Player).FileName == Path.GetFileName(Media.Video) && Engine(Player).Duration > 39, "the test video");
        MpvPlayer engine = Media.Field<MpvPlayer>(Player, "_player");
        engine.SetPause(true);
        engine.SetSpeed(1);
        engine.SetMute(false);
        engine.SeekAbsolute(seconds);
        Until(() => Near(Engine(Player), seconds) && !Engine(Player).IsSeeking && Shown(Player)!.IsPaused, $"pause at {seconds}");
    }

    public static bool Near(PlaybackSnapshot snapshot, double seconds, double tolerance = 0.01) =>
        Math.Abs(snapshot.Position - seconds) < tolerance;

    public void Dispose()
    {
        Ui(() =>
        {
            foreach (var window in Windows.ToArray()) window.Close();
        });
        _thread.Join(TimeSpan.FromSeconds(20));
    }
}
