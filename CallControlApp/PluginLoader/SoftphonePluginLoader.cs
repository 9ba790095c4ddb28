/*
 * Creates softphone plugins on request: LoadPlugin matches a PluginInfo against a fixed id and
 * name pair and builds the matching plugin with its own typed logger. Every TeamsPlugin it creates
 * shares the one teamsApi given to the constructor.
 */
using Microsoft.Extensions.Logging;
using CallControl.Plugins;
using CallControl.Plugin.Zoom;
using CallControl.Plugin.Teams;
using CallControl.Softphones;

namespace CallControl.PluginLoader
{
    public class SoftphonePluginLoader : IPluginLoader
    {
        readonly ILogger<SoftphonePluginLoader> logger;
        readonly ILoggerFactory loggerFactory;
        readonly ITeamsApi teamsApi;

        public SoftphonePluginLoader(ILoggerFactory loggerFactory, ITeamsApi teamsApi)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<SoftphonePluginLoader>();
            this.teamsApi = teamsApi;
        }

        public IPlugin? LoadPlugin(PluginInfo pluginInfo)
        {
            // Both id and name must match exactly, with the name compared case-sensitively. Any
            // other combination yields null, so callers must handle a missing plugin.
            if (pluginInfo.PluginId == 4300 && (pluginInfo.Name == "Zoom"))
            {
                return LoadZoomPlugin();
            }
            else if (pluginInfo.PluginId == 4400 && (pluginInfo.Name == "Microsoft Teams"))
            {
                return LoadTeamsPlugin();
            }
            return null;
        }

        private IPlugin LoadZoomPlugin()
        {
            var plugin = new ZoomPlugin(loggerFactory.CreateLogger<ZoomPlugin>(), "Zoom", 4300, null);

            return plugin;
        }

        private IPlugin LoadTeamsPlugin()
        {
            var plugin = new TeamsPlugin(loggerFactory.CreateLogger<TeamsPlugin>(), PluginGuid.TEAMS, 4400, "Microsoft Teams", teamsApi);
            return plugin;
        }
    }
}
