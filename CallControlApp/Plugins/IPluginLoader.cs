namespace CallControl.Plugins
{
    /// <summary>
    /// Makes the plugin that a configured plugin entry names; null when none is known.
    /// </summary>
    public interface IPluginLoader
    {
        IPlugin? LoadPlugin(PluginInfo pluginInfo);
    }
}
