/*
 * Builds a purchases report broken down by family, group and brand for one company and date range.
 * Run turns the loose filter strings into typed parameters through its local helpers. It then
 * sends one SQL batch that fills a temporary table #Base with one signed row per purchase line and
 * returns three grouped result sets from it. It reads those sets, in order, into a
 * ComprasFamGruMarData. All three lists come from the same #Base rows, so they cover the same
 * purchase lines.
 */
using System.Data.SqlClient;

using DravaVo.Config;

using DravaVo.Models;

using System;


using System.Data;

using System.Globalization;

using static DravaVo.Models.ComprasVariosModels;



namespace DravaVo.Reports

{
    public sealed class ComprasVariosReport : IReportDefinition

    {

        public string ReportId => "ComprasVarios";



        /// <summary>
        /// Returns a ComprasFamGruMarData typed as object, so callers must cast it. Throws
        /// ArgumentNullException for a null connection or config and InvalidOperationException for
        /// a blank empresaId. The connection must already be open, because ExecuteReader is called
        /// on it directly.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)

        {

            // =========================

            // Helpers (como rankings)

            // =========================

            static string SanearFecha(string? valor, string porDefecto)

            {

                if (string.IsNullOrWhiteSpace(valor)) return porDefecto;

                // Accepts "yyyymmdd" or "yyyy-mm-dd". Anything that is not a valid date of 8
                // digits after removing dashes falls back to the default.
                var v = valor.Trim().Replace("-", "");

                // For example "2024-03-05" becomes "20240305" and is kept, while "2024-02-30"
                // fails the exact parse and the default is returned.
                return DateTime.TryParseExact(v, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? v : porDefecto;

            }



            // Receives only valid dates, because SanearFecha falls back to the default for the
            // rest.
            static DateTime ParseFecha(string yyyymmdd)

                => new DateTime(

                    int.Parse(yyyymmdd.Substring(0, 4)),

                    int.Parse(yyyymmdd.Substring(4, 2)),

                    int.Parse(yyyymmdd.Substring(6, 2))

                );



            static string NormText(string? id)

            {

                if (string.IsNullOrWhiteSpace(id))

                    return string.Empty;



                id = id.Trim();



                var normalizado =

                    id.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||

                    id.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||

                    id.Equals("Consolidado", StringComparison.OrdinalIgnoreCase);



                return normalizado ? string.Empty : id;

            }



            static int? NormInt(string? id)

            {

                id = NormText(id);

                if (string.IsNullOrEmpty(id)) return null;



                return int.TryParse(id.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) && x > 0

                    ? x : (int?)null;

            }



            // Null and DBNull give 0. Known numeric types are cast, and casts cut fractions toward
            // zero, so 7.9 gives 7. Any other type goes through its text, and text that does not
            // parse also gives 0.
            static int ToInt(object? o)

            {

                if (o == null || o == DBNull.Value) return 0;



                switch (o)

                {

                    case int i: return i;

                    case long l: return (int)l;

                    case short s: return s;

                    case decimal m: return (int)m;

                    case double d: return (int)d;

                }



                var s2 = o.ToString()?.Trim() ?? "";

                if (s2.Length == 0) return 0;



                return int.TryParse(s2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) ? x : 0;

            }



            // Null, DBNull, blank text and unparsable text all give 0. Text is tried with the
            // es-PY culture first and the invariant culture second, so text that both accept takes
            // the es-PY reading.
            static decimal ToDec(object? o)

            {

                if (o == null || o == DBNull.Value) return 0m;



                switch (o)

                {

                    case decimal m: return m;

                    case double d: return (decimal)d;

                    case float f: return (decimal)f;

                    case int i: return i;

                    case long l: return l;

                }



                var s2 = o.ToString()?.Trim() ?? "";

                if (s2.Length == 0) return 0m;



                if (decimal.TryParse(s2, NumberStyles.Any, new CultureInfo("es-PY"), out var v1)) return v1;

                if (decimal.TryParse(s2, NumberStyles.Any, CultureInfo.InvariantCulture, out var v2)) return v2;



                return 0m;

            }



            static string ToStr(object? o) => (o == null || o == DBNull.Value) ? "" : o.ToString();



            // =========================

            // Validaciones

            // =========================

            if (connection == null) throw new ArgumentNullException(nameof(connection));

            if (config == null) throw new ArgumentNullException(nameof(config));



            // A missing filters object is replaced by a new FiltrosConfig, so the reads from f
            // below need no null checks.
            var f = config.filtros ?? new FiltrosConfig();



            // Missing or invalid bounds widen to 1900-01-01 and 2099-12-31.
            var fecDesde = ParseFecha(SanearFecha(f.fechaDesde, "19000101"));

            var fecHasta = ParseFecha(SanearFecha(f.fechaHasta, "20991231"));



        

            // The company is the only required filter. It is trimmed before the blank check.
            string empresaId = (config.empresaId ?? "").Trim();

            if (string.IsNullOrWhiteSpace(empresaId))

                throw new InvalidOperationException("empresaId es requerido.");



            // ✅ Igual que rankings: texto vacío si 'Todos'

            var sucursal = NormText(f.sucursal);

            var zona = NormText(f.zona);  // se mantiene (no se usa en el reporte Varios)



            var familia = NormInt(f.familia);

            var grupo = NormInt(f.grupo);

            var marca = NormInt(f.marca);



            // =========================

            // SQL: armamos #Base una sola vez y

            // devolvemos 3 resultsets para evitar volver a cruzar tablas.

            // =========================



            const string sql = @"

IF OBJECT_ID('tempdb..#Base') IS NOT NULL DROP TABLE #Base;



SELECT

    ISNULL(p.FamId, 0) AS FamId,

    ISNULL(f.FamDsp, CASE WHEN p.FamId IS NULL THEN '(Sin familia)' ELSE CONCAT('Familia ', CONVERT(varchar(20), p.FamId)) END) AS FamDsp,



    ISNULL(p.GruId, 0) AS GruId,

    ISNULL(g.GruDsp, CASE WHEN p.GruId IS NULL THEN '(Sin grupo)' ELSE CONCAT('Grupo ', CONVERT(varchar(20), p.GruId)) END) AS GruDsp,



    ISNULL(p.MarId, 0) AS MarId,

    ISNULL(m.MarDsp, CASE WHEN p.MarId IS NULL THEN '(Sin marca)' ELSE CONCAT('Marca ', CONVERT(varchar(20), p.MarId)) END) AS MarDsp,



    CASE WHEN c.FacComTipCmp IN (3,26) THEN -1 ELSE 1 END AS Signo,

    (ISNULL(d.FacComTotLinExe,0)

   + ISNULL(d.FacComTotLinG05,0)

   + ISNULL(d.FacComTotLinG10,0)) AS ImporteLinea

INTO #Base

FROM FacCom c

INNER JOIN FacComLEVEL1 d ON c.FacComId = d.FacComId

INNER JOIN Producto p ON c.FacComEmp = p.ProEmp AND d.ProId = p.ProId

LEFT JOIN Familia f ON p.ProEmp = f.FamEmp AND p.FamId = f.FamId

LEFT JOIN Grupo   g ON p.ProEmp = g.GruEmp AND p.GruId = g.GruId

LEFT JOIN Marca   m ON p.ProEmp = m.MarEmp AND p.MarId = m.MarId

WHERE c.FacComEmp = @empresa

  AND (@Sucursal IS NULL OR @Sucursal = '' OR c.SucId = @Sucursal)

  AND (@Familia  IS NULL OR p.FamId = @Familia)

  AND (@Grupo    IS NULL OR p.GruId = @Grupo)

  AND (@Marca    IS NULL OR p.MarId = @Marca)

  AND c.FacComTipCmp <> 0

  AND c.FacComFec BETWEEN @fecDesde AND @fecHasta;



-- ===== 1) FAMILIAS =====

SELECT

    FamId,

    FamDsp,

    CAST(SUM(Signo * ImporteLinea) AS DECIMAL(18,2)) AS Importe

FROM #Base

GROUP BY FamId, FamDsp

ORDER BY FamDsp;



-- ===== 2) GRUPOS =====

SELECT

