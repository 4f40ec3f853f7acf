// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2: a control that shows what the page of a headless chromium
// shows (its screencast frames), passes mouse clicks and the wheel to the page, and sizes the page's viewport to itself.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;
        private Task _inicio;
        private Bitmap _cuadro;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        }

        public bool AllowExternalDrop { get; set; } = true;
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        /// <summary>
        /// The zoom factor is only stored in this stub and never changes the page, unlike WebView2,
        /// which zooms the content.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>Color de fondo mientras la página no dibujó nada.</summary>
        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        /// <summary>Null hasta que termina EnsureCoreWebView2Async.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => _source;
            // Before initialization this stub only keeps the URI, while WebView2 starts
            // initializing by itself when Source is set.
            set
            {
                _source = value;
                CoreWebView2?.Navegar(value.AbsoluteUri);
            }
        }

        /// <summary>Inicia chromium; si falta o no arranca, la tarea falla.</summary>
        public Task EnsureCoreWebView2Async() => _inicio ??= IniciarAsync();

        private async Task IniciarAsync()
        {
            var core = await CoreWebView2.CrearAsync(SynchronizationContext.Current, Math.Max(Width, 1), Math.Max(Height, 1));
            if (IsDisposed)
            {
                core.Cerrar();
                throw new ObjectDisposedException(Name);
            }
            core.CuadroRecibido += MostrarCuadro;
            CoreWebView2 = core;
            if (_source != null) core.Navegar(_source.AbsoluteUri);
        }

        private void MostrarCuadro(byte[] png)
        {
            if (IsDisposed) return;
            using (var ms = new MemoryStream(png))
            using (var leido = new Bitmap(ms))
            {
                _cuadro?.Dispose();
                _cuadro = new Bitmap(leido);
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_cuadro != null) e.Graphics.DrawImageUnscaled(_cuadro, 0, 0);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (CoreWebView2 != null && Width > 0 && Height > 0) _ = CoreWebView2.AjustarVistaAsync(Width, Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            Raton("mousePressed", e, 0);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Raton("mouseReleased", e, 0);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Raton("mouseWheel", e, -e.Delta);
        }

        private void Raton(string tipo, MouseEventArgs e, int deltaY)
        {
            var boton = e.Button switch
            {
                MouseButtons.Left => "left",
                MouseButtons.Right => "right",
                MouseButtons.Middle => "middle",
                _ => "none"
            };
            _ = CoreWebView2?.EnviarRatonAsync(tipo, e.X, e.Y, boton, tipo == "mouseWheel" ? 0 : Math.Max(e.Clicks, 1), deltaY);
        }

        public void BeginInit() { }

        public void EndInit() { }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CoreWebView2?.Cerrar();
                _cuadro?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class CoreWebView2CreationProperties { }
}
