using System;
using System.Text;
using System.IO;
using System.Drawing;

namespace MediaServer.PSP
{
    /// <summary>
    /// This CHLIST_File class will help load and save the CHLIST file for the media server.
    /// </summary>
    public class CHLIST_File
    {
        private CHLIST_Item[] items = new CHLIST_Item[0];
        private readonly object itemsLock = new object();
      
        /// <summary>
        /// Gets the items from the CHLIST file as they were loaded by the constructor
        /// and changed by addItem() and remove().
        /// </summary>
        public CHLIST_Item[] Items
        {
            get { return items; }	
        }

        private string path = "";

        /// <summary>
        /// Loads the CHLIST file and fills the items array.
        /// It will also prove a test on the file to insure it is a CHLIST file.
        /// </summary>
        /// <param name="path">The path to the CHLIST file you would like to open.</param>
        public CHLIST_File(string path)
        {
            System.Collections.ArrayList tempitems = new System.Collections.ArrayList();
            this.path = path;
            FileStream fs = new FileStream(path, FileMode.Open);
            BinaryReader br = new BinaryReader(fs);
            if (getString(br.ReadBytes(4),0,4) != "CSFF")
            {
                br.Close();
                throw new System.Exception("Invaild file.");
            }
            // The signature is checked first, so this skip assumes a 4-byte header after it;
            // save() writes these 8 bytes as one block, "CSFF" then four fixed bytes.
            br.BaseStream.Seek(4, SeekOrigin.Current);  // skip the 4 header bytes that follow the signature
            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                try
                {
                    // Every block starts with a 4-byte tag; blocks not tagged "CHAN" are passed
                    // over without reading their body, so the next read begins inside their data.
                    string chanVerb = getString(br.ReadBytes(4), 0, 4);
                    if (chanVerb == "CHAN")
                    {
                        // The length is read little-endian as written by save() through
                        // BitConverter; it counts only the body, not the tag or this length field.
                        int length = BitConverter.ToInt32(br.ReadBytes(4), 0);
                        byte[] channelbytes = br.ReadBytes(length);
                        MemoryStream sub_fs = new MemoryStream(channelbytes);
                        BinaryReader sub_br = new BinaryReader(sub_fs);
                        CHLIST_Item item = new CHLIST_Item();
                        sub_fs.Seek(0,SeekOrigin.Begin);
                        // Each field inside a channel is a 4-byte tag, a 4-byte length and that
                        // many UTF-8 bytes; unknown tags are read as tags only, so their length
                        // and body are then taken as further tags.
                        while (sub_fs.Position < sub_fs.Length)
                        {
                            
                            string dirVerb = getString(sub_br.ReadBytes(4),0,4);
                            if (dirVerb == "URL ")
                            {
                                item.url = getString(sub_br.ReadBytes(BitConverter.ToInt32(sub_br.ReadBytes(4), 0)));
                            }
                            else if (dirVerb == "TITL")
                            {
                                item.title = getString(sub_br.ReadBytes(BitConverter.ToInt32(sub_br.ReadBytes(4), 0)));
                            }
                            else if (dirVerb == "DESC")
                                item.desc = getString(sub_br.ReadBytes(BitConverter.ToInt32(sub_br.ReadBytes(4), 0)));
                            else if (dirVerb == "COPY")
                                item.copy = getString(sub_br.ReadBytes(BitConverter.ToInt32(sub_br.ReadBytes(4), 0)));
                            else if (dirVerb == "IMAG")
                                item.imag = getString(sub_br.ReadBytes(BitConverter.ToInt32(sub_br.ReadBytes(4), 0)));
                        }
                        tempitems.Add(item);
                       

                    }


                    
                }
                catch{}
            }
            CHLIST_Item[] items = new CHLIST_Item[tempitems.Count];
            int index = 0;
            foreach (Object o in tempitems)
                items[index++] = (CHLIST_Item)o;
            this.items = items;
            try
            {
                br.Close();
            }
            catch { }
        }

