using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Melbetro.RpgMaker;

namespace Melbetro.RpgMaker
{
	/// <summary>
	/// A Ruby string as bytes and the name of its encoding ("UTF-8"; null for a binary string).
	/// </summary>
	public struct ScriptString
	{
		public readonly string Encoding;
		public readonly byte[] Bytes;

		public ScriptString(string encoding, byte[] bytes)
		{
			Encoding = encoding;
			Bytes = bytes;
		}

		public bool IsNull() { return Bytes == null; }
		public bool IsNullOrEmpty() { return Bytes == null || Bytes.Length == 0; }
		public override string ToString() { return Bytes == null ? "" : System.Text.Encoding.UTF8.GetString(Bytes); }
	}

	public static class RpgClassLoader
	{
		/// <summary>
		/// The Marshal value Ruby writes for a C# value: a ScriptString becomes a string whose
		/// encoding is written as Ruby writes it (E true for UTF-8, E false for US-ASCII, none for
		/// binary).
		/// </summary>
		public static Data ObjectToData(object value)
		{
			switch (value)
			{
			case ScriptString s when s.IsNull(): return null;
			case ScriptString s:
				var ret = new DataString(s.Bytes);
				if (s.Encoding == "UTF-8" || s.Encoding == "US-ASCII")
					ret.IVars.Add(new KeyValuePair<string, Data>("E", s.Encoding == "UTF-8" ? DataBool.True : DataBool.False));
				else if (s.Encoding != null)
					ret.IVars.Add(new KeyValuePair<string, Data>("encoding", new DataString(System.Text.Encoding.ASCII.GetBytes(s.Encoding))));
				return ret;
			default: throw new ArgumentException($"no Marshal value for {value}");
			}
		}
	}

	public static class Zlib
	{
		public static byte[] Compress(byte[] data)
		{
			var output = new MemoryStream();
			using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
				zlib.Write(data, 0, data.Length);
			return output.ToArray();
		}

		public static byte[] Decompress(byte[] data)
		{
			var output = new MemoryStream();
			using (var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
				zlib.CopyTo(output);
			return output.ToArray();
		}
	}
}

namespace Melbetro
{
	public static class Exts_Data
	{
		/// <summary>
		/// The string a Marshal value holds, with its encoding; nil gives a null ScriptString.
		/// </summary>
		public static ScriptString AsString(Data data)
		{
			if (data == null) return default(ScriptString);
			var str = (DataString)data;
			string encoding = null;
			foreach (var ivar in str.IVars)
				if (ivar.Key == "E") encoding = ((DataBool)ivar.Value).Value ? "UTF-8" : "US-ASCII";
				else if (ivar.Key == "encoding") encoding = AsString(ivar.Value).ToString();
			return new ScriptString(encoding, str.Contents);
		}
	}

	public static class Exts_String
	{
		public static string F(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}
	}

	public static class Exts_Dictionary
	{
		public static V GetOrAddNew<K, V>(this Dictionary<K, V> dict, K key) where V : new()
		{
			if (!dict.TryGetValue(key, out V value))
				dict.Add(key, value = new V());
			return value;
		}
	}
}

namespace Melbetro.Extensions
{
	public static class Initialize
	{
		/// <summary>
		/// Runs a program's body; an exception ends it with its message on the console.
		/// </summary>
		public static void Init(string[] args, Action body)
		{
			try
			{
				body();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
	}
}
