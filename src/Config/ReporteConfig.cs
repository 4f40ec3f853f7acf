/*
 * Carries the settings one report run receives: company id and name, report id, a scripts folder,
 * a filter set and an options set. Each constructor gives every string member an empty value and
 * creates the nested objects, so a freshly constructed config holds no null members. The reports
 * in this document still fall back to a new FiltrosConfig when filtros arrives null.
 */
namespace DravaVo.Config
{
    public class ReporteConfig
    {
        public string empresaId { get; set; }
        public string empresaNom { get; set; }
        public string reporteId { get; set; }
        public string scriptsFolder { get; set; }

        /// <summary>
        /// The reports in this document read only fechaDesde and fechaHasta from here. They read
        /// them as yyyyMMdd with the invariant culture.
        /// </summary>
        public FiltrosConfig filtros { get; set; }
        public OpcionesConfig opciones { get; set; }

        public ReporteConfig()
        {
            empresaId = string.Empty;
            empresaNom = string.Empty;
            reporteId = string.Empty;
            scriptsFolder = string.Empty;

            filtros = new FiltrosConfig();
            opciones = new OpcionesConfig();
        }
    }

    public class FiltrosConfig
    {
        public string sucursal { get; set; }
        public string centro { get; set; }
        public string deposito { get; set; }

        /// <summary>
        /// This is the only non-string filter and it starts at 0.
        /// </summary>
        public int tipoComprobante { get; set; }

        public string moneda { get; set; }
        public string vendedor { get; set; }
        public string zona { get; set; }

        /// <summary>
        /// A value in any format other than yyyyMMdd, such as one with dashes, fails the parse in
        /// those reports. The report then runs with that bound unset rather than failing.
        /// </summary>
        public string fechaDesde { get; set; }
        public string fechaHasta { get; set; }

        public string familia { get; set; }
        public string grupo { get; set; }
        public string marca { get; set; }

        public string clienteDesde { get; set; }
        public string clienteHasta { get; set; }

        public string sucursalCliente { get; set; }

        public string fmapgo { get; set; }

        public string tipcmp { get; set; }

        public string productoDesde { get; set; }
        public string productoHasta { get; set; }

        public FiltrosConfig()
        {
            sucursal = string.Empty;
            centro = string.Empty;
            deposito = string.Empty;

            tipoComprobante = 0;

            moneda = string.Empty;
            vendedor = string.Empty;
            zona = string.Empty;

            fechaDesde = string.Empty;
            fechaHasta = string.Empty;

            familia = string.Empty;
            grupo = string.Empty;
            marca = string.Empty;

            clienteDesde = string.Empty;
            clienteHasta = string.Empty;
            sucursalCliente = string.Empty;

            fmapgo = string.Empty;

            tipcmp = string.Empty;

            productoDesde = string.Empty;
            productoHasta = string.Empty;
        }
    }

    public class OpcionesConfig
    {
        public string top { get; set; }

        public OpcionesConfig()
        {
            // VentasGerencialHelpers.ParseTopNullable compares without regard to case and maps
            // this default to null. A caller that follows that null path applies no row limit.
            top = "Todos";
        }
    }
}
