/*
 * Derives a file's name, a fingerprint hash, and its title, album and artist tags. getTagInfo
 * first looks the file up in MediaServer.Save_Load.FilesFromLibaryFile by path prefix and hash. If
 * that fails it reads the tags with TagLib, and falls back to the Windows Shell for WMA files or
 * when TagLib throws. The static lastindex is shared by all callers, so each lookup starts where
 * the previous match was found. MediaTag carries the results.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Shell32;

namespace PSPMain.Media.Info
{
	public static class GetFileInfo
	{
		public static string getFileName(string file)
		{
			// The index just after the last backslash (or slash, as Mono writes paths) is
			// returned, so a path with neither comes back unchanged.
			file = file.Replace('/', '\\');
			int last=0;
			for (int i=0;i<file.Length;i++)
			{
				if (file.IndexOf('\\',last)<last)
					break;
				last = file.IndexOf('\\', last)+1;
			}
			return file.Substring(last);
		}



		/// <summary>
		/// The hash covers only the first 128 bytes plus the 8 bytes of fs.Length. Two files with
		/// the same head and size therefore get the same 32-character lowercase hex string.
		/// </summary>
		public static string getHash(string filename)
		{

			StringBuilder sb = new StringBuilder();
			FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] array = new byte[136];
			// ReadByte returns -1 past the end of the file, and the cast turns that into 0xFF, so
			// a 10-byte file fills slots 10 to 127 with 0xFF.
			for (int i = 0; i < 128; i++)
				array[i] = (byte)fs.ReadByte();
			// The length bytes keep BitConverter's order, so array[128] receives length[0] and
			// array[135] receives length[7].
			byte[] length = BitConverter.GetBytes(fs.Length);
			array[135] = length[7];
			array[134] = length[6];
			array[133] = length[5];
			array[132] = length[4];
			array[131] = length[3];
			array[130] = length[2];
			array[129] = length[1];
			array[128] = length[0];
			byte[] md5Array = md5.ComputeHash(array);
			fs.Close();
			foreach (byte b in md5Array)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// The library array is read as flat records of five strings: path, hash, title, album and
		/// artist at i to i+4. The first loop searches from lastindex to the end, and the second
		/// wraps from 0 up to lastindex inclusive.
		/// </summary>
		private static int lastindex = 0;
		public static MediaTag getTagInfo(MediaItem item)
		{
			if (item.FilePath == "" || item.FilePath == null)
				throw new Exception("Filepath can not be null or blank");
			string path = item.FilePath;
			if (!File.Exists(path))
				return new MediaTag();
			if (MediaServer.Save_Load.FilesFromLibaryFile != null)
			{
				for (int i = lastindex; i < MediaServer.Save_Load.FilesFromLibaryFile.Length; i++)
				{
					string pt = MediaServer.Save_Load.FilesFromLibaryFile[i];
					// StartsWith lets any stored entry that merely begins with this path match, so
					// the hash must also equal item.Hash before the record is used.
					if (pt.StartsWith(path))
					{
						string hash = MediaServer.Save_Load.FilesFromLibaryFile[i + 1];
						if (hash == item.Hash)
						{
							lastindex = i;
							return new MediaTag() { SongTitle = MediaServer.Save_Load.FilesFromLibaryFile[i + 2], AlbumName = MediaServer.Save_Load.FilesFromLibaryFile[i + 3], ArtistName = MediaServer.Save_Load.FilesFromLibaryFile[i + 4]};
						}
					}
				}
				for (int i = 0; i < lastindex + 1; i++)
				{
					string pt = MediaServer.Save_Load.FilesFromLibaryFile[i];
					if (pt.StartsWith(path))
					{
						string hash = MediaServer.Save_Load.FilesFromLibaryFile[i + 1];
						if (hash == item.Hash)
						{
							lastindex = i;
							return new MediaTag() { SongTitle = MediaServer.Save_Load.FilesFromLibaryFile[i + 2], AlbumName = MediaServer.Save_Load.FilesFromLibaryFile[i + 3], ArtistName = MediaServer.Save_Load.FilesFromLibaryFile[i + 4] };
						}
					}
				}
			}
			MediaTag tag = new MediaTag();
			// Paths ending in wma, in any case, skip TagLib and go straight to the Shell.
			if (!item.FilePath.ToLower().EndsWith("wma"))
			{
				try
				{
					TagLib.File tfile = TagLib.File.Create(item.FilePath);
					if (tfile.Tag.Title != null)
						tag.SongTitle = tfile.Tag.Title;
					if (tfile.Tag.Album != null)
						tag.AlbumName = tfile.Tag.Album;
					// Only the first album artist is taken, and a null title or album leaves the
					// empty default in place.
					if (tfile.Tag.AlbumArtists.Length > 0)
						tag.ArtistName = tfile.Tag.AlbumArtists[0];
				}
				catch
				{
					return getTagFromShell(item.FilePath);
				}
				return tag;
			}
			else
				return getTagFromShell(item.FilePath);
		}

		static Shell32.Shell shell = new Shell32.ShellClass();
		private static MediaTag getTagFromShell(string FileFullPath)
		{
			MediaTag tag = new MediaTag();
			try
			{
				// The text after the last slash or backslash is the name parsed inside the folder,
				// and the text before it is the folder handed to the Shell.
				string filename = FileFullPath.Substring(FileFullPath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
				string path = FileFullPath.Substring(0, FileFullPath.LastIndexOfAny(new char[] { '\\', '/' }));
				Folder objFolder = shell.NameSpace(path);
				FolderItem item = objFolder.ParseName(filename);
				if (item != null)
				{
					tag.FileName = filename;
					for (int i = -5; i < 35; i++)
						objFolder.GetDetailsOf(item, i);
					// Which detail columns hold artist, album and title is chosen by the major OS
					// version: below 6 uses one set of indices, and 6 and up uses another.
					if (Environment.OSVersion.Version.Major < 6)
					{
						tag.ArtistName = objFolder.GetDetailsOf(item, 9);
						tag.AlbumName = objFolder.GetDetailsOf(item, 17);
						tag.SongTitle = objFolder.GetDetailsOf(item, 10);
					}
					else
					{
						tag.ArtistName = objFolder.GetDetailsOf(item, 13);
						tag.AlbumName = objFolder.GetDetailsOf(item, 14);
						tag.SongTitle = objFolder.GetDetailsOf(item, 21);
					}
				}
				item = null;
				objFolder = null;
			}
			catch
			{
			}
			// Any Shell failure returns the tag with whichever fields were already set, possibly
			// none.
			return tag;
		}

		private static MediaTag getMP3Tag(string filename)
		{
			MediaTag tag = new MediaTag();
			FileStream fs = new FileStream(filename, FileMode.Open);
			byte[] buffer = new byte[128];
			// Reads the trailing 128-byte ID3v1 block, whose fields sit at fixed offsets: title
			// 3–32, artist 33–62, album 63–92, year 93–96 and comment 97–124. A file shorter than
			// 128 bytes makes this Seek throw.
			fs.Seek(-128, SeekOrigin.End);
			fs.Read(buffer, 0, 128);
			fs.Close();
			System.Text.Encoding enc = new System.Text.ASCIIEncoding();
			string tmp = enc.GetString(buffer);
			if (tmp.Substring(0, 3) == "TAG")
			{
				tag.SongTitle = tmp.Substring(3, 30).Trim().Replace("\0", "");
				tag.ArtistName = tmp.Substring(33, 30).Trim().Replace("\0", "");
				tag.AlbumName = tmp.Substring(63, 30).Trim().Replace("\0", "");
				tag.Year = tmp.Substring(93, 4).Trim().Replace("\0", "");
				tag.Comment = tmp.Substring(97, 28).Trim().Replace("\0", "");
			}

			return tag;
		}
	}
	
	/// <summary>
	/// Every property starts as an empty string and is replaced only by the readers above, so a
	/// missing tag reads as "".
	/// </summary>
	public class MediaTag
	{
		private string fileName = "";
		public string FileName
		{
			get { return fileName; }
			set { fileName = value; }
		}

		private string artistName = "";
		public string ArtistName
		{
			get { return artistName; }
			set { artistName = value; }
		}

		private string albumName = "";
		public string AlbumName
		{
			get { return albumName; }
			set { albumName = value; }
		}

		private string songTitle = "";
		public string SongTitle
		{
			get { return songTitle; }
			set { songTitle = value; }
		}

		private string year = "";
		public string Year
		{
			get { return year; }
			set { year = value; }
		}

		private string comment = "";
		public string Comment
		{
			get { return comment; }
			set { comment = value; }
		}
	}
}
