/*
 * Exercises the content-addressed store: a game folder is read into hashed tree elements, trees
 * are rebuilt from hashes alone, and writers put them back on disk either whole or as only the
 * files that differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melbetro.RpgMaker.Translator;
using RpgMakerPatcher;
using Xunit;

namespace Tests
{
public class StoreTests : IDisposable
{
	private readonly string temp = Directory.CreateTempSubdirectory("StoreTests").FullName;
	private readonly string game = Sample.Game;
	
	public void Dispose() => Directory.Delete(temp, true);
	
	private static string[] Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(folder, x)).OrderBy(x => x, StringComparer.Ordinal).ToArray();
	
	[Fact]
	public void ReadThenWriteGivesSameFiles()
	{
		var store = new HashedDataStore_Directory(temp);
		// ReadTree stores the folder and a tree is reloaded from its hash alone, so writing it
		// back shows nothing is lost.
		var tree = new HashedDataElement_Tree(store, HashedDataStore_DirectoryReader.ReadTree(store, game).Hash);
		new HashedDataStore_DirectoryWriter(store, Path.Combine(temp, "out")).WriteTree(tree);
		Assert.Equal(Files(game), Files(Path.Combine(temp, "out")));
		foreach (string file in Files(game))
			Assert.Equal(File.ReadAllBytes(Path.Combine(game, file)), File.ReadAllBytes(Path.Combine(temp, "out", file)));
	}
	
	[Fact]
	public void ReplacedMemberIsWritten()
	{
		var store = new HashedDataStore_Directory(temp);
		var root = HashedDataStore_DirectoryReader.ReadTree(store, game);
		var files = new HashedDataElement_Tree(store, root.Hash).contents;
		// Lookups go by the lower-case InvariantFilename; OriginalFilename names the file written
		// back.
		var rootKey = files.Keys.Single(x => x.InvariantFilename == "game.rgss3a");
		var archive = (HashedDataElement_Rgss3a)files[rootKey];
		var members = archive.Inner.contents;
		var key = members.Keys.Single(x => x.InvariantFilename == @"data\items.rvdata2");
		byte[] newBytes = { 4, 8, 91, 0 };
		// The replacement keeps the old member's XorBase, and the rebuilt archive keeps its
		// headerXor and headerExtra3, so only one member's contents differ.
		members[key] = new HashedDataElement_XorBlob(store, new HashedDataElement_Blob(store, newBytes), ((HashedDataElement_XorBlob)members[key]).XorBase);
		files[rootKey] = new HashedDataElement_Rgss3a(store, new HashedDataElement_Tree(store, members), archive.headerXor, archive.headerExtra3);
		// The patched root is built from the edited contents, then reloaded from its hash.
		var patched = new HashedDataElement_Tree(store, new HashedDataElement_Tree(store, files).Hash);
		
		string full = Path.Combine(temp, "full"), test = Path.Combine(temp, "test");
		new HashedDataStore_DirectoryWriter(store, full).WriteTree(patched);
		var reread = HashedDataElement_Rgss3a.Read(store, File.ReadAllBytes(Path.Combine(full, rootKey.OriginalFilename))).Inner.contents;
		var old = new HashedDataElement_Tree(store, archive.Inner.Hash).contents;
		// Member names and their order must survive, and only the replaced member may change.
		Assert.Equal(old.Keys.Select(x => x.OriginalFilename), reread.Keys.Select(x => x.OriginalFilename));
		foreach (var member in reread)
			Assert.Equal(member.Key.Equals(key) ? newBytes : ((HashedDataElement_XorBlob)old[member.Key]).Inner.Contents, ((HashedDataElement_XorBlob)member.Value).Inner.Contents);
		
		// WriteTestTree compares old and new trees and writes only the changed member, as a loose
		// file under Data rather than inside the archive.
		new HashedDataStore_DirectoryWriter(store, test).WriteTestTree(new HashedDataElement_Tree(store, root.Hash), patched);
		Assert.Equal(new[] { Path.Combine("Data", "Items.rvdata2") }, Files(test));
		Assert.Equal(newBytes, File.ReadAllBytes(Path.Combine(test, "Data", "Items.rvdata2")));
	}
	
	[Fact]
	public void SinkStreamClosedByItsWriterAndAgainKeepsItsData()
	{
		var store = new HashedDataStore_Directory(temp);
		var sink = new GameFileSink_HashedDataStore(store, HashedDataStore_DirectoryReader.ReadTree(store, game).Hash);
		// The stream is disposed by the BinaryWriter and again by the outer using; the second
		// close must not lose the written bytes.
		using (var stream = sink.GetWriteStream(@"Data\Items.rvdata2"))
		using (var writer = new BinaryWriter(stream))
			writer.Write(new byte[] { 4, 8, 48 });
		// RehashContents gives the new root hash, under which the written bytes replace the Items
		// member inside the archive.
		var files = new HashedDataElement_Tree(store, sink.RehashContents()).contents;
		var archive = (HashedDataElement_Rgss3a)files.Single(x => x.Key.InvariantFilename == "game.rgss3a").Value;
		var member = archive.Inner.contents.Single(x => x.Key.InvariantFilename == @"data\items.rvdata2");
		Assert.Equal(new byte[] { 4, 8, 48 }, ((HashedDataElement_XorBlob)member.Value).Inner.Contents);
	}
}
}
