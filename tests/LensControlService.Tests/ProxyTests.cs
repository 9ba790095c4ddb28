/*
 * Feeds proxy options through configuration into UseConfigurationProxy's detector and checks the
 * result on HttpClient.DefaultProxy. The server and the bypass list are applied, and a later empty
 * or unparsable server leaves the earlier proxy in place.
 */
using LensControlService.Interfaces.Proxy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LensControlService.Tests;

public class ProxyTests
{
    private static void Detect(string proxyServer, string bypassList)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            { "Proxy:ProxyServer", proxyServer },
            { "Proxy:BypassList", bypassList },
            { "Proxy:VerificationUrls:0", "http://cloud.test/" },
        }).Build();
        // Detect's effect is read from HttpClient.DefaultProxy, which is process-wide, so each
        // call here changes it for the whole process.
        new ServiceCollection().AddLogging().UseProxyOptions(configuration).UseConfigurationProxy()
            .BuildServiceProvider().GetRequiredService<IProxyDetector>().Detect();
    }

    [Fact]
    public void ProxyOptionsBecomeTheDefaultProxyWithTheirBypassList()
    {
        // Saved here and put back in finally, so the proxy set here does not leak into other tests
        // in the process.
        var original = HttpClient.DefaultProxy;
        try
        {
            Detect("http://127.0.0.1:3128", "<local>;*.bypassed.test");

            Assert.Equal(new Uri("http://127.0.0.1:3128/"), HttpClient.DefaultProxy.GetProxy(new Uri("http://cloud.test/")));
            Assert.True(HttpClient.DefaultProxy.IsBypassed(new Uri("http://api.bypassed.test/")));
            Assert.True(HttpClient.DefaultProxy.IsBypassed(new Uri("http://localhost/")));

            // An empty server and an address that isn't a URI are both ignored, so the first proxy
            // stays.
            Detect("", "");
            Detect("not a proxy address", "");
            Assert.Equal(new Uri("http://127.0.0.1:3128/"), HttpClient.DefaultProxy.GetProxy(new Uri("http://cloud.test/")));
        }
        finally
        {
            HttpClient.DefaultProxy = original;
        }
    }
}
