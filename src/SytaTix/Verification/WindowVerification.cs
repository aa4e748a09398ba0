using System.Reflection;
using System.Text.Json;
using SytaTix.Hosting;
using SytaTix.UI;

namespace SytaTix.Verification;

internal static class WindowVerification
{
    internal static void Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<CheckResult>();
        var windows = new List<MainForm>();
        var broughtForward = new List<MainForm>();
        string channel = "SytaTix-verify-" + Guid.NewGuid().ToString("N");
        string? error = null;

        void Check(string name, bool passed) => checks.Add(new CheckResult(name, passed));

        void Save() => File.WriteAllText(Path.Combine(directory, "window-result.json"), JsonSerializer.Serialize(new
        {
            Passed = error is null && checks.Count > 0 && checks.All(check => check.Passed),
            CoverageBoundary = "Real PlayerApplication and MainForm windows off-screen, launches handed over the named pipe by a second PlayerApplication on its own channel; bringing forward is recorded.",
            Checks = checks,
            Error = error
        }, new JsonSerializerOptions { WriteIndented = true }));

        async System.Threading.Tasks.Task VerifyAsync()
        {
            string first = Launchable(directory, "最初の起動.mp4");
            string second = Launchable(directory, "二回目の起動.mp4");
            string third = Launchable(directory, "三回目の起動.mp4");

            Check("start_opens_one_window", windows.Count == 1 && windows[0].Visible && RequestedFile(windows[0]) is null);
            MainForm a = windows[0];
            InvokeMember(a, "RequestNewWindow");
            Check("new_window_request_opens_second_window", windows.Count == 2 && windows[1].Visible);
            MainForm b = windows[1];
            Check("new_window_is_empty", RequestedFile(b) is null);

            await ActivateAsync(a);
            await HandOverAsync(channel, first);
            Check("launch_opens_in_last_activated_window", RequestedFile(a) == first && RequestedFile(b) is null);
            Check("launch_brings_that_window_forward", broughtForward.LastOrDefault() == a);

            await ActivateAsync(b);
            await HandOverAsync(channel, second);
            Check("launch_follows_activation_to_other_window", RequestedFile(b) == second && RequestedFile(a) == first);

            b.Close();
            await HandOverAsync(channel, third);
            Check("launch_after_close_goes_to_remaining_window", RequestedFile(a) == third && windows.Count == 2);
            a.Close();
        }

        var application = new PlayerApplication(channel, file =>
        {
            var window = new MainForm(file)
            {
                IsLayoutVerification = true,
                ShowInTaskbar = false,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                Location = new System.Drawing.Point(-32000, -32000)
            };
            windows.Add(window);
            if (windows.Count == 1)
            {
                window.Shown += (_, _) => window.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await VerifyAsync();
                    }
                    catch (Exception exception)
                    {
                        error = exception.ToString();
                        foreach (var open in windows.ToArray()) open.Close();
                    }
                }));
            }
            return window;
        }, broughtForward.Add, true);

        using var watchdog = new System.Threading.Timer(_ =>
        {
            error = "Run did not end after the last window closed";
            Save();
            Environment.Exit(1);
        }, null, TimeSpan.FromMinutes(2), System.Threading.Timeout.InfiniteTimeSpan);
        application.Run([]);
        watchdog.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        Check("closing_last_window_ends_run", windows.All(window => window.IsDisposed));
        Save();
    }

    private static string Launchable(string directory, string name)
    {
        string path = Path.Combine(directory, name);
        File.WriteAllText(path, "A launch target; the window names it whether or not it plays.");
        return path;
    }

    private static async System.Threading.Tasks.Task ActivateAsync(MainForm window)
    {
        var activated = new System.Threading.Tasks.TaskCompletionSource<bool>();
        EventHandler handler = (_, _) => activated.TrySetResult(true);
        window.Activated += handler;
        window.Activate();
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        window.Activated -= handler;
    }

    // A second copy of the program: it hands its file over the channel and returns.
    private static System.Threading.Tasks.Task HandOverAsync(string channel, string file) =>
        System.Threading.Tasks.Task.Run(() => new PlayerApplication(channel, null, null, true).Run([file]))
            .WaitAsync(TimeSpan.FromSeconds(10));

    private static string? RequestedFile(MainForm window) =>
        (string?)typeof(MainForm).GetField("_requestedFile", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window);

    private static void InvokeMember(object instance, string name) =>
        instance.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(instance, null);

    private sealed record CheckResult(string Name, bool Passed);
}
