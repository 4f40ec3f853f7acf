using DravaVo.Config;
using DravaVo.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace DravaVo.Reports
{
    public sealed class RankingVentaVendedorReport : IReportDefinition
    {
        public string ReportId => "RankingVentaVendedor";

        /// <summary>
        /// Throws ArgumentNullException for a null connection or config. The connection is never
        /// opened here, so it must already be open when ExecuteReader runs.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            // Missing filter or option sections are replaced by empty instances, so later reads
            // need no null checks on the sections themselves.
            var filtros = config.filtros ?? new FiltrosConfig();
            var opciones = config.opciones ?? new OpcionesConfig();

            // Accepts "yyyyMMdd" or "yyyy-MM-dd"; anything that is not a valid date of eight digits
            // after removing dashes falls back to the default, so a bad date widens the range
            // instead of failing.
            string SanearFecha(string valor, string porDefecto)
            {
                if (string.IsNullOrWhiteSpace(valor)) return porDefecto;
                var v = valor.Trim().Replace("-", "");
                return DateTime.TryParseExact(v, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) ? v : porDefecto;
            }

            // Returns empty for null, whitespace or any of the three words meaning all, compared
            // case-insensitively. Other values come back trimmed. An empty result is later bound
            // as DBNull.
            string NormalizarTexto(string valor)
            {
                if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
                var v = valor.Trim();
                if (v.Equals("Todos", StringComparison.OrdinalIgnoreCase)) return string.Empty;
                if (v.Equals("Todas", StringComparison.OrdinalIgnoreCase)) return string.Empty;
                if (v.Equals("Consolidado", StringComparison.OrdinalIgnoreCase)) return string.Empty;
                return v;
            }

            // Runs the text rules first, then keeps only positive integers. For example, "12"
            // gives 12, while "0", "-3", "abc" and "Todas" all give null, so a bad id drops the
            // filter instead of matching nothing.
            int? NormalizarEntero(string valor)
            {
                valor = NormalizarTexto(valor);
                if (string.IsNullOrEmpty(valor)) return null;
                return int.TryParse(valor, out var n) && n > 0 ? n : (int?)null;
            }

            // The defaults leave a missing bound open-ended. Both values stay as eight-character
            // strings and are bound as VarChar(8) for comparison with FacVenFec.
            var fechaDesde = SanearFecha(filtros.fechaDesde, "19000101");
            var fechaHasta = SanearFecha(filtros.fechaHasta, "20991231");

            int? limite = null;
            var topRaw = opciones.top;
            if (!string.IsNullOrWhiteSpace(topRaw))
            {
                var topLower = topRaw.Trim().ToLowerInvariant();
                var esConsolidado = topLower == "todos" || topLower == "todas" || topLower == "consolidado";
                if (!esConsolidado && int.TryParse(topRaw, out var topVal) && topVal > 0)
                    limite = topVal;
            }

            var usarTop = limite.HasValue;

            var sucursal = NormalizarTexto(filtros.sucursal);
            var vendedor = NormalizarTexto(filtros.vendedor);
            var zona = NormalizarTexto(filtros.zona);
            var familia = NormalizarEntero(filtros.familia);
            var grupo = NormalizarEntero(filtros.grupo);
            var marca = NormalizarEntero(filtros.marca);

            // Credit-type documents (3 and 26) subtract their line amounts and type 0 adds nothing:
            // the ranking sums line amounts from the detail table times the document's sign.
            var sql = @"
WITH FacturasUnicas AS (
    SELECT 
        c.FacVenId,
        c.VenId,
        c.FacVenEmp,
        CASE 
            WHEN c.FacVenTipCmp IN (3,26) THEN -1 
            WHEN c.FacVenTipCmp = 0 THEN 0
            ELSE 1 
        END AS Signo
    FROM Facven c
    WHERE c.FacVenEmp = @empresa
      AND (c.SucId = @Sucursal OR @Sucursal IS NULL OR @Sucursal = '')
      AND (c.VenId = @Vendedor OR @Vendedor IS NULL OR @Vendedor = '')
      AND (c.FacVenZona = @Zona OR @Zona IS NULL OR @Zona = '')
      AND (c.FacVenFec >= @fecDesde AND c.FacVenFec <= @fecHasta)
),
Totales AS (
    SELECT 
        v.VenId,
        v.VenNom,
        SUM(f.Signo * (
            (d.FacVenTotLinExe + d.FacVenTotLinG10 + d.FacVenTotLinG05)
            - (d.FacVenIva10Det + d.FacVenIva05Det + d.FacVenDesLin)
        )) AS cantidad
    FROM FacturasUnicas f
    INNER JOIN Vendedor v 
        ON f.FacVenEmp = v.VenEmp AND f.VenId = v.VenId
    INNER JOIN FACVENLEVEL1 d 
        ON f.FacVenId = d.FacVenId
    INNER JOIN Producto p 
        ON f.FacVenEmp = p.ProEmp AND d.ProId = p.ProId
    WHERE (p.FamId = @Familia OR @Familia IS NULL OR @Familia = 0)
      AND (p.GruId = @Grupo OR @Grupo IS NULL OR @Grupo = 0)
      AND (p.MarId = @Marca OR @Marca IS NULL OR @Marca = 0)
    GROUP BY v.VenId, v.VenNom
    HAVING ISNULL(LTRIM(RTRIM(v.VenId)),'') <> ''
),
TopTotales AS (
    SELECT {TOP}
        VenId,
        VenNom,
        cantidad
    FROM Totales
    {ORDER_BY_IN_CTE}
)
SELECT 
    ROW_NUMBER() OVER (ORDER BY cantidad DESC) AS contador,
    VenId,
    VenNom,
    CAST(cantidad AS DECIMAL(18,2)) AS cantidad,
    ISNULL(
        CAST(
            ROUND(
                cantidad * 100.0 / NULLIF(SUM(cantidad) OVER(),0), 
                2
            ) AS DECIMAL(18,2)
        ),0
    ) AS porcentaje
FROM TopTotales
ORDER BY cantidad DESC;";

            // With a limit, TOP and ORDER BY go into the CTE together, and the ordering is what
            // makes TOP keep the highest totals. Without a limit, both placeholders are removed,
            // because SQL Server rejects ORDER BY in a CTE that has no TOP.
            if (usarTop)
            {
                sql = sql
                    .Replace("{TOP}", "TOP (@Top)")
                    .Replace("{ORDER_BY_IN_CTE}", "ORDER BY cantidad DESC");
            }
            else
            {
                sql = sql
                    .Replace("{TOP}", string.Empty)
                    .Replace("{ORDER_BY_IN_CTE}", string.Empty);
            }

            using var cmd = new SqlCommand(sql, connection);
            // A blank company id is bound as NULL. FacVenEmp = NULL is never true, so the query
            // then returns no rows rather than failing.
            cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value =
                !string.IsNullOrWhiteSpace(config.empresaId)
                    ? config.empresaId.Trim()
                    : (object)DBNull.Value;
            cmd.Parameters.Add("@fecDesde", SqlDbType.VarChar, 8).Value = fechaDesde;
            cmd.Parameters.Add("@fecHasta", SqlDbType.VarChar, 8).Value = fechaHasta;
            cmd.Parameters.Add("@Sucursal", SqlDbType.VarChar, 10).Value =
                !string.IsNullOrEmpty(sucursal) ? sucursal : (object)DBNull.Value;
            cmd.Parameters.Add("@Vendedor", SqlDbType.VarChar, 10).Value =
                !string.IsNullOrEmpty(vendedor) ? vendedor : (object)DBNull.Value;
            cmd.Parameters.Add("@Zona", SqlDbType.VarChar, 10).Value =
                !string.IsNullOrEmpty(zona) ? zona : (object)DBNull.Value;
            // Null ids are bound as DBNull. The SQL also treats 0 as no filter, although
            // NormalizarEntero never yields 0.
            cmd.Parameters.Add("@Familia", SqlDbType.Int).Value = familia ?? (object)DBNull.Value;
            cmd.Parameters.Add("@Grupo", SqlDbType.Int).Value = grupo ?? (object)DBNull.Value;
            cmd.Parameters.Add("@Marca", SqlDbType.Int).Value = marca ?? (object)DBNull.Value;
            // @Top is added only in the branch where the query text contains TOP (@Top).
            if (usarTop)
                cmd.Parameters.Add("@Top", SqlDbType.Int).Value = limite.Value;

            // contador comes from ROW_NUMBER, so sellers with equal totals still get distinct
            // consecutive numbers, in no guaranteed order. NULL amounts are read as 0.
            var items = new List<RankingVentaVendedorRow>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                items.Add(new RankingVentaVendedorRow
                {
                    contador = Convert.ToInt32(rd["contador"]),
                    venId = rd["VenId"].ToString(),
                    venNom = rd["VenNom"].ToString(),
                    cantidad = rd["cantidad"] != DBNull.Value ? Convert.ToDecimal(rd["cantidad"]) : 0m,
                    porcentaje = rd["porcentaje"] != DBNull.Value ? Convert.ToDecimal(rd["porcentaje"]) : 0m
                });
            }
            return items;
        }
    }
}
