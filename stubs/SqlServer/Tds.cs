// Stand-in for SQL Server (no SQL Server runs here): the TDS 7.4 side that Mono's System.Data.SqlClient speaks.
// PRELOGIN without encryption, LOGIN7 accepted as is, SQL batches and RPC sp_executesql; the T-SQL is handed to Sesion.
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>One result column as it travels in COLMETADATA/ROW.</summary>
public enum TipoColumna { Int4, Int8, Decimal, Float, Texto, Fecha, FechaHora, Bit }

public sealed class Columna
{
    public string Nombre;
    public TipoColumna Tipo;
    public int Escala;
}

public sealed class ResultSet
{
    public List<Columna> Columnas = new();
    public List<object[]> Filas = new();
}

/// <summary>A T-SQL parameter or variable value: CLR value (DBNull for NULL) plus its T-SQL type name.</summary>
public sealed class Valor
{
    public object Dato = DBNull.Value;
    public string TipoSql = "nvarchar";
}

/// <summary>An error that goes back to the client as an ERROR token.</summary>
public sealed class ErrorSql(string mensaje, int numero = 50000) : Exception(mensaje)
{
    public int Numero { get; } = numero;
}

public sealed class TdsConexion(TcpClient cliente, Func<Sesion> crearSesion)
{
    private const int TamPaquete = 4096;
    private readonly NetworkStream _red = cliente.GetStream();
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    private Sesion _sesion;

    public void Atender()
    {
        try
        {
            using (cliente)
            {
                while (true)
                {
                    var (tipo, reset, datos) = LeerMensaje();
                    if (tipo < 0) return;
                    if (reset) _sesion?.Reiniciar();
                    switch (tipo)
                    {
                        case 0x12: EnviarPrelogin(); break;
                        case 0x10: Login(datos); break;
                        case 0x01: Ejecutar(() => _sesion.EjecutarLote(Encoding.Unicode.GetString(datos, SaltarEncabezados(datos), datos.Length - SaltarEncabezados(datos)), new()), false); break;
                        case 0x03: Ejecutar(() => Rpc(datos), true); break;
                        // An attention message only gets the acknowledging DONE: the previous
                        // batch ran to its end before this message was read, so nothing is
                        // cancelled, whereas SQL Server stops the running request.
                        case 0x06: Enviar(w => Done(w, 0xFD, 0x0020, 0)); break;
                        // Other message types, transaction-manager requests included, get a bare
                        // DONE and are not carried out, so a client transaction never begins or
                        // commits here, unlike in SQL Server.
                        default: Enviar(w => Done(w, 0xFD, 0, 0)); break;
                    }
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally { _sesion?.Dispose(); }
    }

    private (int tipo, bool reset, byte[] datos) LeerMensaje()
    {
        var ms = new MemoryStream();
        int tipo = -1; bool reset = false;
        var cab = new byte[8];
        while (true)
        {
            if (!LeerExacto(cab)) return (-1, false, null);
            if (tipo < 0) { tipo = cab[0]; reset = (cab[1] & 0x08) != 0; }
            var largo = (cab[2] << 8) | cab[3];
            var cuerpo = new byte[largo - 8];
            if (!LeerExacto(cuerpo)) return (-1, false, null);
            ms.Write(cuerpo);
            if ((cab[1] & 0x01) != 0) return (tipo, reset, ms.ToArray());
        }
    }

    private bool LeerExacto(byte[] buf)
    {
        int n = 0;
        while (n < buf.Length)
        {
            var r = _red.Read(buf, n, buf.Length - n);
            if (r <= 0) return false;
            n += r;
        }
        return true;
    }

    private void Enviar(Action<BinaryWriter> escribir)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.Unicode, true)) escribir(w);
        var datos = ms.ToArray();
        int pos = 0; byte id = 1;
        do
        {
            var n = Math.Min(TamPaquete - 8, datos.Length - pos);
            var ultimo = pos + n >= datos.Length;
            var paquete = new byte[n + 8];
            paquete[0] = 0x04; paquete[1] = (byte)(ultimo ? 1 : 0);
            paquete[2] = (byte)((n + 8) >> 8); paquete[3] = (byte)(n + 8);
            paquete[6] = id++;
            Array.Copy(datos, pos, paquete, 8, n);
            _red.Write(paquete);
            pos += n;
        } while (pos < datos.Length);
    }

