/*
 * Gathers fixed locations: JSON config and DSN files sit in one hard-coded dashboard folder, while
 * HTML pages sit beside the executable.
 */
using System;
using System.IO;

namespace DravaVo
{
    public static class AppPaths
    {
        public static readonly string BaseDashboardDir = @"C:\dorrolor\dashboard";
        public static string JsonConfigPath => Path.Combine(BaseDashboardDir, "reporte_siga.json");
        public static string DsnPath => Path.Combine(BaseDashboardDir, "conexion.dsn");
        public static string HtmlRootDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
    }
}
