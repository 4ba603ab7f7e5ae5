/*
 * Decodes a video file on a dedicated background thread and hands the most recent frame to
 * consumers through a double-buffered, version-stamped exchange. The constructor starts the thread
 * at once. Run opens the decoder and paces frames against a stopwatch clock scaled by the playback
 * speed, and Publish fills the back buffer and swaps it to the front under a lock. Callers poll
 * TryRead with the last version they saw. Settings, Hold and Restart are picked up by the loop on
 * its next pass, and Dispose signals the loop to stop and waits briefly for it.
 */
using TaldeTra.Core.Model;
using TaldeTra.Core.Playback;
using System.Diagnostics;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TaldeTra.Media;

public sealed class VideoPlayer : IFrameSource, IDisposable
{
    private readonly string _path;
    private readonly bool _allowHardware;
    private readonly Thread _thread;
    private volatile PlaybackSettings _settings;
    private volatile bool _hold;
    private volatile bool _stop;
    /// <summary>
    /// Kept as an int so Interlocked.Exchange can both set it and consume it atomically; 1 means a
    /// restart is pending.
    /// </summary>
    private int _restartRequested;
    private int _width;
    private int _height;
    /// <summary>
    /// Zero means nothing has been published yet; each swap in Publish increments it.
    /// </summary>
    private long _version;
    private volatile FrameSourceState _state;
    private volatile string? _error;
    private double _position;
    private double _duration;
    private volatile bool _hardware;
    private volatile bool _ended;
    private readonly object _frameLock = new();
    /// <summary>
    /// The front buffer is only touched under _frameLock. The back buffer is filled by the decoding
    /// thread outside the lock and then swapped in.
    /// </summary>
    private byte[] _front = Array.Empty<byte>();
    private byte[] _back = Array.Empty<byte>();

    public static event Action<string, Exception>? UnexpectedFailure;

    public VideoPlayer(string path, PlaybackSettings settings, bool allowHardware = true)
    {
        _path = path;
        _settings = settings.Normalized();
        _allowHardware = allowHardware;
        _thread = new Thread(Run)
        {
            Name = "TaldeTra video: " + Path.GetFileName(path),
            IsBackground = true
        };
        _thread.Start();
    }

    public string FilePath => _path;
    public FrameSourceState State => _state;
    public string? Error => _error;
    public double Position => Volatile.Read(ref _position);
    public double Duration => Volatile.Read(ref _duration);
    public int Width => Volatile.Read(ref _width);
    public int Height => Volatile.Read(ref _height);
    public bool IsHardwareAccelerated => _hardware;
    public bool HasEnded => _ended;

    public PlaybackSettings Settings
    {
        get => _settings;
        set => _settings = value.Normalized();
    }

    public bool Hold
    {
        get => _hold;
        set => _hold = value;
    }

    public void Restart() => Interlocked.Exchange(ref _restartRequested, 1);

    /// <summary>
    /// Returns false until a first frame exists or when the caller already holds the current
    /// version. The buffer stays pinned and the lock stays held during the callback, so the pointer
    /// is valid only inside reader, and a slow reader delays the next swap. The stride is always
    /// width times 4.
    /// </summary>
    public unsafe bool TryRead(ref long version, FrameReader reader)
    {
        lock (_frameLock)
        {
            if (_version == 0 || _version == version)
            {
                return false;
            }

            fixed (byte* bytes = _front)
            {
                reader((nint)bytes, _width, _height, _width * 4);
            }

            version = _version;
            return true;
        }
    }

    public void Dispose()
    {
        _stop = true;

        // Joining from the decoding thread itself would deadlock, so it only sets the flag in that
        // case. Otherwise it waits up to three seconds and ignores whether the thread finished.
        if (!ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _ = _thread.Join(3000);
        }
    }

