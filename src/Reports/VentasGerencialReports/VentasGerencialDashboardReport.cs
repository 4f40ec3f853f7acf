/*
 * Builds a management sales dashboard for one company by sending a single multi-statement SQL
 * batch over the caller's connection and mapping its result sets into a
 * VentasGerencialDashboardData. Run checks its inputs and normalizes the filters and options
 * through VentasGerencialHelpers. It binds them as parameters and then walks the reader set by
 * set: KPIs, daily series, product ranking, seller ranking, totals by voucher type and collections
 * by payment method. Every section reuses the same filter parameters, so one set of filters shapes
 * all six outputs. The order of the SELECTs in the batch and the NextResult sequence in the reader
 * must stay in step.
 */
using System;
using System.Data.SqlClient;
using DravaVo.Config;
using DravaVo.Models.VentasGerencialModels;

namespace DravaVo.Reports.VentasGerencialReports
{
    /// <summary>
    /// Holds no fields beyond the constant id, so all work happens inside Run and a call leaves
    /// nothing behind on the instance.
    /// </summary>
    public sealed class VentasGerencialDashboardReport : IReportDefinition
    {
        public string ReportId => "VentasGerencialDashboard";

        /// <summary>
        /// Runs the batch synchronously on the given connection, which must already be open because
        /// this method never opens or closes it. The command and reader are disposed here, but the
        /// connection stays with the caller. The filled dashboard is returned typed as object to
        /// fit IReportDefinition.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            // The guards run before any parsing, so a missing connection or config fails with
            // ArgumentNullException and no SQL is sent.
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // The company id is the only mandatory filter, and every section of the batch
            // restricts its rows by @empresa, so there is no all-companies fallback. A null, empty
            // or whitespace id throws InvalidOperationException here.
            if (string.IsNullOrWhiteSpace(config.empresaId))
                throw new InvalidOperationException("empresaId es requerido para el dashboard gerencial.");

            // Missing filter or option blocks fall back to fresh default instances, so the reads
            // below never dereference null; whatever defaults those types carry become the
            // effective filters. Options are consulted only for the ranking size.
            var f = config.filtros ?? new FiltrosConfig();
            var o = config.opciones ?? new OpcionesConfig();

            // Each filter code goes through Norm. A null or empty result is later bound as DBNull,
            // which makes the matching "@X IS NULL OR ..." clause true for every row, so that
            // filter is skipped in all sections.
            string sucId = VentasGerencialHelpers.Norm(f.sucursal);
            string facVenCen = VentasGerencialHelpers.Norm(f.centro);
            string facVenDpt = VentasGerencialHelpers.Norm(f.deposito);
            string famId = VentasGerencialHelpers.Norm(f.familia);
            string gruId = VentasGerencialHelpers.Norm(f.grupo);
            string marId = VentasGerencialHelpers.Norm(f.marca);
            string venId = VentasGerencialHelpers.Norm(f.vendedor);

            // Either parsed date may be null, and a null leaves that side of the range open. The
            // upper bound covers its whole day because the SQL compares FacVenFec < DATEADD(DAY,
            // 1, @FecHasta). With FechaHasta at midnight, an invoice stamped late that same
            // evening still qualifies, while one at midnight of the following day does not.
            var fecDesde = VentasGerencialHelpers.ParseDate(f.fechaDesde);
            var fecHasta = VentasGerencialHelpers.ParseDate(f.fechaHasta);
            // The currency mode drives both filtering and which amount columns are summed. Mode 1
            // keeps only invoices whose FacVenMon is null or blank and sums the local columns
            // (FacVenPreVen, FacVenDesLin, CobroFacNet and the like). Mode 2 keeps invoices whose
            // trimmed FacVenMon equals @MonId and sums the ME columns. A mode other than 1 or 2
            // satisfies neither branch of the currency clause, so the lists come back empty and
            // the KPI row is all zeros.
            var mon = VentasGerencialHelpers.ParseMoneda(f.moneda);
            // Row limit for the two rankings, bound as @Top; 20 is passed to the helper as the
            // fallback argument.
            int top = VentasGerencialHelpers.ParseTopOrDefault(o.top, 20);

