/*
 * Hosts a WebView2 page that renders management dashboards. A report config is read from a JSON
 * file and resolved, then run against SQL Server on a pool thread by a report factory; the config
 * and the result are pushed into the page through window.loadReport. The constructor starts
 * WebView2 initialization and hooks Load separately, so data can be ready before the page is. When
 * that happens, _htmlReady keeps the data waiting until NavigationCompleted sends it. The page
 * requests exports by posting export:pdf or export:image. Both export paths temporarily inject CSS
 * and inline-style changes into #report-root, measure or capture it, and then restore the DOM.
 */
using System;
using System.IO;


using System.Data.SqlClient;

using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DravaVo.Config;
using DravaVo.Reports;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Drawing;
using System.Drawing.Imaging;
using Color = System.Drawing.Color;




namespace DravaVo
{
    public partial class Form1 : Form
    {
        private const string ConfigRoot = @"C:\dorrolor\dashboard";

        /// <summary>
        /// Last config passed to MostrarReporteAsync. It is set before the run starts, so it can
        /// describe a report whose data has not arrived yet. Its reporteId also names export files.
        /// </summary>
        private ReporteConfig _currentConfig;
        /// <summary>
        /// Result of the latest finished factory run. TrySendReportToJsAsync sends nothing while it
        /// is null.
        /// </summary>
        private object _currentData;           // object para que funcione con CompletoRow, List<X>, etc.

        /// <summary>
        /// Set once the page has navigated successfully. Until then, report data stays in the
        /// fields and is sent from NavigationCompleted.
        /// </summary>
        private bool _htmlReady;
        /// <summary>
        /// Static, so the DSN file is read once per process and the result is shared by every form
        /// instance. Later edits to the file are not picked up.
        /// </summary>
        private static string _cachedConnectionString;

        // Anti-loop / dedupe
        private string _lastSentPayloadKey;
        /// <summary>
        /// Token source of the current report run. Each new run cancels and replaces it, so an
        /// older run that finishes late cannot overwrite newer data.
        /// </summary>
        private CancellationTokenSource _runCts;

        public Form1()
        {
            InitializeComponent();

            WindowState = FormWindowState.Maximized;
            webView21.Dock = DockStyle.Fill;

            // Skipped in the designer, where WebView2 initialization and config file loading would
            // otherwise run inside the designer host.
            if (!IsInDesignMode())
            {
                // Started without awaiting because it is async void, so Form1_Load may run before
                // the page exists; TrySendReportToJsAsync and ShowLoaderAsync both tolerate that.
                InitializeWebView2();
                Load += Form1_Load;
            }
        }


        /// <summary>
        /// True when either the license usage mode reports design time or the current process is
        /// the designer host named devenv.
        /// </summary>
        private bool IsInDesignMode()
        {
            // Soluciona el problema cuando está en modalidad "Diseño de Formulario" de Visual Studio
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime
                || Process.GetCurrentProcess().ProcessName == "devenv";
        }

        // Click Load
        // Lee el JSON en C:\dorrolor\dashboard\reporte_siga.json y muestra el reporte.
        private async void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                var jsonPath = AppPaths.JsonConfigPath;

