// An example plug-in: serves /hello.html, sends /hello/home back to the start page, and has a
// config menu. Build it, then copy ExamplePlugin.dll into the program's Plug_In folder.
using System;
using System.IO;
using System.Windows.Forms;
using MediaServer;
using PSPMain;
using PSPMain.ServerEnum;

namespace ExamplePlugin
{
    public class HelloPlugin : ICreateFilePlugin
    {
        private string greeting = "Hello";

        public string Name { get { return "Hello Plug-in"; } }
        public string author { get { return "Example Author"; } }
        public string copyRight { get { return "Public domain"; } }
        public string description { get { return "Serves a greeting page."; } }
        public Version version { get { return new Version(1, 0); } }
        public string ICONPath { get { return ""; } }
        public bool hasConfigMenu { get { return true; } }

        public void Initialize()
        {
            GlobalObjects.console.writeLine("Hello Plug-in is ready at /hello.html");
        }

        public void Remove()
        {
            GlobalObjects.console.writeLine("Hello Plug-in removed");
        }

        public void ConfigMenu()
        {
            // Each opening of the config menu flips between the two greetings. The choice lives
            // only in this field, so it is "Hello" again whenever the plug-in is loaded.
            greeting = greeting == "Hello" ? "Welcome" : "Hello";
            MessageBox.Show("The greeting is now \"" + greeting + "\".", Name);
        }

        public bool CreatesFile(string file)
        {
            return file == "/hello.html" || file == "/hello/home";
        }

        public Stream CreateFile(ref ClientInfo info)
        {
            if (info.File == "/hello/home")
            {
                info.StatusCode = HTTP_Code.http_302;
                info.RedirectLocation = "/";
                // No body stream is returned: the 302 status and RedirectLocation carry the whole
                // answer.
                return null;
            }
            info.StatusCode = HTTP_Code.http_200_OK;
            info.ContentType = "text/plain";
            info.ClientKind = ClientType.PC;
            MemoryStream page = new MemoryStream();
            StreamWriter writer = new StreamWriter(page);
            writer.Write(greeting + " from " + info.ClientIP + " (" + info.Agent + ")");
            // Flush moves the buffered text into the MemoryStream. The writer is left open because
            // closing it would also close the page stream.
            writer.Flush();
            return page;
        }
    }
}
