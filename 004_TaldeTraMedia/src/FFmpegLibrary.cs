using FFmpeg.AutoGen;

namespace TaldeTra.Media;

/// <summary>
/// Finder og indlæser FFmpeg-bibliotekerne.
///
/// FFmpeg kommer ikke med programmet – det ligger i mappen "ffmpeg" ved siden af
/// det eksekverbare. Står bibliotekerne et andet sted, peger
/// miljøvariablen VW_FFMPEG_DIR på mappen.
/// </summary>
public static class FFmpegLibrary
{
    private static readonly object Gate = new();

    /// <summary>
    /// Loading is attempted only once per process. After a failure, later calls return false at
    /// once, and Problem keeps the first reason.
    /// </summary>
    private static bool _tried;

    /// <summary>Mappen bibliotekerne er indlæst fra, eller <c>null</c> hvis de ikke kunne findes.</summary>
    public static string? Directory { get; private set; }

    /// <summary>FFmpeg-versionen, som FFmpeg selv oplyser den.</summary>
    public static string? Version { get; private set; }

    /// <summary>Forklaring på hvorfor FFmpeg ikke kunne bruges, når <see cref="IsAvailable"/> er falsk.</summary>
    public static string? Problem { get; private set; }

    /// <summary>Om FFmpeg er indlæst og klar til at bruges.</summary>
    public static bool IsAvailable => EnsureLoaded();

    /// <summary>
    /// Indlæser FFmpeg, hvis det ikke allerede er gjort. Returnerer om det lykkedes.
    /// Findes bibliotekerne ikke, returneres falsk, og <see cref="Problem"/> forklarer hvorfor.
    /// </summary>
    public static bool EnsureLoaded()
    {
        lock (Gate)
        {
            // Directory is set only on success, so it records the outcome of the first attempt.
            if (_tried)
                return Directory != null;
            _tried = true;

            string? directory = Find();
            if (directory is null)
            {
                Problem = "FFmpeg blev ikke fundet. Video kræver FFmpeg-bibliotekerne i mappen 'ffmpeg' ved siden af programmet.";
                return false;
            }

            try
            {
                ffmpeg.RootPath = directory;
                // Setting RootPath loads nothing by itself. This is the first native call, so a
                // missing or unloadable library surfaces here as one of the caught exceptions.
                Version = ffmpeg.av_version_info();
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_QUIET);

                Directory = directory;
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException or NotSupportedException or EntryPointNotFoundException or BadImageFormatException)
            {
                Problem = $"FFmpeg i '{directory}' kunne ikke indlæses: {e.Message}";
                return false;
            }
        }
    }

    private static string? Find()
    {
        // Search order: the environment variable, then the folder beside the executable, then
        // third_party/ffmpeg in the base folder or any parent.
        string? fromEnvironment = Environment.GetEnvironmentVariable("VW_FFMPEG_DIR");
        if (HasLibraries(fromEnvironment))
            return fromEnvironment;

        string beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        if (HasLibraries(beside))
            return beside;

        // Under kørsel fra udviklingsmiljøet ligger mappen i roden af projektet.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            string candidate = Path.Combine(directory.FullName, "third_party", "ffmpeg");
            if (HasLibraries(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Only an avcodec-*.dll marks a folder; the other libraries are not looked for here.
    /// </summary>
    private static bool HasLibraries(string? directory) =>
        !string.IsNullOrEmpty(directory)
        && System.IO.Directory.Exists(directory)
        && System.IO.Directory.EnumerateFiles(directory, "avcodec-*.dll").Any();
}
