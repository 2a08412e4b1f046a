// Stand-in for the GenericHid classes, a Windows USB HID helper library that no package registry
// serves. It holds only the members that IPUpgradeTool calls.
using System;

namespace GenericHid
{
    public class Debugging
    {
    }

    public class DeviceManagement
    {
        /// <summary>
        /// No Windows device notification can be registered here, so there is nothing to stop.
        /// </summary>
        public void StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle)
        {
        }
    }

    public class Hid
    {
        /// <summary>
        /// True on Windows NT 5.1 (XP) or later.
        /// </summary>
        public bool IsWindowsXpOrLater()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(5, 1);
        }
    }
}
