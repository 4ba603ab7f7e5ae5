using System.Text.Json;
using System.Text.Json.Serialization;
using TaldeTra.Core.Geometry;
using TaldeTra.Core.Model;

namespace TaldeTra.Core.Persistence;

public sealed class ProjectFileException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Reads and writes project files. Loading is strict about version and tolerant about content:
/// references to media that has moved are kept as-is instead of guessed at, because a wrong guess
/// would be written back to disk.
/// </summary>
public static class ProjectFile
{
    public const string Extension = ".vwarp";

    public static string Serialize(Project project)
        => JsonSerializer.Serialize(project, Options);

    public static Project Deserialize(string json)
    {
        Project? project;
        try
        {
            project = JsonSerializer.Deserialize<Project>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new ProjectFileException("Projektfilen kan ikke læses. Den er beskadiget eller ikke en TaldeTra-fil.", ex);
        }

        if (project is null) throw new ProjectFileException("Projektfilen er tom.");
        // Refused rather than loaded, because properties this version doesn't know would be
        // dropped silently and lost on the next save.
        if (project.FormatVersion > Project.CurrentFormatVersion)
            throw new ProjectFileException($"Projektet er gemt med en nyere udgave af TaldeTra (format {project.FormatVersion}). Opdatér programmet for at åbne det.");
        // A file with no formatVersion keeps the property's initializer and loads as current; only
        // an explicit value below 1 reaches this.
        if (project.FormatVersion < 1) throw new ProjectFileException("Projektfilen mangler et gyldigt formatnummer.");

        // Stamped so the next save writes the current format.
        project.FormatVersion = Project.CurrentFormatVersion;
        // An explicit JSON null overrides the property initializers, so these are filled in again.
        project.Output ??= new OutputSettings();
        project.Surfaces ??= [];
        foreach (var surface in project.Surfaces)
        {
            surface.Playback = (surface.Playback ?? PlaybackSettings.Default).Normalized();
            // Invalid meshes and masks, and nulls that JSON lets through, are dropped rather than kept.
            if (surface.Mesh is { IsValid: false }) surface.Mesh = null;
            // Nulls are filtered out before IsValid is read, so a null entry can't throw.
            surface.Masks = (surface.Masks ?? [])
                .Where(m => m is not null && m.IsValid)
                .Select(m => m.With(m.Points.Select(Mask.Clamp).ToArray()))
                .ToArray();
            // Out-of-range values are clamped; NaN and infinity fall back to Surface's defaults of
            // 0 and 1.
            surface.Brightness = double.IsFinite(surface.Brightness) ? Math.Clamp(surface.Brightness, -1, 1) : 0;
            surface.Contrast = double.IsFinite(surface.Contrast) ? Math.Clamp(surface.Contrast, 0, 2) : 1;
        }

        project.Scenes ??= [];
        project.SceneSettings = (project.SceneSettings ?? SceneSettings.Default).Normalized();
        foreach (var scene in project.Scenes) scene.Media ??= new();

        // A missing or stale active id falls back to the first scene; with no scenes it stays null
        // and saved media paths are kept.
        var active = project.Scenes.FirstOrDefault(s => s.Id == project.ActiveSceneId) ?? project.Scenes.FirstOrDefault();
        project.ActiveSceneId = active?.Id;
        if (active is not null)
            foreach (var surface in project.Surfaces)
                surface.MediaPath = active.Media.GetValueOrDefault(surface.Id);

        return project;
    }

    /// <summary>
    /// Overwrites <paramref name="path"/> atomically, keeping the previous version as `.bak`
    /// so a crash part way through the write can't lose the project.
    /// </summary>
    public static void Save(Project project, string path)
    {
        var json = Serialize(project);

        var temp = path + ".tmp";
        // A .tmp left over from an earlier failed save is overwritten.
        File.WriteAllText(temp, json);
        // File.Replace needs an existing target, so the first save moves the file instead.
        if (File.Exists(path))
            File.Replace(temp, path, path + ".bak");
        else
            File.Move(temp, path);
    }

    /// <summary>
    /// A copy of the project on disk rather than the place it is currently open from: writes
    /// under a temporary name and then moves it over, so cancelling or failing part way leaves
    /// any file that was already there intact.
    /// </summary>
    public static void SaveCopy(Project project, string path)
    {
        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so there is nothing to create.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var temp = path + ".tmp";
        File.WriteAllText(temp, Serialize(project));
        // Overwrites any existing copy and, unlike Save, keeps no .bak.
        File.Move(temp, path, true);
    }

    public static Project Load(string path)
    {
        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (IOException ex)
        {
            throw new ProjectFileException("Projektfilen kan ikke åbnes: " + ex.Message, ex);
        }
        return Deserialize(json);
    }

    /// <summary>
    /// Property and enum names are written in camelCase, so renaming either changes the file
    /// format.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
