using TaldeTra.Core.Model;
using TaldeTra.Core.Playback;

namespace TaldeTra.Media;

/// <summary>
/// Holder en <see cref="VideoPlayer"/> pr. flade med video og følger projektets projekttilstand.
///
/// Modtageren synkroniserer den når materialet ændres, og styrer pausen gennem
/// <see cref="Paused"/> og <see cref="RestartAll"/>.
/// </summary>
public sealed class PlaybackEngine : IDisposable
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".webm", ".mkv", ".avi", ".gif", ".mpg", ".mpeg", ".wmv", ".ts", ".mts",
    };

    /// <summary>Filtypen værktøjerne bruger til at vælge videofiler.</summary>
    public static IReadOnlyCollection<string> Extensions => VideoExtensions;

    private readonly Dictionary<Guid, VideoPlayer> _players = [];

    /// <summary>
    /// Last media path per surface that was visible at the previous sync, with images and null
    /// included. A difference from it marks a change of file.
    /// </summary>
    private readonly Dictionary<Guid, string?> _lastMedia = [];

    /// <summary>
    /// Surfaces in mid-fade. A player held here is no longer in _players; this entry owns it until
    /// EndTransition or Dispose.
    /// </summary>
    private readonly Dictionary<Guid, Outgoing> _outgoing = [];

    /// <summary>Det en flade viste inden filen skiftede, og overgangen væk fra det.</summary>
    public sealed record Outgoing(string? MediaPath, VideoPlayer? Player, Transition Transition);

    /// <summary>Om en fil er en af de filtyper TaldeTra kan afspille som video.</summary>
    public static bool IsVideoFile(string? path) =>
        !string.IsNullOrEmpty(path) && VideoExtensions.Contains(Path.GetExtension(path));

    private bool _paused;

    /// <summary>Om alle videoer står stille. Videoerne holdes frosne i stedet for at stoppes.</summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            // Players created later take the flag from _paused in Sync.
            _paused = value;
            foreach (VideoPlayer player in _players.Values)
                player.Hold = value;
        }
    }

    /// <summary>Om der er nogen videoer.</summary>
    public bool HasPlayers => _players.Count > 0;

    /// <summary>Om der er nogen videoer der bevæger sig lige nu.</summary>
    public bool IsAnythingMoving => !_paused && _players.Values.Any(p => !p.Settings.Paused && !p.HasEnded && p.State != FrameSourceState.Failed);

    /// <summary>Om alle videoer er færdige – kun relevant når de ikke loopes.</summary>
    public bool AllFinished => _players.Count > 0 && _players.Values.All(p => p.HasEnded || p.State == FrameSourceState.Failed);

    /// <summary>
    /// Gør videoerne til præcis dem projektet kræver – opretter manglende, fjerner overflødige
    /// og skifter den når filen på en flade ændres.
    /// </summary>
    /// <param name="playOnce">Slår sløjfen fra, så hver video spilles én gang.</param>
    public void Sync(Project project, bool playOnce = false, double fadeSeconds = 0)
    {
        // Must run before the loop. It takes a changing surface's old player out of _players, so
        // the loop creates a new player instead of disposing the old one.
        BeginTransitions(project, fadeSeconds);

        var wanted = new HashSet<Guid>();

        foreach (Surface surface in project.Surfaces)
        {
            // Skipped surfaces are not added to wanted, so any player they still have is disposed
            // below.
            if (!surface.Visible || !IsVideoFile(surface.MediaPath) || !File.Exists(surface.MediaPath))
                continue;

            wanted.Add(surface.Id);

            // Paths compare ignoring case, so a change of case alone keeps the player.
            if (_players.TryGetValue(surface.Id, out VideoPlayer? existing)
                && !string.Equals(existing.FilePath, surface.MediaPath, StringComparison.OrdinalIgnoreCase))
            {
                existing.Dispose();
                _players.Remove(surface.Id);
                existing = null;
            }

            PlaybackSettings settings = playOnce ? surface.Playback with { Loop = false } : surface.Playback;
            // Settings are assigned only when they differ, so an unchanged player is left alone.
            if (existing is null)
                _players[surface.Id] = new VideoPlayer(surface.MediaPath!, settings) { Hold = _paused };
            else if (existing.Settings != settings)
                existing.Settings = settings;
        }

        // Copied to a list because removing entries while enumerating Keys would throw.
        foreach (Guid id in _players.Keys.Where(id => !wanted.Contains(id)).ToList())
        {
            _players[id].Dispose();
            _players.Remove(id);
        }
    }

    /// <summary>Om der er en videoovergang der endnu ikke er færdig.</summary>
    public bool HasTransitions => _outgoing.Count > 0;

    /// <summary>Videoen der vises på en flade inden skiftet, og hvor langt skiftet er nået.</summary>
    public Outgoing? OutgoingFor(Surface surface) => _outgoing.GetValueOrDefault(surface.Id);

    // Registrerer hvad der vises før, og starter overgange for de flader der skifter fil.
    private void BeginTransitions(Project project, double fadeSeconds)
    {
        var visible = new HashSet<Guid>();

        foreach (Surface surface in project.Surfaces)
        {
            if (!surface.Visible)
                continue;

            visible.Add(surface.Id);

            // The first sync that sees a surface only records its path; no fade starts.
            bool seen = _lastMedia.TryGetValue(surface.Id, out string? before);
            string? after = surface.MediaPath;
            _lastMedia[surface.Id] = after;

            if (!seen || string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
                continue;

            // A surface that changes again mid-fade drops its earlier outgoing content, so it
            // never has more than one transition.
            EndTransition(surface.Id);

            // Den fil der blev skiftet væk fra må spilles færdig – også når den ikke længere bruges
            // og derfor ikke står i projektet mere. Et billede er stille i sig selv; de skal tegnes inden
            // den nye fil begynder.
            _players.TryGetValue(surface.Id, out VideoPlayer? player);
            // There is something to fade from only when the old path had a player or is an
            // existing non-video file. Switching from null or from a missing file gives nothing.
            bool hasVisuals = before is not null && (player is not null || (!IsVideoFile(before) && File.Exists(before)));

            // Without a fade, the old player stays in _players, and Sync disposes it as a stale
            // file.
            if (fadeSeconds <= 0 || after is null || !hasVisuals)
                continue;

            if (player is not null)
                _players.Remove(surface.Id);
            // Created unstarted; Tick starts it.
            _outgoing[surface.Id] = new Outgoing(before, player, new Transition(fadeSeconds));
        }

        // Hidden or removed surfaces lose their history and any running fade.
        foreach (Guid id in _lastMedia.Keys.Where(id => !visible.Contains(id)).ToList())
        {
            _lastMedia.Remove(id);
            EndTransition(id);
        }
    }

    private bool EndTransition(Guid surfaceId)
    {
        if (!_outgoing.Remove(surfaceId, out Outgoing? outgoing))
            return false;

        outgoing.Player?.Dispose();
        return true;
    }

    /// <summary>
    /// Starter overgange når den nye video har et billede klar, og afslutter dem der er færdige.
    /// Returnerer sandt hvis en overgang er afsluttet.
    /// </summary>
    public bool Tick()
    {
        if (_outgoing.Count == 0)
            return false;

        bool ended = false;

        // Copied because EndTransition removes entries during the loop.
        foreach ((Guid surfaceId, Outgoing outgoing) in _outgoing.ToList())
        {
            // Any state other than Loading, Failed included, starts the fade, so a file that cannot
            // play does not hold the old content indefinitely.
            if (!outgoing.Transition.HasStarted)
            {
                // Uden afspilning er det andet motiv parat det øjeblik det får fil. En video kan til gengæld
                // være endnu tom – den skal vise sit første billede inden den nye fil begynder at vokse ind.
                if (!_players.TryGetValue(surfaceId, out VideoPlayer? pending) || pending.State != FrameSourceState.Loading)
                    outgoing.Transition.Start();
                // A fade is checked for completion on the next tick at the earliest.
                continue;
            }

            if (outgoing.Transition.IsComplete)
                ended |= EndTransition(surfaceId);
        }

        return ended;
    }

    /// <summary>Fladens spiller hvis den har en.</summary>
    public VideoPlayer? PlayerFor(Surface surface) => _players.GetValueOrDefault(surface.Id);

    /// <summary>Kilden for en flade som <see cref="IFrameSource"/>, eller <c>null</c> for billeder.</summary>
    public IFrameSource? SourceFor(Surface surface) => PlayerFor(surface);

    /// <summary>Starter alle videoer forfra.</summary>
    public void RestartAll()
    {
        foreach (VideoPlayer player in _players.Values)
            player.Restart();
    }

    public void Dispose()
    {
        foreach (VideoPlayer player in _players.Values)
            player.Dispose();
        _players.Clear();
        // Outgoing players are no longer in _players, so they are disposed here separately.
        foreach (Outgoing outgoing in _outgoing.Values)
            outgoing.Player?.Dispose();
        _outgoing.Clear();
        _lastMedia.Clear();
    }
}
