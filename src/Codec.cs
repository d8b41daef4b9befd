/*
 * Encodes values as strings whose first character marks the kind ('d' date or duration as an OLE
 * Automation day count, 'n' number, 'b' boolean, 's' text) and decodes them back to display text,
 * numbers or dates. Codificar writes numbers in invariant round-trip form and strips the separator
 * from text, so Unir and Separar can join and split encoded cells with character 30. Texto, Numero
 * and Fecha each read the prefix and fall back to the raw payload, 0 or DateTime.MinValue when
 * parsing fails.
 */
using System;
using System.Globalization;

namespace Calnevex {
    public static class Codec {
        public const char SEP = (char)30;

        /// <summary>
        /// Null, DBNull and an empty string all encode to "", which every reader treats as empty.
        /// TimeSpan uses the 'd' prefix too, so a duration under one day later reads back as a
        /// clock time.
        /// </summary>
        public static string Codificar(object v) {
            if (v == null || v is DBNull) return "";
            if (v is DateTime) return "d" + ((DateTime)v).ToOADate().ToString("R", Inv);
            if (v is TimeSpan) return "d" + ((TimeSpan)v).TotalDays.ToString("R", Inv);
            if (v is bool) return ((bool)v) ? "b1" : "b0";
            if (v is double || v is float || v is int || v is long || v is decimal || v is short)
                return "n" + Convert.ToDouble(v).ToString("R", Inv);
            string s = v.ToString();
            return s.Length == 0 ? "" : "s" + s.Replace(SEP, ' ');
        }

        /// <summary>
        /// A 'd' value below 1 is shown as a time only; a whole number is shown as a date only. A
        /// number strictly between 0 and 1 is also shown as a clock time, so "n0.5" gives "12:00".
        /// </summary>
        public static string Texto(string raw) {
            if (string.IsNullOrEmpty(raw)) return "";
            string pay = raw.Substring(1);
            switch (raw[0]) {
                case 'd': {
                    double od; if (!double.TryParse(pay, NumberStyles.Float, Inv, out od)) return pay;
                    DateTime dt = DateTime.FromOADate(od);
                    if (od < 1.0) return dt.ToString("HH:mm");
                    return od % 1.0 == 0 ? dt.ToString("dd/MM/yyyy") : dt.ToString("dd/MM/yyyy HH:mm");
                }
                case 'n': {
                    double d; if (!double.TryParse(pay, NumberStyles.Float, Inv, out d)) return pay;
                    if (d > 0 && d < 1) return DateTime.FromOADate(d).ToString("HH:mm");
                    return d.ToString(CultureInfo.CurrentCulture);
                }
                case 'b': return pay == "1" ? "SI" : "NO";
                default: return pay;
            }
        }

        /// <summary>
        /// Non-numeric prefixes still parse their payload with a comma read as a decimal point, so
        /// "b1" gives 1 and "s2,5" gives 2.5.
        /// </summary>
        public static double Numero(string raw) {
            if (string.IsNullOrEmpty(raw)) return 0;
            double d;
            if (raw[0] == 'n' || raw[0] == 'd') return double.TryParse(raw.Substring(1), NumberStyles.Float, Inv, out d) ? d : 0;
            return double.TryParse(raw.Substring(1).Replace(',', '.'), NumberStyles.Float, Inv, out d) ? d : 0;
        }

        /// <summary>
        /// Day counts of 1 or less are not taken as dates here; their payload goes through
        /// TextoAFecha instead.
        /// </summary>
        public static DateTime Fecha(string raw) {
            if (string.IsNullOrEmpty(raw)) return DateTime.MinValue;
            if (raw[0] == 'd' || raw[0] == 'n') {
                double od;
                if (double.TryParse(raw.Substring(1), NumberStyles.Float, Inv, out od) && od > 1) return DateTime.FromOADate(od);
            }
            return TextoAFecha(raw.Substring(1));
        }

        /// <summary>
        /// Only the first space-separated token is split into parts; '-' and '/' are both accepted
        /// as separators.
        /// </summary>
        public static DateTime TextoAFecha(string s) {
            s = (s ?? "").Trim();
            if (s.Length == 0) return DateTime.MinValue;
            string lim = s.Split(' ')[0].Replace('-', '/');
            string[] p = lim.Split('/');
            int a, m, d;
            if (p.Length == 3 && int.TryParse(p[0], out a) && int.TryParse(p[1], out m) && int.TryParse(p[2], out d)) {
                try {
                    // A first part above 1900 is read as year/month/day; otherwise a two-digit
                    // third part gains 2000, so "5/3/24" becomes 5 March 2024.
                    if (a > 1900) return new DateTime(a, m, d);
                    if (d < 100) d += 2000;
                    // A middle part above 12 can't be a month, so the order is taken as
                    // month/day/year. An impossible date throws, is caught, and falls through to
                    // culture parsing.
                    return m > 12 ? new DateTime(d, a, m) : new DateTime(d, m, a);
                } catch { }
            }
            DateTime r;
            if (DateTime.TryParse(s, new CultureInfo("es-EC"), DateTimeStyles.None, out r)) return r;
            return DateTime.MinValue;
        }

        public static string[] Separar(string datos) {
            return (datos ?? "").Split(SEP);
        }

        public static string Unir(string[] raw) { return string.Join(SEP.ToString(), raw); }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
