/*
 * Reports whether the process runs with elevated rights: on Unix or macOS by asking libc whether
 * the effective user id is 0, otherwise by checking the Windows Administrator role.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace libSmartCard.Utility
{
    public static class Helper
    {
        [DllImport("libc")]
        private static extern uint geteuid();

        /// <summary>Administrator on Windows, root elsewhere.</summary>
        public static bool IsProcessElevated
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                    return geteuid() == 0;
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
