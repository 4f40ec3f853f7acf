// Stand-in for SQL Server: rewrites one parsed T-SQL fragment into PostgreSQL text. It walks the fragment's
// tokens and replaces only the sub-fragments PostgreSQL does not take as written (TOP, APPLY, ISNULL, IIF,
// CONVERT, DATEADD/DATEDIFF, data types, [names], dbo., #temp, table hints); variables become placeholders.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// Rewrites one parsed T-SQL fragment as PostgreSQL text. The constructor walks the tree and uses
/// TieneRegla to record each fragment that needs a rewrite in _reglas, keyed by its first token
/// index. Marcar puts caller-chosen fragments at the front of that list. Emitir and EmitirRango
/// copy tokens in order and skip the indices passed to Saltar; where an index has recorded
/// fragments, they take the one ending furthest inside the range and emit Extra's text, or Regla's
/// if Extra gives null. Regla builds its text by calling Emitir on child fragments, so nested
/// rewrites apply too.
/// </summary>
public sealed class Traductor
{
    private readonly IList<TSqlParserToken> _t;
    private readonly Dictionary<int, List<TSqlFragment>> _reglas = new();
    private readonly HashSet<int> _saltos = new();
    private readonly Func<string, string> _variable;

    /// <summary>Rewrites chosen by the caller for fragments it marks (returns null for the default rule).</summary>
    public Func<TSqlFragment, string> Extra;

    private static readonly HashSet<string> ReservadasPg = new(StringComparer.OrdinalIgnoreCase)
        { "limit", "offset", "user", "analyse", "analyze", "both", "leading", "trailing", "only", "do", "placing", "verbose", "window" };

    public Traductor(TSqlFragment raiz, Func<string, string> variable)
    {
        _t = raiz.ScriptTokenStream;
        _variable = variable;
        raiz.Accept(new Recolector(this));
    }

    public void Marcar(TSqlFragment f)
    {
        if (!_reglas.TryGetValue(f.FirstTokenIndex, out var l)) _reglas[f.FirstTokenIndex] = l = new();
        l.Insert(0, f);
    }

    public void Saltar(int desde, int hasta) { for (int i = desde; i <= hasta; i++) _saltos.Add(i); }

    /// <summary>Index of the keyword token just before a fragment (e.g. INTO before the target name).</summary>
    public int TokenAnterior(int indice)
    {
        var i = indice - 1;
        while (i >= 0 && (_t[i].TokenType == TSqlTokenType.WhiteSpace || _t[i].TokenType == TSqlTokenType.SingleLineComment || _t[i].TokenType == TSqlTokenType.MultilineComment)) i--;
        return i;
    }

    private sealed class Recolector(Traductor tr) : TSqlFragmentVisitor
    {
        public override void Visit(TSqlFragment f)
        {
            if (f.FirstTokenIndex >= 0 && TieneRegla(f))
            {
                if (!tr._reglas.TryGetValue(f.FirstTokenIndex, out var l)) tr._reglas[f.FirstTokenIndex] = l = new();
                l.Add(f);
            }
        }
    }

    private static bool TieneRegla(TSqlFragment f) => f switch
    {
        QuerySpecification q => q.TopRowFilter != null,
        UnqualifiedJoin u => u.UnqualifiedJoinType != UnqualifiedJoinType.CrossJoin,
        FunctionCall fc => fc.CallTarget != null || fc.FunctionName.Value.ToUpperInvariant() is "ISNULL" or "DATEADD" or "DATEDIFF" or "CONCAT",
        IIfCall or ConvertCall or CastCall or SqlDataTypeReference => true,
        SchemaObjectName => true,
        BooleanIsNullExpression b => b.Expression is VariableReference,
        NamedTableReference n => n.TableHints.Count > 0,
        SelectScalarExpression s => s.ColumnName != null && (s.ColumnName.ValueExpression != null || s.ColumnName.FirstTokenIndex < s.Expression.FirstTokenIndex),
        _ => false
    };

    public string Emitir(TSqlFragment f)
    {
        if (f == null) return "";
        if (_reglas.TryGetValue(f.FirstTokenIndex, out var l) && l.Contains(f)) return Extra?.Invoke(f) ?? Regla(f);
        return EmitirRango(f.FirstTokenIndex, f.LastTokenIndex, null);
    }

