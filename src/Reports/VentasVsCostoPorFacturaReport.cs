/*
 * Reports the sales amounts of FACVEN/FACVENLEVEL1 lines against their cost, per invoice number
 * and customer. Run fills in defaults for missing date, company and product filters and calls
 * CostoPromedioHelper.EnsureFnCostoPromedio. It then runs one batch that groups lines by day, so
 * dbo.fn_CostoPromedio is evaluated once per invoice, product and date, and rolls those days up
 * per invoice. Each result row is copied into a VentasVsCostoPorFacturaRow, with NULL numbers read
 * as 0.
 */
using Newtonsoft.Json.Linq;
using DravaVo.Config;
using DravaVo.Helpers;
using DravaVo.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace DravaVo.Reports
{
    /// <summary>
    /// Ventas vs Costo por Factura.
    ///
    /// El costo se calcula POR DÍA: como el costo promedio varía día a día, agregamos
    /// los FACVENLEVEL1 por Cliente+Factura+Producto+Fecha y después consultamos la
    /// función.
    /// </summary>
    public sealed class VentasVsCostoPorFacturaReport : IReportDefinition
    {
        public string ReportId => "VentasVsCostoPorFactura";

        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var filtros = config.filtros ?? new FiltrosConfig();
            var opts = config.opciones ?? new OpcionesConfig();

            // --- Fechas robustas (soporta "yyyyMMdd" y "yyyy-MM-dd") ---
            string SanearFecha(string? valor, string porDefecto)
            {
                // This only strips dashes and checks the length. Digits and calendar validity are
                // checked later by ParseYmd, so an eight-character non-date passes here and falls
                // back there.
                if (string.IsNullOrWhiteSpace(valor)) return porDefecto;
                var limpio = valor.Trim().Replace("-", "");
                if (limpio.Length != 8) return porDefecto;
                return limpio;
            }

            string feDesde = SanearFecha(filtros.fechaDesde, "19000101");
            string feHasta = SanearFecha(filtros.fechaHasta, "20991231");

            // --- Línea (empresaId) opcional ---
            string lin = string.IsNullOrWhiteSpace(config.empresaId) ? "" : config.empresaId!.Trim();

            // With no product filter, the BETWEEN spans from "0" to thirty Z characters, the full
            // width of the VarChar(30) parameters. A blank or catch-all bound keeps its default,
            // and each bound is replaced independently.
            string codDesde = "0";
            string codHasta = "ZZZZZZZZZZZZZZZZZZZZZZZZZZZZZZ";
            try
            {
                string ProNorm(string? v) =>
                    v?.Trim().Equals("Todos", StringComparison.OrdinalIgnoreCase) == true ||
                    v?.Trim().Equals("Todas", StringComparison.OrdinalIgnoreCase) == true ||
                    v?.Trim().Equals("Consolidado", StringComparison.OrdinalIgnoreCase) == true
                        ? "" : (v?.Trim() ?? "");
                var pDesde = ProNorm(filtros.productoDesde);
                var pHasta = ProNorm(filtros.productoHasta);
                if (!string.IsNullOrEmpty(pDesde)) codDesde = pDesde;
                if (!string.IsNullOrEmpty(pHasta)) codHasta = pHasta;
            }
            catch { /* mantiene defaults */ }

            // Splits the eight characters into year, month and day. A non-numeric piece, or a
            // combination the DateTime constructor rejects such as month 13, returns the fallback
            // instead of throwing, which widens that side of the range.
            DateTime ParseYmd(string? ymd, DateTime fallback)
            {
                ymd = (ymd ?? "").Trim().Replace("-", "");
                if (ymd.Length != 8) return fallback;
                if (!int.TryParse(ymd.Substring(0, 4), out var y)) return fallback;
                if (!int.TryParse(ymd.Substring(4, 2), out var m)) return fallback;
                if (!int.TryParse(ymd.Substring(6, 2), out var d)) return fallback;
                try { return new DateTime(y, m, d); }
                catch { return fallback; }
            }

            DateTime fecDesde = ParseYmd(feDesde, new DateTime(1900, 1, 1));
            DateTime fecHasta = ParseYmd(feHasta, new DateTime(2099, 12, 31));

            // Called before the command is built and run, since the batch below calls
            // dbo.fn_CostoPromedio.
            CostoPromedioHelper.EnsureFnCostoPromedio(connection, null);

            // @FecHastaExcl makes the end date inclusive: the < comparison with the next day keeps
            // lines at any time on @FecHasta. The INNER JOIN to CLIENTE drops lines whose customer
            // row is absent. AggDia groups by invoice, customer, product and day, so CostoDia =
            // Cantidad × that day's average cost. Gravadas excludes IVA and VtaBruta includes it:
            // a G10 line of 1100 with IVA 100 adds 1000 to Gravadas, 1100 to VtaBruta and 100 to
            // IvaTotal.
            const string Sql = @"
DECLARE @FecHastaExcl date = DATEADD(DAY, 1, @FecHasta);

;WITH Lineas AS (
    SELECT
        c.FacVenNoFac,                 -- nro factura (texto)
        cl.CliNom,
        d.ProId,
        c.FacVenFec,
        d.FacVenCan,
        d.FacVenTotLinExe,
        d.FacVenTotLinG05,
        d.FacVenTotLinG10,
        d.FacVenIva10Det,
        d.Facveniva05det,
        d.FacVenDesLin
    FROM FACVENLEVEL1 d
    JOIN FACVEN c ON c.FacVenId = d.FacVenId
    INNER JOIN CLIENTE cl ON c.FacVenEmp = cl.CliEmp AND c.CliId = cl.CliId
    WHERE c.FacVenEmp = @Emp
      AND d.ProId BETWEEN @ProDesde AND @ProHasta
      AND c.FacVenFec >= @FecDesde
      AND c.FacVenFec <  @FecHastaExcl
),
AggDia AS (
    SELECT
        FacVenNoFac,
        CliNom,
        ProId,
        FacVenFec,
        SUM(FacVenCan) AS Cantidad,
        SUM(FacVenTotLinExe) AS Exenta,
        SUM(FacVenTotLinG05 + FacVenTotLinG10 - FacVenIva10Det - Facveniva05det) AS Gravadas,
        SUM(FacVenTotLinG05 + FacVenTotLinG10 + FacVenTotLinExe) AS VtaBruta,
        SUM(FacVenIva10Det + Facveniva05det) AS IvaTotal,
        SUM(FacVenDesLin) AS Descuento
    FROM Lineas
    GROUP BY FacVenNoFac, CliNom, ProId, FacVenFec
),
AggDiaConCosto AS (
    SELECT
        a.*,
        a.Cantidad * cp.CostoPromedio AS CostoDia
    FROM AggDia a
    OUTER APPLY (
        SELECT dbo.fn_CostoPromedio(@Emp, a.ProId, a.FacVenFec) AS CostoPromedio
    ) cp
),
Base AS (
    SELECT
        FacVenNoFac,
        CliNom,
        SUM(Cantidad)  AS Cantidad,
        SUM(Exenta)    AS Exenta,
        SUM(Gravadas)  AS Gravadas,
        SUM(Descuento) AS Descuento,
        SUM(VtaBruta)  AS VtaBruta,
        SUM(IvaTotal)  AS IvaTotal,
        SUM(CostoDia)  AS Costo
    FROM AggDiaConCosto
    GROUP BY FacVenNoFac, CliNom
)
SELECT
    FacVenNoFac,
    CliNom,
    Cantidad,
    Exenta,
    Gravadas,
    Descuento,
    (VtaBruta - IvaTotal - Descuento) AS VtaNeta,
    CAST(ROUND(Costo, 0) AS decimal(18,0)) AS Costo,
    ((VtaBruta - IvaTotal) - Costo - Descuento) AS Diferencia,
    CASE
      WHEN Costo = 0 THEN NULL
      ELSE ROUND(
           (VtaBruta - IvaTotal - Descuento) / NULLIF(Costo, 0),
           2
      )
    END AS PorcGan
FROM Base
ORDER BY FacVenNoFac, CliNom;";

            // A CommandTimeout of 0 lets the batch run without a time limit.
            using var cmd = new SqlCommand(Sql, connection)
            {
                CommandType = CommandType.Text,
                CommandTimeout = 0
            };

            cmd.Parameters.Add("@Emp", SqlDbType.VarChar, 8).Value = lin;
            cmd.Parameters.Add("@FecDesde", SqlDbType.Date).Value = fecDesde;
            cmd.Parameters.Add("@FecHasta", SqlDbType.Date).Value = fecHasta;
            cmd.Parameters.Add("@ProDesde", SqlDbType.VarChar, 30).Value = codDesde;
            cmd.Parameters.Add("@ProHasta", SqlDbType.VarChar, 30).Value = codHasta;

            var filas = new List<VentasVsCostoPorFacturaRow>();
            // Invoice numbers are text, so rows arrive sorted as strings, with "10" before "9".
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // PorcGan is net sales divided by cost, rounded to two places, which is a ratio
                // rather than a percentage: VtaNeta 1500 over Costo 1000 gives 1.50. Zero cost
                // gives NULL, which becomes 0 here. costo is rounded to whole units, while
                // diferencia was computed from the unrounded cost.
                filas.Add(new VentasVsCostoPorFacturaRow
                {
                    factura = reader["FacVenNoFac"]?.ToString() ?? string.Empty,
                    cliente = reader["CliNom"]?.ToString() ?? string.Empty,
                    cantidad = reader["Cantidad"] != DBNull.Value ? Convert.ToDecimal(reader["Cantidad"]) : 0m,
                    exenta = reader["Exenta"] != DBNull.Value ? Convert.ToDecimal(reader["Exenta"]) : 0m,
                    gravadas = reader["Gravadas"] != DBNull.Value ? Convert.ToDecimal(reader["Gravadas"]) : 0m,
                    descuento = reader["Descuento"] != DBNull.Value ? Convert.ToDecimal(reader["Descuento"]) : 0m,
                    vtaneta = reader["VtaNeta"] != DBNull.Value ? Convert.ToDecimal(reader["VtaNeta"]) : 0m,
                    costo = reader["Costo"] != DBNull.Value ? Convert.ToDecimal(reader["Costo"]) : 0m,
                    diferencia = reader["Diferencia"] != DBNull.Value ? Convert.ToDecimal(reader["Diferencia"]) : 0m,
                    porcentaje = reader["PorcGan"] != DBNull.Value ? Convert.ToDecimal(reader["PorcGan"]) : 0m
                });
            }

            return filas;
        }
    }
}
