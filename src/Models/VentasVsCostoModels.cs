/*
 * Defines row shapes for comparing sales with cost, one row per invoice and one row per product.
 * Both carry the same set of amounts: quantity, exempt, taxed, discount, net sale, cost,
 * difference and percentage. They differ only in what identifies the row: invoice and client, or
 * product id and description.
 */
namespace DravaVo.Models
{
    public class VentasVsCostoPorFacturaRow
    {
        public string factura { get; set; } = string.Empty;
        public string cliente { get; set; } = string.Empty;

        public decimal cantidad { get; set; }
        public decimal exenta { get; set; }
        public decimal gravadas { get; set; }
        public decimal descuento { get; set; }
        public decimal vtaneta { get; set; }
        public decimal costo { get; set; }
        public decimal diferencia { get; set; }
        public decimal porcentaje { get; set; }
    }

    public class VentasVsCostoResumidoPorProductoRow
    {
        public string proId { get; set; } = string.Empty;
        public string proDes { get; set; } = string.Empty;

        public decimal cantidad { get; set; }
        public decimal exenta { get; set; }
        public decimal gravadas { get; set; }
        public decimal descuento { get; set; }
        public decimal vtaneta { get; set; }
        public decimal costo { get; set; }
        public decimal diferencia { get; set; }
        public decimal porcentaje { get; set; }
    }
}
