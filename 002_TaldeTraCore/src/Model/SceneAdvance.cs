namespace TaldeTra.Core.Model;

/// <summary>Hvornår der skiftes videre til næste scene.</summary>
public enum SceneAdvance
{
    /// <summary>
    /// Fixed numbers keep stored values meaning the same if members are reordered.
    /// </summary>
    WhenFinished = 0,
    AfterSeconds = 1,
    Manual = 2
}
