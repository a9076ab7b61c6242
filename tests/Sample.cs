/*
 * Finds the tests folder above the test binaries, loads the sample archive's members once into a
 * name-to-bytes map, and serialises data back to bytes for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melbetro;
using Melbetro.RpgMaker;
using RpgMakerPatcher;

namespace Tests
{
/// <summary>
/// The sample game and the files that Ruby made beside it.
/// </summary>
public static class Sample
{
	public static readonly string Folder = FindFolder();
	public static string Game => Path.Combine(Folder, "SampleGame");
	public static readonly Dictionary<string, byte[]> Members = ArchiveMembers(File.ReadAllBytes(Path.Combine(Game, "Game.rgss3a")));
	
	private static string FindFolder()
	{
		var dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (!Directory.Exists(Path.Combine(dir.FullName, "tests", "SampleGame"))) dir = dir.Parent;
		return Path.Combine(dir.FullName, "tests");
	}
	
	public static byte[] DataFile(string name) => Members[$@"Data\{name}.rvdata2"];
	
	public static Dictionary<string, byte[]> ArchiveMembers(byte[] archive)
	{
		// Keys are member names with backslashes, as DataFile builds them; a repeated name would
		// make ToDictionary throw.
		return HashedDataElement_Rgss3a.Read(new MemoryStore(), archive).Inner.contents.ToDictionary(x => x.Key.OriginalFilename, x => ((HashedDataElement_XorBlob)x.Value).Inner.Contents);
	}
	
	public static byte[] Write(Data data)
	{
		var stream = new MemoryStream();
		DataWriter.WriteToStream(data, stream);
		return stream.ToArray();
	}
	
	private class MemoryStore : HashedDataStore
	{
		private readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
		/// <summary>
		/// Blobs are keyed by their hash, so storing the same bytes twice keeps one entry; an
		/// unknown hash throws from the indexer.
		/// </summary>
		public override string AddBlobToStore(byte[] data) { blobs[Hasher.Hash(data)] = data; return Hasher.Hash(data); }
		public override byte[] GetBlob(string hash) => blobs[hash];
	}
}
}
