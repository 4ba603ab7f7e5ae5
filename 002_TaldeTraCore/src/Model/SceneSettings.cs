namespace TaldeTra.Core.Model;

public sealed record SceneSettings
{
    // Limits for Seconds.
    public const double MinSeconds = 1;
    /// <summary>
    /// A day at most, which keeps TimeSpan.FromSeconds far from overflowing.
    /// </summary>
    public const double MaxSeconds = 86400; // A day.

    public SceneOrder Order { get; init; }
    public SceneAdvance Advance { get; init; }

    // How long a scene stays up, in seconds.
    public double Seconds { get; init; } = 30;

    public bool Independent { get; init; }

    /// <summary>
    /// How long a crossfade between scenes lasts, in seconds: every scene change uses it
    /// rather than cutting. 0 cuts on the spot.
    /// </summary>
    public const double MaxFadeSeconds = 10;
    /// <summary>
    /// Clamped to 0..10 on load; NaN or infinity falls back to 0.5 rather than to a cut.
    /// </summary>
    public double FadeSeconds { get; init; } = 0.5;

    /// <summary>
    /// What a new project starts with.
    /// </summary>
    public static SceneSettings Default { get; } = new();

    /// <summary>
    /// Pins the stored values back into the range the rest of the program assumes, so a project file
    /// carrying a value that was never valid — hand-edited, or saved by a build that allowed more or
    /// something other than a finite number — can't reach normal playback as a zero-length transition
    /// or a <c>TimeSpan</c> overflow.
    /// </summary>
    public SceneSettings Normalized() => this with
    {
        FadeSeconds = double.IsFinite(FadeSeconds) ? Math.Clamp(FadeSeconds, 0, MaxFadeSeconds) : 0.5,
        // A value outside the enum has no way of playing, and would silently do the other thing while
        // the project file said something else.
        Order = Enum.IsDefined(Order) ? Order : SceneOrder.Sequential,
        Advance = Enum.IsDefined(Advance) ? Advance : SceneAdvance.WhenFinished,
        Seconds = double.IsFinite(Seconds) ? Math.Clamp(Seconds, MinSeconds, MaxSeconds) : Default.Seconds,
    };
}
