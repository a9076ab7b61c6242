/*
 * Checks the Marshal data reader and writer against files Ruby produced: exact round trips,
 * decoded values, command deduplication, a rename, and the stream that compares output with
 * expected bytes as it is written.
 */
using System.IO;
using System.Linq;
using System.Text;
using Melbetro;
using Melbetro.RpgMaker;
using Xunit;

namespace Tests
{
public class RubyDataTests
{
	private readonly RubyObjectBindingMap map = new RubyObjectBindingMap();
	
	private static Data Read(byte[] bytes) => DataReader.Read(new ByteSlice(bytes));
	
	[Fact]
	public void EveryDataFileWritesBackByteForByte()
	{
		foreach (var member in Sample.Members.Where(x => x.Key.StartsWith(@"Data\")))
			Assert.True(member.Value.SequenceEqual(Sample.Write(Read(member.Value))), member.Key);
	}
	
	[Fact]
	public void ValuesReadAsRubyWroteThem()
	{
		byte[] bytes = File.ReadAllBytes(Path.Combine(Sample.Folder, "SampleData", "Values.rvdata2"));
		var values = ((DataArray)Read(bytes)).Properties;
		// The integers sit in pairs on each side of points where Marshal changes the size or form
		// of its integer encoding.
		Assert.Equal(new long[] { 0, 122, 123, -123, -124, 255, 256, -256, -257, (1 << 30) - 1, 1 << 30, -(1 << 30), -(1L << 30) - 1 }, values.Take(13).Select(x => ((DataInt)x).Value));
		Assert.Equal(new[] { "-inf", "1e-5" }, values.Skip(13).Take(2).Select(x => ((DataFloat)x).Text));
		Assert.Equal(new string[] { null, "US-ASCII", "Shift_JIS" }, values.Skip(15).Take(3).Select(x => Exts_Data.AsString(x).Encoding));
		var hash = (DataHash)values[18];
		Assert.Equal(5, ((DataInt)hash.Default).Value);
		Assert.Equal("2.5", ((DataFloat)hash.Pairs.Single().Value).Text);
		Assert.Equal("a", ((DataSymbol)values[20]).Name);
		// Both entries must be one object, so a repeated reference reads back as the same
		// instance.
		Assert.Same(values[21], values[22]);
		Assert.Equal(bytes, Sample.Write(Read(bytes)));
	}
	
	[Fact]
	public void DeduplicateThenReduplicateGivesTheOriginalBytes()
	{
		byte[] original = Sample.DataFile("Map001");
		var data = Read(original);
		var mapData = map.Get<Map>(data);
		mapData.Deduplicate();
		// After Deduplicate code 505 is gone and 205 remains; Reduplicate must then restore the
		// file exactly.
		var codes = mapData.events.SelectMany(e => e.pages).SelectMany(p => p.list.AllCommands()).Select(c => c.code).ToList();
		Assert.Contains(205, codes);
		Assert.DoesNotContain(505, codes);
		mapData.Reduplicate();
		Assert.Equal(original, Sample.Write(data));
	}
	
	[Fact]
	public void NameSetThroughObjectToDataWritesWhatRubyWrites()
	{
		var data = Read(Sample.DataFile("Items"));
		// Item 1's name becomes a UTF-8 string with non-ASCII characters; the result must equal
		// the file Ruby wrote for the same rename.
		map.Get<RubyArrayBinder<Item>>(data)[1].RawObject.Set("name", RpgClassLoader.ObjectToData(new ScriptString("UTF-8", Encoding.UTF8.GetBytes("Élixir ✓"))));
		Assert.Equal(File.ReadAllBytes(Path.Combine(Sample.Folder, "SampleData", "Items_renamed.rvdata2")), Sample.Write(data));
	}
	
	[Fact]
	public void ReflexCheckStreamThrowsAtTheFirstDifferenceAndOnAShortWrite()
	{
		var stream = new ReflexCheckStream(new byte[] { 1, 2, 3 }, "X.rvdata2");
		stream.Write(new byte[] { 1, 2 }, 0, 2);
		// Closing after two of three expected bytes fails and names the file; the stream stays at
		// offset 2, so a wrong next byte reports that offset.
		Assert.Contains("X.rvdata2", Assert.Throws<InvalidDataException>(() => stream.Close()).Message);
		Assert.Contains("offset 2", Assert.Throws<InvalidDataException>(() => stream.Write(new byte[] { 9 }, 0, 1)).Message);
		stream = new ReflexCheckStream(new byte[] { 1 }, "X.rvdata2");
		// Writing past the one expected byte fails at offset 1, where the extra byte starts.
		Assert.Contains("offset 1", Assert.Throws<InvalidDataException>(() => stream.Write(new byte[] { 1, 1 }, 0, 2)).Message);
	}
}
}
