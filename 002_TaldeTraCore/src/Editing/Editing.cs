using TaldeTra.Core.Geometry;
using TaldeTra.Core.Model;
using TaldeTra.Core.Persistence;

namespace TaldeTra.Core.Editing;

/// <summary>
/// Én redigering. <see cref="Apply"/> gentager den; <see cref="Revert"/> gør den om.
/// </summary>
public interface IEdit
{
    string Name { get; }
    void Apply();
    void Revert();
}

/// <summary>
/// En redigering bygget af to lukninger, så hver handling kun beskriver ændringen — ikke hvordan
/// den vendes om. Værdierne, den flytter, ligger i lukningen.
/// </summary>
public sealed class Edit : IEdit
{
    private readonly Action apply;
    private readonly Action revert;

    public Edit(string name, Action apply, Action revert)
    {
        this.apply = apply;
        this.revert = revert;
        Name = name;
    }

    public string Name { get; }
    public void Apply() => apply();
    public void Revert() => revert();

    /// <summary>Skriv en værdi ned og husk hvilken den var — den almindelige «skift et tal»-handling.</summary>
    public static Edit Set<T>(string name, Action<T> setter, T oldValue, T newValue)
        => new(name, () => setter(newValue), () => setter(oldValue));
}

/// <summary>
/// Tilbage og frem for hele projektet. Holder selve redigeringerne — tilbage betyder altså den
/// handling, der sidst blev gjort.
/// </summary>
public sealed class History
{
    /// <summary>
    /// _done and _doneVersions, and _undone and _undoneVersions, are parallel lists and must always
    /// change together.
    /// </summary>
    private readonly List<IEdit> _done = new();
    private readonly List<IEdit> _undone = new();
    /// <summary>
    /// Numbers are never reused, so a new edit after an undo gets a fresh number that cannot match
    /// an older saved one.
    /// </summary>
    private long _nextVersion = 1;
    private readonly List<long> _doneVersions = new();
    private readonly List<long> _undoneVersions = new();

    /// <summary>De ældste kastes væk, så et langt redigeringsforløb ikke vokser uden grænse i hukommelsen.</summary>
    public int Limit { get; init; } = 500;

    public event Action? Changed;

    public bool CanUndo => _done.Count > 0;
    public bool CanRedo => _undone.Count > 0;
    public string? UndoName => CanUndo ? _done[^1].Name : null;
    public string? RedoName => CanRedo ? _undone[^1].Name : null;

    /// <summary>
    /// Nummeret på den senest udførte redigering, eller 0. Tilbage og frem følger redigeringen,
    /// så man kommer tilbage til samme tal.
    /// </summary>
    public long Version => _doneVersions.Count > 0 ? _doneVersions[^1] : 0;

    public void Execute(IEdit edit)
    {
        // Apply runs first. If it throws, nothing is recorded and the redo stack is kept.
        edit.Apply();
        Record(edit);
    }

    /// <summary>
    /// Bogfører noget der allerede skete, uden at udføre det igen.
    /// </summary>
    public void Record(IEdit edit)
    {
        _done.Add(edit);
        _doneVersions.Add(_nextVersion++);
        // A new edit makes the redo branch unreachable.
        _undone.Clear();
        _undoneVersions.Clear();
        // Only the oldest entry is dropped, so Version, which is the top entry, is unchanged. Undo
        // just can no longer go back past that point.
        if (_done.Count > Limit)
        {
            _done.RemoveAt(0);
            _doneVersions.RemoveAt(0);
        }
        Changed?.Invoke();
    }

    public bool Undo()
    {
        if (!CanUndo)
        {
            return false;
        }
        IEdit edit = _done[^1];
        // Revert runs before the lists move, so if it throws, the edit stays on the done stack.
        edit.Revert();
        _undone.Add(edit);
        // The number travels with the edit, so redo brings back exactly the same Version.
        _undoneVersions.Add(_doneVersions[^1]);
        _done.RemoveAt(_done.Count - 1);
        _doneVersions.RemoveAt(_doneVersions.Count - 1);
        Changed?.Invoke();
        return true;
    }

