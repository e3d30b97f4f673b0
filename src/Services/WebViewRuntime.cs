/*
 * Detects whether the WebView2 runtime is present by reading the "pv" version value under one
 * client registry key, checking the 32-bit local-machine view and the current-user hive. Require
 * turns a negative result into a dedicated exception, and callers supply IsInstalled's value to
 * it.
 */
using System.IO;
using Microsoft.Win32;

namespace Corkboard.Services;

/// <summary>
/// Detects the Evergreen WebView2 Runtime without invoking its installer.
/// </summary>
internal sealed class WebViewRuntimeMissingException : InvalidOperationException
{
    internal WebViewRuntimeMissingException()
        : base("Microsoft Edge WebView2 Runtime is required for loading dynamic pages and saving pages. Install the Evergreen Runtime from https://developer.microsoft.com/microsoft-edge/webview2/ or run the Tabletop setup. Direct images and native imports still work.")
    { }
}

internal static class WebViewRuntime
{
    const string Client = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    internal static bool IsInstalled
    {
        get
        {
            try
            {
                using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using RegistryKey user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                using RegistryKey? machineClient = machine.OpenSubKey(Client);
                using RegistryKey? userClient = user.OpenSubKey(Client);
                // Either hive is enough. A missing key or value yields null, which ValidVersion
                // rejects, so an absent runtime reads as false.
                return ValidVersion(machineClient?.GetValue("pv") as string) || ValidVersion(userClient?.GetValue("pv") as string);
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                // Registry access or I/O failures count as not installed instead of propagating.
                return false;
            }
        }
    }

    internal static bool ValidVersion(string? text) =>
        Version.TryParse(text, out Version? version) && version > new Version(0, 0, 0, 0);

    internal static void Require(bool installed)
    {
        if (!installed) throw new WebViewRuntimeMissingException();
    }
}
