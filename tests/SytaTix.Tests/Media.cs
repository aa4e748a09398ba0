using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SytaTix.Tests;

/// <summary>Test videos made with ffmpeg at test time, and the built program beside the tests.</summary>
internal static class Media
{
    private static readonly Lazy<string> Videos = new(() =>
    {
        string folder = NewFolder("media");
        Ffmpeg($"-f lavfi -i testsrc=rate=30:size=320x240:duration=40 -f lavfi -i sine=duration=40 -c:v libx264 -pix_fmt yuv420p -g 30 -c:a aac -shortest \"{Path.Combine(folder, "テスト.mp4")}\"");
        Ffmpeg($"-f lavfi -i testsrc2=rate=30:size=320x240:duration=20 -c:v libx264 -pix_fmt yuv420p \"{Path.Combine(folder, "二本目.mp4")}\"");
        File.WriteAllText(Path.Combine(folder, "not-a-video.mp4"), "This is not a video.");
        return folder;
    });

    public static string Folder => Videos.Value;
    public static string Video => Path.Combine(Folder, "テスト.mp4");
    public static string ShortVideo => Path.Combine(Folder, "二本目.mp4");
    public static string NotAVideo => Path.Combine(Folder, "not-a-video.mp4");

    public static string NewFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sytatix-tests", Guid.NewGuid().ToString("N"), name)).FullName;

    /// <summary>Starts SytaTix.exe under Mono the way a user does, with its settings kept in a test folder.</summary>
    public static Process StartProgram(string arguments, string? workingDirectory = null, string? user = null)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SytaTix.exe")}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory ?? Folder,
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = NewFolder("data");
        if (user is not null) start.EnvironmentVariables["USER"] = user;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static JsonElement RunVerification(string resultFile, params string[] arguments)
    {
        string output = NewFolder("result");
        using var process = StartProgram(string.Join(" ", arguments.Append(output).Select(argument => $"\"{argument}\"")));
        Assert.True(process.WaitForExit(180_000), "the verification did not finish");
        return JsonDocument.Parse(File.ReadAllText(Path.Combine(output, resultFile))).RootElement;
    }

    public static T Field<T>(object instance, string name) =>
        (T)instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(instance)!;

    public static object? Call(object instance, string name, params object?[] arguments) =>
        instance.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(instance, arguments);

    private static void Ffmpeg(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y " + arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
