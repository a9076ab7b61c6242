/*
 * Checks that event command lists survive being written as command text and parsed back, that
 * string literals keep every character, and that bad lines raise errors naming file and line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melbetro.RpgMaker;
using Xunit;

namespace Tests
{
public class CommandTextTests
{
	private readonly RubyObjectBindingMap map = new RubyObjectBindingMap();
	
	/// <summary>
	/// Chooses by file name: names starting with Map give each event page's list, Troops each troop
	/// page's list, anything else common events; null array entries are skipped.
	/// </summary>
	private IEnumerable<EventCommandList> Lists(string name, Data data)
	{
		if (name.StartsWith("Map")) return map.Get<Map>(data).events.SelectMany(e => e.pages).Select(p => p.list);
		if (name == "Troops") return map.Get<RubyArrayBinder<Troop>>(data).Where(t => t != null).SelectMany(t => t.pages).Select(p => p.list);
		return map.Get<RubyArrayBinder<CommonEvent>>(data).Where(e => e != null).Select(e => e.list);
	}
	
	[Fact]
	public void EveryCommandListWrittenAndReadBackGivesTheSameBytes()
	{
		foreach (string name in new[] { "Map001", "Map002", "Troops", "CommonEvents" })
		{
			byte[] original = Sample.DataFile(name);
			var data = DataReader.Read(new ByteSlice(original));
			foreach (var list in Lists(name, data).ToList())
			{
				// Deduplicate runs before writing and Reduplicate after the parsed commands
				// replace the old ones, so the file matches byte for byte only if that pair undoes
				// itself around the text round trip.
				list.Deduplicate();
				var writer = new CommandTextWriter(map);
				writer.WithIndent(() =>
				{
					foreach (var command in list.AllCommands())
					{
						writer.StartLine();
						writer.WriteScript(command);
						writer.EndLine();
					}
				});
				var commands = new List<DataObject>();
				ParseHelper.Run(writer.lines, name, ParseHelper.ParseEventCommand(new CommandTextReader(map), 1, commands, null));
				list.commands.RawObject.Properties.Clear();
				commands.ForEach(list.commands.RawObject.Append);
				list.Reduplicate();
			}
			Assert.True(original.SequenceEqual(Sample.Write(data)), name);
		}
	}
	
	[Fact]
	public void StringsComeBackUnchanged()
	{
		// Holds a quote, a backslash, a // that must not start a comment, CR LF, a tab, a control
		// character and a non-ASCII mark.
		string text = "He said \"hi\\\" // not a comment\r\nnext\tline \u0001 ✓";
		var writer = new CommandTextWriter(map);
		writer.StartLine();
		writer.WriteScriptParam(new ScriptString("UTF-8", Encoding.UTF8.GetBytes(text)));
		writer.Add(" ");
		writer.WriteScriptParam(new ScriptString(null, Encoding.UTF8.GetBytes(text)));
		writer.Add(" // a comment");
		writer.EndLine();
		var tokens = CommandTextReader.TokenizeLines(writer.lines).Single().Tokens;
		// A string with no encoding comes out as the identifier binary before its literal, giving
		// three tokens; the trailing comment gives none.
		Assert.Equal(new[] { text, "binary", text }, tokens.Select(x => x.Content));
		Assert.Equal(new[] { CommandTextReader.TokenType.StringLit, CommandTextReader.TokenType.Identifier, CommandTextReader.TokenType.StringLit }, tokens.Select(x => x.Type));
	}
	
	[Fact]
	public void AMalformedLineThrowsParseFailExceptionNamingItsLine()
	{
		foreach (string bad in new[] { "401 \"no end", "401 \"a\" \"b\"", "401 [1, 2", "x 1", "250 RPG::SE{name \"a\"}" })
		{
			var lines = new List<string> { "101 \"\", 0", "", bad };
			var e = Assert.Throws<ParseFailException>(() => ParseHelper.Run(lines, "Test.txt", ParseHelper.ParseEventCommand(new CommandTextReader(map), 0, new List<DataObject>(), null)));
			Assert.StartsWith("Test.txt line 3:", e.Message);
		}
	}
}
}
