/*
 * Sends authenticated requests to the school's web API and turns the replies into JSON, PDF bytes
 * or a query string. SendAsync is the single route out. It checks the API path, requires the base
 * URL to be HTTPS on SchoolHost, fetches a session token and sends a bearer-authorized GET or
 * POST. A failed reply becomes an InvalidOperationException that carries the server's "error" text
 * when present. Every call builds a new HttpClient over one shared handler, so pooled connections
 * are reused across calls.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolleDex.Services;

public sealed class NativeApiService
{
    private readonly Func<HttpClient> _createClient;
    /// <summary>
    /// With redirects off, a 3xx reply is not a success and takes the error path. Pooled
    /// connections are replaced after 10 minutes.
    /// </summary>
    private static readonly SocketsHttpHandler SharedHandler = new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
    };

    /// <summary>The school's one HTTPS host, the only one that receives a session or review key.</summary>
    internal const string SchoolHost = "eldeza.my.id";

    public SupabaseService Session { get; }

    /// <summary>
    /// disposeHandler is false, so disposing each short-lived client leaves SharedHandler usable.
    /// </summary>
    public NativeApiService(SupabaseService session)
        : this(session, () => new HttpClient(SharedHandler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(120)
        })
    {
    }

    internal NativeApiService(SupabaseService session, Func<HttpClient> createClient)
    {
        Session = session;
        // SendAsync disposes every client this factory returns.
        _createClient = createClient;
    }

    private async Task<HttpResponseMessage> SendAsync(
        string path,
        object? body = null,
        HttpContent? content = null)
    {
        // Only /api/ paths without ".." or backslashes are accepted, so requests stay under the
        // API root.
        if (!path.StartsWith("/api/", StringComparison.Ordinal)
            || path.Contains("..")
            || path.Contains('\\'))
            throw new InvalidOperationException("Alamat layanan tidak valid.");
        // Because path starts with "/", it replaces any path in the base URL. A base of https on
        // SchoolHost with "/app" still resolves "/api/x" to "/api/x" on that host.
        var origin = new Uri(Session.WebBaseUrl.TrimEnd('/') + "/");
        // This runs before the token is fetched, so no token is requested for another scheme or
        // host.
        if (origin.Scheme != "https" || origin.Host != SchoolHost)
            throw new InvalidOperationException("Alamat server aplikasi belum valid.");
        var token = await Session.GetReportSessionTokenAsync();
        using var client = _createClient();
        // A body or content makes the request a POST; otherwise it is a GET.
        using var request = new HttpRequestMessage(
            body != null || content != null ? HttpMethod.Post : HttpMethod.Get,
            new Uri(origin, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // GetLeftPart(Authority) gives the scheme and host without a path.
        request.Headers.Add("Origin", origin.GetLeftPart(UriPartial.Authority));
        // When both are given, content wins and body is ignored.
        request.Content = content ?? (body == null
            ? null
            : new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json"));
        var response = await client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            // The text is read before disposal, and a non-JSON reply leaves message null so the
            // generic text is used.
            var text = await response.Content.ReadAsStringAsync();
            response.Dispose();
            string? message = null;
            try { message = JObject.Parse(text).Value<string>("error"); }
            catch (JsonException) { }
            if (path == "/api/signing-pin" && status == HttpStatusCode.NotFound)
                throw new InvalidOperationException("Layanan PIN TTD belum tersedia di server. Pembaruan web dan database perlu dipasang sebelum PIN dapat dibuat.");
            throw new InvalidOperationException(message ?? "Permintaan belum berhasil. Periksa koneksi, lalu muat ulang data.");
        }
        // On success the caller owns the response and must dispose it.
        return response;
    }

    public async Task<JObject> JsonAsync(string path, object? body = null)
    {
        using var response = await SendAsync(path, body);
        return ParseJson(await response.Content.ReadAsStringAsync());
    }

    public async Task<JObject> UploadAsync(string path, MultipartFormDataContent content)
    {
        using var response = await SendAsync(path, content: content);
        return ParseJson(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// DateParseHandling.None keeps date-like strings as strings. The literal "null" deserializes
    /// to null and throws.
    /// </summary>
    internal static JObject ParseJson(string text) =>
        JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        }) ?? throw new InvalidOperationException("Respons kosong.");

    public async Task<byte[]> PdfAsync(string path, object? body = null)
    {
        using var response = await SendAsync(path, body);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // Rejects replies over 80 MiB or under 5 bytes, and requires the "%PDF-" header bytes.
        if (bytes.Length > 80 * 1024 * 1024 || bytes.Length < 5
            || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-")
            throw new InvalidOperationException("Server belum mengembalikan berkas PDF yang valid.");
        return bytes;
    }

    /// <summary>
    /// Query(("q","a b"),("n",null)) gives "q=a%20b&amp;n=", without a leading "?".
    /// </summary>
    public static string Query(params (string Key, string? Value)[] values) =>
        string.Join("&", values.Select(v => Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value ?? "")));
}
