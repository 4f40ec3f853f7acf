using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Globalization;
using DravaVo.Config;
using DravaVo.Models;

namespace DravaVo.Reports
{
    public sealed class RankingVentaDiaReport : IReportDefinition
    {
        public string ReportId => "VentasFechaRanking";

        /// <summary>
        /// Returns a List&lt;RankingVentaDiaRow&gt; typed as object, and throws
        /// ArgumentNullException when either argument is null.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (config == null) throw new ArgumentNullException("config");

            // A missing filtros block acts as an empty one, so every filter falls back to its
            // default.
            FiltrosConfig f = config.filtros ?? new FiltrosConfig();

            // Helpers locales
            Func<string, DateTime, DateTime> ParseFecha = delegate(string valor, DateTime porDefecto)
            {
                // Blank input, text that is not 8 characters once dashes are removed, and
                // impossible dates all give the default. A value written as yyyy-MM-dd becomes
                // yyyyMMdd before parsing.
                if (string.IsNullOrWhiteSpace(valor)) return porDefecto;
                string s = valor.Trim().Replace("-", "");
                if (s.Length != 8) return porDefecto;
                DateTime dt;
                if (DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return dt;
                return porDefecto;
            };

            Func<string, string> NormalizarTexto = delegate(string valor)
            {
                if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
                string v = valor.Trim();
                // These words mean "no filter" and become empty, which is later sent as NULL.
                if (v.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                    v.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||
                    v.Equals("Consolidado", StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
                return v;
            };

            // Non-numeric text becomes null, so it applies no filter. A literal 0 passes through,
            // and the query also reads @tipcmp = 0 as no filter.
            Func<string, int?> NormalizarEntero = delegate(string valor)
            {
                valor = NormalizarTexto(valor);
                if (string.IsNullOrEmpty(valor)) return null;
                int n;
                if (int.TryParse(valor, out n)) return n;
                return null;
            };

            Func<string, int?> NormalizarTop = delegate(string valor)
            {
                if (string.IsNullOrWhiteSpace(valor)) return null;
                string v = valor.Trim();
                if (v.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                    v.Equals("Todas", StringComparison.OrdinalIgnoreCase))
                    return null;
                int n;
                if (int.TryParse(v, out n) && n > 0) return n;
                return null;
            };

            // Parámetros
            DateTime desde = ParseFecha(f.fechaDesde, new DateTime(1900, 1, 1));
            // Missing or invalid bounds fall back to very wide defaults, so the date range is
            // never left open.
            DateTime hasta = ParseFecha(f.fechaHasta, new DateTime(2099, 12, 31));
            // The inclusive end day becomes an exclusive start-of-next-day bound. Invoices
            // carrying a time on the last day still match FacVenFec < @fecHastaExcl.
            DateTime hastaExcl = hasta.Date.AddDays(1); // [desde, hastaExcl)

            string suc = NormalizarTexto(f.sucursal);
            string mon = NormalizarTexto(f.moneda);
            string cen = NormalizarTexto(f.centro);
            string dpt = NormalizarTexto(f.deposito);
            int? tipcmp = NormalizarEntero(f.tipcmp);
            string fmapgo = NormalizarTexto(f.fmapgo);
            string ven = NormalizarTexto(f.vendedor);
            // top comes from opciones rather than filtros and stays null when opciones is absent.
            int? top = NormalizarTop(config.opciones != null ? config.opciones.top : null);

            // Query
            // NOTA: para TOP con 0 usamos "infinito"
            const string sql = @"
                WITH Base AS (
                    SELECT
                        CAST(f.FacVenFec AS date) AS DiaDate,
                        f.FacVenNoFac AS NroFactura,
                        CASE
                            WHEN f.FacVenTipCmp IN (3,26) THEN
                                -1 * ROUND(
                                    SUM(
                                        CASE
                                            WHEN NULLIF(LTRIM(RTRIM(f.FacVenMon)), '') IS NOT NULL THEN
                                                (ISNULL(l.FacVenCan,0) * ISNULL(l.FacVenPreVenME,0)) - ISNULL(l.FacVenDesLinME,0)
                                            ELSE
                                                (ISNULL(l.FacVenCan,0) * ISNULL(l.FacVenPreVen,0)) - ISNULL(l.FacVenDesLin,0)
                                        END
                                    )
                                , 0)
                            ELSE
                                ROUND(
                                    SUM(
                                        CASE
                                            WHEN NULLIF(LTRIM(RTRIM(f.FacVenMon)), '') IS NOT NULL THEN
                                                (ISNULL(l.FacVenCan,0) * ISNULL(l.FacVenPreVenME,0)) - ISNULL(l.FacVenDesLinME,0)
                                            ELSE
                                                (ISNULL(l.FacVenCan,0) * ISNULL(l.FacVenPreVen,0)) - ISNULL(l.FacVenDesLin,0)
                                        END
                                    )
                                , 0)
                        END AS TotalImp
                    FROM Facven f
                    INNER JOIN facvenlevel1 l ON l.FacVenId = f.FacVenId
                    WHERE f.FacVenEmp = @empresa
                      AND f.FacVenFec >= @fecDesde AND f.FacVenFec < @fecHastaExcl
                      AND (f.SucId = @suc OR @suc IS NULL OR @suc = '')
                      AND (LTRIM(RTRIM(f.FacVenMon)) = @mon OR @mon IS NULL OR @mon = '')
                      AND (f.FacVenCen = @cen OR @cen IS NULL OR @cen = '')
                      AND (f.FacVenDpt = @dep OR @dep IS NULL OR @dep = '')
                      AND (f.FacVenTipCmp = @tipcmp OR @tipcmp IS NULL OR @tipcmp = 0)
                      AND (f.FacVenCon = @fmapgo OR @fmapgo IS NULL OR @fmapgo = '')
                      AND (f.VenId = @ven OR @ven IS NULL OR @ven = '')

                      AND f.FacVenTipCmp <> 0
                    GROUP BY
                        CAST(f.FacVenFec AS date),
                        f.FacVenNoFac,
                        f.FacVenTipCmp,
                        f.FacVenDesMl,
                        f.FacVenMon
                ),
                PorDia AS (
                    SELECT
                        DiaDate,
                        MIN(NroFactura) AS FacturaDesde,
                        MAX(NroFactura) AS FacturaHasta,
                        SUM(TotalImp)   AS TotalDia
                    FROM Base
                    GROUP BY DiaDate
                ),
                Ranked AS (
                    SELECT
                        ROW_NUMBER() OVER (ORDER BY TotalDia DESC) AS ranking,
                        CONVERT(char(8), DiaDate, 112) AS diaKey,
                        CONVERT(char(10), DiaDate, 103) AS diaNom,
                        FacturaDesde,
                        FacturaHasta,
                        CAST(TotalDia AS decimal(18,2)) AS totalDia,
                        CAST(ROUND(TotalDia * 100.0 / NULLIF(SUM(TotalDia) OVER(), 0), 2) AS decimal(18,2)) AS porcentaje
                    FROM PorDia
                )
                SELECT TOP (CASE WHEN @top IS NULL OR @top = 0 THEN 2147483647 ELSE @top END)
                    ranking, diaKey, diaNom, FacturaDesde, FacturaHasta, totalDia, porcentaje
                FROM Ranked
                ORDER BY ranking;";

            // The Base CTE sums each invoice's lines as quantity × price − discount. It uses the
            // foreign-currency columns when FacVenMon is non-blank and the local ones otherwise,
            // rounds to whole units, and negates voucher types 3 and 26. PorDia adds these per day
            // and keeps the lowest and highest invoice number. Ranked orders the days by total
            // descending and computes the percentage, which is NULL when the grand total is zero.
            // For example, day totals of 600 and 400 give rank 1 at 60.00 and rank 2 at 40.00.
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                // A blank empresaId is sent as NULL. FacVenEmp = NULL never matches, so the result
                // is an empty list rather than an error.
                cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value = string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId.Trim();
                cmd.Parameters.Add("@fecDesde", SqlDbType.DateTime).Value = desde;
                cmd.Parameters.Add("@fecHastaExcl", SqlDbType.DateTime).Value = hastaExcl;

                // An empty filter is sent as DBNull. The query also accepts '' as "no filter", so
                // either value disables the condition.
                cmd.Parameters.Add("@suc", SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(suc) ? (object)DBNull.Value : suc;
                cmd.Parameters.Add("@mon", SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(mon) ? (object)DBNull.Value : mon;
                cmd.Parameters.Add("@cen", SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(cen) ? (object)DBNull.Value : cen;
                cmd.Parameters.Add("@dep", SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(dpt) ? (object)DBNull.Value : dpt;

                // Boxing a null int? yields null, so ?? turns it into DBNull.
                cmd.Parameters.Add("@tipcmp", SqlDbType.Int).Value = (object)tipcmp ?? DBNull.Value;
                cmd.Parameters.Add("@fmapgo", SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(fmapgo) ? (object)DBNull.Value : fmapgo;
                cmd.Parameters.Add("@ven", SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(ven) ? (object)DBNull.Value : ven;
                // When @top is NULL or 0, the query uses int.MaxValue as its TOP, which returns
                // every ranked day.
                cmd.Parameters.Add("@top", SqlDbType.Int).Value = (object)top ?? DBNull.Value;

                List<RankingVentaDiaRow> rows = new List<RankingVentaDiaRow>();

                using (SqlDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        RankingVentaDiaRow row = new RankingVentaDiaRow();
                        // ROW_NUMBER never returns NULL, so the 0 fallback only guards the
                        // conversion.
                        row.ranking = rd["ranking"] != DBNull.Value ? Convert.ToInt32(rd["ranking"]) : 0;
                        // A DBNull value also ends up as "", because DBNull.ToString() returns an
                        // empty string.
                        row.diaKey = rd["diaKey"] != null ? rd["diaKey"].ToString() : "";
                        row.diaNom = rd["diaNom"] != null ? rd["diaNom"].ToString() : "";
                        // The invoice numbers are taken as text, whatever their SQL type.
                        row.facturaDesde = rd["FacturaDesde"] != null ? rd["FacturaDesde"].ToString() : "";
                        row.facturaHasta = rd["FacturaHasta"] != null ? rd["FacturaHasta"].ToString() : "";
                        // totalDia and porcentaje are decimal(18,2) in SQL. A NULL porcentaje,
                        // which happens when the grand total is zero, reads as 0.
                        row.totalDia = rd["totalDia"] != DBNull.Value ? Convert.ToDecimal(rd["totalDia"]) : 0m;
                        row.porcentaje = rd["porcentaje"] != DBNull.Value ? Convert.ToDecimal(rd["porcentaje"]) : 0m;
                        rows.Add(row);
                    }
                }

                return rows;
            }
        }
    }
}
