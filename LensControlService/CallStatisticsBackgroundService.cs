/*
 * Answers call-usage requests from the event bus with per-app call duration statistics for a
 * tenant over the last seven full UTC days. The handler checks credentials and tenant id, and
 * swaps a tenant token for a JWT when no JWT is given. It then queries GraphQL and publishes a
 * CallUsageRetrieved event. Every path, failures included, publishes one reply, and IsSuccess
 * tells the requester whether data is present.
 */
using System.Collections.Immutable;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using LensControlService.LensMessaging.Authentication;
using Microsoft.Extensions.Logging;

namespace LensControlService;

public class CallStatisticsBackgroundService : EventHandlingBackgroundService
{
    private readonly IGraphQlQuery graphQlQuery;
    private readonly ILensAuthLoginless lensAuthLoginless;

    public CallStatisticsBackgroundService(
        ILogger<CallStatisticsBackgroundService> logger,
        IBus eventBus,
        IGraphQlQuery graphQlQuery,
        ILensAuthLoginless lensAuthLoginless)
        : base(logger, nameof(CallStatisticsBackgroundService), eventBus)
    {
        subscription.RegisterNonBlocking<GetCallUsageRequested>(HandleGetCallUsageRequested);
        this.graphQlQuery = graphQlQuery;
        this.lensAuthLoginless = lensAuthLoginless;
    }

    private async Task HandleGetCallUsageRequested(GetCallUsageRequested requestEvent)
    {
        // Either credential is enough, and the request is rejected only when both are blank. This
        // also means TenantToken is non-blank wherever JwtToken is blank further down.
        if (string.IsNullOrWhiteSpace(requestEvent.JwtToken) && string.IsNullOrWhiteSpace(requestEvent.TenantToken))
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("Request for call usage could not be handled because credentials were not provided. Provide either JWT token or TenantToken.");
            }
            // The failure reply carries no usage data, so the requester still gets an answer.
            subscription.Publish(new CallUsageRetrieved {
                IsSuccess = false
            });
            return;
        }
        if (string.IsNullOrWhiteSpace(requestEvent.TenantId))
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("Request for call usage could not be handled because tenantId is empty.");
            }
            subscription.Publish(new CallUsageRetrieved {
                IsSuccess = false
            });
            return;
        }
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Requesting for call duration statistics, for tenant with id: {TenantId}", requestEvent.TenantId);
        }

        try
        {
            // Linking to the shutdown token lets either service shutdown or the 30-second limit
            // cancel the token exchange and the query, which then end in the catch block.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);

            cancellation.CancelAfter(TimeSpan.FromSeconds(30));

            // A supplied JWT takes precedence, and the tenant token is exchanged only when the JWT
            // is blank.
            var effectiveJwt = requestEvent.JwtToken;
            if (string.IsNullOrWhiteSpace(effectiveJwt))
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Loginless logon - getting jwtToken for specified TenantToken (TenantId: {TenantId})", requestEvent.TenantId);
                }
                effectiveJwt = await lensAuthLoginless.GetJWTForTenantTokenAsync(requestEvent.TenantToken!, cancellation.Token);
            }
            // At 14:00 UTC on the 10th, the window runs from the 3rd 00:00:00 to the 9th 23:59:59,
            // which leaves today out.
            var from = DateTime.UtcNow.Date.AddDays(-7);
            var to = DateTime.UtcNow.Date.AddSeconds(-1);
            var result = await graphQlQuery.GetCallUsageAsync(effectiveJwt, requestEvent.TenantId, from, to, cancellation.Token);
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Got call duration statistics, for tenant with id: " + requestEvent.TenantId);
            }
            var usage = result.Tenant.Analytics.CallDuration.ByApp;
            // Query results are copied into the event's own data types as immutable lists, one
            // entry per app with its daily series and total.
            subscription.Publish(new CallUsageRetrieved {
                CallDurationByApp = usage
                    .Select(x => new LensControlService.Events.Data.CallDurationForApp
                    {
                        AppName = x.AppName,
                        TimeSeries = x.TimeSeries.Select(y => new LensControlService.Events.Data.CallDurationOnDay{
                            TotalSeconds = y.TotalSeconds,
                            DateTime = y.DateTime
                        }).ToImmutableList(),
                        TotalSeconds = x.TotalSeconds,
                    })
                    .ToImmutableList(),
                IsSuccess = true
            });
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation from the timeout, becomes a failure reply.
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Could not handle GetCallUsage, exception occurred.");
            }
            subscription.Publish(new CallUsageRetrieved
            {
                IsSuccess = false
            });
        }
    }
}
