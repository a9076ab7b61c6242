# Writes tests/SampleGame and tests/SampleData (same bytes on every run).
require "zlib"
require "fileutils"

class Tone # also Color: 4 doubles (red, green, blue, gray or alpha)
	def initialize(*v) @v = v end
	def _dump(_) @v.pack("E4") end
	def self._load(s) new(*s.unpack("E4")) end
end
class Color < Tone; end

class Table # int32 dims, x, y, z, count; then count int16 values
	def initialize(x, y, z, v = [0] * (x * y * z)) @h, @v = [3, x, y, z, v.size], v end
	def _dump(_) @h.pack("l5") + @v.pack("s*") end
	def self._load(s) h = s.unpack("l5"); new(*h[1, 3], s[20..].unpack("s*")) end
end

# A class a line (indented lines go on): Name[<Parent], then the ivars it adds to
# the parent's, in Marshal's order; new(*args) sets them, omitted ones take =defaults.
module RPG; end
CLASSES = <<~S
	BaseItem id name="" icon_index=0 description="" features=[] note=""
	Actor<BaseItem nickname class_id=1 initial_level=1
	Class<BaseItem exp_params=[30,20,30,30]
	UsableItem<BaseItem scope speed
	Skill<UsableItem stype_id mp_cost message1 message2
	Item<UsableItem itype_id price consumable=true
	EquipItem<BaseItem price etype_id params=[0]*8
	Weapon<EquipItem wtype_id=1
	Armor<EquipItem atype_id=1
	Enemy<BaseItem battler_name exp gold exp_rate=1.0
	State<BaseItem restriction message1 message2 message3 message4
	EventCommand code indent parameters
	MoveCommand code parameters=[]
	MoveRoute repeat skippable wait list
	AudioFile name="" volume=100 pitch=100
	BGM<AudioFile
	SE<AudioFile
	Troop id name members pages
	Troop::Page condition span list
	Troop::Page::Condition turn_ending=false turn_valid=false turn_a=0 turn_b=0
	CommonEvent id name trigger switch_id list
	MapInfo name parent_id order expanded=false scroll_x=0 scroll_y=0
	Map display_name tileset_id width height bgm data events
	Event id name x y pages
	Event::Page condition move_type trigger list
	Event::Page::Condition switch1_valid=false switch2_valid=false variable_valid=false
		self_switch_valid=false item_valid=false actor_valid=false switch1_id=1 switch2_id=1
		variable_id=1 variable_value=0 self_switch_ch="A" item_id=1 actor_id=1
	System game_title version_id currency_unit elements skill_types weapon_types armor_types
		switches variables terms title_bgm window_tone start_map_id
	System::Terms basic params etypes commands
S
CLASSES.gsub(/\n\s+/, " ").each_line do |line|
	head, *ivars = line.split
	path, parent = head.split("<")
	outer, _, name = "RPG::#{path}".rpartition("::")
	sup = parent ? RPG.const_get(parent) : Object
	f = sup.instance_variable_get(:@ivars).to_a + ivars.map { |i| i.split("=") }
	Object.const_get(outer).const_set(name, Class.new(sup) {
		@ivars = f
		attr_accessor(*f.map(&:first))
		define_method(:initialize) do |*a|
			f.each_with_index { |(n, d), i| instance_variable_set("@#{n}", a.fetch(i) { eval(d.to_s) }) }
		end
	})
end
include RPG

def cmd(code, *params, indent: 0) EventCommand.new(code, indent, params) end
def talk(*lines) [cmd(101, "", 0, 0, 2), *lines.map { |l| cmd(401, l) }, cmd(0)] end
def tpage(list) Troop::Page.new(Troop::Page::Condition.new, 0, list) end
def page(list, *valid) # valid: e.g. "switch1" sets @switch1_valid
	c = Event::Page::Condition.new
	valid.each { |v| c.send("#{v}_valid=", true) }
	Event::Page.new(c, 0, 0, list)
end

mc = [1, 4, 0].map { |c| MoveCommand.new(c) }
list = [cmd(101, "Actor1", 0, 0, 2), cmd(401, "Welcome to the village."),
	cmd(401, "He said \"hi\" \\C[2]there\\C[0]."), cmd(102, ["Yes", "No"], 2),
	cmd(402, 0, "Yes"), cmd(401, "Good.", indent: 1), cmd(0, indent: 1), cmd(402, 1, "No"), cmd(0, indent: 1), cmd(404),
	cmd(205, -1, MoveRoute.new(false, false, true, mc)), cmd(505, mc[0]), cmd(505, mc[1]),
	cmd(223, Tone.new(-68.0, -68.0, 0.0, 68.0), 60, true), cmd(236, :rain, 5, 60, false),
	cmd(250, SE.new("Cursor1", 80, 100)), cmd(0)]

