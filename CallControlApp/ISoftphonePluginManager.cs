using CallControl.CallControlProvider;
using CallControl.PluginLoader;
using System;
using System.Collections.Generic;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// ISoftphonePluginManager provides method interface of softphone plugin management,
    /// such as active device selection, plugin enabling and so on.
    /// </summary>
    public interface ISoftphonePluginManager
    {
        // Set new/current active audio device (dev) for the specified plugin
        public bool SetActiveDevice(IDevice dev, Guid pluginId);
        // Reset an active audio device for the specified plugin
        public void ResetActiveDevice(Guid pluginId);

        // Get PluginDescriptionList
        public ICollection<PluginDescription> GetPluginDescriptionList();

        // Get IPlugin instance registered in the loader. In .NET 7, interface class cannot be provided
        // to external (outside of the project/app). 
        // An internal module should use IPluginLoader to get an instance of IPlugin
        public IPlugin? GetPlugin(Guid id);

        // Get method to get plugin instance list. In .NET 7, interface class cannot be provided
        // to external (outside of the project/app). 
        // An internal module should use IPluginLoader to get instance list of IPlugin
        public ICollection<IPlugin> GetPluginList();
        /// <summary>
        /// Returns false if the id is unknown or the plugin declines; isEnable false disables it.
        /// </summary>
        public bool EnablePlugin(Guid pluginId, bool isEnable);
    }
}
