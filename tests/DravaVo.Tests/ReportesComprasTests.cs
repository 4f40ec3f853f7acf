/*
 * Runs the purchase rankings and ComprasVarios through BaseDatos.Correr for the default range of
 * January and February 2024, comparing rows of chosen fields with amounts shown to two decimals.
 */
using Xunit;
using static DravaVo.Tests.BaseDatos;

namespace DravaVo.Tests
{
    /// <summary>Reportes de compras, contra tests/data/compras_pedidos_ratios.sql.</summary>
    public class ReportesComprasTests
    {
        // Total de línea sin descuento: 101 P1 550, P2 660 - 10; 102 P3 360; nota de crédito 103 P1 -110.
        [Fact]
        public void RankingCompraProductoCantidad()
        {
            var filas = Filas(Json(Correr("RankingCompraProductoCantidad")), "puesto", "codigo", "descripcion", "cantidad", "porcentaje");
            // The three quantities add up to 58: 30 / 58 gives 51.72, 20 / 58 gives 34.48 and 8 /
            // 58 gives 13.79.
            Assert.Equal(new[] { "1|P3|Producto Tres|30.00|51.72", "2|P2|Producto Dos|20.00|34.48", "3|P1|Producto Uno|8.00|13.79" }, filas);
        }

        [Fact]
        public void RankingCompraProductoTotal()
        {
            var filas = Filas(Json(Correr("RankingCompraProductoTotal")), "puesto", "codigo", "total", "porcentaje");
            // P2 is 660 − 10 = 650 and P1 is 550 − 110 = 440, for a total of 1450 with P3's 360,
            // so 650 / 1450 gives 44.83.
            Assert.Equal(new[] { "1|P2|650.00|44.83", "2|P1|440.00|30.34", "3|P3|360.00|24.83" }, filas);
        }

        [Fact]
        public void RankingCompraProveedorCantidad()
        {
            var filas = Filas(Json(Correr("RankingCompraProveedorCantidad")), "puesto", "ruc", "nombre", "cantidad", "porcentaje");
            // The shares use the same 58 units, split 30 and 28 between the two suppliers.
            Assert.Equal(new[] { "1|700-2|Proveedor Dos|30.00|51.72", "2|700-1|Proveedor Uno|28.00|48.28" }, filas);
        }

        [Fact]
        public void RankingCompraProveedorTotal()
        {
            var filas = Filas(Json(Correr("RankingCompraProveedorTotal")), "puesto", "proveedorId", "total", "porcentaje");
            // PR1's 1090 is P1 plus P2 (440 + 650), and 1090 / 1450 gives 75.17.
            Assert.Equal(new[] { "1|PR1|1090.00|75.17", "2|PR2|360.00|24.83" }, filas);
        }

        [Fact]
        public void RankingsDeCompra_TipoMonedaTopYFamilia()
        {
            // Tipo de comprobante 2: solo la 102.
            Assert.Equal(new[] { "P3|100.00" }, Filas(Json(Correr("RankingCompraProductoCantidad", filtros: f => f.tipoComprobante = 2)), "codigo", "porcentaje"));
            // En US solo la 104.
            Assert.Equal(new[] { "PR2|55.00" }, Filas(Json(Correr("RankingCompraProveedorTotal", filtros: f => f.moneda = "US")), "proveedorId", "total"));
            // A top of "1" keeps only the largest total.
            Assert.Equal(new[] { "P2|650.00" }, Filas(Json(Correr("RankingCompraProductoTotal", top: "1")), "codigo", "total"));
            // Family 1 holds P2 and P1, still ordered by quantity.
            Assert.Equal(new[] { "P2|20.00", "P1|8.00" }, Filas(Json(Correr("RankingCompraProductoCantidad", filtros: f => f.familia = "1")), "codigo", "cantidad"));
        }

        [Fact]
        public void ComprasVarios()
        {
            // Sin filtro de moneda (entra la 104 en US: P1 550 - 110 + 55); la 107 de las 16:00 del 29/02 queda fuera.
            var d = Json(Correr("ComprasVarios"));
            // Bebidas 1155 is Gaseosas 495 (550 − 110 + 55) plus Jugos 660.
            Assert.Equal(new[] { "1|Bebidas|1155.00", "2|Limpieza|360.00" }, Filas(d["familias"], "famId", "famDsp", "importe"));
            Assert.Equal(new[] { "Gaseosas|495.00", "Jugos|660.00", "Detergentes|360.00" }, Filas(d["grupos"], "gruDsp", "importe"));
            // Brands come ordered by amount, largest first.
            Assert.Equal(new[] { "2|660.00", "1|495.00", "3|360.00" }, Filas(d["marcas"], "marId", "importe"));
            // Una fecha imposible toma el límite por defecto (1900), que aquí da lo mismo.
            Assert.Equal(new[] { "1|Bebidas|1155.00", "2|Limpieza|360.00" }, Filas(Json(Correr("ComprasVarios", desde: "2024-13-40"))["familias"], "famId", "famDsp", "importe"));
        }
    }
}
