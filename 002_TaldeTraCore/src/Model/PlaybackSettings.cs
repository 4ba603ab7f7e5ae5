namespace TaldeTra.Core.Model;

/// <summary>
/// How a surface's media plays: whether it loops, how fast it moves on, where a clip begins, and
/// whether it is paused.
/// </summary>
public sealed record PlaybackSettings
{
    /// <summary>
    /// Speed is clamped on load, so 8 becomes 4 and 0 becomes 0.1.
    /// </summary>
    public const double MinSpeed = 0.1;
    public const double MaxSpeed = 4;

    public bool Loop { get; init; } = true;
    public double Speed { get; init; } = 1;
    public double StartSeconds { get; init; }
    public bool Paused { get; init; }

    /// <summary>
    /// One shared instance that every surface starts with; its init-only properties mean no surface
    /// can change it for the others.
    /// </summary>
    public static PlaybackSettings Default { get; } = new();

    /// <summary>
    /// A clean copy of this, in range and without the values a project file can be edited to contain:
    /// a speed outside the allowed range is pulled back into it, a negative start becomes zero, and NaN
    /// or infinity falls back to the defaults.
    /// </summary>
    public PlaybackSettings Normalized() => this with
    {
        Speed = double.IsFinite(Speed) ? Math.Clamp(Speed, MinSpeed, MaxSpeed) : 1,
        StartSeconds = double.IsFinite(StartSeconds) ? Math.Max(0, StartSeconds) : 0,
    };
}
