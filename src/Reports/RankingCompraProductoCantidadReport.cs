/*
 * Ranks products by net quantity summed from the FACCOM detail lines over a date range, with
 * optional filters for voucher type, branch, centre, deposit, product family, group and brand,
 * plus a required currency match. Run normalizes each config value and fills the placeholder of
 * one SQL text with either a TOP-limited or an unlimited selection. It then binds the parameters
 * and maps each result row into a RankingCompraProductoCantidadRow. Products whose net quantity is
 * zero are dropped, and ties in quantity rank by product code.
 */
using System;
using System.Collections.Generic;
using System.Data; // Para SqlDbType
using System.Data.SqlClient;
using DravaVo.Config;
using DravaVo.Models;

namespace DravaVo.Reports
{
    public sealed class RankingCompraProductoCantidadReport : IReportDefinition
    {
        public string ReportId
        {
            get { return "RankingCompraProductoCantidad"; }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null connection or config. The connection is used as
        /// given, so it must already be open for ExecuteReader to work.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            // Returns the date as eight digits yyyyMMdd, or porDefecto when it is blank or is not
            // a real calendar date after trimming and removing dashes; e.g. "2024-02-30" fails
            // parsing and yields the default.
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

            // Yields null, meaning no filter, for blank text, the catch-all words, non-numeric
            // text and values not above zero; e.g. "7" gives 7, while "0", "-2" and "x" give null.
            int? NormalizarEntero(string valor)
            {
                valor = NormalizarTexto(valor);
                if (string.IsNullOrEmpty(valor)) return null;
                int r;
                if (int.TryParse(valor, out r) && r > 0) return r;
                return null;
            }

            // ==================== VALIDACIONES / ARMADO PARAMETROS ====================
            if (connection == null) throw new ArgumentNullException("connection");
            if (config == null) throw new ArgumentNullException("config");

            // Missing sections become default objects, so later reads of their fields cannot throw
            // on null.
            FiltrosConfig filtros = config.filtros ?? new FiltrosConfig();
            OpcionesConfig opciones = config.opciones ?? new OpcionesConfig();

            // The defaults 19000101 and 20991231 leave that side of the date range effectively
            // open when a bound is absent or invalid.
            string fecDesde = SanearFecha(filtros.fechaDesde, "19000101");
            string fecHasta = SanearFecha(filtros.fechaHasta, "20991231");

            // Top (opcional)
            int? top = null;
            string topRaw = opciones.top;
            // Only a positive integer enables the limit; blank text, the catch-all words, 0,
            // negatives or other text leave top null, and every ranked row is returned.
            // int.TryParse accepts surrounding spaces, so the untrimmed " 10 " still gives 10.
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

            // Filtros opcionales (NULL si vacío o "Todos/Todas/Consolidado" → ALL en SQL)
            string sucursal = NormalizarTexto(filtros.sucursal);
            string centro = NormalizarTexto(filtros.centro);
            string deposito = NormalizarTexto(filtros.deposito);

            // Currency is only trimmed and never treated as a catch-all, because the query
            // compares FacComMon for equality; there is no value that includes every currency.
            string moneda = (filtros.moneda ?? "").Trim();
            // A value of 0 turns off the voucher-type filter in the query; any other value must
            // match FACCOMTipCmp exactly.
            int tipCmp = filtros.tipoComprobante;

            // Nulls from NormalizarEntero become DBNull parameters, which the query reads as no
            // restriction on that product attribute.
            int? familia = NormalizarEntero(filtros.familia);
            int? grupo = NormalizarEntero(filtros.grupo);
            int? marca = NormalizarEntero(filtros.marca);

            // ==================== SQL TEMPLATES ====================
            const string SQL_TOP_TEMPLATE = @"
DECLARE @MonedaFinal VARCHAR(20) = ISNULL(@Moneda, '');

WITH Base AS (
    SELECT
        d.ProId,
        p.ProDes,
        SUM(
            (CASE WHEN c.FACCOMTipCmp IN (3,26) THEN -1 ELSE 1 END) * ISNULL(d.FACCOMCan,0)
        ) AS Cantidad
    FROM FACCOM c
    INNER JOIN FACCOMLEVEL1 d ON c.FACCOMId = d.FACCOMId
    INNER JOIN Producto p     ON c.FACCOMEmp = p.ProEmp AND d.ProId = p.ProId
    INNER JOIN Familia f      ON p.ProEmp = f.FamEmp AND p.FamId = f.FamId
    INNER JOIN GRUPO g        ON p.ProEmp = g.GruEmp AND p.GruId = g.GruId
    INNER JOIN MARCA m        ON p.ProEmp = m.MarEmp AND p.MarId = m.MarId
    WHERE c.FACCOMEmp = @empresa
      AND c.FACCOMFec >= CONVERT(date, @fecDesde, 112)
      AND c.FACCOMFec <  DATEADD(DAY, 1, CONVERT(date, @fecHasta, 112))
      AND d.FACCOMCan > 0

      -- ✅ Tipo Comprobante (0 = todos)
      AND (@TipCmp = 0 OR c.FACCOMTipCmp = @TipCmp)

      -- ✅ Sucursal / Centro / Depósito
      AND (c.SUCID      = @Sucursal OR @Sucursal IS NULL OR @Sucursal = '')
      AND (c.FacComCen  = @Centro   OR @Centro   IS NULL OR @Centro   = '')
      AND (c.faccomdpt  = @DEPOSITO OR @DEPOSITO IS NULL OR @DEPOSITO = '')

      -- ✅ Segmentación producto
      AND (p.FamId = @Familia OR @Familia IS NULL OR @Familia = 0)
      AND (p.GruId = @Grupo   OR @Grupo   IS NULL OR @Grupo   = 0)
      AND (p.MarId = @Marca   OR @Marca   IS NULL OR @Marca   = 0)

      -- ✅ Moneda: Guaraní = '' en BD
      AND (c.FacComMon = @MonedaFinal)

    GROUP BY d.ProId, p.ProDes
),
Ranked AS (
    SELECT
        ProId  AS Codigo,
        ProDes AS [Descripcion del Producto],
        Cantidad,
        SUM(Cantidad) OVER() AS TotalCantidad
    FROM Base
    WHERE Cantidad <> 0
),
TopRanked AS (
    {TOP_SELECT}
)
SELECT
    ROW_NUMBER() OVER (ORDER BY Cantidad DESC, Codigo) AS Puesto,
    Codigo,
    [Descripcion del Producto],
    CAST(Cantidad AS DECIMAL(18,2)) AS Cantidad,
    CAST(
        ROUND(
            CASE WHEN TotalCantidad = 0 THEN 0 ELSE (Cantidad * 100.0 / TotalCantidad) END,
            2
        ) AS DECIMAL(18,2)
    ) AS Porcentaje
FROM TopRanked
ORDER BY Cantidad DESC, Codigo;";

            // Build SQL
            const string TOP_SELECT = @"
        SELECT TOP (@Top)
            Codigo, [Descripcion del Producto], Cantidad, TotalCantidad
        FROM Ranked
        ORDER BY Cantidad DESC, Codigo
    ";
            // Without a limit every ranked row passes through, and the final SELECT still orders
            // and numbers them. TotalCantidad is summed over all nonzero products before any TOP
            // cut, so Porcentaje is each product's share of the full total; with nets 50, 30 and
            // 20 and a top of 2, the rows show 50.00 and 30.00.
            const string ALL_SELECT = @"
        SELECT
            Codigo, [Descripcion del Producto], Cantidad, TotalCantidad
        FROM Ranked
    ";
            // Swaps in the limited or unlimited selection. @Top is added below under the same
            // usarTop test, and the two must stay in step because TOP_SELECT refers to @Top. The
            // DECLARE ends with a semicolon because a WITH that opens a common table expression
            // must start a new statement.
            string sql = SQL_TOP_TEMPLATE.Replace("{TOP_SELECT}", usarTop ? TOP_SELECT : ALL_SELECT);

            // ==================== EXEC SQL PARAMETRIZADO ====================
            using (SqlCommand cmd = new SqlCommand(sql, connection))
            {
                // A blank empresaId is sent as NULL, and because FACCOMEmp = NULL is never true,
                // the query then returns no rows.
                cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrWhiteSpace(config.empresaId) ? (object)DBNull.Value : config.empresaId.Trim();

                // Dates travel as yyyyMMdd text and are converted in the query with style 112. The
                // upper bound is compared as less than the day after fecHasta, so all of that day
                // counts; e.g. 20240131 keeps rows dated before 2024-02-01.
                cmd.Parameters.Add("@fecDesde", SqlDbType.VarChar, 8).Value = fecDesde;
                cmd.Parameters.Add("@fecHasta", SqlDbType.VarChar, 8).Value = fecHasta;

                // In the query, only lines with positive FACCOMCan are summed, and a line is
                // negated when its header's FACCOMTipCmp is 3 or 26, so a net quantity can be
                // negative.
                cmd.Parameters.Add("@TipCmp", SqlDbType.Int).Value = tipCmp;

                // An empty filter is sent as NULL. The query accepts NULL or '' as no restriction
                // on branch, centre and deposit.
                cmd.Parameters.Add("@Sucursal", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(sucursal) ? (object)DBNull.Value : sucursal;

                cmd.Parameters.Add("@Centro", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(centro) ? (object)DBNull.Value : centro;

                cmd.Parameters.Add("@DEPOSITO", SqlDbType.VarChar, 10).Value =
                    string.IsNullOrEmpty(deposito) ? (object)DBNull.Value : deposito;

                // Inner joins to Familia, GRUPO and MARCA in the query drop products that have no
                // matching row in those tables, even when these filters are null.
                cmd.Parameters.Add("@Familia", SqlDbType.Int).Value = (object)familia ?? DBNull.Value;
                cmd.Parameters.Add("@Grupo", SqlDbType.Int).Value = (object)grupo ?? DBNull.Value;
                cmd.Parameters.Add("@Marca", SqlDbType.Int).Value = (object)marca ?? DBNull.Value;

                cmd.Parameters.Add("@Moneda", SqlDbType.VarChar, 20).Value = moneda;

                if (usarTop)
                    cmd.Parameters.Add("@Top", SqlDbType.Int).Value = top.Value;

                var lista = new List<RankingCompraProductoCantidadRow>();

                // Columns are read by name. A NULL number falls back to 0, and a NULL text value
                // becomes an empty string through DBNull's ToString.
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        lista.Add(new RankingCompraProductoCantidadRow
                        {
                            puesto = dr["Puesto"] != DBNull.Value ? Convert.ToInt32(dr["Puesto"]) : 0,
                            codigo = dr["Codigo"]?.ToString() ?? "",
                            descripcion = dr["Descripcion del Producto"]?.ToString() ?? "",
                            cantidad = dr["Cantidad"] != DBNull.Value ? Convert.ToDecimal(dr["Cantidad"]) : 0m,
                            porcentaje = dr["Porcentaje"] != DBNull.Value ? Convert.ToDecimal(dr["Porcentaje"]) : 0m
                        });
                    }
                }

                // The list keeps the ranking order and is empty when nothing matches.
                return lista;
            }
        }
    }
}
