/*
 * Declares how game data files pair with the text files they are exported to, and keeps what is
 * needed to build one from the other. A data file handler names its data and text files and takes
 * the parsed data through SetDataFiles. It then builds text from that data, or data back from
 * text. TextOrBytes carries each text file either as lines or as raw bytes. ResourceSet reads the
 * game's files through a hashed source and shares one binding map across reads. CompileCache
 * records the output hashes built from each set of input hashes, so a later run with the same
 * input hashes can fetch its outputs from the store instead of rebuilding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Melbetro.RpgMaker.Translator
{
	/// <summary>
	/// One or more data files and the text files that they are exported to and built from.
	/// </summary>
	public interface IGameDataFile2
	{
		bool TextFilesAreBinary { get; }
		bool NeedDataFilesBeforeTextFilenamesAreAvailable { get; }
		IEnumerable<string> DataFilenames();
		IEnumerable<string> TextFilenames();
		void SetDataFiles(Dictionary<string, RubyRawObjectReference> dataFiles);
		Dictionary<string, TextOrBytes> BuildTextFiles(RubyObjectBindingMap objectBindingMap);
		void BuildDataFiles<StreamType>(RubyObjectBindingMap objectBindingMap, Dictionary<string, TextOrBytes> textFileLines, Dictionary<string, StreamType> resultStreams) where StreamType : Stream;
	}

	/// <summary>
	/// One {Filename}.rvdata2 to one {TextFilePrefix}{Filename}.txt.
	/// </summary>
	public abstract class SimpleGameDataFile<T> : IGameDataFile2
		where T : RubyRawObjectReference
	{
		protected T Data { get; private set; }
		protected abstract string Filename { get; }
		protected virtual string TextFilePrefix { get { return ""; } }

		public bool TextFilesAreBinary { get { return false; } }
		public bool NeedDataFilesBeforeTextFilenamesAreAvailable { get { return false; } }

		public IEnumerable<string> DataFilenames() { yield return $"{Filename}.rvdata2"; }
		public IEnumerable<string> TextFilenames() { yield return $"{TextFilePrefix}{Filename}.txt"; }

		public void SetDataFiles(Dictionary<string, RubyRawObjectReference> dataFiles)
		{
			// Single throws unless exactly one data file is passed, and the cast throws if that
			// file is not a T.
			Data = (T)dataFiles.Single().Value;
		}

		public Dictionary<string, TextOrBytes> BuildTextFiles(RubyObjectBindingMap objectBindingMap)
		{
			// The one text file is keyed by the same name TextFilenames gives, so a caller can
			// pass this dictionary back to BuildDataFiles.
			return new Dictionary<string, TextOrBytes> { { TextFilenames().Single(), BuildTextFile(objectBindingMap).lines } };
		}

		public void BuildDataFiles<StreamType>(RubyObjectBindingMap objectBindingMap, Dictionary<string, TextOrBytes> textFileLines, Dictionary<string, StreamType> resultStreams)
			where StreamType : Stream
		{
			// Both dictionaries must hold the single file names, or a KeyNotFoundException is
			// thrown; text held as bytes yields null lines here.
			BuildDataFile(objectBindingMap, textFileLines[TextFilenames().Single()].Lines(), resultStreams[DataFilenames().Single()]);
		}

		protected abstract CommandTextWriter BuildTextFile(RubyObjectBindingMap objectBindingMap);
		protected abstract void BuildDataFile<StreamType>(RubyObjectBindingMap objectBindingMap, List<string> textFileLines, StreamType resultStream) where StreamType : Stream;
	}

	/// <summary>
	/// A text file's contents: lines, or bytes (scripts).
	/// </summary>
	public class TextOrBytes
	{
		private readonly List<string> lines;
		private readonly byte[] bytes;

		private TextOrBytes(List<string> lines, byte[] bytes)
		{
			this.lines = lines;
			this.bytes = bytes;
		}

		/// <summary>
		/// The conversions set at most one of the two fields. A null list converts to a value with
		/// neither set, and IsLines is false for it.
		/// </summary>
		public bool IsLines { get { return lines != null; } }
		public List<string> Lines() { return lines; }
		public byte[] Bytes() { return bytes; }

		public static implicit operator TextOrBytes(List<string> lines) { return new TextOrBytes(lines, null); }
		public static implicit operator TextOrBytes(byte[] bytes) { return new TextOrBytes(null, bytes); }
	}

	public static class Exts_StringList
	{
		public static byte[] StringListToBytes(this List<string> lines)
		{
			// Every line, the last included, ends in CRLF: ["a", "b"] gives the bytes of
			// "a\r\nb\r\n", and an empty list gives no bytes.
			return Encoding.UTF8.GetBytes(string.Concat(lines.Select(x => x + "\r\n")));
		}
	}

	/// <summary>
	/// Reads the selected game's files for the Translator.
	/// </summary>
	public class ResourceSet
	{
		private readonly IGameFileSource_Hashed source;
		public readonly RubyObjectBindingMap ObjectBindingMap = new RubyObjectBindingMap();

		private ResourceSet(IGameFileSource_Hashed source)
		{
			this.source = source;
		}

		public static ResourceSet Make(IGameFileSource_Hashed source)
		{
			return new ResourceSet(source);
		}

		public byte[] ReadFile(string path)
		{
			// Reads through the source's cache; a path the game lacks comes back null and becomes
			// a FileNotFoundException.
			return source.ReadAllBytes(path, false) ?? throw new FileNotFoundException($"the game has no {path}");
		}

		/// <summary>
		/// The maps that MapInfos.rvdata2 lists.
		/// </summary>
		public IEnumerable<long> GetMapIDs()
		{
			var mapInfos = ObjectBindingMap.Get<RubyIntHashBinder<MapInfo>>(DataReader.Read(new ByteSlice(ReadFile(@"Data\MapInfos.rvdata2"))));
			// ToList runs the enumeration once, now, rather than each time the result is
			// enumerated.
			return mapInfos.EnumerateWithKeys().Select(x => x.Key).ToList();
		}
	}

	/// <summary>
	/// What was built from which inputs: each entry maps the inputs' names and hashes to the
	/// outputs' names and hashes, the outputs' bytes being blobs in the store. The cache itself
	/// is saved as a blob, and its hash goes into settings.ini.
	/// </summary>
	public class CompileCache
	{
		private readonly RpgMakerPatcher.HashedDataStore store;
		private readonly Dictionary<string, Dictionary<string, string>> entries;

		public CompileCache(RpgMakerPatcher.HashedDataStore store, string cacheHash)
		{
			this.store = store;
			// A null hash starts an empty cache; otherwise the JSON blob saved by SaveCache is
			// read back from the store.
			entries = cacheHash == null ? new Dictionary<string, Dictionary<string, string>>() : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(store.GetBlob(cacheHash));
		}

		public Dictionary<string, byte[]> GetCachedTextFiles(IGameDataFile2 dataFile, Dictionary<string, string> dataFileHashes)
		{
			return Lookup(dataFile.DataFilenames(), dataFileHashes);
		}

		public Dictionary<string, byte[]> GetCachedDataFiles(IGameDataFile2 dataFile, Dictionary<string, string> textFileHashes)
		{
			return Lookup(dataFile.TextFilenames(), textFileHashes);
		}

		public void AddToCache(Dictionary<string, string> inputs, Dictionary<string, string> outputs)
		{
			// An existing entry for the same input names and hashes is replaced.
			entries[Key(inputs)] = outputs;
		}

		public string SaveCache()
		{
			// The returned hash is what the constructor takes to load this cache again.
			return store.AddBlobToStore(JsonSerializer.SerializeToUtf8Bytes(entries));
		}

		/// <summary>
		/// The entry for the inputs whose hashes are known.
		/// </summary>
		private Dictionary<string, byte[]> Lookup(IEnumerable<string> names, Dictionary<string, string> hashes)
		{
			// Names without a known hash are dropped before the key is made, so the key covers
			// only inputs that exist. A miss returns null.
			string key = Key(names.Where(hashes.ContainsKey).ToDictionary(x => x, x => hashes[x]));
			if (!entries.TryGetValue(key, out var outputs)) return null;
			// Each stored output hash is turned back into its bytes from the store.
			return outputs.ToDictionary(x => x.Key, x => store.GetBlob(x.Value));
		}

		private static string Key(Dictionary<string, string> inputs)
		{
			// Ordinal sorting makes the key independent of dictionary order: {b: 2, a: 1} and {a:
			// 1, b: 2} both give "a\t1\nb\t2".
			return string.Join("\n", inputs.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "\t" + x.Value));
		}
	}
}