    public bool Redo()
    {
        if (!CanRedo)
        {
            return false;
        }
        IEdit edit = _undone[^1];
        edit.Apply();
        _done.Add(edit);
        _doneVersions.Add(_undoneVersions[^1]);
        _undone.RemoveAt(_undone.Count - 1);
        _undoneVersions.RemoveAt(_undoneVersions.Count - 1);
        Changed?.Invoke();
        return true;
    }

    public void Clear()
    {
        // Afterwards Version is 0, so whether the document is dirty depends only on the saved
        // version.
        _done.Clear();
        _undone.Clear();
        _doneVersions.Clear();
        _undoneVersions.Clear();
        Changed?.Invoke();
    }
}

/// <summary>
/// Åbent projekt med tilbage/frem. Mekanikken ligger i <see cref="Edit"/>; det der er specielt
/// for en handling skriver metoden blot ind i lukningen.
/// </summary>
public sealed class ProjectDocument
{
    public ProjectDocument() : this(new Project(), null) { }

    public History History { get; } = new();
    /// <summary>
    /// 0 matches the Version of an empty history, so a new or opened document starts clean.
    /// </summary>
    private long _savedVersion;

    private ProjectDocument(Project project, string? path)
    {
        Project = project;
        FilePath = path;
        // Every history change is forwarded, so listeners need only this one event.
        History.Changed += () => Changed?.Invoke();
    }

