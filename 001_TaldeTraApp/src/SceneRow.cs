/*
 * Summarises a scene for the library list, naming the media files the scene assigns to the given
 * surfaces.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaldeTra.Core.Model;

namespace TaldeTra.App;

/// <summary>One row of the scene library, with its media summarised.</summary>
public sealed record SceneRow(int Number, Scene Scene, IReadOnlyList<Surface> Surfaces)
{
    public string Name => Scene.Name;

    public string MediaText
    {
        get
        {
            // Surfaces without a media entry in the scene are skipped, and names keep the order of
            // Surfaces.
            var media = Surfaces
                .Select(s => Scene.Media.GetValueOrDefault(s.Id))
                .Where(p => p is not null)
                .Select(p => Path.GetFileName(p!))
                .ToList();
            // If no surface has media, the row shows the test pattern label.
            return media.Count == 0 ? "Testmønster" : string.Join("  ·  ", media);
        }
    }
}
