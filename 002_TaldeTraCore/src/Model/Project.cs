namespace TaldeTra.Core.Model;

/// <summary>
/// The project as a whole: every scene, plus the parts of a surface that aren't tied
/// to one scene (where it's pointed on the stage, where it's shown).
///
/// <see cref="Scenes"/> is the source of truth for what each surface shows, and
/// <see cref="Surface.MediaPath"/> is a mirror of the active one, filled in at load.
/// A project without scenes keeps its media path as saved
/// (<see cref="Persistence.ProjectFile.Deserialize(string)"/>).
/// </summary>
public sealed class Project
{
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// Deserialization keeps this initializer when the file has no formatVersion.
    /// </summary>
    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public string Name { get; set; } = "Nyt projekt";
    public OutputSettings Output { get; set; } = new();
    public List<Surface> Surfaces { get; set; } = [];
    public List<Scene> Scenes { get; set; } = [];
    /// <summary>
    /// May name a scene that no longer exists; Deserialize replaces it with the first scene, or
    /// null.
    /// </summary>
    public Guid? ActiveSceneId { get; set; }
    /// <summary>
    /// The shared Default instance is init-only and is replaced rather than edited.
    /// </summary>
    public SceneSettings SceneSettings { get; set; } = SceneSettings.Default;
}

public sealed class OutputSettings
{
    /// <summary>
    /// The test image shown instead of a surface's own media while comparing monitors. Saved with the
    /// project: it's a property of the setup, not of this sitting.
    /// </summary>
    public TestPattern TestPattern { get; set; }
    public string MonitorDeviceName { get; set; } = "";
    public string MonitorName { get; set; } = "";
    public string MonitorPath { get; set; } = "";
}
