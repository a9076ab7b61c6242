/*
 * Runs GameSelector's and the Translator's Main in a fresh temporary folder made the current
 * directory, capturing what they print and checking the files they leave. Selecting a game writes
 * editable text under Script, and the Translator builds out from it, so the runs in a test follow
 * in that order; the Translator refuses to work before a game is selected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Melbetro.RpgMaker;
using Xunit;

namespace Tests
{
/// <summary>
/// The two programs as a user runs them, in a working folder (the current directory).
/// </summary>
public class ProgramTests : IDisposable
{
	/// <summary>
	/// Each test gets its own folder, as xUnit makes a new instance per test and Dispose deletes
	/// it.
	/// </summary>
	private readonly string work = Directory.CreateTempSubdirectory("ProgramTests").FullName;
	
	public ProgramTests() { Environment.CurrentDirectory = work; }
	
	public void Dispose()
	{
		// Moves off the folder first, since it is still the current directory when deletion
		// starts.
		Environment.CurrentDirectory = Path.GetTempPath();
		Directory.Delete(work, true);
	}
	
	/// <summary>
	/// Runs a Main and returns what it printed. Main ends waiting for a key, which throws here,
	/// input being redirected.
	/// </summary>
	private static string Run(Action<string[]> main, params string[] args)
	{
		var output = new StringWriter();
		var console = Console.Out;
		// Output is swapped back in finally so a failing assertion leaves later tests writing to
		// the real console.
		Console.SetOut(output);
		try
		{
			Assert.Throws<InvalidOperationException>(() => main(args));
		}
		finally
		{
			Console.SetOut(console);
		}
		// The prompt must be the last thing printed, showing Main reached its end.
		Assert.EndsWith("Press any key to continue" + Environment.NewLine, output.ToString());
		return output.ToString();
	}
	
	private static string[] Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(folder, x)).OrderBy(x => x, StringComparer.Ordinal).ToArray();
	
	private static void Edit(string file, string from, string to)
	{
		string path = Path.Combine("Script", file);
		File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
	}
	
	/// <summary>
	/// The data bytes with one short string replaced, as Marshal writes it: its length, then it.
	/// </summary>
	private static byte[] Patch(byte[] data, string from, string to)
	{
		// Example: "Potion" has 6 characters, so its prefix byte is 11 and the hex searched for is
		// 0B followed by the hex of its UTF-8 bytes; the test fails if that is not found.
		string String(string s) => Convert.ToHexString(new[] { (byte)(s.Length + 5) }.Concat(Encoding.UTF8.GetBytes(s)).ToArray());
		string hex = Convert.ToHexString(data);
		Assert.Contains(String(from), hex);
		return Convert.FromHexString(hex.Replace(String(from), String(to)));
	}
	
	[Fact]
	public void SelectTranslateAndTranslateAgain()
	{
		Run(GameSelector.Program.Main, Sample.Game);
		// Files returns ordinal-sorted relative paths, so this list must stay in that order.
		Assert.Equal(new[] { "Actors.txt", "Classes.txt", "CommonEvents/CommonEvent0001.txt", "Enemies.txt", "Items.txt", "MapInfos.txt", "Maps/Map001.txt", "Maps/Map002.txt",
			"Scripts/Script_00000000_Main.txt", "Scripts/Script_00000001_Window%002fHelp.txt", "Scripts/Script_00000002_.txt", "Scripts/Script_00000003_▼ Materials.txt",
			"Skills.txt", "States.txt", "System.txt", "Troops.txt", "game.ini" }, Files("Script"));
		Edit("Items.txt", "\"Potion\"", "\"Heiltrank\"");
		Edit("System.txt", "\"Fight\"", "\"Kampf\"");
		Edit("Maps/Map001.txt", "Welcome to the village.", "Willkommen im Dorf.");
		Edit("Troops.txt", "Slimes appear!", "Schleime!");
		Edit("Scripts/Script_00000000_Main.txt", "run", "run # patched");
		// A second selection refuses to overwrite Script/Items.txt and keeps the edit made to it.
		Assert.Contains("File already exists: Script/Items.txt", Run(GameSelector.Program.Main, Sample.Game));
		Assert.Contains("Heiltrank", File.ReadAllText("Script/Items.txt"));
		// With Classes.txt gone the Translator reports it can't build that file, yet the archive
		// keeps every member and Classes stays identical, as the loop below checks.
		File.Delete("Script/Classes.txt");
		
		Assert.Contains("(Can't build Classes.rvdata2)", Run(Melbetro.RpgMaker.Translator.Program.Main));
		var output = Sample.ArchiveMembers(File.ReadAllBytes("out/Game.rgss3a"));
		Assert.Equal(Sample.Members.Keys, output.Keys);
		Assert.Equal(Patch(Sample.DataFile("Items"), "Potion", "Heiltrank"), output[@"Data\Items.rvdata2"]);
		Assert.Equal(Patch(Sample.DataFile("System"), "Fight", "Kampf"), output[@"Data\System.rvdata2"]);
		Assert.Equal(Patch(Sample.DataFile("Map001"), "Welcome to the village.", "Willkommen im Dorf."), output[@"Data\Map001.rvdata2"]);
		Assert.Equal(Patch(Sample.DataFile("Troops"), "Slimes appear!", "Schleime!"), output[@"Data\Troops.rvdata2"]);
		var map = new RubyObjectBindingMap();
		var scripts = map.Get<RubyArrayBinder<Script>>(DataReader.Read(new ByteSlice(output[@"Data\Scripts.rvdata2"]))).Select(x => Encoding.UTF8.GetString(x.GetUncompressedSource()));
		var originalScripts = map.Get<RubyArrayBinder<Script>>(DataReader.Read(new ByteSlice(Sample.DataFile("Scripts")))).Select(x => Encoding.UTF8.GetString(x.GetUncompressedSource()));
		Assert.Equal(originalScripts.Select(x => x.Replace("run", "run # patched")), scripts);
		// Every member whose name contains none of the five edited names must be unchanged.
		foreach (var member in Sample.Members.Where(x => !new[] { "Items", "System", "Map001", "Troops", "Scripts" }.Any(x.Key.Contains)))
			Assert.True(member.Value.SequenceEqual(output[member.Key]), member.Key);
		Assert.Equal(File.ReadAllBytes(Path.Combine(Sample.Game, "Game.ini")), File.ReadAllBytes("out/Game.ini"));
		
		byte[] archive = File.ReadAllBytes("out/Game.rgss3a");
		// A run with nothing changed prints no Building line and leaves the archive bytes the
		// same.
		Assert.DoesNotContain("Building", Run(Melbetro.RpgMaker.Translator.Program.Main));
		Assert.Equal(archive, File.ReadAllBytes("out/Game.rgss3a"));
		
		// With FastTest the output holds only the five changed data files as loose files, without
		// archive or Game.ini, and Items matches the member built into the full archive.
		File.AppendAllText("settings.ini", "FastTest=true\n");
		Directory.Delete("out", true);
		Run(Melbetro.RpgMaker.Translator.Program.Main);
		Assert.Equal(new[] { "Data/Items.rvdata2", "Data/Map001.rvdata2", "Data/Scripts.rvdata2", "Data/System.rvdata2", "Data/Troops.rvdata2" }, Files("out"));
		Assert.Equal(output[@"Data\Items.rvdata2"], File.ReadAllBytes("out/Data/Items.rvdata2"));
	}
	
	[Fact]
	public void TranslatorWithoutASelectedGameAsksForGameSelector()
	{
		Assert.Contains("Error: You need to run GameSelector before running Translator.", Run(Melbetro.RpgMaker.Translator.Program.Main));
		File.WriteAllText("settings.ini", "FastTest=true\n");
		// A settings.ini holding only FastTest still counts as no game selected, and neither run
		// creates out.
		Assert.Contains("Error: You need to run GameSelector before running Translator.", Run(Melbetro.RpgMaker.Translator.Program.Main));
		Assert.False(Directory.Exists("out"));
	}
}
}
