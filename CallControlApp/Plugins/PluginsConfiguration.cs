/*
 * Holds the fixed identifiers of the two supported softphone plugins and combines them into one
 * static list of PluginInfo entries. SoftphoneAppManager seeds its per-plugin state from this list
 * and looks entries up by Guid or by Name.
 */
using System.Collections.Generic;

namespace CallControl.Plugins
{
    public class PluginGuid
    {
        public static readonly System.Guid ZOOM = new System.Guid("F2AA7FC1-05E4-4590-86B4-210E72844F8F");
        public static readonly System.Guid TEAMS = new System.Guid("7D4B178E-A486-41AF-91DB-512A743698B4");
    }
    public class PluginId
    {
        public const int ZOOM = 4300;
        public const int TEAMS = 4400;
    }
    public class PluginName
    {
        public const string ZOOM = "Zoom";
        public const string TEAMS = "Microsoft Teams";
    }
    public class PluginProcessName
    {
        public const string ZOOM = "Zoom";
        /// <summary>
        /// Teams is matched by three process names, and all three go into its ProcessNames.
        /// </summary>
        public const string TEAMS_1 = "ms-teams";
        public const string TEAMS_2 = "msteams";
        public const string TEAMS_3 = "Teams";
    }
    public class PluginsConfiguration
    {
        /// <summary>
        /// Each Name must stay equal to its PluginName constant, because an entry for a started
        /// process is found by exact Name match.
        /// </summary>
        public static readonly ICollection<PluginInfo> PluginInfoList = [
            new PluginInfo {
                Guid = PluginGuid.ZOOM,
                PluginId = PluginId.ZOOM,
                Name = PluginName.ZOOM,
                Path = string.Empty,
                ProcessNames = [PluginProcessName.ZOOM]
            },
            new PluginInfo {
                Guid = PluginGuid.TEAMS,
                PluginId = PluginId.TEAMS,
                Name = PluginName.TEAMS,
                Path = string.Empty,
                ProcessNames = [PluginProcessName.TEAMS_1, PluginProcessName.TEAMS_2, PluginProcessName.TEAMS_3]
            }
        ];
    }
}
