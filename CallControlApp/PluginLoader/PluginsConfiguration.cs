using System.Collections.Generic;

#nullable enable

namespace CallControl.PluginLoader
{
    /// <summary>
    /// Numeric ids for plugins, kept distinct so each one can be picked out of the configuration
    /// list.
    /// </summary>
    public class PluginId
    {
        /// <summary>
        /// Must match the id entry in PluginInfoList for this plugin to be loaded by id.
        /// </summary>
        public static readonly int ZOOM = 4300;
    }

    /// <summary>
    /// Display names that go with the PluginId values.
    /// </summary>
    public class PluginName
    {
        public static readonly string ZOOM = "Zoom";
    }

    public class PluginInfo
    {
        /// <summary>
        /// One of the PluginId values.
        /// </summary>
        public int id;

        /// <summary>
        /// Empty strings by default, so fields left out of an initializer are never null.
        /// </summary>
        public string name = "";

        public string path = "";

        public string processName = "";
    }

    // This class defines all our plugin info in only one place for all to use! :)
    // Other places that load plugins should use this class for getting a list of plugins instead
    // of every place coming up with their own list. Now we only have to make changes here to keep
    // all our plugins in the app.

    // Note: Right now we only have one Zoom plugin so the configuration
    // is super simple. However
    // we are keeping in this pattern in case we get more plugins.
    // Each plugin will need a new plugin id eg (PluginId.ZOOM) and
    // we can use that id to create any new list of plugins in the
    // code and load only those from the configuration. The other
    // code that uses these id's can stay the same.

    public class PluginsConfiguration
    {
        /// <summary>
        /// Static and shared by every caller; adding an entry here makes a plugin available
        /// everywhere at once.
        /// </summary>
        public static readonly ICollection<PluginInfo> PluginInfoList = new List<PluginInfo>
        {
            new PluginInfo { name = PluginName.ZOOM, id = PluginId.ZOOM, path = "", processName = "" },
        };
    }
}
