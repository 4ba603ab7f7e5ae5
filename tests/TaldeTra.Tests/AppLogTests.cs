using System.Reflection;
using System.Text.RegularExpressions;
using TaldeTra.App;

namespace TaldeTra.Tests;

/// <summary>Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temporary folder before AppLog
/// is first touched, so no test writes into the user's own folders.</summary>
public sealed class LogFolder : IDisposable
{
    public LogFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder.Path);

    public TempFolder Folder { get; } = new();

    public void Dispose() => Folder.Dispose();
}

// Job 18: the event log.
public class AppLogTests(LogFolder folder) : IClassFixture<LogFolder>
{
    private string Log => File.ReadAllText(AppLog.FilePath);

    [Fact]
    public void ALineIsWrittenWithItsTime()
    {
        Assert.StartsWith(folder.Folder.Path, AppLog.FilePath);
        AppLog.Write("START  TaldeTra starter");
        Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  START  TaldeTra starter\r?$", RegexOptions.Multiline), Log);
    }

    [Fact]
    public void TheSameErrorIsWrittenOnceAMinuteWithTheCountLeftOut()
    {
        var error = new InvalidOperationException("Skærmen svarer ikke");
        AppLog.Error("Outputtet", error);
        AppLog.Error("Outputtet", error);
        AppLog.Error("Outputtet", error);
        Assert.Single(Regex.Matches(Log, "FEJL  Outputtet: InvalidOperationException: Skærmen svarer ikke"));

        // A minute later the next one is written, with the two that were left out.
        var recent = (System.Collections.IDictionary)typeof(AppLog).GetField("Recent", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        string key = $"Outputtet|{typeof(InvalidOperationException).FullName}|Skærmen svarer ikke";
        recent[key] = (DateTime.Now.AddMinutes(-2), 2);
        AppLog.Error("Outputtet", error);

        Assert.Equal(2, Regex.Matches(Log, "FEJL  Outputtet").Count);
        Assert.Contains("(samme fejl 2 gange mere siden sidst)", Log);
    }

    [Fact]
    public void TheFileMovesAsideOncePastTwoMegabytes()
    {
        AppLog.Write("før");
        File.AppendAllText(AppLog.FilePath, new string('x', 2_100_000));

        AppLog.Write("efter");

        string old = Path.Combine(AppLog.Directory, "log.gammel.txt");
        Assert.True(new FileInfo(old).Length > 2_097_152);
        Assert.DoesNotContain("før", Log);
        Assert.Contains("efter", Log);
    }
}
