/*
 * Each test hands Media.RunVerification a result file name, a verify flag and, for the two
 * playback checks, Media.Video, then requires the returned JSON to report Passed as true.
 */
using System.Text.Json;

namespace SytaTix.Tests;

public class VerificationCommandTests
{
    [Fact]
    public void VerifyChecksThePlaybackEngine() =>
        AssertPassed(Media.RunVerification("result.json", "--verify", Media.Video));

    [Fact]
    public void VerifyRepeatChecksTheSavedChoiceAndLooping() =>
        AssertPassed(Media.RunVerification("repeat-result.json", "--verify-repeat", Media.Video));

    [Fact]
    public void VerifyWindowsChecksWindowsAndLaunchRouting() =>
        AssertPassed(Media.RunVerification("window-result.json", "--verify-windows"));

    [Fact]
    public void VerifyInteractionChecksPreviewAndVolume() =>
        AssertPassed(Media.RunVerification("interaction-result.json", "--verify-interaction"));

    [Fact]
    public void VerifyLayoutChecksSizesAndIcons() =>
        AssertPassed(Media.RunVerification("layout-result.json", "--verify-layout"));

    /// <summary>
    /// A missing Passed property or a non-boolean value throws instead of failing the assertion; on
    /// failure the whole JSON result becomes the message.
    /// </summary>
    private static void AssertPassed(JsonElement result) =>
        Assert.True(result.GetProperty("Passed").GetBoolean(), result.ToString());
}
