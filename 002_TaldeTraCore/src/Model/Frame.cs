using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldeTra.Core.Model;

public enum TestPattern
{
    /// <summary>
    /// Listed first, so an unset or default value means no pattern.
    /// </summary>
    None,
    Grid,
}

/// <summary>
/// Playback order for a scene.
/// </summary>
public enum SceneOrder
{
    Sequential,
    Random,
}
