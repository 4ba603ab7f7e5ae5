using TaldeTra.Core.Model;

namespace TaldeTra.Core.Playback;

/// <summary>
/// Decides which scene plays next and which is left. Pure, so it can be tested without touching video.
///
/// Remembers its place, so removing a scene from a shuffled playlist takes it out of the draw and the
/// rest keep their queue instead of starting over. <paramref name="current"/> is the scene just shown,
/// passed in rather than read from state: the advance thread asks long before the scene swaps over, and
/// the instant the screen changes is the wrong moment to believe there was no previous scene.
/// </summary>
public sealed class SceneSequencer
{
    private readonly Random _random;
    private readonly List<Guid> _remaining = [];

    public SceneSequencer(Random? random = null) => _random = random ?? new Random();

    public Scene? Next(IReadOnlyList<Scene> scenes, Guid? current, SceneOrder order)
    {
        // An empty list has nothing to play, and a single scene is always returned, even in
        // shuffle, since leaving out the current scene would leave nothing to draw.
        if (scenes.Count == 0) return null;
        if (scenes.Count == 1) return scenes[0];

        if (order == SceneOrder.Sequential)
        {
            // A current id that is null or no longer in the list gives -1, so playback starts at
            // the first scene; from the last of 3 scenes, (2 + 1) % 3 wraps to 0.
            var at = IndexOf(scenes, current);
            return scenes[(at + 1) % scenes.Count];
        }

        // Drops the scene just shown, which may still be queued if it was reached by stepping
        // back, and any scene deleted since the last call, so the draw only yields scenes still in
        // the list.
        _remaining.RemoveAll(id => id == current || scenes.All(s => s.Id != id));
        if (_remaining.Count == 0)
        {
            // The scene just shown is left out of the new round, so the same one can't appear on both
            // sides of the turn.
            _remaining.AddRange(scenes.Select(s => s.Id).Where(id => current is not { } by || id != by));
            // Fisher–Yates: j is drawn from 0..i inclusive, so every order is equally likely.
            for (var i = _remaining.Count - 1; i > 0; i--)
            {
                var j = _random.Next(i + 1);
                (_remaining[i], _remaining[j]) = (_remaining[j], _remaining[i]);
            }
        }

        // Draws from the end so removal never shifts the rest of the queue.
        var next = _remaining[^1];
        _remaining.RemoveAt(_remaining.Count - 1);
        return scenes.First(s => s.Id == next);
    }

    /// <summary>
    /// The scene that comes before, for stepping back. Follows the list rather than the draw, so walking
    /// backwards through a shuffled run turns it around instead of producing scenes at random. Going past
    /// the first one reaches the last.
    /// </summary>
    public static Scene? Previous(IReadOnlyList<Scene> scenes, Guid? current)
    {
        if (scenes.Count == 0) return null;
        var at = IndexOf(scenes, current);
        // at <= 0 covers both the first scene and an unknown current id, so both step back to the
        // last scene.
        return scenes[at <= 0 ? scenes.Count - 1 : at - 1];
    }

    /// <summary>
    /// What will be on screen when the one in progress ends, in the list rather than the shuffled draw.
    /// Used to start its clips: the handover is smooth if every display already has the file up when the
    /// scene swaps, and it cannot if those displays only start loading it then.
    /// </summary>
    public static Scene? Following(IReadOnlyList<Scene> scenes, Guid? current)
        => scenes.Count == 0 ? null : scenes[(IndexOf(scenes, current) + 1) % scenes.Count];

    /// <summary>
    /// Returns -1 for a null or unknown id; Next, Previous and Following all rely on that value.
    /// </summary>
    private static int IndexOf(IReadOnlyList<Scene> scenes, Guid? id)
    {
        for (var i = 0; i < scenes.Count; i++)
            if (scenes[i].Id == id) return i;
        return -1;
    }
}
