using System.Data;
using System.Drawing.Imaging;
using System.IO;
using PSPMain;
using PSPMain.Media;

namespace MediaServer.PhotoViewer
{
    /// <summary>
    /// The photo viewer page: a thumbnail of each photo in the library, linking to the photo at
    /// screen size. Also serves /photoview.jpg, the background of the Zune menus.
    /// </summary>
    public class PhotoViewer : InternalPageCreator
    {
        public bool CreatesFile(string file)
        {
            return file.ToLower() == "/photoviewer.html" || file.ToLower() == "/photoview.jpg";
        }

        public Stream CreateFile(ref ClientInfo info)
        {
            if (info.File.ToLower() == "/photoview.jpg")
            {
                MemoryStream image = new MemoryStream();
                Properties.Resources.photoview.Save(image, ImageFormat.Jpeg);
                return image;
            }
            HTMLMenu menu = new HTMLMenu("Media Server: Photo Viewer", "Select the photo you want.", info.ClientKind);
            menu.addHeader("Photo", "Name");
            foreach (DataRow row in info.MediaTable.Select("Type ='Photo'", "Title ASC"))
            {
                MediaItem photo = MediaItem.getMediaItemFormDataRow(row);
                menu.addRow("<A HREF=\"" + photo.getURL(false) + "?s=480\"><IMG SRC=\"" + photo.getURL(false) + "?s=100\"></A>", photo.Title);
            }
            menu.finish();
            return menu.stream;
        }
    }
}
