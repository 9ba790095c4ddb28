/*
 * Turns a tenant token into a JWT and keeps one set of credentials cached, so repeat calls for the
 * same tenant can skip the GraphQL lookup. It also builds an encrypted user record for login-less
 * use. GetJWTForTenantTokenAsync keeps the last tenant token, its client id and secret, and its
 * JWT in currentAuthDetails. A matching token reuses the JWT while it is valid, and otherwise asks
 * for a new one with the cached credentials. A changed token, or a failed refresh, leads to a full
 * GraphQL credential lookup. GetLoginlessUserInfoAsync hashes the user name and tenant id into a
 * subject, fetches an encryption key for that subject and encrypts each non-empty field with it.
 */
using LensControlService.CloudConnectivity.Authentication;
using LensControlService.CloudConnectivity.Encryption;
using LensControlService.CloudConnectivity.GraphQl;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using LensControlService.Utilities.Logging;

namespace LensControlService.LensMessaging.Authentication
{
    /// <summary>
    /// Subject is "auth0|" followed by a lower-case hex SHA-256 hash. Any Encrypted* value holds
    /// the original input unchanged when that input was null or empty.
    /// </summary>
    public record LoginlessUserInfo(string Subject, string EncryptedMail, string EncryptedUserName, string EncryptedFullName);

    internal record ClientCredentials(string ClientId, string ClientSecret);

    /// <summary>
    /// One cached tenant: its token, the client credentials fetched for it and the last JWT issued
    /// for them. The code replaces it as a whole and never edits it.
    /// </summary>
    internal record AuthDetails(string TenantToken, ClientCredentials ClientCreds, string JWT);

    internal class LensAuthLoginless : ILensAuthLoginless
    {
        private readonly ILogger<LensAuthLoginless> logger;
        private readonly IGraphQlQuery graphQlQuery;
        private readonly ILensAuth lensAuth;
        private readonly ILensEncryption lensEncryption;
        /// <summary>
        /// Null before the first successful lookup and after a different tenant token arrives. Only
        /// one tenant is cached at a time.
        /// </summary>
        private AuthDetails? currentAuthDetails;

        public LensAuthLoginless(ILogger<LensAuthLoginless> logger,
                                 IGraphQlQuery graphQlQuery,
                                 ILensAuth lensAuth,
                                 ILensEncryption lensEncryption)
        {
            this.logger = logger;
            this.graphQlQuery = graphQlQuery;
            this.lensAuth = lensAuth;
            this.lensEncryption = lensEncryption;
        }

