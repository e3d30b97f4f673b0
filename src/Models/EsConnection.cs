/*
 * Converts links to and from a string-based saved form, writing enum values by name and reading
 * them back only when the name is defined.
 */
using System;

namespace Corkboard.Models;

public sealed class EsConnection
{
    public string TargetId { get; set; }
    public string? Label { get; set; }
    public string? Style { get; set; }
    public string? SourceSide { get; set; }
    public string? TargetSide { get; set; }

    internal static EsConnection From(BoardConnection edge) => new()
    {
        TargetId = edge.TargetId,
        Label = edge.Label,
        Style = edge.Style?.ToString(),
        SourceSide = edge.SourceSide?.ToString(),
        TargetSide = edge.TargetSide?.ToString()
    };

    /// <summary>
    /// An entry with a null or empty target yields no link at all.
    /// </summary>
    internal BoardConnection? ToConnection() => string.IsNullOrEmpty(TargetId)
        ? null
        : new BoardConnection(TargetId, Label,
            Parse<ConnectionStyle>(Style), Parse<ConnectionSide>(SourceSide), Parse<ConnectionSide>(TargetSide));

    /// <summary>
    /// A null, empty or unknown name gives null instead of throwing, so an unrecognised style or
    /// side loads as unset.
    /// </summary>
    private static T? Parse<T>(string? value) where T : struct, Enum
        => Enum.IsDefined(typeof(T), value ?? "") ? Enum.Parse<T>(value!) : null;
}
