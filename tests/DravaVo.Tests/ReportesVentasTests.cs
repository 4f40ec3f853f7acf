using Xunit;
using static DravaVo.Tests.BaseDatos;

namespace DravaVo.Tests
{
    /// <summary>Reportes de ventas por fecha, contra tests/data/ventas.sql.</summary>
    public class ReportesVentasTests
    {
        [Fact]
        public void VentasFechaResumidoPorFormaDeCobro()
        {
            // Facturas contado 1, 2, 3 (dos filas de cobro) y 5 (US); la 9 es a crédito, la 4 nota de crédito.
            var filas = Filas(Json(Correr("VentasFechaResumidoPorFormaDeCobro")), "moneda", "forma", "total", "porcentaje");
            Assert.Equal(new[] { "|Efectivo|1400.00|73.68", "|Cheque|200.00|10.53", "|Tarjeta|300.00|15.79", "US|Transferencia|1500.00|100.00" }, filas);
        }

        [Fact]
        public void VentasFechaRanking()
        {
            var filas = Filas(Json(Correr("VentasFechaRanking")), "ranking", "diaKey", "diaNom", "facturaDesde", "facturaHasta", "totalDia", "porcentaje");
            Assert.Equal(new[]
            {
                "1|20240110|10/01/2024|001-0001|001-0002|1300.00|57.78",
                "2|20240120|20/01/2024|001-0003|001-0003|600.00|26.67",
                "3|20240220|20/02/2024|001-0009|001-0009|250.00|11.11",
                "4|20240215|15/02/2024|001-0005|001-0005|200.00|8.89",
                "5|20240205|05/02/2024|001-0004|001-0004|-100.00|-4.44",
            }, filas);
        }
    }
}
