using System;
using System.IO;
using MediaServer.ServerSettings;
using MediaServer.PSP.DrivesInfo;
using System.Collections;

namespace MediaServer.PSP
{
	/// <summary>
	/// Summary description for PSPDevicesUpdater.
	/// </summary>
	public class PSPDevicesUpdater
	{
		public delegate void PSPDevicesChangedHandler(object sender,PSPDevicesChangedEventArgs e);
		public event PSPDevicesChangedHandler PSPDevicesChanged;
		PSPDevice[] devices = new PSPDevice[0];
		private int oldcount;
		public PSPDevicesUpdater()
		{
			GlobalObjects.settings.ServerStatusChanged+=new Settings.SettingsChangedHandler(settings_ServerStatusChanged);
			this.Update();
		}
		
		public PSPDevice[] Devices{get{return devices;}}
		
		private void OnChanged(bool add)
		{
			if(this.PSPDevicesChanged!=null)
				this.PSPDevicesChanged(this,new PSPDevicesChangedEventArgs(add));
		}

		private void settings_ServerStatusChanged(object sender, System.EventArgs e)
		{
			if(GlobalObjects.settings.PSPManagerEnabled == false)
			{	
				int len = this.devices.Length;
				this.devices = new PSPDevice[0];
				// Forgets the drive count, so enabling the manager again rescans.
				this.oldcount = -1;
				if(len != this.devices.Length)
					this.OnChanged(false);
			}
			else
			{
				this.Update();
			}
		}
		
		public void Update()
		{			
			try
			{
				// Cheap change check: a scan runs only when the number of logical drives differs
				// from the last call, so swapping one drive for another in one step is not seen.
				if(Environment.GetLogicalDrives().Length == this.oldcount) return;
				// While the manager is disabled the count is not kept, so enabling it rescans.
				if(GlobalObjects.settings.PSPManagerEnabled == false) return;
				oldcount = Environment.GetLogicalDrives().Length;
				MediaServer.PSP.DrivesInfo.VolumeDeviceClass volInfo = new MediaServer.PSP.DrivesInfo.VolumeDeviceClass();
				ArrayList psps = new ArrayList();
				ArrayList usbDevices = new ArrayList();
				
				// Enumerates once and discards the result; any error here is swallowed so the real
				// loop below still runs.
				try{foreach (Device device in volInfo.Devices){Volume vol = (Volume)device;break;}}
				catch{}
				try
				{
					foreach(Volume v in volInfo.Devices)
					{
						if(v.Class == "FloppyDisk") continue;
						if(v.Class == "CDROM")continue;
						//only get usb devices;
						if(!v.IsUsb) continue;
						usbDevices.Add(v);
						// Only the first disk of a volume is checked for the console's friendly
						// name.
						if(v.Disks[0].FriendlyName.IndexOf("Sony PSP") > -1)
							psps.Add(v);
					}
				}
				catch{}
				int len = this.devices.Length;
				
				//every that's inserted is a psp (this shouldn't happen)
				if(usbDevices.Count == 1 && psps.Count == 1)
					this.devices = new PSPDevice[1]{new PSPDevice(((Volume)psps[0]).LogicalDrive)};
				//at start-up (no device inserted yet)
				else if(psps.Count == 0)
					this.devices = new PSPDevice[0];
				//a device is inserted or removed
				else
				{
					// Sized by the name match count, but filled by looking for a PSP folder on any
					// USB drive; stops once the array is full.
					this.devices = new PSPDevice[psps.Count];
					int x = 0;
					foreach(Object o in usbDevices)
					{
						Volume v = (Volume)o;
						string drive = v.LogicalDrive +"\\PSP";
						if(Directory.Exists(drive))
						{	
							devices[x++] = new PSPDevice(v.LogicalDrive);
							if(x == devices.Length) break;
						}
					}
					// Fewer PSP folders than name matches leave no empty slots.
					Array.Resize(ref this.devices, x);
				}
				// Any non-increase, including no change, is reported as a removal.
				if(len<this.devices.Length)
					this.OnChanged(true);
				else // device removed
					this.OnChanged(false);
			}
			catch{}
		}
		
	}
}
