using System.Collections.Generic;

namespace Corkboard.Models;

/// <summary>
/// Which board object property names are recorded in the saved document.
/// Other properties are presentation or caches.
/// </summary>
internal static class SavedDocument
{
    /// <summary>
    /// Names must match board object property names exactly. A name left out here is treated as not
    /// part of the document.
    /// </summary>
    private static readonly HashSet<string> Properties = new()
    {
        "X", "Y", "Width", "Height", "ZIndex", "PdfPageIndex", "Crop", "Rotation",
        "HasMedia", "HasVideo", "HasPdf", "HasPage", "HasPreview", "NoteText", "FontSize",
        "IsBold", "IsItalic", "IsUnderline", "TextAlign", "TextAutoWidth", "FontFamilyName",
        "TextColorHex", "NoteColorHex", "GroupColorHex", "IsReferenceSet", "Connections",
        "LinkUrl", "LinkHost", "LinkTitle", "LinkPrice", "LinkAvailability", "LinkCheckedAt"
    };

    internal static bool Records(string propertyName) => Properties.Contains(propertyName);
}
