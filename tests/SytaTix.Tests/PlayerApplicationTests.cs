using SytaTix.Hosting;
using static SytaTix.Tests.Media;

namespace SytaTix.Tests;

[Collection("player")]
public class PlayerApplicationTests(PlayerFixture app)
{
    [Fact]
    public void LaunchWhileRunningOpensTheFileInTheLastActivatedWindowAndExits()
    {
        app.Activate(app.Player);
        using var launch = StartProgram(Path.GetFileName(ShortVideo), Folder, app.User);
        Assert.True(launch.WaitForExit(30_000), "the second copy kept running");
        Assert.Equal(0, launch.ExitCode);
        app.Until(() => Field<string?>(app.Player, "_requestedFile") == ShortVideo, "the handed-over file");
        Assert.Null(app.Ui(() => Field<string?>(app.Windows[0], "_requestedFile")));
    }

    [Fact]
    public void NormalizeArgumentsResolvesFilesHereAndDropsBlanks()
    {
        string here = Environment.CurrentDirectory;
        Assert.Equal(
            [Path.Combine(here, "会議 1.mp4"), Path.GetFullPath(Path.Combine(here, "..", "b.mkv")), "/videos/c.mp4"],
            PlayerApplication.NormalizeArguments(["会議 1.mp4", " ", "", "../b.mkv", "/videos/c.mp4"]));
    }
}
