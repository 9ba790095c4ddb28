using System.Collections.Generic;

#nullable enable
namespace CallControl.PluginLoader
{
    /**
     *
     * Expose this interface to the outside world through YourClassNamePluginLoader
     *
     */
    public interface IPluginLoader
    {
        //
        // Loads a plugin implementing IPlugin and returns it if successful, else returns null
        //

        IPlugin? LoadZoomPlugin();

        /// <summary>
        /// Loads only the entries in the given list, so callers can pass a subset of
        /// PluginsConfiguration.PluginInfoList.
        /// </summary>
        ICollection<IPlugin> LoadPlugins(ICollection<PluginInfo> pluginInfoList);
    }
}