    private void EnviarPrelogin()
    {
        // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS.
        byte[][] valores = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        byte[] tokens = { 0, 1, 2, 3, 4 };
        Enviar(w =>
        {
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                w.Write(tokens[i]); EscribirBE(w, (ushort)offset); EscribirBE(w, (ushort)valores[i].Length);
                offset += valores[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var v in valores) w.Write(v);
        });
    }

    private void Login(byte[] d)
    {
        int off = BitConverter.ToUInt16(d, 68), len = BitConverter.ToUInt16(d, 70);
        // The login's database only goes back in the ENVCHANGE; queries run on the PostgreSQL
        // database of the connection string, whereas SQL Server switches to the named database.
        var db = len > 0 ? Encoding.Unicode.GetString(d, off, len * 2) : "master";
        _sesion = crearSesion();
        Enviar(w =>
        {
            EnvChange(w, 1, BVarChar(db), BVarChar("master"));
            var col = new byte[] { 5 }.Concat(Collation).ToArray();
            EnvChange(w, 7, col, new byte[] { 0 });
            EnvChange(w, 4, BVarChar(TamPaquete.ToString()), BVarChar(TamPaquete.ToString()));
            var prog = BVarChar("DravaVo SQL stand-in");
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + prog.Length + 4));
            w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); w.Write(prog); w.Write(new byte[] { 16, 0, 0, 0 });
            Done(w, 0xFD, 0, 0);
        });
    }

    private static void EnvChange(BinaryWriter w, byte tipo, byte[] nuevo, byte[] viejo)
    {
        w.Write((byte)0xE3); w.Write((ushort)(1 + nuevo.Length + viejo.Length)); w.Write(tipo); w.Write(nuevo); w.Write(viejo);
    }

    private static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    private static int SaltarEncabezados(byte[] d) => (int)BitConverter.ToUInt32(d, 0);

    private void Ejecutar(Func<List<ResultSet>> trabajo, bool esRpc)
    {
        List<ResultSet> resultados; string error = null; int numero = 0;
        try { resultados = trabajo(); }
        catch (Exception ex)
        {
            // Result sets made before the failing statement are dropped and no later statement
            // runs, while SQL Server has already sent the earlier results and carries on after
            // many statement errors.
            resultados = new();
            error = ex is ErrorSql es ? es.Message : ex is Npgsql.PostgresException pe ? pe.MessageText : ex.Message;
            numero = ex is ErrorSql e2 ? e2.Numero : 50000;
            Console.Error.WriteLine("[sqlserver] " + error);
        }
        Enviar(w =>
        {
            foreach (var rs in resultados) EscribirResultado(w, rs, esRpc);
            if (error != null)
            {
                var msg = Encoding.Unicode.GetBytes(error); var srv = BVarChar("DRAVAVO"); var proc = BVarChar("");
                w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length + srv.Length + proc.Length + 4));
                w.Write(numero); w.Write((byte)1); w.Write((byte)16);
                w.Write((ushort)error.Length); w.Write(msg); w.Write(srv); w.Write(proc); w.Write(1);
            }
            if (esRpc) { w.Write((byte)0x79); w.Write(0); Done(w, 0xFE, (ushort)(error != null ? 2 : 0), 0); }
            else Done(w, 0xFD, (ushort)(error != null ? 2 : 0), 0);
        });
    }

    private static void Done(BinaryWriter w, byte token, ushort estado, long filas)
    {
        w.Write(token); w.Write(estado); w.Write((ushort)0xC1); w.Write(filas);
    }

    // ---------------- RPC ----------------

    private List<ResultSet> Rpc(byte[] d)
    {
        int p = SaltarEncabezados(d);
        var nameLen = BitConverter.ToUInt16(d, p); p += 2;
        string proc;
        if (nameLen == 0xFFFF) { proc = BitConverter.ToUInt16(d, p) == 10 ? "sp_executesql" : "proc" + BitConverter.ToUInt16(d, p); p += 2; }
        else { proc = Encoding.Unicode.GetString(d, p, nameLen * 2); p += nameLen * 2; }
        p += 2; // option flags
        var parametros = new List<(string nombre, Valor valor)>();
        while (p < d.Length)
        {
            int nl = d[p++];
            var nombre = Encoding.Unicode.GetString(d, p, nl * 2); p += nl * 2;
            // This status byte, which marks OUTPUT parameters, is skipped and no RETURNVALUE token
            // is written, so OUTPUT values never come back, unlike in SQL Server.
            p++; // status flags
            parametros.Add((nombre, LeerValor(d, ref p)));
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new ErrorSql("Procedimiento no soportado: " + proc);
        var variables = new Dictionary<string, Valor>(StringComparer.OrdinalIgnoreCase);
        // The parameter-definition string in the second parameter is not read, so each variable's
        // type comes from its TDS value; SQL Server declares the variables from that definition.
        foreach (var (nombre, valor) in parametros.Skip(2)) variables[nombre] = valor;
        return _sesion.EjecutarLote((string)parametros[0].valor.Dato, variables);
    }

    private static Valor LeerValor(byte[] d, ref int p)
    {
        byte tipo = d[p++];
        var v = new Valor();
        switch (tipo)
        {
            case 0xE7: case 0xA7: case 0xAF: case 0xEF:
            {
                var max = BitConverter.ToUInt16(d, p); p += 2 + 5;
                bool unicode = tipo == 0xE7 || tipo == 0xEF;
                v.TipoSql = tipo switch { 0xE7 => "nvarchar", 0xA7 => "varchar", 0xAF => "char", _ => "nchar" };
                byte[] bytes;
                if (max == 0xFFFF)
                {
                    var total = BitConverter.ToUInt64(d, p); p += 8;
                    if (total == ulong.MaxValue) return v;
                    var ms = new MemoryStream();
                    while (true)
                    {
                        var n = BitConverter.ToInt32(d, p); p += 4;
                        if (n == 0) break;
                        ms.Write(d, p, n); p += n;
                    }
                    bytes = ms.ToArray();
                }
                else
                {
                    var n = BitConverter.ToUInt16(d, p); p += 2;
                    if (n == 0xFFFF) return v;
                    bytes = d[p..(p + n)]; p += n;
                }
                var s = unicode ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                // Fixed-length types compare without their padding, as SQL Server does.
                v.Dato = tipo == 0xAF || tipo == 0xEF ? s.TrimEnd(' ') : s;
                return v;
            }
            case 0x63: case 0x23:
            {
                p += 4 + 5;
                var n = BitConverter.ToInt32(d, p); p += 4;
                v.TipoSql = "nvarchar";
                if (n < 0) return v;
                v.Dato = tipo == 0x63 ? Encoding.Unicode.GetString(d, p, n) : Encoding.Latin1.GetString(d, p, n);
                p += n;
                return v;
            }
            case 0x26:
            {
                var max = d[p++]; var n = d[p++];
                v.TipoSql = max == 8 ? "bigint" : max == 2 ? "smallint" : max == 1 ? "tinyint" : "int";
                if (n == 0) return v;
                v.Dato = n switch { 1 => (object)(int)d[p], 2 => (int)BitConverter.ToInt16(d, p), 4 => BitConverter.ToInt32(d, p), _ => BitConverter.ToInt64(d, p) };
                p += n;
                return v;
            }
            case 0x6A: case 0x6C:
            {
                p++; var prec = d[p++]; var escala = d[p++]; var n = d[p++];
                v.TipoSql = $"decimal({prec},{escala})";
                if (n == 0) return v;
                var signo = d[p];
                var mag = new BigInteger(d.AsSpan(p + 1, n - 1), isUnsigned: true, isBigEndian: false);
                p += n;
                var dec = (decimal)mag / (decimal)BigInteger.Pow(10, escala);
                v.Dato = signo == 1 ? dec : -dec;
                return v;
            }
            case 0x6D:
            {
                p++; var n = d[p++];
                v.TipoSql = "float";
                if (n == 0) return v;
                v.Dato = n == 4 ? BitConverter.ToSingle(d, p) : BitConverter.ToDouble(d, p);
                p += n;
                return v;
            }
            case 0x68:
            {
                p++; var n = d[p++];
                v.TipoSql = "bit";
                if (n == 0) return v;
                v.Dato = d[p++] != 0;
                return v;
            }
            case 0x28:
            {
                var n = d[p++];
                v.TipoSql = "date";
                if (n == 0) return v;
                v.Dato = new DateTime(1, 1, 1).AddDays(d[p] | (d[p + 1] << 8) | (d[p + 2] << 16));
                p += 3;
                return v;
            }
            case 0x6F:
            {
                p++; var n = d[p++];
                v.TipoSql = "datetime";
                if (n == 0) return v;
                if (n == 4)
                    v.Dato = new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, p)).AddMinutes(BitConverter.ToUInt16(d, p + 2));
                else
                    v.Dato = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, p)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, p + 4) * 10 / 3.0));
                p += n;
                return v;
            }
            case 0x2A:
            {
                var escala = d[p++]; var n = d[p++];
                v.TipoSql = "datetime2";
                if (n == 0) return v;
                var tlen = n - 3;
                ulong t = 0;
                for (int i = tlen - 1; i >= 0; i--) t = (t << 8) | d[p + i];
                var dias = d[p + tlen] | (d[p + tlen + 1] << 8) | (d[p + tlen + 2] << 16);
                v.Dato = new DateTime(1, 1, 1).AddDays(dias).AddTicks((long)(t * Math.Pow(10, 7 - escala)));
                p += n;
                return v;
            }
            default:
                throw new ErrorSql($"Tipo de parámetro TDS no soportado: 0x{tipo:X2}");
        }
    }

    // ---------------- Results ----------------

    private static void EscribirResultado(BinaryWriter w, ResultSet rs, bool esRpc)
    {
        w.Write((byte)0x81); w.Write((ushort)rs.Columnas.Count);
        foreach (var c in rs.Columnas)
        {
            // Every column is marked nullable, whereas SQL Server reports the real nullability.
            w.Write(0); w.Write((ushort)0x0001);
            switch (c.Tipo)
            {
                case TipoColumna.Int4: w.Write((byte)0x26); w.Write((byte)4); break;
                case TipoColumna.Int8: w.Write((byte)0x26); w.Write((byte)8); break;
                // Decimals always go with precision 38 and the scale taken from the values, not
                // the column type's precision and scale that SQL Server sends.
                case TipoColumna.Decimal: w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write((byte)c.Escala); break;
                case TipoColumna.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                case TipoColumna.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case TipoColumna.Fecha: w.Write((byte)0x28); break;
                // Timestamps go as datetime, counted in 1/300 s, so 1 ms gives 0.3 and rounds to
                // 0; SQL Server sends a datetime2 column at its own precision.
                case TipoColumna.FechaHora: w.Write((byte)0x6F); w.Write((byte)8); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
            var nombre = c.Nombre ?? "";
            w.Write((byte)nombre.Length); w.Write(Encoding.Unicode.GetBytes(nombre));
        }
        foreach (var fila in rs.Filas)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < rs.Columnas.Count; i++) EscribirDato(w, rs.Columnas[i], fila[i]);
        }
        Done(w, esRpc ? (byte)0xFF : (byte)0xFD, 0x0011, rs.Filas.Count);
    }

    private static void EscribirDato(BinaryWriter w, Columna c, object v)
    {
        bool nulo = v == null || v is DBNull;
        switch (c.Tipo)
        {
            case TipoColumna.Int4: if (nulo) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToInt32(v)); } break;
            case TipoColumna.Int8: if (nulo) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToInt64(v)); } break;
            case TipoColumna.Float: if (nulo) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v)); } break;
            case TipoColumna.Bit: if (nulo) w.Write((byte)0); else { w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0)); } break;
            case TipoColumna.Fecha:
                if (nulo) w.Write((byte)0);
                else
                {
                    var dias = (int)(((DateTime)v).Date - DateTime.MinValue).TotalDays;
                    w.Write((byte)3); w.Write((byte)dias); w.Write((byte)(dias >> 8)); w.Write((byte)(dias >> 16));
                }
                break;
            case TipoColumna.FechaHora:
                if (nulo) w.Write((byte)0);
                else
                {
                    var f = (DateTime)v;
                    w.Write((byte)8); w.Write((int)(f.Date - new DateTime(1900, 1, 1)).TotalDays);
                    w.Write((uint)Math.Round(f.TimeOfDay.TotalMilliseconds * 3 / 10));
                }
                break;
            case TipoColumna.Decimal:
                if (nulo) { w.Write((byte)0); break; }
                var dec = Math.Round(Convert.ToDecimal(v), c.Escala, MidpointRounding.AwayFromZero);
                var bits = decimal.GetBits(dec);
                var escala = (bits[3] >> 16) & 0xFF;
                var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                mag *= BigInteger.Pow(10, c.Escala - escala);
                var bytes = new byte[16];
                mag.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false);
                w.Write((byte)17); w.Write((byte)(dec < 0 ? 0 : 1)); w.Write(bytes);
                break;
            default:
                if (nulo) { w.Write(ulong.MaxValue); break; }
                var texto = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                w.Write((ulong)texto.Length);
                if (texto.Length > 0) { w.Write(texto.Length); w.Write(texto); }
                w.Write(0);
                break;
        }
    }

    private static void EscribirBE(BinaryWriter w, ushort v) { w.Write((byte)(v >> 8)); w.Write((byte)v); }
}
