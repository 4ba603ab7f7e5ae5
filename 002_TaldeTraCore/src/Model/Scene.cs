namespace TaldeTra.Core.Model;

/// <summary>
/// One scene: what happens on every surface at the same moment. <see cref="Media"/> maps a
/// surface id to the file it plays in this scene: a surface with no entry plays nothing while the
/// scene is up, which is also how a scene with no entries blacks the stage out.
/// </summary>
public sealed class Scene
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Scene";
    /// <summary>
    /// A JSON null here is replaced with an empty map at load.
    /// </summary>
    public Dictionary<Guid, string> Media { get; set; } = new();
}
