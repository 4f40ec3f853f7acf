// Stand-in for the Edge WebView2 runtime: starts Debian's chromium headless with a fresh profile and speaks the
// DevTools protocol with its page over a WebSocket (commands with ids and their answers, events by method name).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class Chromium : IDisposable
    {
        // Sin estas opciones chromium intenta conectarse a servicios externos, que esta red rechaza.
        private const string Opciones = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run " +
            "--disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0";

        internal static readonly JsonSerializerSettings SinFechas = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private readonly string _perfil = Path.Combine(Path.GetTempPath(), "dravavo-chromium-" + Guid.NewGuid().ToString("N"));
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly SemaphoreSlim _envio = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _pendientes = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private Process _proceso;
        private int _ultimoId;
        private string _ultimaLinea;

        /// <summary>Eventos de la página (método, parámetros), en el hilo que lee el WebSocket.</summary>
        public event Action<string, JObject> Evento;

        public static async Task<Chromium> IniciarAsync()
        {
            var chromium = new Chromium();
            try
            {
                await chromium.ConectarAsync();
                return chromium;
            }
            catch
            {
                chromium.Dispose();
                throw;
            }
        }

        private async Task ConectarAsync()
        {
            Directory.CreateDirectory(_perfil);
            // chromium reemplaza al sh (mismo pid); el subshell lo termina cuando se cierra su entrada, también si
            // este proceso muere sin llamar a Dispose.
            _proceso = Process.Start(new ProcessStartInfo("sh", $"-c \"exec 3<&0; (read x <&3; kill $$) & exec chromium {Opciones} --user-data-dir='{_perfil}' about:blank\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _proceso.OutputDataReceived += (s, e) => { };
            _proceso.ErrorDataReceived += (s, e) => _ultimaLinea = e.Data ?? _ultimaLinea;
            _proceso.BeginOutputReadLine();
            _proceso.BeginErrorReadLine();

            // chromium escribe el puerto elegido en DevToolsActivePort cuando ya escucha.
            var archivoPuerto = Path.Combine(_perfil, "DevToolsActivePort");
            string urlPagina = null;
            for (var i = 0; i < 300 && urlPagina == null; i++)
            {
                if (_proceso.HasExited)
                    throw new InvalidOperationException("chromium terminó al iniciar: " + _ultimaLinea);

                var lineas = File.Exists(archivoPuerto) ? File.ReadAllLines(archivoPuerto) : new string[0];
                if (lineas.Length >= 2)
                {
                    using var web = new WebClient { Proxy = null };
                    var paginas = JArray.Parse(web.DownloadString($"http://127.0.0.1:{lineas[0].Trim()}/json/list"));
                    urlPagina = (string)paginas.FirstOrDefault(p => (string)p["type"] == "page")?["webSocketDebuggerUrl"];
                }
                if (urlPagina == null) await Task.Delay(100);
            }
            if (urlPagina == null)
                throw new TimeoutException("chromium no abrió el puerto de DevTools.");

            _ws.Options.Proxy = null;
            await _ws.ConnectAsync(new Uri(urlPagina), CancellationToken.None);
            _ = Task.Run(RecibirAsync);
        }

        /// <summary>
        /// Envía un comando y devuelve su "result". La tarea se completa en el hilo lector, así una continuación
        /// sincrónica corre antes de que se lea el mensaje siguiente.
        /// </summary>
        public Task<JObject> Enviar(string metodo, object parametros = null)
        {
            var id = Interlocked.Increment(ref _ultimoId);
            var tcs = new TaskCompletionSource<JObject>();
            _pendientes[id] = tcs;
            var texto = JsonConvert.SerializeObject(new { id, method = metodo, @params = parametros ?? new { } });
            _ = EscribirAsync(Encoding.UTF8.GetBytes(texto), id);
            return tcs.Task;
        }

        private async Task EscribirAsync(byte[] bytes, int id)
        {
            await _envio.WaitAsync();
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                if (_pendientes.TryRemove(id, out var tcs)) tcs.TrySetException(ex);
            }
            finally
            {
                _envio.Release();
            }
        }

        private async Task RecibirAsync()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    using var mensaje = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        mensaje.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) break;

                    var json = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(mensaje.ToArray()), SinFechas);
                    if (json["id"] == null)
                        Evento?.Invoke((string)json["method"], json["params"] as JObject ?? new JObject());
                    else if (_pendientes.TryRemove((int)json["id"], out var tcs))
                    {
                        if (json["error"] is JObject error)
                            tcs.TrySetException(new InvalidOperationException((string)error["message"]));
                        else
                            tcs.TrySetResult(json["result"] as JObject ?? new JObject());
                    }
                }
            }
            catch
            {
                // Conexión cerrada: los comandos pendientes fallan abajo.
            }

            foreach (var id in _pendientes.Keys)
                if (_pendientes.TryRemove(id, out var tcs))
                    tcs.TrySetException(new InvalidOperationException("Se cerró la conexión con chromium."));
        }

        public void Dispose()
        {
            try
            {
                // Cerrar la entrada hace que el subshell termine a chromium, que cierra sus procesos hijos.
                _proceso?.StandardInput.Close();
                if (_proceso != null && !_proceso.WaitForExit(5000)) _proceso.Kill();
            }
            catch { }
            try { _ws.Dispose(); } catch { }
            try { Directory.Delete(_perfil, true); } catch { }
        }
    }
}
