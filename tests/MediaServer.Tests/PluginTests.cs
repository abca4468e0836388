/*
 * Starts the program once with a plug-in folder that holds a copy of the example plug-in and a
 * text file named as a DLL. It then checks the output and two HTTP requests: the good plug-in
 * loads and answers, and the bad file is only reported.
 */
using System.IO;
using Xunit;

namespace MediaServer.Tests
{
    public class PluginTests
    {
        [Fact]
        public void ExamplePlugInLoadsAndServesAndABrokenFileIsSkipped()
        {
            // configure does nothing but is not null, so ProgramRun writes settings with its free
            // port and waits for that port to answer before any assertion runs; prepare fills the
            // Plug_In folder before start.
            using (ProgramRun run = new ProgramRun(s => { }, null, prepare: dir =>
            {
                Directory.CreateDirectory(Path.Combine(dir, "Plug_In"));
                File.Copy(Path.Combine(dir, "ExamplePlugin.dll"), Path.Combine(dir, "Plug_In", "ExamplePlugin.dll"));
                File.WriteAllText(Path.Combine(dir, "Plug_In", "broken.dll"), "not an assembly");
            }))
            {
                Assert.Contains("Loaded plug-in Hello Plug-in from Plug_In/ExamplePlugin.dll", run.Output);
                Assert.Contains("Hello Plug-in is ready at /hello.html", run.Output);
                Assert.Contains("Could not load plug-in file Plug_In/broken.dll", run.Output);

                Response page = run.Get("/hello.html", "User-Agent: PlayStation Portable\r\n");
                Assert.Equal(200, page.Status);
                Assert.Equal("text/plain", page.Header("Content-Type"));
                Assert.StartsWith("Hello from 127.0.0.1:", page.Text);
                Response home = run.Get("/hello/home");
                Assert.Equal(302, home.Status);
                Assert.Equal("/", home.Header("Location"));
            }
        }
    }
}
