/*
 * Builds and runs a parameterised SQL Server query that ranks customers by signed sales amount,
 * and returns the rows as a list of RankingVentaClienteRow. Run first normalises the config's
 * dates, TOP option and sales filters through the private helpers. It then fills the {TOP_SELECT}
 * placeholder in the query text, binds every parameter and reads each result row. Invoice headers
 * are filtered and signed in one CTE, and line amounts are summed per customer in the next, so
 * header filters and product filters act at different stages. The connection must already be open,
 * because ExecuteReader is called on it directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DravaVo.Config;
using DravaVo.Models;

namespace DravaVo.Reports
{
    /// <summary>
    /// Ranks customers by invoice line amount (FacVenPreVen summed per customer, subtracted for
    /// credit notes 3 and 26), with an optional TOP N and each row's percentage of the returned
    /// rows' total.
    /// </summary>
    public sealed class RankingVentaClienteReport : IReportDefinition
    {
        public string ReportId
        {
            get { return "RankingVentaCliente"; }
        }

        /// <summary>
        /// Returns a List&lt;RankingVentaClienteRow&gt; typed as object. A null filtros or opciones
        /// section is replaced by an empty config object, so later field reads don't throw when a
        /// section is missing.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (config == null) throw new ArgumentNullException("config");

            var filtros = config.filtros ?? new FiltrosConfig();
            var opciones = config.opciones ?? new OpcionesConfig();

            // --- Parámetros de fecha ---
            string fechaDesde = SanearFecha(filtros.fechaDesde, "19000101");
            // Dashes are stripped, so "2024-01-31" becomes "20240131"; anything not a valid date
            // afterwards falls back to these open-ended bounds, which keeps the VarChar(8)
            // comparison on FacVenFec lexically ordered.
            string fechaHasta = SanearFecha(filtros.fechaHasta, "20991231");

            // --- TOP opcional a partir de opciones.top ---
            int? topVal = null;
            if (!string.IsNullOrWhiteSpace(opciones.top))
            {
                string valTop = opciones.top.Trim().ToLowerInvariant();
                if (valTop != "todos" &&
                    valTop != "todas" &&
                    valTop != "consolidado")
                {
                    int n;
                    if (int.TryParse(opciones.top, out n) && n > 0)
                        topVal = n;
                }
            }
            bool usarTop = topVal != null;

            // --- Filtros Vta ---
            string sucursal = NormalizarTexto(filtros.sucursal);
            // Text filters collapse to an empty string and numeric filters to null when they are
            // blank or an "all" word; both are later bound as NULL, which the SQL reads as no
            // filter.
            string vendedor = NormalizarTexto(filtros.vendedor);
            string zona = NormalizarTexto(filtros.zona);
            int? familia = NormalizarEntero(filtros.familia);
            int? grupo = NormalizarEntero(filtros.grupo);
            int? marca = NormalizarEntero(filtros.marca);

            // --- Armado dinámico del TOP (dentro de TopTotales) ---
            const string queryBase = @"
WITH FacturasUnicas AS (
    SELECT 
        c.FacVenId,
        c.CliId,
        c.FacVenEmp,
        CASE 
            WHEN c.FacVenTipCmp IN (3,26) THEN -1
            ELSE 1 
        END AS Signo
    FROM Facven c
    WHERE c.FacVenEmp = @empresa
      AND (c.SucId = @Sucursal OR @Sucursal IS NULL OR @Sucursal = '')
      AND (c.VenId= @Vendedor OR @Vendedor IS NULL OR @Vendedor ='')
      AND (c.FacVenZona = @Zona OR @Zona IS NULL OR @Zona = '')
      AND (c.FacVenTipCmp <> 0)
      AND (c.FacVenFec >= @fecDesde AND c.FacVenFec <= @fecHasta)
),
Totales AS (
    SELECT 
        c.CliId,
        c.CliNom,
        SUM(f.Signo * d.FacVenPreVen) AS Cantidad
    FROM FacturasUnicas f
    INNER JOIN Cliente c ON f.FacVenEmp = c.CliEmp AND f.CliId = c.cliId
    INNER JOIN FACVENLEVEL1 d ON f.FacVenId = d.FacVenId
    INNER JOIN Producto p ON f.FacVenEmp = p.ProEmp AND d.ProId = p.ProId
    WHERE (p.FamId = @Familia OR @Familia IS NULL OR @Familia = 0)
      AND (p.GruId = @Grupo OR @Grupo IS NULL OR @Grupo = 0)
      AND (p.MarId = @Marca OR @Marca IS NULL OR @Marca = 0)
    GROUP BY c.CliId, c.CliNom
    HAVING ISNULL(LTRIM(RTRIM(c.CliId)),'') <> ''
),
TopTotales AS (
    {TOP_SELECT}
)
SELECT 
    ROW_NUMBER() OVER (ORDER BY Cantidad DESC) AS contador,
    CliId, CliNom,
    CAST(Cantidad AS DECIMAL(18,2)) AS Cantidad,
    ISNULL(
        CAST(
            ROUND(
                Cantidad * 100.0 / NULLIF(SUM(Cantidad) OVER(),0), 
                2
            ) AS DECIMAL(18,2)
        ),0
    ) AS Porcentaje
FROM TopTotales
ORDER BY Cantidad DESC;";

            // FacturasUnicas keeps one row per invoice header, excludes type 0, and sets Signo to
            // -1 for types 3 and 26 and +1 otherwise. Totales multiplies each line's FacVenPreVen
            // by that sign and keeps only lines whose product passes the family, group and brand
            // filters. It also drops customers with a blank CliId. Example: a 1,000 invoice and a
            // 200 type 3 document for the same customer give Cantidad 800.
            string query = queryBase;
            // Porcentaje is computed in the outer SELECT over TopTotales, so SUM(Cantidad) OVER()
            // covers only the rows that survive TOP. With TOP 2 and totals 600 and 400, the rows
            // show 60.00 and 40.00 whatever other customers sold. NULLIF turns a zero total into
            // NULL, which ISNULL then reports as 0.
            if (usarTop)
            {
                query = query.Replace("{TOP_SELECT}", @"
        SELECT TOP (@Top)
            CliId, CliNom, Cantidad
        FROM Totales
        ORDER BY Cantidad DESC
    ");
            }
            else
            {
                // Without TOP the inner SELECT carries no ORDER BY, because SQL Server rejects
                // ORDER BY inside a CTE that has no TOP; the outer ORDER BY still sorts the
                // result.
                query = query.Replace("{TOP_SELECT}", @"
        SELECT
            CliId, CliNom, Cantidad
        FROM Totales
    ");
            }

            var resultado = new List<RankingVentaClienteRow>();

            using (var cmd = new SqlCommand(query, connection))
            {
                // A blank empresaId binds NULL, and since c.FacVenEmp = NULL is never true in SQL,
                // the query then returns no rows.
                cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value =
                    (!string.IsNullOrWhiteSpace(config.empresaId))
                        ? (object)config.empresaId.Trim()
                        : DBNull.Value;

                // Fechas
                cmd.Parameters.Add("@fecDesde", SqlDbType.VarChar, 8).Value = fechaDesde;
                cmd.Parameters.Add("@fecHasta", SqlDbType.VarChar, 8).Value = fechaHasta;

                // Vta
                cmd.Parameters.Add("@Sucursal", SqlDbType.VarChar, 10).Value =
                    (!string.IsNullOrEmpty(sucursal)) ? (object)sucursal : DBNull.Value;
                cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 10).Value =
                    (!string.IsNullOrEmpty(vendedor)) ? (object)vendedor : DBNull.Value;
                cmd.Parameters.Add("@Zona", SqlDbType.VarChar, 10).Value =
                    (!string.IsNullOrEmpty(zona)) ? (object)zona : DBNull.Value;
                // Absent numeric filters bind NULL, which the '@Familia IS NULL' style branches
                // read as no filter.
                cmd.Parameters.Add("@Familia", SqlDbType.Int).Value =
                    (object)familia ?? DBNull.Value;
                cmd.Parameters.Add("@Grupo", SqlDbType.Int).Value =
                    (object)grupo ?? DBNull.Value;
                cmd.Parameters.Add("@Marca", SqlDbType.Int).Value =
                    (object)marca ?? DBNull.Value;

                // @Top is bound only when the placeholder holds TOP (@Top); otherwise the query
                // text has no @Top reference.
                if (usarTop)
                    cmd.Parameters.Add("@Top", SqlDbType.Int).Value = topVal.Value;

                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // DBNull.ToString() yields an empty string, so NULL CliId or CliNom become
                        // "", and NULL Cantidad or Porcentaje map to 0.
                        var fila = new RankingVentaClienteRow
                        {
                            contador = Convert.ToInt32(dr["contador"]),
                            cliId = dr["CliId"] != null ? dr["CliId"].ToString() : "",
                            cliNom = dr["CliNom"] != null ? dr["CliNom"].ToString() : "",
                            cantidad = dr["Cantidad"] != DBNull.Value ? Convert.ToDecimal(dr["Cantidad"]) : 0m,
                            porcentaje = dr["Porcentaje"] != DBNull.Value ? Convert.ToDecimal(dr["Porcentaje"]) : 0m
                        };
                        resultado.Add(fila);
                    }
                }
            }

            // Rows arrive in descending Cantidad order, with contador numbering from 1; an empty
            // list means no invoice matched.
            return resultado;
        }

        /// <summary>
        /// Removes dashes and keeps the text only when it is a valid yyyyMMdd date; anything else
        /// gives the default.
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
        /// Accepts only positive integers after NormalizarTexto: "12" gives 12, while "Todas", "0",
        /// "-3" or "abc" give null, meaning no filter.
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
