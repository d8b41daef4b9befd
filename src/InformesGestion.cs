/*
 * Builds the medical service's management reports and saves each one as a PDF document. Every
 * public report method first calls Preparar, which syncs the source tables and rebuilds the static
 * payroll index. The company filter and the payroll lookups read that index, so they give no
 * payroll data until Preparar has run. Period-and-company gatherers turn rows from consultations,
 * IESS appointments, external certificates, events, pharmacy and surveillance into lists and
 * aggregates. Section writers then lay these out as stat cards, tables and bar charts, all moving
 * the document's shared vertical cursor d.Y down the page. A completo flag picks between a full
 * report section and the short summary used inside the general management report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Informes mensuales y anuales para la gestión del servicio médico de empresa:
    /// atenciones, ausentismo por reposo, días perdidos, accidentabilidad (IF, IG, TR),
    /// vigilancia de la salud y consumo de farmacia. Cada informe se guarda como PDF
    /// en la carpeta Informes.
    /// </summary>
    public static class InformesGestion
    {
        /// <summary>
        /// Light fill for stat cards and for the header band of every table.
        /// </summary>
        private static readonly System.Drawing.Color Celeste = System.Drawing.Color.FromArgb(221, 235, 247);
        /// <summary>
        /// Dark fill for the bars drawn by Barras.
        /// </summary>
        private static readonly System.Drawing.Color Azul = System.Drawing.Color.FromArgb(31, 78, 121);

        // ===================================================================
        // Periodo y fuentes
        // ===================================================================

        public class Rep
        {
            /// <summary>
            /// One reposo, in the same shape whichever source it came from. Origen tags the source
            /// and is compared by exact text in the grouping code further down, so these labels
            /// must stay in step with those comparisons.
            /// </summary>
            public string Origen, Cedula, Nombre, Empresa, Area, Tipo, Cie, Dx, Evento;
            /// <summary>
            /// Ini and Fin hold the span of the reposo and may have no date. Fecha is the fallback
            /// date used to place the reposo in a period when there is no start date.
            /// </summary>
            public DateTime Fecha, Ini, Fin;
            /// <summary>
            /// DiasTotal is the full length as recorded. Dias is only the part that falls inside
            /// the requested period, and Agregar sets it.
            /// </summary>
            public double Dias, DiasTotal;
            public bool Horas, Lab;
            /// <summary>
            /// Counts as work-related when linked to any Evento other than the empty string, or
            /// when Lab is set.
            /// </summary>
            public bool Laboral { get { return Evento != "" || Lab; } }
            public string Clave = "";
        }

        /// <summary>
        /// Payroll rows keyed by the cédula as normalized by Txt.Cedula. It is shared by every
        /// report and is null until the first Preparar call. Each Preparar call replaces it
        /// completely.
        /// </summary>
        private static Dictionary<string, Registro> nomina;

        private static Registro Nom(string ced)
        {
            // Returns null before Preparar has run. The lookup key goes through Txt.Cedula, just
            // like the keys built in Preparar, so differently formatted cédulas still match.
            if (nomina == null) return null;
            Registro r;
            return nomina.TryGetValue(Txt.Cedula(ced), out r) ? r : null;
        }

        private static string EmpresaDe(string ced)
        {
            // Gives the empty string when the worker is not on payroll. Callers use that empty
            // value to fall back to the row's own company.
            Registro n = Nom(ced);
            return n == null ? "" : n["NOMBRE_EMPRESA"];
        }

        public static bool DeEmpresa(string ced, string empresaFila, string empresa)
        {
            // An empty filter or "TODAS" accepts every row. Otherwise the payroll company wins,
            // and the row's own company is used only when payroll has none. For example, a
            // certificate marked company X for a worker listed under Y on payroll is judged as Y.
            if (string.IsNullOrEmpty(empresa) || empresa == "TODAS") return true;
            string e = EmpresaDe(ced); if (e == "") e = empresaFila ?? "";
            return Txt.MismaEmpresa(e, empresa);
        }

        /// <summary>
        /// Inclusive range check on the date part only. It is false when f carries no date
        /// according to Seg.HayFecha.
        /// </summary>
        private static bool En(DateTime f, DateTime d, DateTime h)
        { return Seg.HayFecha(f) && f.Date >= d.Date && f.Date <= h.Date; }

        public static void Preparar()
        {
            // Refreshes every table the reports read before any figures are computed.
            Db.Sincronizar("Historial", "Nomina", "Fichas", "Eventos", "EventoSeguimientos", "SstHoras",
                "CertificadosExternos", "ReposoEvento", "CitasAccidente", "PruebasDeteccion",
                "GrupoPrioritario", "OrdenesSalida", "HtaPacientes", "Derivaciones");
            // Failures while syncing the plan and the pharmacy are swallowed, so the report is
            // still built from whatever data is already loaded.
            try { Pat.Sincronizar(); } catch { }
            try { Farmacia.Sincronizar(); } catch { }
            nomina = new Dictionary<string, Registro>();
            foreach (Registro n in Db.T("Nomina").Filas.Values)
            {
                // Rows whose cédula normalizes to empty are skipped. If a cédula appears twice,
                // the row enumerated last replaces the earlier one.
                string ced = Txt.Cedula(n["CEDULA"]); if (ced != "") nomina[ced] = n;
            }
        }

        /// <summary>Trabajadores activos según la nómina de Talento Humano.</summary>
        public static int Trabajadores(string empresa)
        {
            // Reads the payroll table directly, not the deduplicated index. Any row whose
            // normalized ESTADO is not INACTIVO counts, including rows with a blank status. Only
            // "TODAS" skips the company match here.
            return Db.T("Nomina").Filas.Values.Count(n =>
                Txt.Norm(n["ESTADO"]) != "INACTIVO" &&
                (empresa == "TODAS" || Txt.MismaEmpresa(n["NOMBRE_EMPRESA"], empresa)));
        }

        /// <summary>
        /// Counts Monday to Friday in the inclusive range. For example, Friday through the next
        /// Monday gives 2, and h earlier than d gives 0.
        /// </summary>
        public static int DiasHabiles(DateTime d, DateTime h)
        {
            int n = 0;
            for (DateTime f = d.Date; f <= h.Date; f = f.AddDays(1))
                if (f.DayOfWeek != DayOfWeek.Saturday && f.DayOfWeek != DayOfWeek.Sunday) n++;
            return n;
        }

        // Días de reposo que caen dentro del periodo. Si no hay fecha de fin, calcula el
        // vencimiento del reposo.
        private static double Recorte(DateTime ini, DateTime fin, double dias, DateTime d, DateTime h)
        {
            // A reposo with no start date contributes nothing here. Agregar handles that case on
            // its own.
            if (!Seg.HayFecha(ini)) return 0;
            // A missing end date, or one earlier than the start, is replaced by the end
            // Sst.FinReposo computes from the start and the number of days.
            if (!Seg.HayFecha(fin) || fin < ini) fin = Sst.FinReposo(ini, dias);
            // A reposo lying entirely inside the period keeps its recorded day count, which may be
            // fractional. Only partial overlaps are counted in whole calendar days.
            if (ini.Date >= d.Date && fin.Date <= h.Date) return dias;
            DateTime a = ini.Date > d.Date ? ini.Date : d.Date;
            DateTime b = fin.Date < h.Date ? fin.Date : h.Date;
            // Counts the calendar days where the reposo and the period overlap, inclusive. For
            // example, a reposo from the 28th of one month to the 3rd of the next, checked against
            // the whole second month, gives a = the 1st, b = the 3rd, so 3 days. No overlap gives
            // 0.
            return b < a ? 0 : (b - a).Days + 1;
        }

        private static void Agregar(List<Rep> l, Rep r, DateTime d, DateTime h)
        {
            // With a start date, the missing end is written back into the Rep itself. The monthly
            // breakdown in SecAusentismo later reuses r.Fin without computing it again.
            if (Seg.HayFecha(r.Ini))
            {
                if (!Seg.HayFecha(r.Fin) || r.Fin < r.Ini) r.Fin = Sst.FinReposo(r.Ini, r.DiasTotal);
                r.Dias = Recorte(r.Ini, r.Fin, r.DiasTotal, d, h);
            }
            else r.Dias = En(r.Fecha, d, h) ? r.DiasTotal : 0;
            // Reposos with no days inside the period, or with zero recorded days, are dropped.
            if (r.Dias > 0) l.Add(r);
        }

        public static List<Rep> Reposos(DateTime d, DateTime h, string empresa)
        {
            // The public entry point for the reposo list. It gives the same result as
            // RepososCalnevex.
            return RepososCalnevex(d, h, empresa);
        }

        /// <summary>Todos los reposos del CALNEVEX: consultas del dispensario, reposos dados en citas
        /// del IESS y certificados médicos externos registrados.</summary>
        public static List<Rep> RepososCalnevex(DateTime d, DateTime h, string empresa)
        {
            List<Rep> l = new List<Rep>();
            // Only consultations whose reposo flag normalizes to SI and that Anulaciones does not
            // mark as annulled.
            foreach (Registro x in Db.T("Historial").Filas.Values.Where(z => Txt.Norm(z["¿REPOSO?"]) == "SI" && !Anulaciones.Anulada(z)))
            {
                DateTime ini = x.Fecha("INICIO REPOSO"), fin = x.Fecha("FIN REPOSO");
                // Skips a consultation reposo that cannot overlap the period before the cheaper
                // company and payroll lookups. With a start date, it needs start <= h and end >=
                // d, and when the end is missing the computed end of the reposo stands in for it.
                // Without a start date, the visit date must fall inside the period. Agregar still
                // recomputes the exact days.
                if (Seg.HayFecha(ini) ? (ini.Date > h.Date || (Seg.HayFecha(fin) ? fin : Sst.FinReposo(ini, x.Num("DÍAS REPOSO"))).Date < d.Date) : !En(x.Fecha("FECHA"), d, h)) continue;
                // The company check comes after the date pre-check, so the payroll lookup runs
                // only for reposos that can overlap the period.
                if (!DeEmpresa(x["CÉDULA"], "", empresa)) continue;
                Registro n = Nom(x["CÉDULA"]);
                Agregar(l, new Rep
                {
                    Origen = "CONSULTA", Cedula = Txt.Cedula(x["CÉDULA"]), Nombre = x["COLABORADOR"],
                    Empresa = n != null ? n["NOMBRE_EMPRESA"] : "", Area = x["ÁREA"] != "" ? x["ÁREA"] : (n != null ? n["DEPARTAMENTO"] : ""),
                    Tipo = x["TIPO REPOSO"] != "" ? x["TIPO REPOSO"] : "(sin tipo)",
                    Cie = x["CÓDIGO CIE-10"] == "No encontrado" ? "" : x["CÓDIGO CIE-10"].Trim().ToUpperInvariant(),
                    Dx = x["DIAGNÓSTICO / DESCRIPCIÓN"].Trim(),
                    Fecha = Seg.HayFecha(ini) ? ini : x.Fecha("FECHA"), Ini = ini, Fin = fin,
                    DiasTotal = x.Num("DÍAS REPOSO"), Evento = ReposoEvento.EventoDe(x.Clave), Clave = x.Clave,
                    Horas = TiposPermiso.PorHoras(x)
                }, d, h);
            }
            // IESS and external appointments count only when they carry a follow-up link and a
            // positive DIAS_REPOSO. The span and the day count are then read from the linked
            // follow-up record, not from the appointment.
            foreach (Registro x in CitasSst.Todas.Where(z => z["SEGUIMIENTO"] != "" && z.Num("DIAS_REPOSO") > 0))
            {
                Registro s; DateTime ini, fin;
                // The appointment is skipped when its follow-up record is not found, or when
                // Sst.RangoSeguimiento cannot give it a range.
                if (!Sst.TS.Filas.TryGetValue(x["SEGUIMIENTO"], out s)) continue;
                if (!Sst.RangoSeguimiento(s, out ini, out fin)) continue;
                // Quick overlap test on the follow-up span before the company and payroll lookups.
                if (ini.Date > h.Date || fin.Date < d.Date) continue;
                if (!DeEmpresa(x["CEDULA"], "", empresa)) continue;
                // ev stays null when the event id is not in the events table. The diagnosis is
                // then left empty.
                Registro n = Nom(x["CEDULA"]), ev; Sst.TE.Filas.TryGetValue(x["ID_EVENTO"], out ev);
                // Any institution whose name starts with IESS is shortened to just IESS in Tipo.
                // Other institutions are shown by their full name.
                Agregar(l, new Rep
                {
                    Origen = "CITA IESS", Cedula = Txt.Cedula(x["CEDULA"]), Nombre = x["TRABAJADOR"],
                    Empresa = n != null ? n["NOMBRE_EMPRESA"] : "", Area = n != null ? n["DEPARTAMENTO"] : "",
                    Tipo = "Reposo dado en cita " + (x["INSTITUCION"].StartsWith("IESS") ? "IESS" : x["INSTITUCION"]),
                    Cie = "", Dx = ev != null ? ev["Diagnóstico"] : "",
                    Fecha = ini, Ini = ini, Fin = fin,
                    DiasTotal = s.Num("Dias de reposo"), Evento = x["ID_EVENTO"], Clave = x.Clave
                }, d, h);
            }
            // Certificates are fetched with no company filter. The filter is applied on the next
            // line with the certificate's own EMPRESA as the fallback.
            foreach (Registro x in CertExternos.EnPeriodo(d, h, ""))
            {
                if (!DeEmpresa(x["CEDULA"], x["EMPRESA"], empresa)) continue;
                // The payroll company takes precedence over the company written on the
                // certificate.
                string n = EmpresaDe(x["CEDULA"]);
                Agregar(l, new Rep
                {
                    Origen = "CERTIFICADO EXTERNO", Cedula = Txt.Cedula(x["CEDULA"]), Nombre = x["COLABORADOR"],
                    Empresa = n != "" ? n : x["EMPRESA"], Area = x["AREA"],
                    Tipo = "Certificado externo (" + (x["EMISOR"] != "" ? x["EMISOR"] : "otro") + ")",
                    Cie = x["CIE10"].Trim().ToUpperInvariant(), Dx = x["DIAGNOSTICO"].Trim(),
                    Fecha = x.Fecha("FECHA_INICIO"), Ini = x.Fecha("FECHA_INICIO"), Fin = x.Fecha("FECHA_FIN"),
                    DiasTotal = x.Num("DIAS"), Evento = ReposoEvento.EventoDe(x.Clave), Clave = x.Clave
                }, d, h);
            }
            // The three sources are added in order (consultations, appointments, certificates),
            // and this method does not merge entries across them.
            return l;
        }

        /// <summary>
        /// Absenteeism figures for one period and company. It holds the reposo list, the active
        /// headcount, the inclusive length of the period, the days split into work-related and
        /// common, the rate, and the external appointments.
        /// </summary>
        public class Aus
        {
            public List<Rep> L;
            public int Trab;
            public int DiasPeriodo;
            public double Dias, DiasLab, DiasCom, Tasa, HorasCitas;
            public int Citas;
        }

        public static Aus Ausentismo(DateTime d, DateTime h, string empresa)
        {
            // DiasPeriodo counts calendar days inclusively, so a period from the 1st to the 31st
            // gives 31.
            Aus a = new Aus { L = Reposos(d, h, empresa), Trab = Trabajadores(empresa), DiasPeriodo = (h.Date - d.Date).Days + 1 };
            a.Dias = a.L.Sum(x => x.Dias);
            a.DiasLab = a.L.Where(x => x.Laboral).Sum(x => x.Dias);
            // Common days are whatever is not work-related, so the two always add up to Dias.
            a.DiasCom = a.Dias - a.DiasLab;
            // Lost days as a share of available worker-days. For example, 12 days with 50 workers
            // over a 30-day period gives 100·12/1500 = 0.8 %. The rate stays 0 when there are no
            // workers or no days.
            if (a.Trab > 0 && a.DiasPeriodo > 0) a.Tasa = 100.0 * a.Dias / ((double)a.Trab * a.DiasPeriodo);
            // Citas fuera del centro que ocuparon a los colaboradores de la empresa
            List<Registro> casos = Seg.CitasExternas(d, h, "").Where(x => DeEmpresa(x["CEDULA"], "", empresa)).ToList();
            // External appointments are filtered here by the payroll company, with no row-level
            // fallback.
            a.Citas = casos.Count;
            // Hours come from Seg.HorasDerivacion for each appointment and are summed.
            a.HorasCitas = casos.Sum(x => Seg.HorasDerivacion(x));
            return a;
        }

        public static List<Registro> Eventos(DateTime d, DateTime h, string empresa)
        {
            // Events are matched on their own Empresa column, not on payroll, and come out sorted
            // by event date.
            return Sst.TE.Filas.Values
                .Where(e => En(e.Fecha("Fecha del evento"), d, h) && (empresa == "TODAS" || Txt.MismaEmpresa(e["Empresa"], empresa)))
                .OrderBy(e => e.Fecha("Fecha del evento")).ToList();
        }

        public class Vig
        {
            public List<Seg.FilaVig> L;
            public int Total, Vigentes, Alerta, Caducadas, SinRegistro;
            public double Cobertura;
        }

        public static Vig Vigilancia(string empresa)
        {
            // Surveillance rows are filtered by the company stored on each row.
            Vig v = new Vig { L = Seg.Vigilancia(false).Where(x => empresa == "TODAS" || Txt.MismaEmpresa(x.Empresa, empresa)).ToList() };
            v.Total = v.L.Count;
            v.Vigentes = v.L.Count(x => x.Estado == "VIGENTE");
            v.Alerta = v.L.Count(x => x.Estado == "ALERTA");
            v.Caducadas = v.L.Count(x => x.Estado == "CADUCADA");
            // Only the four states shown are counted separately. A row in any other state still
            // counts in Total.
            v.SinRegistro = v.L.Count(x => x.Estado == "SIN REGISTRO");
            // Exams about to expire (ALERTA) still count as covered. For example, 40 current plus
            // 5 expiring out of 50 gives 90 %. Coverage stays 0 when there are no rows.
            if (v.Total > 0) v.Cobertura = 100.0 * (v.Vigentes + v.Alerta) / v.Total;
            return v;
        }

        public static List<Registro> Consumos(DateTime d, DateTime h, string empresa)
        {
            // Pharmacy movements are kept when Farmacia.EsConsumo accepts them, they fall in the
            // period, and they are charged (EMPRESA_CARGO) to the company.
            return Farmacia.T("FarMovimientos").Filas.Values
                .Where(m => Farmacia.EsConsumo(m) && En(m.Fecha("FECHA"), d, h) && (empresa == "TODAS" || Txt.MismaEmpresa(m["EMPRESA_CARGO"], empresa)))
                .ToList();
        }

        public static List<Registro> Atenciones(DateTime d, DateTime h, string empresa)
        {
            // Every non-annulled consultation dated in the period counts, with or without a
            // reposo.
            return Db.T("Historial").Filas.Values
                .Where(r => En(r.Fecha("FECHA"), d, h) && !Anulaciones.Anulada(r) && DeEmpresa(r["CÉDULA"], "", empresa))
                .ToList();
        }

        // ===================================================================
        // Presentación del documento
        // ===================================================================

        private static string N(double x)
        { return Math.Abs(x - Math.Round(x)) < 0.005 ? x.ToString("#,##0") : x.ToString("#,##0.##"); }

        /// <summary>
        /// Shows "—" when the denominator is zero or negative, otherwise a one-decimal percentage.
        /// For example, 3 of 8 gives 37.5.
        /// </summary>
        private static string P(double a, double b)
        { return b <= 0 ? "—" : (100.0 * a / b).ToString("0.0") + " %"; }

        /// <summary>
        /// An overload of Recorte that clips text to a width instead of counting days. Line breaks
        /// are flattened to spaces first.
        /// </summary>
        private static string Recorte(string s, float ancho, float size, bool bold)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
            if (Pdf.Ancho(s, size, bold) <= ancho) return s;
            while (s.Length > 3 && Pdf.Ancho(s + "…", size, bold) > ancho) s = s.Substring(0, s.Length - 1);
            return s + "…";
        }

        /// <summary>Filas de tarjetas estadísticas, 4 por fila, ocupando todo el ancho.</summary>
        private static void Cifras(DocFormato d, IList<string[]> c)
        {
            // Each entry of c is a pair: the big value first, then its caption.
            Pdf pdf = d.P;
            const float X = 42f, gap = 8f;
            // Four cards and three gaps fill the usable width exactly. With a width of 500, each
            // card is (500 − 24)/4 = 119 points wide.
            float w = (d.Ancho - 3 * gap) / 4f, h = 44f;
            for (int f = 0; f < c.Count; f += 4)
            {
                // Asks for room for one row of cards plus spacing before drawing it.
                d.Asegurar(h + 8);
                for (int i = 0; i < 4 && f + i < c.Count; i++)
                {
                    float x = X + i * (w + gap);
                    pdf.Rect(x, d.Y, w, h, Celeste);
                    // Both texts are clipped to the card width minus a 4-point margin on each
                    // side. The value is 15 pt bold and the caption 7.5 pt.
                    pdf.TextoCentro(x + w / 2, d.Y + 6, Recorte(c[f + i][0], w - 8, 15f, true), 15f, true);
                    pdf.TextoCentro(x + w / 2, d.Y + 28, Recorte(c[f + i][1], w - 8, 7.5f, false), 7.5f, false);
                }
                // The cursor moves down one row of cards at a time. A final row with fewer than
                // four cards leaves the remaining slots empty.
                d.Y += h + 8;
            }
            d.Y += 4;
        }

        private static void Tabla(DocFormato d, string[] cab, int[] pesos, IEnumerable<string[]> filas,
                                 int[] derecha = null, string vacio = "Sin datos en el período.")
        {
            Pdf pdf = d.P;
            const float X = 42f, alto = 13.5f, pad = 3f;
            // Column edges are proportional to the weights. With weights 50/15/15/20 and a width
            // of 500, the edges fall at 42, 292, 367, 442 and 542.
            float total = pesos.Sum();
            float[] xs = new float[pesos.Length + 1];
            xs[0] = X;
            for (int i = 0; i < pesos.Length; i++) xs[i + 1] = xs[i] + d.Ancho * pesos[i] / total;
            // Indices of columns whose text is aligned to the right edge. Passing null means all
            // columns are left-aligned.
            HashSet<int> der = new HashSet<int>(derecha ?? new int[0]);

            // Draws the header band. It runs once at the start and again after every page break,
            // so continued tables keep their column titles.
            Action cabecera = () =>
            {
                d.Asegurar(34);
                pdf.Rect(X, d.Y - 3, d.Ancho, 15, Celeste);
                for (int i = 0; i < cab.Length; i++)
                {
                    string txt = Recorte(cab[i], xs[i + 1] - xs[i] - 2 * pad, 8f, true);
                    if (der.Contains(i)) pdf.TextoDerecha(xs[i + 1] - pad, d.Y, txt, 8f, true);
                    else pdf.Texto(xs[i] + pad, d.Y, txt, 8f, true);
                }
                d.Y += 15;
            };
            // The rows are enumerated only once, below, so any LINQ query passed in as filas is
            // evaluated at this point.
            cabecera();
            int n = 0;
            foreach (string[] f in filas)
            {
                // When a 14-point row no longer fits, the code asks for 9999 points of room and
                // then redraws the header before the row.
                if (!d.Cabe(14)) { d.Asegurar(9999); cabecera(); }
                // Cells beyond the number of header columns are ignored. A short row leaves its
                // trailing columns blank.
                for (int i = 0; i < cab.Length && i < f.Length; i++)
                {
                    string txt = Recorte(f[i], xs[i + 1] - xs[i] - 2 * pad, 8.5f, false);
                    if (der.Contains(i)) pdf.TextoDerecha(xs[i + 1] - pad, d.Y, txt, 8.5f, false);
                    else pdf.Texto(xs[i] + pad, d.Y, txt, 8.5f, false);
                }
                // A thin separator line under each row.
                pdf.Linea(X, d.Y + 11.5f, X + d.Ancho, d.Y + 11.5f, 0.3f, 0.85f);
                d.Y += alto;
                n++;
            }
            // The vacio message is printed only when filas produced no rows at all.
            if (n == 0) { pdf.Texto(X + pad, d.Y, vacio, 8.5f, false, System.Drawing.Color.Gray); d.Y += 14; }
            d.Y += 8;
        }

        private static void Barras(DocFormato d, IList<KeyValuePair<string, double>> datos, string unidad)
        {
            Pdf pdf = d.P;
            const float X = 42f, wEtq = 150f, wVal = 70f;
            float w = d.Ancho - wEtq - wVal - 10;
            // Bars are scaled against the largest value.
            double max = datos.Count > 0 ? datos.Max(x => x.Value) : 0;
            // An empty list, or one whose largest value is zero or below, prints the no-data
            // message instead of a chart.
            if (datos.Count == 0 || max <= 0)
            {
                pdf.Texto(X + 3, d.Y, "Sin datos en el período.", 8.5f, false, System.Drawing.Color.Gray); d.Y += 18; return;
            }
            foreach (KeyValuePair<string, double> x in datos)
            {
                d.Asegurar(16);
                pdf.Texto(X + 3, d.Y, Recorte(x.Key, wEtq - 8, 8.5f, false), 8.5f, false);
                // The bar length is proportional to the value. For example, with max 20, value 5
                // and w 300, the bar is 75 points.
                float ww = (float)(w * x.Value / max);
                // Tiny values that are still positive get a minimum 1.5-point bar so they remain
                // visible. A value of exactly zero draws no bar.
                if (ww > 0 && ww < 1.5f) ww = 1.5f;
                pdf.Rect(X + wEtq, d.Y - 1, ww, 10, Azul);
                // The number is printed just past the end of the bar, followed by the unit when
                // one is given.
                pdf.Texto(X + wEtq + ww + 5, d.Y, N(x.Value) + (unidad != "" ? " " + unidad : ""), 8.5f, false);
                d.Y += 14;
            }
            d.Y += 6;
        }

        private static void Nota(DocFormato d, string t)
        { d.Parrafo(t, 7.5f, false); }

        /// <summary>
        /// Groups reposos by a key, putting blank keys together under "(sin dato)". Groups are
        /// sorted by days, then by count, and the top max are kept. Each row holds the key, the
        /// count, the days and the share of totalDias.
        /// </summary>
        private static List<string[]> Agrupar(IEnumerable<Rep> l, Func<Rep, string> clave, int max, double totalDias)
        {
            return l.GroupBy(x => { string k = clave(x); return string.IsNullOrWhiteSpace(k) ? "(sin dato)" : k; })
                .Select(g => new { Key = g.Key, N = g.Count(), D = g.Sum(x => x.Dias) })
                .OrderByDescending(x => x.D).ThenByDescending(x => x.N).Take(max)
                .Select(x => new[] { x.Key, x.N.ToString(), N(x.D), P(x.D, totalDias) }).ToList();
        }

        private static string Periodo(DateTime d, DateTime h)
        { return Seg.F(d) + " al " + Seg.F(h); }

        private static string Titulo(string empresa)
        { return empresa == "TODAS" ? "Todas las empresas" : empresa; }

        private static string EmpresaDoc(string empresa)
        { return empresa == "TODAS" ? "" : empresa; }

        private static void Firma(DocFormato d)
        { d.FirmasPar(null, DocFormato.Medico(Sesion.Usuario), 46f); }

        private static string Ruta(string nombre, string empresa, DateTime h)
        {
            // The file name joins the report name, the file-safe company title with spaces turned
            // into underscores, the end date as year and month, and the current time down to the
            // second. Reruns therefore get different names.
            return Docs.Ruta("Informes", nombre + "_" + Txt.ArchivoSeguro(Titulo(empresa)).Replace(" ", "_")
                + "_" + h.ToString("yyyyMM") + "_" + DateTime.Now.ToString("HHmmss"));
        }

        // ===================================================================
        // Secciones reutilizables (modo completo o resumido)
        // ===================================================================

        private static void SecAusentismo(DocFormato d, Aus a, DateTime dd, DateTime hh, bool completo)
        {
            // The block of eight cards, the explanatory note and the causes table always print.
            // The rest only prints in full mode.
            d.Seccion("Ausentismo por reposo médico");
            Cifras(d, new[]
            {
                new[] { a.L.Count.ToString(), "reposos (CALNEVEX y nómina)" },
                new[] { N(a.Dias), "días perdidos" },
                new[] { a.Tasa.ToString("0.00") + " %", "tasa de ausentismo" },
                new[] { N(a.Dias * 8), "horas perdidas (días x 8)" },
                new[] { N(a.DiasLab), "días por causa laboral" },
                new[] { N(a.DiasCom), "días por causa común" },
                new[] { a.Trab.ToString(), "trabajadores activos (nómina)" },
                new[] { N(a.HorasCitas), "horas en citas externas (" + a.Citas + ")" }
            });
            // The note shows the actual length of this period in days and the count of entries
            // whose Origen is NÓMINA.
            Nota(d, "Tasa de ausentismo = días de reposo dentro del período / (trabajadores activos x " + a.DiasPeriodo
                + " días del período) x 100. Un reposo que empieza antes o termina después del período cuenta solo con sus días dentro del período. "
                + "Laboral = reposos enlazados a un accidente, incidente o enfermedad laboral (incluye los dados en citas del IESS). "
                + "Incluye los permisos médicos registrados solo en el sistema de nómina de Talento Humano (origen NÓMINA, "
                + a.L.Count(x => x.Origen == "NÓMINA") + " en el período); los que también están en CALNEVEX se cuentan una sola vez.");
            // Columns 1 to 3 are right-aligned. The total row shows 100 % only when there are lost
            // days.
            Tabla(d, new[] { "Causa", "Reposos", "Días", "% de días" }, new[] { 50, 15, 15, 20 }, new[]
            {
                new[] { "Laboral (accidente / incidente / enfermedad laboral)", a.L.Count(x => x.Laboral).ToString(), N(a.DiasLab), P(a.DiasLab, a.Dias) },
                new[] { "Común (no laboral)", a.L.Count(x => !x.Laboral).ToString(), N(a.DiasCom), P(a.DiasCom, a.Dias) },
                new[] { "TOTAL", a.L.Count.ToString(), N(a.Dias), a.Dias > 0 ? "100 %" : "—" }
            }, new[] { 1, 2, 3 });

            // Summary mode, used by the management report, stops after the causes table.
            if (!completo) return;

            d.Seccion("Por grupo y tipo (clasificación de Talento Humano)");
            // Consultation and payroll entries are grouped by the group TiposPermiso assigns to
            // their type. Other origins fall back to LABORAL or COMÚN depending on Laboral.
            Tabla(d, new[] { "Grupo", "Reposos", "Días", "% de días" }, new[] { 50, 15, 15, 20 },
                Agrupar(a.L, x => x.Origen == "CONSULTA" || x.Origen == "NÓMINA" ? TiposPermiso.De(x.Tipo).Grupo : (x.Laboral ? "LABORAL" : "COMÚN"), 10, a.Dias), new[] { 1, 2, 3 });
            Tabla(d, new[] { "Origen del registro", "Reposos", "Días", "% de días" }, new[] { 50, 15, 15, 20 },
                Agrupar(a.L, x => x.Origen == "CONSULTA" ? "Consulta del dispensario (CALNEVEX)" :
                                  x.Origen == "CITA IESS" ? "Cita del IESS (CALNEVEX)" :
                                  x.Origen == "NÓMINA" ? "Solo en nómina (Talento Humano)" : "Certificado externo (CALNEVEX)", 10, a.Dias), new[] { 1, 2, 3 });
            // Top 20 types by days. The hours column assumes eight hours per day, and the
            // paid/unpaid text comes from TiposPermiso for that type.
            Tabla(d, new[] { "Tipo", "Reposos", "Días", "Horas", "Paga" }, new[] { 40, 9, 9, 9, 33 },
                a.L.GroupBy(x => x.Tipo).Select(g => new { Key = g.Key, N = g.Count(), D = g.Sum(x => x.Dias) })
                 .OrderByDescending(x => x.D).Take(20)
                 .Select(x => new[] { x.Key, x.N.ToString(), N(x.D), N(x.D * 8), TiposPermiso.De(x.Key).Paga }), new[] { 1, 2, 3 });

            d.Seccion("Días perdidos por mes");
            List<KeyValuePair<string, double>> meses = new List<KeyValuePair<string, double>>();
            // One bar per calendar month touched by the period, starting from the first day of the
            // start month.
            for (DateTime mi = new DateTime(dd.Year, dd.Month, 1); mi <= hh; mi = mi.AddMonths(1))
            {
                // Each month is clipped to the period. For example, a period from the 15th of one
                // month to the 10th of the month after next covers the 15th to month end, the
                // whole middle month, and the 1st to the 10th.
                DateTime md = mi < dd ? dd : mi, mh = (mi.AddMonths(1).AddDays(-1) <= hh ? mi.AddMonths(1).AddDays(-1) : hh);
                // Month names use the Spanish (Ecuador) culture. Each reposo is clipped to the
                // month again, reusing the Fin that Agregar already filled in. Reposos with no
                // start date count in the month that holds their Fecha.
                meses.Add(new KeyValuePair<string, double>(mi.ToString("MMMM yyyy", new CultureInfo("es-EC")),
                    a.L.Sum(x => Seg.HayFecha(x.Ini) ? Recorte(x.Ini, x.Fin, x.DiasTotal, md, mh) : (En(x.Fecha, md, mh) ? x.Dias : 0))));
            }
            Barras(d, meses, "días");

            // The company table is shown only when the reposos span more than one company value.
            if (a.L.Select(x => x.Empresa).Distinct().Count() > 1)
            {
                d.Seccion("Por empresa");
                Tabla(d, new[] { "Empresa", "Reposos", "Días", "% de días" }, new[] { 50, 15, 15, 20 },
                    Agrupar(a.L, x => x.Empresa, 15, a.Dias), new[] { 1, 2, 3 });
            }
            d.Seccion("Por área (las 15 con más días)");
            Tabla(d, new[] { "Área", "Reposos", "Días", "% de días" }, new[] { 50, 15, 15, 20 },
                Agrupar(a.L, x => Txt.Norm(x.Area), 15, a.Dias), new[] { 1, 2, 3 });
            d.Seccion("Diagnósticos con más días perdidos (CIE-10)");
            Tabla(d, new[] { "Diagnóstico", "Reposos", "Días", "% de días" }, new[] { 50, 15, 15, 20 },
                Agrupar(a.L, x => (x.Cie + "  " + (x.Dx.Length > 60 ? x.Dx.Substring(0, 60) : x.Dx)).Trim(), 15, a.Dias), new[] { 1, 2, 3 });
            d.Seccion("Colaboradores con más días de reposo");
            // Top 10 workers by days, grouped by cédula. The name and area shown come from that
            // worker's first reposo in the list.
            Tabla(d, new[] { "Colaborador", "Cédula", "Área", "Reposos", "Días" }, new[] { 38, 14, 26, 10, 12 },
                a.L.GroupBy(x => x.Cedula).Select(g => new { Nombre = g.First().Nombre, Ced = g.Key, Area = g.First().Area, N = g.Count(), D = g.Sum(x => x.Dias) })
                 .OrderByDescending(x => x.D).Take(10)
                 .Select(x => new[] { x.Nombre, x.Ced, x.Area, x.N.ToString(), N(x.D) }), new[] { 3, 4 });
        }

        private static void SecAccidentabilidad(DocFormato d, int anio, string empresa, DateTime dd, DateTime hh, bool completo)
        {
            // Monthly indicators for the year. The last entry is read as the yearly total, so
            // Enumerable.Last requires the list to be non-empty.
            List<Sst.Mes> ind = Sst.Indicadores(anio, empresa);
            Sst.Mes t = ind.Last();                       // acumulado del año
            List<Registro> ev = Eventos(dd, hh, empresa); // eventos del periodo
            d.Seccion("Accidentabilidad" + (completo ? " " + anio : " del período"));
            // A negative value from Sst.DiasSinAccidentes is shown as "—".
            int dias = Sst.DiasSinAccidentes(empresa);
            Cifras(d, new[]
            {
                new[] { ev.Count(e => e["Tipo de Evento"] == "Accidente de Trabajo").ToString(), "accidentes de trabajo" },
                new[] { ev.Count(e => e["Tipo de Evento"] == "Incidente").ToString(), "incidentes" },
                new[] { ev.Count(e => e["Tipo de Evento"] == "Accidente In Itinere").ToString(), "accidentes in itinere" },
                new[] { ev.Count(e => e["Tipo de Evento"] == "Enfermedad Profesional").ToString(), "enfermedades profesionales" },
                new[] { t.IF.ToString("0.00"), "índice de frecuencia " + anio },
                new[] { t.IG.ToString("0.00"), "índice de gravedad " + anio },
                new[] { t.TR.ToString("0.00"), "tasa de riesgo " + anio },
                new[] { dias >= 0 ? dias.ToString() : "—", "días sin accidentes" }
            });
            // The warning about estimated man-hours is added only when some month has Fuente equal
            // to "Estimado".
            Nota(d, "IF = accidentes x 200.000 / horas hombre trabajadas · IG = jornadas perdidas x 200.000 / HHT · TR = jornadas perdidas / accidentes. "
                + "Solo cuentan los accidentes de trabajo (no in itinere)."
                + (ind.Any(x => x.Fuente == "Estimado") ? " Hay meses con HHT ESTIMADAS (trabajadores de la nómina x 8 h x 20 días): registre las horas reales en Accidentes > Horas trabajadas." : ""));

            // Summary mode lists every event in the period except incidents, then stops.
            if (!completo)
            {
                Tabla(d, new[] { "Fecha", "Tipo", "Trabajador", "Diagnóstico", "Días" }, new[] { 12, 18, 30, 30, 10 },
                    ev.Where(e => e["Tipo de Evento"] != "Incidente").Select(e => new[] { Seg.F(e.Fecha("Fecha del evento")), e["Tipo de Evento"], e["Trabajador"], e["Diagnóstico"], N(e.Num("Días Reposo")) }),
                    new[] { 4 }, "Sin accidentes ni enfermedades en el período.");
                return;
            }

            d.Seccion("Indicadores mensuales " + anio);
            // Full mode prints every indicator entry, including the closing yearly row, with all
            // numeric columns right-aligned.
            Tabla(d, new[] { "Mes", "Trab.", "HHT", "Acc.", "Inc.", "Jornadas", "IF", "IG", "TR", "Fuente" },
                new[] { 14, 8, 12, 7, 7, 10, 9, 9, 9, 15 },
                ind.Select(x => new[] { x.Nombre, N(x.Trab), N(x.Hht), N(x.Acc), N(x.Inc), N(x.Jorn), x.IF.ToString("0.00"), x.IG.ToString("0.00"), x.TR.ToString("0.00"), x.Fuente }),
                new[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            d.Seccion("Eventos por tipo y por departamento");
            Tabla(d, new[] { "Tipo de evento", "Eventos", "Días de reposo" }, new[] { 60, 20, 20 },
                ev.GroupBy(e => e["Tipo de Evento"]).Select(g => new[] { g.Key, g.Count().ToString(), N(g.Sum(e => e.Num("Días Reposo"))) }), new[] { 1, 2 }, "Sin eventos en el año.");
            // The departments with the most events, up to 15, grouped on the normalized department
            // name.
            Tabla(d, new[] { "Departamento", "Eventos", "Días de reposo" }, new[] { 60, 20, 20 },
                ev.GroupBy(e => Txt.Norm(e["Departamento"])).OrderByDescending(g => g.Count()).Take(15)
                  .Select(g => new[] { g.Key == "" ? "(sin dato)" : g.Key, g.Count().ToString(), N(g.Sum(e => e.Num("Días Reposo"))) }), new[] { 1, 2 }, "Sin eventos en el año.");
            d.Seccion("Detalle de eventos");
            Tabla(d, new[] { "Fecha", "Tipo", "Trabajador", "Departamento", "Diagnóstico", "Días", "Estado" }, new[] { 10, 14, 22, 13, 22, 6, 13 },
                ev.Select(e => new[] { Seg.F(e.Fecha("Fecha del evento")), e["Tipo de Evento"], e["Trabajador"], e["Departamento"], e["Diagnóstico"], N(e.Num("Días Reposo")), e["Estado del Evento"] }),
                new[] { 5 }, "Sin eventos en el año.");

            // Citas externas y resultados (especialmente IESS) de los accidentados del periodo
            List<Registro> ctas = CitasSst.T.Filas.Values.Where(c => ev.Any(e => e.Clave == c["ID_EVENTO"])).ToList();
            // Appointments are linked to events whose key equals their ID_EVENTO. Every event is
            // checked for each appointment.
            d.Seccion("Seguimiento de citas IESS y externas de los accidentados");
            Cifras(d, new[]
            {
                new[] { ctas.Count.ToString(), "citas registradas" },
                new[] { ctas.Count(c => c["ESTADO"] == "ASISTIÓ").ToString(), "con asistencia registrada" },
                new[] { ctas.Count(c => (c["ESTADO"] == "PROGRAMADA" || c["ESTADO"] == "REPROGRAMADA") && c.Fecha("FECHA_CITA").Date >= DateTime.Today).ToString(), "próximas" },
                new[] { ctas.Count(CitasSst.SinNota).ToString(), "pasadas sin nota" }
            });
        }

        private static void SecVigilancia(DocFormato d, Vig v, string empresa, DateTime dd, DateTime hh, bool completo)
        {
            d.Seccion("Vigilancia de la salud: exámenes ocupacionales periódicos");
            // The cards for expiring exams and the note show 120 and 365 as fixed text. They are
            // not read from the surveillance data.
            Cifras(d, new[]
            {
                new[] { v.Total.ToString(), "trabajadores activos" },
                new[] { v.Cobertura.ToString("0.0") + " %", "cobertura (vigentes + por vencer)" },
                new[] { v.Vigentes.ToString(), "exámenes vigentes" },
                new[] { v.Alerta.ToString(), "vencen en " + 120 + " días" },
                new[] { v.Caducadas.ToString(), "caducados" },
                new[] { v.SinRegistro.ToString(), "sin ficha registrada" },
                new[] { v.L.Count(x => x.Aptitud == "APTO").ToString(), "aptos" },
                new[] { v.L.Count(x => x.Aptitud != "" && x.Aptitud != "APTO").ToString(), "con observación, limitación o no aptos" }
            });
            Nota(d, "Vigencia de " + 365 + " días desde los exámenes (o desde la ficha si no los registra).");
            // Summary mode stops after the cards and the note.
            if (!completo) return;
            d.Seccion("Cobertura por área");
            // Up to 20 areas, ordered by worker count. Coverage in each area counts current plus
            // expiring exams out of that area's workers.
            Tabla(d, new[] { "Área", "Trabajadores", "Vigentes", "Por vencer", "Caducados", "Sin registro", "Cobertura" },
                new[] { 30, 12, 11, 11, 11, 12, 13 },
                v.L.GroupBy(x => Txt.Norm(x.Depto)).OrderByDescending(g => g.Count()).Take(20)
                 .Select(g => new[] { g.Key == "" ? "(sin dato)" : g.Key, g.Count().ToString(), g.Count(x => x.Estado == "VIGENTE").ToString(), g.Count(x => x.Estado == "ALERTA").ToString(), g.Count(x => x.Estado == "CADUCADA").ToString(), g.Count(x => x.Estado == "SIN REGISTRO").ToString(), P(g.Count(x => x.Estado == "VIGENTE" || x.Estado == "ALERTA"), g.Count()) }),
                new[] { 1, 2, 3, 4, 5, 6 });
            d.Seccion("Aptitud (última ficha)");
            Tabla(d, new[] { "Aptitud", "Trabajadores", "%" }, new[] { 60, 20, 20 },
                v.L.GroupBy(x => x.Aptitud == "" ? "(sin ficha)" : x.Aptitud).OrderByDescending(g => g.Count()).Select(g => new[] { g.Key, g.Count().ToString(), P(g.Count(), v.Total) }), new[] { 1, 2 });

            // Programas de vigilancia específica: vencimiento del control y exámenes
            List<VigilanciaSalud.Fila> prog;
            // A failure while computing the programs gives an empty list, so the section still
            // prints with zero counts. The company is matched only through payroll here.
            try { prog = VigilanciaSalud.Calcular(true).Where(f => empresa == "TODAS" || Txt.MismaEmpresa(EmpresaDe(f.Cedula), empresa)).ToList(); }
            catch { prog = new List<VigilanciaSalud.Fila>(); }
            d.Seccion("Programas de vigilancia médica");
            // One row for every defined program, even when it has no workers.
            Tabla(d, new[] { "Programa", "Colaboradores", "Control vencido", "Sin control", "Próximo", "Al día", "Exámenes de control" }, new[] { 22, 11, 11, 10, 9, 8, 29 },
                VigilanciaSalud.Programas.Select(p =>
                {
                    List<VigilanciaSalud.Fila> f = prog.Where(x => x.Programa == p.Nombre).ToList();
                    return new[] { p.Nombre, f.Count.ToString(), f.Count(x => x.Estado == "CONTROL VENCIDO").ToString(), f.Count(x => x.Estado == "SIN CONTROL").ToString(), f.Count(x => x.Estado == "CONTROL PRÓXIMO").ToString(), f.Count(x => x.Estado == "AL DÍA").ToString(), p.Examenes };
                }), new[] { 1, 2, 3, 4, 5 });

            // Trabajadores en grupo de atención prioritaria (declaración en la ficha + sugeridos)
            List<Prioritario.Fila> gp;
            // A failure here also gives an empty list instead of stopping the report.
            try { gp = Prioritario.Lista(false).Where(f => empresa == "TODAS" || Txt.MismaEmpresa(f.Empresa, empresa)).ToList(); }
            catch { gp = new List<Prioritario.Fila>(); }
            d.Seccion("Grupo de atención prioritaria");
            // Conditions with no registered and no suggested workers are left out. The check
            // compares the already formatted counts with "0".
            Tabla(d, new[] { "Condición", "Registrados (vigentes)", "Sugeridos por confirmar" }, new[] { 50, 25, 25 },
                Prioritario.Condiciones.Select(c => new[] { c, gp.Count(f => f.Condicion == c && f.Estado == "VIGENTE").ToString(), gp.Count(f => f.Condicion == c && f.Estado == "SUGERIDO").ToString() }).Where(f => f[1] != "0" || f[2] != "0"), new[] { 1, 2 }, "Sin registros.");

            // Pruebas de detección de consumo de drogas y alcohol del año
            SecPruebas(d, new DateTime(hh.Year, 1, 1), hh, empresa);

            d.Seccion("Exámenes caducados o sin registro (para programar)");
            // At most 60 workers, grouped by state and then by expiry date. No column is
            // right-aligned.
            Tabla(d, new[] { "Colaborador", "Cédula", "Área", "Estado", "Venció" }, new[] { 36, 14, 26, 12, 12 },
                v.L.Where(x => x.Estado == "CADUCADA" || x.Estado == "SIN REGISTRO").OrderBy(x => x.Estado).ThenBy(x => x.Vence).Take(60)
                  .Select(x => new[] { x.Nombre, x.Cedula, x.Depto, x.Estado, Seg.F(x.Vence) }), null, "Ninguno.");
        }

        private static void SecPruebas(DocFormato d, DateTime dd, DateTime hh, string empresa)
        {
            // Drug and alcohol figures are computed separately for the same period and company.
            // Each percentage is taken over the tests actually performed.
            Pruebas.Indicadores dr = Pruebas.Calcular("DROGAS EN ORINA", dd, hh, empresa);
            Pruebas.Indicadores al = Pruebas.Calcular("ALCOHOL EN AIRE ESPIRADO", dd, hh, empresa);
            d.Seccion("Pruebas de drogas y alcohol (" + Periodo(dd, hh) + ")");
            Tabla(d, new[] { "Indicador", "Drogas", "Alcohol" }, new[] { 60, 20, 20 },
                new[]
                {
                    new[] { "Pruebas realizadas", dr.Realizadas.ToString(), al.Realizadas.ToString() },
                    new[] { "Positivas", dr.Positivas + " (" + P(dr.Positivas, dr.Realizadas) + ")", al.Positivas + " (" + P(al.Positivas, al.Realizadas) + ")" },
                    new[] { "Negativas", dr.Negativas.ToString(), al.Negativas.ToString() },
                    new[] { "Se negó a la prueba", dr.Denegadas + " (" + P(dr.Denegadas, dr.Realizadas) + ")", al.Denegadas + " (" + P(al.Denegadas, al.Realizadas) + ")" },
                    new[] { "Derivados a programa", dr.Derivados.ToString(), al.Derivados.ToString() },
                    new[] { "Reinsertados al puesto", dr.Reinsertados.ToString(), al.Reinsertados.ToString() }
                }, new[] { 1, 2 }, "Sin datos en el período.");
        }

        // =====================================================================
        // PDFs
        // =====================================================================

        public static string InformeAusentismo(DateTime dd, DateTime hh, string empresa)
        {
            // Preparar must run first so the payroll index and the tables are current.
            Preparar();
            DocFormato d = new DocFormato("INFORME_AUSENTISMO", "Informe de ausentismo laboral", EmpresaDoc(empresa), "");
            d.Fila("Período:", Periodo(dd, hh), "Empresa:", Titulo(empresa));
            d.Espacio(4);
            // The full absenteeism section for the chosen period.
            SecAusentismo(d, Ausentismo(dd, hh, empresa), dd, hh, true);
            Firma(d);
            return d.Guardar(Ruta("Informe_ausentismo", empresa, hh));
        }

        public static string InformeAccidentabilidad(int anio, string empresa)
        {
            Preparar();
            DocFormato d = new DocFormato("INFORME_ACCIDENTABILIDAD", "Informe de accidentabilidad", EmpresaDoc(empresa), "");
            // For the current year the report runs up to today, and for past years up to December
            // 31.
            DateTime dd = new DateTime(anio, 1, 1), hh = anio == DateTime.Today.Year ? DateTime.Today : new DateTime(anio, 12, 31);
            d.Fila("Año:", anio + " (al " + Seg.F(hh) + ")", "Empresa:", Titulo(empresa));
            d.Espacio(4);
            SecAccidentabilidad(d, anio, empresa, dd, hh, true);
            // Absenteeism over the same year-to-date span, used only for the work-related
            // breakdown below.
            Aus a = Ausentismo(dd, hh, empresa);
            d.Seccion("Ausentismo por causa laboral");
            // Only work-related reposos, grouped by origin. Any origin other than consultation or
            // IESS appointment is labelled as an external certificate.
            Tabla(d, new[] { "Origen del reposo", "Reposos", "Días" }, new[] { 60, 20, 20 },
                a.L.Where(x => x.Laboral).GroupBy(x => x.Origen).Select(g => new[]
                {
                    g.Key == "CONSULTA" ? "Reposos de consulta enlazados a un evento" :
                    (g.Key == "CITA IESS" ? "Reposos dados en citas del IESS" : "Certificados externos enlazados a un evento"),
                    g.Count().ToString(), N(g.Sum(x => x.Dias))
                }), new[] { 1, 2 }, "Ningún reposo enlazado a un evento en el año.");
            Firma(d);
            return d.Guardar(Ruta("Informe_accidentabilidad", empresa, hh));
        }

        public static string InformeVigilancia(string empresa)
        {
            Preparar();
            DocFormato d = new DocFormato("INFORME_VIGILANCIA", "Informe de vigilancia de la salud", EmpresaDoc(empresa), "");
            d.Fila("Corte:", Seg.F(DateTime.Today), "Empresa:", Titulo(empresa));
            d.Espacio(4);
            // The cut-off is today. The only date range that matters here is January 1 to today,
            // and it is used for the drug and alcohol tests.
            SecVigilancia(d, Vigilancia(empresa), empresa, new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today, true);
            Firma(d);
            return d.Guardar(Ruta("Informe_vigilancia", empresa, DateTime.Today));
        }

        public static string InformeGestion(DateTime dd, DateTime hh, string empresa)
        {
            Preparar();
            DocFormato d = new DocFormato("INFORME_GESTION", "Informe de gestión del servicio médico", EmpresaDoc(empresa), "");
            d.Fila("Período:", Periodo(dd, hh), "Empresa:", Titulo(empresa));
            d.Espacio(4);

            // --- Atenciones
            List<Registro> at = Atenciones(dd, hh, empresa);
            // Distinct patients are counted by normalized cédula. Exit orders are counted from
            // their own table with the same period and company filter.
            d.Seccion("Atenciones");
            Cifras(d, new[]
            {
                new[] { at.Count.ToString(), "atenciones registradas" },
                new[] { at.Count(r => Txt.Norm(r["STATUS"]) == "ATENDIDO").ToString(), "atendidas" },
                new[] { at.Select(r => Txt.Cedula(r["CÉDULA"])).Distinct().Count().ToString(), "pacientes distintos" },
                new[] { Db.T("OrdenesSalida").Filas.Values.Count(r => En(r.Fecha("FECHA"), dd, hh) && DeEmpresa(r["CEDULA"], "", empresa)).ToString(), "órdenes de salida" }
            });
            // The ten most common care types, with their share of all attentions in the period.
            Tabla(d, new[] { "Tipo de atención", "Atenciones", "%" }, new[] { 60, 20, 20 },
                at.GroupBy(r => Txt.Norm(r["TIPO DE ATENCIÓN"])).OrderByDescending(g => g.Count()).Take(10)
                  .Select(g => new[] { g.Key == "" ? "(sin dato)" : g.Key, g.Count().ToString(), P(g.Count(), at.Count) }), new[] { 1, 2 });
            // The ten most frequent CIE-10 codes. Each label takes its description from the first
            // consultation in that code's group.
            Tabla(d, new[] { "Diagnósticos más frecuentes (CIE-10)", "Atenciones", "%" }, new[] { 60, 20, 20 },
                at.Where(r => r["CÓDIGO CIE-10"] != "" && r["CÓDIGO CIE-10"] != "No encontrado")
                  .GroupBy(r => r["CÓDIGO CIE-10"].Trim().ToUpperInvariant()).OrderByDescending(g => g.Count()).Take(10)
                  .Select(g => new[] { g.Key + "  " + g.First()["DIAGNÓSTICO / DESCRIPCIÓN"].Trim(), g.Count().ToString(), P(g.Count(), at.Count) }),
                new[] { 1, 2 }, "Sin datos en el período.");

            // --- Resumen de cada módulo del centro
            SecAusentismo(d, Ausentismo(dd, hh, empresa), dd, hh, false);
            // Summary accidents section. The yearly indices come from the year of the end date,
            // while the listed events come from the period.
            SecAccidentabilidad(d, hh.Year, empresa, dd, hh, false);
            // In summary mode this section stops after the cards, so the dates it is given are not
            // used.
            SecVigilancia(d, Vigilancia(empresa), empresa, dd, hh, false);
            // Drug and alcohol tests for the report period itself, not year to date as in the
            // vigilance report.
            SecPruebas(d, dd, hh, empresa);

            // The last plan indicator entry is taken as the yearly figure. It is null when the
            // plan returns nothing, and then a note is printed instead of cards.
            Pat.Ind p = Pat.Indicadores(hh.Year, empresa).LastOrDefault();
            d.Seccion("Plan anual de salud ocupacional " + hh.Year);
            if (p == null || p.Total == 0) Nota(d, "No hay actividades planificadas para " + hh.Year + ".");
            else Cifras(d, new[]
            {
                new[] { p.Total.ToString(), "actividades planificadas" },
                new[] { p.Completadas.ToString(), "completadas" },
                new[] { Pat.Pct(p.CompletadasAlDia, p.AlDia), "cumplimiento a la fecha" },
                new[] { p.Retraso.ToString(), "con retraso" }
            });

            List<Registro> c = Consumos(dd, hh, empresa);
            // Total cost across all companies, used for the TOTAL row.
            double cost = c.Sum(m => Farmacia.CostoMov(m));
            d.Seccion("Farmacia: consumo a costo");
            // Companies sorted by cost. The TOTAL row is added only when there are movements, so
            // an empty period still shows the no-consumption message.
            Tabla(d, new[] { "Empresa", "Movimientos", "Costo" }, new[] { 60, 20, 20 }, c.GroupBy(m => m["EMPRESA_CARGO"] == "" ? "(sin empresa)" : m["EMPRESA_CARGO"]).OrderByDescending(g => g.Sum(m => Farmacia.CostoMov(m)))
                .Select(g => new[] { g.Key, g.Count().ToString(), "$ " + g.Sum(m => Farmacia.CostoMov(m)).ToString("#,##0.00") })
                .Concat(c.Count == 0 ? new string[0][] : new[] { new[] { "TOTAL", c.Count.ToString(), "$ " + cost.ToString("#,##0.00") } }), new[] { 1, 2 }, "Sin consumos en el período.");

            // Adds the yearly comparison section for the year of the end date.
            ComparativaAnual.SeccionInforme(d, hh.Year, empresa);

            Firma(d);
            // Returns whatever path d.Guardar gives back for the saved PDF.
            return d.Guardar(Ruta("Informe_gestion", empresa, hh));
        }
    }
}
