/*
 * Ranks the products of one company by net purchase total for a period. Run normalizes the loose
 * filters and the optional TOP option. It then appends one of two final SELECTs to a shared CTE
 * text, depending on whether TOP applies, and binds the parameters, adding @Top only for the
 * variant that uses it. Each row holds the rank, code, description, total and share of the overall
 * total, and the rows are read into a list of RankingCompraProductoTotalRow.
 */
using System.Data.SqlClient;

using DravaVo.Config;

using DravaVo.Models;

using System;

using System.Collections.Generic;

using System.Data;



namespace DravaVo.Reports

{

    public sealed class RankingCompraProductoTotalReport : IReportDefinition

    {

        public string ReportId => "RankingCompraProductoTotal";



        /// <summary>
        /// Returns a List&lt;RankingCompraProductoTotalRow&gt; typed as object. Dates stay as
        /// yyyyMMdd text here and are converted to date inside SQL.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)

        {



            // =========================

            // Helpers (fechas)

            // =========================

            static string SanearFecha(string? valor, string porDefecto)

            {

                if (string.IsNullOrWhiteSpace(valor))

                    return porDefecto;



                // Dashes are removed, and anything other than a valid date of 8 digits falls
                // back to the default.
                var v = valor.Trim().Replace("-", "");

                // For example "2024-3-5" becomes "202435", which is not eight digits, so the
                // default is used.
                return DateTime.TryParseExact(v, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) ? v : porDefecto;

            }



            // =========================

            // Helpers (texto e int?)

            // =========================

            static string NormalizarTexto(string? valor)

            {

                if (string.IsNullOrWhiteSpace(valor))

                    return string.Empty;



                var v = valor.Trim();



                var normalizado =

                    v.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||

                    v.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||

                    v.Equals("Consolidado", StringComparison.OrdinalIgnoreCase);



                return normalizado ? string.Empty : v;

            }



            // Gives a positive integer or null; "0", "-1" and non-numeric text all give null.
            static int? NormalizarEntero(string? valor)

            {

                valor = NormalizarTexto(valor);



                if (string.IsNullOrEmpty(valor))

                    return null;



                if (int.TryParse(valor, out var id) && id > 0)

                    return id;



                return null;

            }



            // =========================

            // Validaciones

            // =========================

            if (connection == null)

                throw new ArgumentNullException(nameof(connection));



            if (config == null)

                throw new ArgumentNullException(nameof(config));



            var f = config.filtros ?? new FiltrosConfig();

            var o = config.opciones ?? new OpcionesConfig();



            // -------------------------

            // Fechas

            // -------------------------

            var fecDesde = SanearFecha(f.fechaDesde, "19000101");

            var fecHasta = SanearFecha(f.fechaHasta, "20991231");





            // -------------------------

            // TOP

            // -------------------------
            int? top = null;

            if (!string.IsNullOrWhiteSpace(o.top))

            {

                var t = o.top.Trim().ToLowerInvariant();

                // "Todos" / "Todas" / "Consolidado" => NO aplicar TOP

                if (t != "todos" && t != "todas" && t != "consolidado")

                {

                    if (int.TryParse(o.top, out var n) && n > 0)

                        top = n;

                }

            }





            // This one flag picks both the final SELECT text and whether @Top is bound, so the two
            // stay in step.
            var aplicarTop = top.HasValue;



            // -------------------------

            // Otros filtros

            // -------------------------

            var sucursal = NormalizarTexto(f.sucursal);

            var centro = NormalizarTexto(f.centro);

            var deposito = NormalizarTexto(f.deposito);

            // Unlike the other filters, a blank currency is not a bypass. It is sent as "", and
            // the query keeps only rows whose FacComMon equals the value sent.
            var moneda = (f.moneda ?? "").Trim();

            // Sent unchanged as @TipCmp; in the query, 0 lets every comprobante type through.
            var TipCmp = f.tipoComprobante;

            var familia = NormalizarEntero(f.familia);

            var grupo = NormalizarEntero(f.grupo);

            var marca = NormalizarEntero(f.marca);





            // =========================

            // SQL

            // =========================

            const string sqlBase = @"

DECLARE @MonedaFinal VARCHAR(20) = ISNULL(@Moneda, '');



WITH Base AS (

    SELECT

        d.ProId  AS Codigo,

        p.ProDes AS Descripcion,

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

    INNER JOIN Producto p     ON c.FACCOMEmp = p.ProEmp AND d.ProId = p.ProId

    INNER JOIN Familia f      ON p.ProEmp = f.FamEmp AND p.FamId = f.FamId

    INNER JOIN GRUPO g        ON p.ProEmp = g.GruEmp AND p.GruId = g.GruId

    INNER JOIN MARCA m        ON p.ProEmp = m.MarEmp AND p.MarId = m.MarId

    WHERE c.FACCOMEmp = @empresa

      AND c.FACCOMFec >= CONVERT(date, @fecDesde, 112)

      AND c.FACCOMFec <  DATEADD(DAY, 1, CONVERT(date, @fecHasta, 112))

      AND d.FACCOMCan > 0

      AND (@TipCmp = 0 OR c.FACCOMTipCmp = @TipCmp)



      AND (c.SUCID     = @Sucursal OR @Sucursal IS NULL OR @Sucursal = '')

      AND (c.FacComCen = @Centro   OR @Centro   IS NULL OR @Centro   = '')

      AND (c.faccomdpt = @DEPOSITO   OR @DEPOSITO   IS NULL OR @DEPOSITO   = '')  



      AND (p.FamId = @Familia OR @Familia IS NULL OR @Familia = 0)

      AND (p.GruId = @Grupo   OR @Grupo   IS NULL OR @Grupo   = 0)

      AND (p.MarId = @Marca   OR @Marca   IS NULL OR @Marca   = 0)



      -- ✅ Moneda: Guaraní = '' en BD

      AND (c.FacComMon = @MonedaFinal)



    GROUP BY d.ProId, p.ProDes

),

Ranked AS (

    SELECT

        Codigo,

        Descripcion,

        Total,

        SUM(Total) OVER() AS TotalGeneral

    FROM Base

    WHERE Total <> 0

)

";





            // Ranked drops zero totals and computes TotalGeneral over all remaining rows before
            // TOP, so each share is relative to the full ranking. Totals of 600, 300 and 100 give
            // 60.00, 30.00 and 10.00, and TOP 2 still shows 60.00 and 30.00. Ties in Total are
            // ordered by Codigo.
            var sql = sqlBase + (aplicarTop ? @"

SELECT TOP (@Top)

    ROW_NUMBER() OVER (ORDER BY Total DESC, Codigo) AS Puesto,

    Codigo,

    Descripcion,

    CAST(Total AS DECIMAL(18,2)) AS Total,

    CAST(ROUND(CASE WHEN TotalGeneral = 0 THEN 0 ELSE (Total * 100.0 / TotalGeneral) END, 2) AS DECIMAL(10,2)) AS Porcentaje

FROM Ranked

ORDER BY Total DESC, Codigo;

" : @"

SELECT

    ROW_NUMBER() OVER (ORDER BY Total DESC, Codigo) AS Puesto,

    Codigo,

    Descripcion,

    CAST(Total AS DECIMAL(18,2)) AS Total,

    CAST(ROUND(CASE WHEN TotalGeneral = 0 THEN 0 ELSE (Total * 100.0 / TotalGeneral) END, 2) AS DECIMAL(10,2)) AS Porcentaje

FROM Ranked

ORDER BY Total DESC, Codigo;

");





            // In Base, each line amount is signed (-1 for types 3 and 26) and equals exempt + (G10
            // - Iva10) + (G05 - Iva05) + Iva10 + Iva05 - discount, which nets to exempt + G10 +
            // G05 - discount. For example, exempt 100, G10 1100 with Iva10 100, and discount 50
            // gives 1150. The inner joins drop products without a Familia, Grupo or Marca row, and
            // only lines with quantity above 0 count.
            using (var cmd = new SqlCommand(sql, connection))

            {

                // A blank empresaId is sent as NULL, which matches no FACCOMEmp, so the result is
                // an empty list rather than an exception.
                cmd.Parameters.Add("@empresa", SqlDbType.VarChar, 10).Value =

                    string.IsNullOrWhiteSpace(config.empresaId)

                        ? DBNull.Value

                        : config.empresaId.Trim();



                // Dates go as eight-character text and are converted with style 112. The upper
                // bound is the next day, exclusive, so a fecHasta of 20240131 keeps any time on
                // the 31st but nothing from 2024-02-01.
                cmd.Parameters.Add("@fecDesde", SqlDbType.VarChar, 8).Value = fecDesde;

                cmd.Parameters.Add("@fecHasta", SqlDbType.VarChar, 8).Value = fecHasta;

                cmd.Parameters.Add("@TipCmp", SqlDbType.Int).Value = TipCmp;



                // Blank branch, depot and cost-center filters are sent as NULL, which the query
                // treats as no filter.
                cmd.Parameters.Add("@Sucursal", SqlDbType.VarChar, 10).Value =

    (!string.IsNullOrEmpty(sucursal) ? sucursal : (object)DBNull.Value);



                cmd.Parameters.Add("@DEPOSITO", SqlDbType.VarChar, 10).Value =

                    (!string.IsNullOrEmpty(deposito) ? deposito : (object)DBNull.Value);



                cmd.Parameters.Add("@Centro", SqlDbType.VarChar, 10).Value =

                    (!string.IsNullOrEmpty(centro) ? centro : (object)DBNull.Value);



                cmd.Parameters.Add("@Familia", SqlDbType.Int).Value = (object?)familia ?? DBNull.Value;

                cmd.Parameters.Add("@Grupo", SqlDbType.Int).Value = (object?)grupo ?? DBNull.Value;

                cmd.Parameters.Add("@Marca", SqlDbType.Int).Value = (object?)marca ?? DBNull.Value;



                cmd.Parameters.Add("@Moneda", SqlDbType.VarChar, 20).Value = moneda;



                // @Top appears only in the TOP variant of the SQL, so it is bound under the same
                // condition.
                if (aplicarTop)

                    cmd.Parameters.Add("@Top", SqlDbType.Int).Value = top!.Value;





                var resultado = new List<RankingCompraProductoTotalRow>();



                using (var rd = cmd.ExecuteReader())

                {

                    while (rd.Read())

                    {

                        // Puesto comes from ROW_NUMBER as bigint, hence Convert.ToInt32; DBNull
                        // numbers fall back to 0.
                        resultado.Add(new RankingCompraProductoTotalRow

                        {

                            puesto = rd["Puesto"] != DBNull.Value ? Convert.ToInt32(rd["Puesto"]) : 0,

                            codigo = rd["Codigo"]?.ToString() ?? "",

                            descripcion = rd["Descripcion"]?.ToString() ?? "",

                            total = rd["Total"] != DBNull.Value ? Convert.ToDecimal(rd["Total"]) : 0m,

                            porcentaje = rd["Porcentaje"] != DBNull.Value ? Convert.ToDecimal(rd["Porcentaje"]) : 0m

                        });

                    }

                }



                return resultado;

            }

        }

    }

}
