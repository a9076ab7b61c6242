/*
 * Applies stored translations to the previously selected game and writes the patched result to an
 * out directory. The settings.ini file in the working directory must name a selected game hash.
 * That directory also serves as the hashed data store, which the original-game source reads and
 * the sink writes to. The translator runs only its import phase and writes through the sink. The
 * sink's RehashContents then yields the hash of the patched tree.
 */
using System;
using System.IO;
using Melbetro.Extensions;
using RpgMakerPatcher;

namespace Melbetro.RpgMaker.Translator
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Initialize.Init(args, () =>
            {
                string settingsFilePath = Path.Combine(Directory.GetCurrentDirectory(), "settings.ini");
                if (!File.Exists(settingsFilePath))
                    throw new InvalidOperationException("Error: You need to run GameSelector before running Translator.");
                var settings = new Settings(settingsFilePath);
                if (settings.SelectedGameHash == null)
                    throw new InvalidOperationException("Error: You need to run GameSelector before running Translator.");

                var dataStore = new HashedDataStore_Directory(Directory.GetCurrentDirectory());
                var originalGameSource = new GameFileSource_HashedDataStore(dataStore, settings.SelectedGameHash);
                var outputGameSource = new GameFileStore_Directory(Path.Combine(Directory.GetCurrentDirectory(), "Script"));
                var gameSink = new GameFileSink_HashedDataStore(dataStore, settings.SelectedGameHash);

                // Patch!
                originalGameSource.ReadAllBytes("game.ini", bypassCache: true);
                // Reflex checks are skipped. The game.ini read just above bypasses the source's
                // cache.
                var translator = new Translator(dataStore, originalGameSource, outputGameSource, gameSink, skipReflexChecks: true, settings: settings);
                translator.Run(runExportPhase: false, runImportPhase: true);

                settings.Save();

                // Final step: write to files (test tree in fast test mode)
                Console.WriteLine("Writing files to out/ directory...");
                var originalTree = new HashedDataElement_Tree(dataStore, settings.SelectedGameHash);
                // Must come after Run, because the sink only folds in data from streams that have
                // been closed.
                var newTree = new HashedDataElement_Tree(dataStore, gameSink.RehashContents());
                if (settings.FastTest)
                {
                    var writer = new HashedDataStore_DirectoryWriter(dataStore, Path.Combine(Directory.GetCurrentDirectory(), "out"));
                    writer.WriteTestTree(originalTree, newTree);
                }
                else
                {
                    var writer = new HashedDataStore_DirectoryWriter(dataStore, Path.Combine(Directory.GetCurrentDirectory(), "out"));
                    writer.WriteTree(newTree);
                }
            });

            // Runs after Init returns and keeps the console window open.
            Console.WriteLine("Press any key to continue");
            Console.ReadKey();
        }
    }
}
