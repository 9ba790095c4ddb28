namespace LensControlService.CloudConnectivity.Authentication;

/// <summary>
/// The JWTs of the cloud's token endpoint: gets one for client credentials and reads its expiry.
/// </summary>
public interface ILensAuth
{
    /// <summary>
    /// True when the JWT parses and expires more than a minute from now. The signature is not
    /// checked here; the cloud checks it.
    /// </summary>
    Task<bool> IsJWTValid(string jwt);

    /// <summary>
    /// Posts the client credentials to Lens:AuthTokenEndpoint and returns the access token.
    /// </summary>
    Task<string> GetJWTForClientCredentialsAsync(string clientId, string clientSecret, CancellationToken cancellationToken);

    /// <summary>
    /// The JWT's exp claim as a UTC time; DateTime.MinValue when it has none.
    /// </summary>
    DateTime GetTokenLifetimeUtc(string jwt);
}
