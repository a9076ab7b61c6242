/*
 * Converts between Ruby Marshal 4.8 bytes and Data trees, and checks that writing a tree gives
 * back the bytes it was read from. DataReader walks the bytes once, keeping a symbol table and an
 * object table, so that ';' and '@' references resolve to the symbol name and to the very C#
 * object read earlier. DataWriter keeps the same two tables and writes a repeat as a reference.
 * Both sides must therefore register values in the same order for references to line up.
 * ReflexCheckStream compares written bytes with the original as they arrive, and its Close checks
 * the length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Melbetro.RpgMaker
{
	public class ByteSlice
	{
		public readonly byte[] Bytes;
		public ByteSlice(byte[] bytes) { Bytes = bytes; }
	}

	/// <summary>
	/// Reads Ruby Marshal 4.8 data. An object link gives back the very object read before, so
	/// DataWriter writes the link again.
	/// </summary>
	public class DataReader
	{
		private readonly byte[] bytes;
		private int pos;
		/// <summary>
		/// Symbols in the order first met; a ';' reference with index n names the nth of them.
		/// </summary>
		private readonly List<string> symbols = new List<string>();
		/// <summary>
		/// Every value that a '@' reference can point to, in the order it was registered.
		/// </summary>
		private readonly List<Data> objects = new List<Data>();

		private DataReader(byte[] bytes) { this.bytes = bytes; }

		public static Data Read(ByteSlice slice)
		{
			var reader = new DataReader(slice.Bytes);
			// Every stream must start with the version bytes 4 and 8.
			if (reader.ReadByte() != 4 || reader.ReadByte() != 8) throw new InvalidDataException("not Ruby Marshal 4.8 data");
			return reader.ReadValue();
		}

		private byte ReadByte() { return bytes[pos++]; }

		/// <summary>
		/// Marshal's packed integer. A first byte of 0 is 0; a byte above 4 or below -4 is the
		/// value offset by 5; 1 to 4 or -1 to -4 is the number of little-endian bytes that follow.
		/// For example, 0a reads as 5, 01 c8 as 200 and ff 38 as -200.
		/// </summary>
		private long ReadLong()
		{
			sbyte c = (sbyte)ReadByte();
			if (c == 0) return 0;
			if (c > 4) return c - 5;
			if (c < -4) return c + 5;
			// A negative count starts from all one bits and overwrites the low bytes, so ff 38
			// gives ...ff38, which is -200.
			long x = c > 0 ? 0 : -1;
			for (int i = 0; i < Math.Abs(c); i++)
				x = (x & ~(0xffL << (8 * i))) | ((long)ReadByte() << (8 * i));
			return x;
		}

		private byte[] ReadBytes()
		{
			int length = (int)ReadLong();
			byte[] ret = new byte[length];
			Array.Copy(bytes, pos, ret, 0, length);
			pos += length;
			return ret;
		}

		private string ReadSymbol()
		{
			char type = (char)ReadByte();
			if (type == ';') return symbols[(int)ReadLong()];
			if (type != ':') throw new InvalidDataException($"expected a symbol at offset {pos - 1}");
			symbols.Add(Encoding.UTF8.GetString(ReadBytes()));
			return symbols[symbols.Count - 1];
		}

		/// <summary>
		/// Registers a value in read order. Arrays, hashes and objects are registered before their
		/// contents are read, so a container gets a lower index than anything it holds.
		/// </summary>
		private T Remember<T>(T value) where T : Data
		{
			objects.Add(value);
			return value;
		}

		private void ReadIVars(DataObjectBase value)
		{
			for (long n = ReadLong(); n > 0; n--)
				value.IVars.Add(new KeyValuePair<string, Data>(ReadSymbol(), ReadValue()));
		}

		private Data ReadValue()
		{
			char type = (char)ReadByte();
			switch (type)
			{
			// nil, true, false, fixnums and symbols are never registered, so '@' indices count
			// only the other values.
			case '0': return null;
			case 'T': return DataBool.True;
			case 'F': return DataBool.False;
			case 'i': return new DataInt(ReadLong());
			case ':':
			case ';':
				// Steps back so that ReadSymbol sees the type byte again.
				pos--;
				return new DataSymbol(ReadSymbol());
			case '@': return objects[(int)ReadLong()];
			case 'I':
			{
				// 'I' wraps a value that carries extra instance variables, such as a string's
				// encoding; the inner value registers itself before they are read.
				var value = (DataObjectBase)ReadValue();
				ReadIVars(value);
				return value;
			}
			case 'l':
			{
				bool negative = ReadByte() == '-';
				// The length counts 16-bit words, so 2 means four bytes; the magnitude is
				// little-endian and the sign is a separate byte.
				long length = ReadLong() * 2, value = 0;
				for (int i = 0; i < length; i++)
					value |= (long)ReadByte() << (8 * i);
				return Remember(new DataInt(negative ? -value : value));
			}
			case 'f': return Remember(new DataFloat(Encoding.ASCII.GetString(ReadBytes())));
			case '"': return Remember(new DataString(ReadBytes()));
			case '[':
			{
				var array = Remember(new DataArray());
				for (long n = ReadLong(); n > 0; n--)
					array.Append(ReadValue());
				return array;
			}
			case '{':
			case '}':
			{
				var hash = Remember(new DataHash());
				for (long n = ReadLong(); n > 0; n--)
					hash.Pairs.Add(new KeyValuePair<Data, Data>(ReadValue(), ReadValue()));
				// '}' is a hash with a default value, which follows the pairs.
				if (type == '}')
				{
					hash.HasDefault = true;
					hash.Default = ReadValue();
				}
				return hash;
			}
			case 'o':
			{
				var obj = Remember(new DataObject(ReadSymbol()));
				ReadIVars(obj);
				return obj;
			}
			case 'u':
			{
				string className = ReadSymbol();
				return Remember(new DataUserDefined(className, ReadBytes()));
			}
			default:
				throw new InvalidDataException($"unsupported Marshal type '{type}' at offset {pos - 1}");
			}
		}
	}

	/// <summary>
	/// Writes Ruby Marshal 4.8 data as Ruby does: symbols and objects numbered in order of first
	/// appearance, a value met again (the same C# object) written as a link.
	/// </summary>
	public class DataWriter
	{
		private readonly MemoryStream output = new MemoryStream();
		private readonly Dictionary<string, int> symbols = new Dictionary<string, int>();
		/// <summary>
		/// Compares by identity, so values with equal content stay separate and only the same C#
		/// object becomes a link.
		/// </summary>
		private readonly Dictionary<Data, int> objects = new Dictionary<Data, int>(ReferenceEqualityComparer.Instance);

		public static void WriteToStream(Data data, Stream stream)
		{
			var writer = new DataWriter();
			writer.output.WriteByte(4);
			writer.output.WriteByte(8);
			writer.WriteValue(data);
			// The whole output is built in memory before anything is copied to the stream. The
			// stream is not closed here, so a ReflexCheckStream's length check depends on the
			// caller closing it.
			writer.output.WriteTo(stream);
		}

		private void WriteByte(char c) { output.WriteByte((byte)c); }

		private void WriteLong(long x)
		{
			// Mirrors ReadLong: 1 to 122 is written as a single byte offset by +5, and -123 to -1
			// as a single byte offset by -5.
			if (x == 0) output.WriteByte(0);
			else if (0 < x && x < 123) output.WriteByte((byte)(x + 5));
			else if (-124 < x && x < 0) output.WriteByte((byte)(x - 5));
			else
			{
				// Bytes go out low first until the rest is 0 or -1, and the count goes in buf[0],
				// negative for negative values. For 200: c8, then the rest is 0, giving 01 c8. For
				// -200: 38, then the rest is -1, giving ff 38.
				byte[] buf = new byte[9];
				int i;
				for (i = 1; i < 9; i++)
				{
					buf[i] = (byte)x;
					x >>= 8;
					if (x == 0) { buf[0] = (byte)i; break; }
					if (x == -1) { buf[0] = (byte)-i; break; }
				}
				output.Write(buf, 0, i + 1);
			}
		}

		private void WriteBytes(byte[] bytes)
		{
			WriteLong(bytes.Length);
			output.Write(bytes, 0, bytes.Length);
		}

		private void WriteSymbol(string name)
		{
			if (symbols.TryGetValue(name, out int index))
			{
				WriteByte(';');
				WriteLong(index);
				return;
			}
			// A new symbol gets the next index, counting from 0 as the reader does.
			symbols.Add(name, symbols.Count);
			WriteByte(':');
			WriteBytes(Encoding.UTF8.GetBytes(name));
		}

		private void WriteIVars(DataObjectBase value)
		{
			WriteLong(value.IVars.Count);
			foreach (var ivar in value.IVars)
			{
				WriteSymbol(ivar.Key);
				WriteValue(ivar.Value);
			}
		}

		private void WriteValue(Data data)
		{
			switch (data)
			{
			case null: WriteByte('0'); return;
			case DataBool b: WriteByte(b.Value ? 'T' : 'F'); return;
			// Fixnums outside -2^30..2^30-1 go on below and are registered as objects, as the
			// reader registers an 'l' value.
			case DataInt i when !i.IsBignum: WriteByte('i'); WriteLong(i.Value); return;
			case DataSymbol s: WriteSymbol(s.Name); return;
			}
			if (objects.TryGetValue(data, out int index))
			{
				WriteByte('@');
				WriteLong(index);
				return;
			}
			// Registered before the contents are written, in the same order in which DataReader
			// registers values.
			objects.Add(data, objects.Count);
			switch (data)
			{
			case DataInt big:
				WriteByte('l');
				WriteByte(big.Value < 0 ? '-' : '+');
				var magnitude = new List<byte>();
				for (ulong rest = (ulong)Math.Abs(big.Value); rest != 0; rest >>= 8)
					magnitude.Add((byte)rest);
				// Pads to an even number of bytes. For example, 2^30 is 00 00 00 40, four bytes,
				// so the length is 2.
				if (magnitude.Count % 2 != 0) magnitude.Add(0);
				WriteLong(magnitude.Count / 2);
				output.Write(magnitude.ToArray());
				break;
			case DataFloat f:
				WriteByte('f');
				WriteBytes(Encoding.ASCII.GetBytes(f.Text));
				break;
			case DataString str:
				// The 'I' wrapper is written only when the string has instance variables; a binary
				// string is a bare '"' value.
				if (str.IVars.Count > 0) WriteByte('I');
				WriteByte('"');
				WriteBytes(str.Contents);
				if (str.IVars.Count > 0) WriteIVars(str);
				break;
			case DataArray array:
				WriteByte('[');
				WriteLong(array.Properties.Count);
				foreach (Data item in array.Properties) WriteValue(item);
				break;
			case DataHash hash:
				WriteByte(hash.HasDefault ? '}' : '{');
				WriteLong(hash.Pairs.Count);
				foreach (var pair in hash.Pairs)
				{
					WriteValue(pair.Key);
					WriteValue(pair.Value);
				}
				if (hash.HasDefault) WriteValue(hash.Default);
				break;
			case DataObject obj:
				WriteByte('o');
				WriteSymbol(obj.ClassName);
				WriteIVars(obj);
				break;
			case DataUserDefined user:
				WriteByte('u');
				WriteSymbol(user.ClassName);
				WriteBytes(user.Contents);
				break;
			}
		}
	}

	/// <summary>
	/// A write-only stream that keeps nothing: it compares what is written with the original
	/// bytes and throws at the first difference. Close checks that nothing is missing.
	/// </summary>
	public class ReflexCheckStream : Stream
	{
		private readonly byte[] original;
		private readonly string name;
		private long position;

		public ReflexCheckStream(byte[] original, string name)
		{
			this.original = original;
			this.name = name;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Each byte is compared as it comes; writing past the original's end counts as a
			// difference.
			for (int i = 0; i < count; i++, position++)
				if (position >= original.Length || original[position] != buffer[offset + i])
					throw new InvalidDataException($"reflex check failed on {name}: differs from the original at offset {position}");
		}

		public override void Close()
		{
			// Fails when fewer bytes were written than the original holds.
			if (position != original.Length)
				throw new InvalidDataException($"reflex check failed on {name}: {position} bytes written, the original has {original.Length}");
			base.Close();
		}

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		/// <summary>
		/// Length is the number of bytes written so far.
		/// </summary>
		public override long Length => position;
		public override long Position { get => position; set => throw new NotSupportedException(); }
		public override void Flush() { }
		public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
