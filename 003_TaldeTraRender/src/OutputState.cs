namespace TaldeTra.Render;

/// <summary>Where the output window is: stopped, started but without its monitor, or showing on it.</summary>
public enum OutputState
{
    Stopped,
    WaitingForMonitor,
    Showing,
}
