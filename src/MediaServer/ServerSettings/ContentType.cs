/*
 * Holds a shared list of file-extension to content-type pairs, finds a type by extension
 * regardless of case, and saves or loads the list as text. The file begins with the line
 * #Content-Types, followed by alternating extension and type lines. Save and Load swallow every
 * exception, so a failed read or write reports nothing, and a failed Load keeps the previous list.
 */
using System;
using System.Collections;
using System.IO;

namespace MediaServer.ServerSettings
{
    public class ContentType
    {
       static ArrayList list=new ArrayList();
       public string ext="";
       public string content_type="";
       public ContentType(string ext, string type)
       {
           this.ext = ext;
           this.content_type = type;
       }
       public static ArrayList ContentTypeList
       {
           get
           {
               return list;
           }
           set
           {
               list = value;
           }
       }
       /// <summary>
       /// Lowercases both sides and returns the first match, or null if none matches. The lock is
       /// on whichever list object is current, and Load or the setter can replace it.
       /// </summary>
       public static ContentType GetType(string ext)
       { 
           lock(list)
           {
               ext = ext.ToLower();
               foreach (object o in list)
                   if (((ContentType)o).ext.ToLower() == ext) return (ContentType)o;
               return null;
           }
       }
       public static void Save(string filePath)
       {
          try{ 
               using (StreamWriter KeyWriter= new StreamWriter(new FileStream(filePath, FileMode.Create)))
               {
                   KeyWriter.WriteLine("#Content-Types");
                   lock(list)
                   {
                        foreach (object o in list)
                        {
                            KeyWriter.WriteLine(((ContentType)o).ext );
                            KeyWriter.WriteLine( ((ContentType)o).content_type);
                        }
                   }
                   KeyWriter.Flush();
                   KeyWriter.Close();
               }
          }catch{}
       }

       public static void Load(string filePath)
       {
           try
           {
                using (StreamReader str = new StreamReader(new FileStream(filePath, FileMode.Open)))
                {
                    // A file without the header line is not read further, and the current list
                    // stays in place.
                    if(str.ReadLine()!="#Content-Types"){str.Close();return;}
                    // The new list is filled before it replaces the old one, so readers see
                    // either list whole.
                    ArrayList loaded = new ArrayList();
                    while(str.EndOfStream==false)
                    {
                        // The two reads run left to right, extension then type; a last line with
                        // no partner gives a null type.
                        ContentType type =new ContentType(str.ReadLine(),str.ReadLine());
                        loaded.Add(type);
                    }
                    list = loaded;
                    str.Close();
                }
            }catch{}
       }
     }
    }
