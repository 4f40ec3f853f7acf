/*
 * Opens the whole form for each test through Ventana, with a lambda that edits the config JSON,
 * then waits until the page has drawn the expected report title. From there a test clicks page or
 * form buttons, answers the save dialog with Guardar and reads the message shown, or checks that
 * no dialog is left open. Exports are judged by their files: the PDF page box, and for images the
 * page size and the pixel rows compared with a capture of the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DravaVo.Tests
{
    /// <summary>
    /// Form1 entero bajo Xvfb: la página www/index.html en chromium (sustituto de WebView2), los reportes del
    /// sustituto de SQL Server, los mensajes y las exportaciones. Las ventanas van de a una (mismo directorio de trabajo).
    /// </summary>
    public class FormularioTests
    {
        // Título y filas de tabla dibujados en #report-root; null mientras no hay título.
        private const string Dibujado = @"(() => {
  const h = document.querySelector('#report-root h1');
  if (!h) return null;
  return { titulo: h.textContent,
           secciones: Array.from(document.querySelectorAll('#report-root h2')).map(x => x.textContent),
           filas: Array.from(document.querySelectorAll('#report-root tr')).map(r => Array.from(r.cells).map(c => c.textContent).join('|')) };
})()";

        /// <summary>
        /// The page script answers "null" while no h1 exists; a different title also gives null, so
        /// an earlier report cannot end the wait before the named one is drawn.
        /// </summary>
        private static JToken EsperarReporte(Ventana v, string titulo) =>
            Ventana.Esperar(() => v.Script(Dibujado) is string r && r != "null" && (string)JToken.Parse(r)["titulo"] == titulo ? JToken.Parse(r) : null);

        /// <summary>
        /// The GUID prefix keeps files from repeated runs apart.
        /// </summary>
        private static string Temporal(string nombre) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + nombre);

        /// <summary>
        /// A file that exists but is still empty does not count yet.
        /// </summary>
        private static void EsperarArchivo(string ruta) =>
            Ventana.Esperar(() => File.Exists(ruta) && new FileInfo(ruta).Length > 0 ? ruta : null);

        [Fact]
        public void Inicio_MuestraElReporteConfiguradoConElIdSinEspacios()
        {
            using var v = new Ventana(c => c["reporteId"] = "  VentasFechaResumidoPorFormaDeCobro ");

            var r = EsperarReporte(v, "Ventas por fecha, resumido por forma de cobro");

            // Percentages are per currency: 1400, 200 and 300 of 1900 give 73.68, 10.53 and 15.79,
            // while the only US row, 1500 of 1500, gives 100. The first cell is empty for rows in
            // the local currency.
            Assert.Equal(new[]
            {
                "moneda|forma|total|porcentaje", "|Efectivo|1400|73.68", "|Cheque|200|10.53", "|Tarjeta|300|15.79", "US|Transferencia|1500|100"
            }, r["filas"].Select(x => (string)x));
        }

        [Theory]
        [InlineData("json", "No se encontró el archivo JSON de config: ")]
        [InlineData("dsn", "Error al generar el reporte:\nNo se encontró el archivo DSN.\n\n")]
        [InlineData("id", "Error al generar el reporte:\nReporteId no registrado en Factory.")]
        [InlineData("html", "No se encontró el archivo HTML: ")]
        public void Inicio_CadaFaltanteTerminaEnSuMensajeSinCerrarElPrograma(string falta, string mensaje)
        {
            var index = Path.Combine(AppPaths.HtmlRootDir, "index.html");
            // The page is moved aside and restored in finally, so later tests still find it even
            // when an assertion fails.
            if (falta == "html") File.Move(index, index + ".aparte");
            try
            {
                // For "json" the editor is null, for "id" the report id becomes NoExiste, and for
                // "dsn" and "html" the id is assigned to itself, so the config stays unchanged.
                using var v = new Ventana(falta == "json" ? null : c => c["reporteId"] = falta == "id" ? "NoExiste" : c["reporteId"],
                    conDsn: falta != "dsn");

                Assert.StartsWith(mensaje, v.Mensaje());
                // The wait gives any late dialog a second to appear before the test checks that
                // none is open and the form is still visible.
                Thread.Sleep(1000);
                Assert.False(v.HayDialogo());
                Assert.True(v.EnUi(() => v.Form.Visible));
            }
            finally
            {
                if (falta == "html") File.Move(index + ".aparte", index);
            }
        }

        [Fact]
        public void BotonDePrueba_VuelveALeerLaConfiguracionYDibuja()
        {
            using var v = new Ventana(c => { });
            EsperarReporte(v, "Ventas por fecha, resumido por forma de cobro");

            // The file changes after startup, so the drawing below shows that the button reads the
            // config again.
            v.EscribirConfig(c => c["reporteId"] = "VentasVarios");
            v.EnUi(() => { ((Button)v.Form.Controls["btnProbarRanking"]).PerformClick(); return true; });

            var r = EsperarReporte(v, "Ventas por familia, grupo y marca");
            Assert.Equal(new[] { "familias", "grupos", "marcas" }, r["secciones"].Select(x => (string)x));
        }

        [Fact]
        public void ExportarPdf_ElBotonDeLaPaginaGuardaElPdfApaisado()
        {
            using var v = new Ventana(c => { });
            EsperarReporte(v, "Ventas por fecha, resumido por forma de cobro");
            var ruta = Temporal("reporte.pdf");

            // The first button in the page bar exports a PDF; Guardar answers the save dialog with
            // the temp path.
            v.Script("document.querySelectorAll('.barra button')[0].click()");
            v.Guardar(ruta);
            EsperarArchivo(ruta);

            // The pause lets the writer finish before the whole file is read.
            Thread.Sleep(500);
            var pdf = Encoding.ASCII.GetString(File.ReadAllBytes(ruta));
            Assert.StartsWith("%PDF-", pdf);
            // A4 apaisado: lo pide Form1 (orientación y @page) y chromium lo respeta.
            Assert.Matches(@"/MediaBox \[0 0 841\.9\d* 594\.9\d*\]", pdf);
            File.Delete(ruta);
        }

        [Fact]
        public void ExportarImagen_UnReporteLargoSeGuardaEnVariasImagenesNumeradas()
        {
            using var v = new Ventana(c => c["reporteId"] = "VentasGerencialDashboard");
            EsperarReporte(v, "Ventas: tablero gerencial");
            var ruta = Temporal("tablero.png");
            // The first image keeps the chosen name, and later pages get a three-digit suffix,
            // such as _002.
            var segunda = Path.Combine(Path.GetDirectoryName(ruta), Path.GetFileNameWithoutExtension(ruta) + "_002.png");

            v.Script("document.querySelectorAll('.barra button')[1].click()");
            v.Guardar(ruta);

            var mensaje = v.Mensaje();
            Assert.Matches(@"^Se guardaron \d+ imágenes \(páginas\) en:\n", mensaje);
            // In "Se guardaron N imágenes…" the count is the third word when the message is split
            // by spaces.
            var paginas = int.Parse(mensaje.Split(' ')[2]);
            Assert.True(paginas >= 2);
            using (var primera = new Bitmap(ruta))
            using (var siguiente = new Bitmap(segunda))
            {
                // Cada página entra en el área útil de un A4 apaisado (277 x 190 mm).
                Assert.Equal((int)Math.Round(primera.Width * 190.0 / 277.0), primera.Height);
                Assert.Equal(primera.Width, siguiente.Width);
                // La primera página muestra el título (texto oscuro arriba a la izquierda).
                Assert.True(Enumerable.Range(0, 40).Any(y => Enumerable.Range(0, 200).Any(x => primera.GetPixel(x, y).R < 80)));
            }
            var rutas = Enumerable.Range(1, paginas)
                .Select(i => i == 1 ? ruta : Path.Combine(Path.GetDirectoryName(ruta), $"{Path.GetFileNameWithoutExtension(ruta)}_{i:000}.png")).ToList();

            // Apiladas, las imágenes terminan como la página en modo exportación desplazada hasta su final
            // (la última fila de cobrosPorMedio), sin repetir filas de más arriba.
            var apiladas = rutas.SelectMany(r => { using var b = new Bitmap(r); return Filas(b); }).ToList();
            // The same export class is put on the page, which is then scrolled to its end, and the
            // pause lets the layout settle before the capture.
            v.Script("document.documentElement.classList.add('dravavo-export'); window.scrollTo(0, document.documentElement.scrollHeight)");
            Thread.Sleep(500);
            var web = v.Web;
            using var captura = new MemoryStream();
            // The capture is started on the UI thread through EnUi, and Wait blocks until the PNG
            // has been written to the stream.
            v.EnUi(() => web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, captura)).Wait();
            captura.Position = 0;
            List<string> final;
            using (var b = new Bitmap(captura)) final = Filas(b);
            // Hasta el borde inferior de #report-root en la captura (la página sigue unos píxeles de margen).
            var fondo = (int)Math.Ceiling(double.Parse(v.Script("document.getElementById('report-root').getBoundingClientRect().bottom"), CultureInfo.InvariantCulture));
            // The last 60 pixel rows of the stacked images are compared with the 60 rows just
            // above the bottom of #report-root in the capture.
            var cola = apiladas.Skip(apiladas.Count - 60).ToList();
            // More than five different rows means the tail is not blank background, which would
            // match by chance.
            Assert.True(cola.Distinct().Count() > 5);
            Assert.True(final.Skip(fondo - 60).Take(60).SequenceEqual(cola), "El final del reporte no está al pie de las imágenes.");
            rutas.ForEach(File.Delete);
        }

        // Cada fila de píxeles como texto, para comparar imágenes por filas.
        private static List<string> Filas(Bitmap b)
        {
            // Each pixel is read as 4 bytes; Stride can be larger than Width × 4, so each row is
            // taken from offset y × Stride for only Width × 4 bytes, leaving out the padding.
            var datos = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var bytes = new byte[datos.Stride * b.Height];
            Marshal.Copy(datos.Scan0, bytes, 0, bytes.Length);
            b.UnlockBits(datos);
            return Enumerable.Range(0, b.Height).Select(y => Convert.ToBase64String(bytes, y * datos.Stride, b.Width * 4)).ToList();
        }

        [Fact]
        public void MensajesDeLaPagina_SoloExportSinImportarMayusculasNiEspacios()
        {
            using var v = new Ventana(c => { });
            EsperarReporte(v, "Ventas por fecha, resumido por forma de cobro");

            // An object, a plain string and an export request with spaces and other letter case
            // are sent, and after Guardar(null) and a one-second wait no dialog may be left open.
            v.Script("chrome.webview.postMessage({ a: 1 }); chrome.webview.postMessage('hola'); chrome.webview.postMessage('  EXPORT:Image ')");

            v.Guardar(null);
            Thread.Sleep(1000);
            Assert.False(v.HayDialogo());
        }
    }
}
