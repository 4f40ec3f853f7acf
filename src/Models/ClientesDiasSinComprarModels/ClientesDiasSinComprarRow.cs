/*
 * Holds one client's row for a days-without-purchase report: identification, last purchase date if
 * any, days since that purchase, and purchase count and total.
 */
using System;

namespace DravaVo.Models.ClientesDiasSinComprarModels
{
    /// <summary>
    /// Fila operativa: 1 cliente.
    /// </summary>
    public sealed class ClientesDiasSinComprarRow
    {
        public string ruc { get; set; } = "";
        public string cliente { get; set; } = "";

        public DateTime? ultimaCompra { get; set; }
        public int diasSinComprar { get; set; }

        public int cantidadCompras { get; set; }
        public decimal totalComprado { get; set; }
    }
}
