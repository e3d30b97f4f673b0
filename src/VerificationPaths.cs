using System.IO;

namespace Corkboard;

/// <summary>
/// The folders the app keeps its files in: the user's roaming and local application data and the
/// temp folder, each fully qualified. A verification run sets TABLETOP_VERIFICATION_ROOT to a folder
/// of its own, and then all three lie inside it, so nothing touches the user's real folders.
/// </summary>
internal static class VerificationPaths
{
    internal const string RootVariable = "TABLETOP_VERIFICATION_ROOT";

    internal static string ApplicationData =>
        Redirected("ApplicationData") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    internal static string LocalApplicationData =>
        Redirected("LocalApplicationData") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    internal static string Temp => Redirected("Temp") ?? Path.GetFullPath(Path.GetTempPath());

    private static string? Redirected(string folder) =>
        Environment.GetEnvironmentVariable(RootVariable) is { Length: > 0 } root
            ? Path.GetFullPath(Path.Combine(root, folder))
            : null;
}
