using System.Diagnostics;
using System.IO;
using System.Text;

namespace TaldeTra.App;

/// <summary>
/// Hændelseslog til programmets start, slut og nedbrud. Ligger under LocalApplicationData: en app i
/// Program Files kan ikke skrive ved siden af sig selv.
/// </summary>
public static class AppLog
{
    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldeTra");

    public static string FilePath { get; } = Path.Combine(Directory, "log.txt");

    private const long MaxBytes = 2_097_152;                   // ~2 MB, så den ikke vokser i evighed
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (DateTime last, int suppressed)> Recent = new();

    public static void Write(string message)
    {
        lock (Gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                // This is checked before appending, so the file can pass 2 MiB by one entry. Only
                // one older file is kept, and each rotation overwrites it.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                    File.Move(FilePath, Path.Combine(Directory, "log.gammel.txt"),
                        overwrite: true);
                File.AppendAllText(FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}", Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            { /* loggen må aldrig selv vælte programmet */ }
        }
    }

    /// <summary>
    /// Et nedbrud, brugeren ikke kan se. Samme fejl (samme sted + samme type + samme besked) højst én gang i
    /// minuttet, med et "n gange mere" – så en løkke ikke fylder loggen op.
    /// </summary>
    public static void Error(string where, Exception? exception)
    {
        var key = $"{where}|{exception?.GetType().FullName}|{exception?.Message}";
        // Write takes the same lock. Monitor locks are reentrant, so the nested call does not
        // block.
        lock (Gate)
        {
            var now = DateTime.Now;
            // A repeat inside the minute only raises the count. The stored time stays that of the
            // last written entry, so a steady loop still logs once a minute.
            if (Recent.TryGetValue(key, out var r) && now - r.last < TimeSpan.FromMinutes(1))
            { Recent[key] = (r.last, r.suppressed + 1); return; }
            // The suppressed count is reported on the next written entry and then reset to zero.
            var seen = Recent.TryGetValue(key, out var r2) ? r2.suppressed : 0;
            Recent[key] = (now, 0);
            var note = seen > 0 ? $"  (samme fejl {seen} gange mere siden sidst)" : "";
            Write($"FEJL  {where}: {exception?.GetType().Name}: {exception?.Message}{note}" +
                  (exception is null ? "" : Environment.NewLine + exception));
        }
    }

    /// <summary>Process-helbredet: hukommelse, tråde og håndtag på det tidspunkt, noten skrives.</summary>
    public static void Health(string note)
    {
        using var p = Process.GetCurrentProcess();
        // Integer division gives whole MiB, rounded down. For example, 1 572 864 bytes shows as 1.
        Write($"STATUS  {note}  ·  hukommelse {p.WorkingSet64 / 1_048_576} MB (privat {p.PrivateMemorySize64 / 1_048_576} MB)" +
              $"  ·  .NET {GC.GetTotalMemory(false) / 1_048_576} MB  ·  tråde {p.Threads.Count}  ·  håndtag {p.HandleCount}");
    }
}