        /// <summary>
        /// Add's a item to the items array and saves the file to disk.
        /// </summary>
        /// <param name="item">The item you want to add to the items list.</param>
        public void addItem(CHLIST_Item item)
        {
            // The lock is an object of its own, since addItem and remove replace the array.
            lock (itemsLock)
            {
                CHLIST_Item[] new_items = new CHLIST_Item[items.Length + 1];
                for (int i = 0; i < items.Length; i++)
                    new_items[i] = items[i];
                new_items[new_items.Length - 1] = item;
                items = new_items;
                // Each addition rewrites the whole file at once, so the file always matches Items
                // after a successful call.
                this.save();
            }
        }

        /// <summary>
        /// Remove's a item from the list, deletes its icon file and saves the file to disk.
        /// </summary>
        /// <param name="item">the item you would like to remove.</param>
        public void remove(CHLIST_Item item)
        {
            lock (itemsLock)
            {
                // The new array is one shorter, so the item must be present exactly once; a
                // missing item overflows the copy, and a duplicate reference leaves an empty slot.
                CHLIST_Item[] new_items = new CHLIST_Item[items.Length - 1];
                int c = 0;
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != item)
                        new_items[c++] = items[i];
                    else
                    {
                        // The icon name is relative to the folder holding the list file; a failed
                        // delete is ignored so removal still completes.
                        if (items[i].imag != "")
                        {
                            try{
                            if (File.Exists(new DirectoryInfo(path).Parent.FullName + "\\" + items[i].imag))
                                File.Delete(new DirectoryInfo(path).Parent.FullName + "\\" + items[i].imag);}
                            catch{}
                        }
                    }
                }
                items = new_items;
                this.save();
            }
        }

        /// <summary>
        /// Add's a icon as a png file beside the CHLIST file and returns the new icon path.
        /// This path is relative to the CHAN directory.
        /// </summary>
        /// <param name="image">Your icon</param>
        /// <returns>The path of the new icon addition.  This is relevent to the CHAN directory.</returns>
        public string addIcon(Bitmap image)
        {
            string rootpath = new DirectoryInfo(path).Parent.FullName;
            image = GetMedia.Get.ResizeBitmap(image, 64, 64);
            Random ran = new Random();
            // The random digits are added as numbers, not joined as text; for example 3+1+4+1
            // gives "9" before the hash text. The minus sign of a negative hash becomes 'N' so the
            // name has no dash.
            string imagepath = ran.Next(0, 9) + ran.Next(0, 9) + ran.Next(0, 9) + ran.Next(0, 9) + image.GetHashCode().ToString().Replace('-', 'N') + ran.Next(0, 9) + ".png";
            image.Save(Path.Combine(rootpath, imagepath), System.Drawing.Imaging.ImageFormat.Png);
            return imagepath;
        }

        /// <summary>
        /// This saves the array of items to the CHLIST file on disk.
        /// </summary>
        public void save()
        {
            // FileMode.Create truncates the existing file, so a failure partway leaves a partial
            // list on disk.
            FileStream fs = new FileStream(path, FileMode.Create);
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                // These bytes are "CSFF" followed by the four header bytes the constructor skips.
                bw.Write(new byte[]{67, 83, 70, 70, 0, 1, 0, 0});
            
                foreach (CHLIST_Item item in items)
                {
                    // This is the "CHAN" tag.
                    bw.Write(new byte[] { 67, 72, 65, 78 });
                    byte[] url = new byte[0], title = new byte[0], desc = new byte[0], copy = new byte[0], imag= new byte[0];
                    byte[] temp = null;
                    // Empty fields are left out entirely; on load a missing field stays as the item's
                    // default empty string.
                    if (item.url != "")
                    {
                        temp = getByte(item.url);
                        url = addByteArray(addByteArray(getByte("URL "), BitConverter.GetBytes(temp.Length)), temp);
                    }
                    if (item.title != "")
                    {
                        temp = getByte(item.title);
                        title = addByteArray(addByteArray(getByte("TITL"), BitConverter.GetBytes(temp.Length)), temp);
                    }
                    if (item.desc != "")
                    {
                        temp = getByte(item.desc);
                        desc = addByteArray(addByteArray(getByte("DESC"), BitConverter.GetBytes(temp.Length)), temp);
                    }
                    if (item.copy != "")
                    {
                        temp = getByte(item.copy);
                        copy = addByteArray(addByteArray(getByte("COPY"), BitConverter.GetBytes(temp.Length)), temp);
                    }
                    if (item.imag != "")
                    {
                        temp = getByte(item.imag);
                        imag = addByteArray(addByteArray(getByte("IMAG"), BitConverter.GetBytes(temp.Length)), temp);
                    }
                
                    byte[] block = addByteArray(addByteArray(addByteArray(addByteArray(url,title),desc),copy),imag);
                
                    // The block length is the sum of all field records, each being 8 bytes plus its
                    // UTF-8 length; for example a 5-byte title alone gives 13.
                    bw.Write(BitConverter.GetBytes(block.Length));
                    bw.Write(block);
                }
                bw.Flush();
                bw.Close();
            }
        }

        private byte[] addByteArray(byte[] b1, byte[] b2)
        {
            byte[] temp = new byte[b1.Length + b2.Length];
            int i = 0;
            for (i = 0; i < b1.Length; i++)
            {
                temp[i] = b1[i];
            }
            for (; i < temp.Length; i++)
            {
                temp[i] = b2[i - b1.Length];
            }
            return temp;
        }

        private byte[] getByte(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// A nice internal overloaded method to help take a array of bytes and
        /// store them in a string object.
        /// </summary>
        /// <param name="b">The byte array</param>
        /// <returns>A changed item from byte to string.</returns>
        private static string getString(byte[] b)
        {
            return getString(b,0,b.Length);
        }

        /// <summary>
        /// A method that turns a array of bytes into a readable string.  
        /// Used mostly for loading and reading the CHLIST file.
        /// </summary>
        /// <param name="b">the byte array</param>
        /// <param name="start">The start point to start from in the byte array</param>
        /// <param name="end">The point to end at in the byte array</param>
        /// <returns></returns>
        private static string getString(byte[] b, int start,int end)
        {
            // A byte above 127 starts a UTF-8 sequence of two, three or four bytes, by its high
            // bits; a sequence cut off by the end becomes '?'.
            char[] c = new char[end - start];
            for (int i = start; i < end; i++)
            {
                char ch = '?';
                if (b[i] > 127)
                {
                    int length = b[i] >= 0xF0 ? 4 : b[i] >= 0xE0 ? 3 : 2;
                    // When a sequence is consumed, i is advanced to its last byte, its characters
                    // fill the last slots, and the slots before them stay zero; those zeros are
                    // stripped below.
                    if (i + length > end)
                        ch = '?';
                    else
                    {
                        char[] chars = Encoding.UTF8.GetChars(b, i, length);
                        i += length - 1;
                        Array.Copy(chars, 0, c, i + 1 - start - chars.Length, chars.Length - 1);
                        ch = chars[chars.Length - 1];
                    }
                }
                else
                    ch = (char)b[i];
                c[i - start] = ch;
            }
            // Zero characters are removed in two passes, so any NUL byte in the data is dropped as
            // well.
            int size = 0;
            for (int i = 0; i < c.Length; i++)
                if (c[i] != 0)
                    size++;
            char[]  temp = new char[size];
            int n = 0;
            for (int i = 0; i < c.Length; i++)
                if (c[i] != 0)
                    temp[n++] = c[i];
            return new string(temp);
        }
    }

    /// <summary>
    /// This class represents a channel section from the CHLIST file.
    /// </summary>
    public class CHLIST_Item
    {
        public string url = "";
        public string desc = "";
        public string title = "";
        public string copy = "";
        public string imag = "";

	    /// <summary>
        /// This converts this item into converation from type CHLIST_Item  to string
        /// </summary>
        /// <returns>A readble string.</returns>
        public override string ToString()
        {
            return title;
        }
    }
}
