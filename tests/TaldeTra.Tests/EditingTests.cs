using TaldeTra.Core.Editing;
using TaldeTra.Core.Geometry;
using TaldeTra.Core.Model;

namespace TaldeTra.Tests;

// Jobs 3, 4, 5, 8, 9, 15 and 16: edits on the open project, each undone as one step.
public class EditingTests
{
    private readonly ProjectDocument _document = new();

    [Fact]
    public void UndoAndRedoFollowTheSavedVersion()
    {
        using var temp = new TempFolder();
        Surface surface = _document.AddSurface();
        Assert.True(_document.IsDirty);
        _document.Save(Path.Combine(temp.Path, "p.vwarp"));
        Assert.False(_document.IsDirty);

        _document.SetName(surface, "Væg");
        Assert.True(_document.IsDirty);
        Assert.True(_document.History.Undo());
        Assert.False(_document.IsDirty);
        Assert.Equal("Surface 1", surface.Name);
        Assert.True(_document.History.Redo());
        Assert.True(_document.IsDirty);
        Assert.Equal("Væg", surface.Name);

        _document.History.Undo();
        _document.History.Undo();
        Assert.Empty(_document.Project.Surfaces);
        Assert.True(_document.IsDirty);
        Assert.False(_document.History.Undo());
    }

    [Fact]
    public void TheHistoryLimitDropsTheOldest()
    {
        var history = new History { Limit = 2 };
        var values = new List<int>();
        for (int i = 1; i <= 3; i++)
        {
            int value = i;
            history.Execute(new Edit($"{i}", () => values.Add(value), () => values.Remove(value)));
        }

        Assert.True(history.Undo());
        Assert.True(history.Undo());
        Assert.False(history.Undo());
        Assert.Equal([1], values);
    }

    [Fact]
    public void SurfacesAreAddedDuplicatedRemovedAndChanged()
    {
        Surface first = _document.AddSurface();
        Surface second = _document.AddSurface();
        Assert.Equal(["Surface 1", "Surface 2"], _document.Project.Surfaces.Select(s => s.Name));
        Assert.Equal(0.28, second.Corners.TopLeft.X, 9);
        Assert.Equal(0.4, second.Corners.TopRight.X - second.Corners.TopLeft.X, 9);

        _document.RemoveSurface(first);
        Assert.Equal([second], _document.Project.Surfaces);
        _document.History.Undo();
        Assert.Equal([first, second], _document.Project.Surfaces);

        _document.SetVisible(first, false);
        Assert.False(first.Visible);
        _document.SetFlip(first, true, true);
        Assert.True(first.FlipHorizontal && first.FlipVertical);
        _document.History.Undo();
        Assert.False(first.FlipHorizontal || first.FlipVertical);

        _document.MoveSurface(first, 5);
        Assert.Equal([second, first], _document.Project.Surfaces);
        _document.History.Undo();
        Assert.Equal([first, second], _document.Project.Surfaces);
    }

    [Fact]
    public void ADuplicateTakesTheSourcesMediaIntoItsScenes()
    {
        Surface source = _document.AddSurface();
        _document.SetMedia(source, "a.png");
        Scene withSource = _document.AddScene();
        Scene without = new() { Name = "Tom" };
        _document.Project.Scenes.Add(without);

        Surface copy = _document.DuplicateSurface(source);

        Assert.Equal([source, copy], _document.Project.Surfaces);
        Assert.Equal("Surface 1 kopi", copy.Name);
        Assert.Equal(source.Corners.Translate(new Vec2(0.03, 0.03)), copy.Corners);
        Assert.Equal("a.png", withSource.Media[copy.Id]);
        Assert.False(without.Media.ContainsKey(copy.Id));
        _document.History.Undo();
        Assert.Equal([source], _document.Project.Surfaces);
        Assert.False(withSource.Media.ContainsKey(copy.Id));
    }

    [Fact]
    public void CornerEditsAreOneStepEach()
    {
        Surface surface = _document.AddSurface();
        Quad start = surface.Corners;
        _document.SetCorners(surface, start.Translate(new Vec2(0.1, 0)));

        Quad before = surface.Corners;
        surface.Corners = before.WithCorner(0, new Vec2(0, 0));
        surface.Corners = before.WithCorner(0, new Vec2(0.1, 0.1));
        _document.CommitCornerDrag(surface, before, "Træk hjørne");

        Assert.Equal("Træk hjørne", _document.History.UndoName);
        _document.History.Undo();
        Assert.Equal(before, surface.Corners);
        _document.History.Undo();
        Assert.Equal(start, surface.Corners);
        long version = _document.History.Version;
        _document.CommitCornerDrag(surface, start, "Intet");
        Assert.Equal(version, _document.History.Version);
    }

    [Fact]
    public void MediaWithoutScenesGoesOnTheSurface()
    {
        Surface surface = _document.AddSurface();
        _document.SetMedia(surface, "a.png");
        Assert.Equal("a.png", surface.MediaPath);
        _document.History.Undo();
        Assert.Null(surface.MediaPath);
    }

    [Fact]
    public void MediaUndoneAfterASceneChangeWritesTheSceneItWasMadeIn()
    {
        Surface surface = _document.AddSurface();
        Scene first = _document.AddScene();
        Scene second = _document.AddScene();
        _document.SetMedia(surface, "b.png");
        Assert.Equal("b.png", second.Media[surface.Id]);
        Assert.Null(first.Media[surface.Id]);

        _document.ActivateScene(first);
        _document.History.Undo();

        Assert.Null(second.Media[surface.Id]);
        Assert.Null(surface.MediaPath);
        _document.History.Redo();
        Assert.Equal("b.png", second.Media[surface.Id]);
        Assert.Null(surface.MediaPath);

        // A file that is only shown is still stored in the scene when it is chosen.
        _document.ShowMedia(surface, "a.png");
        _document.SetMedia(surface, "a.png");
        Assert.Equal("a.png", first.Media[surface.Id]);
        _document.History.Undo();
        Assert.Null(first.Media[surface.Id]);
        Assert.Null(surface.MediaPath);
    }

