/*
 * Serves requests whose path begins with /WMA/ by converting the WMA file behind them to MP3 with
 * an external converter program and returning a stream over the result. CreateFile looks up the
 * media item for the requested path and calls WMAToMP3. That method reuses an MP3 already in the
 * Cache folder or runs the converter to make one, then calls adjustCache to delete the oldest
 * cached files while the folder exceeds the size setting. A failed conversion comes back as null,
 * which CreateFile turns into a 500 status.
 */
using System;
using System.IO;
using System.Threading;

namespace WMAToMP3
{
    public class WMAToMp3 : MediaServer.InternalPageCreator
    {
        public bool CreatesFile(string file)
        {
            if (file.StartsWith("/WMA/"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// info is passed by ref so the status code set on failure reaches the caller; null is
        /// returned both when no media item matches and when conversion fails, and only the latter
        /// sets 500.
        /// </summary>
        public Stream CreateFile(ref PSPMain.ClientInfo info)
        {
            PSPMain.Media.MediaItem mediaItem = PSPMain.Media.MediaItem.getMediaItemFromUrlFile(info.File);
            if (mediaItem != null)
            {
                Stream ret = this.WMAToMP3(mediaItem.FilePath);
                if (ret == null)
                {
                    info.StatusCode = PSPMain.ServerEnum.HTTP_Code.http_500_InternalError;
                }
                return ret;
            }
            return null;
        }


        /// <summary>
        /// Clears all the files in the Cache folder
        /// </summary>
        public static void ClearWmaCache()
        {
            string[] files = System.IO.Directory.GetFiles("Cache/");

            foreach (string file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }
        }
        /// <summary>
        /// Adjust the Cache Size
        /// </summary>
        private static void adjustCache()
        {
            // Each pass re-lists the folder, re-sums its size and deletes at most one file, so the
            // loop ends once the total is within the limit or a deletion fails.
            while (true)
            {
                string[] files = System.IO.Directory.GetFiles("Cache/");
                UInt64 totalBytes = 0;
                foreach (string file in files)
                {
                    try
                    {
                        totalBytes += (UInt64)new FileInfo(file).Length;
                    }
                    catch { }
                }
                DateTime age = DateTime.Now;
                string fileToDelete = "";
                // Integer division floors the total in megabytes: with a limit of 10, 10.9 MB
                // gives 10 and nothing is deleted, while 11 MB gives 11 and trimming starts.
                if (totalBytes / 1024 / 1024 > (UInt64)MediaServer.GlobalObjects.settings.WMAMaxCache)
                {
                    foreach (string file in files)
                    {
                        try
                        {
                            // Strict less-than against a running minimum that starts at now picks
                            // the earliest creation time; on a tie the first file listed wins.
                            if (File.GetCreationTime(file) < age)
                            {
                                fileToDelete = file;
                                age = File.GetCreationTime(file);
                            }
                        }
                        catch { }
                    }
                    try
                    {
                        // If nothing was older than now, fileToDelete is "" and Delete throws; then,
                        // as when the file can't be deleted, trimming stops until the next call.
                        File.Delete(fileToDelete);
                    }
                    catch { break; }
                }
                else
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Gets the MP3 version of the WMA (if it is there), else if converts it
        /// </summary>
        /// <param name="wma_path">Path of the WMA</param>
        /// <returns>Stream of the MP3</returns>
        public Stream WMAToMP3(string wma_path)
        {

            Stream retStream;
            try
            {
                if (!Directory.Exists("Cache"))
                {
                    Directory.CreateDirectory("Cache");
                }
                // For C:\Music\song.wma with a path hash of -123 this gives Cache/N123_song.wma;
                // the hash keeps same-named files from different folders apart, and the swap keeps
                // the minus sign out of the name.
                string mp3Path = "Cache/" + wma_path.GetHashCode().ToString().Replace('-', 'N') + "_" + wma_path.Substring(wma_path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                // Replaces the last three characters with mp3, giving Cache/N123_song.mp3.
                mp3Path = mp3Path.Substring(0, mp3Path.Length - 3) + "mp3";
                FileStream fStream = null;
                // A cached MP3 is returned without running the converter or trimming the cache.
                if (File.Exists(mp3Path))
                {
                    try
                    {
                        // If the open fails, it is retried once after 350 ms; a second failure
                        // reaches the outer catch and returns null.
                        fStream = new FileStream(mp3Path,
                                FileMode.Open,
                                FileAccess.ReadWrite,
                                FileShare.ReadWrite);
                    }
                    catch
                    {
                        //give it time to clear the old file handle
                        Thread.Sleep(350);
                        fStream = new FileStream(mp3Path,
                                   FileMode.Open,
                                   FileAccess.ReadWrite,
                                   FileShare.ReadWrite);
                    }
                    return fStream;
                }
                else
                {
                    String sLocation = @"PSPMediax64WMA_MP3.exe";
                    // Both paths are wrapped in quotes so that spaces in them stay within one
                    // argument.
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(sLocation, "\"" + wma_path + "\" \"" + mp3Path + "\"");

                    startInfo.ErrorDialog = true;
                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    process.StartInfo = startInfo;
                    process.Start();
                    // Blocks the calling thread until the conversion ends, so the file is complete
                    // before it is opened.
                    process.WaitForExit();
                    int exitCode = process.ExitCode;
                    process.Dispose();

                    // Any exit code other than 0 is a failed conversion and returns null.
                    if (exitCode != 0)
                    {
                        retStream = null;
                    }
                    else
                    {
                        //give it time to clear the old file handle
                        try
                        {
                            fStream = new FileStream(mp3Path,
                                    FileMode.Open,
                                    FileAccess.ReadWrite,
                                    FileShare.ReadWrite);
                        }
                        catch
                        {
                            Thread.Sleep(350);
                            fStream = new FileStream(mp3Path,
                                       FileMode.Open,
                                       FileAccess.ReadWrite,
                                       FileShare.ReadWrite);
                        }
                        // Trimming runs after the new file is opened; as the newest file, it is
                        // the last candidate for deletion.
                        adjustCache();
                        retStream = fStream;
                        
                    }
                }
                return retStream;
            }
            catch
            {
                return null;
            }
        }

    }
}
