/*
 * Defines the data for a management sales dashboard. VentasGerencialDashboardData groups one KPI
 * row with lists for the period series, product and seller rankings, the breakdown by receipt type
 * and collections by payment medium. Every row and the container itself carry monedaId and
 * monedaNom, so each figure keeps its currency next to it. Lists and the KPI object are created up
 * front, so a dashboard with no sales still holds empty collections rather than nulls.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DravaVo.Models.VentasGerencialModels
{
    public sealed class VentasGerencialCobroMedioRow
    {
        public string codigo { get; set; } = "";
        public string nombre { get; set; } = "";
        public decimal total { get; set; }
        public decimal porcentaje { get; set; }
        public string monedaId { get; set; } = "";
        public string monedaNom { get; set; } = "";
        public int contador { get; set; }
    }

    /// <summary>
    /// Holds the headline figures as plain values. Nothing in this class derives ticketPromedio or
    /// diferencia from the other members, so the filler must keep them consistent.
    /// </summary>
    public sealed class VentasGerencialKpiRow
    {
        public decimal ventasNeto { get; set; }
        public int cantidadComprobantes { get; set; }
        public decimal ticketPromedio { get; set; }
        public decimal cobrosNeto { get; set; }
        public decimal diferencia { get; set; }
        public string monedaId { get; set; } = "";
        public string monedaNom { get; set; } = "";
    }

    public sealed class VentasGerencialRankingRow
    {
        public string codigo { get; set; } = "";
        public string nombre { get; set; } = "";
        public decimal total { get; set; }
        public decimal porcentaje { get; set; }
        public string monedaId { get; set; } = "";
        public string monedaNom { get; set; } = "";
        public int contador { get; set; }
    }

    public sealed class VentasGerencialSeriePeriodoRow
    {
        public string periodoKey { get; set; } = "";
        public string periodoNom { get; set; } = "";
        public decimal total { get; set; }
        public int cantidad { get; set; }
        public string monedaId { get; set; } = "";
        public string monedaNom { get; set; } = "";
        public int contador { get; set; }
    }

    public sealed class VentasGerencialTipoComprobanteRow
    {
        public string codigo { get; set; } = "";
        public string nombre { get; set; } = "";
        public decimal total { get; set; }
        public decimal porcentaje { get; set; }
        public string monedaId { get; set; } = "";
        public string monedaNom { get; set; } = "";
        public int contador { get; set; }
    }

    public sealed class VentasGerencialDashboardData
    {
        public VentasGerencialKpiRow kpis { get; set; } = new VentasGerencialKpiRow();

        public List<VentasGerencialSeriePeriodoRow> serie { get; set; } =
            new List<VentasGerencialSeriePeriodoRow>();

        /// <summary>
        /// Products and sellers share VentasGerencialRankingRow, so codigo and nombre refer to a
        /// product in one list and to a seller in the other.
        /// </summary>
        public List<VentasGerencialRankingRow> rankingProductos { get; set; } =
            new List<VentasGerencialRankingRow>();

        public List<VentasGerencialRankingRow> rankingVendedores { get; set; } =
            new List<VentasGerencialRankingRow>();

        public List<VentasGerencialTipoComprobanteRow> porTipoComprobante { get; set; } =
            new List<VentasGerencialTipoComprobanteRow>();

        public List<VentasGerencialCobroMedioRow> cobrosPorMedio { get; set; } =
            new List<VentasGerencialCobroMedioRow>();

        public string monedaId { get; set; } = "";
        public string monedaNom { get; set; } = "";
    }
}
