/*
 * Checks project persistence through ProjectDocument and ProjectFile. A save followed by an open
 * must restore every edited setting, and a second save keeps the previous file as a .bak.
 * Malformed or missing files raise ProjectFileException, and loading clamps or drops values out of
 * range. An autosave copy reopens as the original document with unsaved changes. Files live in a
 * temporary folder that each test disposes of.
 */
using TaldeTra.Core.Editing;
using TaldeTra.Core.Geometry;
using TaldeTra.Core.Model;
using TaldeTra.Core.Persistence;

namespace TaldeTra.Tests;

// Jobs 2 and 17: project files, autosave and recovery.
public class ProjectFileTests
{
    [Fact]
    public void SaveThenOpenGivesTheSameProject()
    {
        using var temp = new TempFolder();
        var document = new ProjectDocument();
        Surface surface = document.AddSurface();
        document.SetCorners(surface, surface.Corners.WithCorner(2, new Vec2(0.9, 0.8)));
        document.SetMesh(surface, MeshWarp.Identity(4, 4).WithPoint(6, new Vec2(0.3, 0.2)), "Mesh");
        document.SetMasks(surface, [Mask.Rectangle("Maske 1")], "Ny maske");
        document.SetMedia(surface, "a.png");
        // The new scene becomes the active one and records the surface's media path by surface Id,
        // as the asserts on the reopened project show.
        Scene scene = document.AddScene();
        document.SetSceneSettings(new SceneSettings { Order = SceneOrder.Random, Advance = SceneAdvance.AfterSeconds, Seconds = 12, FadeSeconds = 2 }, "Indstillinger");
        document.SetPlayback(surface, new PlaybackSettings { Loop = false, Speed = 2, StartSeconds = 3 }, "Afspilning");
        document.SetOutputMonitor(@"\\.\DISPLAY2", "Projektor", "path");
        string path = Path.Combine(temp.Path, "p.vwarp");

        document.Save(path);
        ProjectDocument opened = ProjectDocument.Open(path);

        // A freshly opened document counts as unchanged and remembers the path it was read from.
        Assert.False(opened.IsDirty);
        Assert.Equal(path, opened.FilePath);
        Surface loaded = Assert.Single(opened.Project.Surfaces);
        Assert.Equal(surface.Id, loaded.Id);
        Assert.Equal(surface.Corners, loaded.Corners);
        Assert.Equal(surface.Mesh!.Points, loaded.Mesh!.Points);
        Assert.Equal(surface.Masks[0].Points, loaded.Masks[0].Points);
        Assert.Equal("a.png", loaded.MediaPath);
        Assert.Equal(surface.Playback, loaded.Playback);
        Assert.Equal(scene.Id, opened.Project.ActiveSceneId);
        Assert.Equal("a.png", opened.Project.Scenes[0].Media[surface.Id]);
        Assert.Equal(document.Project.SceneSettings, opened.Project.SceneSettings);
        Assert.Equal(@"\\.\DISPLAY2", opened.Project.Output.MonitorDeviceName);
        Assert.Equal("Projektor", opened.Project.Output.MonitorName);
    }

    [Fact]
    public void ASecondSaveKeepsTheFirstAsBak()
    {
        using var temp = new TempFolder();
        var document = new ProjectDocument();
        string path = Path.Combine(temp.Path, "p.vwarp");
        document.Save(path);
        string first = File.ReadAllText(path);
        document.AddSurface();

        document.Save(path);

        // The second save leaves the first file's exact text in the .bak file and no .tmp file
        // behind.
        Assert.Equal(first, File.ReadAllText(path + ".bak"));
        Assert.Single(ProjectFile.Load(path).Surfaces);
        Assert.False(File.Exists(path + ".tmp"));
    }

    /// <summary>
    /// Format versions 0 and 2, truncated JSON and a bare null must all surface as
    /// ProjectFileException, not as a parser error or a null project.
    /// </summary>
    [Theory]
    [InlineData("{\"formatVersion\": 2}")]
    [InlineData("{\"formatVersion\": 0}")]
    [InlineData("{\"surfaces\": [")]
    [InlineData("null")]
    public void UnreadableFilesAreRefused(string json)
        => Assert.Throws<ProjectFileException>(() => ProjectFile.Deserialize(json));

