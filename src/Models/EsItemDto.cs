/*
 * Flat record for one saved board item of any kind. It holds position, size and integer stacking
 * order, plus nullable fields for media, page, video, PDF, text, note, group and link content.
 * Only Connections is marked to be left out of the output when null. The other nullable fields
 * carry no such attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Corkboard.Models;

public sealed class EsItemDto
{
    public BoardItemType Type { get; set; }
    /// <summary>
    /// Defaults to an empty string, so an item built in code never has a null id.
    /// </summary>
    public string Id { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public int Z { get; set; }
    public string? MediaDataUri { get; set; }
    public string? MediaFilePath { get; set; }
    public string? OriginalDataUri { get; set; }
    public string? OriginalFilePath { get; set; }
    /// <summary>
    /// Nullable crop values keep a missing crop distinct from a crop of zero.
    /// </summary>
    public double? OriginalCropX { get; set; }
    public double? OriginalCropY { get; set; }
    public double? OriginalCropW { get; set; }
    public double? OriginalCropH { get; set; }
    public int? Rotation { get; set; }
    public string? PageArchiveDataUri { get; set; }
    public List<string>? PageTiles { get; set; }
    public int? PageWidth { get; set; }
    public int? PageHeight { get; set; }
    public int? PageTileHeight { get; set; }
    public double? PageScrollY { get; set; }
    public double? CropX { get; set; }
    public double? CropY { get; set; }
    public double? CropW { get; set; }
    public double? CropH { get; set; }
    public string? VideoDataUri { get; set; }
    public string? VideoFilePath { get; set; }
    public string? DurationLabel { get; set; }
    public string? PdfDataUri { get; set; }
    public string? PdfFilePath { get; set; }
    public int? PdfPage { get; set; }
    public string? SourcePath { get; set; }
    public string? Text { get; set; }
    public double? FontSize { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public string? Align { get; set; }
    public bool? AutoWidth { get; set; }
    public string? FontFamily { get; set; }
    public string? TextColor { get; set; }
    public string? NoteColor { get; set; }

    /// <summary>Item hyperlinks. Omitted from the file when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<EsConnection>? Connections { get; set; }

    public string? GroupColorHex { get; set; }
    public List<string>? MemberIds { get; set; }
    public bool? IsReferenceSet { get; set; }
    public string? LinkUrl { get; set; }
    public string? LinkHost { get; set; }
    public string? LinkTitle { get; set; }
    public string? LinkPrice { get; set; }
    public string? LinkAvailability { get; set; }
    public double? LinkCheckedAt { get; set; }
    public string? PreviewDataUri { get; set; }
}
