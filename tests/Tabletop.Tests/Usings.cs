using System.Runtime.CompilerServices;

namespace Corkboard.Tests
{
    internal static class TestRoot
    {
        private static readonly string Runs = Path.Combine(Path.GetTempPath(), "tabletop-tests");
        private static readonly string Run = Path.Combine(Runs, Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Every folder the app writes to lies under this run's temp folder, set before any test
        /// touches a service. Earlier runs' folders go once they are a day old.
        /// </summary>
        [ModuleInitializer]
        internal static void AimVerificationPaths()
        {
            Environment.SetEnvironmentVariable(VerificationPaths.RootVariable, NewFolder());
            foreach (var old in new DirectoryInfo(Runs).GetDirectories().Where(old => old.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)))
                try { old.Delete(recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        internal static string NewFolder() => Directory.CreateDirectory(Path.Combine(Run, Guid.NewGuid().ToString("N"))).FullName;
    }
}

// The WPF-free files of src/ are compiled without WPF: AppLog names System.Windows in a using
// without using it, and Mp4Size reports a System.Windows.Size.
namespace System.Windows
{
    internal readonly record struct Size(double Width, double Height);
}
