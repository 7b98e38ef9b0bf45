using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LorreVex.Export.Query;

/// <summary>
/// Lightweight SQL interpreter: a hand-written tokeniser and recursive-descent parser, and a
/// tree-walking evaluator that runs alongside the export reader. Only the SELECT shapes an exporter
/// is used for are supported - projection, the one table in FROM, a WHERE clause of comparisons,
/// AND/OR/NOT and parentheses, GROUP BY with aggregates, ORDER BY and a row limit - because the
/// underlying storage is a flat key/value store with no joins or query planner behind it. Anything
/// beyond that is rejected with a clear error rather than silently producing wrong results.
/// </summary>
public sealed class SqlQuery
{
	public string? Owner { get; private set; }
	public string Table { get; private set; } = "";
	public string? Alias { get; private set; }
	public bool Star { get; private set; }
	public bool Distinct { get; private set; }

	public List<(Node Expr, string ColumnName)> Items { get; } = new List<(Node Expr, string ColumnName)>();

	public Node? Where { get; private set; }

	/// <summary>GROUP BY column expressions, in written order; empty when absent.</summary>
	public List<Node> GroupBy { get; } = new List<Node>();

	/// <summary>Sort keys with their descending flag, in precedence order; empty when absent.</summary>
	public List<(Node Expr, bool Desc)> OrderBy { get; } = new List<(Node Expr, bool Desc)>();

	/// <summary>Maximum rows to return, or -1 for no limit.</summary>
	public long Limit { get; private set; } = -1;

	/// <summary>Every aggregate call in the statement, in a stable order - the index each one owns into the running <see cref="AggState"/>.</summary>
	private readonly List<Aggregate> aggregates = new List<Aggregate>();

	internal List<Aggregate> Aggregates { get => aggregates; }

	/// <summary>True when the statement computes aggregates (with or without a GROUP BY).</summary>
	public bool IsAggregate { get => Aggregates.Count > 0 || GroupBy.Count > 0; }

	/// <summary>Dividing a decimal by this strips its trailing zeros without changing its value.</summary>
	private const decimal Normalizer = 1.0000000000000000000000000000m;

	private List<Token> tokens = new List<Token>();
	private int position;
	private string rawSql = "";

