/*
 * Passes HTTP requests through unchanged and reports failed connections to NetworkStatusService
 * before rethrowing.
 */
using System.Net.Http;

namespace SolleDex.Services;

public sealed class ConnectivityHttpHandler : DelegatingHandler
{
    private readonly NetworkStatusService _network;

    public ConnectivityHttpHandler(NetworkStatusService network, HttpMessageHandler inner) : base(inner)
    {
        _network = network;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try { return await base.SendAsync(request, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException ||
            (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _network.ReportConnectionFailure();
            // Rethrows with the original stack so callers still see the failure.
            throw;
        }
    }
}
