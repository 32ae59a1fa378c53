using System.Reflection;

namespace SqlDebugger.App.Services;

/// <summary>The version of this build, as the title bar, the settings, the licence check and the start report show it.</summary>
public static class AppVersion
{
    public static string Current { get; } = Read();

    static string Read()
    {
        var assembly = typeof(AppVersion).Assembly;
        // The informational version may carry "+<commit>" from the build; only the version is shown.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        var v = assembly.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }
}