    public Project Project { get; }
    public string? FilePath { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Dirty tracking er versionsbaseret: ændringer der fortrydes igen, kommer tilbage til den
    /// gemte version.
    /// </summary>
    public bool IsDirty => History.Version != _savedVersion;

    public static ProjectDocument Open(string path) => new(ProjectFile.Load(path), path);

    public static ProjectDocument OpenRecovered(string autosavePath, string? originalPath)
        => new(ProjectFile.Load(autosavePath), originalPath) { _savedVersion = -1 };

    public void SaveCopy(string path) => ProjectFile.SaveCopy(Project, path);

    /// <summary>
    /// Kopien får samme medie i de scener, der har et for originalen, og placeres lige efter
    /// originalen. Tilbage fjerner den igen sammen med sine medievalg.
    /// </summary>
    public Surface DuplicateSurface(Surface source)
    {
        Surface copy = new()
        {
            Name = source.Name + " kopi",
            Visible = source.Visible,
            // Kopien flyttes let væk fra originalen, så den kan ses og trækkes som noget eget.
            Corners = source.Corners.Translate(new Vec2(0.03, 0.03)),
            Mesh = source.Mesh,
            Masks = source.Masks,
            MediaPath = source.MediaPath,
            Playback = source.Playback,
            Brightness = source.Brightness,
            Contrast = source.Contrast,
            FlipHorizontal = source.FlipHorizontal,
            FlipVertical = source.FlipVertical
        };
        // Captured once, so redo adds the copy's media to the same scenes. The media value itself
        // is read from the source at apply time.
        List<Scene> scenesWithSource = Project.Scenes.Where(s => s.Media.ContainsKey(source.Id)).ToList();
        // When the source is not in the list this gives -1 + 1 = 0, so the copy goes first.
        int index = Project.Surfaces.IndexOf(source) + 1;
        History.Execute(new Edit("Dupliker surface",
            apply: () =>
            {
                // The clamp keeps the index valid if the list shrank before a redo.
                Project.Surfaces.Insert(Math.Clamp(index, 0, Project.Surfaces.Count), copy);
                foreach (Scene scene in scenesWithSource)
                {
                    scene.Media[copy.Id] = scene.Media[source.Id];
                }
            },
            revert: () =>
            {
                Project.Surfaces.Remove(copy);
                foreach (Scene scene in scenesWithSource)
                {
                    scene.Media.Remove(copy.Id);
                }
            }));
        return copy;
    }

    /// <summary>Flytter et surface til en ny plads i rækkefølgen.</summary>
    public void MoveSurface(Surface surface, int newIndex)
    {
        int from = Project.Surfaces.IndexOf(surface);
        // A too-large index moves the surface to the end.
        newIndex = Math.Clamp(newIndex, 0, Project.Surfaces.Count - 1);
        if (from < 0 || from == newIndex)
        {
            return;
        }
        // Removing and then inserting at the target leaves the surface at newIndex. For example,
        // moving A to 2 in [A,B,C] gives [B,C] and then [B,C,A]. Revert removes at 2 and reinserts
        // at 0.
        History.Execute(new Edit("Flyt surface i rækkefølgen",
            apply: () => { Project.Surfaces.RemoveAt(from); Project.Surfaces.Insert(newIndex, surface); },
            revert: () => { Project.Surfaces.RemoveAt(newIndex); Project.Surfaces.Insert(from, surface); }));
    }

    /// <summary>Flyt en scene op eller ned, mens aktiv-status, navn og medievalg følger sceneobjektet.</summary>
    public void MoveScene(Scene scene, int delta)
    {
        int from = Project.Scenes.IndexOf(scene);
        // A delta past either end stops at the first or last position.
        int to = Math.Clamp(from + delta, 0, Project.Scenes.Count - 1);
        if (from < 0 || from == to)
        {
            return;
        }
        History.Execute(new Edit(delta < 0 ? "Flyt scene op" : "Flyt scene ned",
            apply: () => { Project.Scenes.RemoveAt(from); Project.Scenes.Insert(to, scene); },
            revert: () => { Project.Scenes.RemoveAt(to); Project.Scenes.Insert(from, scene); }));
    }

    public void Save(string path)
    {
        ProjectFile.Save(Project, path);
        // These are set only after the write succeeds. If Save throws, the path and saved version
        // stay unchanged.
        FilePath = path;
        _savedVersion = History.Version;
        Changed?.Invoke();
    }

    /// <summary>Giver besked om en ændring, der er gjort uden om historikken.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>Et nyt plan med sit eget navn, lidt forskudt fra de forrige, i stedet for et navnløst felt.</summary>
    public Surface AddSurface()
    {
        Surface surface = new() { Name = NextSurfaceName() };
        // The offset restarts every 8 surfaces. With 3 existing surfaces it is 0.09, so the
        // rectangle starts at 0.34. With 8 it is 0 again.
        double offset = 0.03 * (Project.Surfaces.Count % 8);
        surface.Corners = Quad.FromRect(0.25 + offset, 0.25 + offset, 0.4, 0.4);
        History.Execute(new Edit("Tilføj surface", () => Project.Surfaces.Add(surface), () => Project.Surfaces.Remove(surface)));
        return surface;
    }

    public void RemoveSurface(Surface surface)
    {
        int index = Project.Surfaces.IndexOf(surface);
        if (index < 0)
        {
            return;
        }
        // The index is captured once, and revert limits it in case the list shrank meanwhile.
        History.Execute(new Edit("Slet surface",
            () => Project.Surfaces.Remove(surface),
            () => Project.Surfaces.Insert(Math.Min(index, Project.Surfaces.Count), surface)));
    }

    public void SetCorners(Surface surface, Quad corners, string name = "Flyt hjørne")
    {
        if (surface.Corners == corners)
        {
            return;
        }
        History.Execute(Edit.Set(name, (Quad v) => surface.Corners = v, surface.Corners, corners));
    }

    /// <summary>
    /// Hjørnerne er allerede flyttet undervejs; her gemmes kun start og slut som én handling.
    /// </summary>
    public void CommitCornerDrag(Surface surface, Quad before, string name)
    {
        Quad after = surface.Corners;
        if (before == after)
        {
            return;
        }
        // Record is used, not Execute, because the corners already hold the new value.
        History.Record(Edit.Set(name, (Quad v) => surface.Corners = v, before, after));
    }

    public void SetName(Surface surface, string name)
    {
        if (surface.Name == name)
        {
            return;
        }
        History.Execute(Edit.Set("Omdøb surface", (string v) => surface.Name = v, surface.Name, name));
    }

    public void SetVisible(Surface surface, bool visible)
    {
        if (surface.Visible == visible)
        {
            return;
        }
        History.Execute(Edit.Set(visible ? "Vis surface" : "Skjul surface", (bool v) => surface.Visible = v, surface.Visible, visible));
    }

    /// <summary>Vælger hvilket medie et surface viser i den aktive scene.</summary>
    public void SetMedia(Surface surface, string? path)
    {
        // The scene is fixed when the edit is made, so undo and redo write to it even after
        // another scene becomes active.
        Scene? scene = ActiveScene;
        // The scene's own choice, not what ShowMedia may be showing on the surface.
        string? before = scene is null ? surface.MediaPath : scene.Media.GetValueOrDefault(surface.Id);
        if (before == path)
        {
            return;
        }
        History.Execute(new Edit("Skift medie", () => PutMedia(scene, surface, path), () => PutMedia(scene, surface, before)));
    }

    private void PutMedia(Scene? scene, Surface surface, string? path)
    {
        // Without an active scene, only the surface itself changes.
        if (scene != null)
        {
            scene.Media[surface.Id] = path;
        }
        // En scene der ikke er aktiv må ikke overskrive det der afspilles lige nu.
        if (scene == null || scene.Id == Project.ActiveSceneId)
        {
            surface.MediaPath = path;
        }
    }

    /// <summary>Scenen med projektets aktive id, eller null hvis ingen passer.</summary>
    public Scene? ActiveScene => Project.Scenes.FirstOrDefault(s => s.Id == Project.ActiveSceneId);

    /// <summary>
    /// Vælg scene: medievalgene følger med over på surfacene, så det der ses er det der er sat til.
    /// Ingen historik — man skal kunne vælge frem og tilbage frit.
    /// </summary>
    public void ActivateScene(Scene scene)
    {
        if (!Project.Scenes.Contains(scene))
        {
            return;
        }
        // There is no history entry, so Version and therefore IsDirty are unaffected.
        ApplyScene(scene);
        Changed?.Invoke();
    }

    /// <summary>
    /// Skifter medie på et plan uden historik og uden at røre scenernes medievalg.
    /// </summary>
    public bool ShowMedia(Surface surface, string path)
    {
        if (!Project.Surfaces.Contains(surface) || surface.MediaPath == path)
        {
            return false;
        }
        surface.MediaPath = path;
        Changed?.Invoke();
        return true;
    }

    private void ApplyScene(Scene scene)
    {
        Project.ActiveSceneId = scene.Id;
        // Et surface uden medievalg i scenen viser intet.
        foreach (Surface surface in Project.Surfaces)
        {
            surface.MediaPath = scene.Media.GetValueOrDefault(surface.Id);
        }
    }

    /// <summary>Den aktive scene og hvilket medie hvert surface viser, så det kan flyttes tilbage.</summary>
    private (Guid? Scene, Dictionary<Surface, string?> Media) CaptureSceneState()
        => (Project.ActiveSceneId, Project.Surfaces.ToDictionary(s => s, s => s.MediaPath));

    /// <summary>
    /// Keyed by surface object, so surfaces added after the capture are not in it and keep their
    /// media.
    /// </summary>
    private void RestoreSceneState((Guid? Scene, Dictionary<Surface, string?> Media) state)
    {
        Project.ActiveSceneId = state.Scene;
        foreach ((Surface surface, string? path) in state.Media)
        {
            surface.MediaPath = path;
        }
    }

    /// <summary>
    /// Ny scene med de medier, surfacene viser lige nu; den bliver straks aktiv.
    /// </summary>
    public Scene AddScene()
    {
        Scene scene = new() { Name = NextSceneName([]) };
        foreach (Surface surface in Project.Surfaces)
        {
            // This is a snapshot taken at call time. Redo re-adds the same scene object with the
            // same choices.
            scene.Media[surface.Id] = surface.MediaPath;
        }
        (Guid? Scene, Dictionary<Surface, string?> Media) before = CaptureSceneState();
        // before is taken ahead of Execute, so undo returns the active scene and every surface's
        // media to how they were.
        History.Execute(new Edit("Ny scene",
            () => { Project.Scenes.Add(scene); ApplyScene(scene); },
            () => { Project.Scenes.Remove(scene); RestoreSceneState(before); }));
        return scene;
    }

    /// <summary>
    /// Fordeler filerne i rækkefølge med én fil pr. synligt surface, én scene pr. runde. Mangler
    /// der filer til den sidste scene, står de resterende surfaces tomme.
    /// </summary>
    public IReadOnlyList<Scene> AddScenesFromFiles(IReadOnlyList<string> files)
    {
        List<Surface> surfaces = Project.Surfaces.Where(s => s.Visible).ToList();
        if (files.Count == 0 || surfaces.Count == 0)
        {
            return Array.Empty<Scene>();
        }

        List<Scene> scenes = new();
        // For example, 5 files on 2 visible surfaces give 3 scenes: (1,2), (3,4) and (5, empty).
        for (int start = 0; start < files.Count; start += surfaces.Count)
        {
            // The planned scenes are not in the project yet, so they are passed on to move the
            // name forward and keep it apart from theirs.
            Scene scene = new() { Name = NextSceneName(scenes) };
            for (int i = 0; i < surfaces.Count; i++)
            {
                // Hidden surfaces get no entry, so activating such a scene clears their media.
                scene.Media[surfaces[i].Id] = start + i < files.Count ? files[start + i] : null;
            }
            scenes.Add(scene);
        }

        (Guid? Scene, Dictionary<Surface, string?> Media) before = CaptureSceneState();
        // Fixed at call time. Only a project without scenes gets the first new scene activated.
        bool hadScenes = Project.Scenes.Count > 0;
        History.Execute(new Edit(scenes.Count == 1 ? "Ny scene fra filer" : $"{scenes.Count} scener fra filer",
            () =>
            {
                Project.Scenes.AddRange(scenes);
                if (!hadScenes)
                {
                    ApplyScene(scenes[0]);
                }
            },
            () =>
            {
                foreach (Scene scene in scenes)
                {
                    Project.Scenes.Remove(scene);
                }
                RestoreSceneState(before);
            }));
        return scenes;
    }

    public void RemoveScene(Scene scene)
    {
        int index = Project.Scenes.IndexOf(scene);
        if (index < 0)
        {
            return;
        }
        (Guid? Scene, Dictionary<Surface, string?> Media) before = CaptureSceneState();
        History.Execute(new Edit("Slet scene",
            () =>
            {
                Project.Scenes.RemoveAt(index);
                // Removing a scene that is not active leaves the active id and media alone.
                if (Project.ActiveSceneId != scene.Id)
                {
                    return;
                }
                // Den slettede var den der viste — glid til nabo, ellers ingen scene.
                if (Project.Scenes.Count > 0)
                {
                    // The same index gives the scene that followed, or else the new last one.
                    // Removing active C from [A,B,C] picks B.
                    ApplyScene(Project.Scenes[Math.Min(index, Project.Scenes.Count - 1)]);
                }
                else
                {
                    Project.ActiveSceneId = null;
                }
            },
            () =>
            {
                // Reinserts at the old place, or at the end if the list shrank, and restores the
                // state from before the removal.
                Project.Scenes.Insert(Math.Min(index, Project.Scenes.Count), scene);
                RestoreSceneState(before);
            }));
    }

    public void RenameScene(Scene scene, string name)
    {
        if (scene.Name == name)
        {
            return;
        }
        History.Execute(Edit.Set("Omdøb scene", (string v) => scene.Name = v, scene.Name, name));
    }

    public void SetSceneSettings(SceneSettings settings, string name)
    {
        // Normalized before comparing, so input that normalizes to the current settings makes no
        // edit.
        settings = settings.Normalized();
        if (Project.SceneSettings == settings)
        {
            return;
        }
        History.Execute(Edit.Set(name, (SceneSettings v) => Project.SceneSettings = v, Project.SceneSettings, settings));
    }

    private string NextSceneName(IReadOnlyList<Scene> alreadyPlanned)
    {
        // Første ledige nummer efter de eksisterende scener og dem der allerede er planlagt.
        int n = Project.Scenes.Count + alreadyPlanned.Count + 1;
        while (true)
        {
            string name = $"Scene {n}";
            if (Project.Scenes.Concat(alreadyPlanned).All(s => s.Name != name))
            {
                return name;
            }
            n++;
        }
    }

    public void SetMesh(Surface surface, MeshWarp? mesh, string name)
    {
        // Compared by reference, so a new instance with the same content still records an edit.
        if (ReferenceEquals(surface.Mesh, mesh))
        {
            return;
        }
        History.Execute(Edit.Set(name, (MeshWarp? v) => surface.Mesh = v, surface.Mesh, mesh));
    }

    public void SetMasks(Surface surface, Mask[]? masks, string name)
    {
        // Arrays compare by reference, so a new array holding the same masks still records an
        // edit.
        if (surface.Masks == masks)
        {
            return;
        }
        History.Execute(Edit.Set(name, (Mask[]? v) => surface.Masks = v, surface.Masks, masks));
    }

    /// <summary>Begge vendinger som ét skridt — det ene tal uden det andet er hverken den gamle eller den nye.</summary>
    public void SetFlip(Surface surface, bool horizontal, bool vertical)
    {
        (bool Horizontal, bool Vertical) current = (surface.FlipHorizontal, surface.FlipVertical);
        (bool Horizontal, bool Vertical) wanted = (horizontal, vertical);
        if (current == wanted)
        {
            return;
        }
        History.Execute(Edit.Set("Spejlvend",
            (value) => { surface.FlipHorizontal = value.Horizontal; surface.FlipVertical = value.Vertical; },
            current, wanted));
    }

    public void SetPlayback(Surface surface, PlaybackSettings playback, string name)
    {
        // Normalized before comparing, as with scene settings.
        playback = playback.Normalized();
        if (surface.Playback == playback)
        {
            return;
        }
        History.Execute(Edit.Set(name, (PlaybackSettings v) => surface.Playback = v, surface.Playback, playback));
    }

    /// <summary>
    /// Clamped before comparing, so a value that clamps to the current one makes no edit, for
    /// example 1.5 when brightness is already 1.
    /// </summary>
    public void SetBrightness(Surface surface, double value) => SetLevel("Lysstyrke", v => surface.Brightness = v, surface.Brightness, Math.Clamp(value, -1, 1));
    public void SetContrast(Surface surface, double value) => SetLevel("Kontrast", v => surface.Contrast = v, surface.Contrast, Math.Clamp(value, 0, 2));

    private void SetLevel(string name, Action<double> setter, double current, double value)
    {
        if (current == value)
        {
            return;
        }
        History.Execute(Edit.Set(name, setter, current, value));
    }

    /// <summary>
    /// En trækning ændrer værdien hele vejen, men hvert skridt bogføres ikke for sig — tilbage
    /// skal hoppe til hvor trækningen startede, ikke vende den om skridt for skridt. Til sidst
    /// lægges resultatet i historikken som ét skridt: fra hvor det startede til hvor det endte.
    /// </summary>
    public void CommitDrag<T>(string name, Action<T> setter, T before, T after)
    {
        if (EqualityComparer<T>.Default.Equals(before, after))
        {
            return;
        }
        // Record is used, not Execute, because the setter already ran during the drag.
        History.Record(Edit.Set(name, setter, before, after));
    }

    public void SetTestPattern(TestPattern pattern)
    {
        // Undo and redo write to this captured object.
        OutputSettings output = Project.Output;
        if (output.TestPattern == pattern)
        {
            return;
        }
        History.Execute(Edit.Set("Testmønster", (TestPattern v) => output.TestPattern = v, output.TestPattern, pattern));
    }

    public void SetOutputMonitor(string deviceName, string name = "", string path = "")
    {
        OutputSettings output = Project.Output;
        (string DeviceName, string Name, string Path) current = (output.MonitorDeviceName, output.MonitorName, output.MonitorPath);
        (string DeviceName, string Name, string Path) wanted = (deviceName, name ?? "", path ?? "");
        // All three fields compare and change as one step. A null name or path counts as empty.
        if (current == wanted)
        {
            return;
        }
        History.Execute(Edit.Set("Vælg outputskærm", (value) =>
        {
            output.MonitorDeviceName = value.DeviceName;
            output.MonitorName = value.Name;
            output.MonitorPath = value.Path;
        }, current, wanted));
    }

    /// <summary>Første ledige, læsevenlige navn til et nyt plan.</summary>
    private string NextSurfaceName()
    {
        // With "Surface 1" and "Surface 3", the count gives 3, which is taken, so the name becomes
        // "Surface 4".
        int n = Project.Surfaces.Count + 1;
        while (true)
        {
            string name = $"Surface {n}";
            if (Project.Surfaces.All(s => s.Name != name))
            {
                return name;
            }
            n++;
        }
    }
}
