/*
 * Turns event commands into the text lines of the script files and reads those lines back into
 * Marshal values. CommandTextWriter builds lines in its public list: StartLine opens a line at the
 * current indent, Add appends to it, EndLine stores it, and WriteScript appends one command's code
 * and parameters to the open line. On the way back, Tokenize splits a line into its leading tabs
 * and its tokens. ParseHelper's parsers each handle one line and return the parser for the next,
 * routing lines by indent until ParseCommand turns a command line into an RPG::EventCommand
 * object. Errors carry the line number, and ParseHelper.Run adds the file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Melbetro.RpgMaker
{
	/// <summary>
	/// Writes the text files: lines at the current indent (a tab a level). An event command is
	/// one line, indented further by its own indent: its code, then its parameters.
	/// </summary>
	public class CommandTextWriter
	{
		/// <summary>
		/// Every finished line is kept here in order; AddLine() with no arguments adds an empty
		/// line.
		/// </summary>
		public readonly List<string> lines = new List<string>();
		/// <summary>
		/// The number of tabs StartLine puts at the start of a line; WithIndent raises it by one
		/// while its body runs.
		/// </summary>
		private int indent;
		/// <summary>
		/// The line being built; Add and EndLine work on it, so each line needs a StartLine before
		/// them.
		/// </summary>
		private StringBuilder line;

		/// <summary>
		/// Commands are written from their raw values, so the binding map is not needed here.
		/// </summary>
		public CommandTextWriter(RubyObjectBindingMap objectBindingMap)
		{
		}

		public void StartLine() { line = new StringBuilder(new string('\t', indent)); }
		/// <summary>
		/// With no arguments the text is appended as it stands, without going through
		/// Exts_String.F.
		/// </summary>
		public void Add(string format, params object[] args) { line.Append(args.Length == 0 ? format : Exts_String.F(format, args)); }
		public void EndLine() { lines.Add(line.ToString()); }
		public void AddLine() { lines.Add(""); }

		public void AddLine(string format, params object[] args)
		{
			StartLine();
			Add(format, args);
			EndLine();
		}

		public void WithIndent(Action body)
		{
			// The indent is lowered again only when body returns normally; an exception from body
			// leaves it one level higher.
			indent++;
			body();
			indent--;
		}

		/// <summary>
		/// The invariant culture keeps the digits in the form that ParseValue's long.Parse reads
		/// back, for example -12 as "-12".
		/// </summary>
		public void WriteScriptParam(long value) { Add(value.ToString(CultureInfo.InvariantCulture)); }

		/// <summary>
		/// A UTF-8 string as a quoted string, a string without encoding as binary "...".
		/// </summary>
		public void WriteScriptParam(ScriptString value)
		{
			// A string with no encoding gets the binary prefix, which ParseValue turns back into a
			// DataString with no instance variables. Any encoding other than UTF-8 stops the
			// export.
			if (value.Encoding == null) Add("binary ");
			else if (value.Encoding != "UTF-8") throw new NotSupportedException($"strings in {value.Encoding} can't be written as text");
			Add(Quote(value.ToString()));
		}

		/// <summary>
		/// Appends to a line already opened by StartLine: the command's own indent adds tabs after
		/// the writer's indent. For example, at writer indent 2 a command with indent 1, code 111
		/// and parameters [0, 5, 0] becomes three tabs followed by 111 0, 5, 0.
		/// </summary>
		public void WriteScript(EventCommandBase command)
		{
			Add(new string('\t', (int)command.indent));
			WriteScriptParam(command.code);
			string separator = " ";
			foreach (Data parameter in command.parameters.Properties)
			{
				Add(separator);
				WriteValue(parameter);
				separator = ", ";
			}
		}

		/// <summary>
		/// Writes one Marshal value in the syntax ParseValue reads; arrays and objects recurse into
		/// their elements.
		/// </summary>
		private void WriteValue(Data value)
		{
			switch (value)
			{
			case null: Add("nil"); break;
			case DataBool b: Add(b.Value ? "true" : "false"); break;
			case DataInt i: WriteScriptParam(i.Value); break;
			// The float's Marshal text is quoted as it stands, so values such as inf or nan pass
			// through unchanged.
			case DataFloat f: Add("float " + Quote(f.Text)); break;
			case DataSymbol s: Add(":" + s.Name); break;
			case DataString s: WriteScriptParam(Exts_Data.AsString(s)); break;
			case DataArray array:
				Add("[");
				for (int i = 0; i < array.Properties.Count; i++)
				{
					if (i > 0) Add(", ");
					WriteValue(array.Properties[i]);
				}
				Add("]");
				break;
			case DataObject obj:
				// Instance variables are written in their stored order without the @, as in
				// RPG::MoveCommand{code=1, parameters=[]}; ParseValue's obj.Set puts the @ back.
				Add(obj.ClassName + "{");
				for (int i = 0; i < obj.IVars.Count; i++)
				{
					Add((i > 0 ? ", " : "") + obj.IVars[i].Key.TrimStart('@') + "=");
					WriteValue(obj.IVars[i].Value);
				}
				Add("}");
				break;
			// Only a Tone or Color of exactly 32 bytes is written, as four doubles. Any other
			// user-defined value, and any hash, falls to the default and stops the export.
			case DataUserDefined user when (user.ClassName == "Tone" || user.ClassName == "Color") && user.Contents.Length == 32:
				// The "R" format gives text that double.Parse reads back as the same double, so
				// the reader's BitConverter.GetBytes rebuilds the same 32 bytes.
				var doubles = Enumerable.Range(0, 4).Select(i => BitConverter.ToDouble(user.Contents, i * 8).ToString("R", CultureInfo.InvariantCulture));
				Add(user.ClassName + "(" + string.Join(", ", doubles) + ")");
				break;
			default:
				throw new NotSupportedException($"a {value.GetType().Name} can't be written as text");
			}
		}

		private static string Quote(string str)
		{
			var sb = new StringBuilder("\"");
			foreach (char c in str)
				switch (c)
				{
				case '\\': sb.Append("\\\\"); break;
				case '"': sb.Append("\\\""); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				default:
					if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
					else sb.Append(c);
					break;
				}
			return sb.Append('"').ToString();
		}
	}

	/// <summary>
	/// Reads what CommandTextWriter writes.
	/// </summary>
	public class CommandTextReader
	{
		public enum TokenType { Identifier, Number, StringLit, Symbol, Punctuation }

		public class Token
		{
			public string Content;
			public TokenType Type;

			public bool IsIdentifier() { return Type == TokenType.Identifier; }
			public bool IsIdentifier(string word) { return Type == TokenType.Identifier && Content == word; }
			public bool IsNumber() { return Type == TokenType.Number; }
			public bool IsString() { return Type == TokenType.StringLit; }
			public bool IsPunctuation(string p) { return Type == TokenType.Punctuation && Content == p; }
		}

		public class Line
		{
			public readonly List<Token> Tokens = new List<Token>();
			public int IndentLevel;
			public int Number;
			public string Text;

			/// <summary>
			/// Running past the end throws ParseFailException rather than an index error, so a line
			/// that is too short reports its line number.
			/// </summary>
			public Token TokenAt(int index)
			{
				if (index >= Tokens.Count) throw new ParseFailException(this, "the line ends too early");
				return Tokens[index];
			}

			public override string ToString() { return Number.ToString(); }
		}

		/// <summary>
		/// Commands are read into their raw values, so the binding map is not needed here.
		/// </summary>
		public CommandTextReader(RubyObjectBindingMap objectBindingMap)
		{
		}

		public static IEnumerable<Line> TokenizeLines(List<string> lines)
		{
			// Lines are numbered from 1, matching the numbers in error messages.
			for (int n = 0; n < lines.Count; n++)
				yield return Tokenize(lines[n], n + 1);
		}

		/// <summary>
		/// Leading tabs give the indent level; "//" outside a string starts a comment.
		/// </summary>
		internal static Line Tokenize(string text, int number)
		{
			var line = new Line { Text = text, Number = number };
			int i = 0;
			while (i < text.Length && text[i] == '\t') i++;
			line.IndentLevel = i;
			while (i < text.Length)
			{
				char c = text[i];
				int start = i++;
				if (char.IsWhiteSpace(c)) continue;
				// A // outside a string ends the line's tokens, so a line holding only a comment
				// has no tokens.
				if (c == '/' && i < text.Length && text[i] == '/') break;
				var token = new Token { Type = TokenType.Punctuation };
				if (c == '"')
				{
					token.Type = TokenType.StringLit;
					token.Content = ReadString(line, ref i);
				}
				else if (char.IsDigit(c) || (c == '-' && i < text.Length && char.IsDigit(text[i])))
				{
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.' || ("+-".Contains(text[i]) && "eE".Contains(text[i - 1])))) i++;
					// The number ran on over letters, digits, dots and a + or - right after e or
					// E, so -12, 1.5 and 1e-5 each stay one token. A minus counts as part of a
					// number only when a digit follows; otherwise it is punctuation.
					token.Type = TokenType.Number;
				}
				else if (IsWordChar(c) || (c == ':' && i < text.Length && IsWordChar(text[i])))
				{
					// A :: followed by a word character joins an identifier, so RPG::EventCommand
					// is one token. A symbol never takes in ::.
					while (i < text.Length)
						if (IsWordChar(text[i])) i++;
						else if (c != ':' && text[i] == ':' && i + 2 < text.Length && text[i + 1] == ':' && IsWordChar(text[i + 2])) i += 2;
						else break;
					token.Type = c == ':' ? TokenType.Symbol : TokenType.Identifier;
					// A symbol's leading colon is dropped from its Content, so :foo gives foo.
					if (c == ':') start++;
				}
				// Every other character becomes a one-character punctuation token; a string token
				// already holds its unescaped text.
				token.Content = token.Content ?? text.Substring(start, i - start);
				line.Tokens.Add(token);
			}
			return line;
		}

		private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_'; }

		/// <summary>
		/// Starts just after the opening quote and leaves i just after the closing one. After a
		/// backslash, n, r, t and u are escapes, and any other character, such as a backslash or a
		/// quote, is kept as itself.
		/// </summary>
		private static string ReadString(Line line, ref int i)
		{
			var sb = new StringBuilder();
			string text = line.Text;
			while (i < text.Length && text[i] != '"')
			{
				char c = text[i++];
				if (c != '\\') { sb.Append(c); continue; }
				// A backslash at the very end leaves the loop, and the missing closing quote is
				// then reported.
				if (i >= text.Length) break;
				c = text[i++];
				switch (c)
				{
				case 'n': sb.Append('\n'); break;
				case 'r': sb.Append('\r'); break;
				case 't': sb.Append('\t'); break;
				case 'u':
					if (i + 4 > text.Length) throw new ParseFailException(line, "a \\u escape needs four hex digits");
					sb.Append((char)int.Parse(text.Substring(i, 4), NumberStyles.HexNumber));
					i += 4;
					break;
				default: sb.Append(c); break;
				}
			}
			if (i >= text.Length) throw new ParseFailException(line, "the string has no closing quote");
			i++;
			return sb.ToString();
		}

		/// <summary>
		/// A command line: its code and its parameters, separated by commas. The line's indent
		/// beyond the block's gives the command's indent.
		/// </summary>
		public DataObject ParseCommand(Line line, int indent)
		{
			// Parameters follow the code token, with a comma before each one after the first. For
			// example, tokens 111 0, 5, 0 with an indent of 1 passed in give code 111, indent 1
			// and parameters [0, 5, 0].
			if (!line.TokenAt(0).IsNumber()) throw new ParseFailException(line, "expected an event command code");
			var parameters = new DataArray();
			int pos = 1;
			while (pos < line.Tokens.Count)
			{
				if (parameters.Properties.Count > 0) Expect(line, ref pos, ",");
				parameters.Append(ParseValue(line, ref pos));
			}
			// The instance variables are set in the order code, indent, parameters, and
			// CommandTextWriter's object syntax keeps that order.
			var command = new DataObject("RPG::EventCommand");
			command.Set("code", new DataInt(long.Parse(line.TokenAt(0).Content)));
			command.Set("indent", new DataInt(indent));
			command.Set("parameters", parameters);
			return command;
		}

		private static void Expect(Line line, ref int pos, string punctuation)
		{
			if (!line.TokenAt(pos++).IsPunctuation(punctuation)) throw new ParseFailException(line, $"expected '{punctuation}'");
		}

		private Data ParseValue(Line line, ref int pos)
		{
			// Each branch leaves pos just past the whole value it read, so callers can go on to a
			// comma or a closing bracket.
			var token = line.TokenAt(pos++);
			if (token.IsNumber()) return new DataInt(long.Parse(token.Content, CultureInfo.InvariantCulture));
			// The string's text is stored as UTF-8 bytes and wrapped by
			// RpgClassLoader.ObjectToData.
			if (token.IsString()) return RpgClassLoader.ObjectToData(new ScriptString("UTF-8", Encoding.UTF8.GetBytes(token.Content)));
			if (token.Type == TokenType.Symbol) return new DataSymbol(token.Content);
			if (token.IsPunctuation("["))
			{
				var array = new DataArray();
				while (!line.TokenAt(pos).IsPunctuation("]"))
				{
					if (array.Properties.Count > 0) Expect(line, ref pos, ",");
					array.Append(ParseValue(line, ref pos));
				}
				// Skips the closing bracket.
				pos++;
				return array;
			}
			if (!token.IsIdentifier()) throw new ParseFailException(line, $"unexpected '{token.Content}'");
			switch (token.Content)
			{
			// nil gives a C# null, which is how Ruby's nil is held.
			case "nil": return null;
			case "true": return DataBool.True;
			case "false": return DataBool.False;
			case "binary": return new DataString(Encoding.UTF8.GetBytes(ExpectString(line, ref pos)));
			case "float": return new DataFloat(ExpectString(line, ref pos));
			}
			// An identifier followed by ( is a user-defined value. Each element is parsed as a
			// double and appended as its eight bytes, so Tone(1, 2, 3, 4) gives 32 bytes.
			if (line.TokenAt(pos).IsPunctuation("("))
			{
				var bytes = new List<byte>();
				for (pos++; !line.TokenAt(pos).IsPunctuation(")"); )
				{
					if (bytes.Count > 0) Expect(line, ref pos, ",");
					bytes.AddRange(BitConverter.GetBytes(double.Parse(line.TokenAt(pos++).Content, CultureInfo.InvariantCulture)));
				}
				pos++;
				return new DataUserDefined(token.Content, bytes.ToArray());
			}
			// Any other identifier is a class name that must be followed by {name=value, ...}.
			Expect(line, ref pos, "{");
			var obj = new DataObject(token.Content);
			while (!line.TokenAt(pos).IsPunctuation("}"))
			{
				if (obj.IVars.Count > 0) Expect(line, ref pos, ",");
				// The name is taken from any token; obj.Set adds the @ back in front.
				string name = line.TokenAt(pos++).Content;
				Expect(line, ref pos, "=");
				obj.Set(name, ParseValue(line, ref pos));
			}
			pos++;
			return obj;
		}

		private static string ExpectString(Line line, ref int pos)
		{
			var token = line.TokenAt(pos++);
			if (!token.IsString()) throw new ParseFailException(line, "expected a string");
			return token.Content;
		}
	}

	public class ParseFailException : Exception
	{
		public ParseFailException(CommandTextReader.Line line) : this(line, "can't read \"" + line.Text.Trim() + "\"")
		{
		}

		/// <summary>
		/// Every message begins with "line N:", and Run puts the file name in front of that.
		/// </summary>
		public ParseFailException(CommandTextReader.Line line, string message) : base($"line {line.Number}: {message}")
		{
		}

		internal ParseFailException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	/// <summary>
	/// Line parsers for the text files. A ParseFN reads one line and returns the parser for the
	/// next one; a line indented less than a parser's level goes to its outer parser.
	/// </summary>
	public static class ParseHelper
	{
		public delegate ParseFN ParseFN(CommandTextReader.Line line, string filename);

		public interface ParseValuesInto
		{
			ParseFN ParserForToken(CommandTextReader reader, string lhs, ParseFN outer);
		}

		/// <summary>
		/// Lines with no tokens, whether blank or holding only a comment, leave the current parser
		/// in place. Every other line goes to the current parser, and the parser it returns takes
		/// the next line.
		/// </summary>
		public static void Run(List<string> lines, string filename, ParseFN start)
		{
			ParseFN parser = start;
			for (int n = 0; n < lines.Count; n++)
			{
				try
				{
					var line = CommandTextReader.Tokenize(lines[n], n + 1);
					if (line.Tokens.Count > 0) parser = parser(line, filename);
				}
				catch (ParseFailException e)
				{
					// The new exception's message is "file line N: message".
					throw new ParseFailException($"{filename} {e.Message}", e);
				}
			}
		}

		private static ParseFN Outer(ParseFN outer, CommandTextReader.Line line, string filename)
		{
			// A line that no parser up the chain accepts reaches a parser with no outer and fails,
			// quoting the line's trimmed text.
			if (outer == null) throw new ParseFailException(line);
			return outer(line, filename);
		}

		/// <summary>
		/// Hands each line to the parser that `into` gives for its first word.
		/// </summary>
		public static ParseFN ParseUsingHelper(CommandTextReader reader, ParseValuesInto into, int indent, ParseFN outer)
		{
			// self is captured so that the parser can pass itself as outer, and inner parsers can
			// hand lines at its level back to it.
			ParseFN self = null;
			self = (line, filename) => line.IndentLevel < indent ? Outer(outer, line, filename) : into.ParserForToken(reader, line.TokenAt(0).Content, self)(line, filename);
			return self;
		}

		/// <summary>
		/// Reads "WORD 12", makes dict[12] and hands the lines below it to the inner parser.
		/// </summary>
		public static ParseFN ParseWordNumber<T>(string word, Dictionary<int, T> dict, int indent, ParseFN outer, Func<int, T, ParseFN, ParseFN> inner) where T : new()
		{
			ParseFN self = null;
			self = (line, filename) =>
			{
				// A less indented line, or one starting with another word, goes outward. After an
				// item, inner's outer is this parser, so the next WORD line at the same level
				// comes back here.
				if (line.IndentLevel < indent || !line.TokenAt(0).IsIdentifier(word)) return Outer(outer, line, filename);
				if (line.Tokens.Count != 2 || !line.TokenAt(1).IsNumber()) throw new ParseFailException(line);
				int id = int.Parse(line.TokenAt(1).Content, CultureInfo.InvariantCulture);
				var item = new T();
				// A repeated number makes Dictionary.Add throw an ArgumentException, which Run
				// does not wrap with the file name.
				dict.Add(id, item);
				return inner(id, item, self);
			};
			return self;
		}

		public static ParseFN ParseEventCommand(CommandTextReader reader, int indent, List<DataObject> commands, ParseFN outer)
		{
			ParseFN self = null;
			self = (line, filename) =>
			{
				if (line.IndentLevel < indent) return Outer(outer, line, filename);
				// The command's indent is the line's tabs beyond the block's: with a block at
				// level 2, a line with four tabs gives indent 2.
				commands.Add(reader.ParseCommand(line, line.IndentLevel - indent));
				return self;
			};
			return self;
		}
	}
}
