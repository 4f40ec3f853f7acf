using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;

namespace DravaVo.Tests
{
    /// <summary>
    /// Form1 mostrado en un hilo STA con su bucle de mensajes, con el directorio de trabajo en una carpeta
    /// que tiene C:\dorrolor\dashboard. Los MessageBox y el diálogo de guardar se contestan desde la prueba, buscándolos
    /// entre los formularios abiertos, sin tocar Form1.
    /// </summary>
    public sealed class Ventana : IDisposable
    {
        private static readonly TimeSpan Espera = TimeSpan.FromSeconds(60);

        public Form1 Form { get; private set; }
        // Carpeta fija: el diálogo de guardar de Mono recuerda la última carpeta y avisa si ya no existe.
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "dravavo_formulario");
        public string Dashboard => Path.Combine(Dir, AppPaths.BaseDashboardDir);

        /// <summary>config: cambios sobre dashboard/reporte_siga.json; null deja la carpeta sin JSON.</summary>
        public Ventana(Action<JObject> config, bool conDsn = true)
        {
            var ejemplo = AppDomain.CurrentDomain.BaseDirectory;
            if (Directory.Exists(Dashboard)) Directory.Delete(Dashboard, true);
            Directory.CreateDirectory(Dashboard);
            if (config != null) EscribirConfig(config);
            if (conDsn) File.Copy(Path.Combine(ejemplo, "conexion.dsn"), Path.Combine(Dashboard, "conexion.dsn"));
            Environment.CurrentDirectory = Dir;

            // La cadena de conexión queda en un campo estático: cada ventana empieza como un proceso nuevo.
            typeof(Form1).GetField("_cachedConnectionString", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            var creada = new ManualResetEventSlim();
            Anfitrion.Value.BeginInvoke((Action)(() =>
            {
                Form = new Form1();
                Form.HandleCreated += (s, e) => creada.Set();
                Form.Show();
            }));
            if (!creada.Wait(Espera)) throw new TimeoutException("Form1 no se creó.");
        }

        // Mono no vuelve a levantar formularios en un segundo hilo de interfaz: todas las ventanas van en uno solo.
        private static readonly Lazy<Control> Anfitrion = new Lazy<Control>(() =>
        {
            Control control = null;
            var listo = new ManualResetEventSlim();
            var hilo = new Thread(() =>
            {
                control = new Control();
                _ = control.Handle;
                listo.Set();
                Application.Run();
            });
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.IsBackground = true;
            hilo.Start();
            listo.Wait();
            return control;
        });

        public void EscribirConfig(Action<JObject> cambios)
        {
            var json = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reporte_siga.json")));
            cambios(json);
            File.WriteAllText(Path.Combine(Dashboard, "reporte_siga.json"), json.ToString());
        }

        public T EnUi<T>(Func<T> f) => (T)Form.Invoke(f);

        public WebView2 Web => EnUi(() => (WebView2)typeof(Form1).GetField("webView21", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));

        /// <summary>Evalúa en la página por el control de Form1; null mientras el control no está listo.</summary>
        public string Script(string js)
        {
            var web = Web;
            return EnUi(() => web.CoreWebView2?.ExecuteScriptAsync(js))?.Result;
        }

        public static T Esperar<T>(Func<T> f) where T : class
        {
            var fin = DateTime.UtcNow + Espera;
            while (DateTime.UtcNow < fin)
            {
                var r = f();
                if (r != null) return r;
                Thread.Sleep(200);
            }
            throw new TimeoutException("No llegó lo esperado.");
        }

        private List<Form> Abiertos() => EnUi(() => Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList());

        /// <summary>Espera un MessageBox, lo cierra y devuelve su texto.</summary>
        public string Mensaje()
        {
            var caja = Esperar(() => Abiertos().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"));
            return EnUi(() =>
            {
                var texto = (string)caja.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caja);
                caja.Close();
                return texto;
            });
        }

        /// <summary>Espera el diálogo de guardar y lo acepta con la ruta dada (cancela con null).</summary>
        public void Guardar(string ruta)
        {
            var dialogo = Esperar(() => Abiertos().FirstOrDefault(f => f.GetType().Name == "DialogForm"));
            EnUi(() =>
            {
                if (ruta == null)
                {
                    dialogo.CancelButton.PerformClick();
                    return true;
                }
                Todos(dialogo).OfType<ComboBox>().First(c => c.Text.EndsWith(Path.GetExtension(ruta))).Text = ruta;
                dialogo.AcceptButton.PerformClick();
                return true;
            });
        }

        public bool HayDialogo() => Abiertos().Any();

        private static IEnumerable<Control> Todos(Control c) =>
            c.Controls.Cast<Control>().SelectMany(h => new[] { h }.Concat(Todos(h)));

        public void Dispose()
        {
            // Primero los diálogos que hayan quedado abiertos: mientras hay uno modal, Form1 no se cierra.
            foreach (var f in Abiertos()) EnUi(() => { f.Close(); return true; });
            EnUi(() => { Form.Close(); return true; });
            Esperar(() => Form.IsDisposed ? Form : null);
        }
    }
}
