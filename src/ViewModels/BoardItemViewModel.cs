using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Corkboard.Media;
using Corkboard.Models;

namespace Corkboard.ViewModels;

/// <summary>
/// One card on the board: its frame, its words or media, and the view state the canvas keeps
/// for it. Properties named in <see cref="SavedDocument"/> are the saved document; the rest
/// are presentation and caches.
/// </summary>
public partial class BoardItemViewModel : ObservableObject
{
    public BoardItemViewModel(string id, BoardItemType type, double x, double y, double width, double height, int zIndex)
    {
        Id = id;
        Type = type;
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
        this.zIndex = zIndex;
    }

    public string Id { get; }
    public BoardItemType Type { get; }

    [ObservableProperty] private double x;
    [ObservableProperty] private double y;
    [ObservableProperty] private double width;
    [ObservableProperty] private double height;
    [ObservableProperty] private int zIndex;

    /// <summary>Quarter turns of the card's contents, in degrees (0, 90, 180 or 270).</summary>
    [ObservableProperty] private int rotation;

    /// <summary>The part of a photo the card shows; null shows the whole picture.</summary>
    [ObservableProperty] private ImageCrop? crop;

    partial void OnRotationChanged(int value)
    {
        OnPropertyChanged(nameof(IsOnItsSide));
        OnPictureGeometryChanged();
    }

    partial void OnCropChanged(ImageCrop? value) => OnPictureGeometryChanged();

    partial void OnWidthChanged(double value) => OnPictureGeometryChanged();

    partial void OnHeightChanged(double value) => OnPictureGeometryChanged();

    /// <summary>
    /// Any angle as a quarter turn in 0..270: 450 gives 90, -90 gives 270, and an angle
    /// between quarters goes to the nearest one.
    /// </summary>
    public static int NormalizedRotation(int degrees)
    {
        var quarter = (int)Math.Round(degrees / 90.0) % 4;
        return (quarter < 0 ? quarter + 4 : quarter) * 90;
    }

    /// <summary>True at 90 or 270 degrees: the picture's width runs along the card's height.</summary>
    public bool IsOnItsSide => Rotation is 90 or 270;

    /// <summary>Only pictures turn: photos, GIFs and videos.</summary>
    public bool CanRotate => Type is BoardItemType.Photo or BoardItemType.Gif or BoardItemType.Video;

    /// <summary>
    /// Turns the contents by whole quarter turns. An odd number of turns swaps the card's
    /// width and height about its centre, so the picture keeps its shape.
    /// </summary>
    public void RotateBy(int quarterTurns)
    {
        if (quarterTurns % 4 == 0) return;
        Rotation = NormalizedRotation(Rotation + quarterTurns * 90);
        if (quarterTurns % 2 == 0) return;
        double centreX = X + Width / 2, centreY = Y + Height / 2;
        double oldWidth = Width, oldHeight = Height;
        X = centreX - oldHeight / 2;
        Y = centreY - oldWidth / 2;
        Width = oldHeight;
        Height = oldWidth;
    }

    // ---- Selection and view state -------------------------------------------

    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isHovered;
    [ObservableProperty] private bool isEditing;
    /// <summary>Set to ask the card's control to take keyboard focus; the control clears it.</summary>
    [ObservableProperty] private bool requestFocus;
    /// <summary>A placeholder whose media is still arriving.</summary>
    [ObservableProperty] private bool isImporting;

    private IReadOnlySet<ConnectionSide> _portSides = new HashSet<ConnectionSide>();
    /// <summary>Sides of the card where a wire port shows, so no resize handle sits there.</summary>
    internal IReadOnlySet<ConnectionSide> PortSides
    {
        get => _portSides;
        set => SetProperty(ref _portSides, value);
    }

    private List<BoardConnection> _connections = new();
    /// <summary>Wires leaving this card. Replaced whole on every change, so it notifies.</summary>
    internal List<BoardConnection> Connections
    {
        get => _connections;
        set => SetProperty(ref _connections, value);
    }

    // ---- Notes, text and groups -----------------------------------------------

    private string _noteText = "";
    /// <summary>A note's or text label's words, or a group's title. Never null.</summary>
    public string NoteText
    {
        get => _noteText;
        set => SetProperty(ref _noteText, value ?? "");
    }

