/*
 * Finds every concrete class in this assembly that implements IReportDefinition, creates one
 * instance of each through its parameterless constructor, and indexes them by ReportId without
 * regard to case. The map is built by the static initializer on first use of ReportFactory. A
 * failing constructor, a blank id or a duplicate id therefore surfaces as a
 * TypeInitializationException and leaves the class unusable for the rest of the process. The same
 * instance is returned by every Get call, so any state a report keeps is shared between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DravaVo.Reports
{
    public static class ReportFactory
    {
        private static readonly Dictionary<string, IReportDefinition> _map =
            BuildMap(typeof(ReportFactory).Assembly);

        private static Dictionary<string, IReportDefinition> BuildMap(Assembly asm)
        {
            var iface = typeof(IReportDefinition);

            var map = new Dictionary<string, IReportDefinition>(StringComparer.OrdinalIgnoreCase);

            // Sorting by full name makes the creation order fixed, and with it which class a
            // duplicate error names as already registered.
            var types = asm.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && iface.IsAssignableFrom(t))
                .OrderBy(t => t.FullName)
                .ToList();

            foreach (var t in types)
            {
                IReportDefinition instance;

                try
                {
                    instance = (IReportDefinition)Activator.CreateInstance(t);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"No se pudo instanciar el reporte '{t.FullName}'. " +
                        "Asegurate de que tenga constructor público sin parámetros.", ex);
                }

                var id = instance.ReportId;

                if (string.IsNullOrWhiteSpace(id))
                    throw new InvalidOperationException($"ReportId vacío/nulo en: {t.FullName}");

                // Because the comparer ignores case, ids that differ only in case count as
                // duplicates.
                if (map.ContainsKey(id))
                {
                    var existing = map[id].GetType().FullName;
                    throw new InvalidOperationException(
                        $"ReporteId duplicado: '{id}'. Ya registrado por: {existing}. Duplicado en: {t.FullName}");
                }

                map.Add(id, instance);
            }

            return map;
        }

        /// <summary>
        /// Throws ArgumentException for a blank id. An unknown id throws InvalidOperationException,
        /// whose message lists every registered id on its own line.
        /// </summary>
        public static IReportDefinition Get(string reportId)
        {
            if (string.IsNullOrWhiteSpace(reportId))
                throw new ArgumentException("El reporteId no puede ser nulo ni vacío.", nameof(reportId));

            if (!_map.TryGetValue(reportId, out var def))
            {
                var disponibles = string.Join("\n- ", GetAllIds());
                throw new InvalidOperationException(
                    $"Reporte no Registrado: {reportId}\n\nDisponibles:\n- {disponibles}");
            }

            return def;
        }

        /// <summary>
        /// A non-throwing check: blank or unknown ids return false.
        /// </summary>
        public static bool Exists(string reportId)
        {
            if (string.IsNullOrWhiteSpace(reportId)) return false;
            return _map.ContainsKey(reportId);
        }

        public static IReadOnlyList<string> GetAllIds() =>
            _map.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();

        public static IReadOnlyList<(string reportId, string className)> GetAll() =>
            _map.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kvp => (kvp.Key, kvp.Value.GetType().FullName))
                .ToList()
                .AsReadOnly();

        /// <summary>
        /// Produces one "id -&gt; class" line per report, sorted by id.
        /// </summary>
        public static string DebugDump()
        {
            var lines = GetAll().Select(x => $"{x.reportId} -> {x.className}");
            return string.Join(Environment.NewLine, lines);
        }
    }
}
