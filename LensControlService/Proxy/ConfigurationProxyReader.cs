using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Proxy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Net;
using HttpClient = System.Net.Http.HttpClient;

namespace LensControlService.Proxy;

/// <summary>
/// <para>
/// Reads the proxy from the proxy configuration section.
/// </para>
/// <seealso href="https://learn.microsoft.com/en-us/dotnet/core/extensions/httpclient-factory#dns-behavior">HttpClient DNS behavior</seealso>
/// </summary>
public class ConfigurationProxyReader : IProxyDetector
{
    private readonly ILogger<ConfigurationProxyReader> _logger;
    private readonly ProxyOptions proxyOptions;

    /// <summary>
    /// Reads the proxy from the proxy configuration section.
    /// </summary>
    public ConfigurationProxyReader(ILogger<ConfigurationProxyReader> logger, IOptions<ProxyOptions> proxyOptions)
    {
        _logger = logger;
        this.proxyOptions = proxyOptions.Value;
    }

    /// <summary>
    /// Reads the proxy from the configuration and sets it as the default proxy.
    /// <para>
    /// Does not verify or warm up HttpClient. HttpClient instances must individually verify and warm up in
    /// asynchronous methods.
    /// </para>
    /// </summary>
    public void Detect()
    {
        try
        {
            var proxy = ParseConfiguration();

            if (proxy == null)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("Proxy configuration not provided");
            }
            else
            {
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("Proxy configuration read");
                // This replaces the process-wide default, so every HttpClient created afterwards
                // without its own proxy uses it.
                HttpClient.DefaultProxy = proxy;
            }
        }
        catch (Exception e)
        {
            if (_logger.IsEnabled(LogLevel.Error))
                _logger.LogError(e, "Proxy configuration incorrect");
        }

        // Runs even after a failed parse, logging the routes of whatever default proxy is then in
        // effect.
        LogProxy();
    }

    private WebProxy? ParseConfiguration()
    {
        if (string.IsNullOrWhiteSpace(proxyOptions.ProxyServer))
            return null;

        var bypassList = proxyOptions.BypassList;

        // The "<local>" token is pulled out of the list and passed as the bypass-on-local flag
        // instead, so it never reaches the regex conversion.
        var bypassLocal = bypassList.Contains("<local>", StringComparison.OrdinalIgnoreCase);
        if (bypassLocal)
            bypassList = bypassList.Replace("<local>", string.Empty, StringComparison.OrdinalIgnoreCase);

        // An empty or whitespace-only list (for example one that held only "<local>") gives no
        // regexes at all, so no pattern is built from empty text.
        var bypassListRegexes = string.IsNullOrWhiteSpace(bypassList)
            ? null
            : bypassList.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(ConvertUriStringToRegex)
                .ToArray();

        return new WebProxy(
            proxyOptions.ProxyServer,
            bypassLocal,
            bypassListRegexes);
    }

    private void LogProxy()
    {
        var proxy = HttpClient.DefaultProxy;

        if (!_logger.IsEnabled(LogLevel.Information))
            return;

        var verificationUris = proxyOptions.VerificationUrls;
        if (verificationUris == null) return;

        foreach (var verificationUri in verificationUris)
        {
            // A null entry becomes an empty URI string, which the Uri constructor rejects, and
            // that exception is not caught here.
            var proxyUri = proxy.GetProxy(new Uri(verificationUri ?? ""));

            // A proxy URI that starts with the test address means the request goes out directly.
            string loggableProxyUri = proxyUri == null || proxyUri.AbsoluteUri.StartsWith(verificationUri)
                ? "direct access (no proxy)"
                : $"'{proxyUri}'";

            _logger.LogInformation(@$"Proxy to '{verificationUri}': {loggableProxyUri}");
        }
    }

    // NO_PROXY uses the "wildcard" uri notation - *.url.dk rather than ^https?://.*\.rul\.dk/$
    // Sadly the WebProxy-object only accepts the latter notation. Convert before continuing.
    private static string ConvertUriStringToRegex(string uriString) =>
        System.Text.RegularExpressions.Regex.Escape(uriString).Replace(@"\*", ".*");
}
