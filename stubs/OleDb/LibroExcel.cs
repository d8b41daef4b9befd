// STAND-IN for the Access engine's Excel driver (ACE OLE DB with "Extended Properties=Excel
// 8.0|12.0|12.0 Xml|12.0 Macro;HDR=...;IMEX=1") on machines without it: the workbook is read,
// read-only, through ExcelDataReader. Only what CALNEVEX sends is understood:
// SELECT * FROM [Hoja$] (the used range) or [Hoja$A1:T400] (a range), columns F1…Fn with row 1 as
// data (CALNEVEX always says HDR=NO), and the sheet list (TABLE_NAME = Hoja$, quoted 'Hoja 1$' when
// the name has other characters, sorted by name as ACE lists them).
// As ACE with IMEX=1 each column takes the type of its first 8 values (number, date, true/false)
// and a column with mixed or no values is text; a value of another type in a typed column is NULL.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    internal sealed class LibroExcel
    {
        sealed class Hoja { public string Nombre; public List<object[]> Filas = new List<object[]>(); }

        readonly List<Hoja> hojas = new List<Hoja>();

        internal static LibroExcel Abrir(string ruta)
        {
            if (!File.Exists(ruta)) throw new OleDbException("Could not find file '" + Path.GetFullPath(ruta) + "'.");
            var l = new LibroExcel();
            try
            {
                using (var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var rd = ExcelReaderFactory.CreateReader(fs))
                    do
                    {
                        var h = new Hoja { Nombre = rd.Name };
                        while (rd.Read())
                        {
                            var f = new object[rd.FieldCount];
                            for (int i = 0; i < f.Length; i++)
                            {
                                object v = rd.GetValue(i);
                                f[i] = v is string && (string)v == "" ? null : v;
                            }
                            h.Filas.Add(f);
                        }
                        l.hojas.Add(h);
                    } while (rd.NextResult());
            }
            catch (Exception ex) when (!(ex is OleDbException))
            {
                throw new OleDbException("External table is not in the expected format.", ex);
            }
            return l;
        }

        static string NombreTabla(string hoja)
        {
            string n = hoja + "$";
            return Regex.IsMatch(hoja, @"^[A-Za-z0-9_]+$") ? n : "'" + n.Replace("'", "''") + "'";
        }

        internal List<string> Tablas()
        {
            return hojas.Select(h => NombreTabla(h.Nombre)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+\[(.+)\]\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Rango = new Regex(@"^([A-Z]{1,3})(\d+)(?::([A-Z]{1,3})(\d+))?$", RegexOptions.IgnoreCase);

        static int Columna(string letras)
        {
            int n = 0;
            foreach (char c in letras.ToUpperInvariant()) n = n * 26 + (c - 'A' + 1);
            return n;
        }

        internal DataTable Consultar(string sql)
        {
            var m = Select.Match(sql);
            if (!m.Success) throw new OleDbException("This stand-in for the Excel driver only reads SELECT * FROM [Hoja$] or [Hoja$A1:B2]: " + sql);
            string objeto = m.Groups[1].Value;
            string nombre = objeto.Trim('\'');
            int d = nombre.LastIndexOf('$');
            Hoja h = d < 0 ? null : hojas.FirstOrDefault(x => string.Equals(x.Nombre, nombre.Substring(0, d).Replace("''", "'"), StringComparison.OrdinalIgnoreCase));
            Match r = d < 0 ? null : Rango.Match(nombre.Substring(d + 1));
            if (h == null || (nombre.Length > d + 1 && !r.Success))
                throw new OleDbException("The Microsoft Access database engine could not find the object '" + objeto +
                    "'. Make sure the object exists and that you spell its name and the path name correctly. If '" + objeto +
                    "' is not a local object, check your network connection or contact the server administrator.");

            // Used area (1-based, inclusive); fila2 = 0 when the sheet is empty.
            Func<object[], int, bool> lleno = (f, c) => c < f.Length && f[c] != null;
            int fila1 = 0, fila2 = 0, col1 = int.MaxValue, col2 = 0;
            for (int i = 0; i < h.Filas.Count; i++)
                for (int c = 0; c < h.Filas[i].Length; c++)
                    if (lleno(h.Filas[i], c))
                    {
                        if (fila1 == 0) fila1 = i + 1;
                        fila2 = i + 1;
                        col1 = Math.Min(col1, c + 1); col2 = Math.Max(col2, c + 1);
                    }
            int r1, r2, c1, c2;
            if (nombre.Length == d + 1)
            {
                if (fila2 == 0) { r1 = 1; r2 = 0; c1 = c2 = 1; }
                else { r1 = fila1; r2 = fila2; c1 = col1; c2 = col2; }
            }
            else
            {
                c1 = Columna(r.Groups[1].Value); r1 = int.Parse(r.Groups[2].Value);
                c2 = r.Groups[3].Success ? Columna(r.Groups[3].Value) : c1;
                r2 = r.Groups[4].Success ? int.Parse(r.Groups[4].Value) : r1;
                if (c2 < c1) { int x = c1; c1 = c2; c2 = x; }
                if (r2 < r1) { int x = r1; r1 = r2; r2 = x; }
                // Rows of the range past the last used row are not returned.
                r2 = Math.Min(r2, fila2);
            }

            var filas = new List<object[]>();
            for (int i = r1; i <= r2; i++)
            {
                var f = new object[c2 - c1 + 1];
                var origen = i - 1 < h.Filas.Count ? h.Filas[i - 1] : new object[0];
                for (int c = c1; c <= c2; c++) f[c - c1] = c - 1 < origen.Length ? origen[c - 1] : null;
                filas.Add(f);
            }
            string[] nombres = Enumerable.Range(1, c2 - c1 + 1).Select(k => "F" + k).ToArray();

            var dt = new DataTable();
            var tipos = new Type[nombres.Length];
            for (int k = 0; k < nombres.Length; k++)
            {
                var vistos = filas.Take(8).Select(f => f[k]).Where(v => v != null).Select(v => v.GetType()).Distinct().ToList();
                tipos[k] = vistos.Count == 1 ? vistos[0] : typeof(string);
                dt.Columns.Add(nombres[k], tipos[k]);
            }
            foreach (var f in filas)
            {
                var v = new object[f.Length];
                for (int k = 0; k < f.Length; k++)
                    v[k] = f[k] == null ? DBNull.Value
                         : tipos[k] == typeof(string) ? Texto(f[k])
                         : f[k].GetType() == tipos[k] ? f[k] : DBNull.Value;
                dt.Rows.Add(v);
            }
            return dt;
        }

        /// <summary>A cell as text, as a text column gives it: numbers as written, dates day/month/year.</summary>
        static string Texto(object v)
        {
            if (v is double) return ((double)v).ToString("G15", CultureInfo.InvariantCulture);
            if (v is DateTime)
            {
                var f = (DateTime)v;
                return f.ToString(f.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (v is bool) return (bool)v ? "TRUE" : "FALSE";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
