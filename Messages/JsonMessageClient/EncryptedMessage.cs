/*
 * Wraps one encrypted payload string in D, for serializing as a JSON envelope.
 */
using LensControlService.Utilities.Messaging;

namespace LensControlService.JsonMessageClient
{
    public record EncryptedMessage
    {
        public string D { get; init; } = string.Empty;

        public EncryptedMessage(string d)
        {
            D = d;
        }
    }
}
