// Stands in for SQL Server's dialect (T-SQL): rewrites the statements that clients send into PostgreSQL's,
// only as far as the statements need. Identifiers, bracketed or not, fold to lower case, as PostgreSQL's do.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TdsServer
{
	public static class TSqlTranslator
	{
		private enum Kind { Space, Word, Quoted, String, Number, Variable, Symbol }

		private class Token
		{
			public Kind Kind;
			public string Text;
			public Token(Kind kind, string text) { Kind = kind; Text = text; }
			public bool Is(string word) { return Kind == Kind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
			public override string ToString() { return Text; }
		}

		private static readonly Dictionary<string, string> s_Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "nvarchar", "varchar" }, { "nchar", "char" }, { "ntext", "text" }, { "datetime", "timestamp" },
			{ "datetime2", "timestamp" }, { "smalldatetime", "timestamp" }, { "uniqueidentifier", "uuid" }, { "bit", "boolean" },
			{ "varbinary", "bytea" }, { "image", "bytea" }, { "tinyint", "smallint" }, { "float", "double precision" },
		};

		/// <summary>
		/// GETDATE becomes LOCALTIMESTAMP, which PostgreSQL fixes at the start of the transaction;
		/// SQL Server reads the clock at each call. SCOPE_IDENTITY becomes lastval(), which also
		/// counts sequences used by triggers. Before any sequence has been used in the session,
		/// lastval() raises an error where SQL Server gives NULL.
		/// </summary>
		private static readonly Dictionary<string, string> s_Functions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "getdate", "LOCALTIMESTAMP" }, { "getutcdate", "(now() AT TIME ZONE 'utc')" }, { "newid", "gen_random_uuid()" },
			{ "scope_identity", "lastval()" },
		};

		/// <summary>A procedure's parameter names and body, found by schema and name (null when there is none).</summary>
		public delegate Tuple<string[], string> ProcedureLookup(string schema, string name);

		/// <summary>The batch in PostgreSQL's dialect. A batch that creates a procedure stores it; EXEC of a stored
		/// procedure runs its body with the arguments in place of its parameters; EXEC of anything else is a CALL.</summary>
		public static string Translate(string text, ProcedureLookup procedures)
		{
			bool quotedIdentifier = !Regex.IsMatch(text, @"\bSET\s+QUOTED_IDENTIFIER\s+OFF\b", RegexOptions.IgnoreCase);
			List<Token> tokens = Tokenize(text, quotedIdentifier);
			int first = NextSignificant(tokens, 0);
			if (first < tokens.Count && tokens[first].Is("CREATE"))
			{
				int second = NextSignificant(tokens, first + 1);
				if (second < tokens.Count && (tokens[second].Is("PROCEDURE") || tokens[second].Is("PROC")))
					return CreateProcedure(tokens, second + 1);
				if (second < tokens.Count && tokens[second].Is("TRIGGER"))
					return CreateTrigger(tokens, second + 1, procedures);
			}

			var statements = new List<string>();
			var statement = new List<Token>();
			int depth = 0;
			for (int i = 0; i <= tokens.Count; i++)
			{
				// Statements are split only at a semicolon outside parentheses. SQL Server also
				// takes statements with no terminator; those go to PostgreSQL here as one
				// statement.
				if (i == tokens.Count || (depth == 0 && tokens[i].Text == ";"))
				{
					string translated = Statement(statement, procedures);
					if (translated.Trim().Length > 0)
						statements.Add(translated.Trim());
					statement = new List<Token>();
					continue;
				}
				if (tokens[i].Text == "(") depth++;
				else if (tokens[i].Text == ")") depth--;
				statement.Add(tokens[i]);
			}
			return string.Join(";\n", statements);
		}

		private static string Statement(List<Token> tokens, ProcedureLookup procedures)
		{
			int first = NextSignificant(tokens, 0);
			if (first == tokens.Count)
				return "";
			Token word = tokens[first];
			int second = NextSignificant(tokens, first + 1);

			// session options that PostgreSQL has as it is
			if (word.Is("SET") && second < tokens.Count && (tokens[second].Is("NOCOUNT") || tokens[second].Is("QUOTED_IDENTIFIER") || tokens[second].Is("ANSI_NULLS")))
				return "";

			// IF <condition> EXEC('<statement>')
			if (word.Is("IF"))
			{
				int exec = tokens.FindIndex(first, t => t.Is("EXEC") || t.Is("EXECUTE"));
				int open = exec < 0 ? -1 : NextSignificant(tokens, exec + 1);
				int inner = open < 0 ? -1 : NextSignificant(tokens, open + 1);
				if (inner > 0 && tokens[open].Text == "(" && tokens[inner].Kind == Kind.String)
				{
					string quoted = tokens[inner].Text.Substring(tokens[inner].Text.IndexOf('\''));
					string statement = Translate(quoted.Substring(1, quoted.Length - 2).Replace("''", "'"), procedures);
					return "CALL sys.exec_if((" + Rewrite(tokens.GetRange(first + 1, exec - first - 1)) + "), '" + statement.Replace("'", "''") + "')";
				}
			}

			// EXEC <procedure> <arguments>
			if (word.Is("EXEC") || word.Is("EXECUTE"))
			{
				int end = second;
				while (end < tokens.Count && (tokens[end].Kind == Kind.Word || tokens[end].Kind == Kind.Quoted || tokens[end].Text == "."))
					end++;
				List<List<Token>> arguments = Split(tokens.GetRange(end, tokens.Count - end));
				string[] name = QualifiedName(tokens, second);
				Tuple<string[], string> procedure = procedures == null ? null : procedures(name[0], name[1]);
				if (procedure == null)
				{
					var call = new StringBuilder("CALL ").Append(Rewrite(tokens.GetRange(second, end - second))).Append('(');
					for (int i = 0; i < arguments.Count; i++)
						call.Append(i == 0 ? "" : ", ").Append(Rewrite(arguments[i]));
					return call.Append(')').ToString();
				}
				var body = new StringBuilder();
				foreach (Token token in Tokenize(procedure.Item2, true))
				{
					int index = Array.FindIndex(procedure.Item1, p => p.Equals(token.Text, StringComparison.OrdinalIgnoreCase));
					// Arguments go to parameters by position only, as text. A named argument such
					// as @p = 1 is pasted as it stands. A parameter with no argument becomes NULL,
					// where SQL Server would use its declared default or refuse the call.
					body.Append(token.Kind == Kind.Variable && index >= 0 && index < arguments.Count ? "(" + Text(arguments[index]) + ")"
						: token.Kind == Kind.Variable && index >= 0 ? "NULL" : Original(token));
				}
				return Translate(body.ToString(), procedures);
			}

			// CREATE DATABASE <name> COLLATE <collation>: PostgreSQL's databases keep their own
			if (word.Is("CREATE") && second < tokens.Count && tokens[second].Is("DATABASE"))
			{
				int collate = tokens.FindIndex(t => t.Is("COLLATE"));
				if (collate > 0)
					return Rewrite(tokens.GetRange(0, collate));
			}

			// GRANT <rights> ON SCHEMA::<schema> TO <role>
			if (word.Is("GRANT"))
			{
				int on = tokens.FindIndex(t => t.Is("SCHEMA"));
				if (on > 0 && on + 2 < tokens.Count && tokens[on + 1].Text == ":" && tokens[on + 2].Text == ":")
				{
					int schema = NextSignificant(tokens, on + 3);
					bool dbo = tokens[schema].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase);
					// SQL Server's grant on a schema also covers objects created in it later.
					// PostgreSQL's ALL TABLES IN SCHEMA reaches only the tables there now.
					return Rewrite(tokens.GetRange(0, on)) + "ALL TABLES IN SCHEMA " + (dbo ? "public" : "")
						+ Rewrite(tokens.GetRange(dbo ? schema + 1 : schema, tokens.Count - (dbo ? schema + 1 : schema)));
				}
			}
			return Rewrite(tokens);
		}

		/// <summary>CREATE PROCEDURE <name> [@parameter type, ...] AS <body>: kept with its T-SQL body.</summary>
		private static string CreateProcedure(List<Token> tokens, int start)
		{
			// Only the parameters' names are kept, in order; their types, defaults and OUTPUT
			// marks are dropped.
			int body = tokens.FindIndex(start, t => t.Is("AS"));
			string[] name = QualifiedName(tokens, start);
			var parameters = new List<string>();
			for (int i = start; i < body; i++)
				if (tokens[i].Kind == Kind.Variable)
					parameters.Add(tokens[i].Text);
			return "INSERT INTO sys.tds_procedures (schema_name, name, parameters, body) VALUES ('" + name[0].Replace("'", "''") + "', '"
				+ name[1].Replace("'", "''") + "', '" + string.Join(",", parameters) + "', '" + Text(tokens.GetRange(body + 1, tokens.Count - body - 1)).Replace("'", "''") + "')";
		}

		/// <summary>CREATE TRIGGER <name> ON <table> AFTER|FOR <event> AS <body>: a statement trigger whose body sees
		/// the rows as the transition tables inserted and deleted.</summary>
		private static string CreateTrigger(List<Token> tokens, int start, ProcedureLookup procedures)
		{
			string[] name = QualifiedName(tokens, start);
			int on = tokens.FindIndex(start, t => t.Is("ON"));
			// Only AFTER and FOR triggers are read; SQL Server's INSTEAD OF triggers have no
			// counterpart here. A trigger for more than one event gets no transition tables, so
			// its body cannot see inserted or deleted.
			int when = tokens.FindIndex(on, t => t.Is("AFTER") || t.Is("FOR"));
			int body = tokens.FindIndex(when, t => t.Is("AS"));
			string table = Rewrite(tokens.GetRange(on + 1, when - on - 1)).Trim();
			string events = Text(tokens.GetRange(when + 1, body - when - 1)).Trim().ToUpperInvariant();
			string transition = events == "DELETE" ? " REFERENCING OLD TABLE AS deleted" : events == "INSERT" ? " REFERENCING NEW TABLE AS inserted"
				: events == "UPDATE" ? " REFERENCING OLD TABLE AS deleted NEW TABLE AS inserted" : "";
			string function = "\"" + name[0] + "\".\"" + name[1] + "_trigger\"";
			return "CREATE FUNCTION " + function + "() RETURNS trigger LANGUAGE plpgsql AS $tds$ BEGIN "
				+ Translate(Text(tokens.GetRange(body + 1, tokens.Count - body - 1)), procedures) + "; RETURN NULL; END $tds$;\n"
				+ "CREATE TRIGGER \"" + name[1] + "\" AFTER " + events.Replace(",", " OR") + " ON " + table + transition
				+ " FOR EACH STATEMENT EXECUTE FUNCTION " + function + "()";
		}

		/// <summary>The schema (dbo being public) and name, lower case, of the object named at the index.</summary>
		private static string[] QualifiedName(List<Token> tokens, int index)
		{
			var parts = new List<string>();
			for (int i = NextSignificant(tokens, index); i < tokens.Count && (tokens[i].Kind == Kind.Word || tokens[i].Kind == Kind.Quoted || tokens[i].Text == "."); i++)
				if (tokens[i].Text != ".")
					parts.Add(tokens[i].Text.ToLowerInvariant());
			string schema = parts.Count > 1 ? parts[parts.Count - 2] : "public";
			return new[] { schema == "dbo" ? "public" : schema, parts[parts.Count - 1] };
		}

		/// <summary>The comma-separated lists at the outer level.</summary>
		private static List<List<Token>> Split(List<Token> tokens)
		{
			var lists = new List<List<Token>>();
			var current = new List<Token>();
			int depth = 0;
			foreach (Token token in tokens)
			{
				if (token.Text == "(") depth++;
				else if (token.Text == ")") depth--;
				if (depth == 0 && token.Text == ",")
				{
					lists.Add(current);
					current = new List<Token>();
				}
				else
					current.Add(token);
			}
			if (current.Exists(t => t.Kind != Kind.Space))
				lists.Add(current);
			return lists;
		}

		private static string Original(Token token)
		{
			return token.Kind == Kind.Quoted ? "[" + token.Text.Replace("]", "]]") + "]" : token.Text;
		}

		private static string Text(List<Token> tokens)
		{
			var text = new StringBuilder();
			foreach (Token token in tokens)
				text.Append(Original(token));
			return text.ToString();
		}

		private static string Rewrite(List<Token> tokens)
		{
			var output = new StringBuilder();
			var closings = new Dictionary<int, string>();
			for (int i = 0; i < tokens.Count; i++)
			{
				Token token = tokens[i];
				string replacement;
				if (closings.TryGetValue(i, out replacement))
				{
					output.Append(token.Text).Append(replacement);
					continue;
				}
				switch (token.Kind)
				{
					case Kind.Quoted:
						if (IsDefaultSchema(tokens, i))
							output.Append("public");
						else
							output.Append('"').Append(token.Text.ToLowerInvariant()).Append('"');
						break;
					case Kind.String:
						output.Append(token.Text.StartsWith("N", StringComparison.OrdinalIgnoreCase) ? token.Text.Substring(1) : token.Text);
						break;
					case Kind.Variable:
						output.Append(token.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase) ? "lastval()" : token.Text);
						break;
					case Kind.Word:
					{
						int next = NextSignificant(tokens, i + 1);
						bool call = next < tokens.Count && tokens[next].Text == "(";
						if (call && token.Is("ISNULL"))
							output.Append("COALESCE");
						else if (call && token.Is("DATEADD"))
						{
							// DATEADD(unit, number, date)
							int close = SkipParenthesis(tokens, next);
							List<List<Token>> arguments = Split(tokens.GetRange(next + 1, close - next - 1));
							// The number is multiplied as it is, so 1.5 days adds 36 hours, where
							// SQL Server truncates it to 1 day.
							output.Append("(").Append(Rewrite(arguments[2])).Append(" + (").Append(Rewrite(arguments[1]))
								.Append(") * interval '1 ").Append(Text(arguments[0]).Trim().ToLowerInvariant()).Append("')");
							i = close;
						}
						else if (call && token.Is("COUNT"))
						{
							output.Append("count");	// SQL Server's COUNT is an int
							closings[SkipParenthesis(tokens, next)] = "::int";
						}
						else if (call && s_Functions.TryGetValue(token.Text, out replacement) && Closes(tokens, next))
						{
							output.Append(replacement);
							i = NextSignificant(tokens, next + 1);
						}
						else if (s_Types.TryGetValue(token.Text, out replacement) && IsTypePosition(tokens, i))
						{
							output.Append(replacement);
							if (call && next + 1 < tokens.Count && (tokens[next + 1].Is("MAX") || replacement == "bytea" || replacement == "timestamp"))
								i = SkipParenthesis(tokens, next);
						}
						else if (token.Is("IDENTITY") && call)
						{
							output.Append("GENERATED BY DEFAULT AS IDENTITY");
							i = SkipParenthesis(tokens, next);
						}
						else if (IsDefaultSchema(tokens, i))
							output.Append("public");
						else
							output.Append(token.Text.ToLowerInvariant());
						break;
					}
					default:
						output.Append(token.Text);
						break;
				}
			}
			return output.ToString();
		}

		/// <summary>SQL Server's default schema dbo is PostgreSQL's public.</summary>
		private static bool IsDefaultSchema(List<Token> tokens, int index)
		{
			return string.Equals(tokens[index].Text, "dbo", StringComparison.OrdinalIgnoreCase) && index + 1 < tokens.Count && tokens[index + 1].Text == ".";
		}

		/// <summary>A type name stands after a column's or a variable's name, or in CAST/CONVERT.</summary>
		private static bool IsTypePosition(List<Token> tokens, int index)
		{
			int previous = PreviousSignificant(tokens, index - 1);
			if (previous < 0)
				return false;
			Token before = tokens[previous];
			return before.Kind == Kind.Quoted || before.Kind == Kind.Variable || before.Is("AS") || before.Text == "("
				|| (before.Kind == Kind.Word && !IsKeyword(before.Text)) || before.Text == ",";
		}

		private static bool IsKeyword(string word)
		{
			switch (word.ToUpperInvariant())
			{
				case "SELECT": case "WHERE": case "AND": case "OR": case "ON": case "SET": case "FROM": case "BY": case "THEN":
				case "ELSE": case "WHEN": case "VALUES": case "NOT": case "IN": case "IS": case "TABLE": case "INTO":
					return true;
				default:
					return false;
			}
		}

		private static bool Closes(List<Token> tokens, int open)
		{
			int next = NextSignificant(tokens, open + 1);
			return next < tokens.Count && tokens[next].Text == ")";
		}

		private static int SkipParenthesis(List<Token> tokens, int open)
		{
			int depth = 0;
			for (int i = open; i < tokens.Count; i++)
			{
				if (tokens[i].Text == "(") depth++;
				else if (tokens[i].Text == ")" && --depth == 0) return i;
			}
			return tokens.Count - 1;
		}

		private static int NextSignificant(List<Token> tokens, int index)
		{
			while (index < tokens.Count && tokens[index].Kind == Kind.Space)
				index++;
			return index;
		}

		private static int PreviousSignificant(List<Token> tokens, int index)
		{
			while (index >= 0 && tokens[index].Kind == Kind.Space)
				index--;
			return index;
		}

		private static List<Token> Tokenize(string text, bool quotedIdentifier)
		{
			var tokens = new List<Token>();
			int i = 0;
			while (i < text.Length)
			{
				char c = text[i];
				int start = i;
				if (char.IsWhiteSpace(c))
				{
					while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
					tokens.Add(new Token(Kind.Space, text.Substring(start, i - start)));
				}
				else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
				{
					while (i < text.Length && text[i] != '\n') i++;
					tokens.Add(new Token(Kind.Space, " "));
				}
				else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
				{
					int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = end < 0 ? text.Length : end + 2;
					tokens.Add(new Token(Kind.Space, " "));
				}
				else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < text.Length && text[i + 1] == '\''))
				{
					i = EndOfQuote(text, c == '\'' ? i : i + 1, '\'');
					tokens.Add(new Token(Kind.String, text.Substring(start, i - start)));
				}
				else if (c == '[')
				{
					i = EndOfQuote(text, i, ']');
					tokens.Add(new Token(Kind.Quoted, text.Substring(start + 1, i - start - 2).Replace("]]", "]")));
				}
				else if (c == '"')
				{
					i = EndOfQuote(text, i, '"');
					string inside = text.Substring(start + 1, i - start - 2).Replace("\"\"", "\"");
					tokens.Add(quotedIdentifier ? new Token(Kind.Quoted, inside) : new Token(Kind.String, "'" + inside.Replace("'", "''") + "'"));
				}
				else if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
				{
					i++;
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '@' || text[i] == '#' || text[i] == '$')) i++;
					tokens.Add(new Token(c == '@' ? Kind.Variable : Kind.Word, text.Substring(start, i - start)));
				}
				else if (char.IsDigit(c))
				{
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.')) i++;
					tokens.Add(new Token(Kind.Number, text.Substring(start, i - start)));
				}
				else
				{
					i++;
					tokens.Add(new Token(Kind.Symbol, c.ToString()));
				}
			}
			return tokens;
		}

		private static int EndOfQuote(string text, int open, char close)
		{
			int i = open + 1;
			while (i < text.Length)
			{
				if (text[i] == close)
				{
					if (i + 1 < text.Length && text[i + 1] == close)
						i += 2;
					else
						return i + 1;
				}
				else
					i++;
			}
			return text.Length;
		}
	}
}
