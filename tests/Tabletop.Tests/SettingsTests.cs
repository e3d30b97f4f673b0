/*
 * Tests for settings persistence and the image cache limit. Load and Save with no path use the
 * default location, which the module initializer points at a temp folder. With an explicit path,
 * Save keeps the previous file as .bak. Load sets a damaged file aside and reads that backup.
 * ImageCacheLimit checks stored and typed values and converts gigabytes to bytes.
 */
using System.Text.Json;
using Corkboard.Models;
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsComeBackOnTheNextLoad()
    {
        var settings = AppSettingsService.Load();
        settings.IsDarkMode = true;
        settings.RecentFiles = ["C:/boards/trip.table"];
        settings.ImageCacheLimitGb = 7;
        AppSettingsService.Save(settings);

        var loaded = AppSettingsService.Load();

        Assert.True(loaded.IsDarkMode);
        Assert.Equal(["C:/boards/trip.table"], loaded.RecentFiles);
        Assert.Equal(7, loaded.ImageCacheLimitGb);
        // The default file lies at Tabletop/settings.json under ApplicationData.
        Assert.True(File.Exists(Path.Combine(VerificationPaths.ApplicationData, "Tabletop", "settings.json")));
    }

    [Fact]
    public void ADamagedFileIsSetAsideAndTheBackupIsRead()
    {
        var path = Path.Combine(TestRoot.NewFolder(), "settings.json");
        AppSettingsService.Save(new AppSettings { ZoomSpeed = "Fast" }, path);
        AppSettingsService.Save(new AppSettings { ZoomSpeed = "Slow" }, path); // the first becomes .bak
        File.WriteAllText(path, "{ not json");

        var loaded = AppSettingsService.Load(path);

        // Fast comes from the .bak left by the first save.
        Assert.Equal("Fast", loaded.ZoomSpeed);
        // The unreadable file is renamed to settings.corrupt-*.json rather than left in place.
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "settings.corrupt-*.json"));
    }

    [Theory]
    [InlineData("\"big\"")]
    [InlineData("2.5")]
    [InlineData("9999999999")]
    [InlineData("-1")]
    [InlineData("101")]
    public void AnUnusableCacheLimitReadsAsTheDefault(string stored)
    {
        // A string, a fraction, a value beyond int, a negative and one above 100 each fall back to
        // DefaultGb without failing the other properties.
        var settings = JsonSerializer.Deserialize<AppSettings>($"{{\"ImageCacheLimitGb\":{stored},\"IsDarkMode\":true}}")!;

        Assert.Equal(ImageCacheLimit.DefaultGb, settings.ImageCacheLimitGb);
        Assert.True(settings.IsDarkMode); // the rest of the file still loads
    }

    [Fact]
    public void CacheLimitBytesDoNotOverflowPastTwoGigabytes()
    {
        // 100 GiB is past int range, so ToBytes must work in long. The out-of-range 500 yields 2
        // GiB.
        Assert.Equal(3L << 30, ImageCacheLimit.ToBytes(3));
        Assert.Equal(100L << 30, ImageCacheLimit.ToBytes(100));
        Assert.Equal(2L << 30, ImageCacheLimit.ToBytes(500));
    }

    [Theory]
    [InlineData("007", true)]
    [InlineData("100", true)]
    [InlineData("101", false)]
    [InlineData("+5", false)]
    [InlineData(" 5", false)]
    [InlineData("1,000", false)]
    public void HandEditedCacheLimitsMustBePlainDigitsInRange(string text, bool accepted) =>
        Assert.Equal(accepted, ImageCacheLimit.TryParse(text, out _));
}