    [Fact]
    public void ANewSceneTakesTheMediaShownAndBecomesActive()
    {
        Surface surface = _document.AddSurface();
        _document.SetMedia(surface, "a.png");
        Scene first = _document.AddScene();

        Scene second = _document.AddScene();

        Assert.Equal("Scene 2", second.Name);
        Assert.Equal(second.Id, _document.Project.ActiveSceneId);
        Assert.Equal("a.png", second.Media[surface.Id]);
        _document.History.Undo();
        Assert.Equal([first], _document.Project.Scenes);
        Assert.Equal(first.Id, _document.Project.ActiveSceneId);
        _document.History.Undo();
        Assert.Null(_document.Project.ActiveSceneId);
        Assert.Equal("a.png", surface.MediaPath);
    }

    [Fact]
    public void FilesAreSpreadOverTheVisibleSurfacesASceneARound()
    {
        Surface a = _document.AddSurface();
        Surface hidden = _document.AddSurface();
        Surface b = _document.AddSurface();
        _document.SetVisible(hidden, false);

        IReadOnlyList<Scene> scenes = _document.AddScenesFromFiles(["1.png", "2.png", "3.png"]);

        Assert.Equal(2, scenes.Count);
        Assert.Equal(("1.png", "2.png"), (scenes[0].Media[a.Id], scenes[0].Media[b.Id]));
        Assert.Equal("3.png", scenes[1].Media[a.Id]);
        Assert.Null(scenes[1].Media[b.Id]);
        Assert.False(scenes[0].Media.ContainsKey(hidden.Id));
        Assert.Equal(scenes[0].Id, _document.Project.ActiveSceneId);
        Assert.Equal("1.png", a.MediaPath);
        _document.History.Undo();
        Assert.Empty(_document.Project.Scenes);
        Assert.Null(a.MediaPath);
    }

    [Fact]
    public void ScenesAreRemovedRenamedMovedAndPicked()
    {
        Surface surface = _document.AddSurface();
        IReadOnlyList<Scene> scenes = _document.AddScenesFromFiles(["1.png", "2.png", "3.png"]);
        _document.ActivateScene(scenes[2]);
        long version = _document.History.Version;

        _document.ActivateScene(scenes[1]);
        Assert.Equal(version, _document.History.Version);
        Assert.Equal("2.png", surface.MediaPath);

        _document.RemoveScene(scenes[1]);
        Assert.Equal(scenes[2].Id, _document.Project.ActiveSceneId);
        Assert.Equal("3.png", surface.MediaPath);
        _document.RemoveScene(scenes[2]);
        Assert.Equal(scenes[0].Id, _document.Project.ActiveSceneId);
        _document.History.Undo();
        _document.History.Undo();
        Assert.Equal(scenes, _document.Project.Scenes);
        Assert.Equal(scenes[1].Id, _document.Project.ActiveSceneId);

        _document.RenameScene(scenes[0], "Åbning");
        Assert.Equal("Åbning", scenes[0].Name);
        _document.MoveScene(scenes[0], 5);
        Assert.Equal([scenes[1], scenes[2], scenes[0]], _document.Project.Scenes);
        _document.History.Undo();
        Assert.Equal(scenes, _document.Project.Scenes);
    }

    [Fact]
    public void SceneSettingsAreNormalisedAndEqualOnesMakeNoEdit()
    {
        _document.SetSceneSettings(new SceneSettings { Seconds = 1e9, FadeSeconds = -1, Advance = (SceneAdvance)9 }, "Indstillinger");

        Assert.Equal(SceneSettings.MaxSeconds, _document.Project.SceneSettings.Seconds);
        Assert.Equal(0, _document.Project.SceneSettings.FadeSeconds);
        Assert.Equal(SceneAdvance.WhenFinished, _document.Project.SceneSettings.Advance);
        long version = _document.History.Version;
        _document.SetSceneSettings(new SceneSettings { Seconds = 1e10, FadeSeconds = -2 }, "Igen");
        Assert.Equal(version, _document.History.Version);
    }

    [Fact]
    public void OutputAndLevelEditsAreOneStepEach()
    {
        Surface surface = _document.AddSurface();
        _document.SetTestPattern(TestPattern.Grid);
        Assert.Equal(TestPattern.Grid, _document.Project.Output.TestPattern);
        _document.SetOutputMonitor(@"\\.\DISPLAY2", "Projektor", "sti");
        _document.History.Undo();
        Assert.Equal(("", "", ""), (_document.Project.Output.MonitorDeviceName, _document.Project.Output.MonitorName, _document.Project.Output.MonitorPath));
        _document.History.Undo();
        Assert.Equal(TestPattern.None, _document.Project.Output.TestPattern);

        _document.SetBrightness(surface, 3);
        _document.SetContrast(surface, -1);
        Assert.Equal((1.0, 0.0), (surface.Brightness, surface.Contrast));
        _document.SetPlayback(surface, new PlaybackSettings { Speed = 0 }, "Hastighed");
        Assert.Equal(PlaybackSettings.MinSpeed, surface.Playback.Speed);

        double before = surface.Brightness;
        surface.Brightness = 0.2;
        surface.Brightness = 0.4;
        _document.CommitDrag("Lysstyrke", v => surface.Brightness = v, before, surface.Brightness);
        _document.History.Undo();
        Assert.Equal(1, surface.Brightness);
    }
}
