/*
 * Keeps occupational safety events (accidents, incidents, occupational illness) with their rest
 * follow-ups, and derives working days lost, severity days and monthly indicators from them.
 * Events sit in table "Eventos" and follow-ups in "EventoSeguimientos", linked by "ID_Evento";
 * monthly man-hours come from "SstHoras". The writers GuardarEvento, GuardarSeguimiento and
 * AjustarSeguimiento save the follow-up, then copy the event, update its rest total and range, run
 * Recalcular and save the event. Catalog lists are cached in a static field until RecargarListas
 * clears it, and holidays merge that catalog with the holiday module.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calnevex
{
    /// <summary>
    /// Accidentes, tasas de accidentalidad e índice de gravedad. Cada evento admite
    /// varios reposos/prórrogas: los seguimientos tienen una fila por parte donde vive
    /// su rango de fechas; los feriados dentro del rango quedan excluidos.
    /// </summary>
    public static class Sst
    {
        /// <summary>
        /// Each access calls Db.T again; nothing is cached in these properties.
        /// </summary>
        public static Tabla TE { get { return Db.T("Eventos"); } }
        public static Tabla TS { get { return Db.T("EventoSeguimientos"); } }
        public static Tabla TH { get { return Db.T("SstHoras"); } }

        /// <summary>
        /// Event types are compared with == against these exact strings in DiasSinAccidentes and
        /// Indicadores, so stored values must match character for character.
        /// </summary>
        public const string ACC = "Accidente de Trabajo", ITINERE = "Accidente In Itinere",
                            INC = "Incidente", ENF = "Enfermedad Profesional";

        // Listas personalizables del catálogo LISTAS_SST.
        private static List<string[]> listas;
        /// <summary>
        /// After clearing, the next Lista call, or JornadasPorSecuela through it, reads the catalog
        /// again.
        /// </summary>
        public static void RecargarListas() { listas = null; }

        /// <summary>Una columna del catálogo por encabezado (sin duplicados).</summary>
        public static List<string> Lista(string encabezado)
        {
            // A failed read caches an empty list, so every lookup returns nothing or its defaults
            // until RecargarListas is called.
            if (listas == null) { try { listas = Db.LeerCatalogo("LISTAS_SST"); } catch { listas = new List<string[]>(); } }
            var o = new List<string>();
            if (listas.Count == 0) return o;
            var enc = listas[0]; int c = -1;
            // The first column whose normalized header starts with the normalized request wins, so
            // a short request can pick an earlier, longer header.
            for (int i = 0; i < enc.Length; i++) if (Txt.Norm(enc[i]).StartsWith(Txt.Norm(encabezado))) { c = i; break; }
            if (c < 0) return o;
            // Empty cells are skipped and repeated values keep only their first position.
            foreach (var f in listas.Skip(1)) { string v = Cat.G(f, c); if (v != "" && !o.Contains(v)) o.Add(v); }
            return o;
        }
        public static List<string> ListaO(string enc, string[] def)
        {
            // Defaults apply only when the column is missing or holds no non-empty value.
            var o = Lista(enc); return o.Count > 0 ? o : new List<string>(def);
        }

        public static readonly string[] TiposDef   = { ACC, ITINERE, INC, ENF };
        public static readonly string[] EstadosDef = { "Abierto", "En Seguimiento", "Cerrado - Alta Médica", "Cerrado - Incapacidad" };
        public static readonly string[] ReporteDef = { "SI", "NO", "PENDIENTE", "NO APLICA" };
        /// <summary>
        /// Indexed by (int)DayOfWeek, which counts Sunday as 0, so the order must start on Sunday.
        /// </summary>
        private static readonly string[] Dias = { "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado" };

        /// <summary>Feriados del catálogo: como serie de Excel o como texto dd/MM/yyyy,
        /// más los del módulo de feriados.</summary>
        public static HashSet<DateTime> Feriados()
        {
            // The set is rebuilt on every call, so each day count rereads the catalog and the
            // holiday module.
            var o = new HashSet<DateTime>();
            foreach (var x in Lista("FERIADOS"))
                if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double num) && num > 20000)
                    o.Add(DateTime.FromOADate(num).Date);    // serie de Excel
                else { var d = Codec.TextoAFecha(x); if (Seg.HayFecha(d)) o.Add(d.Date); }
            // An exception from the holiday module is swallowed and the catalog holidays are still
            // returned.
            try { o.UnionWith(Calnevex.Feriados.Todos()); } catch { }   // + el módulo de feriados
            return o;
        }

        /// <summary>Jornadas de trabajo para cálculo del IG por secuela permanente/baremos
        /// (columna "JORNADAS DE CARGO" del catálogo, matching por naturaleza).</summary>
        private static double JornadasPorSecuela(string incap)
        {
            if (string.IsNullOrWhiteSpace(incap)) return 0;
            // Calling Lista first loads the catalog cache when it is still null, so listas can be
            // read directly below.
            var x = Lista("Naturaleza");
            if (listas == null || listas.Count == 0) return 0;
            var enc = listas[0]; int cNat = -1, cJor = -1;
            for (int i = 0; i < enc.Length; i++)
            {
                string e = Txt.Norm(enc[i]);
                // There is no break, so unlike Lista the last matching header wins for each
                // column.
                if (e.StartsWith("NATURALEZA")) cNat = i;
                if (e.StartsWith("JORNADAS DE CARGO")) cJor = i;
            }
            if (cNat < 0 || cJor < 0) return 0;
            // The first row whose nature equals the incapacity gives the result; its comma becomes
            // a dot, so "1,5" reads as 1.5, and an unparsable cell gives 0.
            foreach (var f in listas.Skip(1))
                if (Txt.Norm(Cat.G(f, cNat)) == Txt.Norm(incap))
                    return double.TryParse(Cat.G(f, cJor).Replace(',', '.'),
                           NumberStyles.Float, CultureInfo.InvariantCulture, out double j) ? j : 0;
            return 0;
        }

        // ===================== fechas =====================
        public static DateTime InicioSugerido(string tipo, DateTime fechaEvento)
        {
            // Both accident types start rest on the day after the event; incidents and illness
            // start the same day.
            return (tipo ?? "").IndexOf("Accidente", StringComparison.OrdinalIgnoreCase) >= 0
                ? fechaEvento.Date.AddDays(1) : fechaEvento.Date;
        }
        public static DateTime FinReposo(DateTime inicio, double dias)
        {
            // The range is inclusive and fractions are truncated: 3 days from the 10th end on the
            // 12th, 2.5 days end on the 11th, and 1 or fewer days end on the start date.
            return dias <= 1 ? inicio.Date : inicio.Date.AddDays((int)dias - 1);
        }
        public static double DiasHabiles(DateTime ini, DateTime fin, double dias)
        {
            // No days or a missing date gives 0 without reading holidays.
            if (dias <= 0 || !Seg.HayFecha(ini) || !Seg.HayFecha(fin)) return 0;
            var fer = Feriados();
            double h = 0;
            // Counts inclusive calendar days that are neither Saturday, Sunday nor a holiday:
            // Friday to Monday gives 2.
            for (var d = ini.Date; d <= fin.Date; d = d.AddDays(1))
                if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday && !fer.Contains(d)) h++;
            // A fractional day count replaces the last whole working day with the fraction: 3
            // working days for dias = 2.5 give 3 - 1 + 0.5 = 2.5; a range that FinReposo cut to the
            // whole days gets the fraction added instead. Max(0, ...) covers a range with
            // no working days at all.
            if (dias - Math.Floor(dias) > 0) h = ((fin.Date - ini.Date).TotalDays + 1 < Math.Ceiling(dias) ? h : h - 1) + (dias - Math.Floor(dias));
            return Math.Max(0, h);
        }

        // ===================== rangos y días cubiertos =====================
        private static bool Si(string v) { return Txt.Norm(v).StartsWith("S"); }

        /// <summary>Rango de un seguimiento: sus fechas propias; si falta el fin
        /// se calcula a partir del inicio y el número de días.</summary>
        public static bool RangoSeguimiento(Registro s, out DateTime ini, out DateTime fin)
        {
            ini = s.Fecha("Inicio de descanso"); fin = s.Fecha("Fin de descanso");
            double d = s.Num("Dias de reposo");
            // A follow-up without a start date or with no positive days has no range and adds no
            // covered days.
            if (!Seg.HayFecha(ini) || d <= 0) return false;
            // A missing end, or one before the start, is rebuilt from the start and the day count.
            if (!Seg.HayFecha(fin) || fin < ini) fin = FinReposo(ini, d);
            return true;
        }

        /// <summary>Días calendario cubiertos por el evento. Los seguimientos aportan sus
        /// propios rangos y el evento conserva su rango como cola (sin parte propio).</summary>
        public static HashSet<DateTime> DiasCubiertos(Registro ev, string excluirSeguimiento = null)
        {
            var o = new HashSet<DateTime>();
            // Every follow-up row is scanned on each call; overlapping ranges count each day once
            // because the result is a set.
            foreach (var s in TS.Filas.Values.Where(x => x["ID_Evento"] == ev.Clave && x.Clave != excluirSeguimiento))
            {
                DateTime a, b;
                if (RangoSeguimiento(s, out a, out b))
                    for (var d = a.Date; d <= b.Date; d = d.AddDays(1)) o.Add(d);
            }
            // The event's own range is used only when no exclusion is given; Recalcular passes an
            // empty string, so it never gets this fallback and uses DiasHabiles instead.
            if (o.Count == 0 && excluirSeguimiento == null)   // cola del evento aun sin partes
            {
                var ini = ev.Fecha("INICIO DESCANSO"); var fin = ev.Fecha("FIN DESCANSO");
                if (Seg.HayFecha(ini) && ev.Num("Días Reposo") > 0)
                {
                    if (!Seg.HayFecha(fin) || fin < ini) fin = FinReposo(ini, ev.Num("Días Reposo"));
                    for (var d = ini.Date; d <= fin.Date; d = d.AddDays(1)) o.Add(d);
                }
            }
            return o;
        }

        /// <summary>Cambia los días de un seguimiento (p.ej. se le resta la parte de
        /// atención inicial que ya constaba en el evento) y vuelve a sumar el total.</summary>
        public static void AjustarSeguimiento(string idSeg, DateTime inicio, double dias, string nota)
        {
            Db.Sincronizar("Eventos", "EventoSeguimientos");
            if (string.IsNullOrEmpty(idSeg) || !TS.Filas.TryGetValue(idSeg, out Registro s)) return;
            if (!TE.Filas.TryGetValue(s["ID_Evento"], out Registro ev)) return;
            // The old day count is kept so the event total changes by the difference: an event
            // with 10 days whose follow-up goes from 3 to 1 ends with 8.
            double diasAntes = s.Num("Dias de reposo");

            var ns = s.Copia();
            ns.Set("Dias de reposo", dias);
            ns.Set("Total descanso en horas", dias * 8);
            // Zero days or no start date blanks both range cells with "-", so RangoSeguimiento
            // then skips this follow-up.
            ns.Set("Inicio de descanso", dias > 0 && Seg.HayFecha(inicio) ? (object)inicio.Date : "-");
            ns.Set("Fin de descanso", dias > 0 && Seg.HayFecha(inicio) ? (object)FinReposo(inicio, dias) : "-");
            if (!string.IsNullOrEmpty(nota))
            {
                string ob = ns["Observaciones"];
                // Notes accumulate, each stamped with the current date and separated by " | ".
                ns.Set("Observaciones", (ob == "" ? "" : ob + " | ") + DateTime.Now.ToString("dd/MM/yyyy") + ": " + nota);
            }
            Db.Guardar(ns);

            var ne = ev.Copia();
            // Clamped so the event total never goes below zero.
            ne.Set("Días Reposo", Math.Max(0, ne.Num("Días Reposo") - diasAntes + dias));
            // The event range is rebuilt from the follow-ups before recalculating, so the
            // working-day count uses the new bounds.
            RangoDesdeSeguimientos(ne);
            Recalcular(ne);
            Db.Guardar(ne);
        }

        /// <summary>Rango de inicio y fin del evento = conjunto de sus seguimientos.</summary>
        private static void RangoDesdeSeguimientos(Registro e)
        {
            // Sentinels: any real range replaces them, and if none does the start stays at
            // MaxValue.
            var ini = DateTime.MaxValue; var fin = DateTime.MinValue;
            foreach (var x in TS.Filas.Values.Where(s => s["ID_Evento"] == e.Clave))
            {
                if (RangoSeguimiento(x, out DateTime a, out DateTime b))
                { if (a < ini) ini = a; if (b > fin) fin = b; }
            }
            // With no usable follow-up the event keeps its stored dates; otherwise the span from
            // earliest start to latest end is set, gaps between follow-ups included.
            if (ini == DateTime.MaxValue) return;
            e.Set("INICIO DESCANSO", ini.Date);
            e.Set("FIN DESCANSO", fin.Date);
        }

        /// <summary>Deriva del evento lo que el Excel calcula por fórmula: duración, horas,
        /// cálculo de días hábiles y jornadas para IG.</summary>
        public static void Recalcular(Registro r)
        {
            double d = r.Num("Días Reposo");
            // Each rest day counts as 8 hours, here and in every follow-up.
            r.Set("Horas de descanso", d * 8);
            var f = r.Fecha("Fecha del evento");
            if (Seg.HayFecha(f)) r.Set("DÍA_SEMANA", Dias[(int)f.DayOfWeek]);

            double habiles = 0;
            DateTime ini = r.Fecha("INICIO DESCANSO"), fin = r.Fecha("FIN DESCANSO");
            // Covered days are taken only for events that already have a key and generate absence.
            var cub = r.Clave != "" && Si(r["Genera Ausentismo"]) ? DiasCubiertos(r, "") : new HashSet<DateTime>();
            if (cub.Count > 0)   // suma real de los días cubiertos
            {
                var fer = Feriados();
                habiles = cub.Count(x => x.DayOfWeek != DayOfWeek.Saturday && x.DayOfWeek != DayOfWeek.Sunday && !fer.Contains(x));
                // Same fraction rule as DiasHabiles, measured against covered days: 5 covered
                // weekdays with 4.5 rest days give 5 - 1 + 0.5 = 4.5.
                if (d - Math.Floor(d) > 0) habiles = Math.Max(0, (cub.Count < Math.Ceiling(d) ? habiles : habiles - 1) + (d - Math.Floor(d)));
            }
            else if (Seg.HayFecha(ini) && Seg.HayFecha(fin) && Si(r["Genera Ausentismo"]))
                habiles = DiasHabiles(ini, fin, d - Math.Floor(d) > 0 ? d : (fin - ini).TotalDays + 1);
            r.Set("DÍAS HÁBILES PERDIDOS", habiles);
            r.Set("HORAS HÁBILESPERDIDAS", habiles * 8);

            // Incapacidad permanente: la última registrada (seguimiento) manda sobre la inicial.
            string incap = r["INCAPACIDAD PERM. SEGUIMIENTO"].Trim();
            if (incap == "") incap = r["INCAPACIDAD PERMANENTE INICIAL"].Trim();
            double jsec = JornadasPorSecuela(incap);
            r.Set("JORNADA EQUIVALENTE POR SECUELA", jsec);
            // A positive catalog value for the sequel replaces the working days lost in the
            // severity index.
            r.Set("JORNADAS PARA IG", jsec > 0 ? jsec : habiles);
            r.Set("INCAPACIDAD PERMANENTE", incap == "" ? "Sin incapacidad permanente" : incap);
        }

        /// <summary>Apelativo del menú: nombres propios de nómina (Nombre1 Apellido1).</summary>
        public static string NombreCorto(string ced, string completo, string depto)
        {
            var n = Srv.FilaNomina(ced);
            string nom = n != null ? n["NOMBRE_1"] : "", ape = n != null ? n["APELLIDO_1"] : "";
            // Payroll names are preferred; the full name is used only when either payroll part is
            // empty.
            if (nom == "" || ape == "")
            {   // respaldo: del nombre completo toma el primer apellido y el primer nombre
                var p = (completo ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // The full name is read surname first: "A B C D" gives surname A and first name C,
                // and "A B" gives A and B; a single word leaves both empty.
                if (p.Length >= 3) { ape = p[0]; nom = p[2]; }
                else if (p.Length == 2) { ape = p[0]; nom = p[1]; }
            }
            var ti = new CultureInfo("es-EC").TextInfo;
            string d = (depto ?? "").Trim();
            // Parts are lowercased and title-cased, and the department shrinks to its first three
            // letters in capitals, as in "Nombre Apellido - (ADM)".
            return ti.ToTitleCase((nom ?? "").ToLowerInvariant()) + " " + ti.ToTitleCase((ape ?? "").ToLowerInvariant()) +
                   " - (" + (d.Length >= 3 ? d.Substring(0, 3) : d).ToUpperInvariant() + ")";
        }
        /// <summary>
        /// Any state whose normalized text starts with "CERRADO" counts as closed.
        /// </summary>
        public static bool Cerrado(Registro e) { return Txt.Norm(e["Estado del Evento"]).StartsWith("CERRADO"); }

        // ===================== alta / parte =====================
        public static string NuevoIdEvento(int anio)
        {
            Db.Sincronizar("Eventos");
            // The next number is one above the highest numeric suffix for the year, so gaps are
            // not reused: EV-2024-0007 and EV-2024-0012 give EV-2024-0013.
            string pref = "EV-" + anio + "-"; int n = 0;
            foreach (var k in TE.Filas.Keys)
                if (k.StartsWith(pref, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(k.Substring(pref.Length), out int v) && v > n) n = v;
            // Padding is four digits; past 9999 the number simply grows longer.
            return pref + (n + 1).ToString("0000");
        }

        public static string NuevoIdSeguimiento()
        {
            Db.Sincronizar("EventoSeguimientos");
            // One sequence covers all events and years, unlike event ids.
            int n = 0;
            foreach (var k in TS.Filas.Keys)
                if (k.StartsWith("SEG-", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(k.Substring(4), out int v) && v > n) n = v;
            return "SEG-" + (n + 1).ToString("0000");
        }

        public static string GuardarEvento(Registro datos, bool nuevo)
        {
            // The logged-in user's name, or the system user name without a session.
            string ej = Sesion.Usuario != null ? Sesion.Usuario.Nombre : Environment.UserName;
            Registro e;
            if (nuevo)
            {
                var f = datos.Fecha("Fecha del evento");
                // The id's year follows the event date, or the current year when the date is
                // missing.
                string id = NuevoIdEvento(Seg.HayFecha(f) ? f.Year : DateTime.Today.Year);
                e = TE.Nuevo(id);
                // Copying starts at column 1, so column 0 of the new row keeps what TE.Nuevo set.
                for (int i = 1; i < TE.Columnas.Length && i < datos.Raw.Length; i++) e.Raw[i] = datos.Raw[i];
                e.Set("Fecha Registro", DateTime.Today);
                e.Set("Registrado Por", ej);
                e.Set("Nombre_Corto", NombreCorto(datos["Cédula"], datos["Trabajador"], datos["Departamento"]));
            }
            else
            {
                Db.Sincronizar("Eventos");
                // Edits start from the stored row when the key exists, otherwise from the incoming
                // data.
                e = TE.Filas.TryGetValue(datos.Clave, out Registro a) ? a.Copia() : datos.Copia();
                var sistema = new[] { "ID_Evento", "Fecha Registro", "Registrado Por", "Nombre_Corto" };
                for (int i = 0; i < TE.Columnas.Length && i < datos.Raw.Length; i++)
                {
                    // System columns keep their stored values whatever the form sends.
                    if (sistema.Contains(TE.Columnas[i])) continue;
                    if (i >= e.Raw.Length) e.Set(TE.Columnas[i], "");
                    e.Raw[i] = datos.Raw[i];
                }
                // The edit mark is added only once.
                if (!e["Registrado Por"].Contains("(Editó)")) e.Set("Registrado Por", (e["Registrado Por"] + " (Editó)").Trim());
            }
            Recalcular(e);
            Db.Guardar(e);
            // The initial follow-up is created after the event is saved and only for new events
            // with rest days.
            if (nuevo && e.Num("Días Reposo") > 0) SeguimientoInicial(e);   // parte inicial automático
            return e.Clave;
        }

        private static void SeguimientoInicial(Registro e)
        {
            // The follow-up copies the event's range and total, so DiasCubiertos then reads the
            // event's days from it.
            var s = TS.Nuevo(NuevoIdSeguimiento());
            double d = e.Num("Días Reposo");
            s.Set("ID_Evento", e.Clave);
            s.Set("Fecha Seguimiento", DateTime.Today);
            s.Set("Cédula", Txt.Cedula(e["Cédula"]));
            s.Set("Fase / Estado", e["Estado del Evento"]);
            s.Set("Reportado Autoridad", "ATENCIÓN INICIAL");
            s.Set("Inicio de descanso", Seg.HayFecha(e.Fecha("INICIO DESCANSO")) ? (object)e.Fecha("INICIO DESCANSO") : "-");
            s.Set("Fin de descanso", Seg.HayFecha(e.Fecha("FIN DESCANSO")) ? (object)e.Fecha("FIN DESCANSO") : "-");
            s.Set("Dias de reposo", d);
            s.Set("Total descanso en horas", d * 8);
            s.Set("Secuelas", "-");
            s.Set("Observaciones", "Registro de reposo inicial.");
            if (Seg.HayFecha(e.Fecha("Fecha Control"))) s.Set("Próximo Control", e.Fecha("Fecha Control"));
            Db.Guardar(s);
        }

        /// <summary>Parte posterior: crea el seguimiento y actualiza el evento
        /// (estado, próximo control, y suma los días nuevos al total de reposo).</summary>
        public static string GuardarSeguimiento(string idEvento, DateTime fecha, string fase, string reporte,
                                                DateTime inicio, double dias, DateTime proximo, string secuelas, string obs, string incap)
        {
            // The id is taken before the event lookup; an unknown event throws before anything is
            // saved.
            string id = NuevoIdSeguimiento();
            Db.Sincronizar("Eventos");
            if (!TE.Filas.TryGetValue(idEvento, out Registro e)) throw new Exception("No se encontró el evento " + idEvento);

            var s = TS.Nuevo(id);
            s.Set("ID_Evento", idEvento);
            s.Set("Fecha Seguimiento", fecha.Date);
            s.Set("Cédula", Txt.Cedula(e["Cédula"]));
            s.Set("Fase / Estado", fase);
            s.Set("Reportado Autoridad", reporte);
            s.Set("Inicio de descanso", Seg.HayFecha(inicio) ? (object)inicio.Date : "-");
            s.Set("Fin de descanso", Seg.HayFecha(inicio) && dias > 0 ? (object)FinReposo(inicio, dias) : "-");
            s.Set("Dias de reposo", dias);
            s.Set("Total descanso en horas", dias * 8);
            s.Set("Secuelas", string.IsNullOrWhiteSpace(secuelas) ? "-" : secuelas);
            s.Set("Observaciones", obs ?? "");
            if (Seg.HayFecha(proximo)) s.Set("Próximo Control", proximo.Date);
            s.Set("Secuela Permanente / Baremo", incap ?? "");
            Db.Guardar(s);

            var ne = e.Copia();
            // The follow-up's phase always becomes the event state, which Cerrado and
            // CasosDesdeEventos read.
            ne.Set("Estado del Evento", fase);
            if (!string.IsNullOrWhiteSpace(reporte)) ne.Set("Reportado Autoridad", reporte);
            if (Seg.HayFecha(proximo)) ne.Set("Fecha Control", proximo.Date);
            if (!string.IsNullOrWhiteSpace(incap)) ne.Set("INCAPACIDAD PERM. SEGUIMIENTO", incap);   // arrastra la última
            if (dias > 0)   // días nuevos = prórroga o parte adicional: se suma al total
            {
                // New days add to the total and mark the event as generating absence.
                ne.Set("Días Reposo", ne.Num("Días Reposo") + dias);
                ne.Set("Genera Ausentismo", "SÍ");
                if (Seg.HayFecha(inicio))
                {
                    DateTime fin = FinReposo(inicio, dias);
                    // The range only widens: an event from the 10th to the 14th with 3 days
                    // starting the 20th ends up 10th to 22nd.
                    if (!Seg.HayFecha(ne.Fecha("INICIO DESCANSO")) || inicio.Date < ne.Fecha("INICIO DESCANSO").Date) ne.Set("INICIO DESCANSO", inicio.Date);
                    if (!Seg.HayFecha(ne.Fecha("FIN DESCANSO")) || fin > ne.Fecha("FIN DESCANSO").Date) ne.Set("FIN DESCANSO", fin);
                }
            }
            Recalcular(ne);
            Db.Guardar(ne);
            return id;
        }

        // ===================== indicadores =====================
        public static int DiasSinAccidentes() { return DiasSinAccidentes("TODAS"); }
        public static int DiasSinAccidentes(string empresa)
        {
            // Only work accidents with a date up to today count; a null or "TODAS" company means
            // all companies.
            var u = TE.Filas.Values.Where(e => e["Tipo de Evento"] == ACC &&
                    (empresa == null || empresa == "TODAS" || Txt.MismaEmpresa(e["Empresa"], empresa)))
                    .Select(e => e.Fecha("Fecha del evento")).Where(x => Seg.HayFecha(x) && x.Date <= DateTime.Today).DefaultIfEmpty(DateTime.MinValue).Max();
            // Returns -1 when no such accident exists.
            return Seg.HayFecha(u) ? (int)(DateTime.Today - u.Date).TotalDays : -1;
        }

        private static int TrabajadoresNomina(string empresa)
        {
            // Any row whose normalized state is not "INACTIVO" counts, including an empty state.
            return Db.T("Nomina").Filas.Values.Count(n => Txt.Norm(n["ESTADO"]) != "INACTIVO" &&
                   (empresa == "TODAS" || Txt.MismaEmpresa(n["NOMBRE_EMPRESA"], empresa)));
        }

        public class Mes
        {
            public int Numero; public string Nombre; public string Fuente;
            public double Trab, Hht, Acc, Inc, Jorn, Dias;
            /// <summary>
            /// IF and IG are per 200000 man-hours, Incid per 1000 workers, TR severity days per
            /// accident.
            /// </summary>
            public double IF, IG, TR, Incid, Dur;   // Dur = días de incapacidad por accidente
        }

        /// <summary>Por mes: tasa de frecuencia, índice de gravedad, incidencia,
        /// duración de incapacidad y fila de TOTAL, filtrada por empresa.</summary>
        public static List<Mes> Indicadores(int anio, string empresa)
        {
            var r = new List<Mes>();
            var meses = new CultureInfo("es-EC").DateTimeFormat.MonthNames;
            var ev = TE.Filas.Values.Where(e => {
                var f = e.Fecha("Fecha del evento");
                return Seg.HayFecha(f) && f.Year == anio && (empresa == "TODAS" || Txt.MismaEmpresa(e["Empresa"], empresa)); }).ToList();
            // Months after this limit are future: 12 for past years, the current month this year,
            // 0 for later years.
            int hasta = anio < DateTime.Today.Year ? 12 : (anio == DateTime.Today.Year ? DateTime.Today.Month : 0);
            for (int m = 1; m <= 12; m++)
            {
                var mes = new Mes { Numero = m, Nombre = meses[m - 1].Substring(0, 1).ToUpperInvariant() + meses[m - 1].Substring(1) };
                var del = ev.Where(e => e.Fecha("Fecha del evento").Month == m).ToList();
                var acc = del.Where(e => e["Tipo de Evento"] == ACC).ToList();
                mes.Acc = acc.Count;
                mes.Inc = del.Count(e => e["Tipo de Evento"] == INC);
                mes.Jorn = acc.Sum(e => e.Num("JORNADAS PARA IG"));
                mes.Dias = acc.Sum(e => e.Num("Días Reposo"));
                // Hour rows match year, month and company; several rows for one month are summed.
                var hh = TH.Filas.Values.Where(h => (int)h.Num("AÑO") == anio && (int)h.Num("MES") == m && (empresa == "TODAS" || Txt.MismaEmpresa(h["EMPRESA"], empresa))).ToList();
                mes.Hht = hh.Sum(h => h.Num("HORAS_HOMBRE"));
                mes.Trab = hh.Sum(h => h.Num("TRABAJADORES"));
                mes.Fuente = "Registrado";
                if (hh.Count == 0 || mes.Hht <= 0)
                {   // estimado 20 días útiles mensuales por la plantilla activa al filtro
                    // With no registered hours the estimate is active payroll × 8 × 20: 50 workers
                    // give 8000 hours.
                    mes.Trab = TrabajadoresNomina(empresa); mes.Hht = mes.Trab * 8 * 20; mes.Fuente = "Estimado";
                }
                // 2 accidents over 8000 hours give an IF of 2 × 200000 / 8000 = 50.
                if (mes.Hht > 0) { mes.IF = mes.Acc * 200000.0 / mes.Hht; mes.IG = mes.Jorn * 200000.0 / mes.Hht; }
                // IG / IF reduces to severity days per accident, since both share the same hours.
                if (mes.Acc > 0) { mes.TR = mes.IF > 0 ? mes.IG / mes.IF : 0; mes.Dur = mes.Dias / mes.Acc; }
                if (mes.Trab > 0) mes.Incid = mes.Acc * 1000.0 / mes.Trab;
                // Future months are still computed but labelled and left out of the total.
                if (m > hasta) mes.Fuente = "(futuro)";
                r.Add(mes);
            }
            var reales = r.Where(x => x.Numero <= hasta).ToList();
            var tot = new Mes { Numero = 13, Nombre = "TOTAL " + anio, Fuente = "" };
            tot.Acc = reales.Sum(x => x.Acc); tot.Inc = reales.Sum(x => x.Inc); tot.Jorn = reales.Sum(x => x.Jorn);
            tot.Dias = reales.Sum(x => x.Dias); tot.Hht = reales.Sum(x => x.Hht);
            // Workers are averaged, not summed, so the yearly incidence stays per worker.
            tot.Trab = reales.Count > 0 ? reales.Average(x => x.Trab) : 0;   // promedio para incidencia
            if (tot.Hht > 0) { tot.IF = tot.Acc * 200000.0 / tot.Hht; tot.IG = tot.Jorn * 200000.0 / tot.Hht; }
            // Jorn / Acc equals IG / IF here because both share tot.Hht.
            if (tot.Acc > 0) { tot.TR = tot.Jorn / tot.Acc; tot.Dur = tot.Dias / tot.Acc; }
            if (tot.Trab > 0) tot.Incid = tot.Acc * 1000.0 / tot.Trab;
            r.Add(tot);
            return r;
        }

        /// <summary>Crea un caso por cada evento con reposo abierto
        /// (el que aún no tenga su "CASO-ACC-<id>"). Devuelve cuántos creó.</summary>
        public static int CasosDesdeEventos()
        {
            int n = 0; var c = Db.T("Casos");
            // The event rows are copied to a list before the loop starts.
            foreach (var e in TE.Filas.Values.ToList())
            {
                // Skips events without absence, closed events and those that already have a case
                // under the derived key.
                if (!Si(e["Genera Ausentismo"]) || Cerrado(e) || c.Filas.ContainsKey("CASO-ACC-" + e.Clave)) continue;
                var fFin = e.Fecha("FIN DESCANSO");
                // Cases are skipped when the rest ended more than 90 days ago; a missing end date
                // still creates one.
                if (Seg.HayFecha(fFin) && fFin < DateTime.Today.AddDays(-90)) continue;   // reposo ya pasado: solo histórico
                var k = c.Nuevo("CASO-ACC-" + e.Clave);
                Srv.Paciente(e["Cédula"]);
                k.Set("CEDULA", Txt.Cedula(e["Cédula"]));
                k.Set("COLABORADOR", e["Trabajador"]);
                k.Set("EMPRESA", e["Empresa"]);
                k.Set("AREA", e["Departamento"]);
                k.Set("PUESTO", e["Puesto de Trabajo"]);
                k.Set("TIPO", "REPOSO");
                k.Set("ORIGEN", "ACCIDENTE");
                k.Set("ORIGEN_CLAVE", e.Clave);
                k.Set("ESTADO", "ABIERTO");
                if (Seg.HayFecha(e.Fecha("INICIO DESCANSO"))) k.Set("FECHA_INICIO", e.Fecha("INICIO DESCANSO"));
                if (Seg.HayFecha(fFin)) k.Set("FECHA_FIN", fFin);
                k.Set("DETALLE", e["Tipo de Evento"] + " " + e.Clave + ": " + e.Num("Días Reposo") + " día(s) de reposo");
                k.Set("DIAGNOSTICO", e["Diagnóstico"]);
                if (Seg.HayFecha(e.Fecha("Fecha Control"))) k.Set("PROXIMA_VALORACION", e.Fecha("Fecha Control"));
                k.Set("BITACORA", DateTime.Now.ToString("dd/MM/yyyy HH:mm") + ": creado desde el evento " + e.Clave);
                // Each case is saved as it is created, so a failure partway leaves the earlier
                // cases stored.
                Db.Guardar(k); n++;
            }
            return n;
        }
    }
}
