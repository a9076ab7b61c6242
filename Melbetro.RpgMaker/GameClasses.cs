/*
 * Gives typed views of RPG Maker database, map, event and system objects, and reshapes event
 * command lists around move routes. Each property reads the instance variable of the same name
 * through the binding map on every access, so nothing is cached and changes to the raw objects
 * show at once. Deduplicate removes the 505 entries after each 205 command, and Reduplicate
 * rebuilds them from that command's route. The Map methods and Exts_EventLists run either one over
 * every command list of a map's events, of the troops' pages or of the common events.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melbetro.RpgMaker
{
	/// <summary>
	/// What the database objects share (RPG::BaseItem's instance variables).
	/// </summary>
	public class BaseItem : RubyObject
	{
		/// <summary>
		/// Reading a long or bool casts the raw value to DataInt or DataBool, so a missing or
		/// differently typed instance variable throws rather than giving a default.
		/// </summary>
		public long id { get { return Get<long>("id"); } }
		public ScriptString name { get { return Get<ScriptString>("name"); } }
		public ScriptString description { get { return Get<ScriptString>("description"); } }
		public ScriptString note { get { return Get<ScriptString>("note"); } }
	}

	public class Actor : BaseItem
	{
		public ScriptString nickname { get { return Get<ScriptString>("nickname"); } }
	}

	/// <summary>
	/// These add nothing to BaseItem's properties.
	/// </summary>
	public class Class : BaseItem { }
	public class Item : BaseItem { }
	public class Weapon : BaseItem { }
	public class Armor : BaseItem { }
	public class Enemy : BaseItem { }

	public class Skill : BaseItem
	{
		public ScriptString message1 { get { return Get<ScriptString>("message1"); } }
		public ScriptString message2 { get { return Get<ScriptString>("message2"); } }
	}

	public class State : BaseItem
	{
		public ScriptString message1 { get { return Get<ScriptString>("message1"); } }
		public ScriptString message2 { get { return Get<ScriptString>("message2"); } }
		public ScriptString message3 { get { return Get<ScriptString>("message3"); } }
		public ScriptString message4 { get { return Get<ScriptString>("message4"); } }
	}

	public class MapInfo : RubyObject
	{
		public ScriptString name { get { return Get<ScriptString>("name"); } }
	}

	public class Troop : RubyObject
	{
		public long id { get { return Get<long>("id"); } }
		public ScriptString name { get { return Get<ScriptString>("name"); } }
		/// <summary>
		/// Each access returns a fresh array view over the same raw pages array.
		/// </summary>
		public RubyArrayBinder<TroopPage> pages { get { return Get<RubyArrayBinder<TroopPage>>("pages"); } }
	}

	public class TroopPage : RubyObject
	{
		/// <summary>
		/// The list instance variable is itself the array of commands; EventCommandList views it.
		/// </summary>
		public EventCommandList list { get { return Get<EventCommandList>("list"); } }
	}

	public class CommonEvent : RubyObject
	{
		public long id { get { return Get<long>("id"); } }
		public ScriptString name { get { return Get<ScriptString>("name"); } }
		public EventCommandList list { get { return Get<EventCommandList>("list"); } }
	}

	public class Map : RubyObject
	{
		public ScriptString display_name { get { return Get<ScriptString>("display_name"); } }
		public RubyIntHashBinder<Event> events { get { return Get<RubyIntHashBinder<Event>>("events"); } }

		/// <summary>
		/// Goes through every event in the hash, every page of each event and that page's list;
		/// null entries are not filtered out here.
		/// </summary>
		private IEnumerable<EventCommandList> Lists() { return events.SelectMany(e => e.pages).Select(p => p.list); }
		public void Deduplicate() { foreach (var list in Lists()) list.Deduplicate(); }
		public void Reduplicate() { foreach (var list in Lists()) list.Reduplicate(); }
	}

	public class Event : RubyObject
	{
		public long id { get { return Get<long>("id"); } }
		public RubyArrayBinder<EventPage> pages { get { return Get<RubyArrayBinder<EventPage>>("pages"); } }
	}

	/// <summary>
	/// Inherits list from TroopPage and adds the page's condition.
	/// </summary>
	public class EventPage : TroopPage
	{
		public EventPageCondition condition { get { return Get<EventPageCondition>("condition"); } }
	}

	public class EventPageCondition : RubyObject
	{
		public bool switch1_valid { get { return Get<bool>("switch1_valid"); } }
		public bool switch2_valid { get { return Get<bool>("switch2_valid"); } }
		public bool variable_valid { get { return Get<bool>("variable_valid"); } }
		public bool self_switch_valid { get { return Get<bool>("self_switch_valid"); } }
		public bool item_valid { get { return Get<bool>("item_valid"); } }
		public bool actor_valid { get { return Get<bool>("actor_valid"); } }
		public long switch1_id { get { return Get<long>("switch1_id"); } }
		public long switch2_id { get { return Get<long>("switch2_id"); } }
		public long variable_id { get { return Get<long>("variable_id"); } }
		public long variable_value { get { return Get<long>("variable_value"); } }
		public ScriptString self_switch_ch { get { return Get<ScriptString>("self_switch_ch"); } }
		public long item_id { get { return Get<long>("item_id"); } }
		public long actor_id { get { return Get<long>("actor_id"); } }
	}

	public class SystemData : RubyObject
	{
		public ScriptString game_title { get { return Get<ScriptString>("game_title"); } }
		public ScriptString currency_unit { get { return Get<ScriptString>("currency_unit"); } }
		public RubyArrayBinder<ScriptString> elements { get { return Get<RubyArrayBinder<ScriptString>>("elements"); } }
		public RubyArrayBinder<ScriptString> skill_types { get { return Get<RubyArrayBinder<ScriptString>>("skill_types"); } }
		public RubyArrayBinder<ScriptString> weapon_types { get { return Get<RubyArrayBinder<ScriptString>>("weapon_types"); } }
		public RubyArrayBinder<ScriptString> armor_types { get { return Get<RubyArrayBinder<ScriptString>>("armor_types"); } }
		/// <summary>
		/// Read as ScriptString? so that nil entries come back as null.
		/// </summary>
		public RubyArrayBinder<ScriptString?> switches { get { return Get<RubyArrayBinder<ScriptString?>>("switches"); } }
		public RubyArrayBinder<ScriptString?> variables { get { return Get<RubyArrayBinder<ScriptString?>>("variables"); } }
		public SystemTerms terms { get { return Get<SystemTerms>("terms"); } }
	}

	public class SystemTerms : RubyObject
	{
		public RubyArrayBinder<ScriptString> basic { get { return Get<RubyArrayBinder<ScriptString>>("basic"); } }
		/// <summary>
		/// The instance variable is named params; the property name has a trailing underscore
		/// because params is a C# keyword.
		/// </summary>
		public RubyArrayBinder<ScriptString> params_ { get { return Get<RubyArrayBinder<ScriptString>>("params"); } }
		public RubyArrayBinder<ScriptString> etypes { get { return Get<RubyArrayBinder<ScriptString>>("etypes"); } }
		public RubyArrayBinder<ScriptString> commands { get { return Get<RubyArrayBinder<ScriptString>>("commands"); } }
	}

	/// <summary>
	/// One entry of Scripts.rvdata2: the array [id, name, zlib-deflated source].
	/// </summary>
	public class Script : RubyRawObjectReference
	{
		/// <summary>
		/// The entry is an array whose element 1 is the name and element 2 the compressed source;
		/// element 0 is not read here.
		/// </summary>
		public ScriptString Name { get { return Exts_Data.AsString(((DataArray)RawObject).Get(1)); } }
		public DataString CompressedSource { get { return (DataString)((DataArray)RawObject).Get(2); } }
		/// <summary>
		/// Inflates the bytes again on every call; nothing is kept.
		/// </summary>
		public byte[] GetUncompressedSource() { return Zlib.Decompress(CompressedSource.Contents); }
	}

	public class EventCommandBase : RubyObject
	{
		public long code { get { return Get<long>("code"); } }
		public long indent { get { return Get<long>("indent"); } }
		/// <summary>
		/// Returned as the raw DataArray, so CommandTextWriter walks the raw values rather than
		/// typed views.
		/// </summary>
		public DataArray parameters { get { return (DataArray)RawObject.Get("parameters"); } }
	}

	/// <summary>
	/// A page's or common event's list of RPG::EventCommand.
	/// </summary>
	public class EventCommandList : RubyRawObjectReference
	{
		/// <summary>
		/// Map here is the binding map inherited from RubyRawObjectReference, not the Map class.
		/// The list's own raw array is viewed as an array of commands.
		/// </summary>
		public RubyArrayBinder<EventCommandBase> commands { get { return Map.Get<RubyArrayBinder<EventCommandBase>>(RawObject); } }

		public IEnumerable<EventCommandBase> AllCommands() { return commands; }

		/// <summary>
		/// Drops the 505 lines after each Set Move Route (205): they repeat the route's own move
		/// commands.
		/// </summary>
		public void Deduplicate()
		{
			// Edits the raw array in place, so the shortened list is what gets written. For
			// example, the codes 205, 505, 505, 0 become 205, 0.
			var list = commands.RawObject.Properties;
			for (int i = 0; i < list.Count; i++)
				if (Code(list[i]) == 205)
					while (i + 1 < list.Count && Code(list[i + 1]) == 505)
						list.RemoveAt(i + 1);
		}

		/// <summary>
		/// Puts the 505 lines back after each 205: one per move command of its route but the last,
		/// holding that very move command, with the 205's instance variables in its order.
		/// </summary>
		public void Reduplicate()
		{
			var list = commands.RawObject.Properties;
			for (int i = 0; i < list.Count; i++)
			{
				if (Code(list[i]) != 205) continue;
				var command = (DataObject)list[i];
				// Element 1 of the 205's parameters is the route object, and the route's list
				// holds its move commands.
				var route = (DataObject)((DataArray)command.Get("parameters")).Get(1);
				var moves = ((DataArray)route.Get("list")).Properties;
				// A route of three moves gives two 505 entries, holding the first and second
				// moves; the last move never gets one.
				for (int m = 0; m < moves.Count - 1; m++)
				{
					var copy = new DataObject(command.ClassName);
					var parameters = new DataArray();
					// The 505 holds the very move object from the route, so DataWriter writes it
					// again as a link to that object.
					parameters.Append(moves[m]);
					// Copies the 205's instance variables in order, keeping indent and any others
					// but replacing code with 505 and parameters with the one-move array.
					foreach (var ivar in command.IVars)
						copy.IVars.Add(new KeyValuePair<string, Data>(ivar.Key, ivar.Key == "@code" ? new DataInt(505) : ivar.Key == "@parameters" ? parameters : ivar.Value));
					// ++i places each copy after the previous one and moves the loop past it, so
					// the new 505 entries are not looked at again.
					list.Insert(++i, copy);
				}
			}
		}

		/// <summary>
		/// Takes every entry to be a DataObject with an integer code.
		/// </summary>
		private static long Code(Data command) { return ((DataInt)((DataObject)command).Get("code")).Value; }
	}

	public static class Exts_EventLists
	{
		public static void Deduplicate(this RubyArrayBinder<Troop> troops) { foreach (var list in Lists(troops)) list.Deduplicate(); }
		public static void Reduplicate(this RubyArrayBinder<Troop> troops) { foreach (var list in Lists(troops)) list.Reduplicate(); }
		/// <summary>
		/// Null entries in the common event array are skipped.
		/// </summary>
		public static void Deduplicate(this RubyArrayBinder<CommonEvent> events) { foreach (var e in events.Where(x => x != null)) e.list.Deduplicate(); }
		public static void Reduplicate(this RubyArrayBinder<CommonEvent> events) { foreach (var e in events.Where(x => x != null)) e.list.Reduplicate(); }

		private static IEnumerable<EventCommandList> Lists(RubyArrayBinder<Troop> troops)
		{
			// Null troops are skipped; the pages of the remaining troops are not checked for null.
			return troops.Where(x => x != null).SelectMany(t => t.pages).Select(p => p.list);
		}
	}
}
