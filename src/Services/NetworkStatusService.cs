/*
 * Tracks whether a health endpoint answers and raises StatusChanged when that state flips. Probes
 * come from a periodic timer, from OS network events that pull the next probe forward, and from
 * CheckAsync, while ReportConnectionFailure forces offline at once. Shared state lives under
 * _gate, and a revision counter bumped by each event drops results from probes started before it.
 * Changes are delivered on the thread pool under a separate lock, so subscribers never run while
 * _gate is held.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolleDex.Services
{
    public class NetworkStatusService : IDisposable
    {
        private readonly string _healthUrl = "";
        private readonly HttpClient _httpClient;
        private readonly object _gate = new object();
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly Timer _timer;
        private bool _online = true;
        private readonly object _eventGate = new object();
        private bool _lastNotified = true;
        private readonly bool _watchSystem;
        /// <summary>
        /// The in-flight probe, shared by concurrent CheckAsync callers so only one request runs at
        /// a time.
        /// </summary>
        private Task<bool>? _probe;
        private bool _disposed;
        private long _revision;

        public bool IsOnline { get { lock (_gate) return _online; } }
        public event Action<bool>? StatusChanged;

        public NetworkStatusService()
            : this(new HttpClient { Timeout = TimeSpan.FromSeconds(4) }, null, watchSystem: true)
        {
        }

        public NetworkStatusService(HttpClient client, string? healthUrl, bool watchSystem)
        {
            _httpClient = client;
            _watchSystem = watchSystem;
            _healthUrl = healthUrl ?? "";
            // Configuration is read only when no URL is passed; read or parse errors are logged
            // and the service keeps whatever was set so far.
            if (healthUrl is null) try
            {
                string appSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                if (File.Exists(appSettingsPath))
                {
                    var appSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(appSettingsPath));
                    string projectUrl = (string)appSettings?.Supabase?.Url;
                    string anonKey = (string)appSettings?.Supabase?.AnonKey;
                    if (!string.IsNullOrEmpty(anonKey)) _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("apikey", anonKey);
                    if (!string.IsNullOrEmpty(projectUrl)) _healthUrl = projectUrl.TrimEnd('/') + "/auth/v1/health";
                }
            }
            catch (Exception ex) { Serilog.Log.Error(ex, "Gagal memuat konfigurasi koneksi"); }
            // With watchSystem the first probe runs after 100 ms, then every 8 s; otherwise the
            // timer never fires and probes happen only through CheckAsync.
            _timer = new Timer(_ => _ = ObserveCheckAsync(), null, watchSystem ? TimeSpan.FromMilliseconds(100) : Timeout.InfiniteTimeSpan, watchSystem ? TimeSpan.FromSeconds(8) : Timeout.InfiniteTimeSpan);
            if (watchSystem)
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnAddressChanged;
            }
        }

        private void OnAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            // Lost availability is published as offline immediately; regained availability only
            // schedules a probe, so going online needs a successful request.
            if (!e.IsAvailable) ReportConnectionFailure();
            else RequestCheck();
        }

        private void OnAddressChanged(object? sender, EventArgs e) => RequestCheck();

        private void RequestCheck()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _revision++;
                // Moves the next probe to 150 ms; the revision bump keeps any probe already
                // running from publishing.
                _timer.Change(TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(8));
            }
        }

        public void ReportConnectionFailure()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _revision++;
                Publish(false);
                // Schedules a recheck after one second so a transient failure can recover.
                if (_watchSystem) _timer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8));
            }
        }

        public Task<bool> CheckAsync()
        {
            lock (_gate)
            {
                if (_disposed) return Task.FromResult(_online);
                var active = _probe;
                if (active is not null && !active.IsCompleted) return active;
                _probe = ProbeAsync(_revision);
                return _probe;
            }
        }

        private async Task ObserveCheckAsync()
        {
            try { await CheckAsync().ConfigureAwait(false); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Pemeriksaan koneksi gagal"); }
        }

        private async Task<bool> ProbeAsync(long revision)
        {
            bool ok = false;
            // Only the listed exceptions count as offline; others reach the CheckAsync caller, and
            // timer-driven calls log them in ObserveCheckAsync.
            try
            {
                if (!string.IsNullOrEmpty(_healthUrl))
                    using (var r = await _httpClient.GetAsync(_healthUrl, _lifetime.Token).ConfigureAwait(false)) ok = r.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                or System.Net.Sockets.SocketException or ObjectDisposedException) { }
            lock (_gate)
            {
                // Example: a probe starts at revision 3 and an address change bumps it to 4
                // mid-request; its result is dropped and it returns the current status instead.
                if (!_disposed && revision == _revision) Publish(ok);
                return _online;
            }
        }

        private void Publish(bool online)
        {
            if (_online == online) return;
            _online = online;
            Serilog.Log.Information("Status koneksi berubah: {Status}", online ? "online" : "offline");
            // Queued so subscriber code never runs inside _gate.
            ThreadPool.QueueUserWorkItem(_ => NotifyStatus(online));
        }

        private void NotifyStatus(bool online)
        {
            lock (_eventGate)
            {
                if (_disposed) return;
                // Uses the live status, not the argument, against the last delivered value: if
                // offline then online are queued and both run after recovery, neither delivers
                // anything.
                bool current = IsOnline;
                if (_lastNotified == current) return;
                _lastNotified = current;
                // Handlers are called one by one so a throwing handler is logged without skipping
                // the rest.
                foreach (Delegate subscriber in StatusChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
                {
                    try
                    {
                        ((Action<bool>)subscriber)(current);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning(ex, "Pembaruan status koneksi gagal");
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            if (_watchSystem) { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged; System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnAddressChanged; }
            // Cancelling _lifetime ends an in-flight request; the probe catches the cancellation
            // and, seeing _disposed, publishes nothing.
            _timer.Dispose(); _lifetime.Cancel(); _httpClient.Dispose();
        }
    }
}
