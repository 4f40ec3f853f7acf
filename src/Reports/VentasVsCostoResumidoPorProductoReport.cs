/*
 * Summarizes sales against cost per product, using invoice lines in FACVENLEVEL1 with their FACVEN
 * headers. Run turns the date, company and product filters into parameters and calls
 * CostoPromedioHelper.EnsureFnCostoPromedio. It then runs one batch that prices each product's
 * daily quantity with dbo.fn_CostoPromedio and sums the days per product. Rows come back ordered
 * by description, each mapped into a VentasVsCostoResumidoPorProductoRow with NULL numbers read as
 * 0.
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
    /// Ventas vs Costo Resumido por Producto.
    /// </summary>
    public sealed class VentasVsCostoResumidoPorProductoReport : IReportDefinition
    {
        public string ReportId => "VentasVsCostoResumidoPorProducto";

        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var filtros = config.filtros ?? new FiltrosConfig();
            var opts = config.opciones ?? new OpcionesConfig();

            // Returns the dash-stripped text only when it is eight characters long, otherwise the
            // default. Whether the text is a real date is left to ParseYmd.
            string SanearFecha(string? valor, string porDefecto)
            {
                if (string.IsNullOrWhiteSpace(valor)) return porDefecto;
                var limpio = valor.Trim().Replace("-", "");
                if (limpio.Length != 8) return porDefecto;
                return limpio;
            }

            string feDesde = SanearFecha(filtros.fechaDesde, "19000101");
            string feHasta = SanearFecha(filtros.fechaHasta, "20991231");

            string lin = string.IsNullOrWhiteSpace(config.empresaId) ? "" : config.empresaId!.Trim();

            // A missing or catch-all product bound keeps its default, so with no product filter
            // the BETWEEN runs from "0" to a 30-character run of Z.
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
            catch { }

            // Invalid digits or an impossible day or month return the fallback instead of
            // throwing. A bad user date therefore widens that side of the range to its default.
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

            // Runs before the batch that calls dbo.fn_CostoPromedio for every product-day group.
            CostoPromedioHelper.EnsureFnCostoPromedio(connection, null);

            // Lines join PRODUCTO on the line's own ProEmp and ProId, so a line without a product
            // row is dropped; the company filter applies to the header's FacVenEmp. AggDia groups
            // by product and day because cost is looked up per day: 4 units at a daily cost of 250
            // add 1000 to Costo. PorcGan is the margin over net sales: net 2000 with cost 1500
            // gives 25.00. It is NULL, read as 0, when sales without IVA or net sales are 0.
            const string Sql = @"
DECLARE @FecHastaExcl date = DATEADD(DAY, 1, @FecHasta);

;WITH Lineas AS (
    SELECT
        d.ProId,
        p.ProDes,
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
    INNER JOIN PRODUCTO p on d.ProEmp=p.ProEmp and d.ProId=p.ProId
    WHERE c.FacVenEmp = @Emp
      AND d.ProId BETWEEN @ProDesde AND @ProHasta
      AND c.FacVenFec >= @FecDesde
      AND c.FacVenFec <  @FecHastaExcl
),
AggDia AS (
    SELECT
        ProId,
        ProDes,
        FacVenFec,
        SUM(FacVenCan) AS Cantidad,
        SUM(FacVenTotLinExe) AS Exenta,
        SUM(FacVenTotLinG05 + FacVenTotLinG10 - FacVenIva10Det - Facveniva05det) AS Gravadas,
        SUM(FacVenTotLinG05 + FacVenTotLinG10 + FacVenTotLinExe) AS VtaBruta,
        SUM(FacVenIva10Det + Facveniva05det) AS IvaTotal,
        SUM(FacVenDesLin) AS Descuento
    FROM Lineas
    GROUP BY ProId, ProDes, FacVenFec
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
        ProId,
        ProDes,
        SUM(Cantidad)  AS Cantidad,
        SUM(Exenta)    AS Exenta,
        SUM(Gravadas)  AS Gravadas,
        SUM(Descuento) AS Descuento,
        SUM(VtaBruta)  AS VtaBruta,
        SUM(IvaTotal)  AS IvaTotal,
        SUM(CostoDia)  AS Costo
    FROM AggDiaConCosto
    GROUP BY ProDes, ProId
)
SELECT
    ProId,
    ProDes,
    Cantidad,
    Exenta,
    Gravadas,
    Descuento,
    (VtaBruta - IvaTotal - Descuento) AS VtaNeta,
    CAST(ROUND(Costo, 0) AS decimal(18,0)) AS Costo,
    ((VtaBruta - IvaTotal) - Costo - Descuento) AS Diferencia,
    CASE
      WHEN (VtaBruta - IvaTotal) = 0 THEN NULL
      ELSE ROUND( (((VtaBruta - IvaTotal - Descuento) - Costo ) * 100.0)
                  / NULLIF((VtaBruta - IvaTotal - Descuento),0), 2 )
    END AS PorcGan
FROM Base
ORDER BY ProDes;";

            // A CommandTimeout of 0 lets the batch run without a time limit.
            using var cmd = new SqlCommand(Sql, connection)
            {
                CommandType = CommandType.Text,
                CommandTimeout = 0
            };

            // @Emp feeds both the header filter and the cost function, so cost is taken for the
            // same company the invoices are filtered by.
            cmd.Parameters.Add("@Emp", SqlDbType.VarChar, 8).Value = lin;
            cmd.Parameters.Add("@FecDesde", SqlDbType.Date).Value = fecDesde;
            cmd.Parameters.Add("@FecHasta", SqlDbType.Date).Value = fecHasta;
            cmd.Parameters.Add("@ProDesde", SqlDbType.VarChar, 30).Value = codDesde;
            cmd.Parameters.Add("@ProHasta", SqlDbType.VarChar, 30).Value = codHasta;

            var filas = new List<VentasVsCostoResumidoPorProductoRow>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // costo holds the cost rounded to whole units, while diferencia was computed in
                // SQL from the unrounded sum. As a result, costo + diferencia can differ slightly
                // from vtaneta.
                filas.Add(new VentasVsCostoResumidoPorProductoRow
                {
                    proId = reader["ProId"]?.ToString() ?? string.Empty,
                    proDes = reader["ProDes"]?.ToString() ?? string.Empty,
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
