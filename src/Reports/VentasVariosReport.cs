/*
 * Totals net sales by product family, by family and group, and by family, group and brand for one
 * company, with optional branch, seller, zone, family, group and brand filters and an inclusive
 * date range. A single SQL batch stores the matching invoice lines in a temporary table once, then
 * aggregates it three times. The three result sets are read in that order into the familias,
 * grupos and marcas lists of a VentasFamGruMarData. Lines with voucher type 3 or 26 subtract from
 * the totals, and a blank empresaId raises InvalidOperationException before any query runs.
 */
using System;
using System.Globalization;
using System.Data.SqlClient;
using DravaVo.Config;
using DravaVo.Models;
using VentasVariosModels = DravaVo.Models.VentasVariosModels;

namespace DravaVo.Reports
{
    public sealed class VentasVariosReport : IReportDefinition
    {
        public string ReportId => "VentasVarios";

        /// <summary>
        /// Returns the filled VentasFamGruMarData typed as object. It throws ArgumentNullException
        /// when connection or config is null.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            // A missing filtros block acts as an empty one, so dates take their defaults and no
            // filter applies.
            var f = config.filtros ?? new FiltrosConfig();

            // --- Fechas: saneo + default, como en tus otros reports
            string SanearFecha(string valor, string porDefecto)
            {
                // Returns the dash-free yyyyMMdd string when it is a real date and the default
                // otherwise. TryParseExact is used only to validate, and its result is discarded.
                if (string.IsNullOrWhiteSpace(valor)) return porDefecto;
                var s = valor.Trim().Replace("-", "");
                if (!DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return porDefecto;
                return s;
            }

            // Expects exactly 8 digits; SanearFecha gives the default for non-digits or an
            // invalid month or day.
            DateTime ParseFecha(string yyyymmdd)
            {
                // yyyymmdd -> DateTime
                return new DateTime(
                    int.Parse(yyyymmdd.Substring(0, 4)),
                    int.Parse(yyyymmdd.Substring(4, 2)),
                    int.Parse(yyyymmdd.Substring(6, 2))
                );
            }

            // --- Normalizar filtros: "Todos/Todas/Consolidado" => NULL
            string NormText(string v)
            {
                if (string.IsNullOrWhiteSpace(v)) return string.Empty;
                v = v.Trim();
                if (v.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                    v.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||
                    v.Equals("Consolidado", StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
                return v;
            }

            // Only positive integers are kept. Zero, negative or non-numeric input becomes null,
            // so that filter is not applied.
            int? NormInt(string v)
            {
                v = NormText(v);
                if (string.IsNullOrEmpty(v)) return null;

                if (int.TryParse(v.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
                    && n > 0)
                    return n;

                return null;
            }

            // --- Conversión segura Object -> int/decimal (NO reader["col"] as tipo)
            int ToInt(object o)
            {
                // Null and DBNull give 0. Known numeric types are cast directly, and any other
                // type goes through an invariant-culture parse of its text, with 0 when parsing
                // fails.
                if (o == null || o == DBNull.Value) return 0;

                // SQL int casi siempre llega como int
                if (o is int i) return i;
                // The unchecked cast keeps the low 32 bits, so a long outside the int range wraps
                // instead of throwing.
                if (o is long l) return unchecked((int)l);
                if (o is short s) return s;
                // The cast truncates toward zero, so 2.9m gives 2.
                if (o is decimal dec) return (int)dec;
                if (o is double dbl) return (int)dbl;

                var str = o.ToString()?.Trim() ?? "";
                if (str.Length == 0) return 0;
                if (int.TryParse(str, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ii))
                    return ii;

                return 0;
            }

            // Null and DBNull give 0m. Numeric types convert directly, and other values are parsed
            // from text.
            decimal ToDec(object o)
            {
                if (o == null || o == DBNull.Value) return 0m;

                if (o is decimal d) return d;
                if (o is double dbl) return (decimal)dbl;
                if (o is float flt) return (decimal)flt;
                if (o is int i) return i;
                if (o is long l) return l;

                // SQL decimal -> DataReader casi siempre llega como decimal
                var str = o.ToString()?.Trim() ?? "";
                if (str.Length == 0) return 0m;

                // Intento 1: formato típico Paraguay "23.640.744,40"
                if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("es-PY"), out var a1))
                    return a1;

                // Intento 2: decimal estilo SQL "23640744.40"
                if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var a2))
                    return a2;

                // Text that neither culture can parse counts as 0, so a bad value never raises an
                // error.
                return 0m;
            }

            // DBNull and null both become "", so the string fields on the rows are never null.
            string ToStr(object o) => (o == null || o == DBNull.Value) ? "" : o.ToString();

            // Missing or invalid bounds fall back to very wide defaults. Both ends are inclusive
            // in the query's BETWEEN.
            DateTime desdeDt = ParseFecha(SanearFecha(f.fechaDesde, "19000101"));
            DateTime hastaDt = ParseFecha(SanearFecha(f.fechaHasta, "20991231"));

            // Unlike the optional filters, the company id is required, and a blank one stops the
            // report here.
            var empresaId = (config.empresaId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(empresaId))
                throw new InvalidOperationException("empresaId es requerido.");

            var suc = NormText(f.sucursal);
            var ven = NormText(f.vendedor);
            var zona = NormText(f.zona);
            // The family, group and brand filters match product ids exactly. Only positive values
            // from NormInt restrict the rows.
            int? fam = NormInt(f.familia);
            int? gru = NormInt(f.grupo);
            int? mar = NormInt(f.marca);

