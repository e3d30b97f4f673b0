/*
 * Starts a LocalSharePreviewHost on the loopback address and talks to it over real HTTP. The
 * session Start returns supplies Port, Token and Url. The page must be served at the token's URL
 * and the board bytes under "/data" as JSON, while everything else gets 404. Each host must get
 * its own token, and Stop must shut the listener.
 */
using System.Net;
using System.Text;
using Corkboard.Services;
using Xunit;

namespace Corkboard.Tests;

public class LocalShareTests
{
    static readonly byte[] Board = Encoding.UTF8.GetBytes("""{"Name":"Moodboard","Items":[]}""");

    [Fact]
    public async Task ServesThePageAndItsDataUnderTheTokenOnly()
    {
        using var host = new LocalSharePreviewHost();
        var session = host.Start("Moodboard", Board, IPAddress.Loopback);
        using var http = new HttpClient();

        Assert.Equal($"http://127.0.0.1:{session.Port}/preview/{session.Token}", session.Url);
        Assert.Equal(LocalSharePreviewHtml.Document, await http.GetStringAsync(session.Url));
        var data = await http.GetAsync(session.Url + "/data");
        Assert.Equal("application/json", data.Content.Headers.ContentType?.MediaType);
        Assert.Equal(Board, await data.Content.ReadAsByteArrayAsync());

        var root = $"http://127.0.0.1:{session.Port}";
        // A zero token of the right length, a wrong token, the root and the bare prefix all get
        // 404, so only the exact token path serves anything.
        foreach (var wrong in new[] { "/preview/" + new string('0', session.Token.Length), "/preview/x/data", "/", "/preview" })
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(root + wrong)).StatusCode);
    }

    [Fact]
    public async Task EachShareHasItsOwnTokenAndStopClosesIt()
    {
        var host = new LocalSharePreviewHost();
        var session = host.Start("Moodboard", Board, IPAddress.Loopback);
        using var other = new LocalSharePreviewHost();
        Assert.NotEqual(session.Token, other.Start("Moodboard", Board, IPAddress.Loopback).Token);
        using var http = new HttpClient();

        // Calling Stop twice and then Dispose must not throw. Afterwards the request fails to
        // connect, which is why an HttpRequestException is expected instead of a status code.
        host.Stop();
        host.Stop();
        host.Dispose();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(session.Url + "/data"));
    }
}
