namespace LensControlService.LensMessaging.Authentication
{
    /// <summary>
    /// Interface to Lens Cloud Authentication
    /// </summary>
    public interface ILensAuthLoginless
    {
        /// <summary>
        /// Gets JWT for a specific tenant token and verifies it is valid
        /// </summary>
        /// <param name="tenantToken">tenant token</param>
        /// <param name="cancellation">cancellation for SDK calls</param>
        /// <param name="forceRefresh">whether to force a refresh to get a new JWT</param>
        /// <returns>jwt</returns>
        Task<string> GetJWTForTenantTokenAsync(string tenantToken, CancellationToken cancellation, bool forceRefresh = false);

        /// <summary>
        /// Method to encrypt user info for login-less.
        /// </summary>
        /// <param name="tenantId">The tenant ID used to generate a unique hash with the user name (concatenated).</param>
        /// <param name="tenantToken">tenant token</param>
        /// <param name="mail">email to be encrypted</param>
        /// <param name="userName">user name to be encrypted</param>
        /// <param name="fullName">full name to be encrypted</param>
        /// <param name="cancellationToken">cancellation</param>
        Task<LoginlessUserInfo> GetLoginlessUserInfoAsync(string tenantId, string tenantToken, string mail, string userName, string fullName, CancellationToken cancellationToken);
    }
}
