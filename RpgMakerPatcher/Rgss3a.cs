using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RpgMakerPatcher
{
/// <summary>
/// A Game.rgss3a archive: its members (a tree of XorBlobs, in table order) and what the header
/// and the terminating table entry need to be written again as they were.
/// Descriptor: `rgss3a\t{inner hash}\t{header xor}\t{extra 0}\t{extra 1}\t{extra 2}`.
/// </summary>
public class HashedDataElement_Rgss3a : HashedDataElement
{
	public readonly HashedDataElement_Tree Inner;
	public readonly uint headerXor;
	public readonly uint[] headerExtra3;
	
	internal override string Kind => "rgss3a";
	
	private static readonly byte[] magic = Encoding.ASCII.GetBytes("RGSSAD\0\u0003");
	
	public HashedDataElement_Rgss3a(HashedDataStore store, HashedDataElement_Tree inner, uint headerXor, uint[] headerExtra3)
	{
		Inner = inner;
		this.headerXor = headerXor;
		this.headerExtra3 = headerExtra3;
		Hash = StoreDescriptor(store, new[] { $"rgss3a\t{inner.Hash}\t{headerXor}\t{string.Join("\t", headerExtra3)}" });
	}
	
	internal HashedDataElement_Rgss3a(HashedDataStore store, string hash)
	{
		string[] fields = LoadDescriptor(store, hash)[0].Split('\t');
		Inner = new HashedDataElement_Tree(store, fields[1]);
		headerXor = uint.Parse(fields[2]);
		headerExtra3 = fields.Skip(3).Select(uint.Parse).ToArray();
		Hash = hash;
	}
	
	/// <summary>
	/// Member data is XORed with key as little-endian words; the key becomes key*7+3 after each
	/// word, and a short last word uses the key's low bytes.
	/// </summary>
	private static byte[] Xor(ReadOnlySpan<byte> data, uint key)
	{
		byte[] result = new byte[data.Length];
		for (int i = 0; i < data.Length; i++)
		{
			result[i] = (byte)(data[i] ^ (key >> (8 * (i % 4))));
			if (i % 4 == 3) key = key * 7 + 3;
		}
		return result;
	}
	
	public static HashedDataElement_Rgss3a Read(HashedDataStore store, byte[] archive)
	{
		if (!archive.AsSpan(0, magic.Length).SequenceEqual(magic)) throw new InvalidDataException("not an RGSS3A archive");
		var reader = new BinaryReader(new MemoryStream(archive));
		reader.ReadBytes(magic.Length);
		uint headerXor = reader.ReadUInt32();
		uint key = headerXor * 9 + 3;
		var contents = new Dictionary<Q_Filename, HashedDataElement>();
		while (true)
		{
			uint offset = reader.ReadUInt32() ^ key;
			// The terminating entry: its offset decodes to 0; its other words are kept as they stand.
			if (offset == 0)
			{
				uint[] extra = { reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32() };
				return new HashedDataElement_Rgss3a(store, new HashedDataElement_Tree(store, contents), headerXor, extra);
			}
			int size = (int)(reader.ReadUInt32() ^ key);
			uint fileKey = reader.ReadUInt32() ^ key;
			byte[] name = reader.ReadBytes((int)(reader.ReadUInt32() ^ key));
			for (int i = 0; i < name.Length; i++) name[i] ^= (byte)(key >> (8 * (i % 4)));
			var data = new HashedDataElement_Blob(store, Xor(archive.AsSpan((int)offset, size), fileKey));
			contents.Add(new Q_Filename(Encoding.UTF8.GetString(name)), new HashedDataElement_XorBlob(store, data, fileKey));
		}
	}
	
	/// <summary>
	/// Header, table in Inner's order, terminating entry, then each member's data in that order.
	/// </summary>
	public byte[] Build()
	{
		uint key = headerXor * 9 + 3;
		var members = Inner.contents.Select(x => (name: Encoding.UTF8.GetBytes(x.Key.OriginalFilename), element: (HashedDataElement_XorBlob)x.Value)).ToList();
		uint offset = (uint)(magic.Length + 4 + members.Sum(x => 16 + x.name.Length) + 16);
		var output = new MemoryStream();
		var writer = new BinaryWriter(output);
		writer.Write(magic);
		writer.Write(headerXor);
		foreach (var (name, element) in members)
		{
			uint size = (uint)element.Inner.Contents.Length;
			writer.Write(offset ^ key);
			writer.Write(size ^ key);
			writer.Write(element.XorBase ^ key);
			writer.Write((uint)name.Length ^ key);
			for (int i = 0; i < name.Length; i++) writer.Write((byte)(name[i] ^ (key >> (8 * (i % 4)))));
			offset += size;
		}
		writer.Write(key);
		foreach (uint word in headerExtra3) writer.Write(word);
		foreach (var (name, element) in members) writer.Write(Xor(element.Inner.Contents, element.XorBase));
		writer.Flush();
		return output.ToArray();
	}
}
}