            // Each line is valued as FacVenCan × unit price − line discount, taking price and
            // discount from the ME columns in mode 2. Voucher type 3 flips the sign, and type 14
            // and invoices with a non-zero FacVenAnl are left out everywhere. In mode 1, 3 × 12.50
            // − 5.00 = 32.50, or −32.50 on a type 3 voucher. The opening DECLAREs, the IF and the
            // debug SELECT only assign variables and return no rows, so the reader's first result
            // set is the KPI row.
            const string sql = @"
DECLARE @MonedaId  varchar(10) = CASE WHEN @MonMode = 2 THEN ISNULL(@MonId,'') ELSE '' END;
DECLARE @MonedaNom varchar(80) = '';

IF (@MonMode = 2)
BEGIN
    SELECT @MonedaNom = LTRIM(RTRIM(m.MonNom))
    FROM MONEDA m
    WHERE m.MonEmp = @empresa
      AND m.MonId  = @MonId;
END

-- ===== DEBUG (contadores de control; no se devuelven) =====
DECLARE @DbgFac int = 0, @DbgLin int = 0;
DECLARE @DbgQty decimal(18,4) = 0, @DbgSumPre decimal(18,4) = 0, @DbgSumCalc decimal(18,4) = 0;

;WITH FacBase AS (
    SELECT f.FacVenId
    FROM FACVEN f
    WHERE f.FacVenEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14

      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )

      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))

      -- ✅ si hay filtros de producto, considerar solo facturas que tengan al menos 1 ítem que cumpla
      AND (
           (@FamId IS NULL AND @GruId IS NULL AND @MarId IS NULL)
           OR EXISTS (
                SELECT 1
                FROM FACVENLEVEL1 l2
                LEFT JOIN PRODUCTO p2
                  ON p2.ProEmp = @empresa
                 AND p2.ProId  = l2.ProId
                WHERE l2.FacVenId = f.FacVenId
                  AND (@FamId IS NULL OR p2.FamId = @FamId)
                  AND (@GruId IS NULL OR p2.GruId = @GruId)
                  AND (@MarId IS NULL OR p2.MarId = @MarId)
           )
      )
)
SELECT
    @DbgFac = (SELECT COUNT(*) FROM FacBase),
    @DbgLin = (
        SELECT COUNT(*)
        FROM FACVENLEVEL1 l
        INNER JOIN FacBase fb ON fb.FacVenId = l.FacVenId
        LEFT JOIN PRODUCTO p
          ON p.ProEmp = @empresa
         AND p.ProId  = l.ProId
        WHERE (@FamId IS NULL OR p.FamId = @FamId)
          AND (@GruId IS NULL OR p.GruId = @GruId)
          AND (@MarId IS NULL OR p.MarId = @MarId)
    ),
    @DbgQty = (
        SELECT ISNULL(SUM(CAST(l.FacVenCan AS decimal(18,4))),0)
        FROM FACVENLEVEL1 l
        INNER JOIN FacBase fb ON fb.FacVenId = l.FacVenId
        LEFT JOIN PRODUCTO p
          ON p.ProEmp = @empresa
         AND p.ProId  = l.ProId
        WHERE (@FamId IS NULL OR p.FamId = @FamId)
          AND (@GruId IS NULL OR p.GruId = @GruId)
          AND (@MarId IS NULL OR p.MarId = @MarId)
    ),
    @DbgSumPre = (
        SELECT ISNULL(SUM(
            CASE WHEN @MonMode = 2
                 THEN CAST(ISNULL(l.FacVenPreVenME,0) AS decimal(18,4))
                 ELSE CAST(ISNULL(l.FacVenPreVen,0)  AS decimal(18,4))
            END
        ),0)
        FROM FACVENLEVEL1 l
        INNER JOIN FacBase fb ON fb.FacVenId = l.FacVenId
        LEFT JOIN PRODUCTO p
          ON p.ProEmp = @empresa
         AND p.ProId  = l.ProId
        WHERE (@FamId IS NULL OR p.FamId = @FamId)
          AND (@GruId IS NULL OR p.GruId = @GruId)
          AND (@MarId IS NULL OR p.MarId = @MarId)
    ),
    @DbgSumCalc = (
        SELECT ISNULL(SUM(
            CASE WHEN @MonMode = 2 THEN
                CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVenME, 0) AS DECIMAL(18,8))
                - CAST(ISNULL(l.FacVenDesLinMe, 0) AS DECIMAL(18,5))
            ELSE
                CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVen, 0) AS DECIMAL(18,5))
                - CAST(ISNULL(l.FacVenDesLin, 0) AS DECIMAL(18,5))
            END
        ),0)
        FROM FACVENLEVEL1 l
        INNER JOIN FacBase fb ON fb.FacVenId = l.FacVenId
        LEFT JOIN PRODUCTO p
          ON p.ProEmp = @empresa
         AND p.ProId  = l.ProId
        WHERE (@FamId IS NULL OR p.FamId = @FamId)
          AND (@GruId IS NULL OR p.GruId = @GruId)
          AND (@MarId IS NULL OR p.MarId = @MarId)
    );

-- =====================================================
-- 1) KPI (ventas neto / docs / ticket / cobros / dif)
-- =====================================================
SELECT TOP 1
    CAST(ISNULL(v.VentasNeto, 0) AS DECIMAL(18,2)) AS ventasNeto,
    ISNULL(d.CantidadDocs, 0) AS cantidadComprobantes,
    CAST(CASE WHEN ISNULL(d.CantidadDocs, 0) = 0 THEN 0
              ELSE ROUND(ISNULL(v.VentasNeto,0) / NULLIF(CAST(d.CantidadDocs AS DECIMAL(18,2)), 0), 2)
         END AS DECIMAL(18,2)) AS ticketPromedio,
    CAST(ISNULL(c.CobrosNeto, 0) AS DECIMAL(18,2)) AS cobrosNeto,
    CAST(ISNULL(v.VentasNeto,0) - ISNULL(c.CobrosNeto,0) AS DECIMAL(18,2)) AS diferencia,
    @MonedaId AS monedaId,
    @MonedaNom AS monedaNom
