/*
 * Holds one playlist entry's file path and its title, album and artist text. Every field starts as
 * an empty string, which PlayList's checks compare against, and PlayList sets FilePath to null
 * when it cannot find the file.
 */
namespace MediaServer.PlayLists
{
    public class PlayListItem
    {
        private string songtitle = "";

        /// <summary>
        /// Backing field of SongArtist.
        /// </summary>
        private string songauthor = "";

        private string songalbum = "";

        private string filepath = "";

        public string FilePath
        {
            get { return filepath; }
            set { filepath = value; }
        }

        public string SongAlbum
        {
            get { return songalbum; }
            set { songalbum = value; }
        }

        public string SongArtist
        {
            get { return songauthor; }
            set { songauthor = value; }
        }

        public string SongTitle
        {
            get { return songtitle; }
            set { songtitle = value; }
        }
    }
}
