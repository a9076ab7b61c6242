using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RpgMakerPatcher
{
/// <summary>
/// Something kept in a HashedDataStore and loaded back from its hash. Every kind but the plain
/// blob is stored as a descriptor: UTF-8 text whose first line starts with the kind.
/// </summary>
public abstract class HashedDataElement
{
	public string Hash { get; protected set; }
	
	internal abstract string Kind { get; }
	
	internal static HashedDataElement Load(HashedDataStore store, string kind, string hash)
	{
		switch (kind)
		{
			case "blob": return new HashedDataElement_Blob(store, hash);
			case "xor": return new HashedDataElement_XorBlob(store, hash);
			case "rgss3a": return new HashedDataElement_Rgss3a(store, hash);
			case "tree": return new HashedDataElement_Tree(store, hash);
			default: throw new InvalidDataException("unknown element kind " + kind);
		}
	}
	
	internal static string StoreDescriptor(HashedDataStore store, IEnumerable<string> lines)
	{
		return store.AddBlobToStore(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
	}
	
	internal static string[] LoadDescriptor(HashedDataStore store, string hash)
	{
		return Encoding.UTF8.GetString(store.GetBlob(hash)).Split('\n');
	}
}

public class HashedDataElement_Blob : HashedDataElement
{
	private readonly HashedDataStore store;
	private byte[] contents;
	
	internal override string Kind => "blob";
	
	public byte[] Contents => contents ??= store.GetBlob(Hash);
	
	public HashedDataElement_Blob(HashedDataStore store, byte[] data)
	{
		this.store = store;
		contents = data;
		Hash = store.AddBlobToStore(data);
	}
	
	internal HashedDataElement_Blob(HashedDataStore store, string hash)
	{
		this.store = store;
		Hash = hash;
	}
}

/// <summary>
/// An archive member: its decoded contents and the key it is encoded with.
/// Descriptor: `xor\t{inner hash}\t{xor base}`.
/// </summary>
public class HashedDataElement_XorBlob : HashedDataElement
{
	public readonly HashedDataElement_Blob Inner;
	public readonly uint XorBase;
	
	internal override string Kind => "xor";
	
	public HashedDataElement_XorBlob(HashedDataStore store, HashedDataElement_Blob inner, uint xorBase)
	{
		Inner = inner;
		XorBase = xorBase;
		Hash = StoreDescriptor(store, new[] { $"xor\t{inner.Hash}\t{xorBase}" });
	}
	
	internal HashedDataElement_XorBlob(HashedDataStore store, string hash)
	{
		string[] fields = LoadDescriptor(store, hash)[0].Split('\t');
		Inner = new HashedDataElement_Blob(store, fields[1]);
		XorBase = uint.Parse(fields[2]);
		Hash = hash;
	}
}

/// <summary>
/// A flat tree: keys are whole relative paths, in order.
/// Descriptor: `tree`, then one line `{kind}\t{hash}\t{original filename}` per entry.
/// </summary>
public class HashedDataElement_Tree : HashedDataElement
{
	public Dictionary<Q_Filename, HashedDataElement> contents;
	
	internal override string Kind => "tree";
	
	public HashedDataElement_Tree(HashedDataStore store, string hash)
	{
		contents = new Dictionary<Q_Filename, HashedDataElement>();
		foreach (string line in LoadDescriptor(store, hash).Skip(1))
		{
			string[] fields = line.Split('\t', 3);
			contents.Add(new Q_Filename(fields[2]), Load(store, fields[0], fields[1]));
		}
		Hash = hash;
	}
	
	public HashedDataElement_Tree(HashedDataStore store, Dictionary<Q_Filename, HashedDataElement> contents)
	{
		this.contents = new Dictionary<Q_Filename, HashedDataElement>(contents);
		Hash = StoreDescriptor(store, new[] { "tree" }.Concat(contents.Select(x => $"{x.Value.Kind}\t{x.Value.Hash}\t{x.Key.OriginalFilename}")));
	}
}
}
