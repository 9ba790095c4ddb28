/*
 * Declares one contract for looking up processes by name, letting callers substitute
 * implementations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime;

namespace CallControl.Utilities
{
    public interface IProcessProvider
    { 
        IEnumerable<IProcess> GetProcessesByName(String processName);
    }
}
