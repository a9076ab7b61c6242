/*
 * Gives the translator a game's files from three kinds of place. GameFileSource_HashedDataStore
 * flattens a stored game tree into one lookup by folded path and hands out each file's bytes and
 * content hash. GameFileStore_Directory reads and writes a plain folder. IGameFileSink hands out
 * write streams; its check-all form compares each written file with the original game's file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RpgMakerPatcher;

namespace Melbetro.RpgMaker.Translator
{
	public interface IGameFileSource_Hashed
	{
		byte[] ReadAllBytes(string path, bool bypassCache);
		string GetHashOfFile(string path);
	}

	/// <summary>
	/// The files of a stored game by path, members of game.rgss3a (decoded) first, then the
	/// files beside it.
	/// </summary>
	public class GameFileSource_HashedDataStore : IGameFileSource_Hashed
	{
		private readonly Dictionary<string, HashedDataElement_Blob> files = new Dictionary<string, HashedDataElement_Blob>();
		private readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();

		public GameFileSource_HashedDataStore(HashedDataStore store, string rootHash)
		{
			var root = new HashedDataElement_Tree(store, rootHash);
			// Only the root's Rgss3a and Blob entries are taken. Members are set with the indexer
			// here and loose files are added with TryAdd below, so an archive member wins over a
			// loose file with the same folded path.
			foreach (var entry in root.contents)
				if (entry.Value is HashedDataElement_Rgss3a archive)
					foreach (var member in archive.Inner.contents)
						files[member.Key.InvariantFilename] = ((HashedDataElement_XorBlob)member.Value).Inner;
			foreach (var entry in root.contents)
				if (entry.Value is HashedDataElement_Blob blob)
					files.TryAdd(entry.Key.InvariantFilename, blob);
		}

		public byte[] ReadAllBytes(string path, bool bypassCache)
		{
			// Folding lets Data/MapInfos.rvdata2 and data\mapinfos.rvdata2 find the same file.
			string key = new Q_Filename(path).InvariantFilename;
			if (!files.TryGetValue(key, out var blob)) return null;
			// Bypassing skips only this dictionary; the blob keeps its own contents once loaded.
			if (bypassCache) return blob.Contents;
			// Every caller gets the same cached array, so changing it changes later reads.
			if (!cache.TryGetValue(key, out byte[] bytes)) cache.Add(key, bytes = blob.Contents);
			return bytes;
		}

		public string GetHashOfFile(string path)
		{
			// For an archive member this is the hash of its decoded bytes; a missing path gives
			// null.
			return files.TryGetValue(new Q_Filename(path).InvariantFilename, out var blob) ? blob.Hash : null;
		}
	}

	public interface IGameFileStore
	{
		bool FileExists(string path);
		byte[] ReadAllBytes(string path, bool bypassCache);
		List<string> ReadAllLines(string path, bool bypassCache);
		void WriteAllBytes(string path, byte[] data);
	}

	/// <summary>
	/// Files in a plain folder (Script/); a backslash in a path is a subfolder.
	/// </summary>
	public class GameFileStore_Directory : IGameFileStore
	{
		private readonly string folder;

		public GameFileStore_Directory(string folder)
		{
			this.folder = folder;
		}

		private string FullPath(string path)
		{
			return Path.Combine(folder, path.Replace('\\', Path.DirectorySeparatorChar));
		}

		public bool FileExists(string path) { return File.Exists(FullPath(path)); }

		/// <summary>
		/// bypassCache has no effect here; a missing file gives null.
		/// </summary>
		public byte[] ReadAllBytes(string path, bool bypassCache)
		{
			return FileExists(path) ? File.ReadAllBytes(FullPath(path)) : null;
		}

		public List<string> ReadAllLines(string path, bool bypassCache)
		{
			return FileExists(path) ? File.ReadAllLines(FullPath(path), Encoding.UTF8).ToList() : null;
		}

		public void WriteAllBytes(string path, byte[] data)
		{
			// Parent folders are created first, so a nested path can be written into an empty
			// folder.
			Directory.CreateDirectory(Path.GetDirectoryName(FullPath(path)));
			File.WriteAllBytes(FullPath(path), data);
		}
	}

	public interface IGameFileSink
	{
		Stream GetWriteStream(string path);

		void WriteAllBytes(string path, byte[] data)
		{
			Stream stream = GetWriteStream(path);
			stream.Write(data, 0, data.Length);
			stream.Close();
		}
	}

	/// <summary>
	/// A sink that keeps nothing: what is written is checked against the original game's file.
	/// </summary>
	public class GameFileSink_ReflexCheckAll : IGameFileSink
	{
		private readonly IGameFileSource_Hashed original;

		public GameFileSink_ReflexCheckAll(IGameFileSource_Hashed original)
		{
			this.original = original;
		}

		public Stream GetWriteStream(string path)
		{
			// The original is read with bypassCache set, so the check leaves the source's cache
			// unfilled; a file the game lacks gives null bytes.
			return new ReflexCheckStream(original.ReadAllBytes(path, true), path);
		}
	}
}