d = {
	Actors: [nil, Actor.new(1, "Eric", 0, "A brave youth.\nFrom the village.", [], "<note tag>", "勇者"),
		Actor.new(2, "Natalie", 3, "Calm.", [], "", "Sage", 2)],
	Classes: [nil, RPG::Class.new(1, "Soldier", 0, "Fights up front.", [], "<class>"), RPG::Class.new(2, "Mage")],
	Skills: [nil, Skill.new(1, "Fire", 0, "Burns a foe.", [], "<fire>", 1, 0.1, 1, 5, " casts Fire!", ""),
		Skill.new(2, "Guard", 9, "", [], "", 11, 100.0, 1, 0, " guards.", "It holds!")],
	Items: [nil, Item.new(1, "Potion", 0, "Restores 50 HP.\nA small bottle.", [], "<heal>", 7, 0, 1, 50),
		Item.new(2, "Old Key", 5, "Opens a door.", [], "", 0, 0, 2, 0, false)],
	Weapons: [nil, Weapon.new(1, "Sword", 0, "A plain blade.", [], "", 100, 0)],
	Armors: [nil, Armor.new(1, "Vest", 0, "Light armor.", [], "<light>", 80, 3)],
	Enemies: [nil, Enemy.new(1, "Slime", 0, "A blob.", [], "<boss>", "Slime", 3, 2),
		Enemy.new(2, "Bat", 0, "", [], "", "Bat", 5, 4, 1.5)],
	Troops: [nil, Troop.new(1, "Slime x2", [], [tpage(talk("Slimes appear!"))]),
		Troop.new(2, "Bats", [], [tpage([cmd(0)])])],
	States: [nil, State.new(1, "Knockout", 0, "", [], "<death>", 4, " falls!", " dies!", "", " gets up!"),
		State.new(2, "Poison", 2, "Loses HP.", [], "", 0, " is poisoned!", " is hit!", " feels sick.", " is cured!")],
	System: System.new("Sample Quest", 3_000_000_000, "G", ["", "Fire", "Ice"], ["", "Magic"], ["", "Sword"],
		["", "Light"], [nil, "Door open", ""], [nil, "Gold count", ""],
		System::Terms.new(%w[Level Lv HP HP MP MP TP TP],
			"Max HP,Max MP,Attack,Defense,M.Attack,M.Defense,Agility,Luck".split(","), %w[Weapon Shield Head Body Accessory],
			("Fight,Escape,Attack,Guard,Items,Skills,Equip,Status,Sort,Save,Quit,Party,Weapons,Armors," \
				"Key Items,Change,Best,Clear,New Game,Continue,Exit,To Title,Cancel").split(",")),
		BGM.new("Theme1"), Tone.new(-34.0, 0.0, 68.0, 0.0), 1),
	MapInfos: { 1 => MapInfo.new("Town", 0, 1), 2 => MapInfo.new("Cave", 1, 2) },
	CommonEvents: [nil, CommonEvent.new(1, "Heal all", 0, 1, [*talk("Everyone feels better.")[0, 2],
		cmd(355, "$game_party.members.each { |a| a.recover_all }"), cmd(655, "p \"done\""), cmd(0)]),
		CommonEvent.new(2, "Unused", 0, 1, [cmd(0)])],
	Scripts: [[10001, "Main", "rgss_main { SceneManager.run }\n"], [10002, "Window/Help", "class A\nend\n"],
		[10003, "", ""], [10004, "▼ Materials", "# Add-ons\n"]].map { |i, n, s| [i, n, Zlib::Deflate.deflate(s)] },
	Map001: Map.new("Village", 1, 3, 2, BGM.new("Town"), Table.new(3, 2, 1, [1, 2, 0, 0, 5, 6]),
		{ 1 => Event.new(1, "Elder", 1, 1, [page(list, "switch1"), page(talk("Thanks again!"), "self_switch")]),
			2 => Event.new(2, "Girl", 2, 0, [page(talk("Nice weather."))]) }),
	Map002: Map.new("", 1, 3, 2, BGM.new, Table.new(3, 2, 1),
		{ 1 => Event.new(1, "Sign", 0, 1, [page(talk("It is dark here."))]) })
}

# XOR as uint32 LE words (a short last word uses the low key bytes); step: key = key*7+3
def xor(s, key, step = true)
	s = s.b
	w = (s + "\0" * (-s.size % 4)).unpack("V*")
	w.map { |x| y = x ^ key; key = (key * 7 + 3) % 2**32 if step; y }.pack("V*")[0, s.size]
end

files = d.map { |k, v| ["Data\\#{k}.rvdata2", Marshal.dump(v)] } << ["Graphics\\System\\Window.png", "FAKE-IMG\0\1\2"]
seed = 0x1234ABCD
key = (seed * 9 + 3) % 2**32
rng = Random.new(7)
off = 12 + files.sum { |n, _| 16 + n.size } + 16 # start of data
table, body = "".b, "".b
files.each do |name, data|
	fkey = rng.rand(2**32)
	table << xor([off, data.bytesize, fkey, name.size].pack("V4") + name, key, false)
	body << xor(data, fkey)
	off += data.bytesize
end
table << xor("\0" * 16, key, false)

Dir.chdir(__dir__)
FileUtils.mkdir_p(%w[SampleGame/Movies SampleData])
File.binwrite("SampleGame/Game.rgss3a", "RGSSAD\0\3".b + [seed].pack("V") + table + body)
File.binwrite("SampleGame/Game.ini", "[Game]\r\nRTP=Standard\r\nLibrary=System\\RGSS300.dll\r\n" \
	"Scripts=Data\\Scripts.rvdata2\r\nTitle=Sample Quest\r\n")
File.binwrite("SampleGame/Movies/Intro.txt", "Intro movie placeholder.\n")
d[:Items][1].name = "Élixir ✓"
File.binwrite("SampleData/Items_renamed.rvdata2", Marshal.dump(d[:Items]))
# Edge cases of the format, for the reader and writer tests
h, s = Hash.new(5), "shared"
h[1] = 2.5
File.binwrite("SampleData/Values.rvdata2", Marshal.dump([0, 122, 123, -123, -124, 255, 256, -256, -257, 2**30 - 1,
	2**30, -2**30, -2**30 - 1, -1.0 / 0, 1e-5, "\xff".b, "a".encode("US-ASCII"), "あ".encode("Shift_JIS"), h, :a, :a, s, s]))
