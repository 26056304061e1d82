// Stand-in for the ProcessPrivileges library, which no package registry here serves: enabling a
// privilege is a Windows token operation, so this only keeps the privileges asked for while it lives.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ProcessPrivileges
{
    public enum Privilege
    {
        TakeOwnership
    }

    public sealed class PrivilegeEnabler : IDisposable
    {
        private readonly List<Privilege> enabled;

        public PrivilegeEnabler(Process process, params Privilege[] privileges)
        {
            enabled = new List<Privilege>(privileges);
        }

        public void Dispose()
        {
            enabled.Clear();
        }
    }
}
