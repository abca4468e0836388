/*
 * Device capability bits; distinct powers of two, so values combine with OR, e.g. Removable |
 * EjectSupported is 0x6.
 */
using System;

namespace MediaServer.PSP.DrivesInfo {
    [Flags()]
    public enum DeviceCapabilities {
        Unknown = 0,
        LockSupported = 0x00000001,
        EjectSupported = 0x00000002,
        Removable = 0x00000004,
        DockDevice = 0x00000008,
        UniqueId = 0x00000010,
        SilentInstall = 0x00000020,
        RawDeviceOk = 0x00000040,
        SurpriseRemovalOk = 0x00000080,
        HardwareDisabled = 0x00000100,
        NonDynamic = 0x00000200
    }
}
