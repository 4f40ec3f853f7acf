/*
 * Builds a month-by-month sales summary: for each month in the range, the lowest and highest
 * invoice number, the month's net total and its share of the whole period. Run normalizes the text
 * filters with the private helpers, binds them as parameters, runs a single query and maps each
 * row to a ResumenVentaMesRow, numbered in month order. The query first totals invoice lines per
 * invoice group in Base, then sums those groups per month in PorMes, then adds the month name, key
 * and percentage.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Windows.Forms;
using DravaVo.Config;
using DravaVo.Models;

namespace DravaVo.Reports
{
    public sealed class ResumenVentaMesReport : IReportDefinition
    {
        /// <summary>
        /// Fixed identifier exposed through IReportDefinition.
        /// </summary>
        public string ReportId { get { return "VentasFechaResumidoPorMes"; } }

        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (config == null) throw new ArgumentNullException("config");

            // A missing filter block becomes an empty FiltrosConfig, so every filter falls back to
            // its "no filter" value.
            FiltrosConfig filtros = config.filtros ?? new FiltrosConfig();

            // Missing or malformed dates fall back to wide default bounds that cover any invoice
            // date.
            DateTime desde = ParseFecha(filtros.fechaDesde, new DateTime(1900, 1, 1));
            DateTime hasta = ParseFecha(filtros.fechaHasta, new DateTime(2099, 12, 31));
            // Midnight of the day after hasta serves as an exclusive bound, so the whole last day
            // is included.
            DateTime hastaExcl = hasta.Date.AddDays(1);

            string sucursal = NormalizarTexto(filtros.sucursal);
            string moneda = NormalizarTexto(filtros.moneda);
            string centroCosto = NormalizarTexto(filtros.centro);
            string deposito = NormalizarTexto(filtros.deposito);
            int? tipoComprobante = NormalizarEntero(filtros.tipcmp);
            string formaPagoFilter = NormalizarTexto(filtros.fmapgo);
            string vendedor = NormalizarTexto(filtros.vendedor);

            using (var cmd = new SqlCommand(@"
                WITH Base AS (
                    SELECT
                        DATEFROMPARTS(YEAR(f.FacVenFec), MONTH(f.FacVenFec), 1) AS MesDate,
                        f.FacVenNoFac AS NroFactura,

                        CASE
                            WHEN f.FacVenTipCmp IN (3,26) THEN
                                -1 * ROUND(
                                    SUM(
                                        CASE
                                            WHEN NULLIF(LTRIM(RTRIM(f.FacVenMon)), '') IS NOT NULL THEN
                                                (ISNULL(l.FacVenCan,0) * ISNULL(l.FacVenPreVenME,0))
                                                - ISNULL(l.FacVenDesLinME,0)
                                            ELSE
                                                (ISNULL(l.FacVenCan,0) * ISNULL(l.FacVenPreVen,0))
                                                - ISNULL(l.FacVenDesLin,0)
                                        END
                                    )
                                , 0)
                            ELSE
                                ROUND(
                                    SUM(
                                        CASE
                                            WHEN NULLIF(LTRIM(RTRIM(f.FacVenMon)), '') IS NOT NULL THEN
                                                (ISNULL(l.FacVenCan,0) * ISNULL(l.FacVenPreVenME,0))
                                                - ISNULL(l.FacVenDesLinME,0)
                                            ELSE
                                                (ISNULL(l.FacVenCan,0) * ISNULL(l.FacVenPreVen,0))
                                                - ISNULL(l.FacVenDesLin,0)
                                        END
                                    )
                                , 0)
                        END AS TotalImp

                    FROM Facven f
                    INNER JOIN facvenlevel1 l
                        ON l.FacVenId = f.FacVenId
                    WHERE f.FacVenEmp = @empresa

                      AND f.FacVenFec >= @fecDesde AND f.FacVenFec < @fecHastaExcl
                      AND (f.SucId        = @suc    OR @suc    IS NULL OR @suc    = '')
                      AND (f.FacVenMon    = @mon    OR @mon    IS NULL OR @mon    = '')
                      AND (f.FacVenCen    = @cen    OR @cen    IS NULL OR @cen    = '')
                      AND (f.FacVenDpt    = @dep    OR @dep    IS NULL OR @dep    = '')
                      AND (f.FacVenTipCmp = @tipcmp OR @tipcmp IS NULL OR @tipcmp = 0)
                      AND (f.FacVenCon    = @fmapgo OR @fmapgo IS NULL OR @fmapgo = '')
                      AND (f.VenId     = @ven    OR @ven    IS NULL OR @ven    = '')

                      AND f.FacVenTipCmp <> 0
                    GROUP BY
                        DATEFROMPARTS(YEAR(f.FacVenFec), MONTH(f.FacVenFec), 1),
                        f.FacVenNoFac,
                        f.FacVenTipCmp,
                        f.FacVenDesMl,
                        f.FacVenMon
                ),
                PorMes AS (
                    SELECT
                        MesDate,
                        MIN(NroFactura) AS FacturaDesde,
                        MAX(NroFactura) AS FacturaHasta,
                        SUM(TotalImp)   AS TotalMes
                    FROM Base
                    GROUP BY MesDate
                )
                SELECT
                    ROW_NUMBER() OVER (ORDER BY MesDate) AS contador,
                    CONVERT(char(6), MesDate, 112) AS mesKey,
                    CASE MONTH(MesDate)
                        WHEN 1  THEN 'Enero'
                        WHEN 2  THEN 'Febrero'
                        WHEN 3  THEN 'Marzo'
                        WHEN 4  THEN 'Abril'
                        WHEN 5  THEN 'Mayo'
                        WHEN 6  THEN 'Junio'
                        WHEN 7  THEN 'Julio'
                        WHEN 8  THEN 'Agosto'
                        WHEN 9  THEN 'Setiembre'
                        WHEN 10 THEN 'Octubre'
                        WHEN 11 THEN 'Noviembre'
                        WHEN 12 THEN 'Diciembre'
                    END AS mesNom,
                    FacturaDesde,
                    FacturaHasta,
                    CAST(TotalMes AS decimal(18,2)) AS totalMes,
                    CAST(
                        ROUND(
                            TotalMes * 100.0 / NULLIF(SUM(TotalMes) OVER(), 0),
                            2
                        ) AS decimal(18,2)
                    ) AS porcentaje
                FROM PorMes
                ORDER BY MesDate;
                ", connection))
            {
                // A blank company id is sent as NULL. Under the default ANSI_NULLS setting this
                // never equals FacVenEmp, so the result is empty.
                cmd.Parameters.Add("@empresa", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId.Trim();
                cmd.Parameters.Add("@fecDesde", System.Data.SqlDbType.DateTime).Value = desde;
                cmd.Parameters.Add("@fecHastaExcl", System.Data.SqlDbType.DateTime).Value = hastaExcl;

                cmd.Parameters.Add("@suc", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(sucursal) ? (object)DBNull.Value : sucursal;
                cmd.Parameters.Add("@mon", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(moneda) ? (object)DBNull.Value : moneda;
                cmd.Parameters.Add("@cen", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(centroCosto) ? (object)DBNull.Value : centroCosto;
                cmd.Parameters.Add("@dep", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(deposito) ? (object)DBNull.Value : deposito;
                // A null type is sent as NULL, and a 0 also passes every type in SQL, although
                // type 0 invoices are excluded by a separate condition.
                cmd.Parameters.Add("@tipcmp", System.Data.SqlDbType.Int).Value = (object)tipoComprobante ?? DBNull.Value;
                cmd.Parameters.Add("@fmapgo", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(formaPagoFilter) ? (object)DBNull.Value : formaPagoFilter;
                cmd.Parameters.Add("@ven", System.Data.SqlDbType.VarChar, 10).Value = string.IsNullOrEmpty(vendedor) ? (object)DBNull.Value : vendedor;

                var rows = new System.Collections.Generic.List<ResumenVentaMesRow>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // contador comes from ROW_NUMBER over MesDate, so the earliest month is 1.
                        // mesKey is the style-112 date cut to six characters, yyyyMM. facturaDesde
                        // and facturaHasta are the month's MIN and MAX invoice numbers read as
                        // text. The percentage divides a month total by the sum of all months, so
                        // 300 and 100 give 75.00 and 25.00. A zero grand total yields NULL, which
                        // is read here as 0.
                        var item = new ResumenVentaMesRow
                        {
                            contador = reader["contador"] != DBNull.Value ? Convert.ToInt32(reader["contador"]) : 0,
                            mesKey = reader["mesKey"]?.ToString() ?? "",
                            mesNom = reader["mesNom"]?.ToString() ?? "",
                            facturaDesde = reader["FacturaDesde"]?.ToString() ?? "",
                            facturaHasta = reader["FacturaHasta"]?.ToString() ?? "",
                            totalMes = reader["totalMes"] != DBNull.Value ? Convert.ToDecimal(reader["totalMes"]) : 0m,
                            porcentaje = reader["porcentaje"] != DBNull.Value ? Convert.ToDecimal(reader["porcentaje"]) : 0m
                        };

                        rows.Add(item);
                    }
                }

                // The result is returned as object to satisfy the interface. It is always a
                // List<ResumenVentaMesRow>, empty when no invoice lines match.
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

        /// <summary>
        /// Runs the text normalization first, then int.TryParse. Empty, "Todas" or non-numeric
        /// input gives null, which turns the type filter off.
        /// </summary>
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
        /// Only an 8-character yyyyMMdd string is accepted after trimming and removing dashes, so
        /// yyyy-MM-dd also parses. Any other shape, or an invalid day or month, returns porDefecto.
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
