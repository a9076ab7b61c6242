using System;
using System.IO;
using Melbetro.Extensions;
using Melbetro.RpgMaker.Translator;
using RpgMakerPatcher;

namespace GameSelector
{
	public static class Program
	{
		/// <summary>
		/// Stores the game folder given in the working folder's store, selects it in settings.ini
		/// and exports its texts into Script/.
		/// </summary>
		public static void Main(string[] args)
		{
			Initialize.Init(args, () =>
			{
				if (args.Length != 1 || !Directory.Exists(args[0]))
					throw new InvalidOperationException("Usage: GameSelector <game folder>");
				var dataStore = new HashedDataStore_Directory(Directory.GetCurrentDirectory());
				var gameTree = HashedDataStore_DirectoryReader.ReadTree(dataStore, args[0]);

				// A new game starts a new compile cache: the old one's texts were built for another.
				var settings = new Settings(Path.Combine(Directory.GetCurrentDirectory(), "settings.ini"));
				settings.SelectedGameHash = gameTree.Hash;
				settings.CacheHash = null;
				settings.Save();

				var gameSource = new GameFileSource_HashedDataStore(dataStore, gameTree.Hash);
				var scriptStore = new GameFileStore_Directory(Path.Combine(Directory.GetCurrentDirectory(), "Script"));
				var translator = new Translator(dataStore, gameSource, scriptStore, new GameFileSink_ReflexCheckAll(gameSource), skipReflexChecks: false, settings: settings);
				translator.Run(runExportPhase: true, runImportPhase: false);
				settings.Save();
				Console.WriteLine("Selected game {0}; its texts are in Script/", gameTree.Hash);
			});

			Console.WriteLine("Press any key to continue");
			Console.ReadKey();
		}
	}
}
