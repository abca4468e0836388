/*
 * Serves playlist pages and feeds under "/LIST/": an HTML menu of stored playlists and automatic
 * groupings, an RSS feed per stored playlist or per artist, album or folder query, single playlist
 * entries with optional WMA-to-MP3 conversion, and playlist icons. CreateFile saves the request
 * into the info and file fields and dispatches on the lowercased name after "/LIST/". The links it
 * writes point back at its own branches, leading a client from the menu to getrss.xml and then to
 * getitem, or from getautorssmenu.html to getautolist.xml. Library rows come from
 * MediaLibary.MediaTable filter expressions, with quotes escaped by makeSelectSafe.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MediaServer;
using PSPMain;
using Media = PSPMain.Media;
using ServerEnum = PSPMain.ServerEnum;

namespace MediaServer.PlayLists
{
    class PlayRSSCreator : InternalPageCreator
    {
        public bool CreatesFile(string file)
        {
            if (file.StartsWith("/LIST/"))
                return true;
            return false;
        }
        /// <summary>
        /// Overwritten at the start of every CreateFile call.
        /// </summary>
        PSPMain.ClientInfo info;
        string file = "";
        public Stream CreateFile(ref PSPMain.ClientInfo info)
        {
            this.info = info;
            // Strips the 6-character "/LIST/" prefix and lowercases the rest, so
            // "/LIST/GetRSS.xml" becomes "getrss.xml" and the branches match case-insensitively.
            file = info.File.Substring(6).ToLower();
            string add = "";
            // When credentials are configured and RSS links are not to use HTTP authentication,
            // generated links carry "&pass=" with the Base64 of "user:password"; where it would be
            // the first argument, the '&' is swapped for '?'.
            if (GlobalObjects.settings.UserName != "" || GlobalObjects.settings.Password != "")
            {
                if (!GlobalObjects.settings.UseHTTPauthenticationForRSS)
                {
                    add = "&pass=" + Convert.ToBase64String(new System.Text.UTF8Encoding().GetBytes(GlobalObjects.settings.UserName + ":" + GlobalObjects.settings.Password));
                }
            }
            if (file == "" || file == "index.html")
            {

                PSPMain.HTMLMenu ret = new HTMLMenu("PSP Media Server: PlayList Selection", "Select the playlists you want.", info.ClientKind);
                ret.addHeader("Playlists", "Number of Items");
                // Each stored playlist file is read from disk for its title and item count, and
                // linked to its getrss.xml feed.
                System.Data.DataRow[] playLists = MediaLibary.MediaTable.Select("Type = 'Play List'");
                foreach (System.Data.DataRow row in playLists)
                {
                    Media.MediaItem item = Media.MediaItem.getMediaItemFormDataRow(row);
                    PlayList play = PlayList.FromFile(item.FilePath);
                    ret.addRow("<a href = \"http://" + info.IP + getURL(item) + add + "\">" + play.Title + "</a>", play.Items.Length.ToString());
                }
                ret.addHeader("Auto PlayLists", "");
                ret.addRow("<a href = \"http://" + info.IP + "/LIST/getAutoRssMenu.html?by=art\">By Artist</a>", "");
                ret.addRow("<a href = \"http://" + info.IP + "/LIST/getAutoRssMenu.html?by=alb\">By Album</a>", "");
                ret.addRow("<a href = \"http://" + info.IP + "/creatAuto.html" + add.Replace('&','?') + "\">Advanced</a>", "");
                ret.finish();
                return ret.stream;
            }
            else if (file.ToLower() == "getrss.xml")
            {
                // WMA entries are advertised as MP3 for every client but PC; an rwmac argument of
                // "true" or "false" overrides this, and any other value keeps the default.
                bool makeWMAMP3 = true;
                if (info.ClientKind == PSPMain.ServerEnum.ClientType.PC)
                    makeWMAMP3 = false;
                if (info.getFileArg("rwmac") == "true")
                    makeWMAMP3 = true;
                else if (info.getFileArg("rwmac") == "false")
                    makeWMAMP3 = false;

                string FileNameCode = PSPMain.ClientInfo.getFileArg(info.FileArguments, "file");
                string CopyNumber = PSPMain.ClientInfo.getFileArg(info.FileArguments, "c");
                int copyNumber = 0;
                int.TryParse(CopyNumber, out copyNumber);
                PSPMain.Media.MediaItem item = PSPMain.Media.MediaItem.getMediaItemFromUrlFile("/MEDIA/" + copyNumber + "/" + FileNameCode);
                if (item == null)
                    return null;
                PlayList play = PlayList.FromFile(item.FilePath);
                string iconURL = null;
                if (play.IconFilePath != "")
                {
                    // getURL(item) starts with the 16-character "/LIST/GetRSS.xml", so the icon
                    // link reuses its "?file=...&c=..." arguments.
                    iconURL = "http://" + info.IP + "/LIST/getIcon.htm" + getURL(item).Substring(16);
                }
                RSSFile rss = new RSSFile(play.Title, "http://" + info.IP + "/", "RSS Feed for " + play.Title,iconURL);
                // The date falls one minute per item, giving each entry a distinct date with
                // earlier playlist entries newer.
                DateTime sdt = DateTime.Now;
                for (int pi = 0; pi < play.Items.Length; pi++)
                {
                    // Missing files are skipped, but pi still indexes the full playlist so getitem
                    // resolves the same entry.
                    if (File.Exists(play.Items[pi].FilePath))
                    {
                        // The type is the last three characters of the lowercased path, e.g.
                        // "Song.WMA" gives "wma", turned into "mp3" when conversion is on; it also
                        // becomes the link's extension, which getitem checks.
                        string type = play.Items[pi].FilePath.ToLower().Substring(play.Items[pi].FilePath.Length - 3);
                        if (type == "wma")
                        {
                            if (makeWMAMP3)
                                type = "mp3";
                        }
                        // A configured content type wins; otherwise the feed uses "audio/" plus
                        // the type.
                        MediaServer.ServerSettings.ContentType ct = ServerSettings.ContentType.GetType(type);
                        String t = "audio/" + type;
                        if (ct != null)
                            t = ct.content_type;
                        rss.addItem(play.Items[pi].SongTitle, "http://" + info.IP + getURL(item, type, pi) + add, play.Items[pi].SongArtist, sdt, "", t);
                        sdt = sdt.Subtract(new TimeSpan(0, 1, 0));
                    }
                }
                rss.finish();
                info.ContentType = "application/xml";
                return rss.stream;
            }
            else if (file.ToLower().StartsWith("getitem"))
            {
                string s = info.FileArguments;
                string FileNameCode = PSPMain.ClientInfo.getFileArg(s, "file");
                string pitem = PSPMain.ClientInfo.getFileArg(s, "item");
                string CopyNumber = PSPMain.ClientInfo.getFileArg(s, "c");
                int item = 0;
                int.TryParse(pitem, out item);
                int copyNumber = 0;
                int.TryParse(CopyNumber, out copyNumber);
                PSPMain.Media.MediaItem play = PSPMain.Media.MediaItem.getMediaItemFromUrlFile("/MEDIA/" + copyNumber + "/" + FileNameCode);
                if (play == null)
                    return null;
                PlayList list = PlayList.FromFile(play.FilePath);
                // A missing or non-numeric item argument selects entry 0; an index outside the
                // playlist returns null.
                if (item < 0 || item >= list.Items.Length)
                    return null;

                if (File.Exists(list.Items[item].FilePath))
                {
                    // Conversion runs only for a WMA source requested under an mp3 name, and a
                    // null result from the converter becomes HTTP 500; a missing file falls
                    // through to the final null.
                    if (list.Items[item].FilePath.ToLower().EndsWith("wma") && file.EndsWith("mp3"))
                    {
                        WMAToMP3.WMAToMp3 converter = new WMAToMP3.WMAToMp3();
                        Stream ms = converter.WMAToMP3(list.Items[item].FilePath);
                        if (ms == null)
                        {
                            info.StatusCode = ServerEnum.HTTP_Code.http_500_InternalError;
                            return null;
                        }
                        else
                            return ms;
                    }
                    return new FileStream(list.Items[item].FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }
            else if (file.ToLower().StartsWith("geticon.htm"))
            {
                string s = info.FileArguments;
                string FileNameCode = PSPMain.ClientInfo.getFileArg(s, "file");
                string CopyNumber = PSPMain.ClientInfo.getFileArg(s, "c");
                int copyNumber = 0;
                int.TryParse(CopyNumber, out copyNumber);
                PSPMain.Media.MediaItem play = PSPMain.Media.MediaItem.getMediaItemFromUrlFile("/MEDIA/" + copyNumber + "/" + FileNameCode);
                if (play == null)
                    return null;
                PlayList list = PlayList.FromFile(play.FilePath);
                if (File.Exists(list.IconFilePath))
                {
                    return new FileStream(list.IconFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }
            else if (file.ToLower().StartsWith("getautorssmenu.html"))
            {
                PSPMain.HTMLMenu ret = new HTMLMenu("PSP Media Server: PlayList Selection", "Select the playlists you want.", info.ClientKind);
                ret.addHeader("Playlists", "Number of Items");
                // Groups by artist unless by=alb; dro selects the matching column of each row's
                // ItemArray.
                string selectType = "Artist";
                DataRowOrder dro = DataRowOrder.TABLE_ARTIST;
                if (info.getFileArg("by") == "alb")
                {
                    dro = DataRowOrder.TABLE_ALBUM;
                    selectType = "Album";
                }
                string selectSTR = "Type = 'Music' AND " + selectType + " <> ''";
                System.Data.DataRow[] playLists = null;
                System.Collections.ArrayList list = new System.Collections.ArrayList();
                // Collects distinct non-empty values by repeated queries: each pass takes the
                // first row's value and adds an exclusion clause for it, ending when no row is
                // left. With artists A, B, A the passes yield A, then B, then nothing.
                while ((playLists = MediaLibary.MediaTable.Select(selectSTR)).Length > 0)
                {
                    string ar = (string)playLists[0].ItemArray[(int)dro];
                    list.Add(ar);
                    selectSTR = selectSTR + " AND " + selectType + " <> '" + makeSelectSafe((string)playLists[0].ItemArray[(int)dro]) + "'";
                }
                Array arr = list.ToArray();
                Array.Sort(arr);
                foreach (object arObj in arr)
                {
                    string ar = (string)arObj;
                    // Each value serves as both the filter and the feed title of a getautolist.xml
                    // link, beside the count of music rows with exactly that value.
                    ret.addRow("<A href=\"http://" + info.IP + "/LIST/getAutoList.xml?"+selectType+"=" + Media.MediaItem.makeURLSafeOrNot(ar, true) + "&Title=" + Media.MediaItem.makeURLSafeOrNot(ar, true) + add + "\">" + ar + "</A>",
                        MediaLibary.MediaTable.Select("Type = 'Music' AND " + selectType + " = '" + makeSelectSafe(ar) + "'").Length.ToString());
                }
                ret.finish();
                return ret.stream;
            }
            else if (file.ToLower().StartsWith("getautolist.xml"))
            {
                // Arguments are decoded from URL form; the code treats the "\n\0" value as an
                // absent argument and leaves that filter out.
                string t_folder = PSPMain.Media.MediaItem.makeURLSafeOrNot(info.getFileArg("Folder"), false);
                string t_artist = PSPMain.Media.MediaItem.makeURLSafeOrNot(info.getFileArg("Artist"), false);
                string t_album = PSPMain.Media.MediaItem.makeURLSafeOrNot(info.getFileArg("Album"), false);
                string t_title = PSPMain.Media.MediaItem.makeURLSafeOrNot(info.getFileArg("Title"), false);

                string selectSTR = "Type = 'Music'";
                if (t_folder != "\n\0")
                    selectSTR += " AND FilePath = '" + makeSelectSafe(t_folder) + "'";
                if (t_artist != "\n\0")
                    selectSTR += " AND Artist = '" + makeSelectSafe(t_artist) + "'";
                if (t_album != "\n\0")
                    selectSTR += " AND Album = '" + makeSelectSafe(t_album) + "'";
                if (t_title == "\n\0")
                    t_title = "Unkown PlayList";

                System.Data.DataRow[] rows = MediaLibary.MediaTable.Select(selectSTR);
                RSSFile rss = new RSSFile(t_title, "http://" + info.IP+"/", "Auto PlayList.");
                foreach (System.Data.DataRow dr in rows)
                {
                    Media.MediaItem item = Media.MediaItem.getMediaItemFormDataRow(dr);
                    // WMA files are always advertised as MP3 here, with no rwmac option.
                    string type = item.FileName.Substring(item.FileName.Length - 3);
                    if(type.ToLower() == "wma")
                        type = "mp3";
                    rss.addItem(item.Title, "http://" + info.IP + item.getURL(true) + add.Replace('&', '?'), item.Author, item.Created, item.FilePath, "audio/" + type);
                }
                rss.finish();
                info.ContentType = "application/xml";
                return rss.stream;
            }
            // Unknown names, and getitem or geticon requests whose file is missing, end here with
            // null.
            return null;
        }

        /// <summary>
        /// Doubles single quotes for filter literals, e.g. O'Brien becomes O''Brien.
        /// </summary>
        private string makeSelectSafe(string s)
        {
            return s.Replace("'", "''");
        }

        private string getURL(Media.MediaItem item)
        {
            return "/LIST/GetRSS.xml?file=" + Media.MediaItem.makeURLSafeOrNot(item.FileName, true) + "&c=" + item.CopyNumber;
        }
        /// <summary>
        /// Uses type as the file extension, which getitem checks to decide on conversion.
        /// </summary>
        private string getURL(Media.MediaItem item, string type, int pitem)
        {
            return "/LIST/GetItem."+type+"?item="+pitem+"&file=" + Media.MediaItem.makeURLSafeOrNot(item.FileName, true) + "&c=" + item.CopyNumber;
        }
    }
}
