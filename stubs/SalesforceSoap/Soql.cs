// Stands in for the CRM's query language on its partner SOAP server: the SELECT statements the dialer's CRM
// contacts providers send (fields, relationship paths, WHERE with AND/OR/parentheses and = <> < <= > >=,
// NULL, ORDER BY, LIMIT).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SFContactsProvider.SFS
{
	internal class Soql
	{
		private static readonly Regex s_Token = new Regex(@"\s*('(?:[^'\\]|\\.)*'|<>|!=|<=|>=|[=<>(),]|[^\s=<>(),']+)");
		private readonly List<string> m_Tokens = new List<string>();
		private int m_Pos;

		public List<string> Fields = new List<string>();
		public string From;
		/// <summary>The condition, given a field reader (path → value or null); null when there is none.</summary>
		public Func<Func<string, string>, bool> Where;
		/// <summary>Fields to order by, and whether descending.</summary>
		public List<Tuple<string, bool>> OrderBy = new List<Tuple<string, bool>>();
		public int Limit = int.MaxValue;

		public Soql(string text)
		{
			foreach (Match m in s_Token.Matches(text))
				m_Tokens.Add(m.Groups[1].Value);
			Expect("SELECT");
			// COUNT() and other aggregates fail in this stub: each field is read as one token, and
			// only a comma or FROM may follow it.
			do
				Fields.Add(Next());
			while (Accept(","));
			Expect("FROM");
			From = Next();
			if (Accept("WHERE"))
				Where = Or();
			if (Accept("ORDER"))
			{
				Expect("BY");
				do
				{
					string field = Next();
					bool descending = Accept("DESC");
					if (!descending)
						Accept("ASC");
					OrderBy.Add(Tuple.Create(field, descending));
				}
				while (Accept(","));
			}
			if (Accept("LIMIT"))
				Limit = int.Parse(Next(), CultureInfo.InvariantCulture);
			// OFFSET, GROUP BY and SOQL's other clauses are rejected here as unexpected tokens.
			if (m_Pos < m_Tokens.Count)
				throw new InvalidOperationException("MALFORMED_QUERY: unexpected token " + m_Tokens[m_Pos]);
		}

		private string Peek()
		{
			return m_Pos < m_Tokens.Count ? m_Tokens[m_Pos] : null;
		}

		private string Next()
		{
			if (m_Pos >= m_Tokens.Count)
				throw new InvalidOperationException("MALFORMED_QUERY: unexpected end of query");
			return m_Tokens[m_Pos++];
		}

		private bool Accept(string token)
		{
			if (!string.Equals(Peek(), token, StringComparison.OrdinalIgnoreCase))
				return false;
			++m_Pos;
			return true;
		}

		private void Expect(string token)
		{
			if (!Accept(token))
				throw new InvalidOperationException("MALFORMED_QUERY: expected " + token + " at " + Peek());
		}

		private Func<Func<string, string>, bool> Or()
		{
			Func<Func<string, string>, bool> left = And();
			while (Accept("OR"))
			{
				Func<Func<string, string>, bool> l = left, right = And();
				left = f => l(f) || right(f);
			}
			return left;
		}

		private Func<Func<string, string>, bool> And()
		{
			Func<Func<string, string>, bool> left = Primary();
			while (Accept("AND"))
			{
				Func<Func<string, string>, bool> l = left, right = Primary();
				left = f => l(f) && right(f);
			}
			return left;
		}

		private Func<Func<string, string>, bool> Primary()
		{
			if (Accept("("))
			{
				Func<Func<string, string>, bool> inner = Or();
				Expect(")");
				return inner;
			}
			string field = Next();
			string op = Next();
			string literal = Next();
			string value = string.Equals(literal, "NULL", StringComparison.OrdinalIgnoreCase) ? null
				: literal.StartsWith("'") ? Regex.Unescape(literal.Substring(1, literal.Length - 2).Replace("\\'", "'")) : literal;
			return f => Compare(f(field), op, value);
		}

		private static bool Compare(string actual, string op, string expected)
		{
			if (expected == null || actual == null)
			{
				bool bothNull = expected == null && actual == null;
				switch (op)
				{
					case "=": return bothNull;
					case "<>": case "!=": return !bothNull;
					default: return false;
				}
			}
			int c = ValueComparer.Instance.Compare(SoapServer.Comparable(actual), SoapServer.Comparable(expected));
			switch (op)
			{
				case "=": return c == 0;
				case "<>": case "!=": return c != 0;
				case "<": return c < 0;
				case "<=": return c <= 0;
				case ">": return c > 0;
				case ">=": return c >= 0;
				// LIKE, IN, NOT IN and SOQL's other operators end the query with MALFORMED_QUERY
				// in this stub. When either side is null, they give false without an error
				// instead.
				default: throw new InvalidOperationException("MALFORMED_QUERY: unknown operator " + op);
			}
		}
	}
}
