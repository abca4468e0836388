/*
 * Plugin contracts. IPlugin carries metadata, configuration and lifecycle calls. ICreateFilePlugin
 * adds the same two file-creation members as InternalPageCreator.
 */
using System;
using System.IO;


namespace PSPMain {
    public interface IPlugin {
        string Name { get; }
        string author { get; }
        string copyRight { get; }
        string description { get; }
        Version version { get; }
        string ICONPath { get; }
        
        void Remove();
        bool hasConfigMenu { get; }
        void ConfigMenu();

        void Initialize();
    }

    public interface ICreateFilePlugin : IPlugin {
        bool CreatesFile(string file);
        Stream CreateFile(ref ClientInfo info);
    }
}
