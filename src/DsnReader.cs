/*
 * Reads an INI-style DSN file into a DsnConfig, then turns that config into a SQL Server
 * connection string, so Load's result feeds BuildSqlConnectionString.
 */
using System.Data.SqlClient;
using System;
using System.IO;

namespace DravaVo
{
    public static class DsnReader
    {
        public static DsnConfig Load(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("No se encontró el archivo DSN", path);
            var cfg = new DsnConfig();
            foreach (var raw in File.ReadAllLines(path))
            {
                var trimmed = raw.Trim();
                // Blank lines, [section] headers and ; comments are skipped, so keys from every
                // section land in one config.
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("[") || trimmed.StartsWith(";")) continue;
                // Splitting into at most two parts keeps any later '=' in the value, e.g. PWD=a=b
                // gives a=b.
                var parts = trimmed.Split(new[] { '=' }, 2);
                if (parts.Length != 2) continue;
                var key = parts[0].Trim().ToUpperInvariant();
                var val = parts[1].Trim();
                // Keys match in any case; unknown keys are ignored and a repeated key keeps its
                // last value.
                switch (key)
                {
                    case "DRIVER": cfg.Driver = val; break;
                    case "UID": cfg.Uid = val; break;
                    case "PWD": cfg.Pwd = val; break;
                    case "DATABASE": cfg.Database = val; break;
                    case "SERVER": cfg.Server = val; break;
                    // Only YES or TRUE, in any case, turn this on; values such as 1 leave it
                    // false.
                    case "TRUSTED_CONNECTION": cfg.TrustedConnection = val.Equals("YES", StringComparison.OrdinalIgnoreCase) || val.Equals("TRUE", StringComparison.OrdinalIgnoreCase); break;
                }
            }
            return cfg;
        }

        public static string BuildSqlConnectionString(DsnConfig cfg)
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = cfg.Server,
                InitialCatalog = cfg.Database
            };
            if (cfg.TrustedConnection) { b.IntegratedSecurity = true; }
            else { b.IntegratedSecurity = false; b.UserID = cfg.Uid; b.Password = cfg.Pwd; }
            return b.ConnectionString;
        }
    }
}
