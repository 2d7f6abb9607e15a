using System.Net;

namespace TelsaRel.Tests;

/// <summary>
/// Serves stubs/update-server by request path, as a static file host does; Redirects answer 302.
/// </summary>
public class StubServerHandler : HttpMessageHandler
{
    public const string BaseUrl = "http://127.0.0.1:8080/";

    public Dictionary<string, string> Redirects { get; } = [];
    public List<string> RequestedPaths { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        RequestedPaths.Add(path);
        var response = new HttpResponseMessage(HttpStatusCode.NotFound);
        var file = Path.Combine(TestEnvironment.StubsFolder, "update-server", Uri.UnescapeDataString(path).TrimStart('/'));
        if (Redirects.TryGetValue(path, out var location))
        {
            response.StatusCode = HttpStatusCode.Redirect;
            response.Headers.Location = new Uri(location, UriKind.Relative);
        }
        else if (File.Exists(file))
        {
            response.StatusCode = HttpStatusCode.OK;
            response.Content = new ByteArrayContent(File.ReadAllBytes(file));
        }
        return Task.FromResult(response);
    }
}
