/*
 * Specializes DeviceClass by passing a fixed device-interface GUID to its base constructor.
 */
namespace MediaServer.PSP.DrivesInfo {
	using System;
	using System.Runtime.InteropServices;
	public class DiskDeviceClass : DeviceClass {
		public DiskDeviceClass() : 
				base(new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b"))
                 {
		}
	}
}