FROM (SELECT 1 AS X) t
CROSS APPLY (
    SELECT
        SUM(
            (CASE WHEN f.FacVenTipCmp = 3 THEN -1 ELSE 1 END) *
            (
                CASE WHEN @MonMode = 2 THEN
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVenME, 0) AS DECIMAL(18,8))
                    - CAST(ISNULL(l.FacVenDesLinMe, 0) AS DECIMAL(18,5))
                ELSE
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVen, 0) AS DECIMAL(18,5))
                    - CAST(ISNULL(l.FacVenDesLin, 0) AS DECIMAL(18,5))
                END
            )
        ) AS VentasNeto
    FROM FACVEN f
    INNER JOIN FACVENLEVEL1 l ON l.FacVenId = f.FacVenId
    LEFT JOIN PRODUCTO p
      ON p.ProEmp = @empresa
     AND p.ProId  = l.ProId
    WHERE f.FacVenEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14
      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      AND (@FamId IS NULL OR p.FamId = @FamId)
      AND (@GruId IS NULL OR p.GruId = @GruId)
      AND (@MarId IS NULL OR p.MarId = @MarId)

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )
      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))
) v
CROSS APPLY (
    SELECT
        COUNT(DISTINCT f.FacVenId) AS CantidadDocs
    FROM FACVEN f
    INNER JOIN FACVENLEVEL1 l ON l.FacVenId = f.FacVenId
    LEFT JOIN PRODUCTO p
      ON p.ProEmp = @empresa
     AND p.ProId  = l.ProId
    WHERE f.FacVenEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14
      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      AND (@FamId IS NULL OR p.FamId = @FamId)
      AND (@GruId IS NULL OR p.GruId = @GruId)
      AND (@MarId IS NULL OR p.MarId = @MarId)

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )
      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))
) d
CROSS APPLY (
    SELECT
        SUM(
            CASE WHEN @MonMode = 2 THEN CAST(ISNULL(cb.CobroFacNetMe, 0) AS DECIMAL(18,3))
                 ELSE CAST(ISNULL(cb.CobroFacNet,   0) AS DECIMAL(18,3))
            END
        ) AS CobrosNeto
    FROM COBROFAC cb
    INNER JOIN FACVEN f ON f.FacVenId = cb.CobroFacId AND f.FacVenEmp = cb.CobroFacEmp
    WHERE cb.CobroFacEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14
      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      -- ✅ si hay filtros de producto, contar cobros solo de facturas que tengan al menos 1 ítem que cumpla
      AND (
           (@FamId IS NULL AND @GruId IS NULL AND @MarId IS NULL)
           OR EXISTS (
                SELECT 1
                FROM FACVENLEVEL1 l2
                LEFT JOIN PRODUCTO p2
                  ON p2.ProEmp = @empresa
                 AND p2.ProId  = l2.ProId
                WHERE l2.FacVenId = f.FacVenId
                  AND (@FamId IS NULL OR p2.FamId = @FamId)
                  AND (@GruId IS NULL OR p2.GruId = @GruId)
                  AND (@MarId IS NULL OR p2.MarId = @MarId)
           )
      )

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )
      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))
) c;

-- =====================================================
-- 2) SERIE por día
-- =====================================================
;WITH Base AS (
    SELECT
        CONVERT(date, f.FacVenFec) AS Dia,
        SUM(
            (CASE WHEN f.FacVenTipCmp = 3 THEN -1 ELSE 1 END) *
            (
                CASE WHEN @MonMode = 2 THEN
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVenME, 0) AS DECIMAL(18,8))
                    - CAST(ISNULL(l.FacVenDesLinMe, 0) AS DECIMAL(18,5))
                ELSE
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVen, 0) AS DECIMAL(18,5))
                    - CAST(ISNULL(l.FacVenDesLin, 0) AS DECIMAL(18,5))
                END
            )
        ) AS Total,
        COUNT(DISTINCT f.FacVenId) AS Cantidad
    FROM FACVEN f
    INNER JOIN FACVENLEVEL1 l ON l.FacVenId = f.FacVenId
    LEFT JOIN PRODUCTO p
      ON p.ProEmp = @empresa
     AND p.ProId  = l.ProId
    WHERE f.FacVenEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14
      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      AND (@FamId IS NULL OR p.FamId = @FamId)
      AND (@GruId IS NULL OR p.GruId = @GruId)
      AND (@MarId IS NULL OR p.MarId = @MarId)

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )
      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))
    GROUP BY CONVERT(date, f.FacVenFec)
)
SELECT
    ROW_NUMBER() OVER (ORDER BY Dia ASC) AS contador,
    CONVERT(varchar(8), Dia, 112) AS periodoKey,
    CONVERT(varchar(10), Dia, 103) AS periodoNom,
    CAST(Total AS DECIMAL(18,2)) AS total,
    Cantidad AS cantidad,
    CASE WHEN @MonMode = 2 THEN @MonedaId  ELSE '' END AS monedaId,
    CASE WHEN @MonMode = 2 THEN @MonedaNom ELSE '' END AS monedaNom