    private string EmitirRango(int a, int b, TSqlFragment excluir)
    {
        var sb = new StringBuilder();
        for (int i = a; i <= b; i++)
        {
            if (_saltos.Contains(i)) continue;
            if (_reglas.TryGetValue(i, out var lista))
            {
                TSqlFragment elegido = null;
                foreach (var f in lista)
                    if (f != excluir && f.LastTokenIndex <= b && (elegido == null || f.LastTokenIndex > elegido.LastTokenIndex)) elegido = f;
                if (elegido != null)
                {
                    sb.Append(' ').Append(Extra?.Invoke(elegido) ?? Regla(elegido)).Append(' ');
                    i = elegido.LastTokenIndex;
                    continue;
                }
            }
            sb.Append(Token(_t[i]));
        }
        return sb.ToString();
    }

    private string Token(TSqlParserToken t)
    {
        switch (t.TokenType)
        {
            case TSqlTokenType.SingleLineComment:
            case TSqlTokenType.MultilineComment:
            case TSqlTokenType.Semicolon:
                return " ";
            case TSqlTokenType.QuotedIdentifier:
                return Ident(t.Text.Substring(1, t.Text.Length - 2).Replace("]]", "]").Replace("\"\"", "\""));
            case TSqlTokenType.Identifier:
                return Ident(t.Text);
            case TSqlTokenType.Variable:
                return t.Text.StartsWith("@@") ? t.Text.Substring(2) : _variable(t.Text);
            case TSqlTokenType.UnicodeStringLiteral:
                return t.Text.Substring(1);
            default:
                return t.Text;
        }
    }

    public static string Ident(string nombre)
    {
        if (nombre.StartsWith("#")) return "\"" + nombre.ToLowerInvariant() + "\"";
        if (Regex.IsMatch(nombre, "^[A-Za-z_][A-Za-z0-9_]*$") && !ReservadasPg.Contains(nombre)) return nombre;
        return "\"" + (ReservadasPg.Contains(nombre) ? nombre.ToLowerInvariant() : nombre.Replace("\"", "\"\"")) + "\"";
    }

    private string Regla(TSqlFragment f)
    {
        switch (f)
        {
            case QuerySpecification q:
                var top = q.TopRowFilter;
                return EmitirRango(q.FirstTokenIndex, top.FirstTokenIndex - 1, q) + " " +
                       EmitirRango(top.LastTokenIndex + 1, q.LastTokenIndex, q) + " LIMIT " + Emitir(top.Expression);
            case UnqualifiedJoin u:
                return Emitir(u.FirstTableReference) +
                       (u.UnqualifiedJoinType == UnqualifiedJoinType.CrossApply ? " CROSS JOIN LATERAL " : " LEFT JOIN LATERAL ") +
                       Emitir(u.SecondTableReference) + (u.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply ? " ON TRUE" : "");
            case FunctionCall fc:
                return Funcion(fc);
            case IIfCall iif:
                return $"CASE WHEN {Emitir(iif.Predicate)} THEN {Emitir(iif.ThenExpression)} ELSE {Emitir(iif.ElseExpression)} END";
            case CastCall c:
                return $"CAST({Emitir(c.Parameter)} AS {Emitir(c.DataType)})";
            case ConvertCall cc:
                return Convertir(cc);
            case SqlDataTypeReference dt:
                return TipoPg(dt);
            case SchemaObjectName son:
                return Ident(son.BaseIdentifier.Value);
            case BooleanIsNullExpression b:
                return Emitir(b.Expression) + "::text" + (b.IsNot ? " IS NOT NULL" : " IS NULL");
            case NamedTableReference n:
                return Emitir(n.SchemaObject) + (n.Alias != null ? " " + Ident(n.Alias.Value) : "");
            case SelectScalarExpression s:
                return Emitir(s.Expression) + " AS " + Ident(s.ColumnName.Value);
        }
        throw new InvalidOperationException(f.GetType().Name);
    }

