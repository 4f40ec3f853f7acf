/*
 * Ranks suppliers by net quantity summed from the FACCOM detail lines over a date range, with
 * optional voucher-type, branch, centre and deposit filters and a required currency match. Run
 * normalizes the config values, fills the placeholder of one SQL text with a TOP-limited or
 * unlimited selection, binds the parameters and maps each row into a
 * RankingCompraProveedorCantidadRow. Suppliers netting zero are dropped, and ties in quantity rank
 * alphabetically by name.
 */
using System;
using System.Collections.Generic;
using System.Data; // Para SqlDbType
using System.Data.SqlClient;
using DravaVo.Config;
using DravaVo.Models;

namespace DravaVo.Reports
{
    public sealed class RankingCompraProveedorCantidadReport : IReportDefinition
    {
        public string ReportId
        {
            get { return "RankingCompraProveedorCantidad"; }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null connection or config. The connection must
        /// already be open, because ExecuteReader runs on it as given.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            // A valid date of eight digits after removing dashes or the default is used; e.g.
            // "2024-01-31" becomes "20240131".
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

            // Default objects replace missing sections, so reading their fields cannot throw on
            // null.
            FiltrosConfig filtros = config.filtros ?? new FiltrosConfig();
            OpcionesConfig opciones = config.opciones ?? new OpcionesConfig();

            // The defaults 19000101 and 20991231 stand in for an absent or invalid bound, leaving
            // that side of the range effectively open.
            string fecDesde = SanearFecha(filtros.fechaDesde, "19000101");
            string fecHasta = SanearFecha(filtros.fechaHasta, "20991231");

            // Top (opcional)
            int? top = null;
            string topRaw = opciones.top;
            // Only a positive integer sets top; blank text, the catch-all words, zero, negatives
            // and other text leave every ranked supplier in the result. Surrounding spaces are
            // accepted by int.TryParse, so " 5 " gives 5.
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

            string sucursal = NormalizarTexto(filtros.sucursal);
            string centro = NormalizarTexto(filtros.centro);
            string deposito = NormalizarTexto(filtros.deposito);

            // Currency is compared for equality in the query, so an empty value matches only rows
            // whose FacComMon is empty, and no value selects every currency.
            string moneda = (filtros.moneda ?? "").Trim();
            // Zero disables the voucher-type filter; other values must match exactly.
            int tipCmp = filtros.tipoComprobante;

            // ==================== SQL TEMPLATES ====================
            const string SQL_TOP_TEMPLATE = @"
DECLARE @MonedaFinal VARCHAR(20) = ISNULL(@Moneda, '');

WITH Base AS (
    SELECT
        pr.PrvRuc AS Ruc,
        pr.PrvNom AS Nombre,
        SUM(
            (CASE WHEN c.FACCOMTipCmp IN (3,26) THEN -1 ELSE 1 END) *
            ISNULL(d.FACCOMCan, 0)
        ) AS Cantidad
    FROM FACCOM c
    INNER JOIN FACCOMLEVEL1 d ON c.FACCOMId = d.FACCOMId
    INNER JOIN PROVEEDOR pr   ON c.FACCOMEmp = pr.PrvEmp AND c.PrvId = pr.PrvId
    WHERE c.FACCOMEmp = @empresa
      AND c.FACCOMFec >= CONVERT(date, @fecDesde, 112)
      AND c.FACCOMFec <  DATEADD(DAY, 1, CONVERT(date, @fecHasta, 112))
      AND d.FACCOMCan > 0

      AND (@TipCmp = 0 OR c.FACCOMTipCmp = @TipCmp)

      AND (c.SUCID     = @Sucursal OR @Sucursal IS NULL OR @Sucursal = '')
      AND (c.FacComCen = @Centro   OR @Centro   IS NULL OR @Centro   = '')
      AND (c.faccomdpt = @Deposito OR @Deposito IS NULL OR @Deposito = '')

      AND (c.FacComMon = @MonedaFinal)

    GROUP BY pr.PrvRuc, pr.PrvNom
),
Ranked AS (
    SELECT
        Ruc,
        Nombre,
        Cantidad,
        SUM(Cantidad) OVER() AS TotalCantidad
    FROM Base
    WHERE Cantidad <> 0
),
TopRanked AS (
    {TOP_SELECT}
)
SELECT
    ROW_NUMBER() OVER (ORDER BY Cantidad DESC, Nombre) AS Puesto,
    Ruc,
    Nombre,
    CAST(Cantidad AS DECIMAL(18,2)) AS Cantidad,
    CAST(
        ROUND(
            CASE WHEN TotalCantidad = 0 THEN 0 ELSE (Cantidad * 100.0 / TotalCantidad) END,
            2
        ) AS DECIMAL(10,2)
    ) AS Porcentaje
FROM TopRanked
ORDER BY Cantidad DESC, Nombre;";

            // The ORDER BY here decides which suppliers survive TOP. It uses the same Cantidad
            // DESC, Nombre order as the final numbering, so the kept rows are positions 1 to @Top.
            const string TOP_SELECT = @"
        SELECT TOP (@Top)
            Ruc, Nombre, Cantidad, TotalCantidad
        FROM Ranked
        ORDER BY Cantidad DESC, Nombre
    ";
            // TotalCantidad is computed over every nonzero supplier before any cut, so Porcentaje
            // is a share of the full total even when only the top rows are returned.
            const string ALL_SELECT = @"
        SELECT
            Ruc, Nombre, Cantidad, TotalCantidad
        FROM Ranked
    ";

            // The choice of selection here and the @Top parameter added below both depend on
            // usarTop and must stay in step. The semicolon after the DECLARE lets the following
            // WITH start its own statement.
            string sql = SQL_TOP_TEMPLATE.Replace("{TOP_SELECT}", usarTop ? TOP_SELECT : ALL_SELECT);

            // ==================== EXEC SQL PARAMETRIZADO ====================
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                // When empresaId is blank, NULL is sent, and FACCOMEmp = NULL matches nothing, so
                // the result is empty.
                cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId.Trim();

                // The query converts these with style 112 and keeps rows before the day after
                // fecHasta, so that whole day is included.
                cmd.Parameters.Add("@fecDesde", SqlDbType.VarChar, 8).Value = fecDesde;
                cmd.Parameters.Add("@fecHasta", SqlDbType.VarChar, 8).Value = fecHasta;

                // Lines count only with positive FACCOMCan, and they are subtracted when the
                // header's FACCOMTipCmp is 3 or 26.
                cmd.Parameters.Add("@TipCmp", SqlDbType.Int).Value = tipCmp;

                // Empty filters go as NULL; the query treats NULL or '' as matching every branch,
                // centre or deposit.
                cmd.Parameters.Add("@Sucursal", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(sucursal) ? (object)DBNull.Value : sucursal;

                cmd.Parameters.Add("@Centro", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(centro) ? (object)DBNull.Value : centro;

                cmd.Parameters.Add("@Deposito", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(deposito) ? (object)DBNull.Value : deposito;

                cmd.Parameters.Add("@Moneda", SqlDbType.VarChar, 20).Value = moneda;

                if (usarTop)
                    cmd.Parameters.Add("@Top", SqlDbType.Int).Value = top.Value;

                // Ruc and Nombre are the grouping key, so suppliers that share both values appear
                // once, with their quantities combined.
                var lista = new List<RankingCompraProveedorCantidadRow>();

                // Fields are read by name; NULL numbers become 0 and NULL text becomes an empty
                // string.
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        lista.Add(new RankingCompraProveedorCantidadRow
                        {
                            puesto = dr["Puesto"] != DBNull.Value ? Convert.ToInt32(dr["Puesto"]) : 0,
                            ruc = dr["Ruc"]?.ToString() ?? "",
                            nombre = dr["Nombre"]?.ToString() ?? "",
                            cantidad = dr["Cantidad"] != DBNull.Value ? Convert.ToDecimal(dr["Cantidad"]) : 0m,
                            porcentaje = dr["Porcentaje"] != DBNull.Value ? Convert.ToDecimal(dr["Porcentaje"]) : 0m
                        });
                    }
                }

                // Rows stay in ranking order, and the list is empty when nothing matches.
                return lista;
            }
        }
    }
}
