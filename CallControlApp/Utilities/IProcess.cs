using System;

namespace CallControl.Utilities
{
    /// <summary>
    /// A running process found by IProcessProvider; disposing it releases the system handle.
    /// </summary>
    public interface IProcess : IDisposable
    {
    }
}