                if (!File.Exists(jsonPath))
                {
                    MessageBox.Show(
                        "No se encontró el archivo JSON de config: " + jsonPath,
                        "ERROR",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                var json = File.ReadAllText(jsonPath);
                // A JSON literal null yields a null config, which MostrarReporteAsync reports with
                // its own message.
                var config = JsonConvert.DeserializeObject<ReporteConfig>(json);

                // Errors from reading and parsing land in the catch below; errors during the run
                // itself are handled inside MostrarReporteAsync.
                await MostrarReporteAsync(config);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error en Form1_Load:\n" + ex.Message,
                    "ERROR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }


        private async void InitializeWebView2()
        {
            try
            {
                // Creates the browser environment. CoreWebView2 stays null until this completes,
                // which is why the other methods check it before scripting.
                await webView21.EnsureCoreWebView2Async();

                var core = webView21.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;                 // Deshabilita clic derechos de inspeccion
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;   // Deshabilita el F12(Devltool) - F5(Refresh)
                core.Settings.AreDefaultContextMenusEnabled = false;      // Deshabilita los clic derecho del navegador WebView2
                // Handlers are attached before CargarHtmlGlobal sets Source, so the first
                // NavigationCompleted is not missed.
                core.NavigationCompleted += CoreWebView2_NavigationCompleted;
                core.WebMessageReceived += CoreWebView2_WebMessageReceived;

                CargarHtmlGlobal();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al inicializar WebView2:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }



        /// <summary>
        /// Navigates to index.html under the HTML root. Setting Source to a file Uri loads the page
        /// and later raises NavigationCompleted.
        /// </summary>
        private void CargarHtmlGlobal()
        {
            var indexPath = Path.Combine(AppPaths.HtmlRootDir, "index.html");

            if (!File.Exists(indexPath))
            {
                MessageBox.Show("No se encontró el archivo HTML: " + indexPath,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            webView21.Source = new Uri(indexPath);
        }

        private async void CoreWebView2_NavigationCompleted(
            object sender,
            CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed navigation leaves _htmlReady false, so no report data is pushed to the page
            // afterwards.
            if (!e.IsSuccess)
            {
                MessageBox.Show(
                    $"Error al navegar en WebView2. Código: {e.WebErrorStatus}",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            _htmlReady = true;
            // With force false, this sends data that arrived before the page loaded, but it skips
            // a payload identical to the one already sent.
            await TrySendReportToJsAsync(force: false);
        }

        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var msg = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(msg)) return;

            // Trimmed and lowercased, so " Export:PDF " matches too; any other message is ignored.
            msg = msg.Trim().ToLowerInvariant();

            if (msg == "export:pdf")
                await ExportCurrentReportToPdfAsync();
            else if (msg == "export:image")
                await ExportCurrentDashboardToImageAsync();
        }

        // Muestra un reporte desde código (RANKING SIGA u otro).
        public void MostrarReporte(ReporteConfig config)
        {
            // Fire-and-forget wrapper. MostrarReporteAsync shows its own dialogs for errors raised
            // inside its try, so the discarded task is not where those errors surface.
            _ = MostrarReporteAsync(config);
        }

        /// <summary>
        /// Runs one report end to end: shows the loader, resolves the config against the Scripts
        /// folder, queries on a pool thread, then sends the result to the page. A null config only
        /// shows a message and leaves earlier state untouched.
        /// </summary>
        public async Task MostrarReporteAsync(ReporteConfig config)
        {
            if (config == null)
            {
                MessageBox.Show("La configuración del reporte es nula.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // ✅ corta cualquier ejecución anterior (evita carreras / loops)
            _currentConfig = config;
            // Cancels the previous run's token before disposing it. The previous Task.Run checks
            // that token before opening a connection, and this method checks it again after the
            // run, so stale results are dropped.
            _runCts?.Cancel();
            _runCts?.Dispose();
            _runCts = new CancellationTokenSource();
            var ct = _runCts.Token;

            try
            {
                // Replaces the #report-root content with a loading panel while the query runs.
                await ShowLoaderAsync("Procesando reporte...");

                // ✅ carpeta Scripts
                var scriptsDir = Path.Combine(AppPaths.HtmlRootDir, "Scripts");

                // ✅ Resuelve y valida (si falta algo, lanza error claro)
                var resolucion = Runtime.ReportResolve.ResolveOrThrow(config, scriptsDir, true);

                // ✅ ejecuta SQL/Factory en segundo plano con cancelación
                var result = await Task.Run(() =>
                {
                    // This is the only checkpoint inside the worker. The token is not passed to
                    // factory.Run, so once the factory starts it runs to completion.
                    ct.ThrowIfCancellationRequested();

                    // A new connection is made per run and disposed by the using when the lambda
                    // returns, so the returned result is used after its connection has closed.
                    using var conn = CreateConnection();
                    conn.Open();

                    // The factory is selected by the report id the resolver produced, not directly
                    // from the raw config.
                    var factory = Reports.ReportFactory.Get(resolucion.ReportId);
                    return factory.Run(conn, config);
                }, ct);

                // If a newer run started while this one was querying, its result is dropped here
                // without touching _currentData.
                if (ct.IsCancellationRequested) return;

                _currentData = result;
                // force true, so a re-run that yields the same payload is still rendered and
                // replaces the loader shown above.
                await TrySendReportToJsAsync(force: true);
            }
            catch (OperationCanceledException)
            {
                // Cancelado (doble ejecución) - no mostrar error
            }
            catch (Exception ex)
            {
                try
                {
                    var scriptsDir = Path.Combine(AppPaths.HtmlRootDir, "Scripts");
                    // Builds extra diagnostics for the dialog. If this throws too, the inner catch
                    // falls back to the plain error text.
                    var debug = Runtime.ReportResolve.DebugConfigAndFactory(config, scriptsDir);

                    MessageBox.Show(
                        "Error al generar el reporte:\n" + ex.Message + "\n\n" + debug,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                catch
                {
                    MessageBox.Show(
                        "Error al generar el reporte:\n" + ex.Message,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        private SqlConnection CreateConnection()
        {
            // A null or empty cache triggers one read of the DSN file. Because this runs inside
            // Task.Run, a FileNotFoundException surfaces in MostrarReporteAsync's error dialog.
            if (string.IsNullOrEmpty(_cachedConnectionString))
            {
                var dsnPath = AppPaths.DsnPath;
                if (!File.Exists(dsnPath))
                    throw new FileNotFoundException("No se encontró el archivo DSN.", dsnPath);

                var cfg = DsnReader.Load(dsnPath);
                _cachedConnectionString = DsnReader.BuildSqlConnectionString(cfg);
            }

            // Returns an unopened connection; the caller opens it and disposes it.
            return new SqlConnection(_cachedConnectionString);
        }


        /// <summary>
        /// Pushes the current config and data into the page by calling window.loadReport, unless
        /// the same payload was already sent.
        /// </summary>
        private async Task TrySendReportToJsAsync(bool force = false)
        {
            // Returns silently until the page is loaded, both config and data exist, and WebView2
            // is initialized. The next call, after NavigationCompleted or after a finished run,
            // retries.
            if (!_htmlReady) return;
            if (_currentConfig == null || _currentData == null) return;
            if (webView21.CoreWebView2 == null) return;

            // Serializar
            var configJson = JsonConvert.SerializeObject(_currentConfig);
            var dataJson = JsonConvert.SerializeObject(_currentData);

            // ✅ Key compacta (evita strings gigantes)
            var payloadKey = ComputeSha256(
                $"{_currentConfig.reporteId}|{configJson.Length}|{dataJson.Length}|{configJson}|{dataJson}");

            // ✅ Evita reenviar el mismo payload (evita loop / duplicados)
            if (!force && payloadKey == _lastSentPayloadKey)
                return;

            // The key is the SHA-256 hex digest of the id, both lengths and both JSON texts, so
            // only a 64-character string is kept between calls. It is updated even when force
            // bypasses the comparison.
            _lastSentPayloadKey = payloadKey;

            // The loader is drawn only after the duplicate check, so a skipped send leaves the
            // current render untouched.
            await ShowLoaderAsync("Renderizando...");

            // ✅ CLAVE: encodear literales JS con Json.NET (evita '\N' y problemas con comillas)
            var jsConfig = JsonConvert.SerializeObject(configJson);
            // Each JSON text is serialized again as a JSON string literal, which is also a valid
            // JS string literal. window.loadReport therefore receives two strings holding JSON
            // text, not objects. For example, {"a":1} becomes "{\"a\":1}".
            var jsData = JsonConvert.SerializeObject(dataJson);

            var script = $"window.loadReport({jsConfig}, {jsData});";

            try
            {
                await webView21.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al enviar datos al HTML (JS):\n" + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private async Task ShowLoaderAsync(string text)
        {
            // No-op while WebView2 is not initialized, which is the case when Form1_Load runs
            // first.
            if (webView21.CoreWebView2 == null) return;

            // Escapes backslashes first and then single quotes, so the text stays inside the
            // single-quoted JS string below. Null becomes a default label.
            var safe = (text ?? "Cargando...").Replace("\\", "\\\\").Replace("'", "\\'");

            var js = $@"
(function(){{
  var r = document.getElementById('report-root');
  if(!r) return;
  r.innerHTML =
    '<div style=""min-height:50vh;display:flex;align-items:center;justify-content:center;font-family:Segoe UI,Arial,sans-serif;color:#6b7280;"">' +
    '<div style=""padding:14px 18px;border:1px solid #e5e7eb;border-radius:12px;background:#fff;box-shadow:0 6px 18px rgba(15,23,42,.04);"">' +
    '<div style=""font-weight:600;margin-bottom:6px;color:#111827;"">DravaVo</div>' +
    '<div style=""font-size:12px;"">{safe}</div>' +
    '</div></div>';
}})();";

            // Script errors are ignored so the loader can never interrupt a report run.
            try { await webView21.CoreWebView2.ExecuteScriptAsync(js); } catch { }
        }

        /// <summary>
        /// Returns the lowercase hex of the SHA-256 digest of the UTF-8 bytes, always 64
        /// characters. Null input is hashed as the empty string.
        /// </summary>
        private static string ComputeSha256(string input)
        {
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(input ?? "");
            var hash = sha.ComputeHash(bytes);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Exporta el reporte actual a PDF, generado a partir del DOM de #report-root en el WebView.
        /// Flujo: expandir scrolls/max-h (NO inputs) -> CSS print -> PrintToPdf -> fallback stitching (QuestPDF).
        /// </summary>
        private async Task ExportCurrentReportToPdfAsync()
        {
            if (webView21.CoreWebView2 == null || !_htmlReady)
            {
                MessageBox.Show("El visor web aún no está listo para exportar.",
                    "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The default name is the report id, or reporte when no config exists, followed by a
            // yyyyMMdd_HHmm timestamp.
            using var dialog = new SaveFileDialog
            {
                Filter = "Archivo PDF|*.pdf",
                FileName = $"{_currentConfig?.reporteId ?? "reporte"}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            var path = dialog.FileName;

            // ✅ Estado original para poder restaurar después (sin dejar el DOM transformado)
            bool unwrapEnabled = false;

            try
            {
                // 1) Espera 1 frame & sincroniza render
                await WaitForRenderTickAsync();

                // 2) Detecta orientación (landscape si excede viewport)
                bool isLandscape = await ShouldUseLandscapeAsync(defaultLandscape: true);

                // 3) Expande SOLO contenedores con scroll interno / max-height (NO inputs/textarea/select)
                await ToggleUnwrapScrollableAsync(enable: true);
                // Set only after the unwrap script ran, so finally restores exactly when changes
                // may have been made.
                unwrapEnabled = true;

                await WaitForRenderTickAsync();

                // 4) Asegura CSS @page para print (sin sticky headers)
                await EnsurePrintCssAsync(isLandscape);

                // 5) PRINT nativo a PDF (robusto)
                var ok = await TryPrintToPdfAsync(path, isLandscape);

                // PrintToPdfAsync returning false or throwing both lead to the image-stitching
                // fallback, which writes to the same path.
                if (ok)
                {
                    OpenFile(path);
                    return;
                }

                // 6) Fallback: stitching PNG + QuestPDF (PDF por páginas)
                await ExportDashboardToPdfByStitchingAsync(path, isLandscape);
                OpenFile(path);//Abre el archivo de manera automatica
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al exportar a PDF:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 7) Restaura el DOM para no afectar filtros ni el resto de la app
                if (unwrapEnabled)
                {
                    // The stitching fallback runs its own unwrap and restore. If it ran, its
                    // restore has already cleared the markers and this call finds nothing to undo.
                    // The print style element stays in the page but applies only to print media.
                    try { await ToggleUnwrapScrollableAsync(enable: false); } catch { }
                }
            }
        }

        // =========================
        // PRINT -> PDF (WebView2)
        // =========================
        private async Task<bool> TryPrintToPdfAsync(string path, bool landscape)
        {
            try
            {
                // Print settings are created from the page's own environment, fresh for each
                // export.
                var settings = webView21.CoreWebView2.Environment.CreatePrintSettings();

                settings.ShouldPrintBackgrounds = true;        // ✅ conservar backgrounds y gradientes
                settings.ShouldPrintHeaderAndFooter = false;
                settings.ShouldPrintSelectionOnly = false;

                // ✅ Tip: 0.92 suele “encaja” mejor el ancho (evita corte final de tablas)
                settings.ScaleFactor = 0.92;

                settings.Orientation = landscape
                    ? CoreWebView2PrintOrientation.Landscape
                    : CoreWebView2PrintOrientation.Portrait;

                // Returns the success flag from WebView2; any exception is also turned into false.
                return await webView21.CoreWebView2.PrintToPdfAsync(path, settings);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Injects print-only CSS that sets A4 pages with 8 mm margins, hides everything outside
        /// #report-root along with its controls, and lets cards break across pages.
        /// </summary>
        private async Task EnsurePrintCssAsync(bool landscape)
        {
            var pageSize = landscape ? "A4 landscape" : "A4 portrait";

            var css = $@"
@media print {{
  @page {{ size: {pageSize}; margin: 8mm; }}

  html, body {{ background: #fff !important; }}
  body {{
    -webkit-print-color-adjust: exact !important;
    print-color-adjust: exact !important;
  }}

  /* Imprimir SOLO el dashboard */
  body > *:not(#report-root) {{ display: none !important; }}
  #report-root {{ margin: 0 !important; padding: 0 !important; }}
  #report-root * {{ box-shadow: none !important; }}

  /* 🚫 Ocultar controles */
  #report-root input,
  #report-root button,
  #report-root select,
  #report-root textarea,
  #report-root .no-print,
  #report-root .rv-toolbar,
  #report-root .toolbar,
  #report-root .actions,
  #report-root .filters,
  #report-root [data-no-print=""true""] {{
    display: none !important;
  }}

  /* 🚫 Ocultar bloque de buscador completo (si el motor soporta :has) */
  #report-root :is(div,section,header,form):has(input[placeholder*=""RUC""]),
  #report-root :is(div,section,header,form):has(input[placeholder*=""ruc""]),
  #report-root :is(div,section,header,form):has(input[type=""search""]) {{
    display: none !important;
  }}

  /* ✅ CLAVE: permitir cortes (evita página 1 vacía) */
  .rv-card, .vvc-card, [class*='card'], [class*='Card'] {{
    break-inside: auto !important;
    page-break-inside: auto !important;
  }}
}}";

            // Escapar backtick y backslash para string JS
            css = css.Replace("\\", "\\\\").Replace("`", "\\`");

            // The CSS is placed inside a JS template literal, hence the backslash and backtick
            // escaping above. A single style element with a fixed id is reused, so repeated
            // exports replace its text instead of stacking rules.
            string js = $@"
(function(){{
  var id = 'dravavo-print-css';
  var s = document.getElementById(id);
  if(!s) {{
    s = document.createElement('style');
    s.id = id;
    document.head.appendChild(s);
  }}
  s.textContent = `{css}`;
}})();";

            // The rules sit inside @media print, so the element has no effect on screen and is
            // left in place after the export.
            await webView21.CoreWebView2.ExecuteScriptAsync(js);
        }

        /// <summary>
        /// Width alone decides. If #report-root is more than 15% wider than the window the result
        /// is true, otherwise the default. Example: a 1000 px viewport and 1200 px of content
        /// exceed 1150, so true. It returns false only when defaultLandscape is false, and both
        /// callers pass true.
        /// </summary>
        private async Task<bool> ShouldUseLandscapeAsync(bool defaultLandscape)
        {
            try
            {
                var metricsJson = await webView21.CoreWebView2.ExecuteScriptAsync(@"
(() => {
  const el = document.getElementById('report-root');
  if(!el) return null;
  const w = Math.max(el.scrollWidth, el.getBoundingClientRect().width);
  const h = Math.max(el.scrollHeight, el.getBoundingClientRect().height);
  return { w, h, vw: window.innerWidth, vh: window.innerHeight };
})();");

                // ExecuteScriptAsync returns the JSON text of the script's result, so a missing
                // #report-root arrives as the string null.
                if (string.IsNullOrWhiteSpace(metricsJson) || metricsJson == "null")
                    return defaultLandscape;

                var m = JsonConvert.DeserializeObject<ReportMetrics>(metricsJson);
                if (m == null) return defaultLandscape;

                // Si el contenido es mucho más ancho que el viewport => landscape
                if (m.w > (m.vw * 1.15))
                    return true;

                return defaultLandscape;
            }
            catch
            {
                return defaultLandscape;
            }
        }

        /// <summary>
        /// Runs a script whose promise resolves after two animation frames, then waits a fixed 120
        /// ms here. Any script error is ignored so the export continues.
        /// </summary>
        private async Task WaitForRenderTickAsync()
        {
            if (webView21.CoreWebView2 == null) return;

            try
            {
                await webView21.CoreWebView2.ExecuteScriptAsync(@"
(async ()=>{
  await new Promise(r=>requestAnimationFrame(()=>requestAnimationFrame(r)));
  return true;
})();");
                // pequeña pausa extra por charts
                await Task.Delay(120);
            }
            catch { }
        }

        // =========================
        // FALLBACK -> Stitching
        // =========================
        private async Task ExportDashboardToPdfByStitchingAsync(string pdfPath, bool landscape)
        {
            // Returns without writing a file when WebView2 is not initialized.
            if (webView21.CoreWebView2 == null) return;

            // QuestPDF needs a license type set before a document is generated.
            QuestPDF.Settings.License = LicenseType.Community;

            // 1) Captura completa del dashboard
            using var full = await CaptureDashboardFullBitmapAsync();

            // 2) Dimensiones de página en mm (lo importante es mantener el RATIO del área útil)
            var pageW_mm = landscape ? 297.0 : 210.0;
            var pageH_mm = landscape ? 210.0 : 297.0;

            // Area util (con margen 10mm)
            var usableW_mm = pageW_mm - 20.0;
            var usableH_mm = pageH_mm - 20.0;

            var pages = new List<byte[]>();

            // Slice por ALTO proporcional al area util
            // Alto maximo por pagina (en px) que "entra" en el area util
            var maxSliceH = (int)Math.Round(full.Width * (usableH_mm / usableW_mm));

            // Asegura minimo razonable
            maxSliceH = Math.Max(maxSliceH, 1);

            // Slice height keeps the aspect ratio of the usable area. The landscape usable area is
            // 277 x 190 mm, so a 1600 px wide capture gives round(1600 * 190 / 277) = 1097 px per
            // page. A 5000 px capture then becomes slices of 1097, 1097, 1097, 1097 and 612 px.
            int start = 0;
            while (start < full.Height)
            {
                // The last slice is shorter. start always grows by at least 1 px because maxSliceH
                // is at least 1, so the loop ends.
                int h = Math.Min(maxSliceH, full.Height - start);

                using var slice = new Bitmap(full.Width, h, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(slice))
                {
                    // A white background goes under the copied pixels so transparent areas print
                    // as white.
                    g.Clear(Color.White);
                    g.DrawImage(full,
                        new Rectangle(0, 0, full.Width, h),
                        new Rectangle(0, start, full.Width, h),
                        GraphicsUnit.Pixel);
                }

                using var ms = new MemoryStream();
                slice.Save(ms, ImageFormat.Png);
                // Each slice is kept as PNG bytes because its bitmap is disposed at the end of the
                // iteration, before the document is built.
                pages.Add(ms.ToArray());

                start += h;
            }

            // 3) Genera PDF: 1 imagen por página (fit width)
            Document.Create(container =>
            {
                foreach (var bytes in pages)
                {
                    container.Page(page =>
                    {
                        // One slice per page with a 10-point margin; each image is scaled to the
                        // page width and aligned to the top.
                        page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                        page.Margin(10, Unit.Point);
                        page.PageColor(Colors.White);

                        page.Content().AlignTop().Image(bytes).FitWidth();
                    });
                }
            }).GeneratePdf(pdfPath);
        }

        /// <summary>
        /// Exporta actualmente dashboard a imagen
        /// </summary>
        private async Task ExportCurrentDashboardToImageAsync()
        {
            // Returns silently when the page is not ready, unlike the PDF export, which shows a
            // warning.
            if (webView21.CoreWebView2 == null || !_htmlReady) return;

            using var dialog = new SaveFileDialog
            {
                Filter = "Imagen PNG|*.png|Imagen JPEG|*.jpg;*.jpeg",
                FileName = $"{_currentConfig?.reporteId ?? "reporte"}_{System.DateTime.Now:yyyyMMdd_HHmm}.png"
            };

            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            var firstPath = dialog.FileName;
            // isJpeg depends on the chosen extension. Any extension other than png, jpg or jpeg is
            // written as PNG, and numbered pages then get .png.
            var ext = Path.GetExtension(firstPath)?.ToLowerInvariant();
            var isJpeg = ext == ".jpg" || ext == ".jpeg";
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") ext = ".png";

            try
            {
                // ✅ Espera a que el DOM/render esté listo (Save Image)
                await WaitForRenderTickAsync();

                // ✅ Captura MULTI-slice
                using var full = await CaptureDashboardFullBitmapAsync();

                // ✅ Troceo por página imprimible (A4 area util) usando la misma lógica del PDF
                var isLandscape = await ShouldUseLandscapeAsync(defaultLandscape: true);

                // Dimensiones del área útil A4 en mm: A4 alto 297, ancho 210, margen 10 por lado
                var pageW_mm = isLandscape ? 297.0 : 210.0;
                var pageH_mm = isLandscape ? 210.0 : 297.0;
                var usableW_mm = pageW_mm - 20.0;
                var usableH_mm = pageH_mm - 20.0;

                // Alto máximo por slice para que “entre” en el área útil (misma lógica que PDF)
                var maxSliceH = (int)Math.Round(full.Width * (usableH_mm / usableW_mm));
                maxSliceH = Math.Max(maxSliceH, 1);

                // Content that fits on one page is saved as a single file under the chosen name.
                if (full.Height <= maxSliceH)
                {
                    // ✅ Caso normal: 1 sola imagen
                    if (isJpeg)
                    {
                        // JPEG has no alpha channel, so the capture is first drawn onto a white
                        // 24-bit bitmap.
                        using var jpgBmp = new Bitmap(full.Width, full.Height, PixelFormat.Format24bppRgb);
                        using (var g = Graphics.FromImage(jpgBmp))
                        {
                            g.Clear(Color.White);
                            g.DrawImage(full, 0, 0);
                        }
                        jpgBmp.Save(firstPath, ImageFormat.Jpeg);
                    }
                    else
                    {
                        full.Save(firstPath, ImageFormat.Png);
                    }

                    OpenFile(firstPath);
                    return;
                }

                // ✅ Si es largo: genera archivos x páginas: archivo_001.png, archivo_002.png, ...
                var folder = Path.GetDirectoryName(firstPath) ?? "";
                var baseName = Path.GetFileNameWithoutExtension(firstPath);

                // Slicing matches the PDF fallback. Page 1 keeps the chosen file name and later
                // pages get a three-digit suffix, for example name.png, name_002.png,
                // name_003.png.
                int start = 0;
                int pageIndex = 1;
                string lastSaved = null;

                while (start < full.Height)
                {
                    int h = Math.Min(maxSliceH, full.Height - start);

                    // Recorta el slice
                    using var slice = new Bitmap(full.Width, h, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(slice))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(full,
                            new Rectangle(0, 0, full.Width, h),
                            new Rectangle(0, start, full.Width, h),
                            GraphicsUnit.Pixel);
                    }

                    // Nombre destino
                    var outPath = (pageIndex == 1)
                        ? firstPath
                        : Path.Combine(folder, $"{baseName}_{pageIndex:000}{ext}");

                    if (isJpeg)
                    {
                        using var jpgBmp = new Bitmap(slice.Width, slice.Height, PixelFormat.Format24bppRgb);
                        using (var g = Graphics.FromImage(jpgBmp))
                        {
                            g.Clear(Color.White);
                            g.DrawImage(slice, 0, 0);
                        }
                        jpgBmp.Save(outPath, ImageFormat.Jpeg);
                    }
                    else
                    {
                        slice.Save(outPath, ImageFormat.Png);
                    }

                    // lastSaved is set once, to the first page's path, and that file is the one
                    // opened afterwards.
                    if (lastSaved == null) lastSaved = outPath;

                    start += h;
                    pageIndex++;
                }


                // pageIndex ends one past the last page, so pageIndex - 1 in the message below is
                // the number of files written.
                if (!string.IsNullOrWhiteSpace(lastSaved))
                    OpenFile(lastSaved);

                // ✅ Feedback claro al usuario
                MessageBox.Show($"Se guardaron {pageIndex - 1} imágenes (páginas) en:\n{folder}",
                    "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al exportar imagen:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Switches sticky and fixed elements inside #report-root to static and back. Their
        /// original inline values are saved in data-sv-* attributes, and the svStickyOff marker
        /// keeps a second enable from overwriting them. Restore selects elements by that marker and
        /// deletes every saved attribute. Script errors are ignored.
        /// </summary>
        private async Task ToggleDisableStickyAsync(bool enable)
        {
            if (webView21.CoreWebView2 == null) return;

            // Marca y guarda estilos inline para restaurar
            string jsEnable = @"
(() => {
  const root = document.getElementById('report-root');
  if (!root) return 0;

  let changed = 0;
  const all = root.querySelectorAll('*');

  all.forEach(el => {
    const cs = getComputedStyle(el);
    const pos = cs.position;
    if (pos === 'sticky' || pos === 'fixed') {
      if (el.dataset.svStickyOff !== '1') {
        el.dataset.svStickyOff = '1';

        el.dataset.svPos  = el.style.position || '';
        el.dataset.svTop  = el.style.top || '';
        el.dataset.svBot  = el.style.bottom || '';
        el.dataset.svLeft = el.style.left || '';
        el.dataset.svRight= el.style.right || '';
        el.dataset.svZ    = el.style.zIndex || '';

        el.style.position = 'static';
        el.style.top = 'auto';
        el.style.bottom = 'auto';
        el.style.left = 'auto';
        el.style.right = 'auto';
        el.style.zIndex = 'auto';

        changed++;
      }
    }
  });

  return changed;
})();";

            string jsRestore = @"
(() => {
  const root = document.getElementById('report-root');
  if (!root) return 0;

  const els = root.querySelectorAll('[data-sv-sticky-off=""1""]');
  els.forEach(el => {
    el.style.position = el.dataset.svPos || '';
    el.style.top      = el.dataset.svTop || '';
    el.style.bottom   = el.dataset.svBot || '';
    el.style.left     = el.dataset.svLeft || '';
    el.style.right    = el.dataset.svRight || '';
    el.style.zIndex   = el.dataset.svZ || '';

    delete el.dataset.svStickyOff;
    delete el.dataset.svPos;
    delete el.dataset.svTop;
    delete el.dataset.svBot;
    delete el.dataset.svLeft;
    delete el.dataset.svRight;
    delete el.dataset.svZ;
  });

  return els.length;
})();";

            try
            {
                await webView21.CoreWebView2.ExecuteScriptAsync(enable ? jsEnable : jsRestore);
            }
            catch { }
        }

        /// <summary>
        /// Captura el dashboard completo (scroll por tramos + stitching).
        /// </summary>
        private async Task<Bitmap> CaptureDashboardFullBitmapAsync()
        {
            // The caller owns the returned bitmap. The per-viewport slices are disposed here in
            // finally.
            if (webView21.CoreWebView2 == null)
                throw new InvalidOperationException("WebView2 no está listo.");

            var slices = new List<Bitmap>();
            bool exportModeEnabled = false;
            bool unwrapEnabled = false;

            try
            {
                // 0) MODO EXPORT (oculta controles y todo lo ajeno a #report-root)
                await EnsureExportModeCssAsync(true);
                // Each flag is set only after its change was applied, so finally undoes only what
                // was actually done.
                exportModeEnabled = true;

                // 0.1) Expande scroll/max-height internos para que el capture vea TODO el contenido
                // (soluciona cards vacías / mapa blanco / tablas que se cortan)
                await ToggleUnwrapScrollableAsync(true);
                unwrapEnabled = true;

                // Deja 1 frame para que el layout se estabilice tras expandir
                await WaitForRenderTickAsync();

                // 1) Mide el contenido real y el viewport
                var metricsJson = await webView21.CoreWebView2.ExecuteScriptAsync(@"
(() => {
  const el = document.getElementById('report-root');
  if(!el) return null;

  const r = el.getBoundingClientRect();
  const dpr = window.devicePixelRatio || 1;

  const y = r.top + window.scrollY;
  const w = Math.max(el.scrollWidth, r.width);
  const h = Math.max(el.scrollHeight, r.height);

  return { y, w, h, vw: window.innerWidth, vh: window.innerHeight, dpr };
})();");

                if (string.IsNullOrWhiteSpace(metricsJson) || metricsJson == "null")
                    throw new Exception("No se encontró #report-root para exportar.");

                // y is the document-relative top of #report-root, its rect top plus scrollY, and
                // serves as the scroll origin for every slice.
                var metrics = JsonConvert.DeserializeObject<ReportMetrics>(metricsJson);
                if (metrics == null) throw new Exception("No se pudieron leer métricas del dashboard.");

                // 2) Scroll al inicio del contenido real
                await ScrollToAsync((int)Math.Floor(metrics.y));
                await Task.Delay(120); // estabiliza

                // Content height rounds up and viewport height rounds down, so the whole content
                // is covered without any slice taller than one screen.
                int contentH = (int)Math.Ceiling(metrics.h);
                int viewportH = (int)Math.Floor(metrics.vh);
                if (viewportH <= 0) throw new Exception("Viewport inválido para captura.");

                // 3) Stitching: scroll por tramos y captura cada tramo
                int captured = 0;
                // Example: 2000 CSS px of content with a 900 px viewport gives slices of 900, 900
                // and 200 CSS px, captured after scrolling to y, y+900 and y+1800.
                while (captured < contentH)
                {
                    int targetY = (int)Math.Floor(metrics.y + captured);
                    await ScrollToAsync(targetY);
                    // A fixed pause after each scroll lets the view settle before the capture.
                    await Task.Delay(110);
                    // At the end of the page the browser scrolls less than asked, so the slice
                    // starts (targetY - scrollY) CSS px below the top of the capture.
                    var realY = double.Parse(await webView21.CoreWebView2.ExecuteScriptAsync("window.scrollY"), System.Globalization.CultureInfo.InvariantCulture);

                    using var stream = new MemoryStream();

                    // Captures only the visible viewport, so each loop iteration yields at most
                    // one screen of content.
                    await webView21.CoreWebView2.CapturePreviewAsync(
                        CoreWebView2CapturePreviewImageFormat.Png,
                        stream);

                    stream.Position = 0;
                    using var full = new Bitmap(stream);

                    int remaining = contentH - captured;
                    int hCssPx = Math.Min(viewportH, remaining);

                    // Converts CSS pixels to captured pixels. For example, 900 CSS px at dpr 1.25
                    // gives 1125 px. The result is clamped to at least 1 and at most the captured
                    // image height below the slice's offset.
                    int offsetNativePx = Math.Min(full.Height - 1, (int)Math.Round((targetY - realY) * metrics.dpr));
                    int hNativePx = (int)Math.Round(hCssPx * metrics.dpr);
                    hNativePx = Math.Max(1, Math.Min(hNativePx, full.Height - offsetNativePx));

                    var rect = new Rectangle(0, offsetNativePx, full.Width, hNativePx);
                    // Clone copies the region, so the slice survives disposal of the full
                    // screenshot at the end of the iteration.
                    var slice = full.Clone(rect, PixelFormat.Format32bppArgb);

                    slices.Add(slice);
                    captured += hCssPx;

                    // Evita loop infinito por redondeos raros
                    if (hCssPx <= 0) break;
                }

                if (slices.Count == 0)
                    throw new Exception("No se pudo capturar ninguna parte del dashboard.");

                // 4) Ensambla bitmap final
                int minWidth = slices[0].Width;
                // The output width is the narrowest slice, so every slice is cropped on the right
                // to that width, and the heights simply add up.
                int totalHeight = 0;

                foreach (var s in slices)
                {
                    minWidth = Math.Min(minWidth, s.Width);
                    totalHeight += s.Height;
                }

                var final = new Bitmap(minWidth, totalHeight, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(final))
                {
                    g.Clear(Color.White);

                    int yPos = 0;
                    foreach (var s in slices)
                    {
                        int drawW = Math.Min(minWidth, s.Width);
                        g.DrawImage(
                            s,
                            new Rectangle(0, yPos, drawW, s.Height),
                            new Rectangle(0, 0, drawW, s.Height),
                            GraphicsUnit.Pixel);

                        yPos += s.Height;
                    }
                }

                return final;
            }
            finally
            {
                // ✅ Restaura DOM inline
                if (unwrapEnabled)
                {
                    // Restores inline styles first, then removes the export class. Errors are
                    // swallowed so they cannot replace an exception already propagating.
                    try { await ToggleUnwrapScrollableAsync(false); } catch { }
                }

                // ✅ Restaura CSS de export mode
                if (exportModeEnabled)
                {
                    try { await EnsureExportModeCssAsync(false); } catch { }
                }

                // Slices are disposed whether or not assembly succeeded; final already holds its
                // own copy of their pixels.
                foreach (var s in slices) s.Dispose();
            }
        }



        /// <summary>
        /// No-op while WebView2 is not initialized. y is an integer document offset passed straight
        /// into the script.
        /// </summary>
        private async Task ScrollToAsync(int y)
        {
            if (webView21.CoreWebView2 == null) return;
            await webView21.CoreWebView2.ExecuteScriptAsync($"window.scrollTo(0, {y});");
        }


        /// <summary>
        /// CSS temporal SOLO para exportar: oculta controles y todo lo ajeno a #report-root.
        /// Usa !important, así gana frente a CSS inline del HTML (si viene inline).
        /// </summary>
        private async Task EnsureExportModeCssAsync(bool enable)
        {
            if (webView21.CoreWebView2 == null) return;

            // Every rule is scoped under html.dravavo-export, so the style element can stay in
            // the page and is inert once the class is removed.
            var css = @"
html.dravavo-export, html.dravavo-export body { background: #fff !important; }
html.dravavo-export body { margin: 0 !important; }
html.dravavo-export body > *:not(#report-root) { display: none !important; }
html.dravavo-export #report-root { margin: 0 !important; padding: 0 !important; }

html.dravavo-export #report-root input,
html.dravavo-export #report-root button,
html.dravavo-export #report-root select,
html.dravavo-export #report-root textarea,
html.dravavo-export #report-root .no-print,
html.dravavo-export #report-root .rv-toolbar,
html.dravavo-export #report-root .toolbar,
html.dravavo-export #report-root .actions,
html.dravavo-export #report-root .filters,
html.dravavo-export #report-root [data-no-print=""true""] {
  display: none !important;
}

/* ocultar bloque buscador completo si soporta :has */
html.dravavo-export #report-root :is(div,section,header,form):has(input[placeholder*=""RUC""]),
html.dravavo-export #report-root :is(div,section,header,form):has(input[placeholder*=""ruc""]),
html.dravavo-export #report-root :is(div,section,header,form):has(input[type=""search""]) {
  display: none !important;
}
"
            // escapar para string JS
            .Replace("\\", "\\\\")
            .Replace("`", "\\`");

            // The C# enable flag is written into the script as a literal true or false. The script
            // rewrites the same style element on each call and only toggles the class on the html
            // element.
            string js = $@"
(function(){{
  var id = 'dravavo-export-css';
  var s = document.getElementById(id);
  if(!s) {{
    s = document.createElement('style');
    s.id = id;
    document.head.appendChild(s);
  }}
  s.textContent = `{css}`;

  var html = document.documentElement;
  if({(enable ? "true" : "false")}) html.classList.add('dravavo-export');
  else html.classList.remove('dravavo-export');
}})();";

            try
            {
                await webView21.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        }



        /// <summary>
        /// Expande temporalmente contenedores con:
        /// - overflow-y/overflow-x: auto/scroll con contenido desbordado
        /// - max-height (ej: 145px)
        /// SIN tocar inputs/textarea/select/button para no romper el buscador ni filtros.
        /// </summary>
        private async Task ToggleUnwrapScrollableAsync(bool enable)
        {
            // Unlike the export CSS, this changes inline styles directly, so the restore call is
            // what returns the page to normal.
            if (webView21.CoreWebView2 == null) return;

            // ⚠️ Importante: SOLO DOM/inline styles (sin tocar <style> o CSS global)
            string jsEnable = @"
(() => {
  const root = document.getElementById('report-root');
  if (!root) return 0;

  let changed = 0;
  const all = root.querySelectorAll('*');

  all.forEach(el => {
    const cs = getComputedStyle(el);

    const ovy = cs.overflowY;
    const ovx = cs.overflowX;

    const hasScrollY = (ovy === 'auto' || ovy === 'scroll') && (el.scrollHeight - el.clientHeight > 2);
    const hasScrollX = (ovx === 'auto' || ovx === 'scroll') && (el.scrollWidth - el.clientWidth > 2);
    const hasMaxH = cs.maxHeight && cs.maxHeight !== 'none';

    if (hasScrollY || hasScrollX || hasMaxH) {
      if (el.dataset.svExp !== '1') {
        el.dataset.svExp = '1';

        el.dataset.svOv   = el.style.overflow   || '';
        el.dataset.svOvX  = el.style.overflowX  || '';
        el.dataset.svOvY  = el.style.overflowY  || '';
        el.dataset.svMaxH = el.style.maxHeight  || '';
        el.dataset.svH    = el.style.height     || '';

        el.style.overflow  = 'visible';
        el.style.overflowX = 'visible';
        el.style.overflowY = 'visible';
        el.style.maxHeight = 'none';

        if ((hasScrollY || hasMaxH) && cs.height && cs.height.endsWith('px') && parseFloat(cs.height) > 0) {
          el.style.height = 'auto';
        }

        changed++;
      }
    }
  });

  return changed;
})();";

            string jsRestore = @"
(() => {
  const root = document.getElementById('report-root');
  if (!root) return 0;

  const els = root.querySelectorAll('[data-sv-exp=""1""]');
  els.forEach(el => {
    el.style.overflow   = el.dataset.svOv   || '';
    el.style.overflowX  = el.dataset.svOvX  || '';
    el.style.overflowY  = el.dataset.svOvY  || '';
    el.style.maxHeight  = el.dataset.svMaxH || '';
    el.style.height     = el.dataset.svH    || '';

    delete el.dataset.svExp;
    delete el.dataset.svOv;
    delete el.dataset.svOvX;
    delete el.dataset.svOvY;
    delete el.dataset.svMaxH;
    delete el.dataset.svH;
  });

  return els.length;
})();";

            // An element qualifies when its computed overflow on an axis is auto or scroll and its
            // content exceeds the box by more than 2 px on that axis, or when it has any
            // max-height. Its inline values are saved, and the svExp marker makes a second enable
            // a no-op for that element. height becomes auto only for a positive pixel height tied
            // to vertical scroll or max-height. Restore writes back the saved values, where empty
            // means unset.
            try
            {
                await webView21.CoreWebView2.ExecuteScriptAsync(enable ? jsEnable : jsRestore);
            }
            catch { }
        }


        /// <summary>
        /// Abre archivo generado con aplicación predetermiandad del sistema
        /// </summary>
        private void OpenFile(string path)
        {
            // UseShellExecute lets the OS open the file with its associated application. Blank or
            // missing paths return silently, and any failure is ignored because the file is
            // already saved.
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return;

                // ✅ Abre con Photos / Visor predeterminado / .pdf / .png / .jpg
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Si no se pudo abrir (no hay app asociada, bloqueo, etc.)
                // No reventamos el flujo exportando: el archivo ya se guardó.
            }
        }




        // Boton que no debe eliminarse, ya que se utiliza como boton de prueba
        private async void btnProbarRanking_Click(object sender, EventArgs e)
        {
            // Same path as Form1_Load: the JSON file is re-read on every click, and the new run
            // cancels any run still in progress.
            try
            {
                // Reuso del JSON global en C:\dorrolor\dashboard
                var jsonPath = AppPaths.JsonConfigPath;

                if (!File.Exists(jsonPath))
                {
                    MessageBox.Show(
                        "No se encontró el archivo de configuración JSON: " + jsonPath,
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                var json = File.ReadAllText(jsonPath);
                var config = JsonConvert.DeserializeObject<ReporteConfig>(json);

                await MostrarReporteAsync(config);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al probar el reporte de ranking:\n" + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Holds the JSON measurements returned by page scripts; the property names match the
        /// script's object keys. The landscape check sends only w, h, vw and vh, so there y stays 0
        /// and dpr keeps its default.
        /// </summary>
        private sealed class ReportMetrics
        {
            /// <summary>
            /// Document-relative top of #report-root, computed by the script as the element's rect
            /// top plus window.scrollY.
            /// </summary>
            public double y { get; set; }     // ✅ scrollY real del DOM
            public double w { get; set; }
            public double h { get; set; }
            public double vw { get; set; }
            public double vh { get; set; }
            /// <summary>
            /// Device pixel ratio used to convert CSS pixels to captured pixels; the 1.0 default
            /// applies when a script omits it.
            /// </summary>
            public double dpr { get; set; } = 1.0;
        }
    }
}