    private string Funcion(FunctionCall fc)
    {
        var nombre = fc.FunctionName.Value.ToUpperInvariant();
        var args = fc.Parameters.Select(Emitir).ToList();
        switch (nombre)
        {
            case "ISNULL":
                return $"COALESCE({string.Join(", ", args)})";
            case "DATEADD":
            case "DATEDIFF":
                args[0] = "'" + ParteFecha(fc.Parameters[0]) + "'";
                return $"{nombre.ToLowerInvariant()}({string.Join(", ", args)})";
            case "CONCAT":
                return "concat(" + string.Join(", ", fc.Parameters.Select((p, i) => p is VariableReference ? args[i] + "::text" : args[i])) + ")";
            default:
                return Ident(fc.FunctionName.Value) + "(" + string.Join(", ", args) + ")";
        }
    }

    private static string ParteFecha(ScalarExpression e)
    {
        var s = e is ColumnReferenceExpression c ? c.MultiPartIdentifier.Identifiers.Last().Value : e is IdentifierLiteral il ? il.Value : e.ToString();
        return s.ToLowerInvariant() switch
        {
            "dd" or "d" or "day" => "day",
            "mm" or "m" or "month" => "month",
            "yy" or "yyyy" or "year" => "year",
            "wk" or "ww" or "week" => "week",
            "hh" or "hour" => "hour",
            "mi" or "n" or "minute" => "minute",
            "ss" or "s" or "second" => "second",
            var x => x
        };
    }

    private string Convertir(ConvertCall cc)
    {
        var x = Emitir(cc.Parameter);
        var tipo = cc.DataType as SqlDataTypeReference;
        var estilo = (cc.Style as IntegerLiteral)?.Value;
        if (estilo == null || tipo == null) return $"CAST({x} AS {Emitir(cc.DataType)})";
        var opcion = tipo.SqlDataTypeOption;
        var formato = estilo == "103" ? "DD/MM/YYYY" : estilo == "112" ? "YYYYMMDD" : null;
        if (formato == null) return $"CAST({x} AS {TipoPg(tipo)})";
        if (opcion is SqlDataTypeOption.Date or SqlDataTypeOption.DateTime or SqlDataTypeOption.DateTime2 or SqlDataTypeOption.SmallDateTime)
            return $"CAST(to_date(CAST({x} AS text), '{formato}') AS {TipoPg(tipo)})";
        var largo = tipo.Parameters.Count > 0 && int.TryParse(tipo.Parameters[0].Value, out var n) ? n : 30;
        return $"CAST(to_char(CAST({x} AS timestamp), '{formato}') AS varchar({largo}))";
    }

    public static string TipoPg(SqlDataTypeReference dt)
    {
        var p = dt.Parameters.Select(l => l.Value).ToList();
        var largo = p.Count > 0 ? (p[0].Equals("max", StringComparison.OrdinalIgnoreCase) ? null : p[0]) : null;
        return dt.SqlDataTypeOption switch
        {
            SqlDataTypeOption.Int => "integer",
            SqlDataTypeOption.BigInt => "bigint",
            SqlDataTypeOption.SmallInt or SqlDataTypeOption.TinyInt => "smallint",
            SqlDataTypeOption.Bit => "boolean",
            SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric => p.Count == 0 ? "numeric(18,0)" : $"numeric({string.Join(",", p)})",
            SqlDataTypeOption.Money => "numeric(19,4)",
            SqlDataTypeOption.SmallMoney => "numeric(10,4)",
            SqlDataTypeOption.Float => "double precision",
            SqlDataTypeOption.Real => "real",
            SqlDataTypeOption.Char or SqlDataTypeOption.NChar => $"char({largo ?? "1"})",
            SqlDataTypeOption.VarChar or SqlDataTypeOption.NVarChar => largo == null ? "text" : $"varchar({largo})",
            SqlDataTypeOption.Text or SqlDataTypeOption.NText => "text",
            SqlDataTypeOption.Date => "date",
            SqlDataTypeOption.DateTime or SqlDataTypeOption.DateTime2 or SqlDataTypeOption.SmallDateTime => "timestamp",
            SqlDataTypeOption.Time => "time",
            SqlDataTypeOption.UniqueIdentifier => "uuid",
            _ => dt.SqlDataTypeOption.ToString().ToLowerInvariant()
        };
    }
}
