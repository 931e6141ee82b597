// Part of the stand-in for Microsoft SQL Server (see Program.cs): a small T-SQL parser and interpreter
// for the statements this project sends. A batch is parsed whole, then run statement by statement
// against the catalog.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public sealed class SqlBatch
{
    private enum Kind { Word, Quoted, Str, NStr, Num, Var, Sym, End }

    private readonly record struct Token(Kind Kind, string Text);

    private abstract record Expr;
    private sealed record Lit(object? Value, SqlType Type) : Expr;
    private sealed record Param(string Name) : Expr;
    private sealed record Global(string Name) : Expr;
    private sealed record Col(string Name) : Expr;
    private sealed record Call(string Name, List<Expr> Args) : Expr;
    private sealed record Cast(Expr Inner, SqlType Type) : Expr;
    private sealed record Binary(string Op, Expr Left, Expr Right) : Expr;
    private sealed record IsNull(Expr Inner, bool Negated) : Expr;
    private sealed record Exists(Query Query) : Expr;

    private sealed record Item(Expr? Expr, string? Alias, string? Variable);
    private sealed record Query(List<Item> Items, List<string>? From, Expr? Where, List<(Expr Expr, bool Descending)> Order, Expr? Top);
    private sealed record Argument(string? Name, Expr Value, bool Output);

    /// <summary>The columns and current row an expression is evaluated against.</summary>
    private sealed record Scope(IReadOnlyList<Column> Columns, object?[] Row)
    {
        public static readonly Scope Empty = new([], []);

        public int Index(string name)
        {
            for (int i = 0; i < Columns.Count; i++)
                if (Columns[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return i;
            throw new SqlError(207, $"Invalid column name '{name}'.");
        }
    }

    private readonly List<Token> _tokens;
    private int _pos;
    private readonly Session _session;
    private readonly Dictionary<string, (object? Value, SqlType Type)> _variables;

    private SqlBatch(Session session, string sql, Dictionary<string, (object? Value, SqlType Type)> variables)
    {
        _tokens = Tokenize(sql);
        _session = session;
        _variables = variables;
    }

    private Catalog Catalog => _session.Server.Catalog;
    private TokenWriter Out => _session.Output;

    /// <summary>An empty set of variables; their names ignore case, as the server's collation does.</summary>
    public static Dictionary<string, (object? Value, SqlType Type)> Variables() => new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses the whole batch, then runs its statements in order. The variables start as the
    /// given parameters and end as the batch left them.
    /// </summary>
    public static void Run(Session session, string sql, Dictionary<string, (object? Value, SqlType Type)> variables)
    {
        var batch = new SqlBatch(session, sql, variables);
        var statements = new List<Action>();
        while (batch.Peek.Kind != Kind.End)
        {
            if (!batch.Accept(";"))
                statements.Add(batch.Statement());
        }
        foreach (var statement in statements)
            statement();
    }

    // ----- tokens -----

    private static List<Token> Tokenize(string s)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? s.Length : end + 2;
                continue;
            }
            int start = i;
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'')
            {
                tokens.Add(new(Kind.NStr, Quoted(s, ref i, 1, '\'')));
                continue;
            }
            if (c == '\'') { tokens.Add(new(Kind.Str, Quoted(s, ref i, 0, '\''))); continue; }
            if (c == '[') { tokens.Add(new(Kind.Quoted, Quoted(s, ref i, 0, ']'))); continue; }
            if (c == '"') { tokens.Add(new(Kind.Quoted, Quoted(s, ref i, 0, '"'))); continue; }
            // Only digits and dots make a number here, so a binary literal such as 0x1F, which SQL
            // Server reads as varbinary, becomes the number 0 followed by the word x1F, and 1e5
            // likewise splits into 1 and e5.
            if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                tokens.Add(new(Kind.Num, s[start..i]));
                continue;
            }
            if (char.IsLetter(c) || c is '_' or '#' or '@')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '@' or '$')) i++;
                string word = s[start..i];
                tokens.Add(new(word.StartsWith('@') ? Kind.Var : Kind.Word, word));
                continue;
            }
            string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
            if (two is "<>" or "!=" or ">=" or "<=")
            {
                tokens.Add(new(Kind.Sym, two));
                i += 2;
                continue;
            }
            tokens.Add(new(Kind.Sym, c.ToString()));
            i++;
        }
        tokens.Add(new(Kind.End, ""));
        return tokens;
    }

    // Reads a delimited token starting at s[i + skip], where a doubled closing delimiter stands for itself.
    private static string Quoted(string s, ref int i, int skip, char close)
    {
        var text = new StringBuilder();
        for (i += skip + 1; ; i++)
        {
            if (i >= s.Length)
                throw new SqlError(105, $"Unclosed quotation mark after the character string '{text}'.", 15);
            if (s[i] == close)
            {
                if (i + 1 < s.Length && s[i + 1] == close) { text.Append(close); i++; continue; }
                i++;
                return text.ToString();
            }
            text.Append(s[i]);
        }
    }

    private Token Peek => _tokens[_pos];

    private bool IsWord(string word) =>
        Peek is { Kind: Kind.Word } t && t.Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    private bool Accept(string text)
    {
        var t = Peek;
        if ((t.Kind is Kind.Word or Kind.Sym) && t.Text.Equals(text, StringComparison.OrdinalIgnoreCase))
        {
            _pos++;
            return true;
        }
        return false;
    }

    private void Expect(string text)
    {
        if (!Accept(text))
            throw Syntax();
    }

    private SqlError Syntax() =>
        new(102, Peek.Kind == Kind.End ? "Incorrect syntax near the end of the batch." : $"Incorrect syntax near '{Peek.Text}'.", 15);

    private string Name()
    {
        var t = Peek;
        if (t.Kind is not (Kind.Word or Kind.Quoted))
            throw Syntax();
        _pos++;
        return t.Text;
    }

    /// <summary>A dotted name of up to four parts; an omitted part (as in db..name) is empty.</summary>
    private List<string> MultiPartName()
    {
        var parts = new List<string> { Peek.Text == "." ? "" : Name() };
        while (Accept("."))
            parts.Add(Peek.Text == "." ? "" : Name());
        return parts;
    }

    private int Integer()
    {
        if (Peek.Kind != Kind.Num || !int.TryParse(Peek.Text, CultureInfo.InvariantCulture, out int n))
            throw Syntax();
        _pos++;
        return n;
    }

    /// <summary>A type as in <c>varchar(40)</c>, <c>decimal(9,2)</c> or <c>nvarchar(max)</c>, and its COLLATE clause when allowed.</summary>
    private SqlType Type(bool collate)
    {
        string name = Name();
        if (!SqlType.IsKnown(name))
            throw new SqlError(2715, $"Cannot find data type {name}.");
        var args = new List<int>();
        if (Accept("("))
        {
            do args.Add(Accept("max") ? -1 : Integer());
            while (Accept(","));
            Expect(")");
        }
        string? collation = null;
        if (collate && Accept("COLLATE"))
        {
            collation = Name();
            if (!Collations.Exists(collation))
                throw new SqlError(448, $"Invalid collation '{collation}'.");
            collation = Collations.Canonical(collation);
        }
        return SqlType.FromSql(name, args, collation ?? _session.Database.Collation);
    }

    // ----- statements -----

    private Action Statement()
    {
        if (Accept("BEGIN"))
        {
            var block = new List<Action>();
            while (!Accept("END"))
            {
                if (!Accept(";"))
                    block.Add(Statement());
            }
            return () => block.ForEach(a => a());
        }
        if (Accept("DECLARE")) return Declare();
        if (Accept("SELECT")) return Select();
        if (Accept("IF")) return If();
        if (Accept("USE")) return Use(Name());
        if (Accept("SET")) return Set();
        if (Accept("EXEC") || Accept("EXECUTE")) return Exec();
        if (Accept("CREATE")) return Create();
        if (Accept("DROP")) return Drop();
        if (Accept("DELETE")) return Delete();
        // INSERT is taken only as INSERT BULK; INSERT ... VALUES and INSERT ... SELECT, which SQL
        // Server runs, fail here with error 102.
        if (Accept("INSERT") && Accept("BULK")) return InsertBulk();
        throw Syntax();
    }

    private Action If()
    {
        var condition = Expression();
        var then = Statement();
        Accept(";");
        var otherwise = Accept("ELSE") ? Statement() : null;
        return () =>
        {
            if (Eval(condition, Scope.Empty) is true)
                then();
            else
                otherwise?.Invoke();
        };
    }

    private Action Use(string name) => () =>
    {
        var database = Catalog.Database(name) ?? throw Missing(name);
        Out.EnvChange(1, database.Name, _session.Database.Name);
        _session.Database = database;
        Out.Info(5701, $"Changed database context to '{database.Name}'.");
        Out.Done(TokenWriter.DoneMore, 0, null);
    };

    private Action Declare()
    {
        var declared = new List<(string Name, SqlType Type, Expr? Value)>();
        do
        {
            string name = Variable();
            Accept("AS");
            var type = Type(collate: false);
            declared.Add((name, type, Accept("=") ? Expression() : null));
        }
        while (Accept(","));
        return () =>
        {
            foreach (var (name, type, value) in declared)
                _variables[name] = (value == null ? null : Converted(Eval(value, Scope.Empty), type), type);
        };
    }

    private string Variable()
    {
        if (Peek.Kind != Kind.Var)
            throw Syntax();
        return _tokens[_pos++].Text;
    }

    private void Assign(string name, object? value)
    {
        var type = Parameter(name).Type;
        _variables[name] = (Converted(value, type), type);
    }

    private Action Set()
    {
        if (Peek.Kind == Kind.Var)
        {
            string variable = Variable();
            Expect("=");
            var value = Expression();
            return () => Assign(variable, Eval(value, Scope.Empty));
        }
        string option = Name();
        bool on = Accept("ON");
        if (!on)
            Expect("OFF");
        return () =>
        {
            // Only FMTONLY changes what this server answers; the other ON/OFF options change nothing here.
            if (option.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase))
                _session.FormatOnly = on;
            Out.Done(TokenWriter.DoneMore, 0, null);
        };
    }

    private Action Exec()
    {
        if (Accept("("))
        {
            var text = Expression();
            Expect(")");
            // Dynamic SQL is a batch of its own, which does not see the caller's variables.
            return () => Run(_session, Convert.ToString(Eval(text, Scope.Empty), CultureInfo.InvariantCulture) ?? "", Variables());
        }
        var name = MultiPartName();
        var args = new List<Argument>();
        if (Peek.Kind != Kind.End && Peek.Text != ";" && !IsKeyword(Peek.Text))
        {
            do
            {
                string? parameter = null;
                if (Peek.Kind == Kind.Var && _tokens[_pos + 1].Text == "=")
                {
                    parameter = Variable();
                    _pos++;
                }
                var value = Expression();
                args.Add(new Argument(parameter, value, Accept("OUTPUT") || Accept("OUT")));
            }
            while (Accept(","));
        }
        return () =>
        {
            string procedure = name[^1].ToLowerInvariant();
            if (procedure == "sp_executesql" && args.Count > 0)
                ExecuteSql(args);
            else if (procedure == "sp_tablecollations_100" && args.Count == 1)
                TableCollations(name, args[0].Value);
            else
                throw new SqlError(2812, $"Could not find stored procedure '{string.Join(".", name)}'.");
        };
    }

    /// <summary>sp_executesql: runs a statement with the parameters its declaration names, and hands OUTPUT ones back.</summary>
    private void ExecuteSql(List<Argument> args)
    {
        string Text(Expr e) => Convert.ToString(Eval(e, Scope.Empty), CultureInfo.InvariantCulture) ?? "";
        var declaration = new SqlBatch(_session, args.Count > 1 ? Text(args[1].Value) : "", []);
        var inner = Variables();
        var outputs = new List<(string Inner, string Outer)>();
        while (declaration.Peek.Kind != Kind.End)
        {
            string name = declaration.Variable();
            var type = declaration.Type(collate: false);
            declaration.Accept("OUTPUT");
            declaration.Accept("OUT");
            declaration.Accept(",");
            // Only arguments passed by name reach the statement here, so one given by position
            // after the first two stays NULL, while SQL Server binds positional values to the
            // declared parameters in order.
            var arg = args.Skip(2).FirstOrDefault(a => name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
            inner[name] = (arg == null ? null : Converted(Eval(arg.Value, Scope.Empty), type), type);
            if (arg is { Output: true, Value: Param outer })
                outputs.Add((name, outer.Name));
        }
        Run(_session, Text(args[0].Value), inner);
        foreach (var (name, outer) in outputs)
            Assign(outer, inner[name].Value);
    }

    /// <summary>sp_tablecollations_100: each column of a table with its collation, in TDS form and by name.</summary>
    private void TableCollations(List<string> procedure, Expr objectName)
    {
        var name = new SqlBatch(_session, Convert.ToString(Eval(objectName, Scope.Empty), CultureInfo.InvariantCulture) ?? "", []).MultiPartName();
        var table = FindTable(name[^1].StartsWith('#') ? _session.Temp : Database(procedure), name);
        Column[] columns =
        [
            new("colid", SqlType.Int, false), new("name", SqlType.SysName, false),
            new("tds_collation", new SqlType("binary", 5), true), new("collation", SqlType.SysName, true),
        ];
        Result(columns, table.Columns.Select((c, i) => new object?[]
        {
            i + 1, c.Name, c.Type.IsCharacter ? Collations.Wire(c.Type.Collation) : null, c.Type.IsCharacter ? c.Type.Collation : null,
        }).ToList(), "");
    }

    private static SqlError Missing(string database) =>
        new(911, $"Database '{database}' does not exist. Make sure that the name is entered correctly.");

    private Action Create()
    {
        if (Accept("DATABASE"))
        {
            string name = Name();
            return () =>
            {
                if (_session.Undo != null)
                    throw new SqlError(226, "CREATE DATABASE statement not allowed within multi-statement transaction.");
                if (Catalog.Database(name) != null)
                    throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
                Catalog.Databases.Add(new Database(Catalog.Databases.Max(d => d.Id) + 1, name));
                Out.Done(TokenWriter.DoneMore, 0, null);
            };
        }
        if (Accept("SCHEMA"))
        {
            string name = Name();
            if (Accept("AUTHORIZATION"))
                Name();
            // CREATE SCHEMA runs here at any place in a batch, while SQL Server refuses it unless
            // it is the first statement of its batch.
            return () =>
            {
                var database = _session.Database;
                if (database.Schema(name) != null)
                    throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
                database.Schemas.Add(name);
                _session.Changed(() => database.Schemas.Remove(name));
                Out.Done(TokenWriter.DoneMore, 0, null);
            };
        }
        Expect("TABLE");
        var tableName = MultiPartName();
        var key = new List<string>();
        var columns = ColumnList(definitions: true, key);
        return () =>
        {
            var keyColumns = key.Select(k => columns.FindIndex(c => c.Name.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList();
            if (keyColumns.IndexOf(-1) is >= 0 and var missing)
                throw new SqlError(1911, $"Column name '{key[missing]}' does not exist in the target table or view.");
            var database = Database(tableName);
            string schema = SchemaOf(database, tableName);
            if (database.Table(schema, tableName[^1]) != null)
                throw new SqlError(2714, $"There is already an object named '{tableName[^1]}' in the database.");
            var duplicate = columns.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
                throw new SqlError(2705, $"Column names in each table must be unique. Column name '{duplicate.Key}' in table '{tableName[^1]}' is specified more than once.");
            int id = Catalog.NextObjectId();
            // An unnamed key gets a name of SQL Server's form, PK__ and the table's name, then a number.
            var table = new Table(id, schema, tableName[^1], columns)
            {
                PrimaryKey = key.Count == 0 ? null : ($"PK__{tableName[^1][..Math.Min(8, tableName[^1].Length)]}__{id:X16}", keyColumns),
            };
            database.Tables.Add(table);
            _session.Changed(() => database.Tables.Remove(table));
            Out.Done(TokenWriter.DoneMore, 0, null);
        };
    }

    /// <summary>
    /// A parenthesized list of columns as CREATE TABLE and INSERT BULK give them; a PRIMARY KEY
    /// among them adds its column names to <paramref name="key"/>.
    /// </summary>
    private List<Column> ColumnList(bool definitions, List<string>? key = null)
    {
        var columns = new List<Column>();
        Expect("(");
        do
        {
            if (key != null && Accept("PRIMARY"))
            {
                Expect("KEY");
                if (!Accept("CLUSTERED"))
                    Accept("NONCLUSTERED");
                Expect("(");
                do
                {
                    key.Add(Name());
                    if (!Accept("ASC"))
                        Accept("DESC");
                }
                while (Accept(","));
                Expect(")");
                continue;
            }
            string name = Name();
            var type = Type(collate: true);
            bool nullable = true;
            if (definitions && Accept("NOT"))
            {
                Expect("NULL");
                nullable = false;
            }
            else if (definitions)
            {
                Accept("NULL");
            }
            columns.Add(new Column(name, type, nullable));
        }
        while (Accept(","));
        Expect(")");
        return columns;
    }

    private Action Drop()
    {
        Expect("TABLE");
        var name = MultiPartName();
        return () =>
        {
            var database = Database(name);
            var table = database.Table(SchemaName(name), name[^1])
                ?? throw new SqlError(3701, $"Cannot drop the table '{string.Join(".", name)}', because it does not exist or you do not have permission.", 11);
            int index = database.Tables.IndexOf(table);
            database.Tables.RemoveAt(index);
            _session.Changed(() => database.Tables.Insert(index, table));
            Out.Done(TokenWriter.DoneMore, 0, null);
        };
    }

    /// <summary>DELETE FROM a table: every row goes, and comes back on a rollback.</summary>
    private Action Delete()
    {
        Expect("FROM");
        // Nothing after the table name is parsed, so a WHERE clause, which SQL Server uses to pick
        // the rows to delete, makes the whole batch fail with error 102 before any statement runs.
        var name = MultiPartName();
        return () =>
        {
            var table = FindTable(Database(name), name);
            var rows = table.Rows.ToList();
            table.Rows.Clear();
            _session.Changed(() => table.Rows.AddRange(rows));
            Out.Done(TokenWriter.DoneMore, 0xC4, rows.Count);
        };
    }

    private Action InsertBulk()
    {
        var name = MultiPartName();
        var columns = ColumnList(definitions: false);
        return () =>
        {
            var table = FindTable(Database(name), name);
            var map = columns.Select(c => table.Columns.FindIndex(t => t.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            int unknown = map.IndexOf(-1);
            if (unknown >= 0)
                throw new SqlError(207, $"Invalid column name '{columns[unknown].Name}'.");
            // The rows follow as a bulk load message of their own.
            _session.PendingBulk = (table, map);
            Out.Done(TokenWriter.DoneMore, 0, null);
        };
    }

    // ----- SELECT -----

    private Action Select()
    {
        var query = ParseQuery();
        return () =>
        {
            var (columns, rows, tableName) = Rows(query);
            if (query.Items.Any(i => i.Variable != null))
            {
                // An assigning SELECT sends no rows: each row in turn sets the variables.
                foreach (var row in rows)
                {
                    foreach (var item in query.Items)
                        Assign(item.Variable!, Eval(item.Expr!, new Scope(columns, row)));
                }
                return;
            }
            var output = new List<Column>();
            var values = new List<Func<object?[], object?>>();
            var typing = new Scope(columns, new object?[columns.Count]);
            foreach (var (e, alias, _) in query.Items)
            {
                if (e == null)
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        int index = i;
                        output.Add(columns[i]);
                        values.Add(r => r[index]);
                    }
                    continue;
                }
                output.Add(e is Col c ? columns[typing.Index(c.Name)] with { Name = alias ?? columns[typing.Index(c.Name)].Name }
                    : new Column(alias ?? "", TypeOf(e, typing), true));
                values.Add(r => Eval(e, new Scope(columns, r)));
            }
            Result(output, rows.Select(r => values.Select(v => v(r)).ToArray()).ToList(), tableName);
        };
    }

    /// <summary>A SELECT after its keyword: its items, source, filter, order and TOP.</summary>
    private Query ParseQuery()
    {
        Expr? top = null;
        if (Accept("TOP"))
            top = Primary();
        var items = new List<Item>();
        do
        {
            if (Accept("*"))
            {
                items.Add(new Item(null, null, null));
                continue;
            }
            if (Peek.Kind == Kind.Var && _tokens[_pos + 1].Text == "=")
            {
                string variable = Variable();
                _pos++;
                items.Add(new Item(Expression(), null, variable));
                continue;
            }
            var e = Expression();
            string? alias = Accept("AS") || Peek.Kind is Kind.Quoted or Kind.Str || (Peek.Kind == Kind.Word && !IsKeyword(Peek.Text)) ? Name() : null;
            items.Add(new Item(e, alias, null));
        }
        while (Accept(","));
        List<string>? from = Accept("FROM") ? MultiPartName() : null;
        var where = Accept("WHERE") ? Expression() : null;
        var order = new List<(Expr Expr, bool Descending)>();
        if (Accept("ORDER"))
        {
            Expect("BY");
            do
            {
                var e = Expression();
                bool descending = Accept("DESC");
                if (!descending)
                    Accept("ASC");
                order.Add((e, descending));
            }
            while (Accept(","));
        }
        return new Query(items, from, where, order, top);
    }

    /// <summary>The source rows a query chooses, filtered, ordered and cut to its TOP.</summary>
    private (IReadOnlyList<Column> Columns, List<object?[]> Rows, string TableName) Rows(Query query)
    {
        var (columns, rows, tableName) = query.From == null ? ([], [[]], "") : Source(query.From);
        IEnumerable<object?[]> chosen = query.Where == null ? rows : rows.Where(r => Eval(query.Where, new Scope(columns, r)) is true);
        foreach (var (e, descending) in query.Order.AsEnumerable().Reverse())
        {
            var comparer = Comparer<object?>.Create(Compare);
            chosen = descending ? chosen.OrderByDescending(r => Eval(e, new Scope(columns, r)), comparer)
                : chosen.OrderBy(r => Eval(e, new Scope(columns, r)), comparer);
        }
        if (query.Top != null)
            chosen = chosen.Take(Convert.ToInt32(Eval(query.Top, Scope.Empty), CultureInfo.InvariantCulture));
        return (columns, chosen.ToList(), tableName);
    }

    private static bool IsKeyword(string word) =>
        word.ToUpperInvariant() is "FROM" or "WHERE" or "ORDER" or "AND" or "OR" or "SET" or "SELECT" or "EXEC" or "IF" or "ELSE" or "USE" or "CREATE" or "DROP" or "DELETE" or "INSERT"
            or "DECLARE" or "BEGIN" or "END" or "OUTPUT" or "OUT";

    private void Result(IReadOnlyList<Column> columns, List<object?[]> rows, string tableName)
    {
        Out.ColumnMetadata(columns, tableName);
        if (_session.FormatOnly)
        {
            Out.Done(TokenWriter.DoneMore, 0xC1, null);
            return;
        }
        foreach (var row in rows)
            Out.Row(columns, row);
        Out.Done(TokenWriter.DoneMore, 0xC1, rows.Count);
    }

    private Database Database(List<string> name) =>
        name[^1].StartsWith('#') ? _session.Temp : name.Count >= 3 && name[^3] != "" ? Catalog.Database(name[^3]) ?? throw Missing(name[^3]) : _session.Database;

    /// <summary>The schema a name gives, dbo when it gives none.</summary>
    private static string SchemaName(List<string> name) => name.Count >= 2 && name[^2] != "" ? name[^2] : "dbo";

    private static string SchemaOf(Database database, List<string> name)
    {
        string schema = SchemaName(name);
        return database.Schema(schema)
            ?? throw new SqlError(2760, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.");
    }

    private static Table FindTable(Database database, List<string> name) =>
        database.Table(SchemaName(name), name[^1])
        ?? throw new SqlError(208, $"Invalid object name '{string.Join(".", name)}'.");

    /// <summary>The rows of a table or of one of the catalog views this server offers.</summary>
    private (IReadOnlyList<Column> Columns, List<object?[]> Rows, string TableName) Source(List<string> name)
    {
        var database = Database(name);
        string schema = name.Count >= 2 ? name[^2] : "";
        string view = schema + "." + name[^1];
        var sysname = SqlType.SysName;
        if (view.Equals("sys.databases", StringComparison.OrdinalIgnoreCase))
        {
            return ([new("name", sysname, false), new("database_id", SqlType.Int, false), new("state", new SqlType("tinyint"), true),
                     new("state_desc", new SqlType("nvarchar", 60, Collation: sysname.Collation), true), new("collation_name", sysname, true)],
                Catalog.Databases.Select(d => new object?[] { d.Name, d.Id, (byte)0, "ONLINE", d.Collation }).ToList(), "");
        }
        if (view.Equals("INFORMATION_SCHEMA.TABLES", StringComparison.OrdinalIgnoreCase))
        {
            return ([new("TABLE_CATALOG", sysname, true), new("TABLE_SCHEMA", sysname, true), new("TABLE_NAME", sysname, false),
                     new("TABLE_TYPE", new SqlType("varchar", 10, Collation: sysname.Collation), true)],
                database.Tables.Select(t => new object?[] { database.Name, t.Schema, t.Name, "BASE TABLE" }).ToList(), "");
        }
        if (view.Equals("INFORMATION_SCHEMA.COLUMNS", StringComparison.OrdinalIgnoreCase))
        {
            return ([new("TABLE_CATALOG", sysname, true), new("TABLE_SCHEMA", sysname, true), new("TABLE_NAME", sysname, false),
                     new("COLUMN_NAME", sysname, true), new("ORDINAL_POSITION", SqlType.Int, true),
                     new("IS_NULLABLE", new SqlType("varchar", 3, Collation: sysname.Collation), true), new("DATA_TYPE", sysname, true),
                     new("CHARACTER_MAXIMUM_LENGTH", SqlType.Int, true), new("NUMERIC_PRECISION", new SqlType("tinyint"), true),
                     new("NUMERIC_SCALE", SqlType.Int, true), new("DATETIME_PRECISION", new SqlType("smallint"), true),
                     new("COLLATION_NAME", sysname, true)],
                database.Tables.SelectMany(t => t.Columns.Select((c, i) =>
                {
                    var (chars, precision, scale, datetime) = c.Type.Facts();
                    return new object?[]
                    {
                        database.Name, t.Schema, t.Name, c.Name, i + 1, c.Nullable ? "YES" : "NO", c.Type.Name, chars,
                        precision is { } p ? (byte)p : null, scale, datetime is { } d ? (short)d : null,
                        c.Type.IsCharacter ? c.Type.Collation : null,
                    };
                })).ToList(), "");
        }
        if (view.Equals("sys.all_columns", StringComparison.OrdinalIgnoreCase))
        {
            return ([new("object_id", SqlType.Int, false), new("name", sysname, true), new("column_id", SqlType.Int, false), new("is_nullable", new SqlType("bit"), true)],
                database.Tables.SelectMany(t => t.Columns.Select((c, i) => new object?[] { t.Id, c.Name, i + 1, c.Nullable })).ToList(), "");
        }
        var table = FindTable(database, name);
        return (table.Columns, table.Rows, table.Name);
    }

    // ----- expressions -----

    private Expr Expression()
    {
        var left = AndExpression();
        while (Accept("OR"))
            left = new Binary("OR", left, AndExpression());
        return left;
    }

    private Expr AndExpression()
    {
        var left = Comparison();
        while (Accept("AND"))
            left = new Binary("AND", left, Comparison());
        return left;
    }

    private Expr Comparison()
    {
        var left = Additive();
        if (Accept("IS"))
        {
            bool negated = Accept("NOT");
            Expect("NULL");
            return new IsNull(left, negated);
        }
        if (Peek.Kind == Kind.Sym && Peek.Text is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=")
        {
            string op = Peek.Text;
            _pos++;
            return new Binary(op, left, Additive());
        }
        return left;
    }

    private Expr Additive()
    {
        var left = Primary();
        // + is the only arithmetic operator here; an expression with -, *, / or %, which SQL
        // Server has, fails with error 102, and so does a negative literal such as -1.
        while (Accept("+"))
            left = new Binary("+", left, Primary());
        return left;
    }

    private Expr Primary()
    {
        var t = Peek;
        switch (t.Kind)
        {
            case Kind.Num:
                _pos++;
                // A number literal is read as an int here, so one with a decimal point or beyond
                // int's range cannot be read, while SQL Server gives such a literal the numeric
                // type.
                return new Lit(int.Parse(t.Text, CultureInfo.InvariantCulture), SqlType.Int);
            case Kind.Str:
                _pos++;
                return new Lit(t.Text, new SqlType("varchar", Math.Max(t.Text.Length, 1), Collation: _session.Database.Collation));
            case Kind.NStr:
                _pos++;
                return new Lit(t.Text, new SqlType("nvarchar", Math.Max(t.Text.Length, 1), Collation: _session.Database.Collation));
            case Kind.Var:
                _pos++;
                return t.Text.StartsWith("@@") ? new Global(t.Text[2..].ToUpperInvariant()) : new Param(t.Text);
        }
        if (Accept("("))
        {
            var inner = Expression();
            Expect(")");
            return inner;
        }
        if (Accept("NULL"))
            return new Lit(null, SqlType.Int);
        if (IsWord("EXISTS") && _tokens[_pos + 1].Text == "(")
        {
            _pos += 2;
            Expect("SELECT");
            var query = ParseQuery();
            Expect(")");
            return new Exists(query);
        }
        if (IsWord("CAST") && _tokens[_pos + 1].Text == "(")
        {
            _pos += 2;
            var inner = Expression();
            Expect("AS");
            var type = Type(collate: false);
            Expect(")");
            return new Cast(inner, type);
        }
        if (IsWord("CONVERT") && _tokens[_pos + 1].Text == "(")
        {
            _pos += 2;
            var type = Type(collate: false);
            Expect(",");
            var inner = Expression();
            if (Accept(","))
                Expression();
            Expect(")");
            return new Cast(inner, type);
        }
        var name = MultiPartName();
        if (Accept("("))
        {
            var args = new List<Expr>();
            if (!Accept(")"))
            {
                do args.Add(Expression());
                while (Accept(","));
                Expect(")");
            }
            return new Call(name[^1].ToUpperInvariant(), args);
        }
        return new Col(name[^1]);
    }

    private object? Eval(Expr e, Scope scope)
    {
        switch (e)
        {
            case Lit lit: return lit.Value;
            case Param p: return Parameter(p.Name).Value;
            // @@TRANCOUNT is only ever 0 or 1 here, while SQL Server counts nested transactions;
            // any other @@ name, such as @@VERSION or @@ROWCOUNT, fails with error 137.
            case Global g: return g.Name == "TRANCOUNT"
                ? _session.Undo == null ? 0 : 1
                : throw new SqlError(137, $"Must declare the scalar variable \"@@{g.Name}\".", 15);
            case Col c: return scope.Row[scope.Index(c.Name)];
            case Cast cast: return Converted(Eval(cast.Inner, scope), cast.Type);
            case IsNull isNull: return (Eval(isNull.Inner, scope) == null) != isNull.Negated;
            // The EXISTS subquery is evaluated against its own source alone, so an outer query's
            // column, which SQL Server lets a correlated subquery use, fails with error 207 unless
            // the inner source has a column of that name.
            case Exists exists: return Rows(exists.Query).Rows.Count > 0;
            case Binary { Op: "AND" } and: return Eval(and.Left, scope) is true && Eval(and.Right, scope) is true;
            case Binary { Op: "OR" } or: return Eval(or.Left, scope) is true || Eval(or.Right, scope) is true;
            case Binary bin:
                var left = Eval(bin.Left, scope);
                var right = Eval(bin.Right, scope);
                if (left == null || right == null)
                    return null;
                if (bin.Op == "+")
                    return left is string || right is string ? Convert.ToString(left, CultureInfo.InvariantCulture) + Convert.ToString(right, CultureInfo.InvariantCulture)
                        : Convert.ToDecimal(left, CultureInfo.InvariantCulture) + Convert.ToDecimal(right, CultureInfo.InvariantCulture);
                int cmp = Compare(left, right);
                return bin.Op switch { "=" => cmp == 0, "<>" or "!=" => cmp != 0, "<" => cmp < 0, ">" => cmp > 0, "<=" => cmp <= 0, _ => cmp >= 0 };
            case Call call: return Function(call, scope);
        }
        throw new InvalidOperationException();
    }

    private (object? Value, SqlType Type) Parameter(string name) =>
        _variables.TryGetValue(name, out var p) ? p : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);

    private object? Function(Call call, Scope scope)
    {
        object? Arg(int i) => i < call.Args.Count ? Eval(call.Args[i], scope) : null;
        string? Text(int i) => Arg(i) is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        switch (call.Name)
        {
            case "DB_ID":
                if (call.Args.Count == 0)
                    return _session.Database.Id;
                return Text(0) is { } db ? Catalog.Database(db)?.Id : null;
            case "SCHEMA_ID":
                var schemas = _session.Database.Schemas;
                int index = call.Args.Count == 0 ? 0 : schemas.FindIndex(s => s.Equals(Text(0), StringComparison.OrdinalIgnoreCase));
                return index < 0 ? null : index + 1;
            case "OBJECT_ID":
                if (Text(0) is not { } objectName)
                    return null;
                var parts = new SqlBatch(_session, objectName, []).MultiPartName();
                var home = parts.Count >= 3 && parts[^3] != "" ? Catalog.Database(parts[^3]) : Database(parts);
                // Only tables are looked up, so OBJECT_ID gives NULL here for views, procedures
                // and catalog views that SQL Server would give an id for.
                return home?.Table(SchemaName(parts), parts[^1])?.Id;
            case "HAS_PERMS_BY_NAME":
                // The one login this server knows owns everything on it.
                return 1;
            case "COALESCE" or "ISNULL":
                // The first non-NULL argument wins with no check on how many there are, while SQL
                // Server's ISNULL takes exactly two arguments and refuses any other count.
                return call.Args.Select(a => Eval(a, scope)).FirstOrDefault(v => v != null);
            case "QUOTENAME":
                // No length limit is applied here, while SQL Server's QUOTENAME gives NULL for
                // input longer than 128 characters.
                return Text(0) is { } quoted ? "[" + quoted.Replace("]", "]]") + "]" : null;
            case "SERVERPROPERTY":
                // Each answer is a fixed value, and ENGINEEDITION comes back as the string "3"
                // where SQL Server returns an int inside a sql_variant; an unknown property gives
                // NULL in both.
                return Text(0)?.ToUpperInvariant() switch
                {
                    "PRODUCTVERSION" => _session.Server.Version,
                    "EDITION" => "Stand-in Edition",
                    "ENGINEEDITION" => "3",
                    _ => null,
                };
        }
        throw new SqlError(195, $"'{call.Name}' is not a recognized built-in function name.", 15);
    }

    /// <summary>
    /// Result types follow fixed rules here rather than SQL Server's type precedence: a + whose
    /// left operand is character data is nvarchar(4000), any other + is numeric(38,10), COALESCE
    /// takes its first argument's type where SQL Server takes the highest-precedence one, and
    /// SERVERPROPERTY reports sysname where SQL Server reports sql_variant.
    /// </summary>
    private SqlType TypeOf(Expr e, Scope scope) => e switch
    {
        Lit lit => lit.Type,
        Param p => Parameter(p.Name).Type,
        Global => SqlType.Int,
        Col c => scope.Columns[scope.Index(c.Name)].Type,
        Cast cast => cast.Type,
        IsNull => new SqlType("bit"),
        Binary { Op: "+" } bin when TypeOf(bin.Left, scope).IsCharacter => new SqlType("nvarchar", 4000, Collation: SqlType.DefaultCollation),
        Binary { Op: "+" } => new SqlType("numeric", Precision: 38, Scale: 10),
        Binary => new SqlType("bit"),
        Exists => new SqlType("bit"),
        Call { Name: "DB_ID" or "SCHEMA_ID" or "OBJECT_ID" or "HAS_PERMS_BY_NAME" } => SqlType.Int,
        Call { Name: "COALESCE" or "ISNULL" } call => TypeOf(call.Args[0], scope),
        Call { Name: "QUOTENAME" } => new SqlType("nvarchar", 258, Collation: SqlType.DefaultCollation),
        Call => SqlType.SysName,
        _ => throw new InvalidOperationException(),
    };

    private static object? Converted(object? value, SqlType type)
    {
        if (value == null)
            return null;
        try
        {
            if (value is Variant v)
                value = v.Value;
            if (type.IsCharacter)
            {
                // A date converted to text takes the form yyyy-MM-dd HH:mm:ss.fff here, while SQL
                // Server's default conversion of datetime to character data uses style 0, with the
                // month's name first.
                string text = value is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                return type.Length > 0 && text.Length > type.Length ? text[..type.Length] : text;
            }
            // Encoding and decoding puts the value in the .NET type that this SQL type decodes to.
            return type.Name == "sql_variant" ? value : type.Decode(type.Encode(value is string s && !type.IsCharacter ? Parse(s, type) : value));
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new SqlError(245, $"Conversion failed when converting the value '{value}' to data type {type.Name}.");
        }
    }

    /// <summary>
    /// Text converts to bit as 1 only for "1" or "true" in any case here, so "2" gives 0, where SQL
    /// Server gives 1 for any nonzero number.
    /// </summary>
    private static object Parse(string s, SqlType type) => type.Name switch
    {
        "date" or "datetime" or "datetime2" or "smalldatetime" => DateTime.Parse(s, CultureInfo.InvariantCulture),
        "datetimeoffset" => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture),
        "time" => TimeSpan.Parse(s, CultureInfo.InvariantCulture),
        "uniqueidentifier" => Guid.Parse(s),
        "bit" => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => decimal.Parse(s, CultureInfo.InvariantCulture),
    };

    /// <summary>Orders two values the way a case-insensitive collation compares them; NULL sorts first.</summary>
    private static int Compare(object? a, object? b)
    {
        if (a == null || b == null)
            return a == null ? (b == null ? 0 : -1) : 1;
        if (a is Variant va)
            a = va.Value;
        if (b is Variant vb)
            b = vb.Value;
        if (a is string sa && b is string sb)
            return string.Compare(sa.TrimEnd(), sb.TrimEnd(), StringComparison.OrdinalIgnoreCase);
        if (a is IConvertible && b is IConvertible && a is not (string or DateTime) && b is not (string or DateTime))
            return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
        if (a is string sx)
            a = Converted(sx, new SqlType(b is DateTime ? "datetime" : "decimal", Precision: 38, Scale: 10));
        if (b is string sy)
            b = Converted(sy, new SqlType(a is DateTime ? "datetime" : "decimal", Precision: 38, Scale: 10));
        return Comparer<object>.Default.Compare(a!, b!);
    }
}
