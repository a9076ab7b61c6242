using System;
using System.Collections.Generic;
using System.Linq;

namespace Melbetro.RpgMaker
{
	/// <summary>
	/// A Ruby Marshal value. Ruby's nil is a C# null; every other value is one of the classes below.
	/// The same C# object appearing twice in a tree is what Marshal writes as an object link.
	/// </summary>
	public abstract class Data
	{
	}

	public sealed class DataBool : Data
	{
		public static readonly DataBool True = new DataBool(), False = new DataBool();
		public bool Value { get { return this == True; } }
	}

	/// <summary>
	/// An integer; Marshal writes it as a fixnum or, outside -2^30..2^30-1, as a bignum.
	/// </summary>
	public sealed class DataInt : Data
	{
		public readonly long Value;
		public DataInt(long value) { Value = value; }
		public bool IsBignum { get { return Value < -(1L << 30) || Value >= (1L << 30); } }
	}

	/// <summary>
	/// A float, kept as the text Marshal wrote for it ("1.5", "inf", "nan").
	/// </summary>
	public sealed class DataFloat : Data
	{
		public readonly string Text;
		public DataFloat(string text) { Text = text; }
	}

	public sealed class DataSymbol : Data
	{
		public readonly string Name;
		public DataSymbol(string name) { Name = name; }
	}

	/// <summary>
	/// A value with instance variables, kept in their order. Names are the symbols as Marshal
	/// writes them: "@name" for an object's, "E" or "encoding" for a string's.
	/// </summary>
	public abstract class DataObjectBase : Data
	{
		public readonly List<KeyValuePair<string, Data>> IVars = new List<KeyValuePair<string, Data>>();

		public Data Get(string name)
		{
			return IVars.FirstOrDefault(x => x.Key == "@" + name).Value;
		}

		public void Set(string name, Data value)
		{
			int index = IVars.FindIndex(x => x.Key == "@" + name);
			if (index >= 0) IVars[index] = new KeyValuePair<string, Data>("@" + name, value);
			else IVars.Add(new KeyValuePair<string, Data>("@" + name, value));
		}
	}

	/// <summary>
	/// An object of a Ruby class (Marshal's 'o').
	/// </summary>
	public sealed class DataObject : DataObjectBase
	{
		public readonly string ClassName;
		public DataObject(string className) { ClassName = className; }
	}

	/// <summary>
	/// A string: its bytes, and its encoding as instance variables (none for a binary string).
	/// </summary>
	public sealed class DataString : DataObjectBase
	{
		public byte[] Contents;
		public DataString(byte[] contents) { Contents = contents; }
	}

	/// <summary>
	/// A value of a class with its own _dump (Table, Tone, Color): the class name and the bytes.
	/// </summary>
	public sealed class DataUserDefined : Data
	{
		public readonly string ClassName;
		public readonly byte[] Contents;
		public DataUserDefined(string className, byte[] contents) { ClassName = className; Contents = contents; }
	}

	public sealed class DataArray : Data
	{
		public readonly List<Data> Properties = new List<Data>();

		public Data Get(int index) { return Properties[index]; }
		public void Set(int index, Data value) { Properties[index] = value; }
		public void Append(Data value) { Properties.Add(value); }
	}

	public sealed class DataHash : Data
	{
		public readonly List<KeyValuePair<Data, Data>> Pairs = new List<KeyValuePair<Data, Data>>();
		public bool HasDefault;
		public Data Default;

		public DataObjectBase Get(long key)
		{
			return (DataObjectBase)Pairs.First(x => x.Key is DataInt i && i.Value == key).Value;
		}
	}
}
