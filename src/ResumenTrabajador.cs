/*
 * Builds a doctor's summary of one worker from locally synchronized tables. Calcular syncs the
 * listed tables first. It then sets the period start: the most recent ficha before the cut-off
 * date (or on it, in expediente mode), or else twelve months back. It then fills sections in a
 * fixed order, each adding full-text lines to its Seccion and, optionally, one sentence to Corto.
 * Texto renders every section under an uppercase title with bullets, and TextoCorto joins the
 * short sentences after the period label. TextoAntiguedad, Ausentismo and TextoAusentismo are
 * static and can be called on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calnevex
{
    // Lo que un doctor necesita saber de un trabajador antes de atenderlo, armado leyendo las
    // tablas ya sincronizadas: un texto completo por secciones y un resumen corto para el chat.
    public class ResumenTrabajador
    {
        /// <summary>
        /// Tables synchronized at the start of Calcular; Tamizajes is not listed here and is
        /// synchronized separately near the end.
        /// </summary>
        public static readonly string[] Tablas = new string[]
        {
            "Historial", "Nomina", "Fichas", "Eventos", "EventoSeguimientos", "Casos",
            "GrupoPrioritario", "HtaPacientes", "HtaSeguimiento", "Derivaciones",
            "Agenda", "CertificadosExternos", "ReposoEvento", "CitasAccidente",
            "PruebasDeteccion", "EventoIess",
        };

        public string Cedula = "";
        public DateTime Desde, Hasta, Ingreso, FechaFicha;
        /// <summary>
        /// Appears in the header of both Texto and TextoCorto, so it must be set before either is
        /// called.
        /// </summary>
        public string Periodo = "";        // "desde la última FEMO (periódica del 03-02-2021)" o "de los últimos 12 meses"
        public string Antiguedad = "";
        public string TipoFicha = "";
        public class Seccion { public string Titulo; public List<string> Lineas = new List<string>(); }
        public List<Seccion> Secciones = new List<Seccion>();
        /// <summary>
        /// Filled in section order, but only some sections add a sentence, so it does not line up
        /// one-to-one with Secciones.
        /// </summary>
        public List<string> Corto = new List<string>();    // líneas del resumen corto para el chat

        static string F(DateTime d) { return Seg.F(d); }
        /// <summary>
        /// Prints a whole number when the value is within 0.005 of an integer, otherwise one
        /// decimal: 3.0 gives "3" and 2.5 gives "2.5"; the decimal separator follows the current
        /// culture.
        /// </summary>
        static string N(double x) { return Math.Abs(x - Math.Round(x)) < 0.005 ? x.ToString("0") : x.ToString("0.#"); }

        /// <summary>
        /// The section is appended immediately, so the order of Sec calls in Calcular is the order
        /// Texto prints.
        /// </summary>
        Seccion Sec(string titulo)
        {
            Seccion s = new Seccion { Titulo = titulo };
            Secciones.Add(s); return s;
        }

        // 2026-02-17 . Antigüedad en años y meses.
        public static string TextoAntiguedad(DateTime ingreso, DateTime hasta)
        {
            // Returns an empty string when there is no entry date or it is after the cut-off;
            // callers treat an empty string as "no seniority".
            if (!Seg.HayFecha(ingreso) || ingreso > hasta) return "";
            int meses = (hasta.Year - ingreso.Year) * 12 + (hasta.Month - ingreso.Month);
            // A month only counts once its day is reached: entry on the 15th and cut-off three
            // years later on the 10th gives 36 − 1 = 35 months, which prints as "2 años y 11
            // meses".
            if (hasta.Day < ingreso.Day) meses--;
            if (meses < 0) meses = 0;
            int a = meses / 12, m = meses % 12;
            // Entry dates less than one whole month before the cut-off get this phrase instead of
            // "0 meses".
            if (a == 0 && m == 0) return "menos de 1 mes";
            return (a > 0 ? a + (a == 1 ? " año" : " años") : "")
                 + (a > 0 && m > 0 ? " y " : "")
                 + (m > 0 ? m + (m == 1 ? " mes" : " meses") : "");
        }

        // 2026-04-01 . Días y horas de ausencia del trabajador en el periodo, sumando reposos y
        // permisos, agrupados por contingencia.
        public class Ausencia
        {
            /// <summary>
            /// One accumulator per contingency group: Reposos counts records, Dias holds day-based
            /// leave, and Horas holds hour-based leave already converted to hours.
            /// </summary>
            public string Contingencia; public int Reposos;
            public double Dias, Horas;
        }

        public static List<Ausencia> Ausentismo(string ced, DateTime d, DateTime h)
        {
            ced = Txt.Cedula(ced);
            Dictionary<string, Ausencia> grupos = new Dictionary<string, Ausencia>();
            // Leave records from every origin in the range, kept only when the normalized cédula
            // matches the normalized input.
            foreach (InformesGestion.Rep x in InformesGestion.Reposos(d, h, "TODAS").Where(x => Txt.Cedula(x.Cedula) == ced))
            {
                Registro te = null;
                // te stays null when the record has no event key or the key is not in the event
                // table.
                if (x.Evento != "") Sst.TE.Filas.TryGetValue(x.Evento, out te);
                string til = te != null ? Txt.Norm(te["Tipo de Evento"]) : "";
                // First match wins: an event type starting with INCIDENTE, then one containing
                // ENFERMEDAD, then any event link or a leave type mentioning ACCIDENTE, then the
                // permission-type group for CONSULTA/NÓMINA origins, and finally the Laboral flag.
                string grupo = til.StartsWith("INCIDENTE") ? "INCIDENTE LABORAL"
                    : til.Contains("ENFERMEDAD") ? "ENFERMEDAD PROFESIONAL"
                    : x.Evento != "" || Txt.Norm(x.Tipo).Contains("ACCIDENTE") ? "ACCIDENTE DE TRABAJO"
                    : (x.Origen == "CONSULTA" || x.Origen == "NÓMINA") ? TiposPermiso.De(x.Tipo).Grupo
                    : x.Laboral ? "LABORAL" : "COMÚN";
                // The rename also applies when the LABORAL label comes from a permission-type
                // group.
                if (grupo == "LABORAL") grupo = "LABORAL (enfermedad / otro)";
                Ausencia a;
                if (!grupos.TryGetValue(grupo, out a)) grupos[grupo] = a = new Ausencia { Contingencia = grupo };
                ++a.Reposos;
                // Hour-based records store hours in units of eight-hour days, so 0.5 with Horas
                // set adds 4 h rather than half a day.
                if (x.Horas) a.Horas += x.Dias * 8; else a.Dias += x.Dias;
            }
            // Groups with the most days come first, and ties are ordered by hours.
            return grupos.Values.OrderByDescending(a => a.Dias).ThenByDescending(a => a.Horas).ToList();
        }

        public static string TextoAusentismo(List<Ausencia> l)
        {
            // An empty list gives "sin reposos" instead of "0 días".
            if (l.Count == 0) return "sin reposos";
            double d = l.Sum(a => a.Dias), h = l.Sum(a => a.Horas);
            // Example: one ACCIDENTE group of 3 days in 2 reposos plus a COMÚN group of 4 h gives
            // "3 días + 4 h (accidente…: 3 días en 2 reposos; común: 4 h en 1 reposo)".
            return Total(d, h) + " (" + string.Join("; ", l.Select(a => a.Contingencia.ToLowerInvariant() + ": "
                + Total(a.Dias, a.Horas) + " en " + a.Reposos + (a.Reposos == 1 ? " reposo" : " reposos"))) + ")";
        }

        static string Total(double d, double h)
        {
            // Days are shown when positive or when there are no hours, so (0,0) gives "0 días",
            // (0,3) gives "3 h", (1,0) gives "1 día" and (2,4) gives "2 días + 4 h".
            return (d > 0 || h == 0 ? N(d) + (Math.Abs(d - 1) < 0.005 ? " día" : " días") : "")
                + (d > 0 && h > 0 ? " + " : "") + (h > 0 ? N(h) + " h" : "");
        }

        public static ResumenTrabajador Calcular(string cedula, DateTime hasta, bool expediente)
        {
            // Syncing first makes every later read in this method, including the static helpers,
            // see current rows.
            Db.Sincronizar(Tablas);
            // Only the date part of the cut-off is stored; the code below passes the raw hasta on
            // to TextoAntiguedad and Ausentismo.
            ResumenTrabajador r = new ResumenTrabajador { Cedula = Txt.Cedula(cedula), Hasta = hasta.Date };
            string ced = r.Cedula;

            // 2026-05-26 . Fuera del expediente, la ficha del mismo día no abre el periodo; en el
            // expediente sí cuenta la ficha más reciente hasta la fecha.
            Registro f = Db.T("Fichas").Filas.Values
                .Where(x => Txt.Cedula(x["datos_cedula"]) == ced && Seg.HayFecha(x.Fecha("motivo_fecha_atencion"))
                    && (expediente ? x.Fecha("motivo_fecha_atencion").Date <= hasta.Date : x.Fecha("motivo_fecha_atencion").Date < hasta.Date))
                .OrderByDescending(x => x.Fecha("motivo_fecha_atencion")).FirstOrDefault();
            // With a ficha, the period starts on its date, which En then includes.
            if (f != null)
            {
                r.FechaFicha = f.Fecha("motivo_fecha_atencion").Date;
                r.TipoFicha = Expediente.TipoFicha(f);
                // PERIODICO becomes "periódica", an empty type becomes "ficha", and any other type
                // becomes "de " plus its lowercase name.
                string tf = r.TipoFicha == "PERIODICO" ? "periódica" : r.TipoFicha == "" ? "ficha" : "de " + r.TipoFicha.ToLowerInvariant();
                r.Desde = r.FechaFicha;
                r.Periodo = "desde la última FEMO (" + tf + " del " + F(r.FechaFicha) + ")";
            }
            else
            {
                // Without a ficha, the start goes back twelve calendar months from the cut-off
                // date.
                r.Desde = hasta.Date.AddMonths(-12);
                r.Periodo = "de los últimos 12 meses (sin FEMO anterior en CALNEVEX)";
            }

            // The seniority section is always created, even when the worker is not in the payroll.
            Registro n = Srv.FilaNomina(ced);
            Seccion s = r.Sec("Antigüedad en la empresa");
            if (n != null)
            {
                r.Ingreso = n.Fecha("FECHA_INGRESO");
                r.Antiguedad = TextoAntiguedad(r.Ingreso, hasta);
                // When the payroll row has no usable entry date, TextoAntiguedad returns an empty
                // string and this fallback line is shown instead.
                s.Lineas.Add(r.Antiguedad != "" ? r.Antiguedad + " (ingreso " + F(r.Ingreso) + ")" + (n["NOMBRE_EMPRESA"] != "" ? " en " + n["NOMBRE_EMPRESA"] : "")
                    : "Sin fecha de ingreso en la nómina.");
                if (n["PUESTO_TRABAJO"] != "") s.Lineas.Add("Puesto: " + n["PUESTO_TRABAJO"] + (n["DEPARTAMENTO"] != "" ? " · " + n["DEPARTAMENTO"] : ""));
                if (r.Antiguedad != "") r.Corto.Add("Antigüedad " + r.Antiguedad + ".");
            }
            else s.Lineas.Add("No está en la nómina.");

            // — Consultas en el período
            List<Registro> cons = Expediente.Consultas(ced).Where(h => En(h.Fecha("FECHA"), r.Desde, hasta)
                && !Anulaciones.Anulada(h) && Txt.Norm(h["STATUS"]) == "ATENDIDO").ToList();
            s = r.Sec("Consultas en el período");
            // Only consultations in the period, not annulled, and with status ATENDIDO are
            // counted.
            if (cons.Count == 0) { s.Lineas.Add("Sin consultas atendidas."); r.Corto.Add("Sin consultas en el período."); }
            else
            {
                // Consultations are grouped by attention type, most frequent first, with "(sin
                // tipo)" for blank types, for example "Morbilidad 4, Control 1".
                List<string> tipos = cons.GroupBy(h => h["TIPO DE ATENCIÓN"] != "" ? h["TIPO DE ATENCIÓN"] : "(sin tipo)")
                    .OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count()).ToList();
                s.Lineas.Add(cons.Count + (cons.Count == 1 ? " consulta" : " consultas") + ": " + string.Join(", ", tipos));
                // 2026-04-01 . Los códigos Z10 quedan fuera de la lista de diagnósticos.
                List<string> dx = cons
                    .Select(h => new { Cie = h["CÓDIGO CIE-10"] == "No encontrado" ? "" : h["CÓDIGO CIE-10"].Trim().ToUpperInvariant(), Desc = h["DIAGNÓSTICO / DESCRIPCIÓN"].Trim() })
                    .Where(x => (x.Cie != "" || x.Desc != "") && !x.Cie.StartsWith("Z10"))
                    .GroupBy(x => x.Cie != "" ? x.Cie : Txt.Norm(x.Desc))
                    .OrderByDescending(g => g.Count()).Take(5)
                    .Select(g => (g.First().Cie != "" ? g.First().Cie + " " : "") + g.Last().Desc + " (" + g.Count() + ")").ToList();
                // The diagnoses are grouped by CIE code, or by the normalized description when the
                // code is empty or "No encontrado". Z10 codes are dropped and the five most
                // frequent groups are kept, each labeled with the last description in its group.
                // The short summary repeats only the top three.
                if (dx.Count > 0) s.Lineas.Add("Diagnósticos más frecuentes: " + string.Join("; ", dx));
                r.Corto.Add(cons.Count + " consulta(s)" + (dx.Count > 0 ? "; diagnósticos más frecuentes: " + string.Join("; ", dx.Take(3)) : "") + ".");
            }

            // — Ausentismo
            s = r.Sec("Ausentismo (reposos de CALNEVEX y permisos de nómina, sin duplicar)");
            // Any failure while computing absences becomes a line carrying the exception message
            // instead of stopping the summary.
            try
            {
                List<Ausencia> lp = Ausentismo(ced, r.Desde, hasta);
                s.Lineas.Add("En el período: " + TextoAusentismo(lp));
                r.Corto.Add("Ausentismo: " + TextoAusentismo(lp) + ".");
                // In expediente mode two extra windows are added, both measured from today rather
                // than from the cut-off.
                if (expediente)
                {
                    DateTime hoy = DateTime.Today;
                    s.Lineas.Add("Año " + hoy.Year + ": " + TextoAusentismo(Ausentismo(ced, new DateTime(hoy.Year, 1, 1), hoy)));
                    // The window starts the day after the same date one year earlier, so En's
                    // inclusive bounds cover exactly twelve months.
                    s.Lineas.Add("Últimos 12 meses: " + TextoAusentismo(Ausentismo(ced, hoy.AddMonths(-12).AddDays(1), hoy)));
                }
            }
            catch (Exception e) { s.Lineas.Add("No se pudo calcular: " + e.Message); }

            // — Eventos SST
            s = r.Sec("Accidentes, incidentes y enfermedades profesionales");
            // An event is included if it falls in the period or if its state does not start with
            // CERRADO, so open events from before the period still appear.
            List<Registro> ev = Expediente.Eventos(ced).Where(e => En(e.Fecha("Fecha del evento"), r.Desde, hasta)
                || !Txt.Norm(e["Estado del Evento"]).StartsWith("CERRADO")).OrderBy(e => e.Fecha("Fecha del evento")).ToList();
            if (ev.Count == 0) { s.Lineas.Add("Ninguno registrado en el período."); r.Corto.Add("Sin accidentes ni incidentes en el período."); }
            // Each line adds the affected part, diagnosis and rest days only when present. The
            // IESS status has its "Reportar al IESS: " prefix rewritten to "aviso pendiente, ".
            foreach (Registro e in ev) s.Lineas.Add(F(e.Fecha("Fecha del evento")) + " · " + e["Tipo de Evento"] + " (" + e.Clave + ")"
                + (e["Parte Afectada"] != "" ? " · " + e["Parte Afectada"] : "")
                + (e["Diagnóstico"] != "" ? " · " + e["Diagnóstico"] : "")
                + (e.Num("Días Reposo") > 0 ? " · " + N(e.Num("Días Reposo")) + " días de reposo" : "")
                + " · " + (e["Estado del Evento"] != "" ? e["Estado del Evento"] : "sin estado")
                + (ReporteIess.Estado(e, hasta) != "" ? " · IESS: " + ReporteIess.Estado(e, hasta).Replace("Reportar al IESS: ", "aviso pendiente, ") : ""));
            if (ev.Count > 0)
                r.Corto.Add("Eventos SST: " + string.Join("; ", ev.Select(e => e["Tipo de Evento"].ToLowerInvariant() + " "
                    + F(e.Fecha("Fecha del evento")) + " (" + e["Estado del Evento"].ToLowerInvariant()
                    + (ReporteIess.Estado(e, hasta) != "" ? "; IESS: " + ReporteIess.Estado(e, hasta).Replace("Reportar al IESS: ", "aviso pendiente, ") : "") + ")")) + ".");

            // — Restricciones e indicaciones
            Expediente.Estado est = Expediente.EstadoActual(ced);
            s = r.Sec("Restricciones e indicaciones");
            // Current rest is listed first, and only when the current state has an end date.
            if (Seg.HayFecha(est.ReposoHasta)) s.Lineas.Add("EN REPOSO hasta el " + F(est.ReposoHasta) + (est.ReposoDx != "" ? " — " + est.ReposoDx : ""));
            foreach (string x in est.Restricciones) s.Lineas.Add("Vigente: " + x);
            // Only restriction cases that are not ABIERTO and that started in the period are
            // listed; open restrictions arrive through est.Restricciones instead.
            List<Registro> res = Casos.Todos.Where(c => Txt.Cedula(c["CEDULA"]) == ced && c["TIPO"] == "RESTRICCION" && c["ESTADO"] != "ABIERTO" && En(c.Fecha("FECHA_INICIO"), r.Desde, hasta))
                .OrderBy(c => c.Fecha("FECHA_INICIO")).ToList();
            foreach (Registro x in res)
            {
                // Details longer than 120 characters are cut to 120 characters followed by "...".
                string tx = x["DETALLE"]; if (tx.Length > 120) tx = tx.Substring(0, 120) + "...";
                s.Lineas.Add("Reciente (cerrada): " + F(x.Fecha("FECHA_INICIO")) + " " + tx + (x["RESULTADO"] != "" ? " · " + x["RESULTADO"] : ""));
            }
            // The placeholder is added only when no rest, current restriction or closed
            // restriction produced a line.
            if (s.Lineas.Count == 0) s.Lineas.Add("Ninguna vigente ni en el período.");
            if (est.Restricciones.Count > 0) r.Corto.Add("Restricciones vigentes: " + string.Join("; ", est.Restricciones) + ".");

            // — Presión
            s = r.Sec("Control de presión arterial");
            // The last element of the list is treated as the latest reading, and Tendencia
            // likewise reads the end of the list as most recent.
            List<Seg.Toma> tom = Seg.Tomas(ced);
            if (tom.Count > 0)
            {
                Seg.Toma ult = tom.Last();
                List<Seg.Toma> tp = tom.Where(t => En(t.Fecha, r.Desde, hasta)).ToList();
                Seg.Resumen res2 = Seg.Resumir(tp);
                // The trend is computed over all readings, while the averages on the next line use
                // only the readings in the period.
                s.Lineas.Add("En control (R03.0). Última toma: " + N(ult.Sys) + "/" + N(ult.Dias) + " mmHg el " + F(ult.Fecha) + ". " + Tendencia(tom) + ".");
                if (res2.N > 0) s.Lineas.Add("En el período: " + res2.N + " tomas, promedio " + res2.Sys.ToString("0") + "/" + res2.Dias.ToString("0") + " mmHg, " + res2.Altas + " de " + res2.N + " ≥ 140/90.");
                r.Corto.Add("PA: última " + N(ult.Sys) + "/" + N(ult.Dias) + " mmHg (" + F(ult.Fecha) + "), " + Tendencia(tom).ToLowerInvariant() + ".");
            }
            else
            {
                // 2026-05-05 . Si no está en control, se muestran las tomas del triaje.
                List<Registro> df = Expediente.Consultas(ced).Where(h => h.Num("TAS") > 0 && h.Num("TAD") > 0 && !Anulaciones.Anulada(h)).Take(3).ToList();
                // When the worker is not in BP control, up to three consultations with both TAS
                // and TAD positive and not annulled are shown, taken in the order
                // Expediente.Consultas returns them.
                if (df.Count == 0) s.Lineas.Add("No está en control de presión arterial y no hay tomas en el triaje.");
                else s.Lineas.Add("No está en control de presión arterial. Últimas tomas en el triaje: " + string.Join("; ", df.Select(h => N(h.Num("TAS")) + "/" + N(h.Num("TAD")) + " (" + F(h.Fecha("FECHA")) + ")")));
            }

            // — Drogas y alcohol
            s = r.Sec("Pruebas de drogas y alcohol");
            List<Registro> pr = Pruebas.Todas.Where(p => Txt.Cedula(p["CEDULA"]) == ced && En(p.Fecha("FECHA"), r.Desde, hasta)).OrderBy(p => p.Fecha("FECHA")).ToList();
            if (pr.Count == 0) s.Lineas.Add("Sin pruebas en el período.");
            foreach (Registro p in pr) s.Lineas.Add(F(p.Fecha("FECHA")) + " · " + p["TIPO"] + " · " + p["MOTIVO"] + " · " + p["RESULTADO"]);
            if (pr.Count > 0)
            {
                // Pruebas.Positiva decides what counts as positive; when none are positive the
                // short text says all were negative or had no findings.
                int pos = pr.Count(Pruebas.Positiva);
                r.Corto.Add("Pruebas de drogas/alcohol: " + pr.Count + (pos > 0 ? ", " + pos + " positiva(s)" : ", todas negativas o sin hallazgos") + ".");
            }

            // — Grupo prioritario
            s = r.Sec("Grupo de atención prioritaria");
            if (est.Prioritario.Count == 0) s.Lineas.Add("No pertenece.");
            foreach (string x in est.Prioritario) s.Lineas.Add(x);
            if (est.Prioritario.Count > 0) r.Corto.Add("Grupo prioritario: " + string.Join("; ", est.Prioritario) + ".");

            // — Derivaciones y citas pendientes
            s = r.Sec("Derivaciones y citas pendientes");
            // Only referrals whose normalized state is PENDIENTE are listed; the appointment date
            // is shown only when present.
            foreach (Registro d in Expediente.Derivaciones(ced).Where(d => Txt.Norm(d["ESTADO"]) == "PENDIENTE"))
                s.Lineas.Add("Derivación pendiente: " + d["ESPECIALIDAD"].Trim() + (d["DIAGNOSTICO"].Trim() != "" ? " · " + d["DIAGNOSTICO"].Trim() : "")
                    + " (solicitada " + F(d.Fecha("FECHA_SOLICITUD")) + (Seg.HayFecha(d.Fecha("FECHA_CITA")) ? ", cita " + F(d.Fecha("FECHA_CITA")) : "") + ")");
            // External accident appointments that are PROGRAMADA or REPROGRAMADA are listed by
            // date, flagged when CitasSst.SinNota reports the note is missing.
            foreach (Registro c in CitasSst.Todas.Where(c => Txt.Cedula(c["CEDULA"]) == ced && (c["ESTADO"] == "PROGRAMADA" || c["ESTADO"] == "REPROGRAMADA")).OrderBy(c => c.Fecha("FECHA_CITA")))
                s.Lineas.Add("Cita externa por accidente: " + F(c.Fecha("FECHA_CITA")) + " " + c["HORA"] + " · " + c["ESPECIALIDAD"] + " · " + c["INSTITUCION"]
                    + (CitasSst.SinNota(c) ? " (ya pasó, falta registrar la nota)" : ""));
            if (est.ProximaCita != null)
                s.Lineas.Add("Próxima cita en el dispensario: " + F(est.ProximaCita.Fecha("FECHA")) + " " + est.ProximaCita["HORA"] + " · " + est.ProximaCita["MOTIVO"]);
            // The short summary copies every line of this section, so it grows with the number of
            // pending items.
            if (s.Lineas.Count == 0) s.Lineas.Add("Ninguna.");
            else r.Corto.Add("Pendientes: " + string.Join("; ", s.Lineas) + ".");

            // — Tamizajes y vacunas
            s = r.Sec("Vacunas y tamizajes");
            // Errors from the vaccination notices are swallowed so the screening block below still
            // runs.
            try
            {
                List<string> av = Inmunizaciones.Avisos(ced);
                foreach (string x in av) s.Lineas.Add(x);
                if (av.Count > 0) r.Corto.Add(string.Join("; ", av) + ".");
            }
            catch { }
            try
            {
                // Tamizajes is synchronized here because it is not part of Tablas.
                Db.Sincronizar(new string[] { "Tamizajes" });
                List<Registro> tt = Db.T("Tamizajes").Filas.Values.Where(t => Txt.Cedula(t["CEDULA"]) == ced).ToList();
                foreach (string tipo in new string[] { "CONSUMO", "PSICOSOCIAL" })
                {
                    // For each of the two screening types the newest record by FECHA is used. It
                    // is marked pending for this year only when both its AÑO field and its date
                    // year are before the current year.
                    Registro u = tt.Where(t => t["TIPO"] == tipo).OrderByDescending(t => t.Fecha("FECHA")).FirstOrDefault();
                    string etq = tipo == "CONSUMO" ? "Tamizaje de consumo" : "Evaluación psicosocial";
                    if (u == null) s.Lineas.Add(etq + ": sin registro individual.");
                    else s.Lineas.Add(etq + ": " + F(u.Fecha("FECHA"))
                        + (u["INSTRUMENTO"] != "" ? " · " + u["INSTRUMENTO"] : "")
                        + (u["NIVEL"] != "" ? " · riesgo " + u["NIVEL"].ToLowerInvariant() : "")
                        + ((int)u.Num("AÑO") < DateTime.Today.Year && u.Fecha("FECHA").Year < DateTime.Today.Year ? " (pendiente el de " + DateTime.Today.Year + ")" : ""));
                }
            }
            catch { }

            // This is reached only when neither try block added a line, for example when both
            // threw before writing anything.
            if (s.Lineas.Count == 0) s.Lineas.Add("Sin datos.");
            return r;
        }

        /// <summary>
        /// Inclusive, date-only comparison; a record with no date is never in range.
        /// </summary>
        static bool En(DateTime f, DateTime d, DateTime h) { return Seg.HayFecha(f) && f.Date >= d.Date && f.Date <= h.Date; }

        static string Tendencia(List<Seg.Toma> t)
        {
            // At least four readings are needed so the earlier group has at least one reading.
            if (t.Count < 4) return "Pocas tomas para ver la tendencia";
            // 2026-02-17 . Compara el promedio de las últimas 3 tomas con el de hasta 3 anteriores;
            // una diferencia menor de 5 mmHg se da por estable.
            List<Seg.Toma> ult = t.Skip(t.Count - 3).ToList();
            // The earlier group is up to three readings just before the last three: with 7
            // readings it holds positions 2–4 and the last group 5–7, and with 4 readings it holds
            // only the first.
            List<Seg.Toma> ant = t.Take(t.Count - 3).Skip(Math.Max(0, t.Count - 6)).ToList();
            double su = ult.Average(x => x.Sys), sa = ant.Average(x => x.Sys);
            double du = ult.Average(x => x.Dias), da = ant.Average(x => x.Dias);
            // Only systolic averages decide the trend; a 5 mmHg rise or fall, or more, counts as a
            // change, and anything smaller counts as stable.
            string t1 = su - sa >= 5 ? "En aumento" : sa - su >= 5 ? "En descenso" : "Estable";
            return t1 + " (promedio de las 3 últimas " + su.ToString("0") + "/" + du.ToString("0") + " frente a " + sa.ToString("0") + "/" + da.ToString("0") + ")";
        }

        public string Texto()
        {
            StringBuilder t = new StringBuilder();
            // The period label is uppercased in the header, and the cut-off is the stored
            // date-only Hasta.
            t.AppendLine("RESUMEN " + Periodo.ToUpperInvariant() + " hasta el " + F(Hasta));
            foreach (Seccion s in Secciones)
            {
                t.AppendLine(); t.AppendLine(s.Titulo.ToUpperInvariant());
                foreach (string l in s.Lineas) t.AppendLine("  • " + l);
            }
            return t.ToString();
        }

        /// <summary>
        /// The short sentences are joined with single spaces after the period label as it stands,
        /// without uppercasing.
        /// </summary>
        public string TextoCorto() { return "Resumen " + Periodo + ": " + string.Join(" ", Corto); }
    }
}