    FamId,

    FamDsp,

    GruId,

    GruDsp,

    CAST(SUM(Signo * ImporteLinea) AS DECIMAL(18,2)) AS Importe

FROM #Base

GROUP BY FamId, FamDsp, GruId, GruDsp

ORDER BY FamDsp, GruDsp;



-- ===== 3) MARCAS =====

SELECT

    FamId,

    FamDsp,

    GruId,

    GruDsp,

    MarId,

    MarDsp,

    CAST(SUM(Signo * ImporteLinea) AS DECIMAL(18,2)) AS Importe

FROM #Base

GROUP BY FamId, FamDsp, GruId, GruDsp, MarId, MarDsp

ORDER BY Importe DESC;



DROP TABLE #Base;

";



            // The batch first drops any #Base left in this session and then fills it. Each line
            // gets Signo -1 when FacComTipCmp is 3 or 26 and 1 otherwise, and ImporteLinea is the
            // sum of its exempt, 5% and 10% totals. A product with no family id gets FamId 0 and
            // "(Sin familia)". One whose id has no Familia row keeps the id and gets "Familia "
            // plus that id; groups and brands work the same way. Type 0 is excluded, and FacComFec
            // must fall BETWEEN the two dates.
            using var cmd = new SqlCommand(sql, connection);



