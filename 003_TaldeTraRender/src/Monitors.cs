using System.Runtime.InteropServices;
using TaldeTra.Render.Interop;

namespace TaldeTra.Render;

/// <summary>A monitor, with where it sits in the virtual desktop in physical
/// pixels.</summary>
public sealed record MonitorInfo(string DeviceName, int X, int Y, int Width,
    int Height, bool IsPrimary, string FriendlyName = "", string DevicePath = "",
    bool IsWireless = false)
{
    /// <summary>
    /// A device name without the DISPLAY prefix comes back whole.
    /// </summary>
    public string Number => NumberOf(DeviceName);

    /// <summary>The monitor's name and size, with its number and traits in
    /// parentheses, so that identical monitors next to each other can still be
    /// told apart.</summary>
    public string Label
    {
        get
        {
            List<string> marks = [];
            // With a friendly name, the number moves into the parentheses. Without one, it becomes
            // the name: "Skærm 2 – 1920 × 1080 (hovedskærm)".
            if (FriendlyName.Length > 0) marks.Add($"skærm {Number}");
            if (IsWireless) marks.Add("trådløs");
            if (IsPrimary) marks.Add("hovedskærm");
            var name = FriendlyName.Length > 0 ? FriendlyName : $"Skærm {Number}";
            var detail = marks.Count > 0 ? $" ({string.Join(", ", marks)})" : "";
            return $"{name} – {Width} × {Height}{detail}";
        }
    }

    /// <summary>Device names run \\.\DISPLAY1, \\.\DISPLAY2 … — the part after
    /// the DISPLAY prefix is what the user sees and keys by.</summary>
    public static string NumberOf(string deviceName) =>
        deviceName.StartsWith(@"\\.\DISPLAY", StringComparison.OrdinalIgnoreCase)
            ? deviceName[@"\\.\DISPLAY".Length..]
            : deviceName;
}

/// <summary>A monitor as remembered between runs. The device name can change
/// when monitors are reconnected or reordered, so the friendly name and the
/// device path are kept as well to find the monitor again.
///
/// <para>An empty path and name is how a target from before those were kept is
/// written, and those match on the device name alone.</para></summary>
public sealed record MonitorTarget(string DeviceName, string FriendlyName = "",
    string DevicePath = "")
{
    /// <summary>The empty target, which names no monitor.</summary>
    public static MonitorTarget None { get; } = new("", "", "");

    /// <summary>
    /// Empty only when all three are blank. A target holding just a device name is not empty.
    /// </summary>
    public bool IsEmpty => DeviceName.Length == 0 && FriendlyName.Length == 0
        && DevicePath.Length == 0;

    /// <summary>Whether there is more than the device name behind this target.</summary>
    public bool HasIdentity => FriendlyName.Length > 0 || DevicePath.Length > 0;

    public static MonitorTarget From(MonitorInfo monitor) =>
        new(monitor.DeviceName, monitor.FriendlyName, monitor.DevicePath);
}

/// <summary>Enumerates the virtual desktop's monitors in physical pixels.</summary>
public static class Monitors
{
    public static IReadOnlyList<MonitorInfo> Enumerate()
    {
        var result = new List<MonitorInfo>();
        // The friendly names come from the display configuration API; the monitor
        // rectangles are read with the thread per-monitor DPI aware, so they come
        // out in physical pixels.
        var identities = DisplayConfig.Query();
        // The awareness is changed before enumerating because the callback runs on this thread,
        // inside EnumDisplayMonitors.
        var previousAwareness = Native.SetThreadDpiAwarenessContext(
            Native.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        try
        {
            // The callback runs synchronously during EnumDisplayMonitors, so result is complete
            // before the sort.
            Native.MonitorEnumProc callback = (monitor, _, _, _) =>
            {
                var info = new Native.MONITORINFOEXW
                {
                    cbSize = (uint)Marshal.SizeOf<Native.MONITORINFOEXW>()
                };
                if (Native.GetMonitorInfoW(monitor, ref info))
                {
                    var r = info.rcMonitor;
                    // A monitor missing from the display configuration gets a blank name and path,
                    // and can then be matched by device name only.
                    identities.TryGetValue(info.szDevice, out var identity);
                    result.Add(new MonitorInfo(info.szDevice, r.Left, r.Top,
                        r.Right - r.Left, r.Bottom - r.Top,
                        (info.dwFlags & Native.MONITORINFOF_PRIMARY) != 0,
                        identity?.FriendlyName ?? "",
                        identity?.DevicePath ?? "",
                        identity?.IsWireless ?? false));
                }
                // Returning true continues the enumeration. A monitor whose info cannot be read is
                // left out rather than ending the loop.
                return true;
            };
            Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
            // Keeps the delegate from being collected while native code still holds a pointer to
            // it.
            GC.KeepAlive(callback);
        }
        finally
        {
            // Zero means the call did not succeed, so there is nothing to restore.
            if (previousAwareness != IntPtr.Zero)
                Native.SetThreadDpiAwarenessContext(previousAwareness);
        }
        // Ordinal order, so DISPLAY10 sorts before DISPLAY2.
        result.Sort((a, b) => string.CompareOrdinal(a.DeviceName, b.DeviceName));
        return result;
    }

    /// <summary>The monitor a target names, or <c>null</c> when it is not plugged
    /// in or the target is empty.</summary>
    public static MonitorInfo? Resolve(MonitorTarget target) =>
        Resolve(Enumerate(), target);

    /// <summary>Which of these monitors a target names — the device path first,
    /// then the friendly name, and lastly the device name.
    ///
    /// <para>A friendly name resolves on its own only when one monitor carries
    /// it; when several do, the device name picks among them.</para>
    ///
    /// <para>The device name is the weakest of the three, which is why it comes
    /// last: device names can be handed out in another order when monitors are
    /// reconnected.</para>
    ///
    /// <para>A target with a name that belongs to no monitor still falls back
    /// to the device name, unless that monitor carries a different name.</para></summary>
    public static MonitorInfo? Resolve(IReadOnlyList<MonitorInfo> monitors,
        MonitorTarget target)
    {
        if (target.IsEmpty) return null;
        // A blank property has to match nothing, or a target without one would
        // match the first monitor that also has none.
        if (target.DevicePath.Length > 0)
        {
            var byPath = monitors.FirstOrDefault(m =>
                string.Equals(m.DevicePath, target.DevicePath, StringComparison.OrdinalIgnoreCase));
            // A path with no match does not end the search. The names are tried next.
            if (byPath is not null) return byPath;
        }
        if (target.FriendlyName.Length > 0)
        {
            var byName = monitors.Where(m =>
                string.Equals(m.FriendlyName, target.FriendlyName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1) return byName[0];
            // When several monitors share the name and none has the target's device name, the
            // result is null. It does not fall through to the device-name lookup below.
            if (byName.Count > 1)
                return byName.FirstOrDefault(m => string.Equals(
                    m.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
        }
        // Reached when the path missed and the friendly name was blank or matched no monitor.
        var byDevice = monitors.FirstOrDefault(m =>
            string.Equals(m.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
        if (byDevice is null) return null;
        // A device name can still name the wrong monitor — when both carry a
        // friendly name and the names differ, the target's monitor is not here.
        if (target.FriendlyName.Length > 0 && byDevice.FriendlyName.Length > 0
            && !string.Equals(byDevice.FriendlyName, target.FriendlyName, StringComparison.OrdinalIgnoreCase))
            return null;
        return byDevice;
    }
}
