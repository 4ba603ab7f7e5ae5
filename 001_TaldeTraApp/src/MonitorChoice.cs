using TaldeTra.Render;

namespace TaldeTra.App;

/// <summary>A monitor, in the picker and in the mapping editor.</summary>
public sealed record MonitorChoice(MonitorTarget Target, string Label, MonitorInfo Info);
