/*
 * Builds a year-over-year comparison of occupational health indicators for one company or for all
 * of them, and draws it into PDF documents. Calcular limits the span to one to five earlier years.
 * For each year it gathers results from IndicadoresMdt, Sst and Pat and fills twelve Serie
 * objects, each holding a value and a source label keyed by year. Valor, Variacion and Mejora turn
 * those values into display text, percentage changes and improvement flags. Seccion uses them to
 * draw a table and bar charts, and InformePdf and SeccionInforme wrap that section into a
 * standalone report or a monthly one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;

namespace Calnevex
{
    // ===========================================================================================
    // СОМПАРАТИВНЫЙ ГОДОВОЙ ОТЧЕТ (выбранный год и до 5 предыдущих): одни и те же индикаторы MDT
    // за выбранный год и за предыдущие, с таблицей изменения процентов, цветными обозначениями и графиками.
    // ===========================================================================================
    public static class ComparativaAnual
    {
        /// <summary>
        /// Shorthand constructor; menos marks series where a lower value counts as an improvement,
        /// which Mejora relies on.
        /// </summary>
        static Serie S(string n, string u, bool menos)
        {
            return new Serie { Nombre = n, Unidad = u, MenosEsMejor = menos };
        }

        /// <summary>Calcula las series para los años anioBase-n … anioBase.</summary>
        public static Resultado Calcular(int anioBase, int n, string empresa)
        {
            // The span is clamped, so n = 0 becomes 1 and n = 9 becomes 5; with anioBase 2024 and
            // n 3, Desde is 2021 and Anios yields the four years 2021 to 2024.
            n = Math.Max(1, Math.Min(5, n));
            IndicadoresMdt.Preparar();
            Resultado r = new Resultado { Base = anioBase, Desde = anioBase - n, Empresa = empresa };
            // Every series starts empty and a year is added to V only when a source has data, so
            // missing years stay absent and render as a dash rather than as zero.
            Serie
                s1 = S("Ausentismo por enfermedad común", "%", true),
                s2 = S("Ausentismo por enfermedad laboral", "%", true),
                s3 = S("Ausentismo por accidente de trabajo", "%", true),
                s4 = S("Accidentes de trabajo", "", true),
                s5 = S("Índice de frecuencia (IF)", "", true),
                s6 = S("Índice de gravedad (IG)", "", true),
                s7 = S("Chequeos periódicos realizados", "%", false),
                s8 = S("Cumplimiento de evaluaciones ocupacionales (ingreso, periódicas, reintegro, retiro)", "%", false),
                s9 = S("Cumplimiento del plan anual", "%", false),
                s10 = S("Programa de drogas: cumplimiento promedio", "%", false),
                s11 = S("Programa psicosocial: cumplimiento promedio", "%", false),
                s12 = S("Trabajadores del año", "", false);
            foreach (int a in r.Anios)
            {
                // Ind returns the first result with the given code, or null. Hay accepts only
                // results whose source is not "SIN DATOS" and whose denominator is positive.
                List<IndicadoresMdt.Res> det = IndicadoresMdt.Calcular(a, empresa, new[] { "VS", "VSN", "AD", "PS" }, false);
                Func<string, IndicadoresMdt.Res> Ind = delegate(string c) { return det.FirstOrDefault(delegate(IndicadoresMdt.Res x) { return x.D.Codigo == c; }); };
                Func<IndicadoresMdt.Res, bool> Hay = delegate(IndicadoresMdt.Res x) { return x != null && x.Fuente != "SIN DATOS" && x.Den > 0; };
                Action<Serie, IndicadoresMdt.Res> Set = delegate(Serie s, IndicadoresMdt.Res x)
                {
                    // Set writes nothing when Hay rejects the result, so an indicator with a zero
                    // denominator leaves the year blank; accepted values are rounded to two
                    // decimals and keep their source.
                    if (Hay(x)) { s.V[a] = Math.Round(x.Pct, 2); s.Fuente[a] = x.Fuente; }
                };
                Set(s1, Ind("VS-6"));
                Set(s2, Ind("VS-7"));
                Set(s3, Ind("VS-8"));
                IndicadoresMdt.Res ch = Ind("VS-2"), chn = Ind("VSN-2");
                // Checkups use VSN-2 when the year uses the VSN form or when VSN-2 holds a
                // historical reported value, and VS-2 otherwise; if the chosen result is null the
                // year stays empty.
                Set(s7, (IndicadoresMdt.FormVigilancia(a) == "VSN" || (chn != null && chn.Fuente == "HISTÓRICO REPORTADO")) ? chn : ch);
                // Evaluaciones: promedio del cumplimiento de los indicadores 1-4 (o etiquetados histórico)
                List<IndicadoresMdt.Res> ef = (IndicadoresMdt.FormVigilancia(a) == "VSN" ? new[] { "VSN-1", "VSN-2", "VSN-3", "VSN-4" } : new[] { "VS-1", "VS-2", "VS-3", "VS-4" })
                    .Select(Ind).Where(Hay).ToList();
                // When the year's own form gives no usable indicator 1 to 4, the fallback searches
                // all eight codes from both forms but keeps only historical reported values.
                if (ef.Count == 0)
                    ef = new[] { "VS-1", "VS-2", "VS-3", "VS-4", "VSN-1", "VSN-2", "VSN-3", "VSN-4" }.Select(Ind).Where(delegate(IndicadoresMdt.Res x) { return Hay(x) && x.Fuente == "HISTÓRICO REPORTADO"; }).ToList();
                // Each percentage is capped at 100 before averaging, so 120 and 80 average to 90,
                // not 100; Fuente merges the sources of the averaged results into one label.
                if (ef.Count > 0) { s8.V[a] = Math.Round(ef.Average(delegate(IndicadoresMdt.Res x) { return Math.Min(100, x.Pct); }), 2); s8.Fuente[a] = Fuente(ef); }
                // Drogas y psicosocial: promedio de las actividades del formulario
                List<IndicadoresMdt.Res> ad = det.Where(delegate(IndicadoresMdt.Res x) { return x.D.Form == "AD" && Hay(x); }).ToList();
                // Every AD activity that passes Hay is averaged with the same cap; the year stays
                // blank when none pass.
                if (ad.Count > 0) { s10.V[a] = Math.Round(ad.Average(delegate(IndicadoresMdt.Res x) { return Math.Min(100, x.Pct); }), 2); s10.Fuente[a] = Fuente(ad); }
                List<IndicadoresMdt.Res> psi = det.Where(delegate(IndicadoresMdt.Res x) { return x.D.Form == "PS" && Hay(x); }).ToList();
                if (psi.Count > 0) { s11.V[a] = Math.Round(psi.Average(delegate(IndicadoresMdt.Res x) { return Math.Min(100, x.Pct); }), 2); s11.Fuente[a] = Fuente(psi); }
                // N° trabajadores (histórico reportado o CALNEVEX)
                IndicadoresMdt.Res hist = new[] { "VSN-5", "VS-5", "AD-1" }.Select(Ind).FirstOrDefault(delegate(IndicadoresMdt.Res x) { return Hay(x) && x.Fuente == "HISTÓRICO REPORTADO"; });
                // The counted headcount is used only when none of VSN-5, VS-5 or AD-1 has a
                // historical value; the first historical one in that order supplies its
                // denominator as the headcount.
                int nmov = IndicadoresMdt.TotalTrabajadores(a, empresa);
                // A historical reported headcount wins over the count from CALNEVEX records; a CALNEVEX
                // count of zero leaves the year empty rather than storing 0.
                if (hist != null) { s12.V[a] = hist.Den; s12.Fuente[a] = "HISTÓRICO REPORTADO"; }
                else if (nmov > 0) { s12.V[a] = nmov; s12.Fuente[a] = "CALNEVEX"; }
                // SST: accidentes, IF, IG (CALNEVEX o histórico VSN-7)
                if (Sst.TE.Filas.Values.Any(delegate(Registro e) { return e.Fecha("Fecha del evento").Year == a; }) ||
                    Sst.TH.Filas.Values.Any(delegate(Registro h) { return (int)h.Num("AÑO") == a; }))
                {
                    // Reached when an event row is dated in year a or a TH row has AÑO equal to a.
                    // The last entry from Sst.Indicadores supplies the year's figures, and all
                    // three series get the computed-source label.
                    Sst.Mes m = Sst.Indicadores(a, empresa).Last();
                    s4.V[a] = m.Acc; s5.V[a] = Math.Round(m.IF, 2); s6.V[a] = Math.Round(m.IG, 2);
                    s4.Fuente[a] = s5.Fuente[a] = s6.Fuente[a] = "CALNEVEX";
                }
                else
                {
                    // Without such rows, only the accident count can come from a historical VSN-7
                    // value, through its Num; IF and IG stay empty for that year.
                    IndicadoresMdt.Res aci = Ind("VSN-7");
                    if (aci != null && aci.Fuente == "HISTÓRICO REPORTADO") { s4.V[a] = aci.Num; s4.Fuente[a] = "HISTÓRICO REPORTADO"; }
                }
                Pat.Ind pi = Pat.Indicadores(a, empresa).LastOrDefault();
                // Plan compliance is completed / (total − cancelled) × 100 from the last Pat
                // entry; 40 total, 4 cancelled and 27 completed give 75.00. The year is skipped
                // when no task remains after cancellations, which avoids dividing by zero.
                if (pi != null && pi.Total - pi.Canceladas > 0) { s9.V[a] = Math.Round(100.0 * pi.Completadas / (pi.Total - pi.Canceladas), 2); s9.Fuente[a] = "CALNEVEX"; }
            }
            // Notes are set after the loop; only s1, s5, s8, s10 and s11 get one, and the rest
            // keep the empty default.
            s1.Nota = "Días de ausentismo / (días laborales x trabajadores) x 100, como el indicador 6 de vigilancia del MDT.";
            s5.Nota = "Accidentes x 200.000 / horas hombre trabajadas (módulo SST).";
            s8.Nota = "Promedio del cumplimiento de los indicadores 1 a 4 del formulario de vigilancia (con tope de 100 %).";
            s10.Nota = s11.Nota = "Promedio del porcentaje de cumplimiento de las actividades del formulario (con tope de 100 %).";
            // This order fixes the table rows, with headcount first and the absenteeism rates
            // after it.
            r.Series.AddRange(new[] { s12, s1, s2, s3, s4, s5, s6, s7, s8, s9, s10, s11 });
            return r;
        }
        static string Fuente(IEnumerable<IndicadoresMdt.Res> l)
        {
            // With a single distinct label that label is returned; an empty list has no labels and
            // falls through to the computed-source label.
            List<string> f = l.Select(delegate(IndicadoresMdt.Res x) { return x.Fuente; }).Distinct().ToList();
            if (f.Count == 1) return f[0];
            // A single source is returned as is; a mix that includes historical values becomes
            // "MIXTO", any other mix is reported as "CALNEVEX".
            return f.Contains("HISTÓRICO REPORTADO") ? "MIXTO" : "CALNEVEX";
        }

        // ----------------------------------------------------------------------- texto formateado
        public static string Valor(Serie s, int a)
        {
            if (!s.Tiene(a)) return "—";
            double v = s.V[a];
            // Percent series always show two decimals. Other series drop the decimals when within
            // 0.005 of a whole number, so 3.004 shows as "3" and 3.2 as "3.20".
            string t = s.Unidad == "%" ? v.ToString("0.00", CultureInfo.CurrentCulture) + " %"
                     : Math.Abs(v - Math.Round(v)) < 0.005 ? v.ToString("#,##0") : v.ToString("#,##0.00");
            // The suffix " *" marks historical values and " m" marks MANUAL ones, matching the
            // legend printed under the table.
            return t + (s.Fuente.ContainsKey(a) && s.Fuente[a] == "HISTÓRICO REPORTADO" ? " *"
                       : s.Fuente.ContainsKey(a) && s.Fuente[a] == "MANUAL" ? " m" : "");
        }
        public static string Variacion(Serie s, int a, int b)      // % = (año a − año b) / |año b| x 100
        {
            if (!s.Tiene(a) || !s.Tiene(b)) return "—";
            double va = s.V[a], vb = s.V[b];
            // When the earlier year is zero the ratio is undefined: two zeros give "0 %" and
            // anything else gives a dash. Otherwise 4 against 5 gives "-20.0 %" and 6 against 5
            // gives "+20.0 %".
            if (Math.Abs(vb) < 1e-9) return Math.Abs(va) < 1e-9 ? "0 %" : "—";
            double v = 100.0 * (va - vb) / Math.Abs(vb);
            return (v > 0 ? "+" : "") + v.ToString("0.0", CultureInfo.CurrentCulture) + " %";
        }
        public static bool? Mejora(Serie s, int a, int b)           // true = mejora, false = empeora, null = sin cambio
        {
            // Null is returned when either year is missing, when the values match within 1e-9, or
            // for the headcount series, matched by its name prefix; null is drawn in gray.
            // Otherwise MenosEsMejor sets the direction, so 3 accidents against 5 counts as an
            // improvement.
            if (!s.Tiene(a) || !s.Tiene(b) || Math.Abs(s.V[a] - s.V[b]) < 1e-9 || s.Nombre.StartsWith("Trabajadores")) return null;
            return s.MenosEsMejor ? s.V[a] < s.V[b] : s.V[a] > s.V[b];
        }
        public static int AniosPorDefecto()
        {
            // A configured value from 1 to 5 is used; an unparsable or out-of-range value, or an
            // exception while reading the setting, gives 5.
            try { int n; return int.TryParse(Db.LeerConfig("COMPARATIVA_ANIOS"), out n) && n >= 1 && n <= 5 ? n : 5; }
            catch { return 5; }
        }

        // ----------------------------------------------------------------------- documentos
        static readonly Color Celeste = Color.FromArgb(221, 235, 247), Azul = Color.FromArgb(31, 78, 121), AzulClaro = Color.FromArgb(155, 194, 230);

        public static void Seccion(DocFormato d, Resultado r)
        {
            Pdf p = d.P; float M = 42f;
            d.Seccion("Comparativa interanual " + r.Desde + " - " + r.Base + (r.Empresa != "TODAS" ? " · " + r.Empresa : ""));
            List<int> anios = r.Anios.ToList();
            int prev = r.Base - 1;
            // tabla: nombre + columnas por año + variación porcentual
            float wNom = 150, wA = (d.Ancho - wNom - 72f) / anios.Count;
            // The name column is 150 wide, 72 is kept for the variation column, and the remaining
            // width is split equally among the years. cab reserves 36 units and then draws the
            // header band; each year label is right-aligned at its column's right edge.
            Action cab = delegate
            {
                d.Asegurar(36);
                p.Rect(M, d.Y - 3, d.Ancho, 15, Celeste);
                p.Texto(M + 3, d.Y, "Indicador", 7.5f, true);
                for (int i = 0; i < anios.Count; i++) p.TextoDerecha(M + wNom + (i + 1) * wA - 3, d.Y, anios[i].ToString(), 7.5f, true);
                p.TextoDerecha(M + d.Ancho - 3, d.Y, "Var. " + r.Base + "/" + prev, 7.5f, true);
                d.Y += 15;
            };
            cab();
            foreach (Serie s in r.Series)
            {
                // Names wrap to the name column; each line adds 9.5 to the row height, plus 4 of
                // padding.
                List<string> partes = Partir(s.Nombre + (s.Unidad == "%" ? " (%)" : ""), 7.5f, wNom - 6);
                float alto = partes.Count * 9.5f + 4;
                // When the row does not fit, Asegurar is asked for 9999 units and the header is
                // redrawn, so the continued table starts with its column labels.
                if (!d.Cabe(alto + 2)) { d.Asegurar(9999); cab(); }
                for (int i = 0; i < partes.Count; i++) p.Texto(M + 3, d.Y + i * 9.5f, partes[i], 7.5f);
                for (int i = 0; i < anios.Count; i++)
                    p.TextoDerecha(M + wNom + (i + 1) * wA - 3, d.Y, Valor(s, anios[i]), 8, anios[i] == r.Base);
                // The variation always compares the base year with the year just before it, not
                // with Desde; its text is right-aligned by measuring its bold width.
                bool? m = Mejora(s, r.Base, prev);
                string var = Variacion(s, r.Base, prev);
                p.Texto(M + d.Ancho - 3 - Pdf.Ancho(var, 8, true), d.Y, var, 8, true,
                    m == true ? Color.FromArgb(0, 120, 60) : m == false ? Color.FromArgb(192, 0, 0) : Color.Gray);
                d.Y += alto;
                // A thin rule is drawn under each row, and the extra 2 units keep the next row
                // clear of it.
                p.Linea(M, d.Y - 2, M + d.Ancho, d.Y - 2, 0.3f, 0.82f);
                d.Y += 2;
            }
            d.Parrafo("* = valor oficial ya reportado al MDT (histórico) · m = valor escrito a mano · sin marca = calculado con los registros de CALNEVEX · — = sin datos. " +
                "Variación porcentual = (año base − año anterior) / año anterior x 100; verde = mejora, rojo = empeora. CALNEVEX tiene registros propios desde el " +
                "20/10/2026; los años anteriores salen de los valores reportados y de lo importado (permisos de nómina, Excel CALNEVEX V3).", 7f);
            // gráficos de barras (uno por serie con al menos dos datos y no negativa)
            foreach (Serie s in r.Series.Where(delegate(Serie x) { return x.V.Count >= 2 && x.V.Values.Any(delegate(double v) { return v > 0; }) && (x.Unidad == "%" || x.Nombre.StartsWith("Índice") || x.Nombre.StartsWith("Accidentes")); }))
                Barras(d, s, anios, r.Base);
        }
        /// <summary>
        /// Seccion calls this only for series with at least two years, one positive value, and a
        /// percent unit or a name starting with Índice or Accidentes, so headcount is never
        /// charted.
        /// </summary>
        static void Barras(DocFormato d, Serie s, List<int> anios, int baseAnio)
        {
            Pdf p = d.P; float M = 42f, etq = 40f, ancho = d.Ancho - etq - 80;
            d.Asegurar(26 + anios.Count * 13);
            p.Texto(M + 3, d.Y, s.Nombre + (s.Unidad == "%" ? " (%)" : ""), 8.5f, true);
            d.Y += 14;
            // Bars scale to the largest value shown, so with a maximum of 8 a value of 2 fills a
            // quarter of the width; a maximum of zero or less becomes 1 so the division is
            // defined.
            double mx = anios.Where(s.Tiene).Select(delegate(int a) { return s.V[a]; }).DefaultIfEmpty(0).Max();
            if (mx <= 0) mx = 1;
            foreach (int a in anios)
            {
                p.Texto(M + 6, d.Y, a.ToString(), 8, a == baseAnio);
                if (s.Tiene(a))
                {
                    float w = (float)(ancho * s.V[a] / mx);
                    // Very small positive bars are widened to 1.5 so they stay visible; a value of
                    // zero keeps width 0.
                    if (w > 0 && w < 1.5f) w = 1.5f;
                    p.Rect(M + etq, d.Y - 1, w, 9, a == baseAnio ? Azul : AzulClaro);
                    // Each label after the first year adds the change from the previous calendar
                    // year.
                    p.Texto(M + etq + w + 5, d.Y, Valor(s, a) + (a > anios[0] ? "   (" + Variacion(s, a, a - 1) + ")" : ""), 7.5f);
                }
                else p.Texto(M + etq, d.Y, "sin datos", 7.5f, false, Color.Gray);
                d.Y += 13;
            }
            d.Y += 6;
        }
        /// <summary>
        /// Greedy word wrap: words are added while the measured width fits. A single word wider
        /// than the limit stays unbroken on its own line, and null input yields an empty list.
        /// </summary>
        static List<string> Partir(string s, float size, float ancho)
        {
            var l = new List<string>(); string actual = "";
            foreach (string p in (s ?? "").Split(' '))
            {
                string t = actual == "" ? p : actual + " " + p;
                if (Pdf.Ancho(t, size) > ancho && actual != "") { l.Add(actual); actual = p; } else actual = t;
            }
            if (actual != "") l.Add(actual);
            return l;
        }
        /// <summary>Informe PDF independiente con la comparativa (CONSULTAS  COMPARATIVA ANUAL).</summary>
        public static string InformePdf(Resultado r)
        {
            DocFormato d = new DocFormato("INFORME_COMPARATIVO",
                "Comparativa interanual de indicadores de salud ocupacional", r.Empresa == "TODAS" ? "" : r.Empresa, "");
            d.Fila("Años:", r.Desde + " a " + r.Base, "Empresa:", r.Empresa == "TODAS" ? "Todas las empresas" : r.Empresa);
            d.Espacio(4);
            Seccion(d, r);
            d.FirmasPar(null, DocFormato.Medico(Sesion.Usuario), 46);
            // The file name joins the year range, the sanitized company name with spaces turned
            // into underscores, and an hours-minutes-seconds suffix.
            return d.Guardar(Docs.Ruta("Informes", "Comparativa_" + r.Desde + "_" + r.Base + "_" + Txt.ArchivoSeguro(r.Empresa == "TODAS" ? "Todas" : r.Empresa).Replace(" ", "_") + "_" + DateTime.Now.ToString("HHmmss")));
        }
        /// <summary>Comparativa anual dentro del informe mensual de SST.</summary>
        public static void SeccionInforme(DocFormato d, int anioBase, string empresa)
        {
            // Any exception from calculating or drawing is caught and reported as a short section
            // with its message, so the monthly report can still be finished.
            try { Seccion(d, Calcular(anioBase, AniosPorDefecto(), empresa)); }
            catch (Exception ex) { d.Seccion("Comparativa interanual"); d.Parrafo("No se pudo calcular la comparativa: " + ex.Message, 8f); }
        }
        /// <summary>
        /// V and Fuente are keyed by year; Tiene checks V only.
        /// </summary>
        public class Serie
        {
            public string Nombre, Unidad;
            public bool MenosEsMejor;
            public Dictionary<int, double> V = new Dictionary<int, double>();
            public Dictionary<int, string> Fuente = new Dictionary<int, string>();
            public string Nota = "";
            public bool Tiene(int a) { return V.ContainsKey(a); }
        }
        public class Resultado
        {
            public int Base, Desde;
            public string Empresa;
            /// <summary>
            /// The range is rebuilt on every access and includes both Desde and Base.
            /// </summary>
            public IEnumerable<int> Anios { get { return Enumerable.Range(Desde, Base - Desde + 1); } }
            public List<Serie> Series = new List<Serie>();
        }
    }
}
