namespace DravaVo.Reports.VentasGerencialReports
{
    internal static class VentasGerencialHelpers
    {
        public static string Norm(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return "";
            var s = v.Trim();

            if (s.Equals("Todos", System.StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Todas", System.StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Consolidado", System.StringComparison.OrdinalIgnoreCase))
                return "";

            return s;
        }

        public static System.DateTime? ParseDate(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;

            var s = v.Trim();
            // Dashes are removed first, so a ten-character dashed date becomes eight digits and
            // goes through the exact yyyyMMdd parse.
            var cleaned = s.Replace("-", "");

            if (cleaned.Length == 8 &&
                System.DateTime.TryParseExact(
                    cleaned,
                    "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var d2))
                return d2;

            // The fallback parses the trimmed original with the current culture, so the same text
            // can give different dates on machines with different regional settings.
            if (System.DateTime.TryParse(s, out var d1))
                return d1;

            return null;
        }

        public static int? ParseTopNullable(string? topRaw)
        {
            if (string.IsNullOrWhiteSpace(topRaw)) return null;

            var s = topRaw.Trim().ToLowerInvariant();
            if (s is "todos" or "todas" or "consolidado")
                return null;

            // int.TryParse runs on the untrimmed raw text, and its default style accepts
            // surrounding spaces, so " 10 " gives 10. A value of "0", "-5" or "abc" gives null.
            return (int.TryParse(topRaw, out var t) && t > 0) ? t : null;
        }

        public static int ParseTopOrDefault(string? topRaw, int defaultTop)
        {
            // For example, ("0", 20) gives 20 and ("15", 20) gives 15.
            var top = ParseTopNullable(topRaw);
            return top ?? defaultTop;
        }

        public static MonedaFiltro ParseMoneda(string? raw)
        {
            var txt = (raw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(txt))
                return new MonedaFiltro(1, "");

            if (txt.Equals("Todos", System.StringComparison.OrdinalIgnoreCase) ||
                txt.Equals("Todas", System.StringComparison.OrdinalIgnoreCase) ||
                txt.Equals("Consolidado", System.StringComparison.OrdinalIgnoreCase))
                return new MonedaFiltro(1, "");

            // Mode 1 with an empty id means all currencies. Mode 2 carries the trimmed currency
            // text as given, with no check that it exists.
            return new MonedaFiltro(2, txt);
        }

        /// <summary>
        /// The constructor replaces a null id with an empty one. default(MonedaFiltro) skips the
        /// constructor, though, and so has Mode 0 and a null MonId.
        /// </summary>
        public readonly struct MonedaFiltro
        {
            public readonly int Mode;
            public readonly string MonId;

            public MonedaFiltro(int mode, string monId)
            {
                Mode = mode;
                MonId = monId ?? "";
            }
        }
    }
}
