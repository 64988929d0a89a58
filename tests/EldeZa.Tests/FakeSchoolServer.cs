using System.Net;
using System.Text;
using SolleDex.Models;
using SolleDex.Services;

namespace EldeZa.Tests;

/// <summary>
/// A loopback stand-in for the school's Supabase server and web API, started inside a test. It
/// answers each request from the first route whose method and path prefix match, records what
/// the client sent, and gives 404 to anything else. Starting it also writes the appsettings.json
/// that the program reads beside the test assembly and points the offline mirror at a fresh
/// folder, then builds the program's own services against it.
/// </summary>
public sealed class FakeSchoolServer : IDisposable
{
    public sealed record Request(string Method, string PathAndQuery, string Body, string? Authorization, string? Prefer);
    public sealed record Reply(int Status, string Body, string? ContentRange = null);

    private readonly HttpListener _listener = new();
    private readonly List<(string Method, string Path, Func<Request, Reply> Answer)> _routes = [];
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "eldeza-test-" + Guid.NewGuid().ToString("N"));

    public string Url { get; }
    public List<Request> Requests { get; } = [];
    public bool Healthy { get; set; } = true;

    public OfflineDatabaseService OfflineDb { get; }
    public NetworkStatusService Network { get; }
    public SupabaseService Service { get; }

    public FakeSchoolServer()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);

        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            $$$"""{"Supabase":{"Url":"{{{Url}}}","AnonKey":"anon-test"},"Storage":{"ApiUrl":"{{{Url}}}"},"App":{"AutoSyncIntervalMinutes":15}}""");
        Environment.SetEnvironmentVariable("SOLVOVEL_OFFLINE_DIR", _dataDir);
        OfflineDb = new OfflineDatabaseService();
        Network = new NetworkStatusService(new HttpClient(), null, watchSystem: false);
        Service = new SupabaseService(OfflineDb, Network);
    }

    public FakeSchoolServer On(string method, string path, Func<Request, Reply> answer)
    {
        lock (_routes) _routes.Insert(0, (method, path, answer));
        return this;
    }

    public FakeSchoolServer On(string method, string path, string json, int status = 200) =>
        On(method, path, _ => new Reply(status, json));

    /// <summary>Routes a password or refresh-token grant to a session of this user.</summary>
    public FakeSchoolServer SignsIn(Guid userId, string accessToken = "access-1", string refreshToken = "refresh-2") =>
        On("POST", "/auth/v1/token", _ => new Reply(200,
            $$$"""{"access_token":"{{{accessToken}}}","refresh_token":"{{{refreshToken}}}","expires_in":3600,"user":{"id":"{{{userId}}}","email":"guru@sekolah.test"}}"""));

    /// <summary>
    /// Puts the program in the state its sign-in leaves: a saved session that the service resumes
    /// with the server, and the signed-in profile. The sign-in methods themselves raise their event
    /// through WPF's Application, which cannot load here, so the profile is set as they set it.
    /// </summary>
    public async Task<Profile> SignedInAsAsync(UserRole role, string name = "Bu Sari")
    {
        var profile = new Profile { Id = Guid.NewGuid(), FullName = name, Role = role };
        SignsIn(profile.Id);
        await OfflineDb.SaveSessionAsync("guru@sekolah.test", "refresh-1");
        typeof(SupabaseService).GetProperty(nameof(SupabaseService.CurrentUser))!.SetValue(Service, profile);
        return profile;
    }

    public IEnumerable<Request> To(string method, string path) =>
        Requests.Where(r => r.Method == method && r.PathAndQuery.StartsWith(path, StringComparison.Ordinal));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Each request is answered on its own, as the real server does, so a slow answer does
            // not hold back the others.
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var request = new Request(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
            await reader.ReadToEndAsync(), context.Request.Headers["Authorization"], context.Request.Headers["Prefer"]);
        var path = context.Request.Url.AbsolutePath;
        Reply reply;
        if (path == "/auth/v1/health") reply = new Reply(Healthy ? 200 : 503, "{}");
        else
        {
            lock (Requests) Requests.Add(request);
            Func<Request, Reply>? answer;
            lock (_routes) answer = _routes.FirstOrDefault(r => r.Method == request.Method && path.StartsWith(r.Path, StringComparison.Ordinal)).Answer;
            reply = answer?.Invoke(request) ?? new Reply(404, """{"message":"not found"}""");
        }
        var bytes = Encoding.UTF8.GetBytes(reply.Body);
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = "application/json";
        if (reply.ContentRange != null) context.Response.Headers["Content-Range"] = reply.ContentRange;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose()
    {
        Network.Dispose();
        _listener.Close();
        try { Directory.Delete(_dataDir, recursive: true); } catch (IOException) { }
    }
}
