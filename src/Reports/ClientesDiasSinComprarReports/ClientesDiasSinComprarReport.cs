/*
 * Lists a company's clients who bought nothing in the date range, or whose last purchase in that
 * range is more than 60 days before the database server's current date. Run checks its arguments,
 * reads the optional date bounds from the filters, runs one parameterised query on the caller's
 * connection and maps each result row. It returns a list, which is empty when no client qualifies.
 * The connection has to be open already, because the method never opens it.
 */
using DravaVo.Config;
using DravaVo.Models.ClientesDiasSinComprarModels;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DravaVo.Reports.ClientesDiasSinComprarReports
{
    public sealed class ClientesDiasSinComprarReport : IReportDefinition
    {
        public string ReportId => "ClientesDiasSinComprar";

        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var salida = new List<ClientesDiasSinComprarRow>();

            // The id is trimmed before the check and then sent as an 8-character fixed char
            // parameter. A value of only spaces is rejected here.
            var codEmp = (config.empresaId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(codEmp))
                throw new ArgumentException("config.empresaId está vacío.");

            var f = config.filtros ?? new FiltrosConfig();

            DateTime? desde = null;
            DateTime? hasta = null;

            // A value that fails yyyyMMdd, such as one with dashes, leaves the bound null, and the
            // query then ignores it instead of raising an error.
            if (!string.IsNullOrWhiteSpace(f.fechaDesde) && DateTime.TryParseExact(
                f.fechaDesde, "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d1))
                desde = d1;

            if (!string.IsNullOrWhiteSpace(f.fechaHasta) && DateTime.TryParseExact(
                f.fechaHasta, "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d2))
                hasta = d2;

            // The date conditions sit in the LEFT JOIN's ON clause and not in WHERE. Clients with
            // no invoices in range therefore survive with a NULL last purchase, a count of 0 and a
            // total of 0. The HAVING clause keeps those rows and also any client whose last
            // purchase is over 60 days old. A gap of 61 days qualifies, but exactly 60 does not.
            // In SQL Server, NULL sorts last under DESC, so clients who never bought appear at the
            // end.
            const string sql = @"
            SELECT 
                c.CliRuc,
                c.CliNom,
                MAX(v.FacVenFec) AS UltimaCompra,
                DATEDIFF(DAY, MAX(v.FacVenFec), GETDATE()) AS DiasSinComprar,
                COUNT(v.FacVenId) AS CantCompra,
                ISNULL(SUM(v.FacVenTotImp), 0) AS TotalComprado
            FROM Cliente c
            LEFT JOIN FacVen v 
                ON v.FacVenEmp = c.CliEmp
               AND v.CliId = c.CliId
               AND (@fechaDesde IS NULL OR v.FacVenFec >= @fechaDesde)
               AND (@fechaHasta IS NULL OR v.FacVenFec <= @fechaHasta)
            WHERE c.CliEmp = @empresa
            GROUP BY c.CliRuc, c.CliNom
            HAVING MAX(v.FacVenFec) IS NULL
                OR DATEDIFF(DAY, MAX(v.FacVenFec), GETDATE()) > 60
            ORDER BY DiasSinComprar DESC;";

            using (var cmd = new SqlCommand(sql, connection))
            {
                cmd.Parameters.Add("@empresa", System.Data.SqlDbType.Char, 8).Value = codEmp;
                // DBNull makes the "@fechaDesde IS NULL" branch true, which switches that bound
                // off. The same holds for @fechaHasta below.
                cmd.Parameters.Add("@fechaDesde", System.Data.SqlDbType.DateTime).Value = desde.HasValue ? (object)desde.Value : DBNull.Value;
                cmd.Parameters.Add("@fechaHasta", System.Data.SqlDbType.DateTime).Value = hasta.HasValue ? (object)hasta.Value : DBNull.Value;

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // For a client with no purchase, DATEDIFF over a NULL maximum yields NULL,
                        // and this mapping turns it into 0 days, next to a null ultimaCompra. A
                        // consumer has to check ultimaCompra to tell a client who never bought
                        // from one who bought recently.
                        salida.Add(new ClientesDiasSinComprarRow
                        {
                            ruc = rd["CliRuc"]?.ToString() ?? "",
                            cliente = rd["CliNom"]?.ToString() ?? "",
                            ultimaCompra = rd["UltimaCompra"] == DBNull.Value ? null : Convert.ToDateTime(rd["UltimaCompra"]),
                            diasSinComprar = rd["DiasSinComprar"] == DBNull.Value ? 0 : Convert.ToInt32(rd["DiasSinComprar"]),
                            cantidadCompras = rd["CantCompra"] == DBNull.Value ? 0 : Convert.ToInt32(rd["CantCompra"]),
                            totalComprado = rd["TotalComprado"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["TotalComprado"])
                        });
                    }

                    // Returning inside both using blocks still closes the reader and disposes the
                    // command on the way out.
                    return salida;
                }
            }
        }
    }
}
