/*
 * Converts a game's serialized data files into editable text files (export) and rebuilds data
 * files from edited text (import). Run makes one handler per data-file group. It first tries a
 * compile cache keyed by input hashes, and any handler the cache satisfies is dropped from the
 * work list. The data files still needed are then parsed once and handed to their handlers, and
 * each remaining handler is exported and/or imported. Handlers for scripts and common events only
 * learn their text filenames after their data is loaded, so they get a second cache pass after
 * loading. The cache's new hash is written back into settings at the end.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using Melbetro;

namespace Melbetro.RpgMaker.Translator
{
/// <summary>
/// Holds the file stores and caches shared by every handler for one Run. Nested types are the
/// per-file handlers, each turning one group of data files into text files and back.
/// </summary>
public class Translator
{
	/// <summary>
	/// Blob store whose AddBlobToStore result is used as the hash of text and rebuilt data bytes in
	/// the compile cache. It is also passed to the CompileCache.
	/// </summary>
	private readonly RpgMakerPatcher.HashedDataStore dataStore;
	/// <summary>
	/// Source of the untranslated game files. It supplies hashes of the Data files and the original
	/// game.ini.
	/// </summary>
	private readonly IGameFileSource_Hashed gameFileSource;
	/// <summary>
	/// Holds the editable text files. Export writes them here; import reads them back from here,
	/// along with game.ini.
	/// </summary>
	private readonly IGameFileStore scriptFileStore;
	/// <summary>
	/// Receives rebuilt data files, each written under a Data\ prefix, and the game.ini copied
	/// through on import.
	/// </summary>
	private readonly IGameFileSink translationFileSink;
	private readonly Settings settings;
	/// <summary>
	/// Built from the stored settings.CacheHash. Run replaces that hash with the result of
	/// SaveCache once it finishes.
	/// </summary>
	private readonly CompileCache compileCache;
	/// <summary>
	/// Built from the game file source. It provides the map IDs, the object binding map used by
	/// every handler, and the raw data-file reads done by LoadedDataFile.
	/// </summary>
	private readonly ResourceSet resources;
	/// <summary>
	/// When true, loading skips every RunReflexCheck, including the extra checks made around
	/// Deduplicate for troops, common events and maps.
	/// </summary>
	private readonly bool skipReflexChecks;
	
	/// <summary>
	/// Only stores its arguments and builds the cache and resource set. No files are read or
	/// written until Run.
	/// </summary>
	public Translator(RpgMakerPatcher.HashedDataStore dataStore, IGameFileSource_Hashed gameFileSource, IGameFileStore scriptFileStore, IGameFileSink translationFileSink, bool skipReflexChecks, Settings settings)
	{
		this.dataStore = dataStore;
		this.gameFileSource = gameFileSource;
		this.scriptFileStore = scriptFileStore;
		this.translationFileSink = translationFileSink;
		this.skipReflexChecks = skipReflexChecks;
		this.settings = settings;
		// This needs settings before anything else, since the cache is restored from
		// settings.CacheHash.
		this.compileCache = new CompileCache(dataStore, settings.CacheHash);
		this.resources = ResourceSet.Make(gameFileSource);
	}
	
	/// <summary>
	/// Either flag may be set, or both. With both, export and import are tried for each handler in
	/// turn, and a handler whose export is skipped because its text already exists is also skipped
	/// for import in that step.
	/// </summary>
	public void Run(bool runExportPhase, bool runImportPhase)
	{
		// Work list of handlers. Entries satisfied by the cache are removed, and whatever is left
		// after both cache passes is loaded and processed in full.
		List<IGameDataFile2> allDataFiles = new List<IGameDataFile2>();
		allDataFiles.Add(new DataFile_Classes());
		allDataFiles.Add(new DataFile_Skills());
		allDataFiles.Add(new DataFile_Enemies());
		allDataFiles.Add(new DataFile_Items());
		allDataFiles.Add(new DataFile_Scripts());
		allDataFiles.Add(new DataFile_Troops());
		allDataFiles.Add(new DataFile_Actors());
		allDataFiles.Add(new DataFile_States());
		allDataFiles.Add(new DataFile_System());
		allDataFiles.Add(new DataFile_MapInfos());
		allDataFiles.Add(new DataFile_CommonEvents());
		// One map handler is added per map ID reported by the resource set, so the list length
		// depends on the game.
		foreach (long mapID in resources.GetMapIDs()) allDataFiles.Add(new DataFile_Map(mapID));
		
		// Maps bare data filenames to their source hash. Dictionary.Add throws if two handlers
		// claim the same data filename.
		Dictionary<string, string> allDataFileHashes = new Dictionary<string, string>();
		foreach (IGameDataFile2 dataFile in allDataFiles)
			foreach (string filename in dataFile.DataFilenames())
				allDataFileHashes.Add(filename, gameFileSource.GetHashOfFile($@"Data\{filename}"));
		
		// At this point only handlers with fixed text names can list their files. Only text files
		// that already exist are stored, and the value is the store key from AddBlobToStore.
		Dictionary<string, string> allTextFileHashes = new Dictionary<string, string>();
		foreach (IGameDataFile2 dataFile in allDataFiles)
			if (!dataFile.NeedDataFilesBeforeTextFilenamesAreAvailable)
				foreach (string filename in dataFile.TextFilenames())
					if (scriptFileStore.FileExists(filename))
						allTextFileHashes.Add(filename, dataStore.AddBlobToStore(scriptFileStore.ReadAllBytes(filename, true)));
		
		// First cache pass, over fixed-name handlers only. On removal the index is stepped back,
		// so the next handler lands on the same i.
		for (int i=0; i < allDataFiles.Count; i++)
		{
			IGameDataFile2 dataFile = allDataFiles[i];
			if (dataFile.NeedDataFilesBeforeTextFilenamesAreAvailable) continue;
			
			if (runExportPhase)
			{
				// Existing text is never replaced. The continue leaves the handler on the list for
				// the main loop, and that loop also skips it when exporting.
				if (dataFile.TextFilenames().Any(x => scriptFileStore.FileExists(x))) continue;
				
				// Returns null on a cache miss. On a hit it holds cached text bytes keyed by text
				// filename for the given data hashes.
				Dictionary<string, byte[]> cachedResults = compileCache.GetCachedTextFiles(dataFile, allDataFileHashes);
				if (cachedResults != null)
				{
					// Every target is checked before any file is written, so a missing cached
					// entry or an existing file stops the run before a partial write.
					foreach (string filename in dataFile.TextFilenames())
						if (scriptFileStore.FileExists(filename))
							throw new NotImplementedException();
						else if (!cachedResults.ContainsKey(filename))
							throw new NotImplementedException();
					foreach (string filename in dataFile.TextFilenames())
						scriptFileStore.WriteAllBytes(filename, cachedResults[filename]);
					// The reference check guards against a second removal when import also hits.
					// For example, with i = 3, export removes the handler and i becomes 2. Import
					// then compares against allDataFiles[2], a different handler, so it removes
					// nothing.
					if (allDataFiles.Count > i && ReferenceEquals(allDataFiles[i], dataFile)) { allDataFiles.RemoveAt(i); i--; }
				}
			}
			
			if (runImportPhase)
			{
				// An import lookup needs a hash for every text file. If any file was absent when
				// hashing, the handler waits for a full build.
				if (dataFile.TextFilenames().Any(x => !allTextFileHashes.ContainsKey(x))) continue;
				
				// Looks up rebuilt data bytes by the text hashes. A null result means the handler
				// must be built normally.
				Dictionary<string, byte[]> cachedResults = compileCache.GetCachedDataFiles(dataFile, allTextFileHashes);
				if (cachedResults != null)
				{
					foreach (string filename in dataFile.DataFilenames())
						translationFileSink.WriteAllBytes($@"Data\{filename}", cachedResults[filename]);
					if (allDataFiles.Count > i && ReferenceEquals(allDataFiles[i], dataFile)) { allDataFiles.RemoveAt(i); i--; }
				}
			}
		}
		
		// A HashSet, so a data file needed by more than one remaining handler is loaded once.
		HashSet<string> allDataFileNames = new HashSet<string>();
		foreach (IGameDataFile2 dataFile in allDataFiles)
			foreach (string filename in dataFile.DataFilenames())
				allDataFileNames.Add(filename);
		// Loading happens after both cache steps for fixed-name handlers, so data files whose
		// handlers were fully served from cache are not parsed.
		var allDataFileData = LoadAllDataFiles(allDataFileNames);
		// Each handler receives only its own data files, keyed by bare filename. Scripts and
		// common events need this call before TextFilenames works.
		foreach (var df in allDataFiles) df.SetDataFiles(df.DataFilenames().ToDictionary(x => x, x => allDataFileData[x].Data));
		// Keeps only the original bytes, which export uses to build ReflexCheckStreams. The loaded
		// wrappers are released.
		var allDataFileBytes = allDataFileData.ToDictionary(x => x.Key, x => x.Value.Bytes);
		allDataFileData = null;
		
		// Dictionary.Add throws here if two remaining handlers report the same text filename.
		Dictionary<string, object> outputs = new Dictionary<string, object>();
		foreach (IGameDataFile2 dataFile in allDataFiles)
			foreach (string filename in dataFile.TextFilenames())
				outputs.Add(filename, null);
		// Now that scripts and common events know their filenames, their existing text files are
		// hashed the same way as the fixed-name ones.
		foreach (IGameDataFile2 dataFile in allDataFiles)
			if (dataFile.NeedDataFilesBeforeTextFilenamesAreAvailable)
				foreach (string filename in dataFile.TextFilenames())
					if (scriptFileStore.FileExists(filename))
						allTextFileHashes.Add(filename, dataStore.AddBlobToStore(scriptFileStore.ReadAllBytes(filename, true)));
		
		// Second cache pass, over data-dependent handlers only. Their objects are already loaded,
		// so a hit only saves the build work.
		for (int i=0; i < allDataFiles.Count; i++)
		{
			IGameDataFile2 dataFile = allDataFiles[i];
			if (!dataFile.NeedDataFilesBeforeTextFilenamesAreAvailable) continue;
			
			if (runExportPhase)
			{
				if (dataFile.TextFilenames().Any(x => scriptFileStore.FileExists(x))) continue;
				
				Dictionary<string, byte[]> cachedResults = compileCache.GetCachedTextFiles(dataFile, allDataFileHashes);
				if (cachedResults != null)
				{
					foreach (string filename in dataFile.TextFilenames())
						if (scriptFileStore.FileExists(filename))
							throw new NotImplementedException();
						else if (!cachedResults.ContainsKey(filename))
							throw new NotImplementedException();
					foreach (string filename in dataFile.TextFilenames())
						scriptFileStore.WriteAllBytes(filename, cachedResults[filename]);
					if (allDataFiles.Count > i && ReferenceEquals(allDataFiles[i], dataFile)) { allDataFiles.RemoveAt(i); i--; }
				}
			}
			
			if (runImportPhase)
			{
				// This lookup is not preceded by the all-text-files-hashed test of the first pass;
				// the cache gets allTextFileHashes as it stands.
				Dictionary<string, byte[]> cachedResults = compileCache.GetCachedDataFiles(dataFile, allTextFileHashes);
				if (cachedResults != null)
				{
					foreach (string filename in dataFile.DataFilenames())
						translationFileSink.WriteAllBytes($@"Data\{filename}", cachedResults[filename]);
					if (allDataFiles.Count > i && ReferenceEquals(allDataFiles[i], dataFile)) { allDataFiles.RemoveAt(i); i--; }
				}
			}
		}
		
		// Takes handlers from the front until none remain. Each is removed before processing, so a
		// continue cannot revisit it.
		while (allDataFiles.Count > 0)
		{
			var dataFile = allDataFiles[0];
			allDataFiles.RemoveAt(0);
			
			if (runExportPhase)
			{
				// DoAnyFilesExist logs every existing file. Any one of them makes the whole
				// handler skip export, and the continue also skips its import.
				if (DoAnyFilesExist(scriptFileStore, dataFile.TextFilenames()))
					continue;
				
				foreach (string filename in dataFile.DataFilenames())
					Console.WriteLine("Processing {0}", filename);
				
				// Copied into a new dictionary so entries can be replaced later without touching
				// the handler's result.
				var textFiles = dataFile.BuildTextFiles(resources.ObjectBindingMap).ToDictionary(x => x.Key, x => x.Value);
				
				// For every handler but scripts, the freshly generated text is immediately built
				// back into data. That data goes into ReflexCheckStreams made from the original
				// bytes of each data file.
				if (!(dataFile is DataFile_Scripts))
				{
					var resultStreams = new Dictionary<string, ReflexCheckStream>();
					foreach (string filename in dataFile.DataFilenames())
						resultStreams.Add(filename, new ReflexCheckStream(allDataFileBytes[filename], filename));
					dataFile.BuildDataFiles(resources.ObjectBindingMap, textFiles, resultStreams);
					// Each ReflexCheckStream is closed after BuildDataFiles has written to it.
					foreach (var kv in resultStreams) kv.Value.Close();
				}
				
				// Keys are copied with ToList because assigning to textFiles while enumerating its
				// live key collection would throw. Line-based text is turned into bytes so the
				// cache and store get bytes.
				foreach (string key in textFiles.Keys.ToList())
					if (textFiles[key].IsLines)
						textFiles[key] = textFiles[key].Lines().StringListToBytes();
				
				// A file created since the DoAnyFilesExist check makes this throw rather than be
				// overwritten.
				foreach (string filename in textFiles.Keys)
					if (scriptFileStore.FileExists(filename))
						throw new NotImplementedException();
				
				// Records the data-file hashes to text-blob mapping. A later run with the same
				// data hashes then gets these texts from GetCachedTextFiles.
				compileCache.AddToCache(dataFile.DataFilenames().ToDictionary(x => x, x => allDataFileHashes[x]), dataFile.TextFilenames().ToDictionary(x => x, x => dataStore.AddBlobToStore(textFiles[x].Bytes())));
				foreach (string filename in textFiles.Keys)
					scriptFileStore.WriteAllBytes(filename, textFiles[filename].Bytes());
			}
			
			if (runImportPhase)
			{
				// One MemoryStream per data file. BuildDataFiles writes into them, and their
				// contents feed both the cache and the sink.
				var resultStreams = new Dictionary<string, MemoryStream>();
				foreach (string filename in dataFile.DataFilenames())
					resultStreams.Add(filename, new MemoryStream());
				
				var inputFileHashes = new Dictionary<string, string>();
				
				Dictionary<string, TextOrBytes> textFiles = new Dictionary<string, TextOrBytes>();
				bool missingFile = false;
				foreach (string filename in dataFile.TextFilenames())
				{
					byte[] rawBytes;
					// Passing false makes a missing file come back as null, which is treated as
					// missing below.
					if ((rawBytes = scriptFileStore.ReadAllBytes(filename, false)) != null)
					{
						Console.WriteLine("Processing {0}", filename);
						// This hash becomes the cache key for this text file when the build
						// succeeds.
						string hashcode = Hasher.Hash(rawBytes);
						inputFileHashes.Add(filename, hashcode);
						// Scripts keep their raw bytes. Other handlers re-read the file as lines.
						if (dataFile.TextFilesAreBinary)
							textFiles.Add(filename, rawBytes);
						else
							textFiles.Add(filename, scriptFileStore.ReadAllLines(filename, true));
					}
					else
					{
						Console.WriteLine("============= File doesn't exist?!   {0}", filename);
						missingFile = true;
					}
				}
					
				// A missing text file cancels the whole handler: no data file is built, cached or
				// written.
				if (missingFile)
				{
					foreach (string filename in dataFile.DataFilenames())
						Console.WriteLine("(Can't build {0})", filename);
				}
				else
				{
					foreach (string filename in dataFile.DataFilenames())
						Console.WriteLine("Building {0}", filename);
					dataFile.BuildDataFiles(resources.ObjectBindingMap, textFiles, resultStreams);
					// Caches only when every text file has a hash and every data file has a
					// stream, so the cache entry covers the handler's full input and output.
					if (dataFile.TextFilenames().All(x => inputFileHashes.ContainsKey(x)) && dataFile.DataFilenames().All(x => resultStreams.ContainsKey(x)))
						compileCache.AddToCache(dataFile.TextFilenames().ToDictionary(x => x, x => inputFileHashes[x]), dataFile.DataFilenames().ToDictionary(x => x, x => dataStore.AddBlobToStore(resultStreams[x].ToArray())));
					// When the sink is a GameFileSink_ReflexCheckAll, the rebuilt scripts file is
					// not sent to it; all other outputs are.
					if (!(translationFileSink is GameFileSink_ReflexCheckAll) || !(dataFile is DataFile_Scripts))
						foreach (var ms in resultStreams)
							translationFileSink.WriteAllBytes($@"Data\{ms.Key}", ms.Value.ToArray());
				}
			}
		}
		
		// game.ini is copied into the text store only when it is not already there, so an edited
		// copy survives a later export.
		if (runExportPhase)
			if (!scriptFileStore.FileExists("game.ini"))
				scriptFileStore.WriteAllBytes("game.ini", gameFileSource.ReadAllBytes("game.ini", true));
		if (runImportPhase)
		{
			// Passing false makes a missing game.ini return null, and then nothing is written to
			// the sink.
			byte[] iniContents = scriptFileStore.ReadAllBytes("game.ini", false);
			if (iniContents != null)
				translationFileSink.WriteAllBytes("game.ini", iniContents);
		}
		
		// Runs even when neither phase was requested. The new hash is stored in the settings
		// object, which a caller can persist for the next run.
		settings.CacheHash = compileCache.SaveCache();
	}
	
	/// <summary>
	/// Reads one data file, parses it with DataReader and binds the result to T through the object
	/// binding map. Unless skipped, it also re-serializes the bound raw object through
	/// RunReflexCheck against the bytes just read.
	/// </summary>
	private class LoadedDataFile<T>
		where T: RubyRawObjectReference
	{
		public readonly byte[] Bytes;
		public readonly T Data;
		/// <summary>
		/// Bytes are kept alongside the bound data because export later builds ReflexCheckStreams
		/// from them.
		/// </summary>
		public LoadedDataFile(Translator t, string filename)
		{
			this.Bytes = t.resources.ReadFile($@"Data\{filename}");
			this.Data = t.resources.ObjectBindingMap.Get<T>(DataReader.Read(new ByteSlice(Bytes)));
			if (!t.skipReflexChecks)
				RunReflexCheck(filename, this.Data.RawObject, Bytes);
		}
		/// <summary>
		/// Used only by the implicit conversion. The cast throws if Data is not a T.
		/// </summary>
		public LoadedDataFile(byte[] Bytes, RubyRawObjectReference Data)
		{
			this.Bytes = Bytes;
			this.Data = (T)Data;
		}
		/// <summary>
		/// Lets each typed load be stored in the base-typed dictionary of LoadAllDataFiles without
		/// repeating the cast at each call.
		/// </summary>
		public static implicit operator LoadedDataFile<RubyRawObjectReference>(LoadedDataFile<T> self)
		{
			return new LoadedDataFile<RubyRawObjectReference>(self.Bytes, self.Data);
		}
	}
	
	/// <summary>
	/// Each known name is removed from the caller's set as its file is loaded with the right
	/// binding type. The set is changed in place, and anything left over at the end is a name this
	/// method does not handle.
	/// </summary>
	private Dictionary<string, LoadedDataFile<RubyRawObjectReference>> LoadAllDataFiles(HashSet<string> allDataFileNames)
	{
		var ret = new Dictionary<string, LoadedDataFile<RubyRawObjectReference>>();
		Console.WriteLine("Loading data files...");
		// The order of these checks sets load order and console output only. Each branch depends
		// only on its own name.
		if (allDataFileNames.Remove("Skills.rvdata2"))      ret.Add("Skills.rvdata2", new LoadedDataFile<RubyArrayBinder<Skill>>(this, "Skills.rvdata2"));
		if (allDataFileNames.Remove("Items.rvdata2"))       ret.Add("Items.rvdata2", new LoadedDataFile<RubyArrayBinder<Item>>(this, "Items.rvdata2"));
		if (allDataFileNames.Remove("Weapons.rvdata2"))     ret.Add("Weapons.rvdata2", new LoadedDataFile<RubyArrayBinder<Weapon>>(this, "Weapons.rvdata2"));
		if (allDataFileNames.Remove("Armors.rvdata2"))      ret.Add("Armors.rvdata2", new LoadedDataFile<RubyArrayBinder<Armor>>(this, "Armors.rvdata2"));
		if (allDataFileNames.Remove("Enemies.rvdata2"))     ret.Add("Enemies.rvdata2", new LoadedDataFile<RubyArrayBinder<Enemy>>(this, "Enemies.rvdata2"));
		if (allDataFileNames.Remove("Scripts.rvdata2"))     ret.Add("Scripts.rvdata2", new LoadedDataFile<RubyArrayBinder<Script>>(this, "Scripts.rvdata2"));
		if (allDataFileNames.Remove("Actors.rvdata2"))      ret.Add("Actors.rvdata2", new LoadedDataFile<RubyArrayBinder<Actor>>(this, "Actors.rvdata2"));
		if (allDataFileNames.Remove("Classes.rvdata2"))     ret.Add("Classes.rvdata2", new LoadedDataFile<RubyArrayBinder<Class>>(this, "Classes.rvdata2"));
		if (allDataFileNames.Remove("States.rvdata2"))      ret.Add("States.rvdata2", new LoadedDataFile<RubyArrayBinder<State>>(this, "States.rvdata2"));
		if (allDataFileNames.Remove("System.rvdata2"))      ret.Add("System.rvdata2", new LoadedDataFile<SystemData>(this, "System.rvdata2"));
		if (allDataFileNames.Remove("MapInfos.rvdata2"))    ret.Add("MapInfos.rvdata2", new LoadedDataFile<RubyIntHashBinder<MapInfo>>(this, "MapInfos.rvdata2"));
		// Troops are kept deduplicated for the handlers. With reflex checks on, the data is
		// reduplicated, checked against the original bytes and deduplicated again, so the
		// Deduplicate/Reduplicate round trip is run against the source file as well as the plain
		// load.
		if (allDataFileNames.Remove("Troops.rvdata2")) { ret.Add("Troops.rvdata2", new LoadedDataFile<RubyArrayBinder<Troop>>(this, "Troops.rvdata2")); ((RubyArrayBinder<Troop>)ret["Troops.rvdata2"].Data).Deduplicate(); if (!this.skipReflexChecks) { ((RubyArrayBinder<Troop>)ret["Troops.rvdata2"].Data).Reduplicate(); RunReflexCheck("Troops.rvdata2", ret["Troops.rvdata2"].Data.RawObject, ret["Troops.rvdata2"].Bytes); ((RubyArrayBinder<Troop>)ret["Troops.rvdata2"].Data).Deduplicate(); } }
		// Same load, dedupe and extra-check sequence as troops, applied to common events.
		if (allDataFileNames.Remove("CommonEvents.rvdata2")) { ret.Add("CommonEvents.rvdata2", new LoadedDataFile<RubyArrayBinder<CommonEvent>>(this, "CommonEvents.rvdata2")); ((RubyArrayBinder<CommonEvent>)ret["CommonEvents.rvdata2"].Data).Deduplicate(); if (!this.skipReflexChecks) { ((RubyArrayBinder<CommonEvent>)ret["CommonEvents.rvdata2"].Data).Reduplicate(); RunReflexCheck("CommonEvents.rvdata2", ret["CommonEvents.rvdata2"].Data.RawObject, ret["CommonEvents.rvdata2"].Bytes); ((RubyArrayBinder<CommonEvent>)ret["CommonEvents.rvdata2"].Data).Deduplicate(); } }
		// Map names are tried for i from 0 to 998, formatted with three digits. For example, i = 7
		// gives Map007.rvdata2. A map ID of 999 or more is never tried here, so its name stays in
		// the set.
		for (int i=0; i < 999; i++)
		{
			string filename = $"Map{i:000}.rvdata2";
			if (allDataFileNames.Remove(filename)) { ret.Add(filename, new LoadedDataFile<Map>(this, filename)); ((Map)ret[filename].Data).Deduplicate(); if (!this.skipReflexChecks) { ((Map)ret[filename].Data).Reduplicate(); RunReflexCheck(filename, ret[filename].Data.RawObject, ret[filename].Bytes); ((Map)ret[filename].Data).Deduplicate(); } }
		}
		// Any name left unrecognised throws, rather than giving a handler a missing entry later.
		if (allDataFileNames.Count != 0) throw new NotImplementedException();
		return ret;
	}
	
	/// <summary>
	/// Checks every name instead of stopping at the first hit, so each existing file is reported on
	/// the console.
	/// </summary>
	private static bool DoAnyFilesExist(IGameFileStore store, IEnumerable<string> filenames)
	{
		bool ret = false;
		foreach (string filename in filenames)
			if (store.FileExists(filename))
			{
				Console.WriteLine("File already exists: Script/{0}", filename);
				ret = true;
			}
		return ret;
	}
	
	/// <summary>
	/// Serializes the data with DataWriter into a ReflexCheckStream built from the original bytes
	/// and the name, after logging which file is being checked.
	/// </summary>
	private static void RunReflexCheck(string name, Data data, byte[] originalBytes)
	{
		Console.WriteLine("Running reflex check on {0}", name);
		DataWriter.WriteToStream(data, new ReflexCheckStream(originalBytes, name));
	}
	
	/// <summary>
	/// Handles map names: export writes one line per map, and import writes names back into the
	/// loaded map-info hash.
	/// </summary>
	private class DataFile_MapInfos : SimpleGameDataFile<RubyIntHashBinder<MapInfo>>
	{
		protected override string Filename { get { return "MapInfos"; } }
		
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = this.Data;
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap);
			
			// Sorted by map ID so the text lists maps in a stable order.
			foreach (KeyValuePair<long, MapInfo> m in x.EnumerateWithKeys().OrderBy(y => y.Key))
			{
				writer.StartLine();
				writer.Add("MapName ");
				writer.WriteScriptParam(m.Key);
				writer.Add(" ");
				// Each line reads: the word MapName, the map ID, then the name as a script
				// parameter.
				writer.WriteScriptParam(m.Value.name);
				writer.EndLine();
			}
			
			return writer;
		}
		
		/// <summary>
		/// Only maps listed in the text get a new name. The name is stored as a UTF-8 ScriptString,
		/// and unlisted maps keep their loaded value.
		/// </summary>
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var origMapInfos = this.Data;
			var names = ReadMapInfosTxt(objectBindingMap, textFileLines);
			
			foreach (var n in names)
			{
				var mapInfo = origMapInfos.RawObject.Get(n.Key);
				mapInfo.Set("name", RpgClassLoader.ObjectToData(new ScriptString("UTF-8", Encoding.UTF8.GetBytes(n.Value))));
			}
			
			DataWriter.WriteToStream(origMapInfos.RawObject, resultStream);
		}
		
		/// <summary>
		/// Each non-blank line must be exactly identifier, number, string, or it throws
		/// ParseFailException. The identifier's text is not compared. A repeated map ID throws from
		/// Dictionary.Add. Tokens MapName, 3 and a string Town give the entry 3 → Town.
		/// </summary>
		private static Dictionary<long, string> ReadMapInfosTxt(RubyObjectBindingMap objectBindingMap, List<string> rawLines)
		{
			var ret = new Dictionary<long, string>();
			var lines = CommandTextReader.TokenizeLines(rawLines).ToList();
			
			for (int lineNum = 0; lineNum < lines.Count; )
			{
				var line = lines[lineNum++];
				if (line.Tokens.Count == 0)
					continue;
				
				if (line.Tokens.Count != 3) throw new ParseFailException(line);
				if (!line.TokenAt(0).IsIdentifier() || !line.TokenAt(1).IsNumber() || !line.TokenAt(2).IsString()) throw new ParseFailException(line);
				ret.Add(long.Parse(line.TokenAt(1).Content), line.TokenAt(2).Content);
			}
			
			return ret;
		}
	}
	
	/// <summary>
	/// One text file per map, in a Maps\ subfolder. It carries the optional display name and every
	/// event's pages of commands.
	/// </summary>
	private class DataFile_Map : SimpleGameDataFile<Map>
	{
		/// <summary>
		/// Set once by the constructor. It decides Filename, and through it the text filename.
		/// </summary>
		private readonly long mapID;
		
		protected override string TextFilePrefix { get { return @"Maps\"; } }
		/// <summary>
		/// The ID is padded to three digits: map 12 gives Map012.
		/// </summary>
		protected override string Filename { get { return $"Map{mapID:d3}"; } }
		
		public DataFile_Map(long mapID)
		{
			this.mapID = mapID;
		}
		
		/// <summary>
		/// Writes the display name only when non-empty. Each event is preceded by three blank lines
		/// and followed by its pages, indented under EVENT and PAGE lines.
		/// </summary>
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = this.Data;
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap);
			
			if (!x.display_name.IsNullOrEmpty())
			{
				writer.AddLine();
				writer.StartLine();
				writer.Add("DisplayName ");
				writer.WriteScriptParam(x.display_name);
				writer.EndLine();
			}
			
			foreach (Event e in x.events)
			{
				writer.AddLine();
				writer.AddLine();
				writer.AddLine();
				writer.AddLine("EVENT   {0}", e.id);
				writer.WithIndent(delegate() {
					for (int pageNum = 0; pageNum < e.pages.Count; pageNum++)
					{
						// Page numbers in the text start at 1. BuildDataFile reads page i from key
						// i+1, so the two stay in step.
						writer.AddLine("PAGE   {0}", pageNum+1);
						writer.WithIndent(delegate() {
							// Page conditions are written as // lines for the translator to read.
							// BuildDataFile does not read any condition back from the text.
							if (e.pages[pageNum].condition.switch1_valid) writer.AddLine("// condition: switch {0} is ON", e.pages[pageNum].condition.switch1_id);
							if (e.pages[pageNum].condition.switch2_valid) writer.AddLine("// condition: switch {0} is ON", e.pages[pageNum].condition.switch2_id);
							if (e.pages[pageNum].condition.variable_valid) writer.AddLine("// condition: variable {0} >= {1}", e.pages[pageNum].condition.variable_id, e.pages[pageNum].condition.variable_value);
							if (e.pages[pageNum].condition.self_switch_valid) writer.AddLine("// condition: self-switch {0} is ON", e.pages[pageNum].condition.self_switch_ch);
							if (e.pages[pageNum].condition.item_valid) writer.AddLine("// condition: player has item #{0}", e.pages[pageNum].condition.item_id);
							if (e.pages[pageNum].condition.actor_valid) writer.AddLine("// condition: party contains actor #{0}", e.pages[pageNum].condition.actor_id);
							
							foreach (EventCommandBase command in e.pages[pageNum].list.AllCommands())
							{
								writer.StartLine();
								writer.WriteScript(command);
								writer.EndLine();
							}
						});
					}
				});
			}
			
			return writer;
		}
		
		/// <summary>
		/// Sets the display name when the text has one. Every page's command list is then cleared
		/// and refilled from the parsed text; a missing event or page key makes the dictionary
		/// indexer throw KeyNotFoundException.
		/// </summary>
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var origMapData = this.Data;
			MapParseHelper lines = ParseMapFileLines(objectBindingMap, textFileLines);
			
			if (lines.displayName != null)
				origMapData.RawObject.Set("display_name", RpgClassLoader.ObjectToData(new ScriptString("UTF-8", Encoding.UTF8.GetBytes(lines.displayName))));
			
			foreach (Event e in origMapData.events)
			{
				for (int i=0; i < e.pages.Count; i++)
				{
					// Commands are cleared before appending, so the rebuilt page holds exactly the
					// parsed commands, in text order.
					e.pages[i].list.commands.RawObject.Properties.Clear();
					foreach (DataObject command in lines.events[(int)e.id][i+1])
						e.pages[i].list.commands.RawObject.Append(command);
				}
			}
			
			// Writing needs the reduplicated form. Deduplicate afterwards returns the map to the
			// state the rest of the handler code expects.
			origMapData.Reduplicate();
			DataWriter.WriteToStream(origMapData.RawObject, resultStream);
			origMapData.Deduplicate();
		}
		
		/// <summary>
		/// The $"{Filename}.txt" label is passed to ParseHelper.Run, so Map012.txt, for example,
		/// appears alongside any parse failure.
		/// </summary>
		private MapParseHelper ParseMapFileLines(RubyObjectBindingMap objectBindingMap, List<string> lines)
		{
			var reader = new CommandTextReader(objectBindingMap);
			var ret = new MapParseHelper();
			ParseHelper.Run(lines, $"{Filename}.txt", ParseHelper.ParseUsingHelper(reader, ret, 0, null));
			return ret;
		}
		
		/// <summary>
		/// Collects one parsed map: the display name, plus commands keyed by event ID, then page
		/// number.
		/// </summary>
		private class MapParseHelper : ParseHelper.ParseValuesInto
		{
			internal string displayName;
			internal readonly Dictionary<int, Dictionary<int, List<DataObject>>> events = new Dictionary<int, Dictionary<int, List<DataObject>>>();
			
			public ParseHelper.ParseFN ParserForToken(CommandTextReader reader, string lhs, ParseHelper.ParseFN outer)
			{
				switch (lhs)
				{
				// Nesting levels 0, 1 and 2 are EVENT, PAGE and event commands. Each level's
				// parser receives the enclosing one as its outer parser.
				case "EVENT": return ParseHelper.ParseWordNumber("EVENT", events, 0, outer, (eventID, pages, eventOuter) => ParseHelper.ParseWordNumber("PAGE", pages, 1, eventOuter, (pageID, commands, pageOuter) => ParseHelper.ParseEventCommand(reader, 2, commands, pageOuter)));
				case "DisplayName":
					// DisplayName must be followed by exactly one string literal. Returning outer
					// keeps parsing at the same level.
					return (line,filename) => {
						if (line.Tokens.Count != 2) throw new ParseFailException(line);
						if (line.Tokens[1].Type != CommandTextReader.TokenType.StringLit) throw new ParseFailException(line);
						displayName = line.Tokens[1].Content;
						return outer;
					};
				default:
					// Any other top-level word fails, naming the file and line.
					return (line, filename) => { throw new InvalidOperationException($"at {filename} line {line}: expected \"EVENT\" or \"DisplayName\""); };
				}
			}
		}
	}
	
	/// <summary>
	/// One text file for all troops: each troop's name and its pages of battle-event commands.
	/// </summary>
	private class DataFile_Troops : SimpleGameDataFile<RubyArrayBinder<Troop>>
	{
		protected override string Filename { get { return "Troops"; } }
		
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = Data;
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap);
			
			foreach (KeyValuePair<long, Troop> t in x.EnumerateWithIndex())
			{
				// Empty slots in the array are skipped. A troop stored at an index different from
				// its own id throws NotImplementedException.
				if (t.Value == null) continue;
				if (t.Key != t.Value.id) throw new NotImplementedException();
				
				writer.AddLine();
				writer.AddLine();
				writer.AddLine();
				// The troop ID is padded to three digits: troop 5 is written as TROOP 005.
				writer.AddLine("TROOP {0:d3}", t.Key);
				writer.WithIndent(delegate() {
					if (!t.Value.name.IsNullOrEmpty())
					{
						writer.StartLine();
						writer.Add("Name ");
						writer.WriteScriptParam(t.Value.name);
						writer.EndLine();
					}
					
					foreach (var p in t.Value.pages.EnumerateWithIndex())
					{
						// Troop page keys are written as enumerated, and BuildDataFile reads page
						// i back as key i, so no +1 shift applies here.
						writer.AddLine("PAGE {0:d3}", p.Key);
						writer.WithIndent(delegate() {
							foreach (EventCommandBase command in p.Value.list.AllCommands())
							{
								writer.StartLine();
								writer.WriteScript(command);
								writer.EndLine();
							}
						});
					}
				});
			}
			
			return writer;
		}
		
		/// <summary>
		/// Every non-null troop must appear in the text, or the lines[(int)t.id] lookup throws. A
		/// given name replaces the original, and each page's command list is cleared and refilled
		/// from the parse.
		/// </summary>
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var origTroopData = Data;
			var lines = ParseTroopsFileLines(objectBindingMap, textFileLines);
			
			foreach (Troop t in origTroopData)
			{
				if (t == null) continue;
				
				var tl = lines[(int)t.id];
				if (tl.name != null)
					t.RawObject.Set("name", RpgClassLoader.ObjectToData(new ScriptString("UTF-8", Encoding.UTF8.GetBytes(tl.name))));
				
				for (int i=0; i < t.pages.Count; i++)
				{
					t.pages[i].list.commands.RawObject.Properties.Clear();
					foreach (DataObject command in tl.pages[i])
						t.pages[i].list.commands.RawObject.Append(command);
				}
			}
			
			// Reduplicated only for writing, then deduplicated again, keeping the shared troop
			// data in the form LoadAllDataFiles produced.
			origTroopData.Reduplicate();
			DataWriter.WriteToStream(origTroopData.RawObject, resultStream);
			origTroopData.Deduplicate();
		}
		
		/// <summary>
		/// TROOP blocks sit at level 0 and their contents at level 1. The callback reads
		/// ret[troopID], so ParseWordNumber must have made that entry before calling it.
		/// </summary>
		private static Dictionary<int, TransTroop> ParseTroopsFileLines(RubyObjectBindingMap objectBindingMap, List<string> lines)
		{
			var ret = new Dictionary<int, TransTroop>();
			var reader = new CommandTextReader(objectBindingMap);
			ParseHelper.Run(lines, "Troops.txt", ParseHelper.ParseWordNumber("TROOP", ret, 0, null, (troopID, troop, troopOuter) => ParseHelper.ParseUsingHelper(reader, ret[troopID], 1, troopOuter)));
			return ret;
		}
		
		/// <summary>
		/// Parsed contents of one TROOP block: an optional name and commands per page number.
		/// </summary>
		private class TransTroop : ParseHelper.ParseValuesInto
		{
			public string name;
			public Dictionary<int, List<DataObject>> pages = new Dictionary<int, List<DataObject>>();
			
			public ParseHelper.ParseFN ParserForToken(CommandTextReader reader, string lhs, ParseHelper.ParseFN outer)
			{
				switch (lhs)
				{
				// Page commands are parsed at level 2, under TROOP at 0 and PAGE at 1.
				case "PAGE": return ParseHelper.ParseWordNumber("PAGE", pages, 1, outer, (pageID, commands, pageOuter) => ParseHelper.ParseEventCommand(reader, 2, commands, pageOuter));
				case "Name":
					return (line,filename) => {
						if (line.Tokens.Count != 2) throw new ParseFailException(line);
						if (line.Tokens[1].Type != CommandTextReader.TokenType.StringLit) throw new ParseFailException(line);
						name = line.Tokens[1].Content;
						return outer;
					};
				default:
					return (line, filename) => { throw new InvalidOperationException($"at {filename} line {line}: expected \"PAGE\" or \"Name\""); };
				}
			}
		}
	}

	/// <summary>
	/// Enemy names and notes. Enemies with neither are left out of the text.
	/// </summary>
	private class DataFile_Enemies : SimpleGameDataFile<RubyArrayBinder<Enemy>>
	{
		protected override string Filename { get { return "Enemies"; } }
		
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = Data;
			
			var transEnemies = new Dictionary<ObjectID, TransEnemy>();
			foreach (KeyValuePair<long, Enemy> t in x.EnumerateWithIndex())
			{
				if (t.Value == null) continue;
				if (t.Key != t.Value.id) throw new NotImplementedException();
				
				// An enemy enters the text only if its name or note is non-empty. Each field is
				// stored only when non-empty, so absent fields stay null.
				bool empty = true;
				TransEnemy tt = new TransEnemy();
				if (!t.Value.name.IsNullOrEmpty()) { tt.name = t.Value.name; empty = false; }
				if (!t.Value.note.IsNullOrEmpty()) { tt.notes = t.Value.note; empty = false; }
				if (!empty) transEnemies.Add(new ObjectID{kind = "Enemy", ID = t.Key}, tt);
			}
			
			// No binding map is given, since only plain string parameters are written.
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap: null);
			foreach (var tt in transEnemies)
			{
				// Kind and ID head each block, for example Enemy 007, followed by indented Name
				// and Notes lines.
				writer.AddLine("{0} {1:d3}", tt.Key.kind, tt.Key.ID);
				writer.WithIndent(delegate() {
					if (tt.Value.name.HasValue)
					{
						writer.StartLine();
						writer.Add("Name ");
						writer.WriteScriptParam(tt.Value.name.Value);
						writer.EndLine();
					}
					if (tt.Value.notes.HasValue)
					{
						writer.StartLine();
						writer.Add("Notes ");
						writer.WriteScriptParam(tt.Value.notes.Value);
						writer.EndLine();
					}
				});
			}
			
			return writer;
		}
		
		/// <summary>
		/// Only fields the text supplies are overwritten. Enemies missing from the text keep all
		/// their original values.
		/// </summary>
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var origEnemyData = Data;
			var lines = ReadEnemiesTxt(objectBindingMap, textFileLines);
			
			foreach (var l in lines)
			{
				if (l.Value.name.HasValue)
					origEnemyData[l.Key].RawObject.Set("name", RpgClassLoader.ObjectToData(l.Value.name.Value));
				if (l.Value.notes.HasValue)
					origEnemyData[l.Key].RawObject.Set("note", RpgClassLoader.ObjectToData(l.Value.notes.Value));
			}
			
			DataWriter.WriteToStream(origEnemyData.RawObject, resultStream);
		}
		
		/// <summary>
		/// Enemy blocks sit at level 0 and their fields at level 1. The callback reads
		/// ret[enemyID], which ParseWordNumber must already hold.
		/// </summary>
		private static Dictionary<int, TransEnemy> ReadEnemiesTxt(RubyObjectBindingMap objectBindingMap, List<string> rawLines)
		{
			var ret = new Dictionary<int, TransEnemy>();
			
			var reader = new CommandTextReader(objectBindingMap);
			ParseHelper.Run(rawLines, "Enemies.txt", ParseHelper.ParseWordNumber("Enemy", ret, 0, null, (enemyID, enemy, enemyOuter) => ParseHelper.ParseUsingHelper(reader, ret[enemyID], 1, enemyOuter)));
			
			return ret;
		}
		
		/// <summary>
		/// Nullable fields let HasValue tell a field missing from the text apart from one given as
		/// empty.
		/// </summary>
		private class TransEnemy : ParseHelper.ParseValuesInto
		{
			public ScriptString? name;
			public ScriptString? notes;
			
			public ParseHelper.ParseFN ParserForToken(CommandTextReader reader, string lhs, ParseHelper.ParseFN outer)
			{
				switch (lhs)
				{
				case "Name":
					return (line,filename) => {
						if (line.Tokens.Count != 2) throw new ParseFailException(line);
						if (line.Tokens[1].Type != CommandTextReader.TokenType.StringLit) throw new ParseFailException(line);
						name = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(line.Tokens[1].Content));
						return outer;
					};
				case "Notes":
					return (line,filename) => {
						if (line.Tokens.Count != 2) throw new ParseFailException(line);
						if (line.Tokens[1].Type != CommandTextReader.TokenType.StringLit) throw new ParseFailException(line);
						notes = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(line.Tokens[1].Content));
						return outer;
					};
				default:
					return (line, filename) => { throw new InvalidOperationException($"at {filename} line {line}: expected \"Name\" or \"Notes\""); };
				}
			}
		}
	}

	/// <summary>
	/// Class names and notes. Classes with an empty name are left out of the text altogether.
	/// </summary>
	private class DataFile_Classes : SimpleGameDataFile<RubyArrayBinder<Class>>
	{
		protected override string Filename { get { return "Classes"; } }
		
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = Data;
			
			var transClasses = new Dictionary<ObjectID, TransClass>();
			foreach (KeyValuePair<long, Class> a in x.EnumerateWithIndex())
			{
				if (a.Value == null) continue;
				if (a.Key != a.Value.id) throw new NotImplementedException();
				
				if (a.Value.name.IsNullOrEmpty()) continue;
				
				// Each index appears once, so this always creates a fresh entry for the class.
				TransClass t = transClasses.GetOrAddNew(new ObjectID{kind = "Class", ID = a.Key});
				if (!a.Value.name.IsNullOrEmpty()) t.name = a.Value.name;
				if (!a.Value.note.IsNullOrEmpty()) t.notes = a.Value.note;
			}
			
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap: null);
			foreach (var c in transClasses)
			{
				writer.AddLine("{0} {1:d3}", c.Key.kind, c.Key.ID);
				writer.WithIndent(delegate() {
					if (c.Value.name.HasValue)
					{
						writer.StartLine();
						writer.Add("Name ");
						writer.WriteScriptParam(c.Value.name.Value);
						writer.EndLine();
					}
					if (c.Value.notes.HasValue)
					{
						writer.StartLine();
						writer.Add("Notes ");
						writer.WriteScriptParam(c.Value.notes.Value);
						writer.EndLine();
					}
				});
			}
			
			return writer;
		}
		
		/// <summary>
		/// The kind read from each header must be Class, or NotImplementedException is thrown. Only
		/// fields present in the text are written back.
		/// </summary>
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var origClassData = Data;
			var lines = ReadClassesTxt(objectBindingMap, textFileLines);
			
			foreach (var l in lines)
			{
				if (l.Key.kind != "Class") throw new NotImplementedException();
				
				if (l.Value.name.HasValue)
					origClassData[l.Key.ID].RawObject.Set("name", RpgClassLoader.ObjectToData(l.Value.name.Value));
				if (l.Value.notes.HasValue)
					origClassData[l.Key.ID].RawObject.Set("note", RpgClassLoader.ObjectToData(l.Value.notes.Value));
			}
			
			DataWriter.WriteToStream(origClassData.RawObject, resultStream);
		}
		
		/// <summary>
		/// Each non-blank header line is identifier and number. Deeper-indented lines below it
		/// belong to that block. A line at the same or lower indent ends the block and is read
		/// again as the next header. A repeated header throws from Dictionary.Add.
		/// </summary>
		private static Dictionary<ObjectID, TransClass> ReadClassesTxt(RubyObjectBindingMap objectBindingMap, List<string> rawLines)
		{
			var ret = new Dictionary<ObjectID, TransClass>();
			var lines = CommandTextReader.TokenizeLines(rawLines).ToList();
			
			for (int lineNum = 0; lineNum < lines.Count; )
			{
				var line = lines[lineNum++];
				if (line.Tokens.Count == 0)
					continue;
				
				if (line.Tokens.Count != 2) throw new ParseFailException(line);
				if (!line.TokenAt(0).IsIdentifier() || !line.TokenAt(1).IsNumber()) throw new ParseFailException(line);
				ObjectID id = new ObjectID{kind = line.TokenAt(0).Content, ID = long.Parse(line.TokenAt(1).Content)};
				
				var tc = new TransClass();
				for (;;)
				{
					if (lineNum >= lines.Count)
						break;
					
					var subline = lines[lineNum++];
					if (subline.Tokens.Count == 0)
						continue;
					
					// Stepping lineNum back makes the outer loop read this line as a header
					// instead of skipping it.
					if (subline.IndentLevel <= line.IndentLevel)
					{
						lineNum--;
						break;
					}
					
					if (subline.Tokens.Count != 2) throw new ParseFailException(subline);
					if (!subline.TokenAt(0).IsIdentifier() || !subline.TokenAt(1).IsString()) throw new ParseFailException(subline);
					
					// Only Name and Notes are accepted inside a class block; any other key throws
					// ParseFailException.
					if (subline.TokenAt(0).Content == "Name")
						tc.name = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "Notes")
						tc.notes = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else
						throw new ParseFailException(subline);
				}
				ret.Add(id, tc);
			}
			
			return ret;
		}
		
		/// <summary>
		/// Nullable so import can skip fields the text leaves out.
		/// </summary>
		private class TransClass
		{
			public ScriptString? name;
			public ScriptString? notes;
		}
	}

	/// <summary>
	/// Serves three data files (items, weapons and armors) through a single text file. Entries are
	/// keyed by kind and ID so equal numbers in different files stay apart.
	/// </summary>
	private class DataFile_Items : IGameDataFile2
	{
		RubyArrayBinder<Item> items;
		RubyArrayBinder<Weapon> weapons;
		RubyArrayBinder<Armor> armors;
		
		public bool TextFilesAreBinary { get { return false; }}
		public bool NeedDataFilesBeforeTextFilenamesAreAvailable { get { return false; } }
		
		public IEnumerable<string> DataFilenames()
		{
			yield return "Items.rvdata2";
			yield return "Weapons.rvdata2";
			yield return "Armors.rvdata2";
		}

		public IEnumerable<string> TextFilenames() { yield return "Items.txt"; }

		/// <summary>
		/// Each of the three names must be present and of the expected binder type, or the lookup
		/// or cast throws.
		/// </summary>
		public void SetDataFiles(Dictionary<string, RubyRawObjectReference> dataFiles)
		{
			items = (RubyArrayBinder<Item>)dataFiles["Items.rvdata2"];
			weapons = (RubyArrayBinder<Weapon>)dataFiles["Weapons.rvdata2"];
			armors = (RubyArrayBinder<Armor>)dataFiles["Armors.rvdata2"];
		}
		
		/// <summary>
		/// Items, then weapons, then armors, each in index order and only those with a non-empty
		/// name. An index different from the object's id throws InvalidOperationException.
		/// </summary>
		public Dictionary<string, TextOrBytes> BuildTextFiles(RubyObjectBindingMap objectBindingMap)
		{
			var transItems = new Dictionary<ObjectID, TransItem>();
			foreach (KeyValuePair<long, Item> i in items.EnumerateWithIndex())
			{
				if (i.Value == null) continue;
				if (i.Key != i.Value.id) throw new InvalidOperationException();
				if (i.Value.name.IsNullOrEmpty()) continue;
				transItems.Add(new ObjectID{kind = "Item", ID = i.Key}, new TransItem{name = i.Value.name, description = i.Value.description, notes = i.Value.note});
			}
			foreach (KeyValuePair<long, Weapon> w in weapons.EnumerateWithIndex())
			{
				if (w.Value == null) continue;
				if (w.Key != w.Value.id) throw new InvalidOperationException();
				if (w.Value.name.IsNullOrEmpty()) continue;
				transItems.Add(new ObjectID{kind = "Weapon", ID = w.Key}, new TransItem{name = w.Value.name, description = w.Value.description, notes = w.Value.note});
			}
			foreach (KeyValuePair<long, Armor> a in armors.EnumerateWithIndex())
			{
				if (a.Value == null) continue;
				if (a.Key != a.Value.id) throw new InvalidOperationException();
				if (a.Value.name.IsNullOrEmpty()) continue;
				transItems.Add(new ObjectID{kind = "Armor", ID = a.Key}, new TransItem{name = a.Value.name, description = a.Value.description, notes = a.Value.note});
			}
			
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap: null);
			foreach (var i in transItems)
			{
				// The ID is written unpadded here, for example Weapon 7, unlike the three-digit
				// IDs of the other handlers.
				writer.AddLine("{0} {1}", i.Key.kind, i.Key.ID);
				writer.WithIndent(delegate() {
					writer.StartLine();
					writer.Add("Name ");
					// The name is written unconditionally; description and notes only when
					// non-empty.
					writer.WriteScriptParam(i.Value.name.Value);
					writer.EndLine();
					
					if (!i.Value.description.Value.IsNullOrEmpty())
					{
						writer.StartLine();
						writer.Add("Description ");
						writer.WriteScriptParam(i.Value.description.Value);
						writer.EndLine();
					}
					
					if (!i.Value.notes.Value.IsNullOrEmpty())
					{
						writer.StartLine();
						writer.Add("Notes ");
						writer.WriteScriptParam(i.Value.notes.Value);
						writer.EndLine();
					}
					
					// When uses has entries, they are written on one // line, joined with commas.
					if (i.Value.uses.Count != 0)
					{
						writer.StartLine();
						writer.Add("// ");
						bool first = true;
						foreach (string use in i.Value.uses)
						{
							if (!first) writer.Add(", ");
							first = false;
							writer.Add(use);
						}
						writer.EndLine();
					}
				});
				// An empty line after each block separates entries in the file.
				writer.StartLine();
				writer.EndLine();
			}
			
			// TextFilenames yields one name, so Single gives Items.txt as the key.
			return new Dictionary<string, TextOrBytes>{{TextFilenames().Single(), writer.lines}};
		}
		
		public void BuildDataFiles<StreamType>(RubyObjectBindingMap objectBindingMap, Dictionary<string, TextOrBytes> textFileLines, Dictionary<string, StreamType> resultStreams)
			where StreamType : Stream
		{
			// Expects exactly one text file. Its lines are parsed into entries keyed by kind and
			// ID.
			var transItems = ReadItemsTxt(objectBindingMap, textFileLines.Single().Value.Lines());
			
			foreach (var ti in transItems)
			{
				DataObjectBase rawItem;
				// The header word chooses the array: Item, Weapon or Armor. Any other kind throws
				// NotImplementedException.
				switch (ti.Key.kind)
				{
				case "Item":   rawItem = items[ti.Key.ID].RawObject; break;
				case "Weapon": rawItem = weapons[ti.Key.ID].RawObject; break;
				case "Armor":  rawItem = armors[ti.Key.ID].RawObject; break;
				default: throw new NotImplementedException();
				}
				
				if (ti.Value.name.HasValue) rawItem.Set("name", RpgClassLoader.ObjectToData(ti.Value.name.Value));
				if (ti.Value.description.HasValue) rawItem.Set("description", RpgClassLoader.ObjectToData(ti.Value.description.Value));
				if (ti.Value.notes.HasValue) rawItem.Set("note", RpgClassLoader.ObjectToData(ti.Value.notes.Value));
			}
			
			// All three files are written every time, including those with no changes, because
			// each has its own stream.
			DataWriter.WriteToStream(items.RawObject, resultStreams["Items.rvdata2"]);
			DataWriter.WriteToStream(weapons.RawObject, resultStreams["Weapons.rvdata2"]);
			DataWriter.WriteToStream(armors.RawObject, resultStreams["Armors.rvdata2"]);
		}
		
		/// <summary>
		/// Same block format as the other name files, with Name, Description and Notes allowed
		/// inside a block. A bad header line throws with a message giving the line number and
		/// filename.
		/// </summary>
		private static Dictionary<ObjectID, TransItem> ReadItemsTxt(RubyObjectBindingMap objectBindingMap, List<string> rawLines)
		{
			var ret = new Dictionary<ObjectID, TransItem>();
			var lines = CommandTextReader.TokenizeLines(rawLines).ToList();
			
			for (int lineNum = 0; lineNum < lines.Count; )
			{
				var line = lines[lineNum++];
				if (line.Tokens.Count == 0)
					continue;
				
				// lineNum has already been advanced, so it is the 1-based line number of the
				// offending line.
				if (line.Tokens.Count != 2) throw new ParseFailException(line, Exts_String.F("(in line {0} of {1}) expected Item/Weapon/Armor followed by ITEM-ID", lineNum, "Items.txt"));
				if (!line.TokenAt(0).IsIdentifier() || !line.TokenAt(1).IsNumber()) throw new ParseFailException(line, Exts_String.F("(in line {0} of {1}) expected Item/Weapon/Armor followed by ITEM-ID", lineNum, "Items.txt"));
				ObjectID id = new ObjectID{kind = line.TokenAt(0).Content, ID = long.Parse(line.TokenAt(1).Content)};
				
				var ti = new TransItem();
				for (;;)
				{
					if (lineNum >= lines.Count)
						break;
					
					var subline = lines[lineNum++];
					if (subline.Tokens.Count == 0)
						continue;
					
					if (subline.IndentLevel <= line.IndentLevel)
					{
						lineNum--;
						break;
					}
					
					if (subline.Tokens.Count != 2) throw new ParseFailException(subline);
					// Every field line must be one identifier followed by one string; anything
					// else throws ParseFailException.
					if (!subline.TokenAt(0).IsIdentifier() || !subline.TokenAt(1).IsString()) throw new ParseFailException(subline);
					
					if (subline.TokenAt(0).Content == "Name")
						ti.name = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "Description")
						ti.description = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "Notes")
						ti.notes = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else
						throw new ParseFailException(subline);
				}
				ret.Add(id, ti);
			}
			
			return ret;
		}

		/// <summary>
		/// Turns a numeric kind 1, 2 or 3 into Item, Weapon or Armor. Other values throw
		/// NotImplementedException.
		/// </summary>
		private static string RenderItemKind_DropItem(long kind)
		{
			switch (kind)
			{
			case 1: return "Item";
			case 2: return "Weapon";
			case 3: return "Armor";
			default: throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Same three names as the drop version, but numbered from 0: kind 2 gives Armor here and
		/// Weapon there.
		/// </summary>
		private static string RenderItemKind_ShopItem(long kind)
		{
			switch (kind)
			{
			case 0: return "Item";
			case 1: return "Weapon";
			case 2: return "Armor";
			default: throw new NotImplementedException();
			}
		}
		
		/// <summary>
		/// Holds one parsed or exported entry. Null fields are left unchanged on import.
		/// </summary>
		private class TransItem
		{
			public ScriptString? name;
			public ScriptString? description;
			public ScriptString? notes;
			public List<string> uses = new List<string>(); 
		}
	}
	
	/// <summary>
	/// State names, their four message strings and notes. States with an empty name are left out.
	/// </summary>
	private class DataFile_States : SimpleGameDataFile<RubyArrayBinder<State>>
	{
		protected override string Filename { get { return "States"; } }
		
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = Data;
			
			var transStates = new Dictionary<ObjectID, TransState>();
			foreach (KeyValuePair<long, State> a in x.EnumerateWithIndex())
			{
				if (a.Value == null) continue;
				if (a.Key != a.Value.id) throw new NotImplementedException();
				
				if (a.Value.name.IsNullOrEmpty()) continue;
				
				// Each of the six fields is copied only when non-empty, so HasValue marks what
				// appears in the text.
				TransState ti = transStates.GetOrAddNew(new ObjectID{kind = "State", ID = a.Key});
				if (!a.Value.name.IsNullOrEmpty()) ti.name = a.Value.name;
				if (!a.Value.message1.IsNullOrEmpty()) ti.message1 = a.Value.message1;
				if (!a.Value.message2.IsNullOrEmpty()) ti.message2 = a.Value.message2;
				if (!a.Value.message3.IsNullOrEmpty()) ti.message3 = a.Value.message3;
				if (!a.Value.message4.IsNullOrEmpty()) ti.message4 = a.Value.message4;
				if (!a.Value.note.IsNullOrEmpty()) ti.notes = a.Value.note;
			}
			
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap: null);
			foreach (var ti in transStates)
			{
				// Headers use the kind and a three-digit ID, for example State 004.
				writer.AddLine("{0} {1:d3}", ti.Key.kind, ti.Key.ID);
				writer.WithIndent(delegate() {
					if (ti.Value.name.HasValue)
					{
						writer.StartLine();
						writer.Add("Name ");
						writer.WriteScriptParam(ti.Value.name.Value);
						writer.EndLine();
					}
					
					if (ti.Value.message1.HasValue)
					{
						writer.StartLine();
						writer.Add("Message1 ");
						writer.WriteScriptParam(ti.Value.message1.Value);
						writer.EndLine();
					}
					
					if (ti.Value.message2.HasValue)
					{
						writer.StartLine();
						writer.Add("Message2 ");
						writer.WriteScriptParam(ti.Value.message2.Value);
						writer.EndLine();
					}
					
					if (ti.Value.message3.HasValue)
					{
						writer.StartLine();
						writer.Add("Message3 ");
						writer.WriteScriptParam(ti.Value.message3.Value);
						writer.EndLine();
					}
					
					if (ti.Value.message4.HasValue)
					{
						writer.StartLine();
						writer.Add("Message4 ");
						writer.WriteScriptParam(ti.Value.message4.Value);
						writer.EndLine();
					}
					
					if (ti.Value.notes.HasValue)
					{
						writer.StartLine();
						writer.Add("Notes ");
						writer.WriteScriptParam(ti.Value.notes.Value);
						writer.EndLine();
					}
				});
			}
			
			return writer;
		}
		
		/// <summary>
		/// The kind read from each header must be State. Each field the text supplies replaces the
		/// matching property, with Message1..Message4 going to message1..message4 and Notes to
		/// note.
		/// </summary>
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var origStateData = Data;
			var lines = ReadStatesTxt(objectBindingMap, textFileLines);
			
			foreach (var l in lines)
			{
				if (l.Key.kind != "State") throw new NotImplementedException();
				
				if (l.Value.name.HasValue)
					origStateData[l.Key.ID].RawObject.Set("name", RpgClassLoader.ObjectToData(l.Value.name.Value));
				if (l.Value.message1.HasValue)
					origStateData[l.Key.ID].RawObject.Set("message1", RpgClassLoader.ObjectToData(l.Value.message1.Value));
				if (l.Value.message2.HasValue)
					origStateData[l.Key.ID].RawObject.Set("message2", RpgClassLoader.ObjectToData(l.Value.message2.Value));
				if (l.Value.message3.HasValue)
					origStateData[l.Key.ID].RawObject.Set("message3", RpgClassLoader.ObjectToData(l.Value.message3.Value));
				if (l.Value.message4.HasValue)
					origStateData[l.Key.ID].RawObject.Set("message4", RpgClassLoader.ObjectToData(l.Value.message4.Value));
				if (l.Value.notes.HasValue)
					origStateData[l.Key.ID].RawObject.Set("note", RpgClassLoader.ObjectToData(l.Value.notes.Value));
			}
			
			DataWriter.WriteToStream(origStateData.RawObject, resultStream);
		}
		
		/// <summary>
		/// Same block parser as the other name files, with six field keys accepted.
		/// </summary>
		private static Dictionary<ObjectID, TransState> ReadStatesTxt(RubyObjectBindingMap objectBindingMap, List<string> rawLines)
		{
			var ret = new Dictionary<ObjectID, TransState>();
			var lines = CommandTextReader.TokenizeLines(rawLines).ToList();
			
			for (int lineNum = 0; lineNum < lines.Count; )
			{
				var line = lines[lineNum++];
				if (line.Tokens.Count == 0)
					continue;
				
				if (line.Tokens.Count != 2) throw new ParseFailException(line);
				if (!line.TokenAt(0).IsIdentifier() || !line.TokenAt(1).IsNumber()) throw new ParseFailException(line);
				ObjectID id = new ObjectID{kind = line.TokenAt(0).Content, ID = long.Parse(line.TokenAt(1).Content)};
				
				var ti = new TransState();
				for (;;)
				{
					if (lineNum >= lines.Count)
						break;
					
					var subline = lines[lineNum++];
					if (subline.Tokens.Count == 0)
						continue;
					
					if (subline.IndentLevel <= line.IndentLevel)
					{
						lineNum--;
						break;
					}
					
					if (subline.Tokens.Count != 2) throw new ParseFailException(subline);
					if (!subline.TokenAt(0).IsIdentifier() || !subline.TokenAt(1).IsString()) throw new ParseFailException(subline);
					
					if (subline.TokenAt(0).Content == "Name")
					{
						ti.name = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					}
					else if (subline.TokenAt(0).Content == "Message1")
					{
						ti.message1 = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					}
					else if (subline.TokenAt(0).Content == "Message2")
					{
						ti.message2 = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					}
					else if (subline.TokenAt(0).Content == "Message3")
					{
						ti.message3 = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					}
					else if (subline.TokenAt(0).Content == "Message4")
					{
						ti.message4 = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					}
					else if (subline.TokenAt(0).Content == "Notes")
					{
						ti.notes = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					}
					else
						throw new ParseFailException(subline);
				}
				ret.Add(id, ti);
			}
			
			return ret;
		}
		
		private class TransState
		{
			public ScriptString? name;
			public ScriptString? message1;
			public ScriptString? message2;
			public ScriptString? message3;
			public ScriptString? message4;
			public ScriptString? notes;
		}
	}
	
	/// <summary>
	/// Skill names, descriptions, the two action messages and notes. Skills with an empty name are
	/// left out.
	/// </summary>
	private class DataFile_Skills : SimpleGameDataFile<RubyArrayBinder<Skill>>
	{
		protected override string Filename { get { return "Skills"; } }
		
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = Data;
			
			var transSkills = new Dictionary<ObjectID, TransSkill>();
			foreach (KeyValuePair<long, Skill> a in x.EnumerateWithIndex())
			{
				if (a.Value == null) continue;
				if (a.Key != a.Value.id) throw new NotImplementedException();
				
				if (a.Value.name.IsNullOrEmpty()) continue;
				
				TransSkill ti = transSkills.GetOrAddNew(new ObjectID{kind = "Skill", ID = a.Key});
				// Fields are non-nullable here, so emptiness is tested on the values themselves
				// rather than with HasValue.
				if (ti.name.IsNull()) ti.name = a.Value.name;
				if (ti.description.IsNull()) ti.description = a.Value.description;
				if (ti.message1.IsNull()) ti.message1 = a.Value.message1;
				if (ti.message2.IsNull()) ti.message2 = a.Value.message2;
				if (ti.note.IsNull()) ti.note = a.Value.note;
			}
			
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap: null);
			foreach (var ti in transSkills)
			{
				writer.AddLine("{0} {1:d3}", ti.Key.kind, ti.Key.ID);
				writer.WithIndent(delegate() {
					// Name is always written. The other four fields are written only when
					// non-empty.
					writer.StartLine();
					writer.Add("Name ");
					writer.WriteScriptParam(ti.Value.name);
					writer.EndLine();
					
					if (!ti.Value.description.IsNullOrEmpty())
					{
						writer.StartLine();
						writer.Add("Description ");
						writer.WriteScriptParam(ti.Value.description);
						writer.EndLine();
					}
					
					if (!ti.Value.message1.IsNullOrEmpty())
					{
						writer.StartLine();
						// In the text, ActionMessage and ActionMessage2 stand for message1 and
						// message2.
						writer.Add("ActionMessage ");
						writer.WriteScriptParam(ti.Value.message1);
						writer.EndLine();
					}
					
					if (!ti.Value.message2.IsNullOrEmpty())
					{
						writer.StartLine();
						writer.Add("ActionMessage2 ");
						writer.WriteScriptParam(ti.Value.message2);
						writer.EndLine();
					}
					
					if (!ti.Value.note.IsNullOrEmpty())
					{
						writer.StartLine();
						writer.Add("Notes ");
						writer.WriteScriptParam(ti.Value.note);
						writer.EndLine();
					}
				});
			}
			
			return writer;
		}
		
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var origSkillData = Data;
			var lines = ReadSkillsTxt(objectBindingMap, textFileLines);
			
			foreach (var l in lines)
			{
				if (l.Key.kind != "Skill") throw new NotImplementedException();
				
				// Only non-empty values are written back, so a field cleared to an empty string in
				// the text keeps its original value.
				if (!l.Value.name.IsNullOrEmpty())
					origSkillData[l.Key.ID].RawObject.Set("name", RpgClassLoader.ObjectToData(l.Value.name));
				if (!l.Value.description.IsNullOrEmpty())
					origSkillData[l.Key.ID].RawObject.Set("description", RpgClassLoader.ObjectToData(l.Value.description));
				if (!l.Value.message1.IsNullOrEmpty())
					origSkillData[l.Key.ID].RawObject.Set("message1", RpgClassLoader.ObjectToData(l.Value.message1));
				if (!l.Value.message2.IsNullOrEmpty())
					origSkillData[l.Key.ID].RawObject.Set("message2", RpgClassLoader.ObjectToData(l.Value.message2));
				if (!l.Value.note.IsNullOrEmpty())
					origSkillData[l.Key.ID].RawObject.Set("note", RpgClassLoader.ObjectToData(l.Value.note));
			}
			
			DataWriter.WriteToStream(origSkillData.RawObject, resultStream);
		}
		
		/// <summary>
		/// Accepts Name, Description, ActionMessage, ActionMessage2 and Notes inside a block; any
		/// other key throws ParseFailException.
		/// </summary>
		private static Dictionary<ObjectID, TransSkill> ReadSkillsTxt(RubyObjectBindingMap objectBindingMap, List<string> rawLines)
		{
			var ret = new Dictionary<ObjectID, TransSkill>();
			var lines = CommandTextReader.TokenizeLines(rawLines).ToList();
			
			for (int lineNum = 0; lineNum < lines.Count; )
			{
				var line = lines[lineNum++];
				if (line.Tokens.Count == 0)
					continue;
				
				if (line.Tokens.Count != 2) throw new ParseFailException(line);
				if (!line.TokenAt(0).IsIdentifier() || !line.TokenAt(1).IsNumber()) throw new ParseFailException(line);
				ObjectID id = new ObjectID{kind = line.TokenAt(0).Content, ID = long.Parse(line.TokenAt(1).Content)};
				
				var ti = new TransSkill();
				for (;;)
				{
					if (lineNum >= lines.Count)
						break;
					
					var subline = lines[lineNum++];
					if (subline.Tokens.Count == 0)
						continue;
					
					if (subline.IndentLevel <= line.IndentLevel)
					{
						lineNum--;
						break;
					}
					
					if (subline.Tokens.Count != 2) throw new ParseFailException(subline);
					if (!subline.TokenAt(0).IsIdentifier() || !subline.TokenAt(1).IsString()) throw new ParseFailException(subline);
					
					if (subline.TokenAt(0).Content == "Name")
						ti.name = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "Description")
						ti.description = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "ActionMessage")
						ti.message1 = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "ActionMessage2")
						ti.message2 = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "Notes")
						ti.note = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else
						throw new ParseFailException(subline);
				}
				ret.Add(id, ti);
			}
			
			return ret;
		}
		
		/// <summary>
		/// Unset fields keep their default, which the IsNull and IsNullOrEmpty checks read as
		/// absent.
		/// </summary>
		private class TransSkill
		{
			public ScriptString name;
			public ScriptString description;
			public ScriptString message1;
			public ScriptString message2;
			public ScriptString note;
		}
	}
	
	/// <summary>
	/// Actor names, nicknames, descriptions and notes. Actors with an empty name are left out.
	/// </summary>
	private class DataFile_Actors : SimpleGameDataFile<RubyArrayBinder<Actor>>
	{
		protected override string Filename { get { return "Actors"; } }
		
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = Data;
			
			var transActors = new Dictionary<ObjectID, TransActor>();
			foreach (KeyValuePair<long, Actor> a in x.EnumerateWithIndex())
			{
				if (a.Value == null) continue;
				if (a.Key != a.Value.id) throw new NotImplementedException();
				
				if (a.Value.name.IsNullOrEmpty()) continue;
				
				// Each field is copied only when non-empty, and HasValue then decides which lines
				// are written.
				TransActor ti = transActors.GetOrAddNew(new ObjectID{kind = "Actor", ID = a.Key});
				if (!a.Value.name.IsNullOrEmpty()) ti.name = a.Value.name;
				if (!a.Value.nickname.IsNullOrEmpty()) ti.nickname = a.Value.nickname;
				if (!a.Value.description.IsNullOrEmpty()) ti.description = a.Value.description;
				if (!a.Value.note.IsNullOrEmpty()) ti.notes = a.Value.note;
			}
			
			CommandTextWriter writer = new CommandTextWriter(objectBindingMap: null);
			foreach (var ti in transActors)
			{
				writer.AddLine("{0} {1:d3}", ti.Key.kind, ti.Key.ID);
				writer.WithIndent(delegate() {
					if (ti.Value.name.HasValue)
					{
						writer.StartLine();
						writer.Add("Name ");
						writer.WriteScriptParam(ti.Value.name.Value);
						writer.EndLine();
					}
					
					if (ti.Value.nickname.HasValue)
					{
						writer.StartLine();
						writer.Add("Nickname ");
						writer.WriteScriptParam(ti.Value.nickname.Value);
						writer.EndLine();
					}
					
					if (ti.Value.description.HasValue)
					{
						writer.StartLine();
						writer.Add("Description ");
						writer.WriteScriptParam(ti.Value.description.Value);
						writer.EndLine();
					}
					
					if (ti.Value.notes.HasValue)
					{
						writer.StartLine();
						writer.Add("Notes ");
						writer.WriteScriptParam(ti.Value.notes.Value);
						writer.EndLine();
					}
				});
			}
			
			return writer;
		}
		
		/// <summary>
		/// The kind read from each header must be Actor. Each supplied field replaces the matching
		/// property, with Notes going to note.
		/// </summary>
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var origActorData = Data;
			var lines = ReadActorsTxt(objectBindingMap, textFileLines);
			
			foreach (var l in lines)
			{
				if (l.Key.kind != "Actor") throw new NotImplementedException();
				
				if (l.Value.name.HasValue)
					origActorData[l.Key.ID].RawObject.Set("name", RpgClassLoader.ObjectToData(l.Value.name.Value));
				if (l.Value.nickname.HasValue)
					origActorData[l.Key.ID].RawObject.Set("nickname", RpgClassLoader.ObjectToData(l.Value.nickname.Value));
				if (l.Value.description.HasValue)
					origActorData[l.Key.ID].RawObject.Set("description", RpgClassLoader.ObjectToData(l.Value.description.Value));
				if (l.Value.notes.HasValue)
					origActorData[l.Key.ID].RawObject.Set("note", RpgClassLoader.ObjectToData(l.Value.notes.Value));
			}
			
			DataWriter.WriteToStream(origActorData.RawObject, resultStream);
		}
		
		/// <summary>
		/// Accepts Name, Nickname, Description and Notes inside a block; any other key throws
		/// ParseFailException.
		/// </summary>
		private static Dictionary<ObjectID, TransActor> ReadActorsTxt(RubyObjectBindingMap objectBindingMap, List<string> rawLines)
		{
			var ret = new Dictionary<ObjectID, TransActor>();
			var lines = CommandTextReader.TokenizeLines(rawLines).ToList();
			
			for (int lineNum = 0; lineNum < lines.Count; )
			{
				var line = lines[lineNum++];
				if (line.Tokens.Count == 0)
					continue;
				
				if (line.Tokens.Count != 2) throw new ParseFailException(line);
				if (!line.TokenAt(0).IsIdentifier() || !line.TokenAt(1).IsNumber()) throw new ParseFailException(line);
				ObjectID id = new ObjectID{kind = line.TokenAt(0).Content, ID = long.Parse(line.TokenAt(1).Content)};
				
				var ti = new TransActor();
				for (;;)
				{
					if (lineNum >= lines.Count)
						break;
					
					var subline = lines[lineNum++];
					if (subline.Tokens.Count == 0)
						continue;
					
					if (subline.IndentLevel <= line.IndentLevel)
					{
						lineNum--;
						break;
					}
					
					if (subline.Tokens.Count != 2) throw new ParseFailException(subline);
					if (!subline.TokenAt(0).IsIdentifier() || !subline.TokenAt(1).IsString()) throw new ParseFailException(subline);
					
					if (subline.TokenAt(0).Content == "Name")
						ti.name = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "Nickname")
						ti.nickname = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "Description")
						ti.description = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else if (subline.TokenAt(0).Content == "Notes")
						ti.notes = new ScriptString("UTF-8", Encoding.UTF8.GetBytes(subline.TokenAt(1).Content));
					else
						throw new ParseFailException(subline);
				}
				ret.Add(id, ti);
			}
			
			return ret;
		}
		
		private class TransActor
		{
			public ScriptString? name;
			public ScriptString? nickname;
			public ScriptString? description;
			public ScriptString? notes;
		}
	}
	
	/// <summary>
	/// System terms as a flat list of key and value lines. Both directions use key tables built
	/// from the same data, so the keys a file exports are the keys it can import.
	/// </summary>
	private class DataFile_System : SimpleGameDataFile<SystemData>
	{
		protected override string Filename { get { return "System"; } }
		
		protected override CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap)
		{
			var x = this.Data;
			
			CommandTextWriter writer = new CommandTextWriter(null);
			foreach (var kv in SystemTranslatorGetters(x))
			{
				writer.StartLine();
				// Keys are right-aligned to 17 characters: HP (length 2) gets 15 leading spaces.
				// Math.Max stops keys longer than 17 from getting a negative pad.
				writer.Add("{0}{1}  ", new string(' ', Math.Max(0, 17 - kv.Key.Length)), kv.Key);
				writer.WriteScriptParam(kv.Value(x));
				writer.EndLine();
			}
			
			return writer;
		}
		
		/// <summary>
		/// A two-token line sets the key to a UTF-8 string. A three-token line with binary in the
		/// middle sets it to a string with no encoding. An unknown key throws KeyNotFoundException
		/// from the setters lookup.
		/// </summary>
		protected override void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream)
		{
			var x = this.Data;
			var lines = CommandTextReader.TokenizeLines(textFileLines).ToList();
			var setters = SystemTranslatorSetters(x);
			
			for (int lineNum = 0; lineNum < lines.Count; )
			{
				var line = lines[lineNum++];
				if (line.Tokens.Count == 0)
					continue;
				
				if (line.Tokens.Count == 2)
				{
					if (!line.TokenAt(0).IsIdentifier() || !line.TokenAt(1).IsString()) throw new ParseFailException(line);
					setters[line.TokenAt(0).Content](x, RpgClassLoader.ObjectToData(new ScriptString("UTF-8", Encoding.UTF8.GetBytes(line.TokenAt(1).Content))));
				}
				else if (line.Tokens.Count == 3)
				{
					if (!line.TokenAt(0).IsIdentifier() || !line.TokenAt(1).IsIdentifier("binary") || !line.TokenAt(2).IsString()) throw new ParseFailException(line);
					setters[line.TokenAt(0).Content](x, RpgClassLoader.ObjectToData(new ScriptString(null, Encoding.UTF8.GetBytes(line.TokenAt(2).Content))));
				}
				else
					throw new ParseFailException(line);
			}
			
			DataWriter.WriteToStream(x.RawObject, resultStream);
		}
		
		/// <summary>
		/// Fixed keys read fixed slots of the terms arrays. Variables and switches add a key per
		/// non-null slot, and the list-style types are joined into one comma-separated string.
		/// </summary>
		private Dictionary<string, Func<SystemData, ScriptString>> SystemTranslatorGetters(SystemData system)
		{
			var getters = new Dictionary<string, Func<SystemData, ScriptString>>
			{
				{"Title", x => x.game_title}, {"Currency", x => x.currency_unit},
				{"Level", x => x.terms.basic[0]}, {"Level_Abbreviated", x => x.terms.basic[1]},
				{"HP", x => x.terms.basic[2]}, {"HP_Abbreviated", x => x.terms.basic[3]},
				{"MP", x => x.terms.basic[4]}, {"MP_Abbreviated", x => x.terms.basic[5]},
				{"TP", x => x.terms.basic[6]}, {"TP_Abbreviated", x => x.terms.basic[7]},
				{"Stat_MaxHP", x => x.terms.params_[0]}, {"Stat_MaxMP", x => x.terms.params_[1]},
				{"Stat_Attack", x => x.terms.params_[2]}, {"Stat_Defense", x => x.terms.params_[3]},
				{"Stat_Magic", x => x.terms.params_[4]}, {"Stat_MagicDefense", x => x.terms.params_[5]},
				{"Stat_Agility", x => x.terms.params_[6]}, {"Stat_Luck", x => x.terms.params_[7]},
				{"Fight", x => x.terms.commands[0]}, {"Escape", x => x.terms.commands[1]}, {"Attack", x => x.terms.commands[2]}, {"Guard", x => x.terms.commands[3]}, {"Items", x => x.terms.commands[4]}, {"Skills", x => x.terms.commands[5]}, {"Equipment", x => x.terms.commands[6]}, {"Status", x => x.terms.commands[7]}, {"Formation", x => x.terms.commands[8]}, {"Save", x => x.terms.commands[9]}, {"GameEnd", x => x.terms.commands[10]}, {"Weapons", x => x.terms.commands[12]}, {"Armors", x => x.terms.commands[13]}, {"KeyItems", x => x.terms.commands[14]}, {"ChangeEquip", x => x.terms.commands[15]}, {"EquipBest", x => x.terms.commands[16]}, {"RemoveAllEquip", x => x.terms.commands[17]}, {"New", x => x.terms.commands[18]}, {"Continue", x => x.terms.commands[19]}, {"Quit", x => x.terms.commands[20]}, {"ReturnToTitle", x => x.terms.commands[21]}, {"Cancel", x => x.terms.commands[22]},
				{"Attributes", x => RenderStringArray(x.elements, true)},
				{"Weapon_Types", x => RenderStringArray(x.weapon_types, true)}, {"Armor_Types", x => RenderStringArray(x.armor_types, true)}, {"Skill_Types", x => RenderStringArray(x.skill_types, true)}, {"Equipment_Types", x => RenderStringArray(x.terms.etypes, false)}
			};
			for (int i=0; i < system.variables.Count; i++)
				if (system.variables[i] != null)
				{
					// The loop index is copied because a for variable is shared across iterations.
					// Without the copy, every lambda would see the final count. Index 5 gives the
					// key Variable_005.
					int index = i;
					getters.Add(Exts_String.F("Variable_{0:d3}", index), x => x.variables[index].Value);
				}
			for (int i=0; i < system.switches.Count; i++)
				if (system.switches[i] != null)
				{
					int index = i;
					getters.Add(Exts_String.F("Switch_{0:d3}", index), x => x.switches[index].Value);
				}
			return getters;
		}

		/// <summary>
		/// Mirrors the getters key for key, writing into the raw objects. The variable and switch
		/// keys come from the same non-null slots, so both tables match for the same data.
		/// </summary>
		private Dictionary<string, Action<SystemData, Data>> SystemTranslatorSetters(SystemData system)
		{
			var setters = new Dictionary<string, Action<SystemData, Data>>
			{
				{"Title", (x, value) => x.RawObject.Set("game_title", value)}, {"Currency", (x, value) => x.RawObject.Set("currency_unit", value)},
				{"Level", (x, value) => x.terms.basic.RawObject.Set(0, value)}, {"Level_Abbreviated", (x, value) => x.terms.basic.RawObject.Set(1, value)},
				{"HP", (x, value) => x.terms.basic.RawObject.Set(2, value)}, {"HP_Abbreviated", (x, value) => x.terms.basic.RawObject.Set(3, value)},
				{"MP", (x, value) => x.terms.basic.RawObject.Set(4, value)}, {"MP_Abbreviated", (x, value) => x.terms.basic.RawObject.Set(5, value)},
				{"TP", (x, value) => x.terms.basic.RawObject.Set(6, value)}, {"TP_Abbreviated", (x, value) => x.terms.basic.RawObject.Set(7, value)},
				{"Stat_MaxHP", (x, value) => x.terms.params_.RawObject.Set(0, value)}, {"Stat_MaxMP", (x, value) => x.terms.params_.RawObject.Set(1, value)},
				{"Stat_Attack", (x, value) => x.terms.params_.RawObject.Set(2, value)}, {"Stat_Defense", (x, value) => x.terms.params_.RawObject.Set(3, value)},
				{"Stat_Magic", (x, value) => x.terms.params_.RawObject.Set(4, value)}, {"Stat_MagicDefense", (x, value) => x.terms.params_.RawObject.Set(5, value)},
				{"Stat_Agility", (x, value) => x.terms.params_.RawObject.Set(6, value)}, {"Stat_Luck", (x, value) => x.terms.params_.RawObject.Set(7, value)},
				{"Fight", (x, value) => x.terms.commands.RawObject.Set(0, value)}, {"Escape", (x, value) => x.terms.commands.RawObject.Set(1, value)}, {"Attack", (x, value) => x.terms.commands.RawObject.Set(2, value)}, {"Guard", (x, value) => x.terms.commands.RawObject.Set(3, value)}, {"Items", (x, value) => x.terms.commands.RawObject.Set(4, value)}, {"Skills", (x, value) => x.terms.commands.RawObject.Set(5, value)}, {"Equipment", (x, value) => x.terms.commands.RawObject.Set(6, value)}, {"Status", (x, value) => x.terms.commands.RawObject.Set(7, value)}, {"Formation", (x, value) => x.terms.commands.RawObject.Set(8, value)}, {"Save", (x, value) => x.terms.commands.RawObject.Set(9, value)}, {"GameEnd", (x, value) => x.terms.commands.RawObject.Set(10, value)}, {"Weapons", (x, value) => x.terms.commands.RawObject.Set(12, value)}, {"Armors", (x, value) => x.terms.commands.RawObject.Set(13, value)}, {"KeyItems", (x, value) => x.terms.commands.RawObject.Set(14, value)}, {"ChangeEquip", (x, value) => x.terms.commands.RawObject.Set(15, value)}, {"EquipBest", (x, value) => x.terms.commands.RawObject.Set(16, value)}, {"RemoveAllEquip", (x, value) => x.terms.commands.RawObject.Set(17, value)}, {"New", (x, value) => x.terms.commands.RawObject.Set(18, value)}, {"Continue", (x, value) => x.terms.commands.RawObject.Set(19, value)}, {"Quit", (x, value) => x.terms.commands.RawObject.Set(20, value)}, {"ReturnToTitle", (x, value) => x.terms.commands.RawObject.Set(21, value)}, {"Cancel", (x, value) => x.terms.commands.RawObject.Set(22, value)},
				{"Attributes", (x, value) => UpdateStringArray(x.elements, value, true)},
				{"Weapon_Types", (x, value) => UpdateStringArray(x.weapon_types, value, true)}, {"Armor_Types", (x, value) => UpdateStringArray(x.armor_types, value, true)}, {"Skill_Types", (x, value) => UpdateStringArray(x.skill_types, value, true)}, {"Equipment_Types", (x, value) => UpdateStringArray(x.terms.etypes, value, false)}
			};
			for (int i=0; i < system.variables.Count; i++)
				if (system.variables[i] != null)
				{
					int index = i;
					setters.Add(Exts_String.F("Variable_{0:d3}", index), (x, value) => x.variables.RawObject.Set(index, value));
				}
			for (int i=0; i < system.switches.Count; i++)
				if (system.switches[i] != null)
				{
					int index = i;
					setters.Add(Exts_String.F("Switch_{0:d3}", index), (x, value) => x.switches.RawObject.Set(index, value));
				}
			return setters;
		}

		/// <summary>
		/// Splits the comma-joined text back into elements. When skipElementZero is set, the
		/// existing element 0 is kept first. A value containing a comma inside a name becomes two
		/// entries.
		/// </summary>
		private static void UpdateStringArray(RubyArrayBinder<ScriptString> array_, Data value, bool skipElementZero)
		{
			var array = array_.RawObject;
			if (skipElementZero)
			{
				// Element 0 is saved before Clear so it survives the rebuild.
				Data emptyString = array.Get(0);
				array.Properties.Clear();
				array.Append(emptyString);
			}
			else
				array.Properties.Clear();
			// For example, Fire,Ice gives the elements Fire and Ice after the kept element 0.
			foreach (string str in Exts_Data.AsString(value).ToString().Split(','))
				array.Append(RpgClassLoader.ObjectToData(new ScriptString("UTF-8", Encoding.UTF8.GetBytes(str))));
		}

		/// <summary>
		/// Joins the elements with commas. When skipElementZero is set, element 0 must be an empty
		/// string, or NotImplementedException is thrown, and is left out of the output.
		/// </summary>
		private static ScriptString RenderStringArray(RubyArrayBinder<ScriptString> array_, bool skipElementZero)
		{
			var array = array_.ToList();
			if (skipElementZero)
			{
				if (array[0].ToString() != "") throw new NotImplementedException("Internal Error #17");
				array.RemoveAt(0);
			}
			
			var ret = new StringBuilder();
			bool first = true;
			foreach (ScriptString item in array)
			{
				if (!first) ret.Append(',');
				first = false;
				ret.Append(item.ToString());
			}
			return new ScriptString("UTF-8", Encoding.UTF8.GetBytes(ret.ToString()));
		}
	}

	/// <summary>
	/// Each script becomes its own binary text file of uncompressed source. Filenames come from the
	/// loaded scripts, so they are only known after SetDataFiles.
	/// </summary>
	private class DataFile_Scripts : IGameDataFile2
	{
		RubyArrayBinder<Script> scripts;
		Dictionary<string, TransScript> scriptFiles;
		
		private class TransScript
		{
			/// <summary>
			/// Built from Path.GetInvalidFileNameChars, so the set matches the platform the tool
			/// runs on.
			/// </summary>
			static HashSet<char> invalidCharsInFilename = new HashSet<char>(Path.GetInvalidFileNameChars());
			
			public string ScriptFilename;
			public byte[] UncompressedSource;
			public Script Original;
			
			public TransScript(long index, Script script)
			{
				this.Original = script;
				// The index is padded to eight digits: script 3 named Main gives
				// Scripts\Script_00000003_Main.txt. The index keeps names unique even when two
				// scripts share a title.
				this.ScriptFilename = $@"Scripts\Script_{index:d8}_{EscapeSpecialChars(script.Name.ToString())}.txt";
				this.UncompressedSource = script.GetUncompressedSource();
			}
			
			private static string EscapeSpecialChars(string str)
			{
				StringBuilder sb = new StringBuilder();
				foreach (char c in str)
					if (invalidCharsInFilename.Contains(c)) sb.AppendFormat("%{0:x4}", (long)c);
					else sb.Append(c);
				return sb.ToString();
			}
		}
		
		public bool TextFilesAreBinary { get { return true; }}
		public bool NeedDataFilesBeforeTextFilenamesAreAvailable { get { return true; } }
		
		public IEnumerable<string> DataFilenames()
		{
			yield return "Scripts.rvdata2";
		}

		/// <summary>
		/// Must be called before TextFilenames, which reads the map built here. Any two scripts get
		/// different indices, so Add does not meet a duplicate filename.
		/// </summary>
		public void SetDataFiles(Dictionary<string, RubyRawObjectReference> dataFiles)
		{
			scripts = (RubyArrayBinder<Script>)dataFiles.Single().Value;
			
			scriptFiles = new Dictionary<string, TransScript>();
			foreach (var script in scripts.EnumerateWithIndex())
			{
				TransScript transScript = new TransScript(script.Key, script.Value);
				scriptFiles.Add(transScript.ScriptFilename, transScript);
			}
		}
		
		public IEnumerable<string> TextFilenames()
		{
			return scriptFiles.Keys;
		}
		
		/// <summary>
		/// Returns the uncompressed source bytes unchanged, keyed by the same filenames
		/// TextFilenames yields.
		/// </summary>
		public Dictionary<string, TextOrBytes> BuildTextFiles(RubyObjectBindingMap objectBindingMap)
		{
			Dictionary<string, TextOrBytes> ret = new Dictionary<string, TextOrBytes>();
			foreach (var script in scriptFiles)
				ret.Add(script.Key, script.Value.UncompressedSource);
			return ret;
		}

		/// <summary>
		/// Scripts with a supplied text get new source, recompressed with Zlib. The others keep
		/// their original compressed contents. The whole array is then written to the single
		/// stream.
		/// </summary>
		public void BuildDataFiles<StreamType>(RubyObjectBindingMap objectBindingMap, Dictionary<string, TextOrBytes> textFileLines, Dictionary<string, StreamType> resultStreams)
			where StreamType : Stream
		{
			TextOrBytes value;
			foreach (var kv in scriptFiles)
				if (textFileLines.TryGetValue(kv.Key, out value))
				{
					kv.Value.UncompressedSource = value.Bytes();
					kv.Value.Original.CompressedSource.Contents = Zlib.Compress(kv.Value.UncompressedSource);
				}
			DataWriter.WriteToStream(this.scripts.RawObject, resultStreams.Single().Value);
		}
	}

	/// <summary>
	/// One text file per common event with at least one nonzero command code. The set of such
	/// events is only known after loading, which is why the names depend on the data files.
	/// </summary>
	private class DataFile_CommonEvents : IGameDataFile2
	{
		RubyArrayBinder<CommonEvent> Data;
		/// <summary>
		/// IDs of events whose command list has any code other than 0. Only these are exported.
		/// </summary>
		HashSet<long> liveEvents;
		
		public bool TextFilesAreBinary { get { return false; }}
		public bool NeedDataFilesBeforeTextFilenamesAreAvailable { get { return true; } }
		
		public IEnumerable<string> DataFilenames()
		{
			yield return "CommonEvents.rvdata2";
		}

		public void SetDataFiles(Dictionary<string, RubyRawObjectReference> dataFiles)
		{
			this.Data = (RubyArrayBinder<CommonEvent>)dataFiles.Single().Value;
			
			this.liveEvents = new HashSet<long>();
			foreach (var e in this.Data)
				if (e != null && e.list.AllCommands().Any(x => x.code != 0))
					this.liveEvents.Add(e.id);
		}
		
		public IEnumerable<string> TextFilenames()
		{
			foreach (long eventID in this.liveEvents)
				yield return $@"CommonEvents\CommonEvent{eventID:0000}.txt";
		}
		
		public Dictionary<string, TextOrBytes> BuildTextFiles(RubyObjectBindingMap objectBindingMap)
		{
			var ret = new Dictionary<string, TextOrBytes>();
			
			RubyArrayBinder<CommonEvent> orig = this.Data;
			foreach (CommonEvent e in orig)
				if (e != null && this.liveEvents.Contains(e.id))
				{
					CommandTextWriter writer = new CommandTextWriter(objectBindingMap);
					
					// Each file starts with a // header. Then come an optional Name line followed
					// by an empty line, and the event's commands at top level.
					if (e != null) { writer.AddLine("// EVENT {0:0000}", e.id); if (!e.name.IsNullOrEmpty()) { writer.StartLine(); writer.Add("Name "); writer.WriteScriptParam(e.name); writer.EndLine(); writer.AddLine(""); } foreach (EventCommandBase c in e.list.AllCommands()) { writer.StartLine(); writer.WriteScript(c); writer.EndLine(); } }
					ret.Add($@"CommonEvents\CommonEvent{e.id:0000}.txt", writer.lines);
				}
			
			return ret;
		}

		/// <summary>
		/// Only events with a matching text file are changed. Their command list is cleared and
		/// refilled from the parse, and their name is replaced when the text has one. Other events
		/// keep their data.
		/// </summary>
		public void BuildDataFiles<StreamType>(RubyObjectBindingMap objectBindingMap, Dictionary<string, TextOrBytes> textFileLines, Dictionary<string, StreamType> resultStreams)
			where StreamType : Stream
		{
			var origCommonEvent = this.Data;
			
			foreach (var e in origCommonEvent)
			{
				if (e == null) continue;
				
				string filename = $@"CommonEvents\CommonEvent{e.id:0000}.txt";
				TextOrBytes lines;
				if (textFileLines.TryGetValue(filename, out lines))
				{
					var newEvent = ParseCommonEventsFileLines(objectBindingMap, lines.Lines());
					
					e.list.commands.RawObject.Properties.Clear();
					if (newEvent.name != null)
						e.RawObject.Set("name", RpgClassLoader.ObjectToData(new ScriptString("UTF-8", Encoding.UTF8.GetBytes(newEvent.name))));
					foreach (DataObject commandData in newEvent.commands)
						e.list.commands.RawObject.Append(commandData);
				}
			}
			
			// Reduplicated only while writing, then deduplicated again to keep the shared object
			// in its loaded form.
			origCommonEvent.Reduplicate();
			DataWriter.WriteToStream(origCommonEvent.RawObject, resultStreams.Single().Value);
			origCommonEvent.Deduplicate();
		}
		
		private static CommonEventParseHelper ParseCommonEventsFileLines(RubyObjectBindingMap objectBindingMap, List<string> lines)
		{
			var ret = new CommonEventParseHelper();
			var reader = new CommandTextReader(objectBindingMap);
			// CommonEvents.rvdata2 is the label passed to ParseHelper.Run for every common-event
			// file.
			ParseHelper.Run(lines, "CommonEvents.rvdata2", ParseHelper.ParseUsingHelper(reader, ret, 0, null));
			return ret;
		}
		
		/// <summary>
		/// Parses one common-event file into an optional name and a flat command list at level 0.
		/// </summary>
		private class CommonEventParseHelper : ParseHelper.ParseValuesInto
		{
			public string name;
			public readonly List<DataObject> commands = new List<DataObject>();
			
			public ParseHelper.ParseFN ParserForToken(CommandTextReader reader, string lhs, ParseHelper.ParseFN outer)
			{
				switch (lhs)
				{
				case "Name":
					return (line, filename) => {
						if (line.Tokens.Count != 2) throw new NotImplementedException();
						if (line.Tokens[1].Type != CommandTextReader.TokenType.StringLit) throw new NotImplementedException();
						// A second Name line throws NotImplementedException. After a Name line,
						// parsing moves on to commands at level 0.
						if (this.name != null) throw new NotImplementedException();
						this.name = line.Tokens[1].Content;
						return ParseHelper.ParseEventCommand(reader, 0, commands, outer);
					};
				default:
					// Any other leading word goes to ParseHelper.ParseEventCommand at level 0 with
					// the shared command list.
					return ParseHelper.ParseEventCommand(reader, 0, commands, outer);
				}
			}
		}
	}

	/// <summary>
	/// Key for the name-file dictionaries: a kind word plus a numeric ID. Dictionary's default
	/// comparer uses the typed Equals from IEquatable&lt;ObjectID&gt;, while Equals(object) throws.
	/// </summary>
	private struct ObjectID : IEquatable<ObjectID>
	{
		public string kind;
		public long ID;
		
		public bool Equals(ObjectID other) { return this.kind == other.kind && this.ID == other.ID; }
		public override bool Equals(object obj) { throw new NotImplementedException(); }
		/// <summary>
		/// Combines both parts so that, for example, Item 7 and Weapon 7 can hash differently. kind
		/// must be non-null, since its GetHashCode is called.
		/// </summary>
		public override int GetHashCode() { return kind.GetHashCode() ^ ID.GetHashCode(); }
	}
}
}
