using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravaVo.Config;
using DravaVo.Models.VentasPedidosModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace DravaVo.Reports.VentasPedidosReports
{
    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------
    internal static class VentasPedidosHelpers
    {
        /// <summary>
        /// Returns "" for null, blank text and the three catch-all words, compared without regard
        /// to case; otherwise it returns the trimmed text. Callers treat "" as no filter, so "
        /// todas " and "" both turn a filter off.
        /// </summary>
        public static string Norm(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return "";
            var t = v.Trim();
            if (t.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("Consolidado", StringComparison.OrdinalIgnoreCase))
                return "";
            return t;
        }

        public static DateTime? ParseDate(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            var t = v.Trim();
            // Dashes are removed first so that both yyyyMMdd and yyyy-MM-dd reach the exact
            // invariant parse. Any other text, such as one carrying a time, falls back to
            // DateTime.TryParse on the trimmed original under the current culture. Unparseable
            // input gives null, which the query reads as an open bound.
            var tSinGuiones = t.Replace("-", "");
            if (tSinGuiones.Length == 8 &&
                DateTime.TryParseExact(tSinGuiones, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d0))
                return d0;
            if (DateTime.TryParse(t, out var d1))
                return d1;
            return null;
        }

        /// <summary>
        /// Gives a positive count or null. Blank text, a catch-all word, a non-number, zero and
        /// negatives all give null, so "0" and "-5" end up the same as no value.
        /// </summary>
        public static int? ParseTopNullable(string? topRaw)
        {
            if (string.IsNullOrWhiteSpace(topRaw)) return null;
            var t = topRaw.Trim().ToLowerInvariant();
            if (t == "todos" || t == "todas" || t == "consolidado") return null;
            if (int.TryParse(topRaw, out var n) && n > 0) return n;
            return null;
        }

        public static int ParseTopOrDefault(string? topRaw, int defaultTop)
        {
            var n = ParseTopNullable(topRaw);
            return n ?? defaultTop;
        }

        public readonly struct MonedaFiltro
        {
            public readonly int Mode;   // 1 = Guaraníes, 2 = Específica
            public readonly string MonId;
            public MonedaFiltro(int mode, string monId) { Mode = mode; MonId = monId ?? ""; }
        }

        /// <summary>
        /// Any text other than blank or a catch-all word becomes a mode 2 currency id as it is,
        /// with no check that such a currency exists.
        /// </summary>
        public static MonedaFiltro ParseMoneda(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new MonedaFiltro(1, "");
            var t = raw.Trim();
            if (t.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("Consolidado", StringComparison.OrdinalIgnoreCase))
                return new MonedaFiltro(1, "");
            return new MonedaFiltro(2, t);
        }
    }

    // -------------------------------------------------------------------------
    // 1) Ventas/Pedidos por Clientes
    // -------------------------------------------------------------------------
    public sealed class PedidosPorClientesReport : IReportDefinition
    {
        public string ReportId => "PedidosPorClientes";

        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var filtros = config.filtros ?? new FiltrosConfig();
            var opts = config.opciones ?? new OpcionesConfig();

            // For an absent filter Norm yields "", never null. The parameter binding below turns
            // "" into DBNull, which the query's "@x IS NULL OR" tests read as no filter.
            string? sucId = VentasPedidosHelpers.Norm(filtros.sucursal);
            string? pedCen = VentasPedidosHelpers.Norm(filtros.centro);
            var fecDesde = VentasPedidosHelpers.ParseDate(filtros.fechaDesde);
            var fecHasta = VentasPedidosHelpers.ParseDate(filtros.fechaHasta);
            var mon = VentasPedidosHelpers.ParseMoneda(filtros.moneda);

            // When opciones.top is missing or not a positive integer, the ranking keeps the first
            // 20 customers.
            int top = VentasPedidosHelpers.ParseTopOrDefault(opts.top, defaultTop: 20);

            // Base totals each customer per company. The end date is inclusive because PedFec is
            // compared with the following day, so orders at any hour of @FecHasta count. JoinCli
            // falls back to "Cliente <id>" when the CLIENTE row is missing or its name is blank.
            // porcentaje is each total's share of the sum of the @Top kept rows only: totals 300
            // and 100 give 75.00 and 25.00. MONEDA joins only in mode 2, so in mode 1 both
            // currency columns are empty.
            const string sql = @"
WITH Base AS (
    SELECT
        p.CliId,
        p.CliEmp,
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
    GROUP BY p.CliId, p.CliEmp
),
JoinCli AS (
    SELECT
        b.CliId,
        ISNULL(NULLIF(LTRIM(RTRIM(c.CliNom)), ''), CONCAT('Cliente ', CAST(b.CliId AS VARCHAR(20)))) AS Nombre,
        b.Total
    FROM Base b
    LEFT JOIN CLIENTE c
      ON c.CliId = b.CliId AND c.CliEmp = b.CliEmp
),
TopBase AS (
    SELECT TOP (@Top) CliId, Nombre, Total
    FROM JoinCli
    ORDER BY Total DESC
)
SELECT
    ROW_NUMBER() OVER (ORDER BY tb.Total DESC) AS contador,
    CAST(tb.CliId AS VARCHAR(20)) AS codigo,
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

            using var cmd = new SqlCommand(sql, connection);

            // A blank empresaId is sent as NULL. The query compares PedEmp = @empresa with no IS
            // NULL branch, so no order matches and the list comes back empty.
            cmd.Parameters.Add("@empresa", SqlDbType.Char, 8).Value =
                string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId!.Trim();

            cmd.Parameters.Add("@SucId", SqlDbType.Char, 2).Value =
                string.IsNullOrWhiteSpace(sucId) ? (object)DBNull.Value : sucId;

            cmd.Parameters.Add("@PedCen", SqlDbType.Char, 4).Value =
                string.IsNullOrWhiteSpace(pedCen) ? (object)DBNull.Value : pedCen;

            cmd.Parameters.Add("@MonMode", SqlDbType.Int).Value = mon.Mode;
            cmd.Parameters.Add("@MonId", SqlDbType.Char, 4).Value =
                mon.Mode == 2 ? mon.MonId : (object)DBNull.Value;

            cmd.Parameters.Add("@FecDesde", SqlDbType.DateTime).Value = (object?)fecDesde ?? DBNull.Value;
            cmd.Parameters.Add("@FecHasta", SqlDbType.DateTime).Value = (object?)fecHasta ?? DBNull.Value;

            cmd.Parameters.Add("@Top", SqlDbType.Int).Value = top;

            var rows = new List<VentasPedidosRankingRow>();
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // Numeric columns that arrive as NULL become 0, and columns are looked up by the
                // aliases of the final SELECT.
                var row = new VentasPedidosRankingRow
                {
                    contador = dr["contador"] != DBNull.Value ? Convert.ToInt32(dr["contador"]) : 0,
                    codigo = dr["codigo"]?.ToString() ?? "",
                    nombre = dr["nombre"]?.ToString() ?? "",
                    total = dr["total"] != DBNull.Value ? Convert.ToDecimal(dr["total"]) : 0m,
                    porcentaje = dr["porcentaje"] != DBNull.Value ? Convert.ToDecimal(dr["porcentaje"]) : 0m,
                    monedaId = dr["monedaId"]?.ToString() ?? "",
                    monedaNom = dr["monedaNom"]?.ToString() ?? ""
                };
                rows.Add(row);
            }

            return rows;
        }
    }
}
