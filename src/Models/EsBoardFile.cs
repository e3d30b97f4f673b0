/*
 * Top-level saved board: a format tag and version, the view's pan and scale, and the flat list of
 * item records.
 */
using System.Collections.Generic;

namespace Corkboard.Models;

public sealed class EsBoardFile
{
    public string Format { get; set; } = "es-board";
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public double PanX { get; set; }
    public double PanY { get; set; }
    public double Scale { get; set; } = 1;
    public List<EsItemDto> Items { get; set; } = new();
}
