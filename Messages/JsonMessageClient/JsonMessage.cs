/*
 * Base record for JSON messages; Type reports the runtime subclass's simple name.
 */
using System;
using LensControlService.Utilities.Messaging;

namespace LensControlService.JsonMessageClient
{
    public record JsonMessage : IMessage
    {
        public string Type
        {
            get { return GetType().Name; }
        }
    }
}
