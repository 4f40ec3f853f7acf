/*
 * Measures how often each client of a company buys, as the average gap in days between their first
 * and last invoice in an optional date range. Run validates its arguments, parses the yyyyMMdd
 * bounds, runs one parameterised query on the caller's already open connection and maps each row.
 * The INNER JOIN and HAVING keep only clients with at least two invoices in range, so one-time
 * buyers are left out. Results come in ascending order of the gap, which puts the most frequent
 * buyers first and breaks ties by name. The method returns a list, which is empty when no client
 * qualifies.
 */
using DravaVo.Config;
using DravaVo.Models.ClientesFrecuenciaCompraModels;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DravaVo.Reports.ClientesFrecuenciaCompraReports
{
    public sealed class ClientesFrecuenciaCompraReport : IReportDefinition
    {
        public string ReportId => "ClientesFrecuenciaCompra";

        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var salida = new List<ClientesFrecuenciaCompraRow>();

            // The company id is trimmed and must not be blank. It is bound as an 8-character fixed
            // char parameter.
            var codEmp = (config.empresaId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(codEmp))
                throw new ArgumentException("config.empresaId está vacío.");

            var f = config.filtros ?? new FiltrosConfig();

            DateTime? desde = null;
            DateTime? hasta = null;

            // Unparseable or blank bounds stay null and become DBNull, which switches that side of
            // the date range off in the WHERE clause.
            if (!string.IsNullOrWhiteSpace(f.fechaDesde) && DateTime.TryParseExact(f.fechaDesde, "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d1))
                desde = d1;

            if (!string.IsNullOrWhiteSpace(f.fechaHasta) && DateTime.TryParseExact(f.fechaHasta, "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d2))
                hasta = d2;

            // FrecuenciaDias is integer division over the intervals between sales: 90 days between
            // first and last sale over 4 sales (3 intervals) gives 30. The HAVING clause keeps the
            // count above 1, so the NULLIF guard never fires in practice.
            const string sql = @"
SELECT 
    LTRIM(RTRIM(c.CliRuc)) AS CliRuc,
    LTRIM(RTRIM(c.CliNom)) AS CliNom,
    COUNT(v.FacVenId) AS CantVentas,
    MIN(v.FacVenFec) AS PrimeraVenta,
    MAX(v.FacVenFec) AS UltimaVenta,
    DATEDIFF(DAY, MIN(v.FacVenFec), MAX(v.FacVenFec)) / NULLIF(COUNT(v.FacVenId) - 1, 0) AS FrecuenciaDias
FROM Cliente c
INNER JOIN FacVen v 
    ON v.FacVenEmp = c.CliEmp 
   AND v.CliId = c.CliId
WHERE v.FacVenEmp = @empresa
  AND (@fechaDesde IS NULL OR v.FacVenFec >= @fechaDesde)
  AND (@fechaHasta IS NULL OR v.FacVenFec <= @fechaHasta)
GROUP BY c.CliRuc, c.CliNom
HAVING COUNT(v.FacVenId) > 1
ORDER BY FrecuenciaDias ASC, CliNom ASC;";

            // With using declarations, the command and reader live until the method returns. They
            // are disposed in reverse order, the reader first.
            using var cmd = new SqlCommand(sql, connection) { CommandType = System.Data.CommandType.Text };
            cmd.Parameters.Add("@empresa", System.Data.SqlDbType.Char, 8).Value = codEmp;
            cmd.Parameters.Add("@fechaDesde", System.Data.SqlDbType.DateTime).Value = desde.HasValue ? (object)desde.Value : DBNull.Value;
            cmd.Parameters.Add("@fechaHasta", System.Data.SqlDbType.DateTime).Value = hasta.HasValue ? (object)hasta.Value : DBNull.Value;

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Names and RUCs arrive already trimmed by LTRIM/RTRIM in the query. A NULL
                // frequency maps to 0 rather than failing Convert.ToInt32.
                salida.Add(new ClientesFrecuenciaCompraRow
                {
                    ruc = rd["CliRuc"]?.ToString() ?? "",
                    cliente = rd["CliNom"]?.ToString() ?? "",
                    cantidadVentas = rd["CantVentas"] == DBNull.Value ? 0 : Convert.ToInt32(rd["CantVentas"]),
                    primeraVenta = rd["PrimeraVenta"] == DBNull.Value ? null : Convert.ToDateTime(rd["PrimeraVenta"]),
                    ultimaVenta = rd["UltimaVenta"] == DBNull.Value ? null : Convert.ToDateTime(rd["UltimaVenta"]),
                    frecuenciaDias = rd["FrecuenciaDias"] == DBNull.Value ? 0 : Convert.ToInt32(rd["FrecuenciaDias"])
                });
            }

            return salida;
        }
    }
}
