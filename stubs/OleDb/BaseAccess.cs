// STAND-IN for the Access database engine (ACE) on machines without it: the .accdb base is a
// SQLite file (Mono.Data.Sqlite). This part opens it, keeps its password and turns the Access SQL
// that CALNEVEX sends into SQLite's. The password lives inside the file (table MSysClave, as a
// SHA-256 hash), so a byte copy of the base keeps it, and Open refuses a missing or wrong
// "Jet OLEDB:Database Password" with ACE's message.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    internal static class BaseAccess
    {
        const string TablaClave = "MSysClave";

        static SqliteConnection Conectar(string ruta)
        {
            var c = new SqliteConnection("Data Source=" + ruta + ";Version=3;");
            c.Open();
            return c;
        }

        /// <summary>ADOX Catalog.Create: a new, empty base.</summary>
        internal static void Crear(string ruta)
        {
            if (File.Exists(ruta)) throw new OleDbException("Database already exists.");
            using (var c = Conectar(ruta))
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "CREATE TABLE " + TablaClave + " (CLAVE TEXT)";
                cmd.ExecuteNonQuery();
            }
        }

        internal static SqliteConnection Abrir(string ruta, string clave)
        {
            if (!File.Exists(ruta)) throw new OleDbException("Could not find file '" + Path.GetFullPath(ruta) + "'.");
            SqliteConnection c = null;
            string guardada;
            try { c = Conectar(ruta); guardada = Guardada(c, null); }
            catch (SqliteException ex)
            {
                if (c != null) c.Dispose();
                throw new OleDbException("Unrecognized database format '" + Path.GetFullPath(ruta) + "'.", ex);
            }
            // As in ACE, a base without password opens whatever password is given.
            if (guardada != null && guardada != Hash(clave ?? ""))
            {
                c.Dispose();
                throw new OleDbException("Not a valid password.");
            }
            return c;
        }

        static string Guardada(SqliteConnection c, SqliteTransaction tr)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tr;
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='" + TablaClave + "'";
                if (cmd.ExecuteScalar() == null) return null;
                cmd.CommandText = "SELECT CLAVE FROM " + TablaClave;
                object o = cmd.ExecuteScalar();
                return o == null || o is DBNull ? null : (string)o;
            }
        }

        static string Hash(string clave)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(clave)).Select(b => b.ToString("x2")));
        }

        /// <summary>ALTER DATABASE PASSWORD [nueva] NULL|[vieja]: needs the base opened exclusively
        /// and the current password.</summary>
        static void CambiarClave(OleDbConnection cn, string nueva, string vieja)
        {
            if (!cn.Exclusivo) throw new OleDbException("Cannot change password on a shared open database.");
            var tr = cn.Pendiente != null ? cn.Pendiente.Sqlite : null;
            string guardada = Guardada(cn.Sqlite, tr);
            if (guardada != (vieja == null ? null : Hash(vieja))) throw new OleDbException("Not a valid password.");
            using (var cmd = cn.Sqlite.CreateCommand())
            {
                cmd.Transaction = tr;
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS " + TablaClave + " (CLAVE TEXT)";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM " + TablaClave;
                cmd.ExecuteNonQuery();
                if (nueva != null)
                {
                    cmd.CommandText = "INSERT INTO " + TablaClave + " (CLAVE) VALUES (@p0)";
                    cmd.Parameters.Add(new SqliteParameter("@p0", Hash(nueva)));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        static readonly Regex Clave = new Regex(@"^\s*ALTER\s+DATABASE\s+PASSWORD\s+(\[[^\]]*\]|NULL)\s+(\[[^\]]*\]|NULL)\s*;?\s*$", RegexOptions.IgnoreCase);
        static readonly Regex Top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        static readonly Regex Texto = new Regex(@"\b(?:TEXT|VARCHAR|CHAR|MEMO|LONGTEXT|STRING)\b(?:\s*\(\s*\d+\s*\))?", RegexOptions.IgnoreCase);
        static readonly Regex Contador = new Regex(@"\b(?:COUNTER|AUTOINCREMENT)\b(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Access SQL → SQLite SQL. Quoted strings and [bracketed] names are left as they are
        /// (SQLite reads both); each ? becomes @p0, @p1… (n = how many); SELECT TOP n → LIMIT n;
        /// Access column types in CREATE/ALTER TABLE are mapped, text columns comparing without
        /// case as in Access. Returns null for ALTER DATABASE PASSWORD, which is done here.
        /// </summary>
        internal static string Traducir(OleDbConnection cn, string sql, out int n)
        {
            n = 0;
            var m = Clave.Match(sql);
            if (m.Success)
            {
                Func<string, string> v = s => s.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : s.Substring(1, s.Length - 2);
                CambiarClave(cn, v(m.Groups[1].Value), v(m.Groups[2].Value));
                return null;
            }
            // Mask literals and bracketed names so the rewrites below only see SQL words.
            var literales = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char ch = sql[i];
                if (ch == '\'' || ch == '"' || ch == '[')
                {
                    char fin = ch == '[' ? ']' : ch;
                    int j = i + 1;
                    while (j < sql.Length)
                    {
                        if (sql[j] == fin)
                        {
                            if (fin != ']' && j + 1 < sql.Length && sql[j + 1] == fin) { j += 2; continue; }
                            break;
                        }
                        j++;
                    }
                    string lit = sql.Substring(i, Math.Min(j, sql.Length - 1) - i + 1);
                    // Access reads "..." as a string literal.
                    if (ch == '"') lit = "'" + lit.Substring(1, lit.Length - 2).Replace("\"\"", "\"").Replace("'", "''") + "'";
                    sb.Append('\u0001').Append(literales.Count).Append('\u0001');
                    literales.Add(lit);
                    i = j;
                }
                else if (ch == '?') sb.Append("@p").Append(n++);
                else sb.Append(ch);
            }
            string s2 = sb.ToString();
            var t = Top.Match(s2);
            if (t.Success)
                s2 = t.Groups[1].Value + s2.Substring(t.Length).TrimEnd().TrimEnd(';') + " LIMIT " + t.Groups[2].Value;
            if (Regex.IsMatch(s2, @"^\s*(CREATE|ALTER)\s+TABLE\b", RegexOptions.IgnoreCase))
            {
                s2 = Texto.Replace(s2, "TEXT COLLATE NOCASE");
                s2 = Contador.Replace(s2, "INTEGER PRIMARY KEY AUTOINCREMENT");
                s2 = Regex.Replace(s2, @"\bLONG\b", "INTEGER", RegexOptions.IgnoreCase);
                s2 = Regex.Replace(s2, @"\b(?:YESNO|BIT)\b", "BOOLEAN", RegexOptions.IgnoreCase);
            }
            return Regex.Replace(s2, "\u0001(\\d+)\u0001", x => literales[int.Parse(x.Groups[1].Value)]);
        }
    }
}
