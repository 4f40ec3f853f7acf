/*
 * Holds the purchase totals of one ComprasVarios run as three flat lists, one per level: family,
 * then family plus group, then family plus group plus brand. Each row repeats its parent ids and
 * labels, so any list can be shown on its own.
 */
using System.Collections.Generic;






namespace DravaVo.Models

{
    public sealed class ComprasVariosModels

    {

        public sealed class ComprasFamGruMarData

        {

            /// <summary>
            /// The lists are get-only, so a caller fills the existing instances in place.
            /// </summary>
            public List<ComprasFamiliaRow> familias { get; } = new();

            public List<ComprasGrupoRow> grupos { get; } = new();

            public List<ComprasMarcaRow> marcas { get; } = new();

        }



        public sealed class ComprasFamiliaRow

        {

            public int famId { get; set; }

            public string famDsp { get; set; } = "";

            public decimal importe { get; set; }

        }



        /// <summary>
        /// Keyed by family and group together; the same group id can appear under two families as
        /// two rows.
        /// </summary>
        public sealed class ComprasGrupoRow

        {

            public int famId { get; set; }

            public string famDsp { get; set; } = "";

            public int gruId { get; set; }

            public string gruDsp { get; set; } = "";

            public decimal importe { get; set; }

        }



        public sealed class ComprasMarcaRow

        {

            public int famId { get; set; }

            public string famDsp { get; set; } = "";

            public int gruId { get; set; }

            public string gruDsp { get; set; } = "";

            public int marId { get; set; }

            public string marDsp { get; set; } = "";

            public decimal importe { get; set; }

        }

    }

}
