/*
 * Normalizes Spanish text for comparison and file names, and spells numbers and dates in Spanish
 * words. Norm strips accents through SinAcentos, upper-cases, trims and collapses whitespace, and
 * Like, ClaveEmpresa and Persona's role checks all compare on that form. FechaEnLetras builds on
 * NumeroALetras through Cardinal and Anio.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Calnevex
{
    public class Persona
    {
        public string Nombre, Cargo, Iniciales, RegistroMSP, Correo, Telefono;
        public bool Activo = true;
        /// <summary>
        /// Norm makes the check ignore accents and case, so "Médico general" matches.
        /// </summary>
        public bool EsMedico      { get { return Txt.Norm(Cargo).Contains("MEDICO"); } }
        /// <summary>
        /// Medical staff are excluded first, so a cargo containing both "MEDICO" and "TECNIC"
        /// counts only as medical.
        /// </summary>
        public bool EsEnfermeria  { get { string c = Txt.Norm(Cargo); return !EsMedico && (c.Contains("ENF") || c.Contains("LICENCIAD") || c.Contains("AUXILIAR") || c.Contains("TECNIC")); } }
        public override string ToString() { return Nombre; }
    }

    // ================= texto y normalización =================
    public static class Txt
    {
        public static string SinAcentos(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits each accented letter into a base letter plus a combining mark, the
            // marks are dropped, and FormC recomposes the rest: "José" becomes "Jose", and "Ñ"
            // also becomes "N".
            string t = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            foreach (char c in t) if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
        /// <summary>
        /// Null gives ""; "  josé   pérez " becomes "JOSE PEREZ".
        /// </summary>
        public static string Norm(string s) { return Regex.Replace(SinAcentos(s ?? "").ToUpperInvariant().Trim(), @"\s+", " "); }

        // Cédula de 10 dígitos (puede venir numérica sin el cero inicial).
        public static string Cedula(string s)
        {
            s = (s ?? "").Trim();
            // Only all-digit strings shorter than ten are padded, so "912345678" becomes
            // "0912345678". Anything with other characters is returned only trimmed.
            if (s.Length > 0 && s.Length < 10 && s.All(char.IsDigit)) s = s.PadLeft(10, '0');
            return s;
        }

        // Clave tolerante para nombres de empresa: nómina y guías no siempre escriben la
        // misma forma jurídica (EMPRESA ELECTRICA..., EMPRESA ELECTRICA... S A, ...SA).
        public static string ClaveEmpresa(string s)
        {
            // Norm upper-cases first, so only uppercase suffixes are needed. "S.A." is removed
            // before "S.A" so the dotted form goes whole, and the remaining dots and commas are
            // deleted afterwards.
            string e = Norm(s).Replace("S.A.", "").Replace("S.A", "").Replace("CIA. LTDA.", "").Replace("CIA LTDA", "").Replace(".", "").Replace(",", "");
            return Regex.Replace(e, @"\s+", " ").Trim();
        }
        public static bool MismaEmpresa(string a, string b)
        {
            string x = ClaveEmpresa(a), y = ClaveEmpresa(b);
            // An empty key is a prefix of every string, so it is rejected before the prefix test.
            if (x == "" || y == "") return false;
            // The prefix test runs in both directions, so "EMPRESA ELECTRICA SA" matches "EMPRESA
            // ELECTRICA". A shorter name also matches any longer name that begins with it.
            return x == y || x.StartsWith(y) || y.StartsWith(x);
        }

        public static bool Like(string texto, string patron)
        {
            // Both sides are normalized, and the escaped * and ? are turned back into .* and .
            // with whole-string anchors, so "jose*" matches "José Pérez".
            string re = "^" + Regex.Escape(Norm(patron)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(Norm(texto), re);
        }
        public static string ArchivoSeguro(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return SinAcentos(s).Trim();
        }

        /// <summary>
        /// Covers 1 to 100 only. Zero, negatives and values above 100 come back as digits.
        /// </summary>
        public static string NumeroALetras(int n)
        {
            string[] u = { "", "un", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve" };
            string[] d10 = { "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve" };
            string[] veintes = { "veinte", "veintiún", "veintidós", "veintitrés", "veinticuatro", "veinticinco", "veintiséis", "veintisiete", "veintiocho", "veintinueve" };
            string[] dec = { "", "", "veinte", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa" };
            if (n >= 1 && n <= 9)   return u[n];
            if (n >= 10 && n <= 19) return d10[n - 10];
            if (n >= 20 && n <= 29) return veintes[n - 20];
            // 45 becomes "cuarenta" + " y " + "cinco".
            if (n >= 30 && n <= 99) return dec[n / 10] + (n % 10 > 0 ? " y " + u[n % 10] : "");
            if (n == 100) return "cien";
            return n.ToString();
        }

        // Cardinal español, incluidos los años completos en letras ("dos mil veintiséis").
        static string Cardinal(int n)
        {
            // Replaces the forms used before a noun with standalone ones: "un" becomes "uno",
            // "veintiún" becomes "veintiuno", and "treinta y un" becomes "treinta y uno".
            string base_ = NumeroALetras(n);
            if (base_ == "un") return "uno";
            if (base_.EndsWith("veintiún")) return base_.Substring(0, base_.Length - "veintiún".Length) + "veintiuno";
            if (base_.EndsWith(" y un")) return base_ + "o";
            return base_;
        }
        static string Anio(int a)
        {
            // Only 2000–2099 are spelled out, for example 2026 becomes "dos mil veintiséis". Other
            // years stay as digits.
            if (a < 2000 || a > 2999) return a.ToString();
            int r = a - 2000;
            if (r == 0) return "dos mil";
            if (r < 100) return "dos mil " + Cardinal(r);
            return a.ToString();
        }
        // "26 de mayo del dos mil veintiséis" — así figuran las fechas en los certificados.
        public static string FechaEnLetras(DateTime f)
        {
            return Cardinal(f.Day) + " de " + f.ToString("MMMM", new CultureInfo("es-EC")) + " del " + Anio(f.Year);
        }

        public static string FechaLarga(DateTime f)
        {
            // Same layout as FechaEnLetras but with the day and year as digits, such as "26 de
            // mayo del 2026".
            return f.Day + " de " + f.ToString("MMMM", new CultureInfo("es-EC")) + " del " + f.Year;
        }
    }
}
