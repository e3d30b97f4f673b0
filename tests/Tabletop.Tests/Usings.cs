using System.Runtime.CompilerServices;

namespace Corkboard.Tests
{
    internal static class TestRoot
    {
        /// <summary>
        /// Every folder the app writes to lies under one fresh temp folder for the whole run, set
        /// before any test touches a service.
        /// </summary>
        [ModuleInitializer]
        internal static void AimVerificationPaths() => Environment.SetEnvironmentVariable(
            VerificationPaths.RootVariable, NewFolder());

        internal static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "tabletop-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

// The WPF-free files of src/ are compiled without WPF: AppLog names System.Windows in a using
// without using it, and Mp4Size reports a System.Windows.Size.
namespace System.Windows
{
    internal readonly record struct Size(double Width, double Height);
}
