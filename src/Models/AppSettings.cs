/*
 * Holds the user's preferences as one mutable object, with property initializers supplying the
 * values a new instance starts with. Most members are plain auto-properties. The image cache limit
 * differs: every assignment goes through ImageCacheLimit.Normalize, and a custom JSON converter
 * handles how it is read and written.
 */
namespace Corkboard.Models;

using System.Collections.Generic;

public sealed class AppSettings
{
    public bool IsDarkMode { get; set; }
    public bool FlatLogo { get; set; }
    public string LastSeenChangelogVersion { get; set; } = "";
    public string DefaultGroupColorHex { get; set; } = "#9A9A9A";
    public bool SnapToGridDefault { get; set; }
    public bool ShowGridDefault { get; set; }
    public string ZoomSpeed { get; set; } = "Normal";
    public string ConnectionStyle { get; set; } = "Smooth";
    public bool BetaFeaturesEnabled { get; set; }
    public bool ColorPaletteEnabled { get; set; }
    public bool DockAutoHideEnabled { get; set; } = true;
    public List<string> RecentFiles { get; set; } = new();
    public List<string> PinnedFiles { get; set; } = new();
    public bool RecentOnEmptyBoard { get; set; } = true;
    public bool AutoHideWindowControls { get; set; } = true;
    public bool CheckForUpdatesAutomatically { get; set; } = true;
    public bool RoundedCorners { get; set; } = true;
    public bool WindowRimVisible { get; set; } = true;
    public bool AnimationsEnabled { get; set; } = true;
    public string VideoProfile { get; set; } = "Quality";
    /// <summary>
    /// The initial 2 is assigned to the field directly, so it is not passed through Normalize.
    /// </summary>
    private int _imageCacheLimitGb = 2;
    /// <summary>
    /// JSON reads and writes of this property go through the converter, and a deserialized value
    /// still reaches the setter below.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(ImageCacheLimitConverter))]
    public int ImageCacheLimitGb
    {
        get => _imageCacheLimitGb;
        // Every assignment, including deserialization, is normalized, so the getter returns either
        // the initial 2 or a value Normalize produced.
        set => _imageCacheLimitGb = ImageCacheLimit.Normalize(value);
    }
    public bool GlassEnabled { get; set; } = true;
    public string GlassTone { get; set; } = "Dark";
    /// <summary>
    /// Glass values are stored as given; nothing here limits them to a range.
    /// </summary>
    public double GlassDarkness { get; set; } = 0.38;
    public double GlassFrost { get; set; } = 0.18;
    public double GlassEdge { get; set; } = 0.53;
    public double GlassAberration { get; set; } = 0.08;
    public double GlassGlare { get; set; } = 0.50;
    public double GlassGlareAngle { get; set; } = 0.14;
}