            const string sql = @"
IF OBJECT_ID('tempdb..#Base') IS NOT NULL DROP TABLE #Base;

SELECT
    ISNULL(p.FamId, 0) AS FamId,
    ISNULL(f.FamDsp, CASE WHEN p.FamId IS NULL THEN '(Sin familia)' ELSE CONCAT('Familia ', CONVERT(varchar(20), p.FamId)) END) AS FamDsp,

    ISNULL(p.GruId, 0) AS GruId,
    ISNULL(g.GruDsp, CASE WHEN p.GruId IS NULL THEN '(Sin grupo)' ELSE CONCAT('Grupo ', CONVERT(varchar(20), p.GruId)) END) AS GruDsp,

    ISNULL(p.MarId, 0) AS MarId,
    ISNULL(m.MarDsp, CASE WHEN p.MarId IS NULL THEN '(Sin marca)' ELSE CONCAT('Marca ', CONVERT(varchar(20), p.MarId)) END) AS MarDsp,

    CASE WHEN c.FacVenTipCmp IN (3,26) THEN -1 ELSE 1 END AS Signo,
    (ISNULL(d.FacVenTotLinExe,0)
   + ISNULL(d.FacVenTotLinG05,0)
   + ISNULL(d.FacVenTotLinG10,0)) AS ImporteLinea
INTO #Base
FROM Facven c
INNER JOIN FACVENLEVEL1 d ON c.FacVenId = d.FacVenId
INNER JOIN Producto p ON c.FacVenEmp = p.ProEmp AND d.ProId = p.ProId
LEFT JOIN Familia f ON p.ProEmp = f.FamEmp AND p.FamId = f.FamId
LEFT JOIN Grupo   g ON p.ProEmp = g.GruEmp AND p.GruId = g.GruId
LEFT JOIN Marca   m ON p.ProEmp = m.MarEmp AND p.MarId = m.MarId
WHERE c.FacVenEmp = @empresa
  AND (@Sucursal IS NULL OR @Sucursal = '' OR c.SucId = @Sucursal)
  AND (@Vendedor IS NULL OR @Vendedor = '' OR c.VenId = @Vendedor)
  AND (@Zona     IS NULL OR @Zona = '' OR c.FacVenZona = @Zona)
  AND (@Familia  IS NULL OR p.FamId = @Familia)
  AND (@Grupo    IS NULL OR p.GruId = @Grupo)
  AND (@Marca    IS NULL OR p.MarId = @Marca)
  AND c.FacVenTipCmp <> 0
  AND c.FacVenFec BETWEEN @fecDesde AND @fecHasta;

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

            // The batch drops any leftover #Base table and fills it with one row per invoice line
            // whose product exists, since the product join is INNER. The row holds the line's
            // exempt, 5% and 10% totals, with sign -1 for types 3 and 26. Missing family, group or
            // brand ids become 0 with a "(Sin …)" label. Ids that have no catalog row get a label
            // built from the id. The three SELECTs sum Signo × ImporteLinea per level, and #Base
            // is dropped at the end.
            using (var cmd = new SqlCommand(sql, connection))
            {
                cmd.Parameters.Add("@empresa", System.Data.SqlDbType.VarChar, 10).Value = empresaId;
                // SqlDbType.Date sends the day without a time part.
                cmd.Parameters.Add("@fecDesde", System.Data.SqlDbType.Date).Value = desdeDt;
                cmd.Parameters.Add("@fecHasta", System.Data.SqlDbType.Date).Value = hastaDt;

                // Empty text goes as DBNull. The query also accepts '' as "no filter" for these
                // three.
                cmd.Parameters.Add("@Sucursal", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(suc) ? (object)DBNull.Value : suc;
                cmd.Parameters.Add("@Vendedor", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(ven) ? (object)DBNull.Value : ven;
                cmd.Parameters.Add("@Zona", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(zona) ? (object)DBNull.Value : zona;

                // For the integer filters the query checks only IS NULL, so a null here is the one
                // way to disable them.
                cmd.Parameters.Add("@Familia", System.Data.SqlDbType.Int).Value = (object)fam ?? DBNull.Value;
                cmd.Parameters.Add("@Grupo", System.Data.SqlDbType.Int).Value = (object)gru ?? DBNull.Value;
                cmd.Parameters.Add("@Marca", System.Data.SqlDbType.Int).Value = (object)mar ?? DBNull.Value;

                var data = new VentasVariosModels.VentasFamGruMarData();

                // The first result set holds the family totals, ordered by family description.
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        data.familias.Add(new VentasVariosModels.VentasFamiliaRow
                        {
                            famId = ToInt(rd["FamId"]),
                            famDsp = ToStr(rd["FamDsp"]),
                            importe = ToDec(rd["Importe"])
                        });
                    }

                    // NextResult moves to the group totals. If the batch returned fewer sets, the
                    // remaining lists stay as they were.
                    if (rd.NextResult())
                    {
                        while (rd.Read())
                        {
                            data.grupos.Add(new VentasVariosModels.VentasGrupoRow
                            {
                                famId = ToInt(rd["FamId"]),
                                famDsp = ToStr(rd["FamDsp"]),
                                gruId = ToInt(rd["GruId"]),
                                gruDsp = ToStr(rd["GruDsp"]),
                                importe = ToDec(rd["Importe"])
                            });
                        }
                    }

                    // The brand totals come last, ordered by amount descending rather than by
                    // name.
                    if (rd.NextResult())
                    {
                        while (rd.Read())
                        {
                            data.marcas.Add(new VentasVariosModels.VentasMarcaRow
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
                }

                return data;
            }
        }
    }
}
