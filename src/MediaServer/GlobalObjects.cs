using System;
using System.Collections;
using System.IO;
using System.Reflection;
using PSPMain;

namespace MediaServer
{
    /// <summary>
    /// What the whole program shares: the settings (loaded from settings.dat in the start folder),
    /// the log, and the plug-ins loaded from Plug_In.
    /// </summary>
    public static class GlobalObjects
    {
        public static ServerSettings.Settings settings = new ServerSettings.Settings();
        public static MessageLog console = new MessageLog();
        public static LoadedPlugin[] plugins = new LoadedPlugin[0];

        static GlobalObjects()
        {
            ServerSettings.ContentType.Load("ContentTypes.dat");
            settings.LoadFromFile("settings.dat");
        }

        /// <summary>
        /// Makes one instance of each public, non-abstract IPlugin type in Plug_In/*.dll. A file
        /// that does not load is logged and skipped.
        /// </summary>
        public static void LoadPlugins()
        {
            ArrayList list = new ArrayList();
            foreach (string file in Directory.GetFiles("Plug_In", "*.dll"))
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                    {
                        if (type.IsAbstract || !typeof(IPlugin).IsAssignableFrom(type))
                            continue;
                        IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
                        list.Add(new LoadedPlugin(plugin));
                        console.writeLine("Loaded plug-in " + plugin.Name + " from " + file, TypeOfMessage.medium);
                    }
                }
                catch (Exception ex)
                {
                    console.writeLine("Could not load plug-in file " + file + ": " + ex.Message, TypeOfMessage.important);
                }
            }
            plugins = (LoadedPlugin[])list.ToArray(typeof(LoadedPlugin));
        }

        public static void initializePlugins()
        {
            foreach (LoadedPlugin p in plugins)
            {
                p.plugin.Initialize();
                console.writeLine("Initialized plug-in " + p.plugin.Name, TypeOfMessage.medium);
            }
        }
    }

    public class LoadedPlugin
    {
        public IPlugin plugin;
        public LoadedPlugin(IPlugin plugin)
        {
            this.plugin = plugin;
        }
    }

    /// <summary>
    /// The program's log: each line is printed and kept for the main window.
    /// </summary>
    public class MessageLog
    {
        private ArrayList lines = new ArrayList();

        public string[] Lines
        {
            get { lock (lines) { return (string[])lines.ToArray(typeof(string)); } }
        }

        public void writeLine(string text)
        {
            writeLine(text, TypeOfMessage.normal);
        }

        public void writeLine(string text, TypeOfMessage type)
        {
            string line = DateTime.Now.ToLongTimeString() + (type == TypeOfMessage.normal ? " " : " [" + type + "] ") + text;
            System.Console.WriteLine(line);
            lock (lines) { lines.Add(line); }
        }
    }
}
