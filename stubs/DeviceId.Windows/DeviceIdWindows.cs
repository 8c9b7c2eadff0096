// Stand-in for the DeviceId.Windows package, which is not served here: the members SOLDANIX calls,
// built on the served DeviceId 6.11.0.
using System;
using DeviceId.Components;
using DeviceId.Windows;
using Microsoft.Win32;

namespace DeviceId
{
    public static class WindowsDeviceIdBuilderExtensions
    {
        // The configuration applies only when the program runs on Windows.
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                windowsBuilderConfiguration(new WindowsDeviceIdBuilder(builder));
            return builder;
        }
    }
}

namespace DeviceId.Windows
{
    public class WindowsDeviceIdBuilder
    {
        private readonly DeviceIdBuilder baseBuilder;

        public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
        {
            this.baseBuilder = baseBuilder;
        }

        // The MachineGuid value of HKLM\SOFTWARE\Microsoft\Cryptography.
        public WindowsDeviceIdBuilder AddMachineGuid()
        {
            baseBuilder.AddComponent("MachineGuid", new DeviceIdComponent(() => Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string));
            return this;
        }
    }
}
