/*
 * Ranks products by net sale amount and reports cost, margin and each product's share of the
 * margin, returning RankingVentaRentabilidadRow items. Run normalises dates and filters with the
 * same private helpers as the other rankings. It reads opciones.top into one of three cases: all
 * rows, TOP n, or a default TOP 30. It builds the TOP clause and the CTE's ORDER BY from that
 * choice, binds the parameters and reads the rows. Amounts come from one CTE over invoice lines
 * joined to products, and the outer SELECT numbers, rounds and computes percentages for the rows
 * kept by TOP.
 */
using DravaVo.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DravaVo.Config;

namespace DravaVo.Reports
{
    public sealed class RankingVentaRentabilidadReport : IReportDefinition
    {
        public string ReportId
        {
            get { return "RankingVentaRentabilidad"; }
        }

        /// <summary>
        /// Returns a List&lt;RankingVentaRentabilidadRow&gt; typed as object.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (config == null) throw new ArgumentNullException("config");

            var filtros = config.filtros ?? new FiltrosConfig();
            var opciones = config.opciones ?? new OpcionesConfig();

            // --- Parámetros de fecha ---
            string fechaDesde = SanearFecha(filtros.fechaDesde, "19000101");
            string fechaHasta = SanearFecha(filtros.fechaHasta, "20991231");

            // --- TOP ---
            int? topVal = null;
            bool topConsolidado = false;

            if (!string.IsNullOrWhiteSpace(opciones.top))
            {
                string topTxt = opciones.top.Trim().ToLowerInvariant();
                if (topTxt == "todos" || topTxt == "todas" || topTxt == "consolidado")
                {
                    topConsolidado = true;
                }
                else
                {
                    int n;
                    if (int.TryParse(opciones.top, out n) && n > 0)
                    {
                        topVal = n;
                    }
                }
            }

            // --- Filtros ---
            string sucursal = NormalizarTexto(filtros.sucursal);
            string vendedor = NormalizarTexto(filtros.vendedor);
            string zona = NormalizarTexto(filtros.zona);
            int? familia = NormalizarEntero(filtros.familia);
            int? grupo = NormalizarEntero(filtros.grupo);
            int? marca = NormalizarEntero(filtros.marca);

            // --- TOP SQL ---
            string topClause;
            // Explicit "all" gives no TOP, a positive number gives TOP (@Top), and anything else
            // gives the literal TOP 30.
            if (topConsolidado)
            {
                topClause = "";      // sin TOP → todos
            }
            else if (topVal != null)
            {
                topClause = "TOP (@Top)";
            }
            else
            {
                topClause = "TOP 30"; // default
            }

            // Importe sums FacVenTotLinExe, FacVenTotLinG10 and FacVenTotLinG05, minus
            // FacVenIva10Det, FacVenIva05Det and FacVenDesLin. Costo is ProCosPro × FacVenCan.
            // Rentabilidad subtracts cost only where ProCosPro > 0 and counts 0 otherwise.
            // Example: a line with Importe 1,000 and cost 70 × 10 gives Rentabilidad 300; the same
            // line with cost 0 gives Rentabilidad 0, not 1,000. Type 0 invoices are excluded.
            const string queryBase = @"
WITH Totales AS (
    SELECT 
        p.ProId,
        p.ProDes,
        SUM((d.FacVenTotLinExe + d.FacVenTotLinG10 + d.FacVenTotLinG05) 
            - (d.FacVenIva10Det + d.FacVenIva05Det + d.FacVenDesLin)) AS Importe,
        SUM(p.ProCosPro * d.FacVenCan) AS Costo,
        SUM(
            CASE 
                WHEN p.ProCosPro > 0 
                THEN ( (d.FacVenTotLinExe + d.FacVenTotLinG10 + d.FacVenTotLinG05) 
                       - (d.FacVenIva10Det + d.FacVenIva05Det + d.FacVenDesLin) 
                       - (p.ProCosPro * d.FacVenCan) )
                ELSE 0 
            END
        ) AS Rentabilidad
    FROM facven c
    INNER JOIN FACVENLEVEL1 d ON c.FacVenId = d.FacVenId
    INNER JOIN PRODUCTO p ON d.ProEmp = p.ProEmp AND d.ProId = p.ProId
    WHERE c.FacVenEmp = @empresa
      AND (c.FacVenFec >= @fecDesde AND c.FacVenFec <= @fecHasta)
      AND (c.SucId = @Sucursal OR @Sucursal IS NULL OR @Sucursal = '')
      AND (c.VenId = @Vendedor OR @Vendedor IS NULL OR @Vendedor = '')
      AND (c.FacVenZona = @Zona OR @Zona IS NULL OR @Zona = '')
      AND (c.facventipcmp <> 0)
      AND (p.FamId = @Familia OR @Familia IS NULL OR @Familia = 0)
      AND (p.GruId = @Grupo OR @Grupo IS NULL OR @Grupo = 0)
      AND (p.MarId = @Marca OR @Marca IS NULL OR @Marca = 0)
      GROUP BY p.ProId, p.ProDes
),
TopTotales AS (
    SELECT {TOP_CLAUSE}
        ProId,
        ProDes,
        Importe,
        Costo,
        Rentabilidad
    FROM Totales
    {ORDER_BY_CTE}
)
SELECT 
    ROW_NUMBER() OVER (ORDER BY Importe DESC) AS contador,
    ProId,
    ProDes,
    Importe,
    CAST(Costo AS DECIMAL(18,0)) AS Costo,
    CAST(Rentabilidad AS DECIMAL(18,0)) AS Rentabilidad,
    CAST(
        ROUND(
            Rentabilidad * 100.0 / NULLIF(SUM(Rentabilidad) OVER (),0),
            2
        ) AS DECIMAL(18,2)
    ) AS Porcentaje
FROM TopTotales
ORDER BY Importe DESC;
";

