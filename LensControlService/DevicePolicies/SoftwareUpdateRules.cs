/*
 * Describes a software update release and its components as init-only records; each string
 * defaults to empty and Components to an empty list, so instances built without these members hold
 * no nulls in them.
 */
using System.Collections.Generic;
using System;

namespace LensControlService.DevicePolicies
{
    record SoftwareUpdateRules
    {
        public string ReleaseDate { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public string ReleaseNotes { get; init; } = string.Empty;
        public List<ComponentSchema> Components { get; init; } = new List<ComponentSchema>();

        public record ComponentSchema
        {
            public string Type { get; init; } = string.Empty;
            public string Pid { get; init; } = string.Empty;
            public string Version { get; init; } = string.Empty;
            public string Description { get; init; } = string.Empty;
            /// <summary>
            /// The only non-string member, defaulting to 0 when not set.
            /// </summary>
            public int MaxDuration { get; init; }
            public string Filename { get; init; } = string.Empty;
            public string Release { get; init; } = string.Empty;
        }
    }
}