        /// <summary>
        /// Gets JWT for a specific tenant token and verifies it is valid
        /// </summary>
        /// <param name="tenantToken">tenant token</param>
        /// <param name="cancellation">cancellation for SDK calls</param>
        /// <param name="forceRefresh">whether to force a refresh to get a new JWT</param>
        /// <returns>jwt</returns>
        public async Task<string> GetJWTForTenantTokenAsync(string tenantToken, CancellationToken cancellation, bool forceRefresh = false)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Get JWT for token {@TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken));
            }

            // Null, empty and whitespace-only tokens throw a plain Exception. The token has
            // already been masked and logged at debug level by this point.
            if (string.IsNullOrWhiteSpace(tenantToken))
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Tenant token is empty");
                }
                throw new Exception("Tenant token is empty");
            }

            // Cache path. It returns early only on a reused or refreshed JWT. Every other branch
            // falls through to the full lookup below.
            if (currentAuthDetails != null)
            {
                if (currentAuthDetails.TenantToken == tenantToken)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Using current auth details for {@TenantToken}",
                                        DataMaskerHelper.MaskAndTruncateToken(tenantToken));
                    }

                    // Because of short-circuiting, forceRefresh skips the IsJWTValid call entirely
                    // and goes straight to a refresh with the cached credentials.
                    if (!forceRefresh && await lensAuth.IsJWTValid(currentAuthDetails.JWT))
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("JWT still valid for {@TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken));
                        }
                        return currentAuthDetails.JWT;
                    }
                    else
                    {
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("Refreshing JWT for {@TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken));
                        }
                        // A refresh failure is logged and swallowed, so newJWT stays null. Control
                        // then drops out of both branches into the GraphQL lookup, which fetches
                        // the credentials again.
                        string? newJWT = null;
                        try
                        {
                            newJWT = await lensAuth
                                .GetJWTForClientCredentialsAsync(currentAuthDetails.ClientCreds.ClientId,
                                                                 currentAuthDetails.ClientCreds.ClientSecret,
                                                                 cancellation);
                        }
                        catch (Exception ex)
                        {
                            if (logger.IsEnabled(LogLevel.Error))
                            {
                                logger.LogError(ex, "Problem refreshing JWT");
                            }
                        }

                        if (newJWT != null)
                        {
                            // The tenant token and credentials are unchanged, so only the JWT
                            // differs. A new record is built because positional records are
                            // replaced rather than mutated.
                            currentAuthDetails = new AuthDetails(tenantToken,
                                                                 new ClientCredentials(currentAuthDetails.ClientCreds.ClientId,
                                                                                       currentAuthDetails.ClientCreds.ClientSecret),
                                                                 newJWT);
                            return newJWT;
                        }
                    }
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Clearing current auth details for new tenant token {@TenantToken}",
                                              DataMaskerHelper.MaskAndTruncateToken(tenantToken));
                    }
                    // The cache is cleared before the lookup. If the lookup below throws, the
                    // cache stays empty and the next call starts from scratch.
                    currentAuthDetails = null;
                }
            }

            // Full path. Exceptions from either the GraphQL query or the JWT request reach the
            // caller. The cache is set only after both calls succeed.
            LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel.ClientCredentialsFromTenantTokenModelRootObject clientCredentialsResponse =
                await graphQlQuery.ClientCredentialsFromTenantTokenAsync(tenantToken, cancellation);

            var jwt = await lensAuth.GetJWTForClientCredentialsAsync(clientCredentialsResponse.ClientCredentialsFromTenantToken.Id,
                clientCredentialsResponse.ClientCredentialsFromTenantToken.Secret,
                cancellation);

            currentAuthDetails = new AuthDetails(tenantToken,
                                                 new ClientCredentials(clientCredentialsResponse.ClientCredentialsFromTenantToken.Id,
                                                                       clientCredentialsResponse.ClientCredentialsFromTenantToken.Secret),
                                                 jwt);

            return jwt;
        }

        /// <summary>
        /// Method to encrypt user info for login-less.
        /// </summary>
        /// <param name="tenantId">The tenant ID used to generate a unique hash with the user name (concatenated).</param>
        /// <param name="mail">email to be encrypted</param>
        /// <param name="userName">user name to be encrypted</param>
        /// <param name="fullName">full name to be encrypted</param>
        /// <param name="cancellationToken">cancellation</param>
        public async Task<LoginlessUserInfo> GetLoginlessUserInfoAsync(string tenantId, string tenantToken, string mail, string userName, string fullName, CancellationToken cancellationToken)
        {
            // The same user name and tenant id always give the same subject. For example, "ann"
            // and "t1" hash the UTF-8 bytes of "ann@t1". A different tenant with the same user
            // name yields a different subject.
            var concatenatedValue = userName + "@" + tenantId;
            using SHA256 sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(concatenatedValue));

            // Convert.ToHexString emits upper-case hex, and ToLower makes it 64 lower-case
            // characters. The subject is therefore 70 characters long including the "auth0|"
            // prefix.
            var hashedStringValue = Convert.ToHexString(hashBytes).ToLower();
            var userOID = "auth0|" + hashedStringValue;

            var encryptedMail = mail;
            // The key is fetched even when all three fields are empty, so a key failure throws
            // regardless of the input.
            var encryptionKey = await lensEncryption.GetEncryptionKeyAsync(userOID, tenantToken, cancellationToken);

            // A null or empty value skips encryption and is returned as given, so a null mail
            // yields a null EncryptedMail.
            if (!string.IsNullOrEmpty(encryptedMail))
            {
                encryptedMail = lensEncryption.Encrypt(encryptedMail, encryptionKey);
            }

            var encryptedUserName = userName;
            if (!string.IsNullOrEmpty(encryptedUserName))
            {
                encryptedUserName = lensEncryption.Encrypt(encryptedUserName, encryptionKey);
            }

            var encryptedUserFullName = fullName;
            if (!string.IsNullOrEmpty(encryptedUserFullName))
            {
                encryptedUserFullName = lensEncryption.Encrypt(encryptedUserFullName, encryptionKey);
            }

            return new LoginlessUserInfo(userOID, encryptedMail, encryptedUserName, encryptedUserFullName);
        }
    }
}
