/*
 * Covers two render-side lookups. The first matches a stored monitor target against the monitors
 * present, trying the device path, then the friendly name, then the device name; it also checks
 * monitor labels. The second builds a scene snapshot from a project. Per-surface callbacks supply
 * the frame source and any outgoing layer.
 */
using TaldeTra.Core.Model;
using TaldeTra.Core.Playback;
using TaldeTra.Render;

namespace TaldeTra.Tests;

// Jobs 13 and 15: which monitor the output goes to, and what a frame is drawn from.
public class RenderTests
{
    private static readonly MonitorInfo Main = new(@"\\.\DISPLAY1", 0, 0, 1920, 1080, true, "Dell U2720Q", "path-dell");
    private static readonly MonitorInfo ProjectorA = new(@"\\.\DISPLAY2", 1920, 0, 1280, 800, false, "Epson PJ", "path-a");
    private static readonly MonitorInfo ProjectorB = new(@"\\.\DISPLAY3", 3200, 0, 1280, 800, false, "Epson PJ", "path-b");
    /// <summary>
    /// The two projectors share a friendly name and a size, so only their paths and device names
    /// tell them apart.
    /// </summary>
    private static readonly MonitorInfo[] All = [Main, ProjectorA, ProjectorB];

    [Fact]
    public void ATargetResolvesByPathThenNameThenDeviceName()
    {
        // The device names moved around, but the path still finds the monitor.
        Assert.Same(ProjectorB, Monitors.Resolve(All, new MonitorTarget(@"\\.\DISPLAY2", "Epson PJ", "path-b")));
        // The name comparison ignores case, so a lower-case name finds Main when neither the path
        // nor the device name matches.
        Assert.Same(Main, Monitors.Resolve(All, new MonitorTarget(@"\\.\DISPLAY9", "dell u2720q", "gone")));
        // With the path gone, the shared name matches both projectors, and the device name picks
        // ProjectorA.
        Assert.Same(ProjectorA, Monitors.Resolve(All, new MonitorTarget(@"\\.\DISPLAY2", "Epson PJ", "gone")));
        // A matching name whose monitors lack the given device name resolves to nothing, rather
        // than falling back to DISPLAY1.
        Assert.Null(Monitors.Resolve(All, new MonitorTarget(@"\\.\DISPLAY1", "Epson PJ", "gone")));
        Assert.Same(ProjectorA, Monitors.Resolve(All, new MonitorTarget(@"\\.\display2")));
        // An unknown name blocks the match even though DISPLAY2 exists.
        Assert.Null(Monitors.Resolve(All, new MonitorTarget(@"\\.\DISPLAY2", "BenQ", "")));
        Assert.Null(Monitors.Resolve(All, MonitorTarget.None));
        // Empty fields on both sides must not count as a match.
        Assert.Null(Monitors.Resolve([Main with { FriendlyName = "", DevicePath = "" }], new MonitorTarget("", "", "")));
    }

    [Fact]
    public void MonitorLabelsTellIdenticalMonitorsApart()
    {
        Assert.Equal("Dell U2720Q – 1920 × 1080 (skærm 1, hovedskærm)", Main.Label);
        Assert.Equal("Skærm 2 – 1280 × 800 (trådløs)", (ProjectorA with { FriendlyName = "", IsWireless = true }).Label);
        // NumberOf keeps the digits after the device prefix and returns a string without that
        // prefix unchanged.
        Assert.Equal("12", MonitorInfo.NumberOf(@"\\.\DISPLAY12"));
        Assert.Equal("HDMI", MonitorInfo.NumberOf("HDMI"));
    }

    [Fact]
    public void ASnapshotLeavesHiddenSurfacesOutAndKeepsTheirNumbers()
    {
        var project = new Project();
        project.Output.TestPattern = TestPattern.Grid;
        for (int i = 0; i < 3; i++)
            project.Surfaces.Add(new Surface { MediaPath = $"{i}.png", Brightness = 0.5, FlipVertical = i == 2 });
        project.Surfaces[1].Visible = false;
        var asked = new List<Surface>();
        var transition = Transition.AtProgress(0.5);

        SceneSnapshot snapshot = SceneSnapshot.From(project,
            s => { asked.Add(s); return null; },
            s => new OutgoingLayer("old.png", null, transition));

        Assert.Equal(TestPattern.Grid, snapshot.TestPattern);
        // Hidden surface 2 is left out, yet the third surface keeps number 3 from its place in the
        // project list.
        Assert.Equal([1, 3], snapshot.Surfaces.Select(s => s.Number));
        // The frame-source callback is asked only about visible surfaces, in project order.
        Assert.Equal([project.Surfaces[0], project.Surfaces[2]], asked);
        SurfaceSnapshot last = snapshot.Surfaces[1];
        // Brightness is carried into the snapshot as a float.
        Assert.Equal(("2.png", 0.5f, true), (last.MediaPath, last.Brightness, last.FlipVertical));
        Assert.Same(transition, last.Outgoing!.Transition);
        Assert.Equal(TestPattern.None, SceneSnapshot.Empty.TestPattern);
    }
}
