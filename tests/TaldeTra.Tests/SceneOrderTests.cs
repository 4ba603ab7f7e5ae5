/*
 * Tests SceneSequencer, which picks the next scene in list order, wrapping at the end, or by
 * shuffle. A shuffle deals rounds that hold every scene except the one on screen. It keeps its
 * state between calls, so a seeded Random gives a repeatable sequence.
 */
using TaldeTra.Core.Model;
using TaldeTra.Core.Playback;

namespace TaldeTra.Tests;

// Job 10: which scene comes next.
public class SceneOrderTests
{
    private static readonly Scene[] Scenes = Enumerable.Range(1, 4).Select(i => new Scene { Name = $"Scene {i}" }).ToArray();

    [Fact]
    public void InOrderTheNextSceneFollowsAndWraps()
    {
        var sequencer = new SceneSequencer();
        Assert.Same(Scenes[0], sequencer.Next(Scenes, null, SceneOrder.Sequential));
        Assert.Same(Scenes[2], sequencer.Next(Scenes, Scenes[1].Id, SceneOrder.Sequential));
        // After the last scene the order wraps back to the first.
        Assert.Same(Scenes[0], sequencer.Next(Scenes, Scenes[3].Id, SceneOrder.Sequential));
        Assert.Null(sequencer.Next([], null, SceneOrder.Random));
        // With a single scene, the shuffle returns it even though it is the current one.
        Assert.Same(Scenes[0], sequencer.Next(Scenes[..1], Scenes[0].Id, SceneOrder.Random));
    }

    [Fact]
    public void ShuffledEverySceneComesOnceARoundAndNeverTwiceAcrossTheTurn()
    {
        var sequencer = new SceneSequencer(new Random(7));
        Guid? current = Scenes[0].Id;
        var shown = new List<Scene>();
        // 120 draws over four scenes make 40 rounds of three.
        for (int i = 0; i < 3 * 40; i++)
        {
            Scene next = sequencer.Next(Scenes, current, SceneOrder.Random)!;
            Assert.NotEqual(current, next.Id);
            shown.Add(next);
            current = next.Id;
        }

        // Each round holds every scene but the one shown last before it.
        for (int start = 0; start < shown.Count; start += 3)
        {
            // The first round follows Scenes[0], which was current at the start.
            Scene before = start == 0 ? Scenes[0] : shown[start - 1];
            Assert.Equal(Scenes.Where(s => s != before).ToHashSet(), shown[start..(start + 3)].ToHashSet());
        }
    }

    [Fact]
    public void ADeletedSceneLeavesTheDraw()
    {
        var sequencer = new SceneSequencer(new Random(3));
        Scene first = sequencer.Next(Scenes, null, SceneOrder.Random)!;
        // Removing the first pick and Scenes[2] leaves two scenes, so the next draws must come
        // only from these and must differ.
        Scene[] left = Scenes.Where(s => s != first && s != Scenes[2]).ToArray();

        Scene second = sequencer.Next(left, first.Id, SceneOrder.Random)!;
        Scene third = sequencer.Next(left, second.Id, SceneOrder.Random)!;

        Assert.Contains(second, left);
        Assert.Contains(third, left);
        Assert.NotSame(second, third);
    }

    [Fact]
    public void PreviousAndFollowingWrap()
    {
        Assert.Same(Scenes[3], SceneSequencer.Previous(Scenes, Scenes[0].Id));
        // An unknown current Id counts as sitting before the first scene, so Previous wraps to the
        // last.
        Assert.Same(Scenes[3], SceneSequencer.Previous(Scenes, Guid.NewGuid()));
        Assert.Same(Scenes[1], SceneSequencer.Previous(Scenes, Scenes[2].Id));
        Assert.Same(Scenes[0], SceneSequencer.Following(Scenes, Scenes[3].Id));
        Assert.Null(SceneSequencer.Following([], null));
    }
}
