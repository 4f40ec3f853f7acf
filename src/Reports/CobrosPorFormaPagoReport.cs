/*
 * Summarizes payments received on sales invoices by sale currency and payment form (cash, check,
 * card, transfer), giving each form's amount and its share of that currency's total. Run turns the
 * text filters into typed values through the private helpers, binds them as SQL parameters, runs
 * one query and maps each result row to a CobrosPorFormaPagoRow. The query selects the matching
 * invoices, sums their CobroFac amounts per invoice, splits each sum into one row per non-zero
 * form, and then totals by currency and form.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Windows.Forms;
using DravaVo.Config;
using DravaVo.Models;

namespace DravaVo.Reports
{
    /// <summary>
    /// Formas de cobro con Importe y Porcentaje
    /// Agrupa por Moneda (venta) + Forma (cobro).
    /// Moneda de venta = FacVen.FacVenMon
    /// Formas de cobro = columnas de CobroFac: Efectivo, Cheque, Tarjeta, Transferencia
    /// Solo incluye facturas con FacVenCanCuo = 0.
    /// </summary>
    public sealed class CobrosPorFormaPagoReport : IReportDefinition
    {
        /// <summary>
        /// Fixed identifier exposed through IReportDefinition.
        /// </summary>
        public string ReportId { get { return "VentasFechaResumidoPorFormaDeCobro"; } }

        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (config == null) throw new ArgumentNullException("config");

            // A missing filter block becomes an empty FiltrosConfig, so each filter below falls
            // back to its "no filter" value instead of throwing.
            FiltrosConfig filtros = config.filtros ?? new FiltrosConfig();

            // A missing or malformed date falls back to very wide bounds, so an absent range
            // covers every invoice date.
            DateTime desde = ParseFecha(filtros.fechaDesde, new DateTime(1900, 1, 1));
            DateTime hasta = ParseFecha(filtros.fechaHasta, new DateTime(2099, 12, 31));
            // The upper bound becomes midnight of the following day and is compared with <, so
            // invoices stamped at any time on the last selected day still match.
            DateTime hastaExcl = hasta.Date.AddDays(1);

            string sucursal = NormalizarTexto(filtros.sucursal);
            string moneda = NormalizarTexto(filtros.moneda);
            string centroCosto = NormalizarTexto(filtros.centro);
            string deposito = NormalizarTexto(filtros.deposito);
            int? tipoComprobante = NormalizarEntero(filtros.tipcmp);
            string formaPagoFilter = NormalizarTexto(filtros.fmapgo);
            string vendedor = NormalizarTexto(filtros.vendedor);

            // Facturas keeps invoices with FacVenCanCuo = 0 and a non-zero type that pass each
            // filter. CobrosAgg collapses several CobroFac rows per id into one, and CROSS APPLY
            // turns its four columns into separate rows, dropping zero amounts. The final
            // percentage divides by the currency's total, e.g. cash 300 and card 100 in one
            // currency give 75.00 and 25.00. NULLIF makes a zero total yield NULL. Blank
            // currencies sort first, then forms in the fixed order cash, check, card, transfer.
            using (var cmd = new SqlCommand(@"
                WITH Facturas AS (
                    SELECT DISTINCT
                        f.FacVenId,
                        LTRIM(RTRIM(ISNULL(f.FacVenMon,''))) AS Moneda
                    FROM FacVen f
                    WHERE f.FacVenEmp = @empresa

                      AND f.FacVenFec >= @fecDesde AND f.FacVenFec < @fecHastaExcl
                      AND (f.SucId         = @suc    OR @suc    IS NULL OR @suc    = '')
                      AND (LTRIM(RTRIM(f.FacVenMon)) = @mon    OR @mon    IS NULL OR @mon    = '')
                      AND (f.FacVenCen     = @cen    OR @cen    IS NULL OR @cen    = '')
                      AND (f.FacVenDpt     = @dep    OR @dep    IS NULL OR @dep    = '')
                      AND (f.FacVenTipCmp  = @tipcmp OR @tipcmp IS NULL OR @tipcmp = 0)
                      AND (f.FacVenCon     = @fmapgo OR @fmapgo IS NULL OR @fmapgo = '')
                      AND (f.VenId      = @ven    OR @ven    IS NULL OR @ven    = '')
                       
                      AND f.FacVenCanCuo = 0
                      AND f.FacVenTipCmp <> 0
                ),
                CobrosAgg AS (
                    -- ✅ Anti-duplicación: si hay varias filas en CobroFac por CobroFacId, acá se consolidan
                    SELECT
                        c.CobroFacId,
                        SUM(CAST(ISNULL(c.CobroFacEfe,      0) AS decimal(18,2))) AS Efectivo,
                        SUM(CAST(ISNULL(c.CobroFacChq,      0) AS decimal(18,2))) AS Cheque,
                        SUM(CAST(ISNULL(c.CobroFacTarjeta,  0) AS decimal(18,2))) AS Tarjeta,
                        SUM(CAST(ISNULL(c.CobroFacTransf,   0) AS decimal(18,2))) AS Transferencia
                    FROM CobroFac c
                    GROUP BY c.CobroFacId
                ),
                CobrosUnpivot AS (
                    SELECT
                        fa.Moneda,
                        x.Forma,
                        x.Importe
                    FROM Facturas fa
                    INNER JOIN CobrosAgg ca
                        ON ca.CobroFacId = fa.FacVenId
                    CROSS APPLY (VALUES
                        ('Efectivo',      ca.Efectivo),
                        ('Cheque',        ca.Cheque),
                        ('Tarjeta',       ca.Tarjeta),
                        ('Transferencia', ca.Transferencia)
                    ) x(Forma, Importe)
                    WHERE x.Importe <> 0
                ),
                Agg AS (
                    SELECT
                        Moneda,
                        Forma,
                        SUM(Importe) AS Total
                    FROM CobrosUnpivot
                    GROUP BY Moneda, Forma
                )
                SELECT
                    Moneda AS moneda,
                    Forma  AS forma,
                    CAST(Total AS decimal(18,2)) AS total,
                    CAST(
                        ROUND(
                            Total * 100.0 / NULLIF(SUM(Total) OVER(PARTITION BY Moneda), 0),
                            2
                        ) AS decimal(18,2)
                    ) AS porcentaje
                FROM Agg
                ORDER BY
                    CASE WHEN Moneda = '' THEN 0 ELSE 1 END,
                    Moneda,
                    CASE Forma
                        WHEN 'Efectivo' THEN 1
                        WHEN 'Cheque' THEN 2
                        WHEN 'Tarjeta' THEN 3
                        WHEN 'Transferencia' THEN 4
                        ELSE 99
                    END;
                ", connection))
            {
                // A blank company id is sent as NULL. Under the default ANSI_NULLS setting,
                // f.FacVenEmp = NULL never matches, so no rows come back.
                cmd.Parameters.Add("@empresa", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId.Trim();
                cmd.Parameters.Add("@fecDesde", System.Data.SqlDbType.DateTime).Value = desde;
                cmd.Parameters.Add("@fecHastaExcl", System.Data.SqlDbType.DateTime).Value = hastaExcl;

                cmd.Parameters.Add("@suc", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(sucursal) ? (object)DBNull.Value : sucursal;
                cmd.Parameters.Add("@mon", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(moneda) ? (object)DBNull.Value : moneda;
                cmd.Parameters.Add("@cen", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(centroCosto) ? (object)DBNull.Value : centroCosto;
                cmd.Parameters.Add("@dep", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(deposito) ? (object)DBNull.Value : deposito;
                // A null type is sent as NULL. A zero also disables the filter in SQL, and type 0
                // invoices are excluded anyway.
                cmd.Parameters.Add("@tipcmp", System.Data.SqlDbType.Int).Value = (object)tipoComprobante ?? DBNull.Value;
                cmd.Parameters.Add("@fmapgo", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(formaPagoFilter) ? (object)DBNull.Value : formaPagoFilter;
                cmd.Parameters.Add("@ven", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(vendedor) ? (object)DBNull.Value : vendedor;


                var rows = new System.Collections.Generic.List<CobrosPorFormaPagoRow>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new CobrosPorFormaPagoRow
                        {
                            moneda = reader["moneda"]?.ToString() ?? "",
                            forma = reader["forma"]?.ToString() ?? "",
                            total = reader["total"] != DBNull.Value ? Convert.ToDecimal(reader["total"]) : 0m,
                            porcentaje = reader["porcentaje"] != DBNull.Value ? Convert.ToDecimal(reader["porcentaje"]) : 0m
                        });
                    }
                }

                // The result is returned as object to match the interface. It is always a
                // List<CobrosPorFormaPagoRow>, empty when nothing matches.
                return rows;
            }
        }

        private static string NormalizarTexto(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;

            string normalizado = valor.Trim();
            if (normalizado.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                normalizado.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||
                normalizado.Equals("Consolidado", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return normalizado;
        }

        private static int? NormalizarEntero(string valor)
        {
            valor = NormalizarTexto(valor);
            if (string.IsNullOrEmpty(valor)) return null;

            int result;
            if (int.TryParse(valor, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Trims the value and drops the dashes, so both yyyy-MM-dd and yyyyMMdd parse with the
        /// invariant culture. Any other length, or an impossible day or month, returns porDefecto.
        /// </summary>
        private static DateTime ParseFecha(string valor, DateTime porDefecto)
        {
            if (string.IsNullOrWhiteSpace(valor)) return porDefecto;
            string cleaned = valor.Trim().Replace("-", "");

            if (cleaned.Length != 8) return porDefecto;

            DateTime result;
            if (DateTime.TryParseExact(cleaned, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;

            return porDefecto;
        }
    }
}
