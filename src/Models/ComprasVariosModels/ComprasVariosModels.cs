/*
 * Defines flat rows for a three-level purchase breakdown by family, group and brand, plus a
 * container with one list per level. Each row repeats its parents' ids and display texts, so
 * children relate to parents by matching famId and gruId rather than by nesting. importe holds
 * each node's amount. Texts start empty and lists start empty rather than null.
 */
using System.Collections.Generic;

namespace DravaVo.Models.ComprasVariosNodos
{
    // =========================================================
    // NODOS (estilo Stock) : Familia -> Grupo -> Marca
    // =========================================================
    public sealed class ComprasFamiliaRow
    {
        public int famId { get; set; }
        public string famDsp { get; set; } = string.Empty;
        public decimal importe { get; set; }
    }

    public sealed class ComprasGrupoRow
    {
        public int famId { get; set; }
        public int gruId { get; set; }
        public string famDsp { get; set; } = string.Empty;
        public string gruDsp { get; set; } = string.Empty;
        public decimal importe { get; set; }
    }

    public sealed class ComprasMarcaRow
    {
        public int famId { get; set; }
        public int gruId { get; set; }
        public int marId { get; set; }

        public string famDsp { get; set; } = string.Empty;
        public string gruDsp { get; set; } = string.Empty;
        public string marDsp { get; set; } = string.Empty;

        public decimal importe { get; set; }
    }

    public sealed class ComprasFamGruMarData
    {
        public List<ComprasFamiliaRow> familias { get; set; } = new List<ComprasFamiliaRow>();
        public List<ComprasGrupoRow> grupos { get; set; } = new List<ComprasGrupoRow>();
        public List<ComprasMarcaRow> marcas { get; set; } = new List<ComprasMarcaRow>();
    }
}
