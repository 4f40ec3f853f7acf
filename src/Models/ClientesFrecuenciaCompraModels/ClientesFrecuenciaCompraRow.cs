using System;

namespace DravaVo.Models.ClientesFrecuenciaCompraModels
{
    /// <summary>
    /// Fila de la grilla (1 por cliente).
    /// Sin identificador interno.
    /// </summary>
    public sealed class ClientesFrecuenciaCompraRow
    {
        /// <summary>
        /// Keyed by ruc and name only, with no internal id.
        /// </summary>
        public string ruc { get; set; } = "";
        public string cliente { get; set; } = "";

        public int cantidadVentas { get; set; }

        /// <summary>
        /// Null when the customer has no sale in the range.
        /// </summary>
        public DateTime? primeraVenta { get; set; }
        public DateTime? ultimaVenta { get; set; }

        /// <summary>
        /// Promedio de días entre ventas.
        /// </summary>
        public int frecuenciaDias { get; set; }
    }
}
