// Stand-in for Windows device enumeration (SetupAPI volumes and disks) used by PSPDevicesUpdater.
// One Volume per Environment.GetLogicalDrives() entry; a drive whose root holds a PSP folder stands
// for a plugged-in console: a USB volume whose first disk is named "Sony PSP". Every other drive
// is a fixed, non-USB disk.
using System;
using System.IO;

namespace MediaServer.PSP.DrivesInfo
{
    public class DeviceClass
    {
        public readonly Guid ClassGuid;
        public DeviceClass(Guid classGuid) { ClassGuid = classGuid; }
    }

    public class VolumeDeviceClass : DeviceClass
    {
        public VolumeDeviceClass() : base(new Guid("53f5630d-b6bf-11d0-94f2-00a0c91efb8b")) { }

        public Device[] Devices
        {
            get
            {
                string[] drives = Environment.GetLogicalDrives();
                Device[] volumes = new Device[drives.Length];
                for (int i = 0; i < drives.Length; i++)
                    volumes[i] = new Volume(drives[i]);
                return volumes;
            }
        }
    }

    public class Device
    {
        public string Class = "DiskDrive";
        public string FriendlyName = "";
    }

    public class Volume : Device
    {
        public readonly string LogicalDrive;
        public readonly bool IsUsb;
        public readonly Device[] Disks;

        public Volume(string logicalDrive)
        {
            LogicalDrive = logicalDrive;
            Class = "Volume";
            IsUsb = Directory.Exists(Path.Combine(logicalDrive, "PSP"));
            Device disk = new Device();
            disk.FriendlyName = IsUsb ? "Sony PSP" : "Fixed Disk " + logicalDrive;
            Disks = new Device[] { disk };
        }
    }
}
