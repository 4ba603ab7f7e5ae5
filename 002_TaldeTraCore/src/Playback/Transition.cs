using System.Diagnostics;

namespace TaldeTra.Core.Playback;

/// <summary>
/// A fade running over wall-clock time. Created the moment a transition is asked for, but started only
/// once the incoming scene is actually up behind it: a wait for a network share must not be charged for
/// the whole fade. Read <see cref="HasStarted"/> before assuming the clock is running.
/// </summary>
public sealed class Transition
{
    /// <summary>
    /// A Stopwatch timestamp; 0 means the clock has not started.
    /// </summary>
    private long _start;
    /// <summary>
    /// -1 means there is no fixed progress. AtProgress clamps its value to 0..1, so any fixed value
    /// is at least 0.
    /// </summary>
    private readonly double _fixedProgress = -1;

    /// <summary>
    /// A negative length becomes 0 and is treated as an instant cut once started.
    /// </summary>
    public Transition(double seconds) => Seconds = Math.Max(0, seconds);

    private Transition(double seconds, double fixedProgress) : this(seconds) => _fixedProgress = fixedProgress;

    /// <summary>
    /// A transition that is already <paramref name="progress"/> of the way through, without needing a
    /// render loop to advance it.
    /// </summary>
    public static Transition AtProgress(double progress) => new(1, Math.Clamp(progress, 0, 1));

    public double Seconds { get; }

    /// <summary>
    /// Whether <see cref="Start"/> has been called. Before then <see cref="Progress"/> is 0 and stays 0,
    /// even for a fade of zero seconds, so <see cref="IsComplete"/> is false until the clock runs;
    /// callers must check this rather than <see cref="IsComplete"/>.
    /// </summary>
    public bool HasStarted => _fixedProgress >= 0 || Volatile.Read(ref _start) != 0;

    /// <summary>
    /// Begins the clock if it hasn't already. The first call wins: every display asks equally late, so
    /// the fade is timed from whichever one noticed first rather than from the slowest.
    /// </summary>
    public void Start() => Interlocked.CompareExchange(ref _start, Stopwatch.GetTimestamp(), 0);

    public double Progress
    {
        get
        {
            if (_fixedProgress >= 0) return _fixedProgress;
            var start = Volatile.Read(ref _start);
            if (start == 0) return 0;
            // A zero-length fade completes as soon as it starts, and this also avoids dividing by
            // zero.
            if (Seconds <= 0) return 1;
            // For example, 0.25 s into a 0.5 s fade gives 0.5.
            return Math.Clamp(Stopwatch.GetElapsedTime(start).TotalSeconds / Seconds, 0, 1);
        }
    }

    public bool IsComplete => Progress >= 1;
}