    private void Run()
    {
        VideoDecoder? decoder = null;

        try
        {
            decoder = new VideoDecoder(_path, _allowHardware);
            Volatile.Write(ref _duration, decoder.Duration);

            var frameDuration = 1d / decoder.FrameRate;
            var applied = _settings;
            var start = StartFor(applied, decoder);
            if (start > 0)
            {
                decoder.Seek(start);
            }

            var watch = Stopwatch.StartNew();
            var basePosition = start;
            var baseTicks = 0L;
            var paused = applied.Paused || _hold;

            // Media time of the clock. For example, with basePosition 10, half a second elapsed
            // since the last Rebase and speed 2, it gives 11. While paused it stays frozen at
            // basePosition.
            double Now()
                => paused
                    ? basePosition
                    : basePosition + (watch.ElapsedTicks - baseTicks) / (double)Stopwatch.Frequency * applied.Speed;

            void Rebase(double position)
            {
                basePosition = position;
                baseTicks = watch.ElapsedTicks;
            }

            var havePending = false;
            var needFrame = true;
            var endOfStream = false;
            double pendingTime = 0;
            // Media time of the last frame shown or dropped. It decides when the final frame has
            // been on screen for a full frame period.
            var pendingWallClock = start;
            var lateFrames = 0;

            while (!_stop)
            {
                var wanted = _settings;
                // A restart request or a changed StartSeconds both force a seek back to the start
                // position.
                var forceSeek = Interlocked.Exchange(ref _restartRequested, 0) == 1 ||
                                wanted.StartSeconds != applied.StartSeconds;
                var wantedPaused = wanted.Paused || _hold;

                if (wanted.Speed != applied.Speed || wantedPaused != paused)
                {
                    // The clock is read before paused and applied change, so the position stays
                    // continuous across a speed or pause change.
                    var now = Now();
                    paused = wantedPaused;
                    applied = wanted;
                    Rebase(now);
                }

                applied = wanted;

                if (forceSeek)
                {
                    start = StartFor(applied, decoder);
                    decoder.Seek(start);
                    Rebase(start);
                    havePending = false;
                    endOfStream = false;
                    _ended = false;
                    // The first frame after a seek is published immediately, regardless of its
                    // timestamp.
                    needFrame = true;
                    pendingWallClock = start;
                }

                if (!havePending && !endOfStream)
                {
                    if (decoder.ReadFrame(out pendingTime))
                    {
                        havePending = true;
                    }
                    else
                    {
                        endOfStream = true;
                    }
                }

                if (endOfStream)
                {
                    var finish = pendingWallClock + frameDuration;
                    var now = Now();

                    // Without looping, the loop keeps idling rather than exiting, so a later
                    // Restart or start change can still seek and resume.
                    if (!applied.Loop)
                    {
                        _ended = true;
                        Thread.Sleep(10);
                        continue;
                    }

                    if (!paused && now >= finish)
                    {
                        decoder.Seek(start);
                        // The overshoot is carried into the new pass, capped at one frame. For
                        // example, with frameDuration 0.04 and now 0.1 past finish, the clock
                        // restarts at start + 0.04.
                        Rebase(start + Math.Min(now - finish, frameDuration));
                        endOfStream = false;
                        pendingWallClock = start;
                    }
                    else
                    {
                        Thread.Sleep(paused ? 10 : 1);
                    }

                    continue;
                }

                if (needFrame)
                {
                    Publish(decoder, pendingTime);
                    Rebase(pendingTime);
                    havePending = false;
                    needFrame = false;
                    pendingWallClock = pendingTime;
                    continue;
                }

                if (paused)
                {
                    Thread.Sleep(10);
                    continue;
                }

                var due = Now() - pendingTime;
                if (due < 0)
                {
                    // The media-time gap is divided by speed to give wall seconds. It sleeps 5 ms
                    // above 5 ms, 1 ms above 1.5 ms, and otherwise sleeps 0 just to yield.
                    var waitSeconds = -due / applied.Speed;
                    Thread.Sleep(waitSeconds > 0.005 ? 5 : waitSeconds > 0.0015 ? 1 : 0);
                    continue;
                }

                // More than a second behind, the clock jumps to the frame instead of catching up.
                // Otherwise it drops frames that are over two periods late, but only ten in a row;
                // then one is published and the counter resets.
                if (due > 1)
                {
                    Rebase(pendingTime);
                }
                else if (due > 2 * frameDuration && lateFrames < 10)
                {
                    lateFrames++;
                    havePending = false;
                    pendingWallClock = pendingTime;
                    continue;
                }

                Publish(decoder, pendingTime);
                lateFrames = 0;
                havePending = false;
                pendingWallClock = pendingTime;
            }
        }
        catch (MediaException exception)
        {
            // Decoder errors keep their own message.
            _error = exception.Message;
            _state = FrameSourceState.Failed;
        }
        catch (Exception exception)
        {
            // Any other exception is reported with its type name and raised through the static
            // UnexpectedFailure event.
            _error = "Videoen stoppede uventet: " + exception.GetType().Name + ": " + exception.Message;
            _state = FrameSourceState.Failed;
            UnexpectedFailure?.Invoke(_path, exception);
        }
        finally
        {
            // The decoder is released on the decoding thread however the loop ends.
            decoder?.Dispose();
        }
    }

    private static double StartFor(PlaybackSettings settings, VideoDecoder decoder)
    {
        // Keeps the start at least two frame periods before the end, e.g. 10 s at 25 fps clamps to
        // 9.92. A duration of zero or less means no upper limit.
        var max = decoder.Duration > 0 ? Math.Max(0, decoder.Duration - 2 / decoder.FrameRate) : double.MaxValue;

        return Math.Min(settings.StartSeconds, max);
    }

    private unsafe void Publish(VideoDecoder decoder, double time)
    {
        var w = decoder.Width;
        var h = decoder.Height;
        var needed = w * h * 4;

        // Reallocates only when the frame size changes, so steady playback reuses the two buffers.
        if (_back.Length != needed)
        {
            _back = new byte[needed];
        }

        fixed (byte* bytes = _back)
        {
            decoder.CopyFrameTo(bytes, w * 4);
        }

        // Buffers, dimensions and version change together under the lock, so TryRead never pairs a
        // buffer with stale dimensions.
        lock (_frameLock)
        {
            var spare = _back;
            _back = _front;
            _front = spare;
            _width = w;
            _height = h;
            _version++;
        }

        // Written after the swap and outside the lock, so Position may briefly lag behind the
        // visible frame.
        Volatile.Write(ref _position, time);
        _hardware = decoder.IsHardwareAccelerated;
        _state = FrameSourceState.Ready;
    }
}