FROM Base
ORDER BY Dia ASC;

-- =====================================================
-- 3) Ranking Productos (TOP N)
-- =====================================================
;WITH Base AS (
    SELECT
        ISNULL(NULLIF(LTRIM(RTRIM(l.ProId)), ''), 'SIN_PROD') AS ProId,
        ISNULL(NULLIF(LTRIM(RTRIM(p.ProDes)), ''), l.ProId) AS Nombre,
        SUM(
            (CASE WHEN f.FacVenTipCmp = 3 THEN -1 ELSE 1 END) *
            (
                CASE WHEN @MonMode = 2 THEN
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVenME, 0) AS DECIMAL(18,8))
                    - CAST(ISNULL(l.FacVenDesLinMe, 0) AS DECIMAL(18,5))
                ELSE
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVen, 0) AS DECIMAL(18,5))
                    - CAST(ISNULL(l.FacVenDesLin, 0) AS DECIMAL(18,5))
                END
            )
        ) AS Total
    FROM FACVEN f
    INNER JOIN FACVENLEVEL1 l ON l.FacVenId = f.FacVenId
    LEFT JOIN PRODUCTO p
      ON p.ProEmp = @empresa
     AND p.ProId  = l.ProId
    WHERE f.FacVenEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14
      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      AND (@FamId IS NULL OR p.FamId = @FamId)
      AND (@GruId IS NULL OR p.GruId = @GruId)
      AND (@MarId IS NULL OR p.MarId = @MarId)

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )
      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))
    GROUP BY
        ISNULL(NULLIF(LTRIM(RTRIM(l.ProId)), ''), 'SIN_PROD'),
        ISNULL(NULLIF(LTRIM(RTRIM(p.ProDes)), ''), l.ProId)
),
TopBase AS (
    SELECT TOP (@Top) ProId, Nombre, Total
    FROM Base
    ORDER BY Total DESC
)
SELECT
    ROW_NUMBER() OVER (ORDER BY tb.Total DESC) AS contador,
    tb.ProId AS codigo,
    tb.Nombre AS nombre,
    CAST(tb.Total AS DECIMAL(18,2)) AS total,
    CAST(
      CASE WHEN SUM(tb.Total) OVER() = 0 THEN 0
           ELSE ROUND(tb.Total * 100.0 / NULLIF(SUM(tb.Total) OVER(), 0), 2)
      END
    AS DECIMAL(18,2)) AS porcentaje,
    CASE WHEN @MonMode = 2 THEN @MonedaId  ELSE '' END AS monedaId,
    CASE WHEN @MonMode = 2 THEN @MonedaNom ELSE '' END AS monedaNom
FROM TopBase tb
ORDER BY tb.Total DESC;

-- =====================================================
-- 4) Ranking Vendedores (TOP N)
-- =====================================================
;WITH Base AS (
    SELECT
        ISNULL(NULLIF(LTRIM(RTRIM(f.VenId)), ''), 'SIN_VEN') AS VenId,
        ISNULL(NULLIF(LTRIM(RTRIM(v.VenNom)), ''), ISNULL(NULLIF(LTRIM(RTRIM(f.VenId)), ''), 'SIN_VEN')) AS Nombre,
        SUM(
            (CASE WHEN f.FacVenTipCmp = 3 THEN -1 ELSE 1 END) *
            (
                CASE WHEN @MonMode = 2 THEN
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVenME, 0) AS DECIMAL(18,8))
                    - CAST(ISNULL(l.FacVenDesLinMe, 0) AS DECIMAL(18,5))
                ELSE
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVen, 0) AS DECIMAL(18,5))
                    - CAST(ISNULL(l.FacVenDesLin, 0) AS DECIMAL(18,5))
                END
            )
        ) AS Total
    FROM FACVEN f
    INNER JOIN FACVENLEVEL1 l ON l.FacVenId = f.FacVenId
    LEFT JOIN PRODUCTO p
      ON p.ProEmp = @empresa
     AND p.ProId  = l.ProId
    LEFT JOIN VENDEDOR v ON v.VenId = f.VenId AND v.VenEmp = f.FacVenEmp
    WHERE f.FacVenEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14
      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      AND (@FamId IS NULL OR p.FamId = @FamId)
      AND (@GruId IS NULL OR p.GruId = @GruId)
      AND (@MarId IS NULL OR p.MarId = @MarId)

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )
      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))
    GROUP BY
        ISNULL(NULLIF(LTRIM(RTRIM(f.VenId)), ''), 'SIN_VEN'),
        ISNULL(NULLIF(LTRIM(RTRIM(v.VenNom)), ''), ISNULL(NULLIF(LTRIM(RTRIM(f.VenId)), ''), 'SIN_VEN'))
),
TopBase AS (
    SELECT TOP (@Top) VenId, Nombre, Total
    FROM Base
    ORDER BY Total DESC
)
SELECT
    ROW_NUMBER() OVER (ORDER BY tb.Total DESC) AS contador,
    tb.VenId AS codigo,
    tb.Nombre AS nombre,
    CAST(tb.Total AS DECIMAL(18,2)) AS total,
    CAST(
      CASE WHEN SUM(tb.Total) OVER() = 0 THEN 0
           ELSE ROUND(tb.Total * 100.0 / NULLIF(SUM(tb.Total) OVER(), 0), 2)
      END
    AS DECIMAL(18,2)) AS porcentaje,
    CASE WHEN @MonMode = 2 THEN @MonedaId  ELSE '' END AS monedaId,
    CASE WHEN @MonMode = 2 THEN @MonedaNom ELSE '' END AS monedaNom
