/*
 * Defines plain row types for sales and purchase rankings, collections by payment form, a monthly
 * sales summary and a daily sales ranking. Each class only holds values and has no behaviour.
 * Every string member starts empty, through either a property initializer or a constructor, so a
 * row built without data never exposes null text. Numeric members keep their zero defaults until a
 * filler sets them. Amounts and percentages are decimal and counters and positions are int, so a
 * filler must convert reader values to those types.
 */
using System.Data.SqlClient;

namespace DravaVo.Models
{
    /// <summary>
    /// Keeps importe, costo and rentabilidad as separate decimals next to contador and porcentaje.
    /// A product row therefore shows its margin alongside the amounts it comes from.
    /// </summary>
    public class RankingVentaRentabilidadRow
    {
        public string proId { get; set; } = string.Empty;
        public string proDes { get; set; } = string.Empty;
        public int contador { get; set; }
        public decimal importe { get; set; }
        public decimal costo { get; set; }
        public decimal rentabilidad { get; set; }
        public decimal porcentaje { get; set; }
    }

    /// <summary>
    /// This row and the client row below it have the same shape. They differ only in the id and
    /// name pair they carry.
    /// </summary>
    public class RankingVentaVendedorRow
    {
        public string venId { get; set; } = string.Empty;
        public string venNom { get; set; } = string.Empty;
        public int contador { get; set; }
        public decimal cantidad { get; set; }
        public decimal porcentaje { get; set; }
    }

    public class RankingVentaClienteRow
    {
        public string cliId { get; set; } = string.Empty;
        public string cliNom { get; set; } = string.Empty;
        public int contador { get; set; }
        public decimal cantidad { get; set; }
        public decimal porcentaje { get; set; }
    }

    /// <summary>
    /// In the purchase ranking rows, puesto is a plain int that stays 0 unless the filler assigns
    /// it. Nothing in these classes numbers rows.
    /// </summary>
    public class RankingCompraProveedorTotalRow
    {
        public int puesto { get; set; }
        public string proveedorId { get; set; }
        public string proveedorNom { get; set; }
        public decimal total { get; set; }
        public decimal porcentaje { get; set; }

        public RankingCompraProveedorTotalRow()
        {
            proveedorId = string.Empty;
            proveedorNom = string.Empty;
        }
    }

    public class RankingCompraProductoTotalRow
    {
        public int puesto { get; set; }
        public string codigo { get; set; }
        public string descripcion { get; set; }
        public decimal total { get; set; }
        public decimal porcentaje { get; set; }

        public RankingCompraProductoTotalRow()
        {
            codigo = string.Empty;
            descripcion = string.Empty;
        }
    }

    public class RankingCompraProductoCantidadRow
    {
        public int puesto { get; set; }
        public string codigo { get; set; }
        public string descripcion { get; set; }
        public decimal cantidad { get; set; }
        public decimal porcentaje { get; set; }

        public RankingCompraProductoCantidadRow()
        {
            codigo = string.Empty;
            descripcion = string.Empty;
        }
    }

    /// <summary>
    /// This row identifies a supplier by ruc and nombre instead of the id and name pair the
    /// total-based supplier row uses. Its constructor sets every member explicitly, including the
    /// numeric ones that would default to zero anyway.
    /// </summary>
    public sealed class RankingCompraProveedorCantidadRow
    {
        public int puesto { get; set; }
        public string ruc { get; set; }
        public string nombre { get; set; }
        public decimal cantidad { get; set; }
        public decimal porcentaje { get; set; }

        public RankingCompraProveedorCantidadRow()
        {
            puesto = 0;
            ruc = "";
            nombre = "";
            cantidad = 0;
            porcentaje = 0;
        }
    }

    /// <summary>
    /// Carries moneda as text next to forma, so one payment form can appear once per currency.
    /// </summary>
    public class CobrosPorFormaPagoRow
    {
        public string moneda { get; set; }
        public string forma { get; set; }
        public decimal total { get; set; }
        public decimal porcentaje { get; set; }

        public CobrosPorFormaPagoRow()
        {
            moneda = string.Empty;
            forma = string.Empty;
        }
    }

    public class RankingVentaProductoRow
    {
        public string proId { get; set; } = string.Empty;
        public string proDes { get; set; } = string.Empty;
        public int contador { get; set; }
        public decimal cantidad { get; set; }
        public decimal porcentaje { get; set; }
    }

    /// <summary>
    /// The monthly summary keeps a sortable mesKey apart from the display name mesNom. facturaDesde
    /// and facturaHasta are strings, so the first and last invoice of the month pass through
    /// unparsed.
    /// </summary>
    public class ResumenVentaMesRow
    {
        public int contador { get; set; }
        public string mesKey { get; set; }
        public string mesNom { get; set; }
        public string facturaDesde { get; set; }
        public string facturaHasta { get; set; }
        public decimal totalMes { get; set; }
        public decimal porcentaje { get; set; }

        public ResumenVentaMesRow()
        {
            mesKey = string.Empty;
            mesNom = string.Empty;
            facturaDesde = string.Empty;
            facturaHasta = string.Empty;
        }
    }

    /// <summary>
    /// This is the daily counterpart of the monthly row. It has a ranking position in place of
    /// contador and diaKey/diaNom in place of the month pair.
    /// </summary>
    public class RankingVentaDiaRow
    {
        public int ranking { get; set; }

        public string diaKey { get; set; }
        public string diaNom { get; set; }

        public string facturaDesde { get; set; }
        public string facturaHasta { get; set; }

        public decimal totalDia { get; set; }
        public decimal porcentaje { get; set; }

        public RankingVentaDiaRow()
        {
            diaKey = string.Empty;
            diaNom = string.Empty;
            facturaDesde = string.Empty;
            facturaHasta = string.Empty;
        }
    }
}
