using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RpgMakerPatcher
{
public static class HashedDataStore_DirectoryReader
{
	/// <summary>
	/// Every file below folder, keyed by its relative path with '\' separators, sorted ordinally.
	/// Game.rgss3a at the root becomes an Rgss3a element, every other file a Blob.
	/// </summary>
	public static HashedDataElement_Tree ReadTree(HashedDataStore store, string folder)
	{
		var contents = new Dictionary<Q_Filename, HashedDataElement>();
		var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
			.Select(path => (path, name: Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '\\')))
			.OrderBy(x => x.name, StringComparer.Ordinal);
		foreach (var (path, name) in files)
		{
			byte[] data = File.ReadAllBytes(path);
			if (name.Equals("Game.rgss3a", StringComparison.OrdinalIgnoreCase))
				contents.Add(new Q_Filename(name), HashedDataElement_Rgss3a.Read(store, data));
			else
				contents.Add(new Q_Filename(name), new HashedDataElement_Blob(store, data));
		}
		return new HashedDataElement_Tree(store, contents);
	}
}

public class HashedDataStore_DirectoryWriter
{
	private readonly string folder;
	
	/// <summary>
	/// The elements written read their contents from the store they were made with.
	/// </summary>
	public HashedDataStore_DirectoryWriter(HashedDataStore store, string folder)
	{
		this.folder = folder;
	}
	
	private void WriteFile(string name, byte[] data)
	{
		string path = Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar));
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllBytes(path, data);
	}
	
	private void WriteElement(string name, HashedDataElement element)
	{
		if (element is HashedDataElement_Rgss3a rgss3a)
			WriteFile(name, rgss3a.Build());
		else
			WriteFile(name, ((HashedDataElement_Blob)element).Contents);
	}
	
	public void WriteTree(HashedDataElement_Tree tree)
	{
		foreach (var entry in tree.contents)
			WriteElement(entry.Key.OriginalFilename, entry.Value);
	}
	
	/// <summary>
	/// Writes only what differs between the trees; differing archive members are written as loose,
	/// decoded files under their own paths.
	/// </summary>
	public void WriteTestTree(HashedDataElement_Tree originalTree, HashedDataElement_Tree patchedTree)
	{
		foreach (var entry in patchedTree.contents)
		{
			var original = Find(originalTree.contents, entry.Key);
			if (original?.Hash == entry.Value.Hash)
				continue;
			if (original is HashedDataElement_Rgss3a originalArchive && entry.Value is HashedDataElement_Rgss3a patchedArchive)
			{
				foreach (var member in patchedArchive.Inner.contents)
					if (Find(originalArchive.Inner.contents, member.Key)?.Hash != member.Value.Hash)
						WriteFile(member.Key.OriginalFilename, ((HashedDataElement_XorBlob)member.Value).Inner.Contents);
			}
			else
				WriteElement(entry.Key.OriginalFilename, entry.Value);
		}
	}
	
	private static HashedDataElement Find(Dictionary<Q_Filename, HashedDataElement> contents, Q_Filename name)
	{
		return contents.Where(x => x.Key.InvariantFilename == name.InvariantFilename).Select(x => x.Value).SingleOrDefault();
	}
}
}
