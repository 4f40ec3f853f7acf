/*
 * Declares a report by its id, run on a SQL connection with its configuration, returning an
 * untyped result.
 */
using System.Data.SqlClient;
using DravaVo.Config;

namespace DravaVo.Reports
{
    public interface IReportDefinition
    {
        string ReportId { get; }
        object Run(SqlConnection connection, ReporteConfig config);
    }
}
