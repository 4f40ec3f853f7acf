/*
 * Ranks products by net quantity sold (FacVenCan) within a date range and the optional sales and
 * product filters, and returns RankingVentaProductoRow items with a position and a percentage
 * share. Run normalises the config through the same private helpers as the customer ranking. It
 * fills the {TOP} and {ORDER_BY_IN_CTE} placeholders together, binds all parameters and reads the
 * rows. Unlike the customer ranking, grouping happens in a single CTE directly over invoice lines,
 * and the percentage is computed before TOP is applied.
 */
using DravaVo.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DravaVo.Config;

namespace DravaVo.Reports
{
    public sealed class RankingVentaProductoReport: IReportDefinition
    {
        public string ReportId => "RankingVentaProducto";

        /// <summary>
        /// Returns a List&lt;RankingVentaProductoRow&gt; typed as object; a missing filtros or
        /// opciones section is treated as empty.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (config == null) throw new ArgumentNullException("config");

            var filtros = config.filtros ?? new FiltrosConfig();
            var opciones = config.opciones ?? new OpcionesConfig();

            // --- Parámetros de fecha ---
            string fechaDesde = SanearFecha(filtros.fechaDesde, "19000101");
            // Dates become yyyyMMdd text, or fall back to the open bounds 19000101 and 20991231
            // when missing or invalid.
            string fechaHasta = SanearFecha(filtros.fechaHasta, "20991231");

            // --- TOP a partir de opciones.top ---
            int? topVal = null;
            // Only a positive integer such as "5" sets TOP 5; blank text, the "all" words, "0",
            // negatives and non-numbers return every product.
            if (!string.IsNullOrWhiteSpace(opciones.top))
            {
                string valTop = opciones.top.Trim().ToLowerInvariant();
                if (valTop != "todos" && valTop != "todas" && valTop != "consolidado")
                {
                    int n;
                    if (int.TryParse(opciones.top, out n) && n > 0)
                        topVal = n;
                }
            }
            bool usarTop = topVal != null;

            // --- Filtros Vta ---
            string sucursal = NormalizarTexto(filtros.sucursal);
            string vendedor = NormalizarTexto(filtros.vendedor);
            string zona = NormalizarTexto(filtros.zona);
            // Numeric filters become null unless they are positive integers, and null disables the
            // matching product condition in the SQL.
            int? familia = NormalizarEntero(filtros.familia);
            int? grupo = NormalizarEntero(filtros.grupo);
            int? marca = NormalizarEntero(filtros.marca);

            // --- TOP SQL ---
            string query = @"
WITH Totales AS (
    SELECT 
        p.ProId,
        p.ProDes,
        SUM(
            CASE 
                WHEN c.FacVenTipCmp IN (3,26) THEN -d.FacVenCan
                WHEN c.FacVenTipCmp = 0 THEN 0
                ELSE d.FacVenCan 
            END
        ) AS cantidad
    FROM Facven c
    INNER JOIN FACVENLEVEL1 d ON c.FacVenId = d.FacVenId
    INNER JOIN Producto p ON c.FacVenEmp = p.ProEmp AND d.ProId = p.ProId
    WHERE c.FacVenEmp = @empresa
      AND (c.SucId      = @Sucursal OR @Sucursal IS NULL OR @Sucursal = '')
      AND (c.VenId      = @Vendedor OR @Vendedor IS NULL OR @Vendedor = '')
      AND (c.FacVenZona = @Zona     OR @Zona     IS NULL OR @Zona     = '')
      AND (p.FamId      = @Familia  OR @Familia  IS NULL OR @Familia  = 0)
      AND (p.GruId      = @Grupo    OR @Grupo    IS NULL OR @Grupo    = 0)
      AND (p.MarId      = @Marca    OR @Marca    IS NULL OR @Marca    = 0)
      AND (c.FacVenFec >= @fecDesde AND c.FacVenFec <= @fecHasta)
    GROUP BY p.ProId, p.ProDes
)
, TopTotales AS (
    SELECT {TOP}
        ProId,
        ProDes,
        CAST(cantidad AS DECIMAL(18,2)) AS cantidad,
        ISNULL(
            CAST(
                ROUND(
                    cantidad * 100.0 / NULLIF(SUM(cantidad) OVER(),0), 
                    2
                ) AS DECIMAL(18,2)
            ),0
        ) AS porcentaje
    FROM Totales
    {ORDER_BY_IN_CTE}
)
SELECT 
    ROW_NUMBER() OVER (ORDER BY cantidad DESC) AS contador,
    ProId,
    ProDes,
    cantidad,
    porcentaje
FROM TopTotales
ORDER BY cantidad DESC;";

            // Type 0 invoices are not excluded here but counted as 0, so a product sold only on
            // type 0 invoices still appears with cantidad 0. Window functions are evaluated before
            // TOP, so SUM(cantidad) OVER() inside TopTotales totals every product in Totales. With
            // totals 500, 300 and 200 and TOP 1, the single row shows 50.00.
            if (usarTop)
            {
                // ORDER BY goes in with TOP so that TOP keeps the largest quantities. Without TOP
                // it is left out, because SQL Server rejects ORDER BY in a CTE that has no TOP.
                query = query
                    .Replace("{TOP}", "TOP (@Top)")
                    .Replace("{ORDER_BY_IN_CTE}", "ORDER BY cantidad DESC");
            }
            else
            {
                query = query
                    .Replace("{TOP}", string.Empty)
                    .Replace("{ORDER_BY_IN_CTE}", string.Empty);
            }

            var resultado = new List<RankingVentaProductoRow>();

            using (var cmd = new SqlCommand(query, connection))
            {
                // A blank empresaId binds NULL, which matches no invoice, so the result is empty.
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

                // @Top is added only when the query text contains TOP (@Top).
                if (usarTop)
                    cmd.Parameters.Add("@Top", SqlDbType.Int).Value = topVal.Value;

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // porcentaje is NULL when all quantities sum to zero, and is then read as
                        // 0; DBNull.ToString() gives "" for the text columns.
                        var fila = new RankingVentaProductoRow
                        {
                            contador = Convert.ToInt32(dr["contador"]),
                            proId = dr["ProId"].ToString(),
                            proDes = dr["ProDes"].ToString(),
                            cantidad = Convert.ToDecimal(dr["cantidad"]),
                            porcentaje = dr["porcentaje"] != DBNull.Value
                                        ? Convert.ToDecimal(dr["porcentaje"])
                                        : 0m
                        };
                        resultado.Add(fila);
                    }
                }
            }

            return resultado;
        }

        /// <summary>
        /// Strips dashes and checks the text as yyyyMMdd with the invariant culture; "2024-02-30"
        /// fails the check and returns porDefecto, which widens that end of the range.
        /// </summary>
        private static string SanearFecha(string valor, string porDefecto)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return porDefecto;

            string txt = valor.Trim().Replace("-", "");
            if (!DateTime.TryParseExact(txt, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                return porDefecto;
            return txt;
        }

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
        /// "7" gives 7, while "0", "-1", "x" or an "all" word give null.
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