FROM TopBase tb
ORDER BY tb.Total DESC;

-- =====================================================
-- 5) Por Tipo de Comprobante
-- =====================================================
;WITH Base AS (
    SELECT
        f.FacVenTipCmp AS TipCmp,
        SUM(
            (CASE WHEN f.FacVenTipCmp = 3 THEN -1 ELSE 1 END) *
            (
                CASE WHEN @MonMode = 2 THEN
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVenME, 0) AS DECIMAL(18,8))
                    - CAST(ISNULL(l.FacVenDesLinMe, 0) AS DECIMAL(18,5))
                ELSE
                    CAST(ISNULL(l.FacVenCan, 0) AS DECIMAL(18,5)) * CAST(ISNULL(l.FacVenPreVen, 0) AS DECIMAL(18,5))
                    - CAST(ISNULL(l.FacVenDesLin, 0) AS DECIMAL(18,5))
                END
            )
        ) AS Total
    FROM FACVEN f
    INNER JOIN FACVENLEVEL1 l ON l.FacVenId = f.FacVenId
    LEFT JOIN PRODUCTO p
      ON p.ProEmp = @empresa
     AND p.ProId  = l.ProId
    WHERE f.FacVenEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14
      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      AND (@FamId IS NULL OR p.FamId = @FamId)
      AND (@GruId IS NULL OR p.GruId = @GruId)
      AND (@MarId IS NULL OR p.MarId = @MarId)

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )
      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))
    GROUP BY f.FacVenTipCmp
)
SELECT
    ROW_NUMBER() OVER (ORDER BY Total DESC) AS contador,
    CAST(TipCmp AS varchar(10)) AS codigo,
    CASE TipCmp
        WHEN 3  THEN 'Nota de Crédito'
        WHEN 4  THEN 'Nota de Débito'
        WHEN 9  THEN 'Factura de Exportación'
        WHEN 10 THEN 'Comprobante de Venta'
        WHEN 11 THEN 'Pasaje Aéreo'
        WHEN 12 THEN 'Boleta de Venta'
        WHEN 13 THEN 'Factura'
        ELSE CONCAT('Tipo ', CAST(TipCmp AS varchar(10)))
    END AS nombre,
    CAST(Total AS DECIMAL(18,2)) AS total,
    CAST(
      CASE WHEN SUM(Total) OVER() = 0 THEN 0
           ELSE ROUND(Total * 100.0 / NULLIF(SUM(Total) OVER(), 0), 2)
      END
    AS DECIMAL(18,2)) AS porcentaje,
    CASE WHEN @MonMode = 2 THEN @MonedaId  ELSE '' END AS monedaId,
    CASE WHEN @MonMode = 2 THEN @MonedaNom ELSE '' END AS monedaNom
FROM Base
ORDER BY Total DESC;

