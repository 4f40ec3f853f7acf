/*
 * Ranks suppliers by the net amount of their FACCOM detail lines over a date range, with optional
 * voucher-type, branch, centre and deposit filters and a required currency match. Run normalizes
 * the config values and appends either a TOP-limited or an unlimited final SELECT to a fixed WITH
 * block. It then binds the parameters and maps each row into a RankingCompraProveedorTotalRow.
 * Suppliers netting zero are dropped, and ties rank by supplier id.
 */
using System;
using System.Collections.Generic;
using System.Data; // Para SqlDbType
using System.Data.SqlClient;
using DravaVo.Config;
using DravaVo.Models;

namespace DravaVo.Reports
{
    public sealed class RankingCompraProveedorTotalReport : IReportDefinition
    {
        public string ReportId
        {
            get { return "RankingCompraProveedorTotal"; }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null connection or config; the connection must
        /// already be open for ExecuteReader.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            // Accepts "yyyyMMdd" or "yyyy-MM-dd"; anything not a valid date of eight digits after
            // removing dashes falls back to the default, e.g. "2024-03-15" becomes "20240315" and
            // "2024-3-5" or "20241340" becomes the default.
            string SanearFecha(string valor, string porDefecto)
            {
                if (string.IsNullOrWhiteSpace(valor)) return porDefecto;
                string f = valor.Trim().Replace("-", "");
                if (!DateTime.TryParseExact(f, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) return porDefecto;
                return f;
            }

            string NormalizarTexto(string valor)
            {
                if (string.IsNullOrWhiteSpace(valor)) return string.Empty;

                string v = valor.Trim();

                if (v.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                    v.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||
                    v.Equals("Consolidado", StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                return v;
            }

            // ==================== VALIDACIONES / ARMADO PARAMETROS ====================
            if (connection == null) throw new ArgumentNullException("connection");
            if (config == null) throw new ArgumentNullException("config");

            // Missing sections become default objects so their fields can be read without a null
            // check.
            FiltrosConfig filtros = config.filtros ?? new FiltrosConfig();
            OpcionesConfig opciones = config.opciones ?? new OpcionesConfig();

            // The defaults 19000101 and 20991231 make an absent or invalid bound leave that side
            // of the range effectively open.
            string fecDesde = SanearFecha(filtros.fechaDesde, "19000101");
            string fecHasta = SanearFecha(filtros.fechaHasta, "20991231");

            // Top (opcional)
            int? top = null;
            string topRaw = opciones.top;
            // Only a positive integer enables the limit; blank text, the catch-all words, 0,
            // negatives and other text keep every supplier. int.TryParse tolerates surrounding
            // spaces, so " 20 " gives 20.
            if (!string.IsNullOrWhiteSpace(topRaw))
            {
                string t = topRaw.Trim().ToLowerInvariant();
                if (t != "todos" && t != "todas" && t != "consolidado")
                {
                    int topInt;
                    if (int.TryParse(topRaw, out topInt) && topInt > 0) top = topInt;
                }
            }
            bool usarTop = top.HasValue;

            // Filtros opcionales (NULL si vacío o "Todos/Todas/Consolidado")
            string sucursal = NormalizarTexto(filtros.sucursal);
            string centro = NormalizarTexto(filtros.centro);
            string deposito = NormalizarTexto(filtros.deposito);

            // Moneda: "" = Guaraní (en BD FacComMon = '' para Gs)
            string moneda = (filtros.moneda ?? "").Trim(); // "" = Guaraní

            int tipCmp = filtros.tipoComprobante; // 0 = todos

            // ==================== SQL TEMPLATES ====================
            const string TOP_SELECT_TEMPLATE =
@"
SELECT TOP (@Top)
    ROW_NUMBER() OVER (ORDER BY Total DESC, ProveedorId) AS Puesto,
    ProveedorId,
    ProveedorNom,
    CAST(Total AS DECIMAL(18,2)) AS Total,
    CAST(ROUND(CASE WHEN TotalGeneral = 0 THEN 0 ELSE (Total * 100.0 / TotalGeneral) END, 2) AS DECIMAL(10,2)) AS Porcentaje
FROM Ranked
ORDER BY Total DESC, ProveedorId;
";

            // Both selections number rows with ROW_NUMBER over Total DESC, ProveedorId. In the
            // limited variant, ROW_NUMBER is evaluated before TOP, so Puesto runs 1 to @Top.
            // TotalGeneral covers all nonzero suppliers, so Porcentaje is a share of the full
            // total either way.
            const string ALL_SELECT =
@"
SELECT
    ROW_NUMBER() OVER (ORDER BY Total DESC, ProveedorId) AS Puesto,
    ProveedorId,
    ProveedorNom,
    CAST(Total AS DECIMAL(18,2)) AS Total,
    CAST(ROUND(CASE WHEN TotalGeneral = 0 THEN 0 ELSE (Total * 100.0 / TotalGeneral) END, 2) AS DECIMAL(10,2)) AS Porcentaje
FROM Ranked
ORDER BY Total DESC, ProveedorId;
";

            // Per line, the amount is FACCOMTotLinExe, plus each taxed total minus its Iva column,
            // plus both Iva columns back, minus FACCOMDesLin. This nets to Exe + G10 + G05 -
            // DesLin; e.g. Exe 100, G10 1100 with Iva10Det 100, G05 0 and discount 50 give 100 +
            // 1000 + 100 - 50 = 1150. Lines are negated when FACCOMTipCmp is 3 or 26, and only
            // lines with positive FACCOMCan count. The selection is concatenated right after
            // Ranked, as the CTEs require.
            const string BASE_WITH =
@"
DECLARE @MonedaFinal VARCHAR(20) = ISNULL(@Moneda, '');

WITH Base AS (
    SELECT
        c.PrvId   AS ProveedorId,
        p.PrvNom  AS ProveedorNom,
        SUM(
            (CASE WHEN c.FACCOMTipCmp IN (3,26) THEN -1 ELSE 1 END) *
            (
                ISNULL(d.FACCOMTotLinExe,0) +
                (ISNULL(d.FACCOMTotLinG10,0) - ISNULL(d.FACCOMIva10Det,0)) +
                (ISNULL(d.FACCOMTotLinG05,0) - ISNULL(d.FACCOMIva05Det,0)) +
                ISNULL(d.FACCOMIva10Det,0) +
                ISNULL(d.FACCOMIva05Det,0) -
                ISNULL(d.FACCOMDesLin,0)
            )
        ) AS Total
    FROM FACCOM c
    INNER JOIN FACCOMLEVEL1 d ON c.FACCOMId = d.FACCOMId
    INNER JOIN PROVEEDOR p    ON c.FACCOMEmp = p.PrvEmp AND c.PrvId = p.PrvId
    WHERE c.FACCOMEmp = @empresa
      AND c.FACCOMFec >= CONVERT(date, @fecDesde, 112)
      AND c.FACCOMFec <  DATEADD(DAY, 1, CONVERT(date, @fecHasta, 112))
      AND d.FACCOMCan > 0
      AND (@TipCmp = 0 OR c.FACCOMTipCmp = @TipCmp)

      AND (c.SUCID     = @Sucursal OR @Sucursal IS NULL OR @Sucursal = '')
      AND (c.FacComCen = @Centro   OR @Centro   IS NULL OR @Centro   = '')
      AND (c.faccomdpt = @Deposito OR @Deposito IS NULL OR @Deposito = '')

      -- ✅ Moneda: Guaraní = '' en BD
      AND (c.FacComMon = @MonedaFinal)

    GROUP BY c.PrvId, p.PrvNom
),
Ranked AS (
    SELECT
        ProveedorId,
        ProveedorNom,
        Total,
        SUM(Total) OVER() AS TotalGeneral
    FROM Base
    WHERE Total <> 0
)
";

            // TOP o todos
            string sql = BASE_WITH + (usarTop ? TOP_SELECT_TEMPLATE : ALL_SELECT);

            // ==================== EXEC SQL PARAMETRIZADO ====================
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                // A blank empresaId becomes NULL, which matches no FACCOMEmp, so the result is
                // empty.
                cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId.Trim();

                // These are converted with style 112, and rows dated before the day after fecHasta
                // are kept, so the last day counts in full.
                cmd.Parameters.Add("@fecDesde", SqlDbType.VarChar, 8).Value = fecDesde;
                cmd.Parameters.Add("@fecHasta", SqlDbType.VarChar, 8).Value = fecHasta;

                cmd.Parameters.Add("@TipCmp", SqlDbType.Int).Value = tipCmp;

                // Empty filters are sent as NULL, and the query treats NULL or '' as no
                // restriction.
                cmd.Parameters.Add("@Sucursal", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(sucursal) ? (object)DBNull.Value : sucursal;

                cmd.Parameters.Add("@Centro", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(centro) ? (object)DBNull.Value : centro;

                cmd.Parameters.Add("@Deposito", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(deposito) ? (object)DBNull.Value : deposito;

                cmd.Parameters.Add("@Moneda", SqlDbType.VarChar, 20).Value = moneda;

                // Only the limited variant refers to @Top, so it is added under the same test that
                // chose that selection.
                if (usarTop)
                    cmd.Parameters.Add("@Top", SqlDbType.Int).Value = top.Value;

                var lista = new List<RankingCompraProveedorTotalRow>();

                // Columns are read by name; ProveedorId arrives as text through ToString, NULL
                // numbers become 0 and NULL text becomes an empty string.
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        lista.Add(new RankingCompraProveedorTotalRow
                        {
                            puesto = dr["Puesto"] != DBNull.Value ? Convert.ToInt32(dr["Puesto"]) : 0,
                            proveedorId = dr["ProveedorId"]?.ToString() ?? "",
                            proveedorNom = dr["ProveedorNom"]?.ToString() ?? "",
                            total = dr["Total"] != DBNull.Value ? Convert.ToDecimal(dr["Total"]) : 0m,
                            porcentaje = dr["Porcentaje"] != DBNull.Value ? Convert.ToDecimal(dr["Porcentaje"]) : 0m
                        });
                    }
                }

                // The list holds rows in ranking order and is empty when nothing matches.
                return lista;
            }
        }
    }
}
