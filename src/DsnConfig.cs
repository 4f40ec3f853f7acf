namespace DravaVo
{
    /// <summary>
    /// Valores leídos de conexion.dsn por DsnReader.
    /// </summary>
    public class DsnConfig
    {
        public string Driver { get; set; }
        public string Uid { get; set; }
        public string Pwd { get; set; }
        public string Database { get; set; }
        public string Server { get; set; }
        public bool TrustedConnection { get; set; }
    }
}
