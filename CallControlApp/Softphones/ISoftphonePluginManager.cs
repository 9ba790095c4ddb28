using System;
using System.Collections.Generic;
using CallControl.Plugins;

namespace CallControl.Softphones
{
    /// <summary>
    /// Loads and unloads the softphone plugins and gives the app their states and instances.
    /// </summary>
    public interface ISoftphonePluginManager
    {
        bool SetActiveDevice(IDevice dev, Guid pluginGuid);
        void ResetActiveDevice(Guid pluginGuid);
        /// <summary>
        /// True when the enabled state changed and the plugin was loaded or unloaded to match it.
        /// </summary>
        bool EnablePlugin(Guid pluginGuid, bool isEnable);
        ICollection<PluginState> GetSupportedPluginsStates();
        IPlugin? GetPlugin(Guid pluginGuid);
        IEnumerable<IPlugin> GetPluginList();
    }
}