	/// <summary>Words that end an expression or a name and so can never be a bare column or alias.</summary>
	private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"FROM", "WHERE", "GROUP", "ORDER", "LIMIT", "FETCH", "AND", "OR", "NOT", "AS", "ASC", "DESC", "LIKE", "IN", "IS", "BETWEEN", "NULL",
	};

	private static readonly HashSet<string> AggregateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"COUNT", "SUM", "MIN", "MAX", "AVG",
	};

	private static readonly HashSet<string> FunctionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"COALESCE", "NVL2", "NVL", "NULLIF", "UPPER", "LOWER", "TRIM", "LTRIM", "RTRIM", "LENGTH", "TO_NUMBER", "TO_CHAR",
		"ABS", "ROUND", "TRUNC", "MOD", "SUBSTR", "INSTR", "REPLACE", "ISNULL", "LEN", "SUBSTRING",
	};


	/// <summary>Parses <paramref name="sql"/> into a query, throwing <see cref="SqlQueryException"/> with a precise location on a syntax error or an unsupported construct.</summary>
	public static SqlQuery Parse(string sql)
	{
		SqlQuery query = new SqlQuery { rawSql = sql, tokens = Tokenize(sql) };
		query.ParseStatement();
		return query;
	}

	/// <summary>Splits the SQL text into tokens, skipping whitespace and comments.</summary>
	private static List<Token> Tokenize(string sql)
	{
		List<Token> result = new List<Token>();
		int p = 0;
		while (p < sql.Length)
		{
			char ch = sql[p];
			if (char.IsWhiteSpace(ch))
				p++;
			else if (ch == '-' && p + 1 < sql.Length && sql[p + 1] == '-')  // -- line comment: some reporting SQL carries them.
			{
				while (p < sql.Length && sql[p] != '\n')
					p++;
			}
			else if (ch == '/' && p + 1 < sql.Length && sql[p + 1] == '*')  // /* block comment */
			{
				int closed = sql.IndexOf("*/", p + 2, StringComparison.Ordinal);
				// An unclosed block comment runs to the end of the text instead of raising an
				// error.
				p = closed < 0 ? sql.Length : closed + 2;
			}
			else if (char.IsLetter(ch) || ch == '_')
			{
				int start = p;
				while (p < sql.Length && (char.IsLetterOrDigit(sql[p]) || sql[p] == '#' || sql[p] == '$' || sql[p] == '_'))
					p++;
				result.Add(new Token(TokenKind.Word, sql.Substring(start, p - start), start));
			}
			else if (char.IsDigit(ch) || (ch == '.' && p + 1 < sql.Length && char.IsDigit(sql[p + 1])))
			{
				int start = p;
				while (p < sql.Length && (char.IsDigit(sql[p]) || sql[p] == '.'))
					p++;
				// An exponent is taken only when a digit or sign follows the E, so "1e" leaves the
				// "e" for a following word token.
				if (p < sql.Length && (sql[p] == 'E' || sql[p] == 'e') && p + 1 < sql.Length && (char.IsDigit(sql[p + 1]) || sql[p + 1] == '+' || sql[p + 1] == '-'))
				{
					p += 2;
					while (p < sql.Length && char.IsDigit(sql[p]))
						p++;
				}
				result.Add(new Token(TokenKind.Number, sql.Substring(start, p - start), start));
			}
			else if (ch == '\'')
			{
				int start = p;
				p++;
				StringBuilder literal = new StringBuilder();
				while (true)
				{
					if (p >= sql.Length)
						throw new SqlQueryException("The SQL string literal is not closed" + DescribeAt(sql, start));
					if (sql[p] == '\'')
					{
						if (p + 1 < sql.Length && sql[p + 1] == '\'')
						{
							// A doubled quote inside a literal stands for one quote: 'it''s' reads
							// as it's.
							literal.Append(sql[p++]);
							p++;
							continue;
						}
						break;
					}
					literal.Append(sql[p]);
					p++;
				}
				p++;
				result.Add(new Token(TokenKind.String, literal.ToString(), start));
			}
			else if (ch == '[')
			{
				int close = sql.IndexOf(']', p + 1);
				if (close < 0)
					throw new SqlQueryException("The [bracketed] identifier is not closed" + DescribeAt(sql, p));
				result.Add(new Token(TokenKind.QuotedWord, sql.Substring(p + 1, close - p - 1), p));
				p = close + 1;
			}
			else if (ch == '"')
			{
				int close = sql.IndexOf('"', p + 1);
				if (close < 0)
					throw new SqlQueryException("The \"quoted\" identifier is not closed" + DescribeAt(sql, p));
				result.Add(new Token(TokenKind.QuotedWord, sql.Substring(p + 1, close - p - 1), p));
				p = close + 1;
			}
			else
			{
				// Two-character operators are tried first so "<=" is not read as "<" then "=".
				string pair = p + 1 < sql.Length ? sql.Substring(p, 2) : "";
				string matched = pair == "<=" || pair == ">=" || pair == "<>" || pair == "!=" || pair == "||" ? pair : ch.ToString();
				if (matched.Length == 1 && "*,()=<>.;+-/%".IndexOf(ch) < 0)
					throw new SqlQueryException($"The character '{ch}' is not SQL.{DescribeAt(sql, p)}");
				// "!=" is stored as "<>" so the parser and evaluator only check one spelling.
				result.Add(new Token(TokenKind.Symbol, matched == "!=" ? "<>" : matched, p));
				p += matched.Length;
			}
		}
		result.Add(new Token(TokenKind.End, "", sql.Length));
		return result;
	}

	/// <summary>The location suffix for an error message: a short excerpt of the SQL from <paramref name="at"/>.</summary>
	private static string DescribeAt(string sql, int at)
	{
		return " near: " + sql.Substring(at, Math.Min(30, sql.Length - at)).ReplaceLineEndings(" ");
	}

	/// <remarks>
	/// Compare as decimals, not doubles: a double cannot represent a whole 19-digit amount in pounds
	/// and pence exactly, so two amounts that differ by a penny would compare equal.
	/// </remarks>
	internal static bool ToNumber(object? v, out decimal r)
	{
		switch (v)
		{
			case decimal dec:
				r = dec;
				return true;
			case string s when decimal.TryParse(s.Trim().AsSpan(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal parsed):
				r = parsed;
				return true;
			default:
				r = default;
				return false;
		}
	}

	internal static string ToText(object? v)
	{
		// Dividing by Normalizer prints 1.500 as 1.5 and 2.00 as 2; a truth value prints as 1 or 0.
		return v == null ? "" : v is decimal d ? (d / Normalizer).ToString(CultureInfo.InvariantCulture) : v is bool b ? (b ? "1" : "0") : (string)v;
	}

	/// <summary>Orders two values: NULL sorts after everything else, numbers numerically, text ordinally ignoring trailing blanks.</summary>
	internal static int Compare(object? a, object? b)
	{
		if (a == null || b == null)
			return a != null ? -1 : b != null ? 1 : 0;
		// Numbers compare numerically only if both sides convert; '10' against 9 compares as
		// numbers, 'abc' against 9 falls back to text.
		if ((a is decimal || b is decimal) && ToNumber(a, out decimal an) && ToNumber(b, out decimal bn))
			return an.CompareTo(bn);
		// Trailing blanks are ignored, so 'ab' equals 'ab  ', as in fixed-width CHAR comparison.
		return String.CompareOrdinal(ToText(a).TrimEnd(' '), ToText(b).TrimEnd(' '));
	}

	private Token Current { get => tokens[position]; }

	private bool IsWord(string word, int ahead = 0)
	{
		if (position + ahead < tokens.Count)
		{
			Token token = tokens[position + ahead];
			if (token.Kind == TokenKind.Word)
				return token.Text.Equals(word, StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}

	private bool IsSymbol(string symbol)
	{
		return Current.Kind == TokenKind.Symbol && Current.Text == symbol;
	}

	private bool AcceptWord(string word)
	{
		if (!IsWord(word))
			return false;
		position++;
		return true;
	}

	private bool AcceptSymbol(string symbol)
	{
		if (!IsSymbol(symbol))
			return false;
		position++;
		return true;
	}

	private SqlQueryException Error(string expected)
	{
		return new SqlQueryException(Current.Kind == TokenKind.End
			? "The SQL ended where " + expected + " was expected."
			: expected + " was expected" + DescribeAt(rawSql, Current.Position));
	}

	private void ExpectWord(string word)
	{
		if (!AcceptWord(word))
			throw Error(word);
	}

	private void ExpectSymbol(string symbol)
	{
		if (!AcceptSymbol(symbol))
			throw Error("'" + symbol + "'");
	}

	/// <summary>Reads an identifier: a quoted one, or a plain word that is not reserved.</summary>
	private string ReadName(string what)
	{
		Token token = Current;
		if (token.Kind == TokenKind.QuotedWord || (token.Kind == TokenKind.Word && !Reserved.Contains(token.Text)))
		{
			position++;
			return token.Text;
		}
		throw Error(what);
	}

	private void ParseStatement()
	{
		if (!AcceptWord("SELECT"))
			throw new SqlQueryException("Only SELECT statements are supported.");
		Distinct = AcceptWord("DISTINCT");
		if (AcceptWord("TOP"))
		{
			bool parenthesised = AcceptSymbol("(");
			Limit = ReadCount();
			if (parenthesised)
				ExpectSymbol(")");
			// Both "SELECT DISTINCT TOP 5" and "SELECT TOP 5 DISTINCT" are accepted.
			Distinct |= AcceptWord("DISTINCT");
		}

		if (AcceptSymbol("*"))
			Star = true;
		else
		{
			do
			{
				int start = Current.Position;
				Node expr = ParseExpression();
				int end = Current.Position;
				string columnName;
				if (AcceptWord("AS"))
					columnName = ReadName("a column name");
				else if (Current.Kind == TokenKind.QuotedWord || (Current.Kind == TokenKind.Word && !Reserved.Contains(Current.Text)))
					columnName = ReadName("a column name");
				else
					columnName = expr is ColumnNode column ? column.Name : rawSql.Substring(start, end - start).Trim();
				Items.Add((expr, columnName));
			}
			while (AcceptSymbol(","));
		}

		ExpectWord("FROM");
		string name = ReadName("a table name");
		if (AcceptSymbol("."))
		{
			Owner = name;
			Table = ReadName("a table name");
		}
		else
			Table = name;

		// A reserved word here begins the next clause, so it cannot be the alias.
		if (Current.Kind == TokenKind.Word && !Reserved.Contains(Current.Text))
			Alias = ReadName("a table alias");

		if (IsSymbol(",") || IsWord("JOIN") || IsWord("INNER") || IsWord("LEFT"))
			throw new SqlQueryException("Joins are not supported: a query reads a single table.");

		if (AcceptWord("WHERE"))
			Where = ParseExpression();

		if (AcceptWord("GROUP"))
		{
			ExpectWord("BY");
			do
				GroupBy.Add(ParseExpression());
			while (AcceptSymbol(","));
		}

		if (AcceptWord("ORDER"))
		{
			ExpectWord("BY");
			do
			{
				Node key = ParseExpression();
				bool desc = AcceptWord("DESC");
				if (!desc)
					AcceptWord("ASC");
				OrderBy.Add((key, desc));
			}
			while (AcceptSymbol(","));
		}

		if (AcceptWord("LIMIT"))
			Limit = ReadCount();
		else
		{
			if (AcceptWord("OFFSET"))
				throw new SqlQueryException("OFFSET is not supported.");
			if (AcceptWord("FETCH"))
			{
				if (!AcceptWord("FIRST"))
					ExpectWord("NEXT");
				Limit = ReadCount();
				if (!AcceptWord("ROWS"))
					ExpectWord("ROW");
				ExpectWord("ONLY");
			}
		}

		AcceptSymbol(";");
		if (Current.Kind != TokenKind.End)
			throw Error("the end of the statement");

		// An ORDER BY key may name a SELECT item by its column name or by its 1-based position.
		for (int i = 0; i < OrderBy.Count; i++)
		{
			(Node expr, bool desc) = OrderBy[i];
			if (expr is ColumnNode column)
			{
				// The first item with a matching column name wins; without a match the name is
				// resolved later as a source column.
				int item = Items.FindIndex(x => x.ColumnName.Equals(column.Name, StringComparison.OrdinalIgnoreCase));
				if (item >= 0)
				{
					OrderBy[i] = (Items[item].Expr, desc);
					continue;
				}
			}
			ResolvePosition(i);
		}
	}

	/// <summary>
	/// A numeric constant from 1 to the item count in ORDER BY key <paramref name="i"/> names a
	/// SELECT item; any other constant stays as a constant key, which sorts nothing.
	/// </summary>
	private void ResolvePosition(int i)
	{
		if (OrderBy[i].Expr is ConstNode constant && constant.Eval(new Context()) is decimal ordinal && ordinal >= 1 && ordinal <= Items.Count)
			OrderBy[i] = (Items[(int)ordinal - 1].Expr, OrderBy[i].Desc);
	}

	private long ReadCount()
	{
		if (Current.Kind != TokenKind.Number || !long.TryParse(Current.Text, out long count) || count < 0)
			throw Error("a row count");
		position++;
		return count;
	}

	private Node ParseExpression()
	{
		Node left = ParseAnd();
		while (AcceptWord("OR"))
			left = new BinaryNode("OR", left, ParseAnd());
		return left;
	}

	private Node ParseAnd()
	{
		Node left = ParseNot();
		while (AcceptWord("AND"))
			left = new BinaryNode("AND", left, ParseNot());
		return left;
	}

	private Node ParseNot()
	{
		if (!AcceptWord("NOT"))
			return ParseComparison();
		return new UnaryNode("NOT", ParseNot());
	}

	private Node ParseComparison()
	{
		Node left = ParseAdditive();
		if (Current.Kind == TokenKind.Symbol)
		{
			string op = Current.Text;
			if (op == "=" || op == "<>" || op == "<" || op == "<=" || op == ">" || op == ">=")
				return new BinaryNode(tokens[position++].Text, left, ParseAdditive());
		}

		if (AcceptWord("IS"))
		{
			bool isNot = AcceptWord("NOT");
			ExpectWord("NULL");
			return new UnaryNode(isNot ? "IS NOT NULL" : "IS NULL", left);
		}

		// Two-token look-ahead: NOT is consumed here only before LIKE, IN or BETWEEN; otherwise it
		// belongs to the NOT handled by ParseNot.
		bool negated = IsWord("NOT") && (IsWord("LIKE", 1) || IsWord("IN", 1) || IsWord("BETWEEN", 1));
		if (negated)
			position++;

		if (AcceptWord("LIKE"))
			return new LikeNode(left, ParseAdditive(), negated);

		if (AcceptWord("IN"))
		{
			ExpectSymbol("(");
			List<Node> values = new List<Node>();
			do
				values.Add(ParseAdditive());
			while (AcceptSymbol(","));
			ExpectSymbol(")");
			return new ListNode(left, values, negated);
		}

		if (AcceptWord("BETWEEN"))
		{
			Node low = ParseAdditive();
			ExpectWord("AND");
			Node high = ParseAdditive();
			// BETWEEN becomes "x >= low AND x <= high", so both ends are included and x is
			// evaluated twice.
			Node range = new BinaryNode("AND", new BinaryNode(">=", left, low), new BinaryNode("<=", left, high));
			return negated ? new UnaryNode("NOT", range) : range;
		}

		return left;
	}

	private Node ParseAdditive()
	{
		Node left = ParseMultiplicative();
		while (Current.Kind == TokenKind.Symbol && (Current.Text == "+" || Current.Text == "-" || Current.Text == "||"))
			left = new BinaryNode(tokens[position++].Text, left, ParseMultiplicative());
		return left;
	}

	private Node ParseMultiplicative()
	{
		Node left = ParseUnary();
		while (Current.Kind == TokenKind.Symbol && (Current.Text == "*" || Current.Text == "/"))
			left = new BinaryNode(tokens[position++].Text, left, ParseUnary());
		return left;
	}

	private Node ParseUnary()
	{
		if (AcceptSymbol("-"))
			return new UnaryNode("-", ParseUnary());
		if (AcceptSymbol("+"))
			return ParseUnary();
		return ParsePrimary();
	}

	/// <summary>Maps a function's alternative spellings onto the one name the evaluator knows.</summary>
	private static string CanonicalName(string name)
	{
		return name == "ISNULL" ? "COALESCE" : name == "LEN" ? "LENGTH" : name == "SUBSTRING" ? "SUBSTR" : name;
	}

	private Node ParsePrimary()
	{
		Token token = Current;
		switch (token.Kind)
		{
			case TokenKind.Number:
				position++;
				if (!decimal.TryParse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number))
					throw new SqlQueryException("The SQL number is not valid: " + token.Text);
				return new ConstNode(number);
			case TokenKind.String:
				position++;
				return new ConstNode(token.Text);
			case TokenKind.Symbol:
				if (token.Text == "(")
				{
					position++;
					Node inner = ParseExpression();
					ExpectSymbol(")");
					return inner;
				}
				break;
			case TokenKind.QuotedWord:
				position++;
				return ParseColumn(token.Text);
			case TokenKind.Word:
				position++;
				if (token.Text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
					return new ConstNode(null);
				if (token.Text.Equals("ROWNUM", StringComparison.OrdinalIgnoreCase))
					return new RowNumberNode();
				if (IsSymbol("("))
				{
					position++;
					string name = token.Text.ToUpperInvariant();
					if (AggregateNames.Contains(name))
					{
						Aggregate aggregate;
						if (name == "COUNT" && AcceptSymbol("*"))
							aggregate = new Aggregate(name, null, false);
						else
						{
							bool distinct = AcceptWord("DISTINCT");
							aggregate = new Aggregate(name, ParseExpression(), distinct);
						}
						ExpectSymbol(")");
						// The slot is the aggregate's index in Aggregates, and each group holds
						// one AggState per slot in the same order.
						aggregate.Slot = Aggregates.Count;
						Aggregates.Add(aggregate);
						return aggregate;
					}
					if (!FunctionNames.Contains(name))
						throw new SqlQueryException($"The SQL function {name}() is not supported. The supported functions are {string.Join(", ", FunctionNames.Order())}.");
					List<Node> args = new List<Node>();
					if (!IsSymbol(")"))
					{
						do
							args.Add(ParseExpression());
						while (AcceptSymbol(","));
					}
					ExpectSymbol(")");
					return new FunctionNode(CanonicalName(name), args);
				}
				if (Reserved.Contains(token.Text))
				{
					// Stepping back leaves the error message pointing at the reserved word itself.
					position--;
					throw Error("an expression");
				}
				return ParseColumn(token.Text);
		}
		throw Error("an expression");
	}

	/// <summary>A column reference, optionally qualified by the table or its alias; the qualifier is dropped.</summary>
	private Node ParseColumn(string name)
	{
		if (!AcceptSymbol("."))
			return new ColumnNode(name);
		if (IsSymbol("*"))
			throw new SqlQueryException("A qualified * is not supported: use * on its own or name the columns.");
		return new ColumnNode(ReadName("a column name"));
	}

	/// <summary>
	/// Resolves every column reference against the reader's column list and returns a runner that
	/// evaluates the query row by row, returning at most <paramref name="limit"/> rows.
	/// </summary>
	public Runner Bind(IReadOnlyList<string> columns, IReadOnlyList<bool> numeric, long limit)
	{
		Dictionary<string, int> ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < columns.Count; i++)
			ordinals.TryAdd(columns[i], i);

		if (Star)
		{
			// * is expanded to every source column at bind time, replacing any items.
			Items.Clear();
			for (int i = 0; i < columns.Count; i++)
				Items.Add((new ColumnNode(columns[i]) { SourceColumn = i }, columns[i]));
			// A position in ORDER BY names one of the expanded items, as it would a listed item.
			for (int i = 0; i < OrderBy.Count; i++)
				ResolvePosition(i);
		}

		foreach (ColumnNode column in RowExpressions().SelectMany(Walk).OfType<ColumnNode>())
		{
			// Columns already resolved, such as those from * expansion, are skipped.
			if (column.SourceColumn >= 0)
				continue;
			if (!ordinals.TryGetValue(column.Name, out int ordinal))
			{
				List<string> similar = columns.Where(c => c.Contains(column.Name, StringComparison.OrdinalIgnoreCase)).Take(6).ToList();
				throw new SqlQueryException("There is no column " + column.Name + "." + (similar.Count > 0 ? " Similar columns: " + string.Join(", ", similar) + "." : ""));
			}
			column.SourceColumn = ordinal;
		}

		if (Where != null && Walk(Where).OfType<Aggregate>().Any())
			throw new SqlQueryException("Aggregate functions are not allowed in the WHERE clause.");

		// Only source columns used by some expression are listed, in ascending order, so the
		// reader can skip the rest.
		int[] needed = RowExpressions().SelectMany(Walk).OfType<ColumnNode>().Select(c => c.SourceColumn).Distinct().Order().ToArray();
		return new Runner(this, columns.Count, needed, numeric, limit);
	}

	/// <summary>A row being inspected; the values an evaluation reads.</summary>
	public sealed class Context
	{
		public long RowNumber;
		internal AggState[]? Aggregates;
		public object?[] Columns = Array.Empty<object?>();
	}

	/// <summary>A node in the expression tree built by the parser.</summary>
	public abstract class Node
	{
		public abstract object? Eval(Context c);

		/// <summary>Every immediate sub-node, for the few passes that walk the tree without evaluating it.</summary>
		internal virtual IEnumerable<Node> Children { get => Array.Empty<Node>(); }

		/// <summary>
		/// Evaluates the node and requires a true result. Use for WHERE predicates.
		///
		/// A <see langword="null"/> (SQL UNKNOWN) value means the predicate isn't satisfied;
		/// <c>IS NULL</c> / <c>IS NOT NULL</c> are the tests for null-ness.
		/// </summary>
		internal bool EvalBool(Context c)
		{
			object? v = Eval(c);
			// Anything other than a true bool, including NULL, rejects the row.
			return v is bool b && b;
		}
	}


	/// <summary>A constant; <see langword="null"/> is the only literal representing SQL NULL.</summary>
	private sealed class ConstNode : Node
	{
		private readonly object? value; public ConstNode(object? v) { this.value = v; }
		public override object? Eval(Context _) => value;
	}


	/// <summary>The count of rows that have passed the WHERE clause so far, plus one: ROWNUM.</summary>
	private sealed class RowNumberNode : Node
	{
		public override object Eval(Context c) => (decimal)c.RowNumber;
	}

	/// <summary>A bare column reference, resolved by <see cref="Bind"/> to the 0-based source column's value.</summary>
	internal sealed class ColumnNode : Node
	{
		public readonly string Name; public int SourceColumn = -1; public ColumnNode(string name) { this.Name = name; }
		public override object? Eval(Context c) => c.Columns[SourceColumn];
	}


	/// <summary>An unary operator: NOT X, IS [NOT] NULL, or a unary minus over an arithmetic expression.</summary>
	private sealed class UnaryNode : Node
	{
		private readonly string op; private readonly Node operand;
		public UnaryNode(string op, Node operand) { this.op = op; this.operand = operand; }
		internal override IEnumerable<Node> Children => new[] { operand };
		public override object? Eval(Context c)
		{
			object? v = operand.Eval(c);
			if (op == "NOT")
				return v is bool b ? !b : null;
			if (op == "IS NULL")
				return v == null;
			if (op == "IS NOT NULL")
				return v != null;
			return ToNumber(v, out decimal n) ? -n : null;
		}
	}


	/// <summary>
	/// A binary operator, written by its SQL text: AND, OR, a comparison, string concatenation or
	/// the four arithmetic operators.
	/// </summary>
	private sealed class BinaryNode : Node
	{
		private readonly string op; private readonly Node left, right;
		public BinaryNode(string op, Node left, Node right) { this.op = op; this.left = left; this.right = right; }
		internal override IEnumerable<Node> Children => new[] { left, right };
		public override object? Eval(Context c)
		{
			// AND/OR are the only operators evaluated not eagerly: FALSE AND <anything> is
			// FALSE and TRUE OR <anything> is TRUE, whatever the right side would have said,
			// so the right side is skipped wherever that short-circuit applies.
			if (op == "AND")
			{
				object? leftValue = left.Eval(c);
				if (leftValue is bool leftTruth && !leftTruth)
					return false;

				object? rightValue = right.Eval(c);
				if (rightValue is bool rightTruth && !rightTruth)
					return false;

				// With neither side FALSE, the result is TRUE only if both are TRUE; a NULL on
				// either side gives UNKNOWN.
				return leftValue is bool && rightValue is bool rightResult && rightResult ? true : null;
			}
			if (op == "OR")
			{
				object? leftValue = left.Eval(c);
				if (leftValue is bool leftTruth && leftTruth)
					return true;

				object? rightValue = right.Eval(c);
				if (rightValue is bool rightTruth && rightTruth)
					return true;

				// With neither side TRUE, the result is FALSE only if both are FALSE; otherwise
				// UNKNOWN.
				return leftValue is bool && rightValue is bool rightResult && !rightResult ? false : null;
			}

			object? lv = left.Eval(c);
			object? rv = right.Eval(c);

			if (op == "||")  // String concatenation: a NULL side counts as empty text; UNKNOWN only when both are NULL.
				return lv == null && rv == null ? null : ToText(lv) + ToText(rv);

			// Comparisons and arithmetic with a NULL side give UNKNOWN, so "col = NULL" never
			// matches; IS NULL is the test for it.
			if (lv == null || rv == null)
				return null;
			switch (op)
			{
				case "=": return Compare(lv, rv) == 0;
				case "<>": return Compare(lv, rv) != 0;
				case "<": return Compare(lv, rv) < 0;
				case "<=": return Compare(lv, rv) <= 0;
				case ">": return Compare(lv, rv) > 0;
				case ">=": return Compare(lv, rv) >= 0;
			}

			if (!ToNumber(lv, out decimal ln) || !ToNumber(rv, out decimal rn))
				return null;
			// An overflowing result, such as decimal.MaxValue * 2, is UNKNOWN rather than an error.
			try
			{
				return op switch
				{
					"+" => ln + rn,
					"-" => ln - rn,
					"*" => ln * rn,
					_ => rn == 0 ? null : (object)(ln / rn)
				};
			}
			catch (OverflowException)
			{
				return null;
			}
		}
	}

	/// <summary>
	/// SQL LIKE: '%' matches any run of characters, '_' any single character, everything else
	/// literally. The pattern is compiled to a regular expression once, and the compiled form is
	/// cached against the pattern text - it is constant across the whole scan, so converting it per
	/// row would be pure waste.
	/// </summary>
	private sealed class LikeNode : Node
	{
		private readonly Node value; private readonly Node pattern; private readonly bool negated;
		private string? cachedPattern; private Regex? compiled;

		public LikeNode(Node value, Node pattern, bool negated) { this.value = value; this.pattern = pattern; this.negated = negated; }
		internal override IEnumerable<Node> Children => new[] { value, pattern };
		public override object? Eval(Context c)
		{
			object? v = value.Eval(c);
			object? p = pattern.Eval(c);
			if (v == null || p == null)
				return null;

			string patternText = ToText(p);
			// The regex is rebuilt only when the pattern text changes, so a constant pattern is
			// compiled once per scan.
			if (compiled == null || patternText != cachedPattern)
			{
				StringBuilder rx = new StringBuilder("^");
				foreach (char ch in patternText)
					rx.Append(ch == '%' ? ".*" : ch == '_' ? "." : Regex.Escape(ch.ToString()));
				rx.Append('$');
				// Singleline lets % and _ also match line breaks.
				compiled = new Regex(rx.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
				cachedPattern = patternText;
			}
			return compiled.IsMatch(ToText(v)) != negated;
		}
	}

	/// <summary>
	/// [NOT] IN with a parenthesised value list.
	/// </summary>
	private sealed class ListNode : Node
	{
		private readonly Node value; private readonly List<Node> values; private readonly bool negated;

		public ListNode(Node value, List<Node> values, bool negated) { this.value = value; this.values = values; this.negated = negated; }
		internal override IEnumerable<Node> Children => values.Prepend(value);

		public override object? Eval(Context c)
		{
			object? v = value.Eval(c);
			if (v == null)
				return null;
			foreach (Node choice in values)
			{
				object? o = choice.Eval(c);
				// NULL list entries never match, so "x NOT IN (1, NULL)" is TRUE for x = 2.
				if (o != null && Compare(v, o) == 0)
					return !negated;
			}
			return negated;
		}
	}


	/// <summary>A scalar function call: COALESCE, NVL, NVL2, NULLIF, UPPER, LOWER, the trims, LENGTH, TO_NUMBER, TO_CHAR, ABS, ROUND, TRUNC, MOD, SUBSTR, INSTR and REPLACE.</summary>
	private sealed class FunctionNode : Node
	{
		private static object? Text(string s)
		{
			// An empty result becomes NULL, so TRIM('  ') is NULL.
			return s.Length == 0 ? null : s;
		}
		/// <summary>TO_CHAR-style formatting of the value as a calendar date.</summary>
		private static string FormatDate(string v, string format)
		{
			// Only reformat a genuine calendar value. Everything else - a free-text
			// description - passes straight through.
			if (v.Length < 10 || v[4] != '-' || v[7] != '-')
				return v;

			StringBuilder sb = new StringBuilder();

			string fmt = format.ToUpperInvariant();
			int p = 0;
			while (p < fmt.Length)
			{
				if (Match("YYYY", fmt, ref p))
					sb.Append(At(0, 4, v));
				else if (Match("YY", fmt, ref p))
					sb.Append(At(2, 2, v));
				else if (Match("MM", fmt, ref p))
					sb.Append(At(5, 2, v));
				else if (Match("DD", fmt, ref p))
					sb.Append(At(8, 2, v));
				else if (Match("HH24", fmt, ref p) || Match("HH", fmt, ref p))
					sb.Append(At(11, 2, v));
				else if (Match("MI", fmt, ref p))
					sb.Append(At(14, 2, v));
				else if (Match("SS", fmt, ref p))
					sb.Append(At(17, 2, v));
				else
					sb.Append(format[p++]);
			}
			return sb.ToString();
		}

		private static bool Match(string token, string format, ref int p)
		{
			if (String.CompareOrdinal(format, p, token, 0, token.Length) != 0)
				return false;
			p += token.Length;
			return true;
		}

		private static string At(int start, int length, string s)
		{
			// A part beyond the end of the value, like the time on a date-only value, prints as
			// zeros.
			return start + length > s.Length ? new string('0', length) : s.Substring(start, length);
		}
		private readonly string name; private readonly List<Node> arguments;
		public FunctionNode(string name, List<Node> args) { this.name = name; this.arguments = args; }
		internal override IEnumerable<Node> Children => arguments;

		public override object? Eval(Context c)
		{
			object? Arg(int i) => i < arguments.Count ? arguments[i].Eval(c) : null;

			// COALESCE stops at the first non-null argument, so the remaining ones are never evaluated.
			if (this.name == "COALESCE" || this.name == "NVL")
			{
				foreach (Node argument in arguments)
				{
					object? v = argument.Eval(c);
					if (v != null)
						return v;
				}
				return null;
			}
			if (this.name == "NVL2")
				return Arg(0) != null ? Arg(1) : Arg(2);
			if (this.name == "NULLIF")
			{
				object? a = Arg(0);
				if (a != null)
				{
					object? b = Arg(1);
					if (b != null && Compare(a, b) == 0)
						return null;
				}
				return a;
			}
			object? arg = Arg(0);
			if (arg == null)
				return null;
			switch (name)
			{
				case "UPPER":
					return ToText(arg).ToUpperInvariant();
				case "LOWER":
					return ToText(arg).ToLowerInvariant();
				case "TRIM":
					return Text(ToText(arg).Trim(' '));
				case "LTRIM":
					return Text(ToText(arg).TrimStart(' '));
				case "RTRIM":
					return Text(ToText(arg).TrimEnd(' '));
				case "LENGTH":
					// Trailing blanks do not count, so LENGTH('ab  ') is 2.
					return (decimal)ToText(arg).TrimEnd(' ').Length;
				case "TO_NUMBER":
				{
					return ToNumber(arg, out decimal number) ? number : null;
				}
				case "ABS":
				{
					return ToNumber(arg, out decimal number) ? Math.Abs(number) : null;
				}
				case "ROUND":
				case "TRUNC":
				{
					if (!ToNumber(arg, out decimal n))
						return arg;

					// Decimal places are clamped to 0..20; fractional places are cut, so 2.7
					// becomes 2.
					int dp = ToNumber(Arg(1), out decimal d) ? (int)Math.Clamp(d, 0, 20) : 0;
					if (name == "ROUND")
						return Math.Round(n, dp, MidpointRounding.AwayFromZero);
					decimal scale = (decimal)Math.Pow(10, dp);
					// With 2 places, 3.14159 becomes truncate(314.159) / 100 = 3.14.
					return Math.Truncate(n * scale) / scale;
				}
				case "MOD":
				{
					return ToNumber(arg, out decimal a)
						&& ToNumber(Arg(1), out decimal m)
						&& m != 0 ? a % m : null;
				}
				case "SUBSTR":
				{
					string text = ToText(arg);
					if (!ToNumber(Arg(1), out decimal from))
						return null;
					// SUBSTR('hello', 2) starts at index 1 ('ello'); SUBSTR('hello', -2) starts at
					// index 3 ('lo'); a start of 0 acts like 1.
					int start = from > 0 ? (int)from - 1 : from < 0 ? text.Length + (int)from : 0; // SQL is 1-based; a negative start counts from the end.
					if (start < 0 || start >= text.Length)
						return null;
					int length = arguments.Count > 2 && ToNumber(Arg(2), out decimal count)
						? (int)Math.Min(count, text.Length - start)
						: text.Length - start;
					return length > 0 ? text.Substring(start, length) : null;
				}
				case "INSTR":
				{
					object? inner = Arg(1);
					if (inner == null)
						return null;
					// Gives the 1-based position, or 0 when not found since IndexOf returns -1.
					return (decimal)(ToText(arg).IndexOf(ToText(inner), StringComparison.Ordinal) + 1);
				}
				case "REPLACE":
				{
					object? find = Arg(1);
					// An empty or NULL search text leaves the value as it is; a NULL replacement
					// removes the found text.
					return find == null || ToText(find).Length <= 0 ? arg : Text(ToText(arg).Replace(ToText(find), ToText(Arg(2))));
				}
				case "TO_CHAR":
				{
					if (arguments.Count > 1)
					{
						object? format = Arg(1);
						if (format != null)
							return FormatDate(ToText(arg), ToText(format));
					}
					return ToText(arg);
				}
			}

			return null;
		}
	}

	/// <summary>
	/// An aggregate call, evaluated per row but accumulated per group: COUNT(*), COUNT(expr),
	/// COUNT(DISTINCT expr), SUM, AVG, MIN, MAX. Its argument is reached by <see cref="Walk"/> rather than
	/// through <see cref="Node.Children"/>.
	/// </summary>
	internal sealed class Aggregate : Node
	{
		public readonly string Name; public readonly Node? Argument; public readonly bool Distinct; public int Slot;
		public Aggregate(string name, Node? arg, bool distinct)
		{
			this.Name = name;
			this.Argument = arg;
			this.Distinct = distinct;
		}

		/// <summary>Adds the current row to <paramref name="state"/>.</summary>
		public void Accumulate(Context c, AggState state)
		{
			if (Argument == null)
			{
				// COUNT(*) counts every row, NULLs included, since it has no argument to evaluate.
				state.Count++;
				return;
			}
			object? v = Argument.Eval(c);
			if (v == null)
				return;
			// DISTINCT compares text with trailing blanks trimmed, so 5 and '5' count once; NULLs
			// were already skipped above.
			if (Distinct && !(state.DistinctSeen ??= new HashSet<string>(StringComparer.Ordinal)).Add(ToText(v).TrimEnd(' ')))
				return;
			state.Count++;
			switch (Name)
			{
				case "SUM":
				case "AVG":
					if (ToNumber(v, out decimal n))
						state.Sum += n;
					break;
				case "MIN":
					if (state.Extreme == null || Compare(v, state.Extreme) < 0)
						state.Extreme = v;
					break;
				case "MAX":
					if (state.Extreme == null || Compare(v, state.Extreme) > 0)
						state.Extreme = v;
					break;
			}
		}

		public override object? Eval(Context c)
		{
			AggState state = c.Aggregates![Slot];
			if (Name == "COUNT")
				return (decimal)state.Count;
			if (Name == "SUM")
				return state.Count == 0 ? null : state.Sum;
			// AVG divides by the count of non-null values, including values that were not numbers
			// and added nothing to Sum.
			if (Name == "AVG")
				return state.Count == 0 ? null : state.Sum / state.Count;
			return state.Extreme;
		}
	}

	/// <summary>
	/// The running state of one aggregate call within one group.
	/// </summary>
	internal sealed class AggState
	{
		public long Count; public decimal Sum; public object? Extreme; public HashSet<string>? DistinctSeen;
	}

	public sealed class Runner
	{
		private readonly SqlQuery query; private readonly IReadOnlyList<bool> numeric; private readonly long ceiling; private readonly Context context;
		private readonly HashSet<string>? distinctSeen; private long emitted;

		/// <summary>True when the query's own limit is the one in force, so reaching it is not a truncation.</summary>
		private readonly bool limitBinds; private readonly int[] needed; public long RowsRead { get; private set; } public bool Truncated { get; private set; }

		public string[] ColumnNames { get => query.Items.Select(i => i.ColumnName).ToArray(); }

		public int[] Needed { get => needed; }
		private readonly List<(object?[] Values, object?[] OrderKeys)> collected = new List<(object?[] Values, object?[] OrderKeys)>();
		private readonly Dictionary<string, (object?[] Sample, AggState[] Aggregates)> groups = new Dictionary<string, (object?[] Sample, AggState[] Aggregates)>(StringComparer.Ordinal);
		private readonly StringBuilder key = new StringBuilder();

		internal Runner(SqlQuery q, int columnCount, int[] needed, IReadOnlyList<bool> numeric, long ceiling)
		{
			query = q;
			this.numeric = numeric;

			// The effective ceiling is the smaller of the query's limit and the caller's; -1 in
			// Limit means only the caller's applies.
			this.ceiling = q.Limit >= 0 ? Math.Min(q.Limit, ceiling) : ceiling;
			// When the query's limit is at or under the caller's ceiling, reaching it is what was
			// asked for and not reported as truncation.
			limitBinds = q.Limit >= 0 && q.Limit <= ceiling;
			this.needed = needed;
			context = new Context { Columns = new object?[columnCount] };
			if (q.Distinct)
				distinctSeen = new HashSet<string>(StringComparer.Ordinal);
		}

		/// <summary>Pushes one cell's text into the row being evaluated.</summary>
		public void Set(int column, string? text)
		{
			// A numeric column whose text does not parse as a decimal keeps its text, so a stray
			// non-number still compares as text instead of failing the row.
			context.Columns[column] = text == null ? null : numeric[column] && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) ? number : text;
		}

		public void Set(int column, decimal number)
		{
			context.Columns[column] = number;
		}

		public bool Offer()
		{
			RowsRead++;
			// ROWNUM is the count of rows that passed WHERE so far plus one, set before WHERE
			// runs, so "ROWNUM <= 3" keeps the first three matching rows: rejected rows do not
			// advance it.
			context.RowNumber = emitted + 1;
			if (query.Where != null && !query.Where.EvalBool(context))
				return true;
			emitted++;

			if (query.IsAggregate)
			{
				key.Clear();
				foreach (Node g in query.GroupBy)
					key.Append(ToText(g.Eval(context)).TrimEnd(' ')).Append('\u0001');
				string keyText = key.ToString();
				if (!groups.TryGetValue(keyText, out var group))
				{
					if (groups.Count >= 1000000)
						throw new SqlQueryException("The scan produced more than 1,000,000 groups (the GROUP BY is unmatched by the records). Narrow the WHERE clause or index the grouping columns.");
					// The first row of a group is copied, because the context's column array is
					// reused for every row; non-aggregate SELECT items of the group are later read
					// from this sample.
					object?[] sample = (object?[])context.Columns.Clone();
					group = (sample, query.aggregates.Select(_ => new AggState()).ToArray());
					groups.Add(keyText, group);
				}
				foreach (Aggregate a in query.aggregates)
					a.Accumulate(context, group.Aggregates[a.Slot]);
				return true;
			}

			object?[] values = new object?[query.Items.Count];
			for (int i = 0; i < values.Length; i++)
				values[i] = query.Items[i].Expr.Eval(context);

			if (Repeats(values))
				return true;

			if (query.OrderBy.Count == 0)
			{
				// Reached only when a previous call returned true with a full buffer, that is when
				// the caller's ceiling, not the query's limit, applies; stopping here marks the
				// result as cut short.
				if (collected.Count >= ceiling)
				{
					Truncated = !limitBinds;
					return false;
				}

				collected.Add((values, Array.Empty<object?>()));
				// Returning false asks the caller to stop reading; with the query's own limit this
				// happens as soon as the last wanted row is kept.
				return !limitBinds || collected.Count < ceiling;
			}

			object?[] order = new object?[query.OrderBy.Count];
			for (int i = 0; i < order.Length; i++)
				order[i] = query.OrderBy[i].Expr.Eval(context);

			collected.Add((values, order));

			// ORDER BY cannot stop the scan early; collapse to the ceiling as it grows so memory
			// tracks the kept rows, not the table's full row count.
			if (collected.Count >= Math.Max(4 * ceiling, 20_000))
				SortAndCap();
			return true;
		}

		/// <summary>Under DISTINCT, true for a row whose values repeat a row already kept; the row is remembered otherwise.</summary>
		private bool Repeats(object?[] values) =>
			distinctSeen != null && !distinctSeen.Add(String.Join('\u0001', values.Select(v => ToText(v).TrimEnd(' '))));

		/// <summary>Compares two rows' ORDER BY keys, honouring each key's descending flag.</summary>
		private int SortComparison(object?[] a, object?[] b)
		{
			for (int i = 0; i < a.Length; i++)
			{
				int order = Compare(a[i], b[i]);
				if (order != 0)
					return query.OrderBy[i].Desc ? -order : order;
			}
			return 0;
		}

		/// <summary>
		/// Sorts the collected rows stably and drops rows past the ceiling.
		/// </summary>
		private void SortAndCap()
		{
			// The original index is the tie-breaker, so rows with equal keys keep scan order
			// across repeated collapses.
			List<(object?[] Values, object?[] OrderKeys)> sorted = collected.Select((r, i) => (r, i)).OrderBy(x => x.r.OrderKeys, Comparer<object?[]>.Create(SortComparison)).ThenBy(x => x.i).Select(x => x.r).ToList();
			if (sorted.Count > ceiling)
			{
				Truncated = !limitBinds;
				sorted.RemoveRange((int)ceiling, sorted.Count - (int)ceiling);
			}
			collected.Clear();
			collected.AddRange(sorted);
		}

		public List<string[]> Finish()
		{
			if (query.IsAggregate)
			{
				// An aggregate query with no GROUP BY always yields one row, even with no input:
				// COUNT gives 0 and SUM, AVG, MIN and MAX give NULL.
				if (groups.Count == 0 && query.GroupBy.Count == 0)
					groups.Add("", (new object?[context.Columns.Length], query.aggregates.Select(_ => new AggState()).ToArray()));
				foreach (var group in groups.Values)
				{
					Context resultCtx = new Context { Columns = group.Sample, Aggregates = group.Aggregates };
					object?[] values = query.Items.Select(i => i.Expr.Eval(resultCtx)).ToArray();
					// DISTINCT drops a grouped row that repeats one already kept.
					if (!Repeats(values))
						collected.Add((values, query.OrderBy.Select(o => o.Expr.Eval(resultCtx)).ToArray()));
				}
			}

			// A grouped query sorts after aggregating, ordering BY an aggregate is legal.
			if (query.OrderBy.Count > 0 || collected.Count > ceiling)
			{
				if (query.OrderBy.Count > 0)
					SortAndCap();
				else
				{
					// Rows are in scan order: keep the first ones.
					Truncated = !limitBinds;
					collected.RemoveRange((int)ceiling, collected.Count - (int)ceiling);
				}
			}
			return collected.Select(r => r.Values.Select(v => v == null ? null : ToText(v)).ToArray()).ToList();
		}
	}

	/// <summary>Every top-level expression of the statement: the SELECT list, the WHERE clause, the grouping keys and the sort keys.</summary>
	private IEnumerable<Node> RowExpressions()
	{
		foreach ((Node Expr, string ColumnName) item in Items)
			yield return item.Expr;
		if (Where != null)
			yield return Where;
		foreach (Node g in GroupBy)
			yield return g;
		foreach ((Node Expr, bool Desc) order in OrderBy)
			yield return order.Expr;
	}

	/// <summary>Depth-first flattening of an expression tree's node set, including aggregate arguments.</summary>
	private static IEnumerable<Node> Walk(Node root)
	{
		yield return root;
		foreach (Node child in root.Children)
			foreach (Node node in Walk(child))
				yield return node;
		// Aggregate keeps its argument out of Children, so this is the only way passes reach
		// columns inside it.
		if (root is Aggregate aggregate && aggregate.Argument != null)
			foreach (Node node in Walk(aggregate.Argument))
				yield return node;
	}

	/// <summary>
	/// One token's kind. <see cref="Word"/> is a plain identifier, which may be a reserved word;
	/// <see cref="QuotedWord"/> is a [bracketed] or "quoted" identifier, which is always a name.
	/// </summary>
	private enum TokenKind
	{
		Word,
		QuotedWord,
		Number,
		String,
		Symbol,
		End,
	}

	/// <summary>One lexical token, with its 0-based character offset for error messages.</summary>
	private readonly record struct Token(TokenKind Kind, string Text, int Position);
}
