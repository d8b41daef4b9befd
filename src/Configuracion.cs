using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Calnevex
{
  // Configuración de carpetas: dónde se guarda el sistema. Define CarpetaSistema.
  public static class Cfg
  {
    public static string CarpetaSistema = @"C:\CALNEVEX";
    static string Ini { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calnevex.ini"); } }
    public static string RutaBase { get { return Path.Combine(CarpetaSistema, "Datos", "calnevex_datos.accdb"); } }
    public static string CarpetaDocs { get { return Path.Combine(CarpetaSistema, "Documentos"); } }
    public static string CarpetaLogos { get { return Path.Combine(CarpetaSistema, "Logos"); } }
    /// <summary>
    /// Any folder path containing PRUEBA, in any case, counts as a test installation.
    /// </summary>
    public static bool EsPrueba { get { return CarpetaSistema.IndexOf("PRUEBA", StringComparison.OrdinalIgnoreCase) >= 0; } }
    /// <summary>
    /// Only lines starting with "carpeta=" are read, and the last one wins. Substring(8) skips that
    /// prefix and the trailing backslash is removed. A missing or unreadable file keeps C:\CALNEVEX.
    /// </summary>
    public static void Cargar() { try { if (File.Exists(Ini)) foreach (string l in File.ReadAllLines(Ini, Encoding.UTF8)) if (l.StartsWith("carpeta=", StringComparison.OrdinalIgnoreCase)) CarpetaSistema = l.Substring(8).Trim().TrimEnd('\\'); } catch { } }
    /// <summary>
    /// Writing the file overwrites the whole ini with only the folder line. Write errors are
    /// ignored.
    /// </summary>
    public static void Guardar() { try { File.WriteAllText(Ini, "carpeta=" + CarpetaSistema + Environment.NewLine, Encoding.UTF8); } catch { } }
  }

  // Un registro = una fila de una tabla CALNEVEX, ya decodificada
  public class Registro
  {
    public string Clave;
    public double Version;
    public string[] Raw;
    public Tabla T;
    /// <summary>
    /// An unknown column or a short Raw array returns "" instead of throwing. Fecha returns
    /// MinValue and Num returns 0 in the same cases.
    /// </summary>
    public string this[string col] { get { int i = T.Idx(col); return (i >= 0 && i < Raw.Length) ? Codec.Texto(Raw[i]) : ""; } }
    public DateTime Fecha(string col) { int i = T.Idx(col); return (i >= 0 && i < Raw.Length) ? Codec.Fecha(Raw[i]) : DateTime.MinValue; }
    public double Num(string col) { int i = T.Idx(col); return (i >= 0 && i < Raw.Length) ? Codec.Numero(Raw[i]) : 0; }
    /// <summary>
    /// An unknown column throws. A Raw array shorter than the table is padded with "" up to
    /// Columnas.Length before the value is encoded.
    /// </summary>
    public void Set(string col, object v) { int i = T.Idx(col); if (i < 0) throw new Exception("La columna '" + col + "' no existe en " + T.Nombre); if (i >= Raw.Length) { var n = new string[T.Columnas.Length]; for (int k = 0; k < n.Length; k++) n[k] = k < Raw.Length ? Raw[k] : ""; Raw = n; } Raw[i] = Codec.Codificar(v); }
    /// <summary>
    /// The Raw array is cloned so the copy can be edited with Set without changing the original. T
    /// is shared between both.
    /// </summary>
    public Registro Copia() { return new Registro { Clave = Clave, Version = Version, Raw = (string[])Raw.Clone(), T = T }; }
  }
}
