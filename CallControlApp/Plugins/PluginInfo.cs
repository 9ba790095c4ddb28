using System;
using System.Collections.Generic;

namespace CallControl.Plugins
{
    /// <summary>
    /// This class is responsible for holding the plugin init parameters
    /// </summary>
    public class PluginInfo
    {
        public int PluginId { get; init; }
        /// <summary>
        /// Guid.Empty and an empty name mean the field was not set.
        /// </summary>
        public Guid Guid { get; init; } = Guid.Empty;
        public string Name { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        /// <summary>
        /// Names of the processes that belong to this plugin's app; defaults to an empty list.
        /// </summary>
        public IEnumerable<string> ProcessNames { get; init; } = [];
    }
}
