/*
 * Turns client credentials from the event bus into published CurrentUserCredentialsUpdated events,
 * and keeps a JWT obtained from a tenant token current by fetching it again shortly before it
 * expires. A credentials event with a JWT is forwarded at once. One with a tenant token is
 * exchanged through the loginless auth service, the JWT's expiry is read, and a background task
 * waits until one minute before that expiry to repeat the exchange. The current tenant id and one
 * shared cancellation source link the handlers: a tenant change or a matching logout cancels the
 * source, which is passed to every exchange and every wait.
 */
using LensControlService.CloudConnectivity.Authentication;
using LensControlService.Events;
using LensControlService.LensMessaging.Authentication;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AuthProvider {
    public class AuthProviderBackgroundService : EventHandlingBackgroundService {
        /// <summary>
        /// Makes repeated Dispose calls skip disposing the source, while the base Dispose still
        /// runs on every call.
        /// </summary>
        private bool isDisposed;
        private readonly ILensAuthLoginless lensAuthLoginless;
        private readonly ILensAuth lensAuth;
        /// <summary>
        /// Tenant of the last accepted credentials. It is null before any credentials arrive and
        /// after a matching logout, and it decides which logouts take effect.
        /// </summary>
        private string currentUserTenantId;
        /// <summary>
        /// Each cancel is followed by a replacement, so later exchanges and waits get a fresh,
        /// uncancelled token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSourceForTenantToken = new();
        /// <summary>
        /// Tenant token whose refresh wait is pending. It is set when the background task starts
        /// and cleared when the wait ends or is cancelled.
        /// </summary>
        private string tenantTokenForWhichRefreshIsScheduled;
        
        public AuthProviderBackgroundService(
            ILogger<AuthProviderBackgroundService> logger,
            IBus eventBus,
            ILensAuthLoginless lensAuthLoginless,
            ILensAuth lensAuth
        ) : base(logger, "AuthProviderBackgroundService", eventBus) {
            subscription.RegisterNonBlocking<CurrentUserCredentialsReceivedFromClient>(CurrentUserCredentialsReceivedHandler);
            subscription.RegisterBlocking<UserLoggedOutInClient>(UserLoggedOutEventReceivedHandler);
            this.lensAuthLoginless = lensAuthLoginless;
            this.lensAuth = lensAuth;
        }

        private async Task CurrentUserCredentialsReceivedHandler(CurrentUserCredentialsReceivedFromClient currentUserCredentialsReceived) {
            if (logger.IsEnabled(LogLevel.Debug)) {
                logger.LogDebug("Verifying new user credentials");
            }

            // This check and the next one require exactly one non-empty token. A rejected event
            // changes no state, not even the tenant id.
            if (!string.IsNullOrEmpty(currentUserCredentialsReceived.TenantToken) &&
                !string.IsNullOrEmpty(currentUserCredentialsReceived.JwtToken)) {
                if (logger.IsEnabled(LogLevel.Error)) {
                    logger.LogError("Setting new user credentials - Failed. Both jwtToken and tenantToken was provided but only one should be used");
                }
                return;
            }

            if (string.IsNullOrEmpty(currentUserCredentialsReceived.TenantToken) &&
                    string.IsNullOrEmpty(currentUserCredentialsReceived.JwtToken)) {
                if (logger.IsEnabled(LogLevel.Error)) {
                    logger.LogError("Setting new user credentials - Failed. Both jwtToken and tenantToken were null or empty");
                }
                return;
            }

            // A different tenant arriving without a logout is logged, and the refresh or exchange
            // still pending for the old tenant is cancelled, so it cannot publish the old JWT later.
            if ((currentUserTenantId != null) && (currentUserTenantId != currentUserCredentialsReceived.TenantId)) {
                if (logger.IsEnabled(LogLevel.Warning)) {
                    logger.LogWarning($"User changed but previous user did not logout. User was switched but something's not right. This should be investigated. " +
                                      $"(previous tenantId: {currentUserTenantId}, new tenantId: {currentUserCredentialsReceived.TenantId})");
                }
                cancellationTokenSourceForTenantToken.Cancel();
                cancellationTokenSourceForTenantToken = new CancellationTokenSource();
            }
            // The tenant id is recorded before the exchange starts, so a logout for this tenant
            // that arrives during the exchange matches and cancels it.
            currentUserTenantId = currentUserCredentialsReceived.TenantId;

            // A JWT is forwarded without an expiry check and no refresh is scheduled. Nothing is
            // cancelled here, so a refresh already waiting for the same tenant stays pending.
            if (!string.IsNullOrEmpty(currentUserCredentialsReceived.JwtToken)) {
                subscription.Publish(new CurrentUserCredentialsUpdated {
                    TenantId = currentUserCredentialsReceived.TenantId,
                    JwtToken = currentUserCredentialsReceived.JwtToken
                });
            
                if (logger.IsEnabled(LogLevel.Debug)) {
                    logger.LogDebug("User credentials successfully verified. Published credentials Update.");
                }
            } else if (!string.IsNullOrEmpty(currentUserCredentialsReceived.TenantToken)) {
                // Awaiting keeps this handler running until the first exchange has published its
                // JWT or failed.
                await PublishJwtTokenFromTenantToken(
                    currentUserCredentialsReceived.TenantId,
                    currentUserCredentialsReceived.TenantToken);
            }
        }

        private void UserLoggedOutEventReceivedHandler(UserLoggedOutInClient userLoggedOutEventReceived) {
            // A logout without a tenant id is ignored, and the current user stays in place.
            if (userLoggedOutEventReceived.TenantId == null) {
                if (logger.IsEnabled(LogLevel.Error)) {
                    logger.LogError("Auth provider received logged out event without tenantId.");
                }
                return;
            }
            
            // Only a logout for the current tenant clears state. It cancels the shared source and
            // replaces it with a fresh one, whether or not a refresh was waiting on it.
            if (userLoggedOutEventReceived.TenantId == currentUserTenantId) {
                subscription.Publish(new UserLoggedOut());
                currentUserTenantId = null;
                cancellationTokenSourceForTenantToken.Cancel();
                cancellationTokenSourceForTenantToken = new CancellationTokenSource();

                if (logger.IsEnabled(LogLevel.Debug)) {
                    logger.LogDebug("User logged out");
                }
            } else if (currentUserTenantId != null) {
                if (logger.IsEnabled(LogLevel.Error)) {
                    logger.LogError("Auth provider received logged out event with different tenantId than currently logged in user.");
                }
            } else {
                if (logger.IsEnabled(LogLevel.Debug)) {
                    logger.LogDebug("Auth provider received logged out event but no user was logged in.");
                }
            }
        }

        /// <summary>
        /// Each successful call schedules a task that calls this method again with the flag set to
        /// true. The refresh therefore repeats until cancellation, a failed exchange or an
        /// already-expired JWT ends the chain. The flag is false only on the first call from the
        /// credentials handler.
        /// </summary>
        private async Task PublishJwtTokenFromTenantToken(string tenantId, string tenantToken, bool previousTokenIsExpiredOrAlmostExpired = false) {
            // If the same tenant token arrives while its wait is pending, no second refresh chain
            // is started, and the existing chain keeps publishing.
            if (tenantTokenForWhichRefreshIsScheduled == tenantToken) {
                if (logger.IsEnabled(LogLevel.Error)) {
                    logger.LogError($"JWT token refresh is already scheduled for tenant token: " +
                                    $"{DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3)}");
                }

                return;
            }
            
            string jwtTokenFromTenantToken;
            DateTime jwtTokenExpirationDateTimeFromTenantToken;
            try {
                jwtTokenFromTenantToken = await lensAuthLoginless.GetJWTForTenantTokenAsync(tenantToken, cancellationTokenSourceForTenantToken.Token, previousTokenIsExpiredOrAlmostExpired);
                if (logger.IsEnabled(LogLevel.Debug)) {
                    logger.LogDebug($"Logged in user JWT read - JWT retrieved based on tenantToken: {DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3)}");
                }
            } catch (Exception exception) {
                if (logger.IsEnabled(LogLevel.Error)) {
                    logger.LogError(exception, $"Logged in user JWT read - Failed. Exception was thrown when trying to " +
                                                    $"retrieve JWT token for tenant token ({DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3)}).");
                }
                return;
            }

            jwtTokenExpirationDateTimeFromTenantToken = lensAuth.GetTokenLifetimeUtc(jwtTokenFromTenantToken);
            // The wait ends one minute before expiry. For example, with expiry at 12:30:00 UTC and
            // the current time 12:00:00, the wait is 12:30 − 12:01, which is 29 minutes. A JWT
            // with less than a minute left gives a negative span.
            var timeForJwtToBecomeInvalid = jwtTokenExpirationDateTimeFromTenantToken.Subtract(DateTime.UtcNow.AddMinutes(1));
            if (timeForJwtToBecomeInvalid < TimeSpan.Zero) {
                if (logger.IsEnabled(LogLevel.Error)) {
                    logger.LogError($"JWT token received based on tenant token ({DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3)}) " +
                                    $"is already past the expiration time ({jwtTokenExpirationDateTimeFromTenantToken} UTC). " +
                                    "Expiration time must be longer than a minute.");
                }
                return;
            }
            
            subscription.Publish(new CurrentUserCredentialsUpdated {
                TenantId = tenantId,
                JwtToken = jwtTokenFromTenantToken
            });
            if (logger.IsEnabled(LogLevel.Debug)) {
                logger.LogDebug("User credentials successfully verified. Published credentials Update. (starting jwt token refresh task as tenant token was used)");
            }

            // The task is not awaited, so the method returns right after publishing while the wait
            // runs in the background.
            _ = Task.Run(async () => {
                try {
                    tenantTokenForWhichRefreshIsScheduled = tenantToken;
                    await Task.Delay(timeForJwtToBecomeInvalid, cancellationTokenSourceForTenantToken.Token);
                    if (logger.IsEnabled(LogLevel.Debug)) {
                        logger.LogDebug("Jwt token (retrieved based on tenant token) expired. Getting new jwt token.");
                    }
                    // The marker is cleared before the recursive call, so the duplicate check at
                    // the top does not reject this same token.
                    tenantTokenForWhichRefreshIsScheduled = null;
                    await PublishJwtTokenFromTenantToken(tenantId, tenantToken, true);
                } catch (TaskCanceledException) {
                    tenantTokenForWhichRefreshIsScheduled = null;
                }
            });
        }
        
        protected override void Dispose(bool disposing) {
            if (!isDisposed) {
                isDisposed = true;
                if (disposing) {
                    // Only the source held in the field at this point is disposed.
                    cancellationTokenSourceForTenantToken?.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