            // Parámetros

            cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value = empresaId;



            cmd.Parameters.Add("@fecDesde", SqlDbType.Date).Value = fecDesde;

            cmd.Parameters.Add("@fecHasta", SqlDbType.Date).Value = fecHasta;



            // A blank branch is sent as NULL, which the query treats as no branch filter.
            cmd.Parameters.Add("@Sucursal", SqlDbType.VarChar, 10).Value =

    (!string.IsNullOrEmpty(sucursal) ? sucursal : (object)DBNull.Value);



            cmd.Parameters.Add("@Zona", SqlDbType.VarChar, 10).Value =

                (!string.IsNullOrEmpty(zona) ? zona : (object)DBNull.Value);



            // A null id becomes DBNull, which the IS NULL test in the query turns into no filter
            // for that level.
            cmd.Parameters.Add("@Familia", SqlDbType.Int).Value = (object?)familia ?? DBNull.Value;

            cmd.Parameters.Add("@Grupo", SqlDbType.Int).Value = (object?)grupo ?? DBNull.Value;

            cmd.Parameters.Add("@Marca", SqlDbType.Int).Value = (object?)marca ?? DBNull.Value;



            // Each Importe is SUM(Signo * ImporteLinea): a family with a 1000 line of type 1 and a
            // 250 line of type 3 reports 750.
            var data = new ComprasFamGruMarData();



            // The three SELECTs arrive as result sets in query order, so they must be read in that
            // same order, with NextResult advancing between them.
            using var rd = cmd.ExecuteReader();



            // ---- Resultset 1: FAMILIAS

            while (rd.Read())

            {

                // Families arrive ordered by label, groups by family then group label, and brands
                // by amount from largest down; each list keeps that order.
                data.familias.Add(new ComprasFamiliaRow

                {

                    famId = ToInt(rd["FamId"]),

                    famDsp = ToStr(rd["FamDsp"]),

                    importe = ToDec(rd["Importe"])

                });

            }



            // ---- Resultset 2: GRUPOS

            if (rd.NextResult())

            {

                // Reached only when the group set exists; otherwise grupos stays empty and the
                // data is still returned.
                while (rd.Read())

                {

                    data.grupos.Add(new ComprasGrupoRow

                    {

                        famId = ToInt(rd["FamId"]),

                        famDsp = ToStr(rd["FamDsp"]),

                        gruId = ToInt(rd["GruId"]),

                        gruDsp = ToStr(rd["GruDsp"]),

                        importe = ToDec(rd["Importe"])

                    });

                }

            }



            // ---- Resultset 3: MARCAS

            if (rd.NextResult())

            {

                while (rd.Read())

                {

                    data.marcas.Add(new ComprasMarcaRow

                    {

                        famId = ToInt(rd["FamId"]),

                        famDsp = ToStr(rd["FamDsp"]),

                        gruId = ToInt(rd["GruId"]),

                        gruDsp = ToStr(rd["GruDsp"]),

                        marId = ToInt(rd["MarId"]),

                        marDsp = ToStr(rd["MarDsp"]),

                        importe = ToDec(rd["Importe"])

                    });

                }

            }



            // Returned even when all three lists are empty, as when no purchase line passes the
            // filters.
            return data;

        }

    }

}
