/*
 * Wraps an inner HTTP handler so every request, sync or async, is refused up front while
 * NetworkKillSwitch is engaged and is cancelled if the switch is engaged mid-flight. That
 * cancellation reaches the caller as HttpRequestException rather than OperationCanceledException.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BriveTra.Infrastructure.Network;

/// <summary>
/// HTTP delegating handler that fails fast when <see cref="NetworkKillSwitch"/> is engaged.
/// </summary>
public sealed class KillSwitchHttpHandler : DelegatingHandler
{
    /// <summary>
    /// Without an explicit inner handler it builds its own HttpClientHandler, so it can be passed
    /// straight to an HttpClient.
    /// </summary>
    public KillSwitchHttpHandler(HttpMessageHandler? innerHandler = null)
        : base(innerHandler ?? new HttpClientHandler())
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        NetworkKillSwitch.ThrowIfEngaged();

        // The linked source fires on either the caller's token or engagement; the exception filter
        // below rewrites only cancellations seen while the switch is engaged, so a plain caller
        // cancellation still propagates unchanged.
        using var linked = NetworkKillSwitch.LinkWithEngagedToken(cancellationToken);
        try
        {
            return await base.SendAsync(request, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (NetworkKillSwitch.IsEngaged)
        {
            throw new HttpRequestException(
                "Network kill switch engaged mid-request — connection aborted.");
        }
    }

    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        NetworkKillSwitch.ThrowIfEngaged();

        using var linked = NetworkKillSwitch.LinkWithEngagedToken(cancellationToken);
        try
        {
            return base.Send(request, linked.Token);
        }
        catch (OperationCanceledException) when (NetworkKillSwitch.IsEngaged)
        {
            throw new HttpRequestException(
                "Network kill switch engaged mid-request — connection aborted.");
        }
    }
}
