namespace MediaServer.PSP
{
	/// <summary>
	/// Summary description for PSPDevice.
	/// </summary>
	public class PSPDevice
	{
		
		string d = "";
		/// <summary>
		/// drive is the logical drive root of the console volume, as read from the volume list.
		/// </summary>
		public PSPDevice(string drive)
		{
			d = drive;
		}
		public string Drive{get{return d;}}
	}
} 
