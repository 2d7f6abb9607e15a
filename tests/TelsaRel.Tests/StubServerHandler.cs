/*
 * Answers HttpClient requests in memory from the files under StubsFolder/update-server, recording
 * each request path before deciding the reply. Tests add entries to Redirects and CutPaths before
 * calling a service, then read RequestedPaths to count attempts.
 */
using System.Net;

namespace TelsaRel.Tests;

/// <summary>
/// Serves stubs/update-server by request path, as a static file host does; Redirects answer 302,
/// and the body of a CutPaths file breaks off halfway, as when the connection drops.
/// </summary>
public class StubServerHandler : HttpMessageHandler
{
    public const string BaseUrl = "http://127.0.0.1:8080/";

    public Dictionary<string, string> Redirects { get; } = [];
    public HashSet<string> CutPaths { get; } = [];
    public List<string> RequestedPaths { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // AbsolutePath keeps percent-escapes, so keys in Redirects and CutPaths must be written
        // escaped, while the file lookup below unescapes them.
        var path = request.RequestUri!.AbsolutePath;
        RequestedPaths.Add(path);
        var response = new HttpResponseMessage(HttpStatusCode.NotFound);
        var file = Path.Combine(TestEnvironment.StubsFolder, "update-server", Uri.UnescapeDataString(path).TrimStart('/'));
        // A redirect wins over a file at the same path; anything neither redirected nor found
        // stays a 404 with no content.
        if (Redirects.TryGetValue(path, out var location))
        {
            response.StatusCode = HttpStatusCode.Redirect;
            response.Headers.Location = new Uri(location, UriKind.Relative);
        }
        else if (File.Exists(file))
        {
            response.StatusCode = HttpStatusCode.OK;
            var body = File.ReadAllBytes(file);
            // A cut body holds the first half of the file: a 10-byte file sends 5 bytes and then
            // fails.
            response.Content = CutPaths.Contains(path) ? new StreamContent(new CutStream(body[..(body.Length / 2)])) : new ByteArrayContent(body);
        }
        return Task.FromResult(response);
    }

    private sealed class CutStream(byte[] start) : MemoryStream(start)
    {
        /// <summary>
        /// Reading past the halved data throws instead of returning zero, so the client sees a
        /// broken transfer rather than a short but complete one.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            Position < Length ? base.Read(buffer, offset, count) : throw new IOException("The connection was reset.");
    }
}
