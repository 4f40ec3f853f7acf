// Stand-in for Microsoft.Web.WebView2.Core: the members Form1 uses, done by a headless chromium over the DevTools
// protocol (navigation, scripts, web messages, viewport capture and printing to PDF).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Mimics WebView2's core object over a headless chromium. CrearAsync enables the page and
    /// runtime domains and adds a binding that window.chrome.webview.postMessage calls. It then
    /// sets the viewport and starts a PNG screencast. Chromium events reach handlers through the UI
    /// SynchronizationContext, or directly when none is given.
    /// </summary>
    public class CoreWebView2
    {
        // Función que chromium expone en la página; window.chrome.webview.postMessage le pasa el mensaje como JSON.
        private const string Enlace = "__dravavoMensaje";

        private readonly Chromium _chromium;
        private readonly SynchronizationContext _ui;
        private volatile bool _esperandoCarga;

        /// <summary>Cada cuadro nuevo de la página (PNG), en el hilo de la interfaz.</summary>
        internal event Action<byte[]> CuadroRecibido;

        private CoreWebView2(Chromium chromium, SynchronizationContext ui)
        {
            _chromium = chromium;
            _ui = ui;
            _chromium.Evento += AlRecibirEvento;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; } = new CoreWebView2Environment();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal static async Task<CoreWebView2> CrearAsync(SynchronizationContext ui, int ancho, int alto)
        {
            var chromium = await Task.Run(Chromium.IniciarAsync);
            try
            {
                var core = new CoreWebView2(chromium, ui);
                await chromium.Enviar("Page.enable");
                await chromium.Enviar("Runtime.enable");
                await chromium.Enviar("Runtime.addBinding", new { name = Enlace });
                await chromium.Enviar("Page.addScriptToEvaluateOnNewDocument", new
                {
                    source = "window.chrome = window.chrome || {};" +
                             $"window.chrome.webview = {{ postMessage: function (m) {{ {Enlace}(JSON.stringify(m)); }} }};"
                });
                await core.AjustarVistaAsync(ancho, alto);
                await chromium.Enviar("Page.startScreencast", new { format = "png" });
                return core;
            }
            catch
            {
                chromium.Dispose();
                throw;
            }
        }

        internal void Navegar(string url)
        {
            // La respuesta llega antes que el load de la página nueva; la continuación corre en el hilo lector.
            _esperandoCarga = false;
            _chromium.Enviar("Page.navigate", new { url }).ContinueWith(t =>
            {
                var error = t.IsFaulted ? t.Exception.InnerException.Message : (string)t.Result["errorText"];
                if (string.IsNullOrEmpty(error))
                    _esperandoCarga = true;
                else
                    Publicar(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.Unknown)));
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        private void AlRecibirEvento(string metodo, JObject p)
        {
            switch (metodo)
            {
                case "Page.loadEventFired" when _esperandoCarga:
                    _esperandoCarga = false;
                    Publicar(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown)));
                    break;
                case "Runtime.bindingCalled" when (string)p["name"] == Enlace:
                    var mensaje = new CoreWebView2WebMessageReceivedEventArgs((string)p["payload"]);
                    Publicar(() => WebMessageReceived?.Invoke(this, mensaje));
                    break;
                case "Page.screencastFrame":
                    _chromium.Enviar("Page.screencastFrameAck", new { sessionId = (int)p["sessionId"] });
                    var png = Convert.FromBase64String((string)p["data"]);
                    Publicar(() => CuadroRecibido?.Invoke(png));
                    break;
            }
        }

        private void Publicar(Action accion)
        {
            if (_ui != null) _ui.Post(_ => accion(), null);
            else accion();
        }

        /// <summary>Evalúa el script en la página y devuelve el resultado como JSON ("null" para undefined).</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await _chromium.Enviar("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            if (r["exceptionDetails"] is JObject ex)
                throw new InvalidOperationException((string)ex.SelectToken("exception.description") ?? (string)ex["text"]);
            return r["result"]?["value"]?.ToString(Formatting.None) ?? "null";
        }

        /// <summary>Escribe en el stream la imagen de lo que se ve de la página (el viewport).</summary>
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var formato = imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? "jpeg" : "png";
            var r = await _chromium.Enviar("Page.captureScreenshot", new { format = formato });
            var bytes = Convert.FromBase64String((string)r["data"]);
            await imageStream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>Imprime la página a PDF en la ruta; el tamaño de hoja es el del @page de la página.</summary>
        public async Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings = null)
        {
            var s = printSettings ?? Environment.CreatePrintSettings();
            var r = await _chromium.Enviar("Page.printToPDF", new
            {
                landscape = s.Orientation == CoreWebView2PrintOrientation.Landscape,
                printBackground = s.ShouldPrintBackgrounds,
                displayHeaderFooter = s.ShouldPrintHeaderAndFooter,
                scale = s.ScaleFactor,
                preferCSSPageSize = true
            });
            File.WriteAllBytes(ResultFilePath, Convert.FromBase64String((string)r["data"]));
            // A failed print throws from the awaited command, so this stub never returns false,
            // unlike WebView2, which reports failure through the returned value.
            return true;
        }

        internal Task AjustarVistaAsync(int ancho, int alto) =>
            _chromium.Enviar("Emulation.setDeviceMetricsOverride", new { width = ancho, height = alto, deviceScaleFactor = 1, mobile = false });

        internal Task EnviarRatonAsync(string tipo, int x, int y, string boton, int clics, int deltaY) =>
            _chromium.Enviar("Input.dispatchMouseEvent", new { type = tipo, x, y, button = boton, clickCount = clics, deltaX = 0, deltaY });

        internal void Cerrar() => _chromium.Dispose();
    }

    /// <summary>
    /// These values are only stored and nothing reads them, so turning off DevTools, accelerator
    /// keys or context menus changes nothing here, unlike in WebView2.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2Environment
    {
        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    public class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        /// <summary>
        /// PrintToPdfAsync ignores this setting, whereas WebView2 prints only the selection when it
        /// is true.
        /// </summary>
        public bool ShouldPrintSelectionOnly { get; set; }
        public double ScaleFactor { get; set; } = 1.0;
        public CoreWebView2PrintOrientation Orientation { get; set; }
    }

    public enum CoreWebView2PrintOrientation { Portrait, Landscape }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    /// <summary>
    /// A failed navigation reports Unknown whatever its cause, since this is the only value here;
    /// WebView2's enum has a value for each kind of failure.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// TryGetWebMessageAsString gives null when the posted message is not a string, whereas
        /// WebView2 throws ArgumentException in that case.
        /// </summary>
        private readonly string _json;

        internal CoreWebView2WebMessageReceivedEventArgs(string json) => _json = json;

        /// <summary>El texto del mensaje, o null si la página no envió un texto.</summary>
        public string TryGetWebMessageAsString() =>
            JsonConvert.DeserializeObject<JToken>(_json, Chromium.SinFechas) is JValue v && v.Type == JTokenType.String ? (string)v : null;
    }
}