    /// <summary>
    /// A random GUID as the file name under the temp folder gives a path that does not exist.
    /// </summary>
    [Fact]
    public void AMissingFileIsRefused()
        => Assert.Throws<ProjectFileException>(() => ProjectFile.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vwarp")));

    [Fact]
    public void LoadingPullsValuesBackIntoRange()
    {
        Guid surfaceId = Guid.NewGuid(), sceneId = Guid.NewGuid();
        // The $$ raw string makes {{…}} the interpolation holes, so single braces stay literal
        // JSON. The text has no formatVersion, and it still loads. 1e400 lies outside the range of
        // a double.
        string json = $$"""
        {
          "surfaces": [{
            "id": "{{surfaceId}}",
            "brightness": 5, "contrast": 1e400,
            "playback": { "speed": 8, "startSeconds": -2 },
            "mesh": { "columns": 2, "rows": 2, "points": [{ "x": 0, "y": 0 }] },
            "masks": [
              { "points": [{ "x": -1, "y": 0.5 }, { "x": 2, "y": 0.5 }, { "x": 0.5, "y": 3 }] },
              { "points": [{ "x": 0, "y": 0 }, { "x": 1, "y": 0 }] },
              null
            ]
          }],
          "scenes": [{ "id": "{{sceneId}}", "media": { "{{surfaceId}}": "b.mp4" } }],
          "activeSceneId": "{{Guid.NewGuid()}}",
          "sceneSettings": { "seconds": 0, "fadeSeconds": 1e400 }
        }
        """;

        Project project = ProjectFile.Deserialize(json);

        Surface surface = project.Surfaces[0];
        // Brightness 5 and the out-of-range contrast both end up at 1, speed 8 is cut to MaxSpeed,
        // and the negative start becomes 0.
        Assert.Equal(1, surface.Brightness);
        Assert.Equal(1, surface.Contrast);
        Assert.Equal(PlaybackSettings.MaxSpeed, surface.Playback.Speed);
        Assert.Equal(0, surface.Playback.StartSeconds);
        // A 2 × 2 mesh needs 3 × 3 = 9 points but lists only one, so the mesh is dropped.
        Assert.Null(surface.Mesh);
        Mask mask = Assert.Single(surface.Masks);
        // The three-point mask survives with each point clamped into the unit square, while the
        // two-point mask and the null entry are removed.
        Assert.Equal([new Vec2(0, 0.5), new Vec2(1, 0.5), new Vec2(0.5, 1)], mask.Points);
        // An active scene Id that matches no scene falls back to the only scene, whose media then
        // fills the surface's MediaPath.
        Assert.Equal(sceneId, project.ActiveSceneId);
        Assert.Equal("b.mp4", surface.MediaPath);
        // Seconds of 0 rise to MinSeconds, and the out-of-range fade length becomes 0.5.
        Assert.Equal(SceneSettings.MinSeconds, project.SceneSettings.Seconds);
        Assert.Equal(0.5, project.SceneSettings.FadeSeconds);
    }

    [Fact]
    public void AutosaveCopyIsRecoveredUnderTheOriginalPathAndDirty()
    {
        using var temp = new TempFolder();
        var document = new ProjectDocument();
        string original = Path.Combine(temp.Path, "p.vwarp");
        document.Save(original);
        document.AddSurface();
        string copy = Path.Combine(temp.Path, "autosave", "p.vwarp");

        // The test never creates the autosave folder, so SaveCopy has to make it.
        document.SaveCopy(copy);
        ProjectDocument recovered = ProjectDocument.OpenRecovered(copy, original);

        Assert.Single(recovered.Project.Surfaces);
        Assert.Equal(original, recovered.FilePath);
        // The recovered document carries the copy's surface but the original path and a dirty
        // flag, while the original file on disk still has no surfaces.
        Assert.True(recovered.IsDirty);
        Assert.Empty(ProjectFile.Load(original).Surfaces);
    }
}
