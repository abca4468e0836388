/*
 * Serves media files requested under "/MEDIA/" by resolving the path to a library item and
 * returning the file as an open read-only stream. A photo with a positive "s" argument is handled
 * differently: it is decoded and scaled so its longer side is at most s. It is then re-encoded in
 * the format of its extension into a memory stream, and the file stream is closed. ResizeBitmap
 * and ThumbnailCallback serve only that scaling step.
 */
using System;
using MediaServer;
using System.IO;
using PSPMain;
using ServerEnum = PSPMain.ServerEnum;
using System.Drawing;
using System.Drawing.Imaging;

namespace GetMedia
{
    public class Get : InternalPageCreator
    {
        public bool CreatesFile(string file)
        {
            if (file.StartsWith("/MEDIA/"))
                return true;

            return false;
        }

        public Stream CreateFile(ref PSPMain.ClientInfo info)
        {
            string file = info.File.Substring(7);
            string NumberCode = file.Substring(0, 1);
            string FileCode = file.Substring(2);

            // The lookup takes the full request path, not the stripped remainder; an unknown item
            // returns null before any file is opened.
            PSPMain.Media.MediaItem item = PSPMain.Media.MediaItem.getMediaItemFromUrlFile(info.File);
            if (item == null)
                return null;
            try
            {
                // Opened up front so non-photos and unscaled photos can return it directly;
                // FileShare.Read lets other readers open the same file meanwhile.
                FileStream streamer = new FileStream(item.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                PSPMain.Media.MediaType type = PSPMain.Media.MediaFormats.getType(item.FilePath);
                if (type == PSPMain.Media.MediaType.Photo)
                {
                    int newWidth = 0;
                    int newHeight = 0;
                    // A missing or non-numeric "s" leaves newWidth at 0, so the original file is
                    // streamed unchanged.
                    int.TryParse(info.getFileArg("s"), out newWidth);
                    int requestedSize = newWidth;
                    if (newWidth > 0)
                    {
                        try
                        {
                            Image image = Image.FromFile(item.FilePath);
                            // Caps the target at the longer side so images are never enlarged,
                            // then derives both sides keeping the aspect ratio; e.g. 800x600 with
                            // s=200 gives 200x150, and 600x800 with s=200 gives 150x200.
                            newWidth = Math.Min(newWidth, Math.Max(image.Width, image.Height));
                            if (image.Width >= image.Height)
                            {
                                float prop = (float)image.Height / image.Width;
                                float scWidth = newWidth * prop;
                                newHeight = (int)scWidth;
                                prop = (float)image.Width / image.Height;
                                scWidth = prop * scWidth;
                                newWidth = (int)scWidth;
                            }
                            else
                            {
                                float prop = (float)image.Width / image.Height;
                                float scHeight = newWidth * prop;
                                newWidth = (int)scHeight;
                                prop = (float)image.Height / image.Width;
                                scHeight = prop * scHeight;
                                newHeight = (int)scHeight;
                            }
                            // Truncation can give 0 for very thin images, e.g. 1000x1 at s=50
                            // yields a height of 0.05, so each side is forced to at least 1 pixel.
                            if (newHeight == 0)
                                newHeight = 1;
                            if (newWidth == 0)
                                newWidth = 1;
                            Image.GetThumbnailImageAbort Callback = new Image.GetThumbnailImageAbort(ThumbnailCallback);
                            // Keeps the decoded image so it can be disposed after image is
                            // replaced by the scaled result.
                            Image original = image;
                            // Sizes above 100 pixels are drawn into a new bitmap through
                            // ResizeBitmap, smaller ones use GetThumbnailImage; the intermediate
                            // copy is disposed once the scaled bitmap exists.
                            if (requestedSize > 100)
                            {
                                using (Bitmap copy = new Bitmap(image))
                                    image = ResizeBitmap(copy, newWidth, newHeight);
                            }
                            else
                            {
                                image = image.GetThumbnailImage(newWidth, newHeight, Callback, IntPtr.Zero);
                            }
                            original.Dispose();
                            streamer.Close();
                            MemoryStream ms = new MemoryStream();
                            // The output format follows the source file's extension; any extension
                            // other than jpg, jpeg, png, gif or bmp yields null.
                            string ext = Path.GetExtension(item.FilePath).TrimStart('.').ToLower();
                            if (ext == "jpg" || ext == "jpeg")
                            {
                                image.Save(ms, ImageFormat.Jpeg);
                            }
                            else if (ext == "png")
                            {
                                image.Save(ms, ImageFormat.Png);
                            }
                            else if (ext == "gif")
                            {
                                image.Save(ms, ImageFormat.Gif);
                            }
                            else if (ext == "bmp")
                            {
                                image.Save(ms, ImageFormat.Bmp);
                            }
                            else
                            {
                                image.Dispose();
                                return null;
                            }
                            image.Dispose();
                            return ms;
                        }
                        catch
                        {
                            streamer.Close();
                            info.StatusCode = ServerEnum.HTTP_Code.http_500_InternalError;
                            info.ContentType = "none_blank";
                            return null;
                        }
                    }
                }
                return streamer;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stretches b to exactly nWidth by nHeight; the caller owns and must dispose the returned
        /// bitmap, and b stays with the caller.
        /// </summary>
        public static Bitmap ResizeBitmap(Bitmap b, int nWidth, int nHeight)
        {
            Bitmap result = new Bitmap(nWidth, nHeight);
            using (Graphics g = Graphics.FromImage(result))
                g.DrawImage(b, 0, 0, nWidth, nHeight);
            return result;
        }

        /// <summary>
        /// Satisfies the abort delegate that GetThumbnailImage requires and returns true
        /// unconditionally.
        /// </summary>
        public bool ThumbnailCallback()
        {
            return true;
        }

    }
}
