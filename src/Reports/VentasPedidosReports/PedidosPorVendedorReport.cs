/*
 * Builds a per-salesperson sales ranking from order headers, using the same flow as the product
 * ranking: normalise filters, run one parameterised SQL statement, and map each row into a
 * VentasPedidosRankingRow. Base sums order totals per trimmed salesperson code, and JoinVen
 * resolves the salesperson name. TopBase can keep only the largest totals, and the final select
 * numbers the rows, computes percentage shares and attaches the currency name. Filtering covers
 * company, branch, center, currency and dates.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DravaVo.Config;
using DravaVo.Models.VentasPedidosModels;

namespace DravaVo.Reports.VentasPedidosReports
{
    /// <summary>
    /// Reporte: PedidosPorVendedor
    /// </summary>
    public sealed class PedidosPorVendedorReport : IReportDefinition
    {
        public string ReportId => "PedidosPorVendedor";

        /// <summary>
        /// Returns the ranking list typed as object. Null arguments throw, and null filtros or
        /// opciones become defaults.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var f = config.filtros ?? new FiltrosConfig();
            var o = config.opciones ?? new OpcionesConfig();

            // Normalización de filtros
            string sucId = VentasPedidosHelpers.Norm(f.sucursal);
            string pedCen = VentasPedidosHelpers.Norm(f.centro);

            DateTime? fecDesde = VentasPedidosHelpers.ParseDate(f.fechaDesde);
            DateTime? fecHasta = VentasPedidosHelpers.ParseDate(f.fechaHasta);

            var mon = VentasPedidosHelpers.ParseMoneda(f.moneda);

            int? top = VentasPedidosHelpers.ParseTopNullable(o.top);
            // tieneTop chooses the TOP variant of the SQL text and also decides below whether @Top
            // is added. Both uses must agree.
            bool tieneTop = top.HasValue;

            // ---- SQL principal (Ranking por Vendedor) ----
            string sql =
$@"
WITH Base AS (
    SELECT
        ISNULL(NULLIF(LTRIM(RTRIM(p.PedVen)), ''), 'SIN_VEN') AS VenId,
        SUM(
            CASE 
              WHEN @MonMode = 2 THEN CAST(ISNULL(p.PedTotImpME, 0) AS DECIMAL(18,2))
              ELSE CAST(ISNULL(p.PedTotImp,   0) AS DECIMAL(18,2))
            END
        ) AS Total
    FROM PEDIDO p
    WHERE p.PedEmp = @empresa
      AND (@SucId  IS NULL OR p.SucId  = @SucId)
      AND (@PedCen IS NULL OR p.PedCen = @PedCen)

      AND (
            (@MonMode = 1 AND (p.PedMon IS NULL OR LTRIM(RTRIM(p.PedMon)) = ''))
         OR (@MonMode = 2 AND p.PedMon = @MonId)
      )

      AND (@FecDesde IS NULL OR p.PedFec >= @FecDesde)
      AND (@FecHasta IS NULL OR p.PedFec < DATEADD(DAY, 1, @FecHasta))
    GROUP BY ISNULL(NULLIF(LTRIM(RTRIM(p.PedVen)), ''), 'SIN_VEN')
),
JoinVen AS (
    SELECT
        b.VenId,
        ISNULL(NULLIF(LTRIM(RTRIM(v.VenNom)), ''), b.VenId) AS Nombre,
        b.Total
    FROM Base b
    LEFT JOIN VENDEDOR v
      ON v.VenId = b.VenId
     AND v.VenEmp = @empresa
),
TopBase AS (
    {(tieneTop ? "SELECT TOP (@Top) VenId, Nombre, Total FROM JoinVen ORDER BY Total DESC"
               : "SELECT VenId, Nombre, Total FROM JoinVen")}
)
SELECT
    ROW_NUMBER() OVER (ORDER BY tb.Total DESC) AS contador,
    tb.VenId AS codigo,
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

            // Each order's header total is converted to two decimals before summing. Orders with a
            // blank salesperson are pooled under 'SIN_VEN'. When VENDEDOR has no row for that code
            // and company, or its name is blank, the code itself becomes the name. Percentages are
            // shares of the rows kept after TOP, and a zero sum yields 0 rather than a division.
            using (var cmd = new SqlCommand(sql, connection))
            {
                // Parámetros
                cmd.Parameters.Add("@empresa", System.Data.SqlDbType.Char, 8).Value =
                    string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId.Trim();

                // Empty filters go as DBNull so their "IS NULL OR" guard admits every order. A
                // blank empresaId goes as NULL and matches no order.
                cmd.Parameters.Add("@SucId", System.Data.SqlDbType.Char, 2).Value =
                    string.IsNullOrEmpty(sucId) ? (object)DBNull.Value : sucId;

                cmd.Parameters.Add("@PedCen", System.Data.SqlDbType.Char, 4).Value =
                    string.IsNullOrEmpty(pedCen) ? (object)DBNull.Value : pedCen;

                cmd.Parameters.Add("@MonMode", System.Data.SqlDbType.Int).Value = mon.Mode;
                // Mode 2 sums PedTotImpME over orders in MonId. Mode 1 sums PedTotImp over orders
                // with no currency and leaves MonId NULL, so monedaId and monedaNom are empty.
                cmd.Parameters.Add("@MonId", System.Data.SqlDbType.Char, 4).Value =
                    (mon.Mode == 2) ? mon.MonId : (object)DBNull.Value;

                cmd.Parameters.Add("@FecDesde", System.Data.SqlDbType.DateTime).Value = (object)fecDesde ?? DBNull.Value;
                cmd.Parameters.Add("@FecHasta", System.Data.SqlDbType.DateTime).Value = (object)fecHasta ?? DBNull.Value;

                if (tieneTop)
                    cmd.Parameters.Add("@Top", System.Data.SqlDbType.Int).Value = top.Value;

                var rows = new List<VentasPedidosRankingRow>();

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Null numbers map to 0 and null texts to empty strings. Rows keep the SQL
                        // order, highest total first, with contador starting at 1.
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
