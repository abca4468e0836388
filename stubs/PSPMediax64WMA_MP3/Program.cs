// Stand-in for the WMA to MP3 converter that WMAToMP3.WMAToMp3 runs from the start folder as
// PSPMediax64WMA_MP3.exe "wma path" "mp3 path": converts with Debian's ffmpeg and exits with
// ffmpeg's status.
using System.Diagnostics;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        ProcessStartInfo ffmpeg = new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -y -i \"" + localPath(args[0]) + "\" -f mp3 \"" + localPath(args[1]) + "\"");
        ffmpeg.UseShellExecute = false;
        using (Process process = Process.Start(ffmpeg))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    // The caller writes the cache path with backslashes.
    static string localPath(string path)
    {
        return path.Replace('\\', Path.DirectorySeparatorChar);
    }
}
