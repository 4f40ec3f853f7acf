// Stand-in for SQL Server: one session per TDS connection, on its own PostgreSQL connection. A batch is
// parsed with ScriptDom and run statement by statement, as SQL Server does: variables live here and reach
// PostgreSQL as parameters, only row-returning statements give result sets, #temp tables live in the session.
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public sealed class Sesion(string cadenaPg) : IDisposable
{
    private readonly NpgsqlConnection _pg = Abrir(cadenaPg);

    private static NpgsqlConnection Abrir(string cadena)
    {
        var c = new NpgsqlConnection(cadena);
        c.Open();
        return c;
    }

    public void Dispose() => _pg.Dispose();

    /// <summary>The reset-connection flag: a pooled connection starts over without the old session's temp tables.</summary>
    public void Reiniciar()
    {
        using var cmd = new NpgsqlCommand("DISCARD TEMP", _pg);
        cmd.ExecuteNonQuery();
    }

    public List<ResultSet> EjecutarLote(string sql, Dictionary<string, Valor> variables)
    {
        var parser = new TSql160Parser(true);
        var script = (TSqlScript)parser.Parse(new StringReader(sql), out var errores);
        if (errores.Count > 0) throw new ErrorSql($"Sintaxis incorrecta cerca de la línea {errores[0].Line}: {errores[0].Message}", 102);
        var resultados = new List<ResultSet>();
        // All batches of the script share one variables dictionary, so a variable declared before
        // a GO is still set in later batches, while SQL Server ends every variable's scope at the
        // end of its batch.
        foreach (var lote in script.Batches)
            foreach (var s in lote.Statements)
                Ejecutar(s, variables, resultados);
        return resultados;
    }

    private void Ejecutar(TSqlStatement s, Dictionary<string, Valor> vars, List<ResultSet> resultados)
    {
        switch (s)
        {
            case DeclareVariableStatement d:
                foreach (var e in d.Declarations)
                {
                    var v = new Valor { TipoSql = TipoSql(e.DataType) };
                    if (e.Value != null) v.Dato = Evaluar(e.Value, e, v.TipoSql, vars);
                    // Declaring the same name again overwrites its value and type here, while SQL
                    // Server rejects the batch because the variable is already declared.
                    vars[e.VariableName.Value] = v;
                }
                break;
            case SetVariableStatement set:
            {
                var v = Variable(vars, set.Variable.Name);
                v.Dato = Evaluar(set.Expression, set, v.TipoSql, vars);
                break;
            }
            case IfStatement si:
                if (Predicado(si.Predicate, si, vars)) Ejecutar(si.ThenStatement, vars, resultados);
                else if (si.ElseStatement != null) Ejecutar(si.ElseStatement, vars, resultados);
                break;
            case WhileStatement mientras:
                while (Predicado(mientras.Predicate, mientras, vars)) Ejecutar(mientras.Statement, vars, resultados);
                break;
            case BeginEndBlockStatement bloque:
                foreach (var x in bloque.StatementList.Statements) Ejecutar(x, vars, resultados);
                break;
            case ExecuteStatement ex when ex.ExecuteSpecification.ExecutableEntity is ExecutableStringList cadenas:
            {
                var texto = string.Concat(cadenas.Strings.Select(c => c is StringLiteral l ? l.Value : Convert.ToString(Variable(vars, ((VariableReference)c).Name).Dato)));
                // A #temp table created inside the dynamic SQL stays on this PostgreSQL connection
                // after the EXEC returns, whereas SQL Server drops temp tables created in a
                // dynamic-SQL scope when that scope ends.
                resultados.AddRange(EjecutarLote(texto, new Dictionary<string, Valor>(StringComparer.OrdinalIgnoreCase)));
                break;
            }
            case ExecuteStatement ex when ex.ExecuteSpecification.ExecutableEntity is ExecutableProcedureReference pr:
                BloqueoDeAplicacion(ex, pr, vars);
                break;
            case FunctionStatementBody fn:
                CrearFuncion(fn);
                break;
            case SelectStatement sel:
                Seleccionar(sel, vars, resultados);
                break;
            default:
            {
                var (sql, ps) = Traducir(s, vars);
                using var cmd = Comando(sql, ps);
                cmd.ExecuteNonQuery();
                break;
            }
        }
    }

    private void Seleccionar(SelectStatement sel, Dictionary<string, Valor> vars, List<ResultSet> resultados)
    {
        var asignaciones = (sel.QueryExpression as QuerySpecification)?.SelectElements.OfType<SelectSetVariable>().ToList() ?? new();
        var ps = new List<NpgsqlParameter>();
        var tr = NuevoTraductor(sel, vars, ps);
        foreach (var a in asignaciones) tr.Marcar(a);
        tr.Extra = f => f is SelectSetVariable a ? $"CAST(({tr.Emitir(a.Expression)}) AS {TipoPg(Variable(vars, a.Variable.Name).TipoSql)})" : null;
        if (sel.Into != null) tr.Saltar(tr.TokenAnterior(sel.Into.FirstTokenIndex), sel.Into.LastTokenIndex);
        var sql = tr.Emitir(sel);

        if (sel.Into != null)
        {
            using var cmd = Comando($"CREATE {(sel.Into.BaseIdentifier.Value.StartsWith("#") ? "TEMP " : "")}TABLE {Traductor.Ident(sel.Into.BaseIdentifier.Value)} AS {sql}", ps);
            cmd.ExecuteNonQuery();
            return;
        }
        var rs = Consultar(sql, ps);
        if (asignaciones.Count == 0) { resultados.Add(rs); return; }
        // SELECT @v = ... keeps the variables unchanged when no row comes back; otherwise the last row wins.
        if (rs.Filas.Count == 0) return;
        var ultima = rs.Filas[^1];
        for (int i = 0; i < asignaciones.Count; i++) Variable(vars, asignaciones[i].Variable.Name).Dato = ultima[i] ?? DBNull.Value;
    }

    /// <summary>sp_getapplock / sp_releaseapplock on PostgreSQL session advisory locks: 0 granted, -1 after the timeout.</summary>
    private void BloqueoDeAplicacion(ExecuteStatement ex, ExecutableProcedureReference pr, Dictionary<string, Valor> vars)
    {
        // Only sp_getapplock and sp_releaseapplock are run; any other procedure name gives error
        // 2812 here, whereas SQL Server runs any procedure that exists.
        var proc = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value.ToLowerInvariant();
        var args = pr.Parameters.ToDictionary(p => p.Variable?.Name ?? "", p => Evaluar(p.ParameterValue, p, "nvarchar(4000)", vars), StringComparer.OrdinalIgnoreCase);
        var recurso = Convert.ToString(args.GetValueOrDefault("@Resource"));
        int res;
        if (proc == "sp_getapplock")
        {
            // A missing @LockTimeout counts as -1, and any negative value puts the deadline in the
            // past, so the lock is tried twice without waiting, while -1 waits without limit in
            // SQL Server. @LockMode and @LockOwner are ignored: every lock is exclusive and held
            // by the session, whereas SQL Server's default owner is the transaction.
            var limite = DateTime.UtcNow.AddMilliseconds(Convert.ToInt32(args.GetValueOrDefault("@LockTimeout") ?? "-1"));
            using var cmd = Comando("SELECT pg_try_advisory_lock(hashtext($1))", new() { new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text, Value = recurso } });
            while (!(bool)cmd.ExecuteScalar() && DateTime.UtcNow < limite) Thread.Sleep(100);
            // A lock granted after waiting still returns 0 here; SQL Server returns 1 in that
            // case.
            res = (bool)cmd.ExecuteScalar() ? 0 : -1;
        }
        else if (proc == "sp_releaseapplock")
        {
            using var cmd = Comando("SELECT pg_advisory_unlock(hashtext($1))", new() { new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text, Value = recurso } });
            res = (bool)cmd.ExecuteScalar() ? 0 : -999;
        }
        else throw new ErrorSql($"No se encontró el procedimiento almacenado '{proc}'.", 2812);
        if (ex.ExecuteSpecification.Variable != null) Variable(vars, ex.ExecuteSpecification.Variable.Name).Dato = res;
    }

    /// <summary>
    /// CREATE/ALTER FUNCTION becomes a PL/pgSQL function of the same name and arguments, so queries can call it per row.
    /// Variables become v_ locals, table variables session temp tables emptied on each call.
    /// </summary>
    private void CrearFuncion(FunctionStatementBody f)
    {
        var tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string Var(string n) => tablas.Contains(n) ? Traductor.Ident("#" + n) : "v_" + n.TrimStart('@').ToLowerInvariant();
        string Expr(TSqlFragment e) => new Traductor(e, Var).Emitir(e);
        var decl = new System.Text.StringBuilder("_r record;\n");
        var args = new List<string>();
        foreach (var p in f.Parameters)
        {
            var tipo = TipoPg(TipoSql(p.DataType));
            var suelto = tipo is "date" or "timestamp" ? "timestamp" : tipo.StartsWith("varchar") || tipo.StartsWith("char") ? "text" : tipo;
            args.Add($"a_{Var(p.VariableName.Value)} {suelto}");
            decl.Append($"{Var(p.VariableName.Value)} {tipo} := a_{Var(p.VariableName.Value)};\n");
        }

        string Cuerpo(TSqlStatement s) => s switch
        {
            DeclareVariableStatement d => string.Concat(d.Declarations.Select(e =>
            {
                decl.Append($"{Var(e.VariableName.Value)} {TipoPg(TipoSql(e.DataType))};\n");
                return e.Value == null ? "" : $"{Var(e.VariableName.Value)} := {Expr(e.Value)};\n";
            })),
            DeclareTableVariableStatement t => TablaVariable(t),
            SetVariableStatement set => $"{Var(set.Variable.Name)} := {Expr(set.Expression)};\n",
            IfStatement si => $"IF {Expr(si.Predicate)} THEN\n{Cuerpo(si.ThenStatement)}" + (si.ElseStatement != null ? $"ELSE\n{Cuerpo(si.ElseStatement)}" : "") + "END IF;\n",
            WhileStatement w => $"WHILE {Expr(w.Predicate)} LOOP\n{Cuerpo(w.Statement)}END LOOP;\n",
            BeginEndBlockStatement b => string.Concat(b.StatementList.Statements.Select(Cuerpo)),
            ReturnStatement r => $"RETURN {Expr(r.Expression)};\n",
            SelectStatement sel when sel.QueryExpression is QuerySpecification q && q.SelectElements.OfType<SelectSetVariable>().Any() => Asignar(sel, q),
            _ => Expr(s) + ";\n"
        };
        string TablaVariable(DeclareTableVariableStatement t)
        {
            tablas.Add(t.Body.VariableName.Value);
            var cols = string.Join(", ", t.Body.Definition.ColumnDefinitions.Select(c => $"{Traductor.Ident(c.ColumnIdentifier.Value)} {TipoPg(TipoSql(c.DataType))}"));
            return $"CREATE TEMP TABLE IF NOT EXISTS {Var(t.Body.VariableName.Value)} ({cols});\nDELETE FROM {Var(t.Body.VariableName.Value)};\n";
        }
        // SELECT @a = x, @b = y FROM ...: the last row wins and no row leaves the variables as they were.
        string Asignar(SelectStatement sel, QuerySpecification q)
        {
            var sets = q.SelectElements.OfType<SelectSetVariable>().ToList();
            var tr = new Traductor(sel, Var);
            foreach (var a in sets) tr.Marcar(a);
            tr.Extra = x => x is SelectSetVariable a ? $"{tr.Emitir(a.Expression)} AS c{sets.IndexOf(a)}" : null;
            return $"FOR _r IN {tr.Emitir(sel)} LOOP\n" + string.Concat(sets.Select((a, i) => $"{Var(a.Variable.Name)} := _r.c{i};\n")) + "END LOOP;\n";
        }

        var cuerpo = string.Concat(f.StatementList.Statements.Select(Cuerpo));
        var retorno = f.ReturnType is ScalarFunctionReturnType sr ? TipoPg(TipoSql(sr.DataType)) : "numeric";
        using var cmd = Comando($"CREATE OR REPLACE FUNCTION {Traductor.Ident(f.Name.BaseIdentifier.Value)}({string.Join(", ", args)}) RETURNS {retorno} AS $cuerpo$\nDECLARE\n{decl}BEGIN\n{cuerpo}END\n$cuerpo$ LANGUAGE plpgsql VOLATILE", new());
        cmd.ExecuteNonQuery();
    }

    private static Valor Variable(Dictionary<string, Valor> vars, string nombre) =>
        vars.TryGetValue(nombre, out var v) ? v : throw new ErrorSql($"Debe declarar la variable escalar \"{nombre}\".", 137);

    private object Evaluar(ScalarExpression e, TSqlFragment raiz, string tipo, Dictionary<string, Valor> vars)
    {
        var ps = new List<NpgsqlParameter>();
        var tr = NuevoTraductor(raiz, vars, ps);
        using var cmd = Comando($"SELECT CAST(({tr.Emitir(e)}) AS {TipoPg(tipo)})", ps);
        return Normalizar(cmd.ExecuteScalar()) ?? DBNull.Value;
    }

    private bool Predicado(BooleanExpression e, TSqlFragment raiz, Dictionary<string, Valor> vars)
    {
        var ps = new List<NpgsqlParameter>();
        var tr = NuevoTraductor(raiz, vars, ps);
        using var cmd = Comando($"SELECT CASE WHEN {tr.Emitir(e)} THEN 1 ELSE 0 END", ps);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    private static object Normalizar(object v) => v is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : v;

    private (string, List<NpgsqlParameter>) Traducir(TSqlFragment f, Dictionary<string, Valor> vars)
    {
        var ps = new List<NpgsqlParameter>();
        return (NuevoTraductor(f, vars, ps).Emitir(f), ps);
    }

    /// <summary>Each occurrence of a variable becomes its own positional parameter.</summary>
    private static Traductor NuevoTraductor(TSqlFragment f, Dictionary<string, Valor> vars, List<NpgsqlParameter> ps) =>
        new(f, nombre =>
        {
            ps.Add(Parametro(Variable(vars, nombre)));
            return "$" + ps.Count;
        });

    /// <summary>Text goes with unknown type, so PostgreSQL infers it from the context as SQL Server converts implicitly.</summary>
    private static NpgsqlParameter Parametro(Valor v)
    {
        var t = v.TipoSql.ToLowerInvariant();
        var tipo = t switch
        {
            "int" or "smallint" or "tinyint" => NpgsqlDbType.Integer,
            "bigint" => NpgsqlDbType.Bigint,
            "bit" => NpgsqlDbType.Boolean,
            "float" or "real" => NpgsqlDbType.Double,
            "date" => NpgsqlDbType.Date,
            "datetime" or "datetime2" or "smalldatetime" => NpgsqlDbType.Timestamp,
            _ when t.StartsWith("decimal") || t.StartsWith("numeric") || t.Contains("money") => NpgsqlDbType.Numeric,
            _ => NpgsqlDbType.Unknown
        };
        var dato = v.Dato;
        if (dato is not DBNull)
        {
            dato = tipo switch
            {
                NpgsqlDbType.Integer => Convert.ToInt32(dato),
                NpgsqlDbType.Bigint => Convert.ToInt64(dato),
                NpgsqlDbType.Numeric => Convert.ToDecimal(dato),
                NpgsqlDbType.Double => Convert.ToDouble(dato),
                NpgsqlDbType.Boolean => Convert.ToBoolean(dato),
                NpgsqlDbType.Date or NpgsqlDbType.Timestamp => Convert.ToDateTime(dato),
                _ => dato is DateTime f ? f.ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(dato, System.Globalization.CultureInfo.InvariantCulture)
            };
        }
        return new NpgsqlParameter { NpgsqlDbType = tipo, Value = dato };
    }

    private static string TipoSql(DataTypeReference dt) =>
        dt is SqlDataTypeReference s
            ? s.SqlDataTypeOption.ToString().ToLowerInvariant() + (s.Parameters.Count > 0 ? "(" + string.Join(",", s.Parameters.Select(p => p.Value)) + ")" : "")
            : dt.Name.BaseIdentifier.Value.ToLowerInvariant();

    private static string TipoPg(string tipoSql)
    {
        var parser = new TSql160Parser(true);
        var dt = parser.ParseScalarDataType(new StringReader(tipoSql), out _) as SqlDataTypeReference;
        return dt == null ? "text" : Traductor.TipoPg(dt);
    }

    private NpgsqlCommand Comando(string sql, List<NpgsqlParameter> ps)
    {
        var cmd = new NpgsqlCommand(sql, _pg);
        foreach (var p in ps) cmd.Parameters.Add(p);
        return cmd;
    }

    private ResultSet Consultar(string sql, List<NpgsqlParameter> ps)
    {
        using var cmd = Comando(sql, ps);
        using var rd = cmd.ExecuteReader();
        var rs = new ResultSet();
        for (int i = 0; i < rd.FieldCount; i++)
        {
            var nombre = rd.GetDataTypeName(i);
            rs.Columnas.Add(new Columna
            {
                Nombre = rd.GetName(i) == "?column?" ? "" : rd.GetName(i),
                Tipo = nombre switch
                {
                    "integer" or "smallint" => TipoColumna.Int4,
                    "bigint" => TipoColumna.Int8,
                    "double precision" or "real" => TipoColumna.Float,
                    "boolean" => TipoColumna.Bit,
                    "date" => TipoColumna.Fecha,
                    _ when nombre.StartsWith("numeric") => TipoColumna.Decimal,
                    _ when nombre.StartsWith("timestamp") => TipoColumna.FechaHora,
                    _ => TipoColumna.Texto
                }
            });
        }
        while (rd.Read())
        {
            var fila = new object[rd.FieldCount];
            for (int i = 0; i < fila.Length; i++)
                fila[i] = rd.IsDBNull(i) ? DBNull.Value : rs.Columnas[i].Tipo == TipoColumna.Texto ? Convert.ToString(rd.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) : Normalizar(rd.GetValue(i));
            rs.Filas.Add(fila);
        }
        // A decimal column's scale: the widest scale among its values, kept within what a .NET decimal holds.
        for (int i = 0; i < rs.Columnas.Count; i++)
        {
            if (rs.Columnas[i].Tipo != TipoColumna.Decimal) continue;
            var valores = rs.Filas.Select(f => f[i]).OfType<decimal>().ToList();
            // The scale sent comes from the values returned, 2 when there are none, whereas SQL
            // Server reports the scale of the expression's type; for example 1.5 and 2.25 give a
            // widest scale of 2 and one integer digit, so the scale is min(2, 27) = 2.
            var escala = valores.Select(d => (decimal.GetBits(d)[3] >> 16) & 0xFF).DefaultIfEmpty(2).Max();
            var enteros = valores.Select(d => Math.Truncate(Math.Abs(d)).ToString(System.Globalization.CultureInfo.InvariantCulture).Length).DefaultIfEmpty(1).Max();
            rs.Columnas[i].Escala = Math.Min(escala, Math.Max(0, 28 - enteros));
        }
        return rs;
    }
}