            // TOP and the outer ROW_NUMBER both order by Importe, not by Rentabilidad, so the kept
            // products are the highest-selling ones even when their margin is small.
            string query = queryBase.Replace("{TOP_CLAUSE}", topClause);

            // ORDER BY condicional - usar segunda replacement
            string orderByInner = string.IsNullOrWhiteSpace(topClause) ? "" : "ORDER BY Importe DESC";
            // ORDER BY is added whenever a TOP exists, including the default TOP 30, so TOP keeps
            // the largest amounts. It is omitted for "all" because a CTE without TOP cannot hold
            // ORDER BY.
            query = query.Replace("{ORDER_BY_CTE}", orderByInner);

            // Porcentaje divides each row's Rentabilidad by the sum over the rows kept by TOP.
            // With the default TOP 30, the shares add up to about 100 across those 30 rows only,
            // and a negative margin gives a negative share.
            var resultado = new List<RankingVentaRentabilidadRow>();

            using (var cmd = new SqlCommand(query, connection))
            {
                // A blank empresaId binds NULL, which matches no invoice and yields an empty list.
                cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value =
                    (!string.IsNullOrWhiteSpace(config.empresaId))
                        ? (object)config.empresaId.Trim()
                        : DBNull.Value;

                cmd.Parameters.Add("@fecDesde", SqlDbType.VarChar, 8).Value = fechaDesde;
                cmd.Parameters.Add("@fecHasta", SqlDbType.VarChar, 8).Value = fechaHasta;

                cmd.Parameters.Add("@Sucursal", SqlDbType.VarChar, 10).Value =
                    (!string.IsNullOrEmpty(sucursal)) ? (object)sucursal : DBNull.Value;
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 10).Value =
                    (!string.IsNullOrEmpty(vendedor)) ? (object)vendedor : DBNull.Value;
                cmd.Parameters.Add("@Zona", SqlDbType.VarChar, 10).Value =
                    (!string.IsNullOrEmpty(zona)) ? (object)zona : DBNull.Value;
                cmd.Parameters.Add("@Familia", SqlDbType.Int).Value =
                    (object)familia ?? DBNull.Value;
                cmd.Parameters.Add("@Grupo", SqlDbType.Int).Value =
                    (object)grupo ?? DBNull.Value;
                cmd.Parameters.Add("@Marca", SqlDbType.Int).Value =
                    (object)marca ?? DBNull.Value;

                // TOP 30 is literal text, so @Top is bound only for a user-given count.
                if (topClause.Contains("@Top"))
                    cmd.Parameters.Add("@Top", SqlDbType.Int).Value = topVal.Value;

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Porcentaje has no ISNULL in the SQL, so a zero margin total yields NULL,
                        // which is read here as 0. Costo and Rentabilidad arrive rounded to whole
                        // units by DECIMAL(18,0).
                        var fila = new RankingVentaRentabilidadRow
                        {
                            contador = Convert.ToInt32(dr["contador"]),
                            proId = dr["ProId"]?.ToString() ?? "",
                            proDes = dr["ProDes"]?.ToString() ?? "",
                            importe = dr["Importe"] != DBNull.Value ? Convert.ToDecimal(dr["Importe"]) : 0m,
                            costo = dr["Costo"] != DBNull.Value ? Convert.ToDecimal(dr["Costo"]) : 0m,
                            rentabilidad = dr["Rentabilidad"] != DBNull.Value ? Convert.ToDecimal(dr["Rentabilidad"]) : 0m,
                            porcentaje = dr["Porcentaje"] != DBNull.Value ? Convert.ToDecimal(dr["Porcentaje"]) : 0m
                        };
                        resultado.Add(fila);
                    }
                }
            }

            // Rows come back ordered by descending Importe, with contador numbered from 1.
            return resultado;
        }

        /// <summary>
        /// Same yyyyMMdd rule as the other rankings; invalid input widens the range to the
        /// defaults.
        /// </summary>
        private static string SanearFecha(string valor, string porDefecto)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return porDefecto;

            var txt = valor.Trim().Replace("-", "");
            if (!DateTime.TryParseExact(txt, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                return porDefecto;

            return txt;
        }

        /// <summary>
        /// Blank input and the "all" words in any case become ""; other text is returned trimmed.
        /// </summary>
        private static string NormalizarTexto(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            var txt = valor.Trim();

            if (txt.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                txt.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||
                txt.Equals("Consolidado", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            return txt;
        }

        /// <summary>
        /// Returns a positive integer or null; "0", negatives, non-numbers and the "all" words all
        /// give null, meaning no filter.
        /// </summary>
        private static int? NormalizarEntero(string valor)
        {
            valor = NormalizarTexto(valor);
            if (string.IsNullOrEmpty(valor))
                return null;

            int n;
            if (int.TryParse(valor, out n) && n > 0)
                return n;

            return null;
        }
    }
}
