using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ValbeLix.Core.Backend;
using Xunit;

// The stores and settings keep static state and read the app-data folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValbeLix.Tests;

/// <summary>
/// Points the app-data folder at a temp folder of this run before any code reads it
/// (several paths are computed once, in static fields).
/// </summary>
internal static class TestAppData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "valbelix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    /// <summary>The program's own folder under app data: %AppData%/ValbeLix.</summary>
    public static string ValbeLixFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix");
}

/// <summary>
/// Stands for an outside host: answers each request through the test's own function and keeps
/// every request with its body, so the test can read what the code sent.
/// </summary>
internal sealed class FakeHost : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _answer;
    public readonly List<(HttpRequestMessage Request, string Body)> Requests = new();

    public FakeHost(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => _answer = answer;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((request, body));
        return _answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>The backend as the tests reach it: a SupabaseClient on a FakeHost.</summary>
internal static class TestBackend
{
    public const string Url = "https://backend.example";
    public const string UserId = "11111111-2222-3333-4444-555555555555";

    /// <summary>
    /// Signed in the way the program starts: a session kept in the secret store and restored from it.
    /// </summary>
    public static SupabaseClient SignedIn(FakeHost host, ISecretStore? secrets = null)
    {
        secrets ??= new FileSecretStore(Path.Combine(TestAppData.Root, Guid.NewGuid().ToString("N") + ".json"));
        secrets.Set("supabase.session", JsonSerializer.Serialize(new SupabaseSession
        {
            AccessToken = "access-1",
            RefreshToken = "refresh-1",
            ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            UserId = UserId,
            Email = "me@example.com",
        }));
        var client = new SupabaseClient(new HttpClient(host), secrets, Url, "anon-key");
        client.TryRestoreSession();
        return client;
    }
}