    [ObservableProperty] private double fontSize = 14;
    [ObservableProperty] private bool isBold;
    [ObservableProperty] private bool isItalic;
    [ObservableProperty] private bool isUnderline;
    /// <summary>"Left", "Center" or "Right".</summary>
    [ObservableProperty] private string textAlign = "Left";
    /// <summary>A text label whose width follows its words rather than wrapping inside a pinned width.</summary>
    [ObservableProperty] private bool textAutoWidth;
    /// <summary>The card's own typeface; empty takes the theme's.</summary>
    [ObservableProperty] private string fontFamilyName = "";
    /// <summary>The card's own ink; empty takes the theme's.</summary>
    [ObservableProperty] private string textColorHex = "";
    /// <summary>A note's own paper colour; empty takes the theme's.</summary>
    [ObservableProperty] private string noteColorHex = "";
    [ObservableProperty] private string groupColorHex = "#4AB8D8";
    /// <summary>Ids of the cards a group holds; edited in place as cards move in and out.</summary>
    [ObservableProperty] private List<string> memberIds = new();
    /// <summary>A group kept as a reference set: it has no title bar.</summary>
    [ObservableProperty] private bool isReferenceSet;

    // ---- Links ----------------------------------------------------------------

    private string _linkUrl = "";
    public string LinkUrl
    {
        get => _linkUrl;
        set => SetProperty(ref _linkUrl, value ?? "");
    }

    private string _linkHost = "";
    public string LinkHost
    {
        get => _linkHost;
        set => SetProperty(ref _linkHost, value ?? "");
    }

    private string _linkTitle = "";
    public string LinkTitle
    {
        get => _linkTitle;
        set => SetProperty(ref _linkTitle, value ?? "");
    }

    [ObservableProperty] private string? linkPrice;
    /// <summary>A listing's availability key (see VintedLink.Key); null when never checked.</summary>
    [ObservableProperty] private string? linkAvailability;
    /// <summary>Unix seconds of the last confirmed availability check.</summary>
    [ObservableProperty] private double? linkCheckedAt;
    /// <summary>True while an availability check runs.</summary>
    [ObservableProperty] private bool linkChecking;

    // ---- Copies ---------------------------------------------------------------

    /// <summary>A copy under a fresh id at <paramref name="zIndex"/>.</summary>
    public BoardItemViewModel Clone(int zIndex)
    {
        var clone = new BoardItemViewModel(Guid.NewGuid().ToString("N"), Type, X, Y, Width, Height, zIndex);
        clone.CopyFrom(this);
        clone.ZIndex = zIndex;
        clone.IsSelected = IsSelected;
        return clone;
    }

    /// <summary>
    /// A copy that keeps this card's id, for undo snapshots and saving, so wires and group
    /// member lists still point at it. Media bytes and decoded pictures are shared, not copied.
    /// </summary>
    public BoardItemViewModel CloneWithSameId()
    {
        var clone = new BoardItemViewModel(Id, Type, X, Y, Width, Height, ZIndex);
        clone.CopyFrom(this);
        clone.IsSelected = IsSelected;
        return clone;
    }

    /// <summary>
    /// Takes on every saved property of <paramref name="other"/> (undo restores through this),
    /// each through its setter so the board sees what changed. Selection, hover and editing
    /// stay as they are.
    /// </summary>
    public void CopyFrom(BoardItemViewModel other)
    {
        X = other.X;
        Y = other.Y;
        Width = other.Width;
        Height = other.Height;
        ZIndex = other.ZIndex;
        Rotation = other.Rotation;
        Crop = other.Crop;
        // Lists are taken only when they differ, so an undo that leaves them alone redraws no wires.
        if (!Connections.SequenceEqual(other.Connections)) Connections = [.. other.Connections];

        NoteText = other.NoteText;
        FontSize = other.FontSize;
        IsBold = other.IsBold;
        IsItalic = other.IsItalic;
        IsUnderline = other.IsUnderline;
        TextAlign = other.TextAlign;
        TextAutoWidth = other.TextAutoWidth;
        FontFamilyName = other.FontFamilyName;
        TextColorHex = other.TextColorHex;
        NoteColorHex = other.NoteColorHex;
        GroupColorHex = other.GroupColorHex;
        if (!MemberIds.SequenceEqual(other.MemberIds)) MemberIds = [.. other.MemberIds];
        IsReferenceSet = other.IsReferenceSet;

        LinkUrl = other.LinkUrl;
        LinkHost = other.LinkHost;
        LinkTitle = other.LinkTitle;
        LinkPrice = other.LinkPrice;
        LinkAvailability = other.LinkAvailability;
        LinkCheckedAt = other.LinkCheckedAt;

        CopyMediaFrom(other);
    }
}
