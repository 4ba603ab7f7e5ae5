/*
 * Drives a PlaybackEngine from a ProjectDocument. Each Sync compares the project's surfaces with
 * what the engine holds. A visible surface whose media is an existing video gets a player, which
 * is replaced when the file changes and dropped when the surface is hidden. A changed file keeps
 * the old picture as an outgoing layer for a fade, which Tick advances and then clears. Background
 * player state is awaited by polling.
 */
using TaldeTra.Core.Editing;
using TaldeTra.Core.Model;
using TaldeTra.Core.Playback;
using TaldeTra.Media;

namespace TaldeTra.Tests;

// Jobs 11 and 12: players per surface, and the crossfade when a surface's file changes.
public class PlaybackTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with an empty
    /// document.
    /// </summary>
    private readonly ProjectDocument _document = new();

    private static void WaitFor(Func<bool> condition)
    {
        // Polls up to 500 times at 10 ms each, about five seconds, then asserts once more, so a
        // timeout fails the test instead of hanging it.
        for (int i = 0; i < 500 && !condition(); i++)
            Thread.Sleep(10);
        Assert.True(condition());
    }

    [Fact]
    public void AVisibleSurfaceWithAnExistingVideoGetsAPlayer()
    {
        using var temp = new TempFolder();
        using var engine = new PlaybackEngine();
        Surface surface = _document.AddSurface();
        _document.SetMedia(surface, temp.File("a.mp4"));

        engine.Sync(_document.Project);

        VideoPlayer player = engine.PlayerFor(surface)!;
        Assert.Same(player, engine.SourceFor(surface));
        // FFmpeg 7.1 is not on these machines: the player fails, and counts as finished.
        WaitFor(() => player.State == FrameSourceState.Failed);
        Assert.Equal(FFmpegLibrary.Problem, player.Error);
        // A failed player counts as finished and as not moving, so AllFinished turns true even
        // though nothing played.
        Assert.True(engine.AllFinished);
        Assert.False(engine.IsAnythingMoving);

        // An upper-case extension still counts as video, and a new file gets a new player rather
        // than reusing the old one.
        _document.SetMedia(surface, temp.File("b.MOV"));
        engine.Sync(_document.Project);
        Assert.NotSame(player, engine.PlayerFor(surface));
        _document.SetVisible(surface, false);
        engine.Sync(_document.Project);
        Assert.Null(engine.PlayerFor(surface));
        Assert.False(engine.HasPlayers);
    }

    [Fact]
    public void ImagesAndMissingFilesGetNoPlayer()
    {
        using var temp = new TempFolder();
        using var engine = new PlaybackEngine();
        Surface image = _document.AddSurface();
        Surface missing = _document.AddSurface();
        _document.SetMedia(image, temp.File("a.png"));
        _document.SetMedia(missing, Path.Combine(temp.Path, "væk.mp4"));

        engine.Sync(_document.Project);

        Assert.False(engine.HasPlayers);
        // With no players at all, AllFinished stays false.
        Assert.False(engine.AllFinished);
        Assert.True(PlaybackEngine.IsVideoFile("klip.MKV"));
        Assert.False(PlaybackEngine.IsVideoFile("billede.jpg"));
        Assert.False(PlaybackEngine.IsVideoFile(null));
    }

    [Fact]
    public void AChangedFileFadesFromTheOldOne()
    {
        using var temp = new TempFolder();
        using var engine = new PlaybackEngine();
        Surface surface = _document.AddSurface();
        string before = temp.File("a.png");
        _document.SetMedia(surface, before);
        engine.Sync(_document.Project, fadeSeconds: 0.05);
        // The first media on a surface has nothing to fade from.
        Assert.Null(engine.OutgoingFor(surface));

        _document.SetMedia(surface, temp.File("b.png"));
        engine.Sync(_document.Project, fadeSeconds: 0.05);

        PlaybackEngine.Outgoing outgoing = engine.OutgoingFor(surface)!;
        Assert.Equal(before, outgoing.MediaPath);
        Assert.False(outgoing.Transition.HasStarted);
        // The first Tick starts the fade and returns false. Once the 0.05 s have passed, Tick
        // returns true and the outgoing layer is gone.
        Assert.False(engine.Tick());
        Assert.True(outgoing.Transition.HasStarted);
        WaitFor(() => outgoing.Transition.IsComplete);
        Assert.True(engine.Tick());
        Assert.Null(engine.OutgoingFor(surface));
        Assert.False(engine.HasTransitions);
    }

    [Fact]
    public void WithoutAFadeOrAnOldPictureThereIsNoTransition()
    {
        using var temp = new TempFolder();
        using var engine = new PlaybackEngine();
        Surface surface = _document.AddSurface();
        // This Sync sees no media, so the later change to a.png has no old picture to fade from.
        engine.Sync(_document.Project, fadeSeconds: 1);
        _document.SetMedia(surface, temp.File("a.png"));
        engine.Sync(_document.Project, fadeSeconds: 1);
        Assert.Null(engine.OutgoingFor(surface));

        _document.SetMedia(surface, temp.File("b.png"));
        // A fade of zero seconds makes no outgoing layer, even though an old picture exists.
        engine.Sync(_document.Project, fadeSeconds: 0);
        Assert.Null(engine.OutgoingFor(surface));
    }

    [Fact]
    public void TransitionProgress()
    {
        var transition = new Transition(0);
        Assert.Equal(0, transition.Progress);
        Assert.False(transition.IsComplete);
        transition.Start();
        // A zero-length transition is complete as soon as it starts, but not before.
        Assert.True(transition.IsComplete);

        Assert.Equal(0.25, Transition.AtProgress(0.25).Progress);
        // AtProgress clamps 3 down to 1 and counts even progress 0 as started.
        Assert.Equal(1, Transition.AtProgress(3).Progress);
        Assert.True(Transition.AtProgress(0).HasStarted);
    }
}
