/*
 * Computes a company's financial ratios from configurable formulas. Formula rows are read from
 * RATFORMULA in RatForId order, and each one names two or three group numbers. Each group is
 * resolved through RATENLACE into account ids. For every account, the debit and credit totals from
 * CUENTAAUX are summed and signed by the account's nature, giving one total per group.
 * CalculateRatio combines the group totals using an expression chosen by the concept name, and
 * each result also gets a display formula, a category and a state. All queries run one after
 * another on the single connection passed in, each reader being closed before the next command
 * starts.
 */
using DravaVo.Config;
using DravaVo.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace DravaVo.Reports
{
    public sealed class RatiosDashboardReport : IReportDefinition
    {
        public string ReportId => "RatiosDashboard";

        /// <summary>
        /// Only empresaId is required. It is checked after resolution and throws
        /// InvalidOperationException when blank. Branch and dates are optional and are echoed in
        /// the result, with dates formatted as yyyy-MM-dd or null, and generadoEn in local time.
        /// </summary>
        public object Run(SqlConnection connection, ReporteConfig config)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (config == null) throw new ArgumentNullException(nameof(config));

            var empId = ResolveEmpresaId(config);
            var sucId = ResolveSucursalId(config);
            var fecIni = ResolveFechaDesde(config);
            var fecFin = ResolveFechaHasta(config);

            if (string.IsNullOrWhiteSpace(empId))
                throw new InvalidOperationException("El parámetro empresaId es obligatorio para RatiosDashboard.");

            var items = BuildRatios(connection, empId, sucId, fecIni, fecFin);

            return new
            {
                reporteId = ReportId,
                titulo = "Ratios Financieros",
                generadoEn = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                empresaId = empId,
                sucursal = sucId,
                fechaDesde = fecIni?.ToString("yyyy-MM-dd"),
                fechaHasta = fecFin?.ToString("yyyy-MM-dd"),
                items
            };
        }

        private string ResolveEmpresaId(ReporteConfig config)
        {
            if (config == null) return string.Empty;
            return (config.empresaId ?? string.Empty).Trim();
        }

        /// <summary>
        /// For example, "3" gives 3, while "Todas", "X1" and blank give null. Unlike the ranking
        /// report, 0 and negative numbers are accepted here.
        /// </summary>
        private int? ResolveSucursalId(ReporteConfig config)
        {
            if (config == null || config.filtros == null) return null;

            var s = (config.filtros.sucursal ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(s)) return null;

            if (s.Equals("Todos", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Todas", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Consolidado", StringComparison.OrdinalIgnoreCase))
                return null;

            return int.TryParse(s, out var val) ? val : (int?)null;
        }

        private DateTime? ResolveFechaDesde(ReporteConfig config)
        {
            if (config == null || config.filtros == null) return null;
            return ParseDate(config.filtros.fechaDesde);
        }

        private DateTime? ResolveFechaHasta(ReporteConfig config)
        {
            if (config == null || config.filtros == null) return null;
            return ParseDate(config.filtros.fechaHasta);
        }

        /// <summary>
        /// Tries a current-culture parse first. If that fails, an eight-character value is read as
        /// yyyyMMdd and rebuilt with dashes. Anything else gives null rather than an error.
        /// </summary>
        private DateTime? ParseDate(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;

            if (DateTime.TryParse(input, out var fecha)) return fecha;

            if (input.Length == 8 &&
                DateTime.TryParse(
                    $"{input.Substring(0, 4)}-{input.Substring(4, 2)}-{input.Substring(6, 2)}",
                    out fecha))
                return fecha;

            return null;
        }

        /// <summary>
        /// One RATFORMULA row. RatFor01, RatFor02 and RatFor03 are group numbers matched against
        /// RatEnlNroOrd, and RatFor03 is optional. Null columns become 0 or empty text.
        /// </summary>
        private sealed class RatioFormulaDefinition
        {
            public int RatForId { get; set; }
            public string EmpId { get; set; }
            public int RatFor01 { get; set; }
            public int RatFor02 { get; set; }
            public int? RatFor03 { get; set; }
            public string RatForCon { get; set; }
            public string RatForFor { get; set; }
        }

        private sealed class AccountBalanceData
        {
            public string CtaId { get; set; }
            public string Naturaleza { get; set; }
            public decimal Debe { get; set; }
            public decimal Haber { get; set; }
        }

        /// <summary>
        /// One output row. Valor is the ratio scaled by 100, while the Importe fields hold the
        /// group totals rounded to two decimals.
        /// </summary>
        private sealed class RatioItem
        {
            public int Numero { get; set; }
            public string Concepto { get; set; }
            public decimal Valor { get; set; }
            public string FormulaVisual { get; set; }
            public decimal Importe01 { get; set; }
            public decimal Importe02 { get; set; }
            public decimal Importe03 { get; set; }
            public string Categoria { get; set; }
            public string Estado { get; set; }
        }

        /// <summary>
        /// True only when a third group is present and positive; a null formula gives false. This
        /// decides the arithmetic in CalculateRatio and the text in BuildFormulaVisual.
        /// </summary>
        private static bool HasGrupo03(RatioFormulaDefinition formula)
        {
            return formula?.RatFor03.HasValue == true && formula.RatFor03.Value > 0;
        }

        /// <summary>
        /// All definitions are loaded into a list before the loop, so their reader is closed before
        /// the per-group queries reuse the connection. Numero is the 1-based position in RatForId
        /// order, not RatForId itself.
        /// </summary>
        private List<RatioItem> BuildRatios(
            SqlConnection connection,
            string empId,
            int? sucId,
            DateTime? fecIni,
            DateTime? fecFin)
        {
            var defs = LoadFormulaDefinitions(connection, empId);
            var items = new List<RatioItem>();
            var numero = 0;

            foreach (var def in defs)
            {
                numero++;

                var imp1 = AccumulateByOrder(connection, empId, def.RatFor01, sucId, fecIni, fecFin);
                var imp2 = AccumulateByOrder(connection, empId, def.RatFor02, sucId, fecIni, fecFin);
                // Stays 0 when there is no third group, and is then reported as Importe03 = 0.
                decimal imp3 = 0m;

                if (HasGrupo03(def))
                {
                    imp3 = AccumulateByOrder(connection, empId, def.RatFor03.Value, sucId, fecIni, fecFin);
                }

                // The ratio uses the unrounded totals; only the Importe fields are rounded.
                var valor = CalculateRatio(def, imp1, imp2, imp3);

                items.Add(new RatioItem
                {
                    Numero = numero,
                    Concepto = def.RatForCon,
                    Valor = valor,
                    FormulaVisual = !string.IsNullOrWhiteSpace(def.RatForFor)
                        ? def.RatForFor
                        : BuildFormulaVisual(def),
                    Importe01 = decimal.Round(imp1, 2),
                    Importe02 = decimal.Round(imp2, 2),
                    Importe03 = decimal.Round(imp3, 2),
                    Categoria = InferCategory(def.RatForCon),
                    Estado = InferState(valor)
                });
            }

            return items;
        }

        private List<RatioFormulaDefinition> LoadFormulaDefinitions(SqlConnection connection, string empId)
        {
            using var cmd = new SqlCommand(@"
SELECT
    RatForId,
    RatForEmp,
    RatFor01,
    RatFor02,
    RatFor03,
    RatForCon,
    RatForFor
FROM dbo.RATFORMULA
WHERE RatForEmp = @EmpId
ORDER BY RatForId;", connection);

            cmd.Parameters.AddWithValue("@EmpId", empId);

            using var rd = cmd.ExecuteReader();
            var list = new List<RatioFormulaDefinition>();

            while (rd.Read())
            {
                list.Add(new RatioFormulaDefinition
                {
                    RatForId = rd["RatForId"] != DBNull.Value ? Convert.ToInt32(rd["RatForId"]) : 0,
                    EmpId = rd["RatForEmp"] != DBNull.Value ? rd["RatForEmp"].ToString().Trim() : empId,
                    RatFor01 = rd["RatFor01"] != DBNull.Value ? Convert.ToInt32(rd["RatFor01"]) : 0,
                    RatFor02 = rd["RatFor02"] != DBNull.Value ? Convert.ToInt32(rd["RatFor02"]) : 0,
                    RatFor03 = rd["RatFor03"] != DBNull.Value ? Convert.ToInt32(rd["RatFor03"]) : (int?)null,
                    RatForCon = rd["RatForCon"] != DBNull.Value ? rd["RatForCon"].ToString().Trim() : string.Empty,
                    RatForFor = rd["RatForFor"] != DBNull.Value ? rd["RatForFor"].ToString().Trim() : string.Empty
                });
            }

            return list;
        }

        /// <summary>
        /// Sums the balances of a group's linked accounts, each signed by its nature. "D" gives
        /// debit minus credit, and any other value, including empty, gives credit minus debit. For
        /// example, debits of 500 and credits of 200 add 300 for a "D" account and -300 otherwise.
        /// Accounts missing from CUENTA are skipped, and a group with no links totals 0.
        /// </summary>
        private decimal AccumulateByOrder(
            SqlConnection connection,
            string empId,
            int nroOrd,
            int? sucId,
            DateTime? fecIni,
            DateTime? fecFin)
        {
            // The list is complete and its reader closed once this returns, which lets
            // LoadAccountBalance open its own reader on the same connection.
            var links = LoadLinkedAccounts(connection, empId, nroOrd);
            decimal total = 0m;

            foreach (var ctaId in links)
            {
                var balance = LoadAccountBalance(connection, empId, ctaId, sucId, fecIni, fecFin);
                if (balance == null) continue;

                if (string.Equals(balance.Naturaleza, "D", StringComparison.OrdinalIgnoreCase))
                    total += balance.Debe - balance.Haber;
                else
                    total += balance.Haber - balance.Debe;
            }

            return total;
        }

        /// <summary>
        /// Blank or null account ids are dropped. Duplicates are kept, so an account linked twice
        /// is counted twice.
        /// </summary>
        private List<string> LoadLinkedAccounts(SqlConnection connection, string empId, int nroOrd)
        {
            using var cmd = new SqlCommand(@"
SELECT CtaId
FROM dbo.RATENLACE
WHERE RatEnlEmp = @EmpId
  AND RatEnlNroOrd = @NroOrd;", connection);

            cmd.Parameters.AddWithValue("@EmpId", empId);
            cmd.Parameters.AddWithValue("@NroOrd", nroOrd);

            using var rd = cmd.ExecuteReader();
            var lista = new List<string>();

            while (rd.Read())
            {
                var ctaId = rd["CtaId"] != DBNull.Value ? rd["CtaId"].ToString().Trim() : null;
                if (!string.IsNullOrWhiteSpace(ctaId))
                    lista.Add(ctaId);
            }

            return lista;
        }

        /// <summary>
        /// The LEFT JOIN keeps an account that has no movements, giving debit and credit of 0. Null
        /// is returned only when the account does not exist for the company. Grouping by a single
        /// CtaId yields at most one row.
        /// </summary>
        private AccountBalanceData LoadAccountBalance(
            SqlConnection connection,
            string empId,
            string ctaId,
            int? sucId,
            DateTime? fecIni,
            DateTime? fecFin)
        {
            using var cmd = new SqlCommand(@"
SELECT
    c.CtaId,
    c.CtaNat,
    ISNULL(SUM(a.CtaDebAux), 0) AS Debe,
    ISNULL(SUM(a.CtaHabAux), 0) AS Haber
FROM dbo.CUENTA c
LEFT JOIN dbo.CUENTAAUX a
    ON a.CtaEmpAux = c.CtaEmp
   AND a.CtaIdAux = c.CtaId
WHERE c.CtaEmp = @EmpId
  AND c.CtaId = @CtaId
GROUP BY c.CtaId, c.CtaNat;", connection);

            cmd.Parameters.AddWithValue("@EmpId", empId);
            cmd.Parameters.AddWithValue("@CtaId", ctaId);

            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;

            return new AccountBalanceData
            {
                CtaId = rd["CtaId"] != DBNull.Value ? rd["CtaId"].ToString().Trim() : string.Empty,
                Naturaleza = rd["CtaNat"] != DBNull.Value ? rd["CtaNat"].ToString().Trim() : string.Empty,
                Debe = rd["Debe"] != DBNull.Value ? Convert.ToDecimal(rd["Debe"]) : 0m,
                Haber = rd["Haber"] != DBNull.Value ? Convert.ToDecimal(rd["Haber"]) : 0m
            };
        }

        /// <summary>
        /// Without a third group, the ratio is imp1 / imp2, or 0 when imp2 is not positive. With a
        /// third group, the trimmed upper-case concept selects the expression, so spelling and
        /// accents must match exactly. For example, imp1 150 and imp2 100 give 1.5, which is
        /// returned as 150.00.
        /// </summary>
        private decimal CalculateRatio(RatioFormulaDefinition formula, decimal imp1, decimal imp2, decimal imp3)
        {
            var valor = 0m;
            var concepto = (formula.RatForCon ?? string.Empty).Trim().ToUpperInvariant();

            if (!HasGrupo03(formula))
            {
                if (imp2 > 0)
                    valor = decimal.Round(imp1 / imp2, 2);
            }
            else
            {
                switch (concepto)
                {
                    // For example, imp1 500, imp2 200 and imp3 150 give (500 - 200) / 150 = 2,
                    // which becomes 200.00.
                    case "PRUEBA ÁCIDA":
                        if (imp3 > 0)
                            valor = decimal.Round((imp1 - imp2) / imp3, 2);
                        break;

                    // The divisor is imp2 minus imp3, so it must be positive; otherwise the result
                    // stays 0.
                    case "COBERTURA DEL ACTIVO NO CORRIENTEII":
                        if ((imp2 - imp3) > 0)
                            valor = decimal.Round(imp1 / (imp2 - imp3), 2);
                        break;

                    // For example, imp1 200, imp2 1000 and imp3 360 give 0.2 * 360 = 72, which
                    // becomes 7200.00.
                    case "PROMEDIO MEDIO DE COBRO":
                    case "PROMEDIO MEDIO DE PAGO":
                        if (imp2 > 0)
                            valor = decimal.Round((imp1 / imp2) * imp3, 2);
                        break;

                    default:
                        if (imp2 > 0)
                            valor = decimal.Round(imp1 / imp2, 2);
                        break;
                }
            }

            // Every non-zero ratio is scaled to percent after it was already rounded to two
            // decimals, so 0.12345 becomes 0.12 and then 12.00. A 0 means either a true zero or a
            // ratio that could not be computed.
            if (valor != 0)
                valor = decimal.Round(valor * 100m, 2);

            return valor;
        }

        /// <summary>
        /// Mirrors the case selection in CalculateRatio; a new concept has to be added to both
        /// methods to keep the text and the arithmetic in step.
        /// </summary>
        private string BuildFormulaVisual(RatioFormulaDefinition formula)
        {
            var concepto = (formula.RatForCon ?? string.Empty).Trim().ToUpperInvariant();

            if (!HasGrupo03(formula))
                return "Grupo 01 / Grupo 02";

            switch (concepto)
            {
                case "PRUEBA ÁCIDA":
                    return "(Grupo 01 - Grupo 02) / Grupo 03";
                case "COBERTURA DEL ACTIVO NO CORRIENTEII":
                    return "Grupo 01 / (Grupo 02 - Grupo 03)";
                case "PROMEDIO MEDIO DE COBRO":
                case "PROMEDIO MEDIO DE PAGO":
                    return "(Grupo 01 / Grupo 02) * Grupo 03";
                default:
                    return "Grupo 01 / Grupo 02";
            }
        }

        /// <summary>
        /// The first match wins in the order shown. For example, "PROMEDIO MEDIO DE PAGO" gives
        /// gestion, but a concept containing both "PRUEBA" and "PAGO" gives liquidez.
        /// </summary>
        private string InferCategory(string concepto)
        {
            var c = (concepto ?? string.Empty).Trim().ToUpperInvariant();
            if (c.Contains("LIQUIDEZ") || c.Contains("PRUEBA")) return "liquidez";
            if (c.Contains("ENDEUDAMIENTO") || c.Contains("COBERTURA")) return "solvencia";
            if (c.Contains("COBRO") || c.Contains("PAGO")) return "gestion";
            if (c.Contains("RENTABILIDAD") || c.Contains("MARGEN")) return "rentabilidad";
            return "general";
        }

        /// <summary>
        /// Thresholds apply to the percent-scaled value. For example, 0 or less gives critico (this
        /// includes ratios that could not be computed), 30 gives bajo, 80 gives medio and 150 gives
        /// alto.
        /// </summary>
        private string InferState(decimal valor)
        {
            if (valor <= 0) return "critico";
            if (valor < 50) return "bajo";
            if (valor < 100) return "medio";
            return "alto";
        }
    }
}
