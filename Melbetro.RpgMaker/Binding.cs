using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Melbetro.RpgMaker
{
	/// <summary>
	/// Turns Marshal values into typed views: strings, integers and booleans by value, game
	/// classes and arrays as views over the raw data, so that a change through RawObject is what
	/// DataWriter then writes.
	/// </summary>
	public class RubyObjectBindingMap
	{
		public T Get<T>(Data data)
		{
			object value;
			if (typeof(T) == typeof(ScriptString)) value = Exts_Data.AsString(data);
			else if (typeof(T) == typeof(ScriptString?)) value = data == null ? null : Exts_Data.AsString(data);
			else if (typeof(T) == typeof(long)) value = ((DataInt)data).Value;
			else if (typeof(T) == typeof(bool)) value = ((DataBool)data).Value;
			else if (data == null) value = null;
			else
			{
				var view = (RubyRawObjectReference)Activator.CreateInstance(typeof(T));
				view.Bind(this, data);
				value = view;
			}
			return (T)value;
		}
	}

	public class RubyRawObjectReference
	{
		protected RubyObjectBindingMap Map { get; private set; }
		public Data RawObject { get; private set; }

		internal void Bind(RubyObjectBindingMap map, Data rawObject)
		{
			Map = map;
			RawObject = rawObject;
		}
	}

	/// <summary>
	/// A view over a Ruby object; its members read the instance variables of the same name.
	/// </summary>
	public class RubyObject : RubyRawObjectReference
	{
		public new DataObjectBase RawObject { get { return (DataObjectBase)base.RawObject; } }

		protected T Get<T>(string name) { return Map.Get<T>(RawObject.Get(name)); }
	}

	public class RubyArrayBinder<T> : RubyRawObjectReference, IEnumerable<T>
	{
		public new DataArray RawObject { get { return (DataArray)base.RawObject; } }
		public int Count { get { return RawObject.Properties.Count; } }
		public T this[int index] { get { return Map.Get<T>(RawObject.Get(index)); } }
		public T this[long index] { get { return this[(int)index]; } }

		public IEnumerable<KeyValuePair<long, T>> EnumerateWithIndex()
		{
			return this.Select((x, i) => new KeyValuePair<long, T>(i, x));
		}

		public IEnumerator<T> GetEnumerator() { return RawObject.Properties.Select(x => Map.Get<T>(x)).GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>
	/// A view over a hash with integer keys (MapInfos, a map's events).
	/// </summary>
	public class RubyIntHashBinder<T> : RubyRawObjectReference, IEnumerable<T>
	{
		public new DataHash RawObject { get { return (DataHash)base.RawObject; } }

		public IEnumerable<KeyValuePair<long, T>> EnumerateWithKeys()
		{
			return RawObject.Pairs.Select(x => new KeyValuePair<long, T>(((DataInt)x.Key).Value, Map.Get<T>(x.Value)));
		}

		public IEnumerator<T> GetEnumerator() { return EnumerateWithKeys().Select(x => x.Value).GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
