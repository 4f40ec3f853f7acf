using System;
using System.Data.SqlClient;
using System.IO;
using DravaVo.Helpers;
using Xunit;
using static DravaVo.Tests.BaseDatos;

namespace DravaVo.Tests
{
    /// <summary>Ventas contra costo promedio (dbo.fn_CostoPromedio), contra tests/data/costos.sql; solo el producto P1.</summary>
    public class ReportesCostoTests
    {
        private static object CorrerP1(string id) => Correr(id, filtros: f => { f.productoDesde = "P1"; f.productoHasta = "P1"; });

        [Fact]
        public void VentasVsCostoPorFactura()
        {
            // Costo del día: 10/01 50 (primera entrada); 25/01 y 05/02 58 (50 y 65 promediados); 15/02 67 (58 y 76).
            var filas = Filas(Json(CorrerP1("VentasVsCostoPorFactura")), "factura", "cantidad", "vtaneta", "costo", "diferencia", "porcentaje");
            Assert.Equal(new[]
            {
                "001-0001|5.00|454.55|250.00|204.55|1.82",
                "001-0004|1.00|90.91|58.00|32.91|1.57",
                "001-0005|2.00|1363.64|134.00|1229.64|10.18",
                "001-0008|1.00|90.91|58.00|32.91|1.57",
            }, filas);
        }

        [Fact]
        public void VentasVsCostoResumidoPorProducto()
        {
            var filas = Filas(Json(CorrerP1("VentasVsCostoResumidoPorProducto")), "proId", "cantidad", "vtaneta", "costo", "diferencia", "porcentaje");
            Assert.Equal(new[] { "P1|9.00|2000.01|500.00|1500.01|75.00" }, filas);
        }

        [Theory]
        [InlineData("1", "P1", "2024-01-01", 0)]    // sin movimientos
        [InlineData("1", "P1", "2024-01-10", 50)]   // la primera entrada con saldo 0 toma su costo; la salida FV no lo cambia
        [InlineData("1", "P1", "2024-01-20", 58)]   // 6 a 50 + 6 a 65 = 57,5, redondeado a 58
        [InlineData("1", "P1", "2024-02-11", 58)]   // TL no promedia; NV entra al promedio vigente
        [InlineData("1", "P1", "2024-02-12", 67)]   // 20 a 58 + 20 a 76
        [InlineData("3", "X1", "2024-01-05", 40)]   // CfgImpReg 6: el TD solo cuenta como primer movimiento
        [InlineData("3", "X1", "2024-01-06", 50)]   // CfgImpReg 6: la FC promedia 20 a 40 con 10 a 70
        [InlineData("4", "X1", "2024-01-05", 70)]   // sin CfgImpReg 6 el TD posterior promedia
        public void CostoPromedio_Reglas(string empresa, string producto, string fecha, decimal esperado)
        {
            var dsn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conexion.dsn");
            using var conn = new SqlConnection(DsnReader.BuildSqlConnectionString(DsnReader.Load(dsn)));
            conn.Open();
            CostoPromedioHelper.EnsureFnCostoPromedio(conn);

            using var cmd = new SqlCommand("SELECT dbo.fn_CostoPromedio(@e, @p, @f)", conn);
            cmd.Parameters.Add("@e", System.Data.SqlDbType.VarChar, 8).Value = empresa;
            cmd.Parameters.Add("@p", System.Data.SqlDbType.VarChar, 30).Value = producto;
            cmd.Parameters.Add("@f", System.Data.SqlDbType.Date).Value = DateTime.Parse(fecha);
            Assert.Equal(esperado, Convert.ToDecimal(cmd.ExecuteScalar()));
        }
    }
}
