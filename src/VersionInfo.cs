using System.Reflection;

namespace cydetra;

/// <summary>The program's version, read from the assembly (set in cydetra.csproj).</summary>
public static class VersionInfo
{
    public static string DisplayVersion { get; } =
        "v" + (typeof(VersionInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
}
