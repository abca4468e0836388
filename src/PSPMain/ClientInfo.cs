using System;
using System.Data;
using PSPMain.Media;
namespace PSPMain
{
	/// <summary>
	/// Summary description for ClientInfo.
	/// </summary>
	public class ClientInfo
	{
		private string agent = "";
		private string file = "";
		private string fileVars = "";
		private string contenttype = "";
		private string ip = "";
		private string clientIP = "";
		private DataTable mediatable;
		private ServerEnum.HTTP_Code statusCode;
		private ServerEnum.ClientType clienttype = ServerEnum.ClientType.Unknown;
		private string newLocation = "";
		public ClientInfo(string agent,string file, string fileVars,
						string contenttype, string ip, string clientIP,								
						DataTable mediaTable,ServerEnum.HTTP_Code statusCode,
						ServerEnum.ClientType type				
						)
		{
			this.agent = agent;
			this.file = file;
			this.fileVars = fileVars;
			this.contenttype = contenttype;
			this.ip = ip;
			this.clientIP = clientIP;			
			this.mediatable = mediaTable;
			this.statusCode = statusCode;
			this.clienttype = type;
		}
						
		public string Agent{get{return agent;}}
		public string File {get{return file;}}
		public string FileArguments{get{return fileVars;}}
		public string ContentType{get{return contenttype;}set{contenttype = value;}}

		public string IP {get{return ip;}}
		public string ClientIP{get{return this.clientIP;}}
		public DataTable MediaTable{get{return mediatable;}}
		public ServerEnum.HTTP_Code StatusCode{get{return statusCode;} set{statusCode = value;}}
		public ServerEnum.ClientType ClientKind{get{return clienttype;} set{clienttype = value;}}

		public string RedirectLocation{get{return newLocation;} set{newLocation = value;}}

		public string getFileArg(string name)
		{
			return getFileArg(this.FileArguments,name);
		}

		/// <summary>
		/// Returns the value after name's '=' up to the next '&amp;', skipping leading spaces and
		/// '&amp;'. Example: arguments "a=1&amp;b= 2", name "b" gives "2". If name or '=' is absent the
		/// result starts as "\n\0" before unescaping.
		/// </summary>
		public static string getFileArg(string arguments, string name)
		{
			// "%41" is treated as an escaped '&' and restored before splitting.
			arguments = arguments.Replace("%41","&");
            int i;
			string ret = "\n\0";
			char[] chars = arguments.ToCharArray();
			// name matches a whole argument name, at the start or after a '&', followed by '='.
			if( (i = ("&" + arguments).IndexOf("&" + name + "=")) != -1)
			{
				if((i = arguments.IndexOf("=",i)) != -1)
				{
					i++; // move past the '='
					bool hasVal = false;
					ret = "";
					for(int x = i; x<arguments.Length;x++)
					{
						if(hasVal)
						{
							if(chars[x] == '&') break;
							ret += chars[x];
						}
						else
						{
							if(chars[x] == ' ' || chars[x] == '&') continue;
							hasVal = true;
							// Steps back so the first value character is added on the next pass.
							x--;
						}
					}
				}
			}
			return MediaItem.makeURLSafeOrNot(ret,false);
		}
	}
}
