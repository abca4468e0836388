namespace MediaServer.PSP
{
	/// <summary>
	/// Summary description for PSPDevice.
	/// </summary>
	public class PSPDevice
	{
		
		string drive = "";
		/// <summary>
		/// drive is the logical drive root of the console volume, as read from the volume list.
		/// </summary>
		public PSPDevice(string drive)
		{
			this.drive = drive;
		}
		public string Drive{get{return drive;}}
	}
} 
