/*
 * Defines sales amounts at three levels of a product hierarchy: family, group and brand. Each
 * deeper row repeats the ids and descriptions of its parents, so any one list can be shown or
 * grouped on its own without joining to the others. VentasFamGruMarData groups the three lists,
 * which start empty.
 */
using System.Collections.Generic;

namespace DravaVo.Models.VentasVariosModels
{
    public sealed class VentasFamiliaRow
    {
        /// <summary>
        /// Hierarchy ids here are int, while the ranking rows elsewhere in this document use string
        /// codes.
        /// </summary>
        public int famId { get; set; }
        public string famDsp { get; set; } = string.Empty;
        public decimal importe { get; set; }
    }

    public sealed class VentasGrupoRow
    {
        public int famId { get; set; }
        public string famDsp { get; set; } = string.Empty;
        public int gruId { get; set; }
        public string gruDsp { get; set; } = string.Empty;
        public decimal importe { get; set; }
    }

    public sealed class VentasMarcaRow
    {
        public int famId { get; set; }
        public string famDsp { get; set; } = string.Empty;
        public int gruId { get; set; }
        public string gruDsp { get; set; } = string.Empty;
        public int marId { get; set; }
        public string marDsp { get; set; } = string.Empty;
        public decimal importe { get; set; }
    }

    public sealed class VentasFamGruMarData
    {
        public List<VentasFamiliaRow> familias { get; set; } = new List<VentasFamiliaRow>();
        public List<VentasGrupoRow> grupos { get; set; } = new List<VentasGrupoRow>();
        public List<VentasMarcaRow> marcas { get; set; } = new List<VentasMarcaRow>();
    }
}
