using System.Net;
using QuaroTro.Bridge.Edge.Core.Storage;

namespace QuaroTro.Bridge.Edge.Core.Tests;

internal sealed class FixedKeyProvider : ILocalDbKeyProvider
{
    public string GetPragmaKeyArgument() => "\"x'00'\"";
}

internal static class TestDb
{
    public static SessionDatabase Create() =>
        new(Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"), "sessions.db"), new FixedKeyProvider());
}

/// <summary>Answers every request with <c>respond</c> (404 without one) and keeps the last request's address.</summary>
internal sealed class CloudStub(Func<HttpRequestMessage, HttpResponseMessage>? respond = null) : IHttpClientFactory
{
    public Uri? LastUri { get; private set; }
    private Func<HttpRequestMessage, HttpResponseMessage>? Respond { get; } = respond;

    public HttpClient CreateClient(string name) => new(new Handler(this));

    private sealed class Handler(CloudStub owner) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            owner.LastUri = request.RequestUri;
            return Task.FromResult(owner.Respond?.Invoke(request) ?? new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
