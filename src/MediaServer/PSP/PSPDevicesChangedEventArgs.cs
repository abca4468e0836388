using System;

namespace MediaServer.PSP
{
	/// <summary>
	/// Summary description for PSPDevicesChangedEventArgs.
	/// </summary>
	public class PSPDevicesChangedEventArgs : EventArgs
	{
		/// <summary>
		/// True when the device count went up, false when it went down or stayed the same.
		/// </summary>
		public bool added = true;
		public PSPDevicesChangedEventArgs(bool added)
		{
			this.added = added;
		}

	}
}
