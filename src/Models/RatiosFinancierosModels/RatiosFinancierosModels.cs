namespace DravaVo.Models.RatiosFinancierosModels
{
    /// <summary>
    /// One ratio definition: formulaTexto is its formula as text, and multiplicarPor100 marks
    /// ratios shown as a percentage.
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
        /// <summary>
        /// Both goal bounds are nullable, so a ratio can have a lower bound, an upper bound, both
        /// or none.
        /// </summary>
        public decimal? metaMin { get; set; }
        public decimal? metaMax { get; set; }
        /// <summary>
        /// Display type defaults to "indice" when not set.
        /// </summary>
        public string tipoVisualizacion { get; set; } = "indice";
    }

    /// <summary>
    /// Computed result of a ratio: valor is the number, valorTexto its formatted form, and estado
    /// and lectura its assessment.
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

    /// <summary>
    /// Mirrors ReporteConfig with ratio-specific filters and options, and every member starts
    /// non-null.
    /// </summary>
    public sealed class RatiosDashboardConfig
    {
        public string empresaId { get; set; } = "";
        public string empresaNom { get; set; } = "";
        public string reporteId { get; set; } = "";
        public string scriptsFolder { get; set; } = "";
        public RatiosFiltros filtros { get; set; } = new RatiosFiltros();
        public RatiosOpciones opciones { get; set; } = new RatiosOpciones();
    }
}
