/*
 * Defines one ranking row for sales orders, with code, name, total, percentage, currency and
 * counter.
 */
using System.Data.SqlClient;

namespace DravaVo.Models.VentasPedidosModels
{
    public sealed class VentasPedidosRankingRow
    {
        public string codigo { get; set; } = "";
        public string nombre { get; set; } = "";
        public decimal total { get; set; }
        public decimal porcentaje { get; set; }
        /// <summary>
        /// Unlike codigo and nombre, the two currency members have no initializer, so they stay
        /// null until a filler sets them.
        /// </summary>
        public string monedaId { get; set; }
        public string monedaNom { get; set; }
        public int contador { get; set; }
    }
}
