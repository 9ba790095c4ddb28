/*
 * Wraps each system process found by name, so callers can release its handle through IProcess
 * without using System.Diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallControl.Utilities
{
    /// <summary>
    /// Finds processes through the system process API.
    /// </summary>
    public class ProcessProvider : IProcessProvider
    {
        public IEnumerable<IProcess> GetProcessesByName(String processName)
        {
            // ToList creates every wrapper at once, so each returned process holds a handle until
            // it is disposed; a name with no match yields an empty list.
            return System.Diagnostics.Process.GetProcessesByName(processName).Select(p => (IProcess)new SystemProcess(p)).ToList();
        }

        private class SystemProcess : IProcess
        {
            private readonly System.Diagnostics.Process process;

            public SystemProcess(System.Diagnostics.Process process) => this.process = process;

            public void Dispose() => process.Dispose();
        }
    }
}
