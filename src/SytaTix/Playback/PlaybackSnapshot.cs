namespace SytaTix.Playback;

/// <summary>
/// Immutable playback status payload.
/// </summary>
public sealed record PlaybackSnapshot(
    bool IsLoaded,
    bool IsPaused,
    bool IsSeeking,
    double Position,
    double Duration,
    double Speed,
    double Volume,
    bool IsMuted,
    string FileName,
    string? Error = null);
