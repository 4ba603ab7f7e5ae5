using System;

namespace TaldeTra.Core.Playback;

/// <summary>
/// The pointer is valid only while the delegate runs; copy the pixels before returning.
/// </summary>
public delegate void FrameReader(IntPtr bgra, int width, int height, int stride);

public enum FrameSourceState
{
    Loading,
    Ready,
    Failed,
}

/// <summary>Producer side of the one-slot presentation contract. The producer publishes
/// a read-only BGRA view of the current frame and a monotonically increasing version;
/// the presenter compares versions to decide when to blit. Readers are short
/// synchronous copies — no publication, no retained reference.</summary>
public interface IFrameSource
{
    FrameSourceState State { get; }
    string? Error { get; }

    /// <summary>Invokes reader with the current frame's BGRA view and its version, but
    /// only if version differs from the value passed in (then advances it). Returns
    /// false if up to date or no frame exists; the read is synchronous and the buffer
    /// pointer is not retained after return.</summary>
    bool TryRead(ref long version, FrameReader reader);
}
