using System.Linq;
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
    

        [Fact]
        public void VentasFechaResumidoPorMes()
        {
            // Enero: facturas 1, 2 y 3; febrero: nota de crédito 4 (-100), la 5 en US por su importe ME (200) y la 9.
            var filas = Filas(Json(Correr("VentasFechaResumidoPorMes")), "contador", "mesKey", "mesNom", "facturaDesde", "facturaHasta", "totalMes", "porcentaje");
            Assert.Equal(new[] { "1|202401|Enero|001-0001|001-0003|1900.00|84.44", "2|202402|Febrero|001-0004|001-0009|350.00|15.56" }, filas);
        }

        [Fact]
        public void RankingVentaCliente()
        {
            // Suma de precios unitarios por cliente, la nota de crédito 4 resta: C3 750; C1 100+50+50-100; C2 20+50.
            var filas = Filas(Json(Correr("RankingVentaCliente")), "contador", "cliId", "cliNom", "cantidad", "porcentaje");
            Assert.Equal(new[] { "1|C3|Cliente Tres|750.00|81.52", "2|C1|Cliente Uno|100.00|10.87", "3|C2|Cliente Dos|70.00|7.61" }, filas);
        }

        [Fact]
        public void RankingVentaProducto()
        {
            // Cantidades con la nota de crédito restando: P1 5 - 1 + 2.
            var filas = Filas(Json(Correr("RankingVentaProducto")), "contador", "proId", "cantidad", "porcentaje");
            Assert.Equal(new[] { "1|P2|27.00|56.25", "2|P3|15.00|31.25", "3|P1|6.00|12.50" }, filas);
        }

        [Fact]
        public void RankingVentaRentabilidad()
        {
            // Importe sin IVA; costo = ProCosPro x cantidad (P1 60 x 8, P2 30 x 27, P3 12 x 15).
            var filas = Filas(Json(Correr("RankingVentaRentabilidad")), "contador", "proId", "importe", "costo", "rentabilidad", "porcentaje");
            Assert.Equal(new[] { "1|P1|1909.10|480.00|1429.00|73.70", "2|P2|1227.27|810.00|417.00|21.52", "3|P3|272.73|180.00|93.00|4.78" }, filas);
        }

        [Fact]
        public void RankingVentaVendedor()
        {
            // Sin IVA; la nota de crédito 4 (V1) resta y la anulada 8 (V1) no suma.
            var filas = Filas(Json(Correr("RankingVentaVendedor")), "contador", "venId", "cantidad", "porcentaje");
            Assert.Equal(new[] { "1|V2|1863.64|57.75", "2|V1|1363.64|42.25" }, filas);
        }

        [Fact]
        public void RankingsDeVenta_TopYFiltros()
        {
            // Top 2 recorta y el porcentaje se calcula sobre lo mostrado.
            Assert.Equal(new[] { "C3|88.24", "C1|11.76" }, Filas(Json(Correr("RankingVentaCliente", top: "2")), "cliId", "porcentaje"));
            // "Todos" y vacío no filtran; un vendedor o una familia sí.
            Assert.Equal(3, Json(Correr("RankingVentaProducto", filtros: f => { f.vendedor = "Todos"; f.sucursal = ""; })).Count());
            Assert.Equal(new[] { "P3|15.00" }, Filas(Json(Correr("RankingVentaProducto", filtros: f => f.familia = "2")), "proId", "cantidad"));
            Assert.Equal(new[] { "V1|100.00" }, Filas(Json(Correr("RankingVentaVendedor", filtros: f => f.vendedor = "V1")), "venId", "porcentaje"));
            // Hasta el 20/01: fuera la 3 (00:00 del 20 sí entra), la 4, la 5 y la 9.
            Assert.Equal(new[] { "C1|150.00", "C2|20.00" }, Filas(Json(Correr("RankingVentaCliente", desde: "2024-01-01", hasta: "2024-01-19")), "cliId", "cantidad"));
            // Una fecha imposible toma el límite por defecto: entra la 6 de marzo (P3 + 5).
            Assert.Equal(new[] { "P2|27.00", "P3|20.00", "P1|6.00" }, Filas(Json(Correr("RankingVentaProducto", hasta: "2024-02-30")), "proId", "cantidad"));
        }

        [Fact]
        public void VentasPorFecha_TopMonedaYLimiteDeFechas()
        {
            Assert.Equal(new[] { "20240110", "20240120" }, Filas(Json(Correr("VentasFechaRanking", top: "2")), "diaKey"));
            Assert.Equal(new[] { "US|Transferencia|1500.00" }, Filas(Json(Correr("VentasFechaResumidoPorFormaDeCobro", filtros: f => f.moneda = "US")), "moneda", "forma", "total"));
            // La fecha hasta incluye todo el día: la factura 2 de las 15:00 del 10/01 entra.
            Assert.Equal(new[] { "202401|1300.00" }, Filas(Json(Correr("VentasFechaResumidoPorMes", desde: "2024-01-10", hasta: "2024-01-10")), "mesKey", "totalMes"));
        }

        [Fact]
        public void VentasVarios()
        {
            // Importe con IVA; la nota de crédito resta (P1: 500 - 100 + 1500). Fecha hasta 29/02 00:00.
            var d = Json(Correr("VentasVarios"));
            Assert.Equal(new[] { "1|Bebidas|3250.00", "2|Limpieza|300.00" }, Filas(d["familias"], "famId", "famDsp", "importe"));
            Assert.Equal(new[] { "Gaseosas|1900.00", "Jugos|1350.00", "Detergentes|300.00" }, Filas(d["grupos"], "gruDsp", "importe"));
            Assert.Equal(new[] { "1|Marca A|1900.00", "2|Marca B|1350.00", "3|Marca C|300.00" }, Filas(d["marcas"], "marId", "marDsp", "importe"));
            Assert.Equal(new[] { "Jugos|1350.00" }, Filas(Json(Correr("VentasVarios", filtros: f => f.grupo = "2"))["grupos"], "gruDsp", "importe"));
            // Una fecha imposible toma el límite por defecto (1900): entra la 10 de diciembre (P3 + 400).
            Assert.Equal(new[] { "1|Bebidas|3250.00", "2|Limpieza|700.00" }, Filas(Json(Correr("VentasVarios", desde: "2024-13-40"))["familias"], "famId", "famDsp", "importe"));
        }

        [Fact]
        public void VentasGerencialDashboard()
        {
            // Moneda local: facturas 1, 2, 3, 8, la nota 4 y la 9; la 5 (US) queda fuera.
            var d = Json(Correr("VentasGerencialDashboard"));
            Assert.Equal("2150.00|6|358.33", string.Join("|", d["kpis"]["ventasNeto"], d["kpis"]["cantidadComprobantes"], d["kpis"]["ticketPromedio"]));
            Assert.Equal(new[] { "20240110|1300.00", "20240120|600.00", "20240125|100.00", "20240205|-100.00", "20240220|250.00" }, Filas(d["serie"], "periodoKey", "total"));
            Assert.Equal(new[] { "P2|1350.00|62.79", "P1|500.00|23.26", "P3|300.00|13.95" }, Filas(d["rankingProductos"], "codigo", "total", "porcentaje"));
            Assert.Equal(new[] { "V1|1600.00|74.42", "V2|550.00|25.58" }, Filas(d["rankingVendedores"], "codigo", "total", "porcentaje"));
            // Cobros de las facturas 1, 2, 3 y 9: el porcentaje es sobre los cuatro medios; el neto, contra esa base.
            Assert.Equal(new[] { "NET|2150.00|100.00", "EFE|1650.00|76.74", "TAR|300.00|13.95", "CHQ|200.00|9.30", "TRF|0.00|0.00" }, Filas(d["cobrosPorMedio"], "codigo", "total", "porcentaje"));
            Assert.Equal("", d["monedaNom"].ToString());

            // En US solo la factura 5 (importe ME 2 x 100); top 1 recorta los rankings.
            var us = Json(Correr("VentasGerencialDashboard", top: "1", filtros: f => f.moneda = "US"));
            Assert.Equal("200.00", us["kpis"]["ventasNeto"].ToString());
            Assert.Equal("Dolares", us["kpis"]["monedaNom"].ToString());
            Assert.Equal(new[] { "P1|200.00" }, Filas(us["rankingProductos"], "codigo", "total"));
        }
    }
}
