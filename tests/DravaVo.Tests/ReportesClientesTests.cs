/*
 * Runs the customer, order and ratio reports through BaseDatos.Correr, by default for company 1
 * from January 1 to February 29, 2024. Each result is reduced to rows of chosen fields joined by
 * '|', with amounts shown to two decimals.
 */
using System.Linq;
using System;
using Xunit;
using static DravaVo.Tests.BaseDatos;

namespace DravaVo.Tests
{
    /// <summary>Clientes, pedidos y ratios, contra tests/data.</summary>
    public class ReportesClientesTests
    {
        [Fact]
        public void ClientesDiasSinComprar()
        {
            // Estos dos reportes leen las fechas como yyyyMMdd; los días se cuentan hasta hoy.
            var filas = Filas(Json(Correr("ClientesDiasSinComprar", desde: "20240101", hasta: "20240229")), "cliente", "diasSinComprar", "cantidadCompras", "totalComprado");
            // The expected counts depend on today's date, so they are computed when the test runs,
            // in the same way.
            int Dias(int mes, int dia) => (DateTime.Today - new DateTime(2024, mes, dia)).Days;
            // Rows come ordered from the earliest last purchase (Feb 5) to the latest (Feb 20),
            // that is, with the most days without buying first.
            Assert.Equal(new[]
            {
                $"Cliente Uno|{Dias(2, 5)}|3|1700.00", $"Cliente Tres|{Dias(2, 15)}|1|1500.00", $"Cliente Dos|{Dias(2, 20)}|3|650.00"
            }, filas);
        }

        [Fact]
        public void ClientesDiasSinComprar_SinFilasEsListaVacia()
        {
            // A company with no sales gives an empty JSON array, not null.
            Assert.Empty(Json(Correr("ClientesDiasSinComprar", empresa: "9")));
        }

        [Fact]
        public void ClientesFrecuenciaCompra()
        {
            // C1: del 10/01 al 05/02 son 26 días / 2 intervalos; C2: 41 / 2; C3 tiene una sola venta.
            var filas = Filas(Json(Correr("ClientesFrecuenciaCompra", desde: "20240101", hasta: "20240229")), "cliente", "cantidadVentas", "frecuenciaDias");
            // Cliente Dos shows 20, not 20.5, so the frequency drops the fraction; Cliente Tres
            // does not appear at all.
            Assert.Equal(new[] { "Cliente Uno|3|13", "Cliente Dos|3|20" }, filas);
        }

        [Fact]
        public void PedidosPorClientes()
        {
            // El 203 del 29/02 18:00 entra (hasta + 1 día); el 204 es en US.
            var filas = Filas(Json(Correr("PedidosPorClientes")), "contador", "codigo", "nombre", "total", "porcentaje", "monedaId");
            // Each percentage is taken from the 1000 total, so 700 gives 70.00; monedaId is empty
            // for the local currency.
            Assert.Equal(new[] { "1|C1|Cliente Uno|700.00|70.00|", "2|C2|Cliente Dos|300.00|30.00|" }, filas);
            var us = Filas(Json(Correr("PedidosPorClientes", filtros: f => f.moneda = "US")), "codigo", "total", "monedaId", "monedaNom");
            Assert.Equal(new[] { "C3|100.00|US|Dolares" }, us);
        }

        [Fact]
        public void PedidosPorProducto()
        {
            var d = Json(Correr("PedidosPorProducto"));
            // P2 leads with 400 of 1000, which is 40.00.
            Assert.Equal("P2|400.00|40.00", Filas(d, "codigo", "total", "porcentaje")[0]);
            // Family 2 holds only P3, so it alone makes up 100 percent.
            Assert.Equal(new[] { "P3|300.00|100.00" }, Filas(Json(Correr("PedidosPorProducto", filtros: f => f.familia = "2")), "codigo", "total", "porcentaje").ToArray());
            // A top of "1" keeps a single row.
            Assert.Single(Json(Correr("PedidosPorProducto", top: "1")));
        }

        [Fact]
        public void PedidosPorVendedor()
        {
            var filas = Filas(Json(Correr("PedidosPorVendedor")), "contador", "codigo", "nombre", "total", "porcentaje");
            Assert.Equal(new[] { "1|V1|Vendedor Uno|700.00|70.00", "2|V2|Vendedor Dos|300.00|30.00" }, filas);
            // Branch 02 holds only Vendedor Uno's 200.
            Assert.Equal(new[] { "V1|200.00" }, Filas(Json(Correr("PedidosPorVendedor", filtros: f => f.sucursal = "02")), "codigo", "total"));
        }

        [Fact]
        public void RatiosDashboard()
        {
            // AC 1200-200, PC 600-100 (acreedora), INV 300, PT 800, ACT 2000; el enlace 6 no tiene cuenta.
            var filas = Filas(Json(Correr("RatiosDashboard"))["items"], "Numero", "Concepto", "Valor", "FormulaVisual", "Importe01", "Importe02", "Importe03", "Categoria", "Estado");
            Assert.Equal(new[]
            {
                "1|Liquidez Corriente|200.00|Grupo 01 / Grupo 02|1000.00|500.00|0.00|liquidez|alto",
                "2|Prueba Ácida|140.00|AC - INV / PC|1000.00|300.00|500.00|liquidez|alto",
                "3|Endeudamiento|40.00|Grupo 01 / Grupo 02|800.00|2000.00|0.00|solvencia|bajo",
                "4|Rentabilidad|0.00|Grupo 01 / Grupo 02|0.00|500.00|0.00|rentabilidad|critico",
                "5|Margen|80.00|Grupo 01 / Grupo 02|800.00|1000.00|0.00|rentabilidad|medio",
            }, filas);
            // A blank company is rejected with an exception rather than an empty result.
            Assert.Throws<InvalidOperationException>(() => Correr("RatiosDashboard", empresa: " "));
        }
    }
}