-- =====================================================
-- 6) Cobros por Medio (COBROFAC)
-- =====================================================
;WITH Cob AS (
    SELECT
        SUM(CASE WHEN @MonMode = 2 THEN CAST(ISNULL(cb.CobroFacEfeMe, 0) AS DECIMAL(18,3)) ELSE CAST(ISNULL(cb.CobroFacEfe, 0) AS DECIMAL(18,3)) END) AS Efe,
        SUM(CASE WHEN @MonMode = 2 THEN CAST(ISNULL(cb.CobroFacChqMe, 0) AS DECIMAL(18,3)) ELSE CAST(ISNULL(cb.CobroFacChq, 0) AS DECIMAL(18,3)) END) AS Chq,
        SUM(CASE WHEN @MonMode = 2 THEN CAST(ISNULL(cb.CobroFacTarjetaMe, 0) AS DECIMAL(18,3)) ELSE CAST(ISNULL(cb.CobroFactarjeta, 0) AS DECIMAL(18,3)) END) AS Tar,
        SUM(CASE WHEN @MonMode = 2 THEN CAST(ISNULL(cb.CobroFacTransfMe, 0) AS DECIMAL(18,3)) ELSE CAST(ISNULL(cb.CobroFacTransf, 0) AS DECIMAL(18,3)) END) AS Trf,
        SUM(CASE WHEN @MonMode = 2 THEN CAST(ISNULL(cb.CobroFacNetMe, 0) AS DECIMAL(18,3)) ELSE CAST(ISNULL(cb.CobroFacNet, 0) AS DECIMAL(18,3)) END) AS Net
    FROM COBROFAC cb
    INNER JOIN FACVEN f ON f.FacVenId = cb.CobroFacId AND f.FacVenEmp = cb.CobroFacEmp
    WHERE cb.CobroFacEmp = @empresa
      AND ISNULL(f.FacVenAnl, 0) = 0
      AND f.FacVenTipCmp <> 14
      AND (@SucId     IS NULL OR f.SucId      = @SucId)
      AND (@FacVenCen IS NULL OR f.FacVenCen  = @FacVenCen)
      AND (@FacVenDpt IS NULL OR f.FacVenDpt  = @FacVenDpt)
      AND (@VenId     IS NULL OR f.VenId      = @VenId)

      AND (
           (@FamId IS NULL AND @GruId IS NULL AND @MarId IS NULL)
           OR EXISTS (
                SELECT 1
                FROM FACVENLEVEL1 l2
                LEFT JOIN PRODUCTO p2
                  ON p2.ProEmp = @empresa
                 AND p2.ProId  = l2.ProId
                WHERE l2.FacVenId = f.FacVenId
                  AND (@FamId IS NULL OR p2.FamId = @FamId)
                  AND (@GruId IS NULL OR p2.GruId = @GruId)
                  AND (@MarId IS NULL OR p2.MarId = @MarId)
           )
      )

      AND (
            (@MonMode = 1 AND (f.FacVenMon IS NULL OR LTRIM(RTRIM(f.FacVenMon)) = ''))
         OR (@MonMode = 2 AND LTRIM(RTRIM(f.FacVenMon)) = @MonId)
      )
      AND (@FecDesde IS NULL OR f.FacVenFec >= @FecDesde)
      AND (@FecHasta IS NULL OR f.FacVenFec < DATEADD(DAY, 1, @FecHasta))
)
SELECT
    ROW_NUMBER() OVER (ORDER BY total DESC) AS contador,
    codigo, nombre, total,
    CAST(CASE WHEN SUM(total) OVER() = 0 THEN 0
              ELSE ROUND(total * 100.0 / NULLIF(SUM(CASE WHEN codigo <> 'NET' THEN total ELSE 0 END) OVER(), 0), 2)
         END AS DECIMAL(18,2)) AS porcentaje,
    CASE WHEN @MonMode = 2 THEN @MonedaId  ELSE '' END AS monedaId,
    CASE WHEN @MonMode = 2 THEN @MonedaNom ELSE '' END AS monedaNom
