/*
 * Checks a report configuration against the ReportFactory registry and, optionally, against the
 * script folder on disk, and returns the outcome as a ReportResolution. ResolveOrThrow trims
 * reporteId and scriptsFolder, rejects blank values and unregistered ids, then expects a
 * JavaScript file named after the id under scriptsRoot and scriptsFolder. Every failure is an
 * InvalidOperationException whose message lists the values received and what was found.
 * DebugConfigAndFactory builds similar diagnostic text without performing these validations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DravaVo.Runtime
{
    /// <summary>
    /// Result of ResolveOrThrow. JsExists is also false when the file check was skipped, so it does
    /// not prove the file is missing.
    /// </summary>
    public sealed class ReportResolution
    {
        public string ReportId { get; set; }
        public string ScriptsFolder { get; set; }
        public string ExpectedJsFileName { get; set; }
        public string ExpectedJsFullPath { get; set; }
        public bool JsExists { get; set; }

        /// <summary>
        /// The registry ids as read during resolution.
        /// </summary>
        public IReadOnlyList<string> AvailableReportIds { get; set; }
    }

    public static class ReportResolve
    {
        /// <summary>
        /// Resuelve reporte REAL (C#) por reporteId y valida que exista.
        /// </summary>
        /// <param name="checkJsExists">
        /// Por defecto TRUE: para legacy (php=legacy/*.php) no existe JS y puede fallar.
        /// En reportes modelo (Ratios), se recomienda setear FALSE y validar en C#.
        /// </param>
        public static ReportResolution ResolveOrThrow(
            DravaVo.Config.ReporteConfig config,
            string scriptsRoot,
            bool checkJsExists = true)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            // A null value becomes empty, so missing and blank values fail the checks below with
            // the same message.
            var reporteId = (config.reporteId ?? "").Trim();
            var scriptsFolder = (config.scriptsFolder ?? "").Trim();

            if (string.IsNullOrWhiteSpace(reporteId))
                throw new InvalidOperationException("JSON inválido: 'reporteId' viene vacío.");

            if (string.IsNullOrWhiteSpace(scriptsFolder))
                throw new InvalidOperationException("JSON inválido: 'scriptsFolder' viene vacío.");

            // Read before the Exists check so the error message can list every registered id.
            var allIds = DravaVo.Reports.ReportFactory.GetAllIds();

            if (!DravaVo.Reports.ReportFactory.Exists(reporteId))
            {
                throw new InvalidOperationException(
                    "ReporteId no registrado en Factory.\n\n" +
                    $"reporteId recibido: '{reporteId}'\n" +
                    $"scriptsFolder recibido: '{scriptsFolder}'\n\n" +
                    "Reportes disponibles:\n- " + string.Join("\n- ", allIds)
                );
            }

            var expectedJsName = reporteId + ".js";
            // A null scriptsRoot gives a path relative to the current directory. If scriptsFolder
            // is an absolute path, Path.Combine discards scriptsRoot. For example, root "r",
            // folder "ventas" and id "Ratios" give r/ventas/Ratios.js.
            var expectedJsPath = Path.Combine(scriptsRoot ?? "", scriptsFolder, expectedJsName);

            bool exists = false;
            if (checkJsExists)
            {
                // Any exception is treated as a missing file.
                try { exists = File.Exists(expectedJsPath); } catch { exists = false; }

                if (!exists)
                {
                    var dir = Path.Combine(scriptsRoot ?? "", scriptsFolder);

                    // Stays empty if listing the folder throws, and the error is then raised
                    // without folder details.
                    string jsList = "";
                    try
                    {
                        if (Directory.Exists(dir))
                        {
                            // Names are sorted case-insensitively, and at most 50 are shown to
                            // keep the message bounded.
                            var files = Directory.GetFiles(dir, "*.js")
                                .Select(Path.GetFileName)
                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            jsList = files.Count > 0
                                ? "\n\nJS encontrados en esa carpeta:\n- " + string.Join("\n- ", files.Take(50))
                                : "\n\nLa carpeta existe pero no tiene .js.";
                        }
                        else
                        {
                            jsList = "\n\nLa carpeta de scripts NO existe: " + dir;
                        }
                    }
                    catch { /* ignore */ }

                    throw new InvalidOperationException(
                        "No se encontró el JS esperado para el reporte.\n\n" +
                        $"reporteId: '{reporteId}'\n" +
                        $"scriptsFolder: '{scriptsFolder}'\n" +
                        $"scriptsRoot: '{scriptsRoot}'\n\n" +
                        $"JS esperado: {expectedJsPath}" +
                        jsList
                    );
                }
            }

            // When checkJsExists is false, no disk access happens at all.
            return new ReportResolution
            {
                ReportId = reporteId,
                ScriptsFolder = scriptsFolder,
                ExpectedJsFileName = expectedJsName,
                ExpectedJsFullPath = expectedJsPath,
                JsExists = exists,
                AvailableReportIds = allIds
            };
        }

        /// <summary>
        /// Accepts a null config and never throws for an unregistered id. It only reports the
        /// expected script path, whether that file exists, and the registry ids.
        /// </summary>
        public static string DebugConfigAndFactory(
            DravaVo.Config.ReporteConfig config,
            string scriptsRoot)
        {
            var reporteId = (config?.reporteId ?? "").Trim();
            var scriptsFolder = (config?.scriptsFolder ?? "").Trim();
            var ids = DravaVo.Reports.ReportFactory.GetAllIds();

            var expectedJs = Path.Combine(scriptsRoot ?? "", scriptsFolder, reporteId + ".js");

            return
                "=== DEBUG REPORT ===\n" +
                $"reporteId: '{reporteId}'\n" +
                $"scriptsFolder: '{scriptsFolder}'\n" +
                $"scriptsRoot: '{scriptsRoot}'\n" +
                $"JS esperado: '{expectedJs}'\n" +
                $"JS existe: {File.Exists(expectedJs)}\n\n" +
                "=== FACTORY IDS ===\n" +
                "- " + string.Join("\n- ", ids);
        }
    }
}
