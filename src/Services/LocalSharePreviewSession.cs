/*
 * Records where a board's local preview is served and builds its URL.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace Corkboard.Services;

public sealed record LocalSharePreviewSession(string Address, int Port, string Token, string BoardName)
{
    public string Url => $"http://{Address}:{Port}/preview/{Token}";
}
