/*
 * Every test works in its own empty folder under the system temp path, created by the constructor
 * and deleted with its contents by Dispose. Escribir puts DSN files and scripts there, and the
 * folder is then passed to DsnReader.Load or to ReportResolve as its base directory. Most
 * assertions check exact values or the start of an error message, so changing a message or parsing
 * rule in the code under test breaks these tests on purpose.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DravaVo.Config;
using DravaVo.Reports;
using DravaVo.Runtime;
using Xunit;

namespace DravaVo.Tests
{
    /// <summary>
    /// Reglas del arranque que no necesitan base de datos: DSN, registro de reportes y resolución del script.
    /// </summary>
    public class ArranqueTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a new folder name; the "N"
        /// format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dravavo_" + Guid.NewGuid().ToString("N"));

        public ArranqueTests() => Directory.CreateDirectory(_dir);
        /// <summary>
        /// The delete is recursive, so it also removes subfolders such as Graficos.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        private string Escribir(string nombre, string texto)
        {
            var path = Path.Combine(_dir, nombre);
            // The name may hold a subfolder (Graficos/x.js); CreateDirectory makes it first and
            // does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, texto);
            return path;
        }

        [Fact]
        public void DsnReader_LeeSeccionesComentariosYUltimoValor()
        {
            var path = Escribir("conexion.dsn", string.Join("\n",
                "[ODBC]", "; comentario SERVER=otro", "driver=SQL Server", "Server=viejo", "SERVER = 127.0.0.1,14330",
                "Database=ERP", "UID=usuario", "PWD=a=b;c", "sin igual", "Trusted_Connection=No"));

            var cfg = DsnReader.Load(path);

            Assert.Equal("SQL Server", cfg.Driver);
            Assert.Equal("127.0.0.1,14330", cfg.Server);
            Assert.Equal("ERP", cfg.Database);
            Assert.Equal("usuario", cfg.Uid);
            Assert.Equal("a=b;c", cfg.Pwd);
            Assert.False(cfg.TrustedConnection);

            // El builder escapa la clave: el ';' no agrega palabras clave.
            var b = new SqlConnectionStringBuilder(DsnReader.BuildSqlConnectionString(cfg));
            Assert.Equal("127.0.0.1,14330", b.DataSource);
            Assert.Equal("ERP", b.InitialCatalog);
            Assert.Equal("a=b;c", b.Password);
            Assert.False(b.IntegratedSecurity);
        }

        [Theory]
        [InlineData("yes", true)]
        [InlineData("TRUE", true)]
        [InlineData("1", false)]
        public void DsnReader_TrustedConnectionSoloConYesOTrue(string valor, bool esperado)
        {
            // Only "yes" and "true" in any case turn the flag on; "1" leaves it off.
            var cfg = DsnReader.Load(Escribir("t.dsn", "SERVER=s\nDATABASE=d\nUID=u\nPWD=p\nTRUSTED_CONNECTION=" + valor));
            Assert.Equal(esperado, cfg.TrustedConnection);

            var b = new SqlConnectionStringBuilder(DsnReader.BuildSqlConnectionString(cfg));
            Assert.Equal(esperado, b.IntegratedSecurity);
            // With integrated security the built string carries no user, so the builder reports an
            // empty UserID; otherwise the UID "u" is passed through.
            Assert.Equal(esperado ? "" : "u", b.UserID);
        }

        [Fact]
        public void DsnReader_ArchivoFaltante()
        {
            var ex = Assert.Throws<FileNotFoundException>(() => DsnReader.Load(Path.Combine(_dir, "no.dsn")));
            // The whole message is compared, not just its start.
            Assert.Equal("No se encontró el archivo DSN", ex.Message);
        }

        [Fact]
        public void ReportFactory_RegistraLos22ReportesSinDistinguirMayusculas()
        {
            // The 22 ids the registry must hold, in no particular order.
            string[] ids =
            {
                "VentasFechaResumidoPorFormaDeCobro", "VentasFechaRanking", "VentasFechaResumidoPorMes",
                "RankingVentaCliente", "RankingVentaProducto", "RankingVentaRentabilidad", "RankingVentaVendedor",
                "RankingCompraProductoCantidad", "RankingCompraProductoTotal", "RankingCompraProveedorCantidad",
                "RankingCompraProveedorTotal", "VentasVarios", "ComprasVarios", "VentasVsCostoPorFactura",
                "VentasVsCostoResumidoPorProducto", "ClientesDiasSinComprar", "ClientesFrecuenciaCompra",
                "VentasGerencialDashboard", "PedidosPorClientes", "PedidosPorProducto", "PedidosPorVendedor", "RatiosDashboard"
            };

            // GetAllIds must return them sorted with a case-insensitive ordinal comparison, and
            // GetAll must follow that same order.
            Assert.Equal(ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase), ReportFactory.GetAllIds());
            Assert.Equal(ReportFactory.GetAllIds(), ReportFactory.GetAll().Select(x => x.reportId));
            // Assert.Same requires that both spellings return the very same report instance, not
            // two equal ones.
            Assert.Same(ReportFactory.Get("ratiosdashboard"), ReportFactory.Get("RatiosDashboard"));
            Assert.True(ReportFactory.Exists("VENTASVARIOS"));
            // A blank id is simply not registered for Exists, while Get("") throws
            // ArgumentException instead of the InvalidOperationException used for unknown ids.
            Assert.False(ReportFactory.Exists(" "));
            Assert.Contains("ComprasVarios -> DravaVo.Reports.ComprasVariosReport", ReportFactory.DebugDump());
        }

        [Fact]
        public void ReportFactory_IdDesconocidoListaLosRegistrados()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => ReportFactory.Get("NoExiste"));
            Assert.StartsWith("Reporte no Registrado: NoExiste", ex.Message);
            // After the unknown id, the message lists each registered id on its own line starting
            // with "- ".
            Assert.Contains("\n- VentasVarios", ex.Message);
            Assert.Throws<ArgumentException>(() => ReportFactory.Get(""));
        }

        [Theory]
        [InlineData(" ", "Scripts", "JSON inválido: 'reporteId' viene vacío.")]
        [InlineData("VentasVarios", " ", "JSON inválido: 'scriptsFolder' viene vacío.")]
        [InlineData("NoExiste", "Scripts", "ReporteId no registrado en Factory.")]
        public void ReportResolve_ConfigInvalida(string reporteId, string carpeta, string mensaje)
        {
            var cfg = new ReporteConfig { reporteId = reporteId, scriptsFolder = carpeta };
            // StartsWith because each message goes on with more detail after its first sentence.
            var ex = Assert.Throws<InvalidOperationException>(() => ReportResolve.ResolveOrThrow(cfg, _dir));
            Assert.StartsWith(mensaje, ex.Message);
        }

        [Fact]
        public void ReportResolve_ScriptFaltanteListaLosJsDeLaCarpeta()
        {
            // Only another report's script exists, so the error must list it as the one .js found
            // in the folder.
            Escribir(Path.Combine("Graficos", "ComprasVarios.js"), "");
            // The spaces around the id are trimmed before the script name (VentasVarios.js) is
            // built, as the ReportId checked below shows.
            var cfg = new ReporteConfig { reporteId = " VentasVarios ", scriptsFolder = "Graficos" };

            var ex = Assert.Throws<InvalidOperationException>(() => ReportResolve.ResolveOrThrow(cfg, _dir));
            Assert.StartsWith("No se encontró el JS esperado para el reporte.", ex.Message);
            Assert.Contains("JS encontrados en esa carpeta:\n- ComprasVarios.js", ex.Message);

            // Once the expected script is written, the same config resolves without an error.
            Escribir(Path.Combine("Graficos", "VentasVarios.js"), "");
            var r = ReportResolve.ResolveOrThrow(cfg, _dir);
            Assert.Equal("VentasVarios", r.ReportId);
            Assert.True(r.JsExists);
            Assert.Contains("JS existe: True", ReportResolve.DebugConfigAndFactory(cfg, _dir));
        }
    }
}
