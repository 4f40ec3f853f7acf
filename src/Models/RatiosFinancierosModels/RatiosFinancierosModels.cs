/*
 * Defines the shapes for a financial-ratios dashboard: formula definitions, computed ratio rows,
 * headline KPI rows, a per-period series and traffic-light rows, plus the config and filter
 * objects that drive them. Every string starts empty or at a stated default and every list starts
 * empty, so a dashboard that finds no data still serialises with complete structure.
 * RatiosDashboardData is the container that groups the KPI, ratio, series and semaforo lists with
 * the period and company header. The config here mirrors ReporteConfig through its own filter and
 * option types, which use initializers instead of constructors.
 */
using System.Collections.Generic;

namespace DravaVo.Models.RatiosFinancierosModels
{
    /// <summary>
    /// A formula definition row. metaMin and metaMax are nullable, so a missing bound can be told
    /// apart from a bound of zero. multiplicarPor100 is a flag the row carries for whoever
    /// evaluates formulaTexto. tipoVisualizacion starts as "indice" when nothing sets it.
    /// </summary>
    public sealed class RatioFormulaRow
    {
        public int contador { get; set; }
        public string codigo { get; set; } = "";
        public string concepto { get; set; } = "";
        public string formulaTexto { get; set; } = "";
        public bool multiplicarPor100 { get; set; }
        public string categoria { get; set; } = "";
        public string acumulado01 { get; set; } = "";
        public string acumulado02 { get; set; } = "";
        public string acumulado03 { get; set; } = "";
        public decimal? metaMin { get; set; }
        public decimal? metaMax { get; set; }
        public string tipoVisualizacion { get; set; } = "indice";
    }

    /// <summary>
    /// This computed row keeps the numeric valor and a preformatted valorTexto side by side. A
    /// consumer can show the text without reformatting the number.
    /// </summary>
    public sealed class RatioDetalleRow
    {
        public int contador { get; set; }
        public string codigo { get; set; } = "";
        public string nombre { get; set; } = "";
        public decimal valor { get; set; }
        public string valorTexto { get; set; } = "";
        public string formula { get; set; } = "";
        public string estado { get; set; } = "";
        public string lectura { get; set; } = "";
        public string categoria { get; set; } = "";
        public string tipoVisualizacion { get; set; } = "";
    }

    public sealed class RatioKpiRow
    {
        public string codigo { get; set; } = "";
        public string nombre { get; set; } = "";
        public decimal valor { get; set; }
        public string valorTexto { get; set; } = "";
        public string formula { get; set; } = "";
        public string estado { get; set; } = "";
        public string lectura { get; set; } = "";
        public string tipoVisualizacion { get; set; } = "";
    }

    public sealed class RatiosDashboardConfig
    {
        public string empresaId { get; set; } = "";
        public string empresaNom { get; set; } = "";
        public string reporteId { get; set; } = "";
        public string scriptsFolder { get; set; } = "";
        public RatiosFiltros filtros { get; set; } = new RatiosFiltros();
        public RatiosOpciones opciones { get; set; } = new RatiosOpciones();
    }

    /// <summary>
    /// These filters have the same names as FiltrosConfig but lack its int tipoComprobante member.
    /// </summary>
    public sealed class RatiosFiltros
    {
        public string sucursal { get; set; } = "";
        public string vendedor { get; set; } = "";
        public string zona { get; set; } = "";
        public string fechaDesde { get; set; } = "";
        public string fechaHasta { get; set; } = "";
        public string familia { get; set; } = "";
        public string grupo { get; set; } = "";
        public string marca { get; set; } = "";
        public string centro { get; set; } = "";
        public string deposito { get; set; } = "";
        public string clienteDesde { get; set; } = "";
        public string clienteHasta { get; set; } = "";
        public string moneda { get; set; } = "";
        public string sucursalCliente { get; set; } = "";
        public string fmapgo { get; set; } = "";
        public string tipcmp { get; set; } = "";
        public string productoDesde { get; set; } = "";
        public string productoHasta { get; set; } = "";
    }

    public sealed class RatiosOpciones
    {
        public string top { get; set; } = "";
        /// <summary>
        /// This flag is text with the default "false", not a bool. Any reader has to parse or
        /// compare the string.
        /// </summary>
        public string soloMonLocal { get; set; } = "false";
    }

    public sealed class RatiosDashboardData
    {
        public string empresaId { get; set; } = "";
        public string empresa { get; set; } = "";
        public string sucursal { get; set; } = "";
        public string fechaDesde { get; set; } = "";
        public string fechaHasta { get; set; } = "";
        public string periodoTexto { get; set; } = "";
        /// <summary>
        /// The currency label starts as "Gs." and the view as "Gerencial" when no filler overrides
        /// them.
        /// </summary>
        public string moneda { get; set; } = "Gs.";
        public string vista { get; set; } = "Gerencial";

        public List<RatioKpiRow> kpis { get; set; } = new List<RatioKpiRow>();
        public List<RatioDetalleRow> ratios { get; set; } = new List<RatioDetalleRow>();
        public List<RatioSerieRow> serie { get; set; } = new List<RatioSerieRow>();
        public List<SemaforoRatioRow> semaforo { get; set; } = new List<SemaforoRatioRow>();
    }

    /// <summary>
    /// The series holds exactly three measures per period: liquidez, endeudamiento and roe. A new
    /// ratio in the series means adding a property here.
    /// </summary>
    public sealed class RatioSerieRow
    {
        public int contador { get; set; }
        public string periodoKey { get; set; } = "";
        public string periodoNom { get; set; } = "";
        public decimal liquidez { get; set; }
        public decimal endeudamiento { get; set; }
        public decimal roe { get; set; }
    }

    public sealed class SemaforoRatioRow
    {
        public int contador { get; set; }
        public string nombre { get; set; } = "";
        public decimal valor { get; set; }
        public string estado { get; set; } = "";
        /// <summary>
        /// The target is text, so a range or a free label can be shown as given.
        /// </summary>
        public string meta { get; set; } = "";
        public string valorTexto { get; set; } = "";
    }
}
