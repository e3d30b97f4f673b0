using System.IO;
using System.Text.Json;
using Corkboard.Media;
using Corkboard.Models;

namespace Corkboard.Services;

/// <summary>Reads, and writes, the app's own preferences.</summary>
public static class AppSettingsService
{
    private static readonly string SettingsPath = Path.Combine(VerificationPaths.ApplicationData, "Tabletop", "settings.json");

    /// <summary>Loads the app's settings from disk, or, failing that, a brand new, untouched set of them.</summary>
    public static AppSettings Load() => Load(SettingsPath);

    /// <summary>
    /// A JSON document that cannot be read is set aside, rather than replaced, so a damaged file's settings are never lost without a use to them.
    /// </summary>
    internal static AppSettings Load(string path)
    {
        // With no main file there is nothing to set aside, so the backup is tried directly, then a
        // new default set.
        if (!File.Exists(path))
            return Read(path + ".bak") ?? new AppSettings();
        var loaded = Read(path);
        if (loaded is not null)
            return loaded;
        try
        {
            // The stamp is to the second, so two failed loads within one second share a name and
            // the second move overwrites the first.
            string kept = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            // The damaged file is moved out of the way so the next save does not copy it over the
            // good backup.
            File.Move(path, kept, true);
            AppLog.Note("settings", "The settings could not be read: kept as " + Path.GetFileName(kept));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If the file cannot be moved it stays in place, and the next save copies it into the
            // backup.
            AppLog.Failure("settings", "The settings could not be read or set aside", e);
        }
        return Read(path + ".bak") ?? new AppSettings();
    }

    /// <summary>
    /// Reads one settings file, or <c>null</c> when it is missing, unreadable, or not a settings file, so that a damaged file can
    /// fall back to its backup.
    /// </summary>
    private static AppSettings? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            string json = File.ReadAllText(path);
            // A JSON literal null deserializes to null rather than throwing, so it is treated like
            // a damaged file.
            var settings = JsonSerializer.Deserialize<AppSettings>(json);
            if (settings is null)
                return null;
            // A stored group colour is passed through the current palette on every load, so the
            // value handed back may differ from the one on disk.
            settings.DefaultGroupColorHex = GroupPalette.Current(settings.DefaultGroupColorHex);
            return settings;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes the app's settings to disk, creating the folder they live in if it is missing.</summary>
    public static void Save(AppSettings settings) => Save(settings, SettingsPath);

    /// <summary>
    /// Writes, to a sibling file first and then over the one in place, so that closing the app in the middle of writing it cannot
    /// leave behind a half-written settings file for the next start-up to read.
    /// </summary>
    internal static void Save(AppSettings settings, string path)
    {
        // A random name per save keeps two overlapping saves from sharing, or CreateNew from
        // failing on, a leftover temporary file.
        string temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                JsonSerializer.Serialize(stream, settings, new JsonSerializerOptions { WriteIndented = true });
                // Flushing to disk before the move keeps a crash from leaving the renamed file
                // without its contents.
                stream.Flush(true);
            }
            // The backup is taken only once the new contents are fully written, so a failed
            // serialization leaves both files as they were.
            if (File.Exists(path))
                File.Copy(path, path + ".bak", true);
            File.Move(temporary, path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is dropped after cleanup; the caller gets no error and the old file
            // stays in place.
            try { File.Delete(temporary); }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
        }
    }
}