FROM (
    SELECT 'EFE' AS codigo, 'Efectivo'      AS nombre, CAST(ISNULL(Efe,0) AS DECIMAL(18,2)) AS total FROM Cob
    UNION ALL
    SELECT 'CHQ' AS codigo, 'Cheque'        AS nombre, CAST(ISNULL(Chq,0) AS DECIMAL(18,2)) AS total FROM Cob
    UNION ALL
    SELECT 'TAR' AS codigo, 'Tarjeta'       AS nombre, CAST(ISNULL(Tar,0) AS DECIMAL(18,2)) AS total FROM Cob
    UNION ALL
    SELECT 'TRF' AS codigo, 'Transferencia' AS nombre, CAST(ISNULL(Trf,0) AS DECIMAL(18,2)) AS total FROM Cob
    UNION ALL
    SELECT 'NET' AS codigo, 'Neto'          AS nombre, CAST(ISNULL(Net,0) AS DECIMAL(18,2)) AS total FROM Cob
) x
ORDER BY total DESC;
";
            // The command text is fixed, and every filter reaches the batch only as a typed
            // parameter. Each section repeats the same WHERE block with the same parameter names,
            // so adding or changing a filter means editing every copy, including the EXISTS
            // variants used for collections.
            using (var cmd = new SqlCommand(sql, connection))
            {
                // Trimmed because the value is sent as a fixed-width Char(8). The same value is
                // matched against FacVenEmp, ProEmp, MonEmp and CobroFacEmp in every section.
                cmd.Parameters.Add("@empresa", System.Data.SqlDbType.Char, 8).Value = config.empresaId.Trim();

                // Empty strings become DBNull rather than being sent, because the SQL tests IS
                // NULL to decide whether a filter is active. An empty Char value would instead be
                // compared and match only blank columns.
                cmd.Parameters.Add("@SucId", System.Data.SqlDbType.Char, 2).Value = string.IsNullOrEmpty(sucId) ? (object)DBNull.Value : sucId;
                cmd.Parameters.Add("@FacVenCen", System.Data.SqlDbType.Char, 4).Value = string.IsNullOrEmpty(facVenCen) ? (object)DBNull.Value : facVenCen;
                cmd.Parameters.Add("@FacVenDpt", System.Data.SqlDbType.Char, 4).Value = string.IsNullOrEmpty(facVenDpt) ? (object)DBNull.Value : facVenDpt;

                // Product filters work differently by section. Sales, document counts, the series
                // and the rankings drop individual lines whose product does not match, because the
                // LEFT JOIN leaves the PRODUCTO columns NULL and the equality fails. Collections
                // keep an invoice's whole payment if at least one of its lines matches. With all
                // three filters null, lines with no PRODUCTO row still count.
                cmd.Parameters.Add("@FamId", System.Data.SqlDbType.Char, 5).Value = string.IsNullOrEmpty(famId) ? (object)DBNull.Value : famId;
                cmd.Parameters.Add("@GruId", System.Data.SqlDbType.Char, 5).Value = string.IsNullOrEmpty(gruId) ? (object)DBNull.Value : gruId;
                cmd.Parameters.Add("@MarId", System.Data.SqlDbType.Char, 5).Value = string.IsNullOrEmpty(marId) ? (object)DBNull.Value : marId;
                cmd.Parameters.Add("@VenId", System.Data.SqlDbType.Char, 4).Value = string.IsNullOrEmpty(venId) ? (object)DBNull.Value : venId;

                // Bound exactly as ParseMoneda returned it; the SQL recognizes only the values 1
                // and 2.
                cmd.Parameters.Add("@MonMode", System.Data.SqlDbType.Int).Value = mon.Mode;
                // @MonId is sent as DBNull outside mode 2, where the SQL never compares against it
                // and @MonedaId becomes an empty string.
                cmd.Parameters.Add("@MonId", System.Data.SqlDbType.Char, 4).Value =
                    (mon.Mode == 2 ? (object)mon.MonId : DBNull.Value);

                // Boxing the nullable first lets ?? substitute DBNull when no date was parsed.
                cmd.Parameters.Add("@FecDesde", System.Data.SqlDbType.DateTime).Value = (object)fecDesde ?? DBNull.Value;
                cmd.Parameters.Add("@FecHasta", System.Data.SqlDbType.DateTime).Value = (object)fecHasta ?? DBNull.Value;

                // Used by TOP (@Top) in both ranking sections. Rows tied at the cut-off are taken
                // in whatever order the server produces.
                cmd.Parameters.Add("@Top", System.Data.SqlDbType.Int).Value = top;
                // Filled step by step below, with each section appending to its own list. The KPI
                // and currency fields keep their defaults if the first set has no row.
                var result = new VentasGerencialDashboardData();

                // Sets must be consumed in batch order. Once NextResult returns false, every later
                // check also fails, so the remaining lists are left untouched.
                using (var rdr = cmd.ExecuteReader())
                {

                    // The KPI set is built from aggregate-only subqueries with no GROUP BY, so it
                    // yields one row even when nothing matches, with nulls turned into 0.
                    // ticketPromedio is ventasNeto over the count of distinct qualifying
                    // documents, credit notes included, rounded to 2 places and 0 when there are
                    // none: 1500.00 over 4 gives 375.00. cobrosNeto sums net collections without
                    // the type 3 sign flip. diferencia is ventasNeto − cobrosNeto, so 1500.00 −
                    // 1200.00 gives 300.00.
                    if (rdr.Read())
                    {
                        // DBNull checks turn null numeric columns into 0. String columns go
                        // through ToString, which yields an empty string for DBNull.
                        result.kpis = new VentasGerencialKpiRow
                        {
                            ventasNeto = rdr["ventasNeto"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["ventasNeto"]),
                            cantidadComprobantes = rdr["cantidadComprobantes"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["cantidadComprobantes"]),
                            ticketPromedio = rdr["ticketPromedio"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["ticketPromedio"]),
                            cobrosNeto = rdr["cobrosNeto"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["cobrosNeto"]),
                            diferencia = rdr["diferencia"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["diferencia"]),
                            monedaId = rdr["monedaId"]?.ToString() ?? "",
                            monedaNom = rdr["monedaNom"]?.ToString() ?? "",
                        };

                        // The top-level currency fields copy the KPI row. In mode 1 both are
                        // empty. In mode 2, monedaNom is the trimmed MonNom, or empty when MONEDA
                        // has no matching row, because the variable keeps its initial empty value.
                        result.monedaId = result.kpis.monedaId;
                        result.monedaNom = result.kpis.monedaNom;
                    }

                    // 2) Serie por día
                    if (rdr.NextResult())
                    {
                        // The series has one row per calendar day with qualifying lines, in
                        // ascending order; days without sales produce no row. periodoKey uses
                        // style 112 (yyyymmdd) and periodoNom uses style 103 (dd/mm/yyyy).
                        // cantidad counts distinct invoices that day, and total is signed, so a
                        // day with only type 3 vouchers shows a negative total.
                        while (rdr.Read())
                        {
                            // contador is a ROW_NUMBER over the ascending day order, starting at
                            // 1.
                            result.serie.Add(new VentasGerencialSeriePeriodoRow
                            {
                                contador = rdr["contador"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["contador"]),
                                periodoKey = rdr["periodoKey"]?.ToString() ?? "",
                                periodoNom = rdr["periodoNom"]?.ToString() ?? "",
                                total = rdr["total"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["total"]),
                                cantidad = rdr["cantidad"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["cantidad"]),
                                monedaId = rdr["monedaId"]?.ToString() ?? "",
                                monedaNom = rdr["monedaNom"]?.ToString() ?? "",
                            });
                        }
                    }

                    // 3) Ranking Productos (TOP @Top)
                    if (rdr.NextResult())
                    {
                        // Product lines are grouped by trimmed ProId, with blank ids collapsed
                        // into 'SIN_PROD', and by description, which falls back to the untrimmed
                        // ProId. Only the @Top largest totals are kept. porcentaje is each row's
                        // share of the sum of those kept rows, not of all sales: totals of 60, 30
                        // and 10 with Top 2 give 66.67 and 33.33. When the kept totals sum to
                        // zero, porcentaje is 0.
                        while (rdr.Read())
                        {
                            // contador follows the descending total, so 1 marks the largest net
                            // amount.
                            result.rankingProductos.Add(new VentasGerencialRankingRow
                            {
                                contador = rdr["contador"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["contador"]),
                                codigo = rdr["codigo"]?.ToString() ?? "",
                                nombre = rdr["nombre"]?.ToString() ?? "",
                                total = rdr["total"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["total"]),
                                porcentaje = rdr["porcentaje"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["porcentaje"]),
                                monedaId = rdr["monedaId"]?.ToString() ?? "",
                                monedaNom = rdr["monedaNom"]?.ToString() ?? "",
                            });
                        }
                    }

                    // 4) Ranking Vendedores (TOP @Top)
                    if (rdr.NextResult())
                    {
                        // The seller ranking uses the same Top and percentage rules as products.
                        // It groups by trimmed VenId with blanks as 'SIN_VEN' and takes the name
                        // from VENDEDOR, matched on id and company, falling back to the id itself.
                        // A @VenId filter narrows this set to that seller's rows.
                        while (rdr.Read())
                        {
                            result.rankingVendedores.Add(new VentasGerencialRankingRow
                            {
                                contador = rdr["contador"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["contador"]),
                                codigo = rdr["codigo"]?.ToString() ?? "",
                                nombre = rdr["nombre"]?.ToString() ?? "",
                                total = rdr["total"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["total"]),
                                porcentaje = rdr["porcentaje"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["porcentaje"]),
                                monedaId = rdr["monedaId"]?.ToString() ?? "",
                                monedaNom = rdr["monedaNom"]?.ToString() ?? "",
                            });
                        }
                    }

                    // 5) Por Tipo de Comprobante
                    if (rdr.NextResult())
                    {
                        // Totals per voucher type, sorted by total descending, so negative type 3
                        // totals come last. Types the SQL does not name are labelled 'Tipo '
                        // followed by the code. Percentages are shares of the signed grand total,
                        // so rows can exceed 100: type 13 at 120 and type 3 at −20 give 120.00 and
                        // −20.00.
                        while (rdr.Read())
                        {
                            // codigo carries the numeric voucher type converted to text.
                            result.porTipoComprobante.Add(new VentasGerencialTipoComprobanteRow
                            {
                                contador = rdr["contador"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["contador"]),
                                codigo = rdr["codigo"]?.ToString() ?? "",
                                nombre = rdr["nombre"]?.ToString() ?? "",
                                total = rdr["total"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["total"]),
                                porcentaje = rdr["porcentaje"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["porcentaje"]),
                                monedaId = rdr["monedaId"]?.ToString() ?? "",
                                monedaNom = rdr["monedaNom"]?.ToString() ?? "",
                            });
                        }
                    }

                    // 6) Cobros por Medio
                    if (rdr.NextResult())
                    {
                        // NET is CobroFacNet (or its ME column) summed on its own, not the sum of
                        // the four methods. With EFE 300, TAR 100 and NET 400, the percentages are
                        // 75.00, 25.00 and 100.00. If the four methods sum to zero while NET does
                        // not, the NULLIF division yields null and porcentaje is read here as 0.
                        // Payments are dated by their invoice's FacVenFec, not by a payment date.
                        while (rdr.Read())
                        {
                            // This set always has five rows (EFE, CHQ, TAR, TRF, NET), even when
                            // all totals are zero. The percentage base is the four methods; NET
                            // is shown against that base.
                            result.cobrosPorMedio.Add(new VentasGerencialCobroMedioRow
                            {
                                contador = rdr["contador"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["contador"]),
                                codigo = rdr["codigo"]?.ToString() ?? "",
                                nombre = rdr["nombre"]?.ToString() ?? "",
                                total = rdr["total"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["total"]),
                                porcentaje = rdr["porcentaje"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["porcentaje"]),
                                monedaId = rdr["monedaId"]?.ToString() ?? "",
                                monedaNom = rdr["monedaNom"]?.ToString() ?? "",
                            });
                        }
                    }

                    // Returning from inside the using blocks still disposes the reader and then
                    // the command, so the connection is free for the caller's next use.
                    return result;
                }
            }
        }
    }
}
