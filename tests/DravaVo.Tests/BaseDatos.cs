using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using DravaVo.Config;
using DravaVo.Reports;
using Newtonsoft.Json.Linq;

namespace DravaVo.Tests
{
    /// <summary>
    /// Corre un reporte como lo hace Form1: conexión armada por DsnReader desde dashboard/conexion.dsn
    /// (el stand-in de SQL Server que levanta run.sh) y ReportFactory.Get(id).Run.
    /// </summary>
    public static class BaseDatos
    {
        public static object Correr(string reporteId, string empresa = "1", string desde = "2024-01-01", string hasta = "2024-02-29",
            string top = "Todos", System.Action<FiltrosConfig> filtros = null)
        {
            var config = new ReporteConfig { empresaId = empresa, reporteId = reporteId, scriptsFolder = "Graficos" };
            config.filtros.fechaDesde = desde;
            config.filtros.fechaHasta = hasta;
            config.opciones.top = top;
            filtros?.Invoke(config.filtros);

            var dsn = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "conexion.dsn");
            using var conn = new SqlConnection(DsnReader.BuildSqlConnectionString(DsnReader.Load(dsn)));
            conn.Open();
            return ReportFactory.Get(reporteId).Run(conn, config);
        }

        /// <summary>El resultado como JSON, igual que lo recibe la página.</summary>
        public static JToken Json(object datos) => JToken.FromObject(datos);

        public static List<string> Filas(JToken lista, params string[] campos)
        {
            var r = new List<string>();
            foreach (var f in lista)
            {
                var partes = new List<string>();
                // Los importes se comparan con dos decimales, sea cual sea la escala que traigan.
                foreach (var c in campos)
                    partes.Add(f[c]?.Type == JTokenType.Float ? ((decimal)f[c]).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : f[c]?.ToString());
                r.Add(string.Join("|", partes));
            }
            return r;
        }
    }
}
