/*
 * Builds a per-product sales ranking from order lines. Run normalises the filters from the
 * configuration, sends them as parameters to one SQL statement, and maps each result row into a
 * VentasPedidosRankingRow. Base sums line amounts per product, and TopBase can keep only the
 * largest totals. The final select numbers the rows, computes each row's share of the kept total
 * and attaches the currency name. The TOP clause in the SQL text and the @Top parameter are both
 * driven by the same tieneTop flag.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DravaVo.Config;
using DravaVo.Models.VentasPedidosModels;

namespace DravaVo.Reports.VentasPedidosReports
{
    /// <summary>
    /// Reporte: PedidosPorProducto
    /// </summary>
    public sealed class PedidosPorProductoReport : IReportDefinition
    {
        public string ReportId => "PedidosPorProducto";

        /// <summary>
        /// Returns a List&lt;VentasPedidosRankingRow&gt; typed as object. A null connection or
        /// config throws, while null filtros or opciones fall back to fresh defaults.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var f = config.filtros ?? new FiltrosConfig();
            var o = config.opciones ?? new OpcionesConfig();

            // Normalización filtros base
            string sucId = VentasPedidosHelpers.Norm(f.sucursal);
            string pedCen = VentasPedidosHelpers.Norm(f.centro);

            DateTime? fecDesde = VentasPedidosHelpers.ParseDate(f.fechaDesde);
            DateTime? fecHasta = VentasPedidosHelpers.ParseDate(f.fechaHasta);

            // mon.Mode drives both the order filter and which price columns are summed. Mode 1
            // keeps orders whose PedMon is null or blank and uses the local columns. Mode 2 keeps
            // orders with PedMon equal to MonId and uses the ME columns. Any other mode matches no
            // order, so the list comes back empty.
            var mon = VentasPedidosHelpers.ParseMoneda(f.moneda);

            // Extra filtros desde UI
            string venId = VentasPedidosHelpers.Norm(f.vendedor);
            string pedDep = VentasPedidosHelpers.Norm(f.deposito);

            // Filtros por producto: códigos de familia, grupo y marca
            string familia = VentasPedidosHelpers.Norm(f.familia);
            string grupo = VentasPedidosHelpers.Norm(f.grupo);
            // These filters test columns of PRODUCTO, which is left-joined. Once any of them is
            // set, lines with no PRODUCTO row drop out because their FamId, GruId or MarId is
            // null.
            string marca = VentasPedidosHelpers.Norm(f.marca);

            int? top = VentasPedidosHelpers.ParseTopNullable(o.top);
            // If tieneTop and the later Parameters.Add for @Top disagree, the statement uses an
            // undeclared variable or ignores the parameter.
            bool tieneTop = top.HasValue;

            // ---- SQL principal (Ranking por Producto) ----
            string sql =
$@"
WITH Base AS (
    SELECT
        ISNULL(NULLIF(LTRIM(RTRIM(l.ProId)), ''), 'SIN_PROD') AS ProId,
        ISNULL(
            NULLIF(LTRIM(RTRIM(pr.ProDes)), ''),
            ISNULL(NULLIF(LTRIM(RTRIM(l.PedDesc)), ''), l.ProId)
        ) AS Nombre,
        SUM(
            CASE 
              WHEN @MonMode = 2 THEN
                CAST(ISNULL(l.PedCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.PedPreVenMe, 0) AS DECIMAL(18,5))
                - CAST(ISNULL(l.PedDescLinMe, 0) AS DECIMAL(18,5))
              ELSE
                CAST(ISNULL(l.PedCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.PedPreVen, 0) AS DECIMAL(18,5))
                - CAST(ISNULL(l.PedDescLinML, 0) AS DECIMAL(18,5))
            END
        ) AS Total
    FROM PEDIDO p
    INNER JOIN PEDIDOLEVEL1 l ON p.PedId = l.PedId
    LEFT JOIN PRODUCTO pr ON pr.ProId = l.ProId AND pr.ProEmp = l.ProEmp
    WHERE p.PedEmp = @empresa
      AND (@SucId  IS NULL OR p.SucId  = @SucId)
      AND (@PedCen IS NULL OR p.PedCen = @PedCen)

      AND (
            (@MonMode = 1 AND (p.PedMon IS NULL OR LTRIM(RTRIM(p.PedMon)) = ''))
         OR (@MonMode = 2 AND p.PedMon = @MonId)
      )

      AND (@VenId IS NULL OR LTRIM(RTRIM(p.PedVen)) = @VenId)
      AND (@PedDep IS NULL OR LTRIM(RTRIM(p.PedDep)) = @PedDep)
      AND (@FamId IS NULL OR LTRIM(RTRIM(pr.FamId)) = @FamId)
      AND (@GruId IS NULL OR LTRIM(RTRIM(pr.GruId)) = @GruId)
      AND (@MarId IS NULL OR LTRIM(RTRIM(pr.MarId)) = @MarId)

      AND (@FecDesde IS NULL OR p.PedFec >= @FecDesde)
      AND (@FecHasta IS NULL OR p.PedFec < DATEADD(DAY, 1, @FecHasta))
    GROUP BY
        ISNULL(NULLIF(LTRIM(RTRIM(l.ProId)), ''), 'SIN_PROD'),
        ISNULL(
            NULLIF(LTRIM(RTRIM(pr.ProDes)), ''),
            ISNULL(NULLIF(LTRIM(RTRIM(l.PedDesc)), ''), l.ProId)
        )
),
TopBase AS (
    {(tieneTop ? "SELECT TOP (@Top) ProId, Nombre, Total FROM Base ORDER BY Total DESC"
               : "SELECT ProId, Nombre, Total FROM Base")}
)
SELECT
    ROW_NUMBER() OVER (ORDER BY tb.Total DESC) AS contador,
    tb.ProId AS codigo,
    tb.Nombre AS nombre,
    CAST(tb.Total AS DECIMAL(18,2)) AS total,
    CAST(
      CASE WHEN SUM(tb.Total) OVER() = 0 THEN 0
           ELSE ROUND(tb.Total * 100.0 / NULLIF(SUM(tb.Total) OVER(), 0), 2)
      END
    AS DECIMAL(18,2)) AS porcentaje,
    CASE WHEN @MonMode = 2 THEN @MonId ELSE '' END AS monedaId,
    CASE WHEN @MonMode = 2 THEN LTRIM(RTRIM(m.MonNom)) ELSE '' END AS monedaNom
FROM TopBase tb
LEFT JOIN MONEDA m
  ON @MonMode = 2
 AND m.MonEmp = @empresa
 AND m.MonId  = @MonId
ORDER BY tb.Total DESC;";

            // Each line adds quantity times unit price minus line discount, e.g. 3 × 10.50 − 1.50
            // = 30.00. Rows are grouped by trimmed product code ('SIN_PROD' when blank) plus the
            // resolved name, so one code with differing descriptions yields several rows. The
            // to-date test compares against the day after @FecHasta, so a date without a time part
            // covers that whole day. Percentages are shares of the rows kept after TOP: kept
            // totals 300 and 100 give 75.00 and 25.00, and a zero sum gives 0.
            using (var cmd = new SqlCommand(sql, connection))
            {
                // Principales
                cmd.Parameters.Add("@empresa", System.Data.SqlDbType.Char, 8).Value =
                    string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId.Trim();

                // Empty normalised filters go as DBNull, so their "IS NULL OR" guard admits every
                // row. A blank empresaId also goes as NULL, and PedEmp = NULL never holds, so no
                // rows return.
                cmd.Parameters.Add("@SucId", System.Data.SqlDbType.Char, 2).Value =
                    string.IsNullOrEmpty(sucId) ? (object)DBNull.Value : sucId;

                cmd.Parameters.Add("@PedCen", System.Data.SqlDbType.Char, 4).Value =
                    string.IsNullOrEmpty(pedCen) ? (object)DBNull.Value : pedCen;

                cmd.Parameters.Add("@MonMode", System.Data.SqlDbType.Int).Value = mon.Mode;
                // In mode 1 MonId is NULL, so the MONEDA join finds nothing and monedaId and
                // monedaNom come back empty.
                cmd.Parameters.Add("@MonId", System.Data.SqlDbType.Char, 4).Value =
                    (mon.Mode == 2) ? mon.MonId : (object)DBNull.Value;

                cmd.Parameters.Add("@VenId", System.Data.SqlDbType.Char, 4).Value =
                    string.IsNullOrEmpty(venId) ? (object)DBNull.Value : venId;

                cmd.Parameters.Add("@PedDep", System.Data.SqlDbType.Char, 4).Value =
                    string.IsNullOrEmpty(pedDep) ? (object)DBNull.Value : pedDep;

                cmd.Parameters.Add("@FamId", System.Data.SqlDbType.Char, 5).Value =
                    string.IsNullOrEmpty(familia) ? (object)DBNull.Value : familia;

                cmd.Parameters.Add("@GruId", System.Data.SqlDbType.Char, 5).Value =
                    string.IsNullOrEmpty(grupo) ? (object)DBNull.Value : grupo;

                cmd.Parameters.Add("@MarId", System.Data.SqlDbType.Char, 5).Value =
                    string.IsNullOrEmpty(marca) ? (object)DBNull.Value : marca;

                cmd.Parameters.Add("@FecDesde", System.Data.SqlDbType.DateTime).Value = (object)fecDesde ?? DBNull.Value;
                cmd.Parameters.Add("@FecHasta", System.Data.SqlDbType.DateTime).Value = (object)fecHasta ?? DBNull.Value;

                if (tieneTop)
                    cmd.Parameters.Add("@Top", System.Data.SqlDbType.Int).Value = top.Value;

                var rows = new List<VentasPedidosRankingRow>();

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // DBNull numbers become 0 and DBNull texts become empty strings, since
                        // DBNull.ToString() returns "". The list keeps the SQL order, highest
                        // total first.
                        rows.Add(new VentasPedidosRankingRow
                        {
                            contador = rd["contador"] != DBNull.Value ? Convert.ToInt32(rd["contador"]) : 0,
                            codigo = rd["codigo"]?.ToString() ?? "",
                            nombre = rd["nombre"]?.ToString() ?? "",
                            total = rd["total"] != DBNull.Value ? Convert.ToDecimal(rd["total"]) : 0m,
                            porcentaje = rd["porcentaje"] != DBNull.Value ? Convert.ToDecimal(rd["porcentaje"]) : 0m,
                            monedaId = rd["monedaId"]?.ToString() ?? "",
                            monedaNom = rd["monedaNom"]?.ToString() ?? ""
                        });
                    }
                }

                return rows;
            }
        }
    }
}
