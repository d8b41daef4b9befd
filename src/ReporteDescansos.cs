/*
 * Collects medical leave records from three sources: clinic consultations, external certificates
 * and accident appointments. It works out which of them have not been reported yet, or have
 * changed since they were reported, and sends one Outlook message per company with a PDF attached,
 * or only builds it in test mode. The entry points are AlCerrar/Automatico when the program closes
 * inside a cutoff window, Ejecutar from the manual form, Reenviar for saved sends, and Pagina for
 * the settings tab. Ejecutar first syncs the tables and takes a database lock held in the Config
 * table. It then builds the pending groups through Vigentes and Pendientes, sends or previews each
 * group, writes a history row and, unless sending failed, writes "already reported" marks keyed by
 * each item's key. Those marks and their signatures are what stop a leave from being reported
 * twice. The static nomina map and bloqueoMio are shared state, set during a run and read by the
 * helpers it calls.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Calnevex
{
    // Reporte automático de descansos médicos para Talento Humano.
    //
    // Al cerrar sesión o cerrar CALNEVEX, cerca de una hora de corte (07:00 / 19:00 por defecto), si
    // todavía hay descansos sin reportar se arma UN correo por empresa con los descansos NUEVOS
    // (incapacidades de la consulta del dispensario, certificados externos y reposos de citas de
    // accidentado), SIN diagnóstico ni CIE-10, con el reporte en PDF adjunto. Los modificados van
    // en una tabla aparte. Los correos (PARA/CC) salen de la pestaña Correos por área
    // (*TALENTO HUMANO* / *NOMINA* / *TRABAJADOR*SOCIAL* y *DISPENSARIO*).
    //
    // Un descanso ya enviado nunca se repite (firma cédula+tipo+desde+hasta+días+hora de salida,
    // marcas en DescansosReportados).
    public static class ReporteDescansos
    {
        /// <summary>
        /// Rows here use the same key as the leave item they mark, so a key lookup is enough to
        /// tell whether an item was already handled.
        /// </summary>
        public const string TABLA_MARCAS = "DescansosReportados";   // marcas de ya reportado / anulado
        public const string TABLA_ENVIOS = "ReportesDescansos";     // envíos (historial)

        // Config (clave / valor)
        const string CFG_ACTIVO     = "REPORTE_DESCANSOS_ACTIVO";
        const string CFG_CORTES     = "REPORTE_DESCANSOS_CORTES";
        const string CFG_ANTICIPACION = "REPORTE_DESCANSOS_ANTICIPACION";
        const string CFG_EXTRA      = "REPORTE_DESCANSOS_EXTRA";
        const string CFG_DESDE      = "REPORTE_DESCANSOS_DESDE";
        /// <summary>
        /// Config key that holds the cross-machine send lock, read and written by
        /// Bloquear/Desbloquear with conditional UPDATEs.
        /// </summary>
        const string CFG_BLOQUEO    = "REPORTE_DESCANSOS_BLOQUEO";

        /// <summary>
        /// Values of the ESTADO column in the marks table. Only REPORTADO marks are checked again
        /// for changes; an item with any mark at all is never treated as new.
        /// </summary>
        public const string REPORTADO = "REPORTADO";
        public const string ANULADO   = "ANULADO";

        // Estados posibles en la hoja ReportesDescansos
        public const string ENVIADO = "ENVIADO";
        /// <summary>
        /// Any state other than ERROR counts as a completed send, both when looking up the previous
        /// report date and when choosing whether to write marks.
        /// </summary>
        public const string PRUEBA  = "PRUEBA (no enviado)";
        /// <summary>
        /// ERROR rows are saved to the history but their leaves are left unmarked, so they come up
        /// again on the next run. Reenviar refuses to resend them.
        /// </summary>
        public const string ERROR   = "PENDIENTE (no se pudo enviar)";

        /// <summary>
        /// Outside production, Enviar throws and every message is only displayed without
        /// recipients.
        /// </summary>
        public static bool EsProduccion
        {
            get { return !Cfg.EsPrueba; }
        }

        /// <summary>
        /// Together with Config.Anticipacion this sets the send window: from cutoff minus the lead
        /// time to cutoff plus this many hours.
        /// </summary>
        public const int VENTANA_HORAS = 4;   // el reporte se puede enviar hasta 4 h después del corte; fuera de la ventana queda pendiente para el próximo corte

        // ------- Configuración -------

        public class Config
        {
            /// <summary>
            /// Off only when the stored value normalises to "NO"; a missing or empty key leaves it
            /// on.
            /// </summary>
            public bool Activo = true;
            // Horas de corte del día (hora local del equipo): fin de turno de cada grupo.
            // Por defecto 07:00 (fin del turno de noche) y 19:00 (fin del turno de día).
            public List<TimeSpan> Cortes = CortesDefecto();
            // Minutos antes de cada corte desde los que empieza la ventana de envío; el fin es
            // VENTANA_HORAS (4 h) después del corte. Ej.: cortes 07:00 y 19:00 con 60 min de
            // anticipación → el reporte se puede mandar de 06:00 a 11:00 y de 18:00 a 23:00.
            public string CortesTxt { get { return string.Join("; ", Cortes.Select(Hhmm)); } }
            /// <summary>
            /// Lead time in minutes before each cutoff; Leer and the settings tab both accept only
            /// 0 to 600.
            /// </summary>
            public int Anticipacion = 60;
            /// <summary>
            /// Extra addresses separated by semicolons; Destinatarios adds them to the TO list of
            /// every company.
            /// </summary>
            public string Extra = "";
            // Reportar solo descansos registrados desde esta fecha (no repetir todo el histórico)
            public DateTime Desde;
        }

        /// <summary>
        /// A new list on every call, so each Config gets its own list that it can replace or
        /// change.
        /// </summary>
        static List<TimeSpan> CortesDefecto() { return new List<TimeSpan> { new TimeSpan(7, 0, 0), new TimeSpan(19, 0, 0) }; }
        /// <summary>
        /// TimeSpan has no HH:mm format of its own, so the time is added to a fixed date and
        /// formatted as a DateTime; 19:00 gives "19:00".
        /// </summary>
        static string Hhmm(TimeSpan t) { return new DateTime(2000, 1, 1).Add(t).ToString("HH:mm"); }

        // Horas de corte escritas como "07:00; 19:00 05:30". Null si alguna no es HH:mm.
        public static List<TimeSpan> LeerCortes(string txt)
        {
            // An empty or null text gives an empty list rather than null; callers treat a count of
            // 0 as invalid as well.
            var res = new List<TimeSpan>();
            // Semicolons, commas and spaces all separate entries, so "07:00; 19:00,05:30" gives
            // three times.
            foreach (string p in (txt ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                TimeSpan t;
                // A single bad entry rejects the whole text. A bare number such as "7" parses as
                // seven days and fails the under-one-day check.
                if (!TimeSpan.TryParse(p.Trim(), out t) || t < TimeSpan.Zero || t >= TimeSpan.FromDays(1)) return null;
                // Duplicates are dropped so the same cutoff is not counted twice.
                if (!res.Contains(t)) res.Add(t);
            }
            // Sorted so that CortesTxt always saves the times in ascending order.
            res.Sort();
            return res;
        }

        // Última hora de corte que ya pasó o está dentro de la anticipación
        public static DateTime CorteVigente(Config cfg, DateTime ahora)
        {
            // The cutoff is counted as reached from the start of the lead time, so it can lie a
            // little in the future.
            TimeSpan antic = TimeSpan.FromMinutes(cfg.Anticipacion);
            var candidatos = new List<DateTime>();
            // Yesterday, today and tomorrow are checked so that a cutoff just after midnight, or
            // the previous evening's one, is still found around the date change.
            foreach (int d in new[] { -1, 0, 1 })
                foreach (TimeSpan c in cfg.Cortes)
                    candidatos.Add(ahora.Date.AddDays(d).Add(c));
            // Latest candidate whose window has opened. With 07:00/19:00 and 60 min at 10:30, only
            // yesterday's two and today's 07:00 qualify, so today's 07:00 is returned. At 18:15
            // today's 19:00 is returned because 18:00 has passed. Yesterday's cutoffs always
            // qualify, so Max never runs on an empty sequence while at least one cutoff exists.
            return candidatos.Where(c => c - antic <= ahora).Max();
        }

        // ¿Estamos dentro de la ventana de envío de algún corte?
        public static bool EnVentana(Config cfg, DateTime ahora, out DateTime corte)
        {
            // The window is measured from the latest opened cutoff only; an earlier cutoff's
            // window is never checked.
            corte = CorteVigente(cfg, ahora);
            // With cutoff 07:00 the window ends at 11:00: 10:59 is inside, 11:01 is outside and
            // the run is skipped, so the leaves wait for the 19:00 window.
            return ahora <= corte.AddHours(VENTANA_HORAS);
        }

        public static string Turno(Config cfg, DateTime corte)
        {
            // Previous cutoff is the latest cutoff time strictly before this one, searched over
            // the two days before and the same day. For cutoff 07:00 with 07:00/19:00 it is
            // yesterday's 19:00.
            DateTime anterior = new[] { -2, -1, 0 }.SelectMany(d => cfg.Cortes.Select(c => corte.Date.AddDays(d).Add(c))).Where(c => c < corte).Max();
            string rango = " (" + anterior.ToString("HH:mm") + "–" + corte.ToString("HH:mm") + ")";
            // With a single daily cutoff the previous one is 24 h earlier, so the label becomes a
            // dated period instead of a day or night shift.
            if ((corte - anterior).TotalHours > 13)   // más de 13 h entre cortes: el reporte cubre todo el período
                return "período del " + anterior.ToString("dd/MM/yyyy HH:mm") + " al " + corte.ToString("dd/MM/yyyy HH:mm");
            // Cutoff 19:00 with previous 07:00 on the same date gives "turno día dd/MM/yyyy
            // (07:00–19:00)".
            if (anterior.Date == corte.Date) return "turno día " + corte.ToString("dd/MM/yyyy") + rango;
            // Cutoff 07:00 on the 5th with previous 19:00 on the 4th gives "turno noche
            // 04-05/MM/yyyy (19:00–07:00)". The month is added to the first date only when the two
            // months differ.
            return "turno noche " + (anterior.Month == corte.Month ? anterior.ToString("dd") + "-" + corte.ToString("dd/MM/yyyy") : anterior.ToString("dd/MM") + "-" + corte.ToString("dd/MM/yyyy")) + rango;   // el noche cruza la medianoche: abarca dos fechas
        }

        public static Config Leer()
        {
            // Starts from the defaults; each stored value replaces a default only if it reads
            // correctly.
            var cfg = new Config();
            using (OleDbConnection cn = Db.Abrir())
            {
                // Normalised before comparing, so case and spacing of the stored "NO" do not
                // matter.
                cfg.Activo = Txt.Norm(Db.LeerConfig(cn, CFG_ACTIVO)) != "NO";
                var cortes = LeerCortes(Db.LeerConfig(cn, CFG_CORTES));
                if (cortes != null && cortes.Count > 0) cfg.Cortes = cortes;
                // An unparsable value or one outside 0 to 600 keeps the default of 60 minutes.
                int a; if (int.TryParse(Db.LeerConfig(cn, CFG_ANTICIPACION), out a) && a >= 0 && a <= 600) cfg.Anticipacion = a;
                cfg.Extra = Db.LeerConfig(cn, CFG_EXTRA);
                DateTime d;
                // The start date is stored as yyyy-MM-dd, the same format Guardar writes.
                if (DateTime.TryParseExact(Db.LeerConfig(cn, CFG_DESDE), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out d)) cfg.Desde = d;
                else
                {
                    // Primera vez: no se reporta lo que ya estaba registrado antes de activarse
                    cfg.Desde = DateTime.Today;
                    // Written back straight away, so later runs keep the first day instead of
                    // moving the start to a new "today" each time.
                    Db.GuardarConfig(cn, CFG_DESDE, cfg.Desde.ToString("yyyy-MM-dd"));
                }
            }
            return cfg;
        }

        public static void Guardar(Config c)
        {
            using (OleDbConnection cn = Db.Abrir())
            {
                // Stored as SI/NO to match the check in Leer.
                Db.GuardarConfig(cn, CFG_ACTIVO, c.Activo ? "SI" : "NO");
                // Saves the normalised text from CortesTxt rather than what the user typed.
                Db.GuardarConfig(cn, CFG_CORTES, c.CortesTxt);
                Db.GuardarConfig(cn, CFG_ANTICIPACION, c.Anticipacion.ToString());
                Db.GuardarConfig(cn, CFG_EXTRA, (c.Extra ?? "").Trim());
                Db.GuardarConfig(cn, CFG_DESDE, c.Desde.ToString("yyyy-MM-dd"));
            }
        }

        // ------- Descansos vigentes -------

        // Un descanso reportable: Empresa / Área / Puesto / Colaborador / Tipo de permiso / Desde /
        // Hasta / Días-Horas / Reintegro / Origen / Registrado.
        public class Item
        {
            /// <summary>
            /// Clave is the source row's key. The marks table uses the same value as its own key,
            /// which links an item to its mark.
            /// </summary>
            public string Clave, Origen;            // Origen: "Consulta del dispensario", "Cita IESS de accidentado"
            public string Cedula, Nombre;
            /// <summary>
            /// Filled by Completar with the payroll values first and the source row's values as
            /// fallback.
            /// </summary>
            public string Empresa = "", Area = "", Puesto = "";       // se completan desde la nómina al reportar
            public string Tipo = "", Medico = "";
            public DateTime Ini, Fin, Registrado;
            public double Dias;
            public bool Horas;
            public TimeSpan HoraSalida;

            /// <summary>
            /// Permits by the hour keep their length in days; an 8-hour day is assumed, so 0.25
            /// days becomes 2 hours.
            /// </summary>
            public double CantHoras { get { return Math.Round(Dias * 8.0, 2); } }
            public string Duracion
            {
                // For an hourly permit with departure 08:00 and 0.25 days this gives "2 hora(s)"
                // plus the range from 08:00 to 10:00. With no departure time the range is left
                // out. A day-based leave shows e.g. "3 día(s)".
                get { return Horas ? CantHoras.ToString("0.##") + " hora(s)" + (HoraSalida != TimeSpan.Zero ? " (" + Seg.HoraTxt(HoraSalida) + " a " + Seg.HoraTxt(HoraSalida.Add(TimeSpan.FromHours(CantHoras))) + ")" : "") : Dias.ToString("0.##") + " día(s)"; }
            }
            // Reintegro = el día siguiente al hasta, o el mismo día del permiso por horas
            public string Reintegro
            {
                // A leave ending on the 10th gives the 11th. An empty Fin date gives an empty
                // text.
                get { return Horas ? "el mismo día" : (Seg.HayFecha(Fin) ? Seg.F(Fin.AddDays(1)) : ""); }
            }
            /// <summary>
            /// Change signature made of the ID number, normalised type, start, end, days and
            /// departure time. If any of these differs from the signature saved in the mark, the
            /// leave is reported again as modified.
            /// </summary>
            public string Firma { get { return string.Join("|", new[] { Txt.Cedula(Cedula), Txt.Norm(Tipo), Seg.F(Ini), Seg.F(Fin), Dias.ToString("0.##"), Seg.HoraTxt(HoraSalida) }); } }
            /// <summary>
            /// Short one-line text that is saved in the mark and later shown as "Antes" when the
            /// leave changes.
            /// </summary>
            public string Resumen { get { return Tipo + " · " + (Horas ? Seg.F(Ini) : Seg.F(Ini) + " al " + Seg.F(Fin)) + " · " + Duracion; } }
        }

        /// <summary>
        /// Rebuilt by Vigentes on every call; Nom returns null for every ID number until the first
        /// call.
        /// </summary>
        static Dictionary<string, Registro> nomina;   // cédula -> registro de la nómina
        /// <summary>
        /// Looks up by the ID number normalised the same way as when the map was filled.
        /// </summary>
        static Registro Nom(string ced) { Registro r; return nomina != null && nomina.TryGetValue(Txt.Cedula(ced), out r) ? r : null; }

        // Relee las tablas que usa el reporte (otra computadora pudo haberlas cambiado)
        static void Sincronizar()
        {
            // Every table read by Vigentes, Pendientes and the history is reloaded before the lock
            // is taken.
            Db.Sincronizar(new[] { "Historial", "Nomina", "CertificadosExternos", "CitasAccidente", "ReposoEvento", TABLA_MARCAS, TABLA_ENVIOS });
        }

        static string Medico(string ini)   // iniciales -> nombre del médico
        {
            // Matches initials ignoring case and surrounding spaces. Unknown initials are returned
            // as they came, so the report shows them instead of an empty name.
            var p = Cat.Personal.FirstOrDefault(x => string.Equals((x.Iniciales ?? "").Trim(), (ini ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            return p == null ? ini : p.Nombre;
        }

        // Tipo de permiso que ve Talento Humano
        static string TipoTTHH(InformesGestion.Rep r, string porDefecto) { return porDefecto; }

        // Completa Empresa / Área / Puesto desde la nómina: lo de la nómina manda, si no, lo del registro.
        static void Completar(Item it, string empresaFila, string areaFila, string puestoFila)
        {
            // Called after Nombre and Cedula are set; the lookup uses the nomina map loaded at the
            // start of Vigentes.
            Registro n = Nom(it.Cedula);
            it.Empresa = (n != null && n["NOMBRE_EMPRESA"] != "") ? n["NOMBRE_EMPRESA"] : (empresaFila ?? "");
            it.Area    = (n != null && n["DEPARTAMENTO"] != "")  ? n["DEPARTAMENTO"]  : (areaFila    ?? "");
            it.Puesto  = (n != null && n["PUESTO_TRABAJO"] != "") ? n["PUESTO_TRABAJO"] : (puestoFila ?? "");
            // Only fills the name when the source row left it blank; a name already present is
            // never replaced by the payroll one.
            if (string.IsNullOrWhiteSpace(it.Nombre) && n != null) it.Nombre = n["NOMBRE COMPLETO"];   // cita: no trae el nombre; la nómina sí
        }

        // Todos los descansos que siguen vigentes: no se incluyen los anulados; también cuentan los
        // certificados externos y los reposos dados en citas de accidentado.
        public static Dictionary<string, Item> Vigentes()
        {
            // Keyed by source key. If two sources ever share a key, the item added later replaces
            // the earlier one.
            var res = new Dictionary<string, Item>();
            // Payroll is loaded first because every Completar call below looks people up in it.
            nomina = new Dictionary<string, Registro>();
            // Rows with an empty normalised ID number are skipped; a repeated ID number keeps the
            // last row read.
            foreach (var n in Db.T("Nomina").Filas.Values) { string k = Txt.Cedula(n["CEDULA"]); if (k != "") nomina[k] = n; }

            foreach (var r in Db.T("Historial").Filas.Values)
            {
                // Consultations without a rest period and cancelled ones are left out. Annulled
                // leaves therefore drop out of the result and are never offered as new.
                if (Txt.Norm(r["¿REPOSO?"]) != "SI") continue;
                if (Anulaciones.Anulada(r)) continue;
                // The explicit rest start date is preferred; without it the consultation date is
                // used.
                DateTime ini = Seg.HayFecha(r.Fecha("INICIO REPOSO")) ? r.Fecha("INICIO REPOSO") : r.Fecha("FECHA");
                bool horas = TiposPermiso.PorHoras(r);
                double dias = r.Num("DÍAS REPOSO");
                // An hourly permit starts and ends on the same day. Otherwise an explicit end date
                // wins, and if there is none the end is computed from the start and the days.
                DateTime fin = horas ? ini : (Seg.HayFecha(r.Fecha("FIN REPOSO")) ? r.Fecha("FIN REPOSO") : Sst.FinReposo(ini, dias));
                // Mismo desde·hasta·días·horas y evento que el informe de gestión
                var g = new InformesGestion.Rep { Origen = "CONSULTA", Clave = r.Clave, Cedula = r["CÉDULA"], Tipo = r["TIPO REPOSO"], Dx = "", Cie = "", Ini = ini, Fecha = ini, Fin = fin, DiasTotal = dias, Horas = horas, Evento = ReposoEvento.EventoDe(r.Clave) };
                // Dates are cut to midnight so that signatures and the Desde filter compare whole
                // days. The departure time is kept only for hourly permits.
                var it = new Item { Clave = r.Clave, Origen = "Consulta del dispensario", Cedula = Txt.Cedula(r["CÉDULA"]), Nombre = r["COLABORADOR"], Ini = ini.Date, Fin = fin.Date, Dias = dias, Horas = horas, HoraSalida = horas ? Seg.Hora(r["HORA REPOSO"]) : TimeSpan.Zero, Medico = Medico(r["MÉDICO"]), Registrado = r.Fecha("FECHA"), Tipo = TipoTTHH(g, r["TIPO REPOSO"]) };
                // Consultations have no company column, so the company comes only from payroll;
                // area and position fall back to the row.
                Completar(it, "", r["ÁREA"], r["PUESTO"]);
                // The same key is used as the key of its mark when the item is reported.
                res[it.Clave] = it;
            }

            foreach (var c in CertExternos.Vigentes)
            {
                // The issuer is normalised only for the label; an unknown issuer is shown as it
                // was entered.
                string emisor = c["EMISOR"], em = Txt.Norm(emisor);
                // Tipo = la contingencia, o «CERTIFICADO MÉDICO EXTERNO»
                var gr = new InformesGestion.Rep { Origen = "CERTIFICADO EXTERNO", Clave = c.Clave, Cedula = c["CEDULA"], Tipo = "Certificado externo", Dx = "", Cie = "", Ini = c.Fecha("FECHA_INICIO"), Fecha = c.Fecha("FECHA_INICIO"), Fin = c.Fecha("FECHA_FIN"), DiasTotal = c.Num("DIAS"), Evento = ReposoEvento.EventoDe(c.Clave) };
                // The origin label is "IESS", "MSP", "privado" when the issuer contains PRIVAD,
                // otherwise the issuer text, or "(otro)" if it is empty. The registration date is
                // the reception date, or the start date if there is none. The type is the
                // contingency, or the fixed text when it is blank.
                var it = new Item { Clave = c.Clave, Origen = "Certificado externo " + (em == "IESS" ? "IESS" : em == "MSP" ? "MSP" : em.Contains("PRIVAD") ? "privado" : emisor != "" ? emisor : "(otro)"), Cedula = Txt.Cedula(c["CEDULA"]), Nombre = c["COLABORADOR"], Ini = c.Fecha("FECHA_INICIO").Date, Fin = c.Fecha("FECHA_FIN").Date, Dias = c.Num("DIAS"), Medico = string.Join(" · ", new[] { c["MEDICO_EMISOR"], c["INSTITUCION"] }.Where(x => x.Trim() != "")) + (c["REGISTRADO_POR"] != "" ? " (registró " + Medico(c["REGISTRADO_POR"]) + ")" : ""), Registrado = Seg.HayFecha(c.Fecha("FECHA_RECEPCION")) ? c.Fecha("FECHA_RECEPCION") : c.Fecha("FECHA_INICIO"), Tipo = TipoTTHH(gr, c["CONTINGENCIA"] != "" ? c["CONTINGENCIA"] : "CERTIFICADO MÉDICO EXTERNO") };
                Completar(it, c["EMPRESA"], c["AREA"], c["PUESTO"]);
                res[it.Clave] = it;
            }

            // Reposos dados en citas de accidentados
            foreach (var ci in CitasSst.Todas)
            {
                double dias = ci.Num("DIAS_REPOSO");
                // Appointments without rest days or marked cancelled give no item.
                if (dias <= 0 || ci["ESTADO"] == "CANCELADA") continue;
                // The rest start date is preferred; the appointment date is the fallback.
                DateTime ini = Seg.HayFecha(ci.Fecha("INICIO_REPOSO")) ? ci.Fecha("INICIO_REPOSO") : ci.Fecha("FECHA_CITA");
                var gc = new InformesGestion.Rep { Origen = "CITA IESS", Clave = ci.Clave, Cedula = ci["CEDULA"], Tipo = "Reposo dado en cita", Dx = "", Cie = "", Ini = ini, Fecha = ini, Fin = Sst.FinReposo(ini, dias), DiasTotal = dias, Evento = ci["ID_EVENTO"] != "" ? ci["ID_EVENTO"] : "CITA" };
                // Institutions starting with IESS, or blank, are shown as IESS. Fin comes from
                // Sst.FinReposo, and a blank registration date falls back to the appointment date.
                var it = new Item { Clave = ci.Clave, Origen = "Cita " + (ci["INSTITUCION"].StartsWith("IESS") || ci["INSTITUCION"] == "" ? "IESS" : ci["INSTITUCION"]) + " de accidentado", Cedula = Txt.Cedula(ci["CEDULA"]), Nombre = ci["TRABAJADOR"], Ini = ini.Date, Fin = Sst.FinReposo(ini, dias), Dias = dias, Medico = string.Join(" · ", new[] { ci["MEDICO"], ci["INSTITUCION"] }.Where(x => x.Trim() != "")), Registrado = Seg.HayFecha(ci.Fecha("FECHA_REGISTRO")) ? ci.Fecha("FECHA_REGISTRO") : ci.Fecha("FECHA_CITA"), Tipo = TipoTTHH(gc, "ACCIDENTE LABORAL") };
                // With no row values, a person missing from payroll ends up with empty company,
                // area and position and falls into the "no company" group.
                Completar(it, "", "", "");   // la cita no trae empresa/área/puesto: sale de la nómina por cédula
                res[it.Clave] = it;
            }
            return res;
        }

        /// <summary>
        /// One email and PDF per Pendiente: new leaves plus reported leaves whose signature
        /// changed.
        /// </summary>
        public class Pendiente
        {
            public string Empresa;
            public List<Item> Nuevos = new List<Item>();
            public List<Cambio> Cambios = new List<Cambio>();
            public int Total { get { return Nuevos.Count + Cambios.Count; } }
        }

        public class Cambio
        {
            /// <summary>
            /// The existing mark row; its COLABORADOR, CEDULA and RESUMEN give the "before" side of
            /// the change.
            /// </summary>
            public Registro Marca;
            public Item Ahora;   // null = el descanso se anuló
            /// <summary>
            /// A null Ahora gives the ANULADO label; any current item gives MODIFICADO.
            /// </summary>
            public string Estado { get { return Ahora == null ? ANULADO : "MODIFICADO"; } }
        }

        /// <summary>
        /// Summary that AlCerrar shows and the manual form uses; Lineas holds one message per
        /// company handled.
        /// </summary>
        public class Resultado
        {
            public int Enviados;
            public int Descansos;
            public bool Prueba;
            public bool Error;
            /// <summary>
            /// Set when another machine holds the send lock; nothing is sent or marked in that
            /// case.
            /// </summary>
            public bool Ocupado;
            public List<string> Lineas = new List<string>();
        }

        // Agrupa por empresa todo lo que todavía no se reportó (o se modificó)
        public static List<Pendiente> Pendientes(Config cfg)
        {
            // Also refreshes the static nomina map used by Completar.
            var vigentes = Vigentes();
            // An item is new when its key has no mark of any state and it was registered on or
            // after cfg.Desde. An item with no registration date counts as new when its start is
            // on or after that date.
            var marcas = Db.T(TABLA_MARCAS).Filas;
            // Keys are compared ignoring case; close matches are joined by the lookup below.
            var porEmp = new Dictionary<string, Pendiente>(StringComparer.OrdinalIgnoreCase);
            Func<string, Pendiente> de = e =>
            {
                // Reuses the first existing group that Txt.MismaEmpresa treats as the same
                // company, so spelling variants share one email; a null company goes to the ""
                // group.
                string clave = porEmp.Keys.FirstOrDefault(x => Txt.MismaEmpresa(x, e)) ?? (e ?? "");
                Pendiente p;
                if (!porEmp.TryGetValue(clave, out p)) porEmp[clave] = p = new Pendiente { Empresa = clave };
                return p;
            };

            // Nuevos: los registrados antes de la fecha de arranque se omiten
            foreach (var it in vigentes.Values.Where(x => !marcas.ContainsKey(x.Clave) && (x.Registrado.Date >= cfg.Desde.Date || (!Seg.HayFecha(x.Registrado) && x.Ini >= cfg.Desde.Date))))
                de(it.Empresa).Nuevos.Add(it);

            // Ya reportados, pero cambiaron
            foreach (var m in marcas.Values.Where(x => x["ESTADO"] == REPORTADO))
            {
                // Leaves that no longer appear in Vigentes, such as annulled ones, are skipped
                // here.
                Item ahora; vigentes.TryGetValue(m.Clave, out ahora);
                if (ahora == null || ahora.Firma == m["FIRMA"]) continue;   // sigue idéntico (o ya no está vigente)
                // Grouped under the company saved in the mark, not the current one, so a change
                // goes to the company that received the first report.
                de(m["EMPRESA"]).Cambios.Add(new Cambio { Marca = m, Ahora = ahora });
            }

            // New leaves are ordered by start date, then name, for both the email table and the
            // PDF.
            foreach (var p in porEmp.Values)
                p.Nuevos.Sort((a, b) => a.Ini != b.Ini ? a.Ini.CompareTo(b.Ini) : string.Compare(a.Nombre, b.Nombre, StringComparison.OrdinalIgnoreCase));

            // Groups are sorted by name with the empty company mapped to "~" so that it comes
            // last.
            return porEmp.Values.Where(p => p.Total > 0).OrderBy(p => p.Empresa == "" ? "~" : p.Empresa).ToList();
        }

        // ------- Candado anti doble envío (entre varias computadoras abiertas a la vez) -------
        // El valor es "usuario@equipo|fecha" y vence a los 10 minutos. El UPDATE solo gana si el
        // valor sigue siendo el que se leyó (o está vacío en la base).
        static string bloqueoMio;

        static bool Bloquear(out string quien)   // true = tengo el envío; false = lo tiene otra PC
        {
            quien = "";
            // Lock value "user@machine|timestamp"; the timestamp is what lets a lock expire after
            // 10 minutes.
            string mio = Db.Usuario + "@" + Environment.MachineName + "|" + DateTime.Now.ToString("yyyyMMddHHmmss");
            using (OleDbConnection cn = Db.Abrir())
            {
                // At most two passes: the second exists only for the case where the lock row had
                // to be created first.
                for (int intento = 0; intento < 2; intento++)
                {
                    // 1) quién manda: si el otro lleva más de 10 min, se puede pisar
                    string otro = Db.LeerConfig(cn, CFG_BLOQUEO);
                    // An empty value means nobody holds the lock. A value that does not split into
                    // two parts with a valid timestamp is treated as expired and can be
                    // overwritten.
                    if (otro != "")
                    {
                        string[] p = otro.Split('|');
                        DateTime d;
                        if (p.Length == 2 && DateTime.TryParseExact(p[1], "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out d))
                        {
                            // A lock taken less than 10 minutes ago wins; the caller gets the
                            // user@machine part to show.
                            if ((DateTime.Now - d).TotalMinutes < 10) { quien = p[0]; return false; }
                        }
                    }

                    // 2) pisarlo solo si sigue lo que se leyó
                    int filas;
                    // Compare-and-set: the row changes only if it still holds the value read
                    // above, or NULL. If two machines race, only the first UPDATE matches.
                    using (var up = new OleDbCommand("UPDATE Config SET VALOR=? WHERE CLAVE=? AND (VALOR=? OR VALOR IS NULL)", cn))
                    {
                        up.Parameters.Add("@v", OleDbType.VarWChar).Value = mio;
                        up.Parameters.Add("@c", OleDbType.VarWChar).Value = CFG_BLOQUEO;
                        up.Parameters.Add("@a", OleDbType.VarWChar).Value = otro;
                        filas = up.ExecuteNonQuery();
                    }
                    // bloqueoMio remembers the exact value written so that Desbloquear can release
                    // only its own lock.
                    if (filas > 0) { bloqueoMio = mio; return true; }

                    // ¿existe la fila? si existe, alguien nos ganó; si no, se crea y se reintenta
                    using (var chk = new OleDbCommand("SELECT COUNT(*) FROM Config WHERE CLAVE=?", cn))
                    {
                        chk.Parameters.Add("@c", OleDbType.VarWChar).Value = CFG_BLOQUEO;
                        // The row exists but did not match, so its value changed after it was read
                        // and another machine took the lock.
                        if (Convert.ToInt32(chk.ExecuteScalar()) > 0) { quien = "otra computadora"; return false; }
                    }
                    // The row was missing: it is created empty and the loop retries, and the
                    // UPDATE can then match on the empty value.
                    Db.GuardarConfig(cn, CFG_BLOQUEO, "");
                }
            }
            // Reached only if both passes fail to take the lock.
            quien = "otra computadora";
            return false;
        }

        static void Desbloquear()
        {
            // Without this, a run that never got the lock could clear another machine's lock.
            if (bloqueoMio == null) return;   // nunca bloqueó este equipo: no se toca nada
            try
            {
                using (OleDbConnection cn = Db.Abrir())
                using (var dn = new OleDbCommand("UPDATE Config SET VALOR='' WHERE CLAVE=? AND VALOR=?", cn))
                {
                    dn.Parameters.Add("@c", OleDbType.VarWChar).Value = CFG_BLOQUEO;
                    dn.Parameters.Add("@v", OleDbType.VarWChar).Value = bloqueoMio;
                    // The conditional UPDATE leaves the row alone if another machine has
                    // overwritten the value after an expiry.
                    dn.ExecuteNonQuery();
                }
            }
            catch { }
            // Cleared even when the UPDATE failed, so a later run starts without a stale value; a
            // lock left in the table expires after 10 minutes.
            bloqueoMio = null;
        }

        // ------- Envíos guardados -------

        // ¿Desde qué fecha cubrió el último correo enviado a esta empresa?
        static string Desde(IEnumerable<Registro> envios, string empresa)
        {
            // Latest history row for the same company whose state is not ERROR, so test runs also
            // count. Failed sends do not move the "since" date.
            var ult = envios.Where(r => Txt.MismaEmpresa(r["EMPRESA"], empresa) && r["ESTADO"] != ERROR).OrderByDescending(r => r.Fecha("FECHA")).FirstOrDefault();
            // An empty result makes the PDF and the email say "since the start of the automatic
            // report".
            return ult == null ? "" : ult.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm");
        }

        public static string Pdf(Pendiente p, string desde, string turno, string carpeta = "ReportesDescansos")
        {
            // Shown text only; the document header and the file name use p.Empresa or
            // "SIN_EMPRESA".
            string empresa = p.Empresa != "" ? p.Empresa : "(sin empresa en la nómina)";
            var f = new DocFormato("REPORTE_DIARIO_DESCANSOS", "Reporte de descansos médicos para Talento Humano", p.Empresa, "");
            f.Seccion("Datos del reporte");
            // Capitalises the first letter of the shift label from Turno, which starts in lower
            // case.
            if (!string.IsNullOrEmpty(turno)) f.Fila("Turno:", char.ToUpper(turno[0]) + turno.Substring(1));
            f.Fila("Empresa:", empresa, "Emitido:", DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            f.Fila("Descansos nuevos:", p.Nuevos.Count.ToString(), "Modificados:", p.Cambios.Count.ToString());
            // desde comes from Desde(envios, empresa): the date of the last completed send to this
            // company, or "" if there was none.
            f.Fila("Incluye:", "Descansos registrados en CALNEVEX " + (desde != "" ? "desde el reporte anterior (" + desde + ")" : "desde el inicio del reporte automático") + " y aún no reportados.");
            f.Espacio(4);

            f.Seccion("Descansos médicos (" + p.Nuevos.Count + ")");
            // A group with only changes still gets a PDF, with this note under the new-leaves
            // section.
            if (p.Nuevos.Count == 0) f.Parrafo("No hay descansos nuevos en este reporte.", 8.5f);
            int n = 0;
            foreach (var it in p.Nuevos)
            {
                f.Asegurar(80);
                // Numbered from 1 in the same order as the email table, so the two can be matched.
                f.Parrafo(++n + ".  " + (it.Nombre ?? "").ToUpperInvariant() + "   ·   C.I. " + it.Cedula, 9.0f, true);
                f.Parrafo("Área: " + it.Area + "   ·   Puesto: " + it.Puesto +
                          "\nTipo de permiso: " + it.Tipo +
                          "\n" + (it.Horas ? "Fecha: " + Seg.F(it.Ini) + "   ·   " + it.Duracion : "Desde: " + Seg.F(it.Ini) + "   ·   Hasta: " + Seg.F(it.Fin) + "   ·   " + it.Duracion) + "   ·   Reintegro: " + it.Reintegro +
                          "\nOrigen: " + it.Origen + "   ·   Emitido por: " + it.Medico, 8.5f);
                // Thin rule under each entry, from the same left edge and at the same width as the
                // text.
                f.P.Linea(42, f.Y - 2, 42 + f.Ancho, f.Y - 2, 0.4f, 0.82f);
                f.Espacio(6);
            }

            // The changes section is left out entirely when there are no changes.
            if (p.Cambios.Count > 0)
            {
                f.Espacio(4);
                f.Seccion("Modificados desde el último reporte (" + p.Cambios.Count + ")");
                foreach (var c in p.Cambios)
                {
                    f.Asegurar(60);
                    f.Parrafo(c.Estado + ":  " + c.Marca["COLABORADOR"].ToUpperInvariant() + "   ·   C.I. " + c.Marca["CEDULA"], 9.0f, true);
                    f.Parrafo("Antes: " + c.Marca["RESUMEN"] +
                              "\n" + (c.Ahora == null ? "Ahora: ANULADO (no cuenta como descanso)" : "Ahora: " + c.Ahora.Resumen + "   ·   Reintegro: " + c.Ahora.Reintegro), 8.5f);
                    f.P.Linea(42, f.Y - 2, 42 + f.Ancho, f.Y - 2, 0.4f, 0.82f);
                    f.Espacio(6);
                }
            }

            f.Espacio(6);
            f.Parrafo("Por confidencialidad (Ley Orgánica de Protección de Datos Personales y normativa de salud), este reporte no incluye diagnósticos, códigos CIE-10, patologías ni observaciones médicas. Cada colaborador conserva su certificado médico, que se archiva en su historia clínica ocupacional.", 8.0f);
            // The time is added to the file name so that PDFs for the same company on the same day
            // do not overwrite each other.
            return f.Guardar(Docs.Ruta(carpeta, "ReporteDescansos_" + Txt.ArchivoSeguro(p.Empresa != "" ? p.Empresa : "SIN_EMPRESA") + "_" + DateTime.Now.ToString("HHmmss")));
        }

        /// <summary>
        /// Cell text goes through Correo.Html, so names and addresses cannot break the table
        /// markup; neg makes the cell bold.
        /// </summary>
        static string Td(string s, bool neg = false) { return "<td>" + (neg ? "<b>" : "") + Correo.Html(s) + (neg ? "</b>" : "") + "</td>"; }
        /// <summary>
        /// Header labels are written as given, without escaping; every caller passes fixed text.
        /// </summary>
        static string Cab(params string[] c) { return "<tr>" + string.Join("", c.Select(x => "<td style='background-color:#DDEBF7;'><b>" + x + "</b></td>")) + "</tr>"; }
        static string P(string html) { return "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>" + html + "</p>"; }

        // Tabla con borde de los correos
        const string TablaHtml = "<table border='1' cellpadding='4' style='border-collapse:collapse;font-family:Calibri,Arial;font-size:10pt;'>";

        public static string Cuerpo(Pendiente p, string desde)
        {
            var sb = new StringBuilder();
            // The company name is escaped before it goes into the HTML. The "since" part is left
            // out when there was no earlier completed send.
            sb.Append(P("Estimados,<br><br>Se envía el reporte de <span style='background-color: yellow;'><b>DESCANSOS MÉDICOS</b></span> de <b>" + Correo.Html(p.Empresa != "" ? p.Empresa : "colaboradores sin empresa en la nómina") + "</b> registrados en el Servicio Médico Ocupacional " +
                        (desde != "" ? "desde el reporte anterior (" + desde + ")" : "") + ": <b>" + p.Nuevos.Count + "</b> descanso(s) nuevo(s)" +
                        (p.Cambios.Count > 0 ? " y <b>" + p.Cambios.Count + "</b> modificado(s)" : "") + "."));
            if (p.Nuevos.Count > 0)
            {
                // Same columns and order as the PDF, without diagnosis or ICD-10 code.
                sb.Append(TablaHtml).Append(Cab("N.º", "Colaborador", "Cédula", "Área / Puesto", "Tipo de permiso", "Desde", "Hasta", "Días / horas", "Reintegro", "Origen", "Emitido por"));
                int n = 0;
                foreach (var it in p.Nuevos)
                    sb.Append("<tr>").Append(Td((++n).ToString())).Append(Td(it.Nombre, true)).Append(Td(it.Cedula)).Append(Td(it.Area + " / " + it.Puesto)).Append(Td(it.Tipo, true)).Append(Td(Seg.F(it.Ini))).Append(Td(it.Horas ? Seg.F(it.Ini) : Seg.F(it.Fin))).Append(Td(it.Duracion)).Append(Td(it.Reintegro)).Append(Td(it.Origen)).Append(Td(it.Medico)).Append("</tr>");
                // For hourly permits the "Hasta" column repeats the start date, because the permit
                // ends on the same day.
                sb.Append("</table>");
            }
            if (p.Cambios.Count > 0)
            {
                sb.Append(P("<b>Modificados desde el último reporte:</b>"));
                sb.Append(TablaHtml).Append(Cab("Estado", "Colaborador", "Cédula", "Antes", "Ahora"));
                foreach (var c in p.Cambios)
                    sb.Append("<tr>").Append(Td(c.Estado, true)).Append(Td(c.Marca["COLABORADOR"])).Append(Td(c.Marca["CEDULA"])).Append(Td(c.Marca["RESUMEN"])).Append(Td(c.Ahora == null ? "ANULADO (no cuenta como descanso)" : c.Ahora.Resumen + " · reintegro " + c.Ahora.Reintegro)).Append("</tr>");
                sb.Append("</table>");
            }
            sb.Append(P("Se adjunta el reporte en PDF. Por confidencialidad (Ley Orgánica de Protección de Datos Personales) no se incluye el diagnóstico: el certificado médico lo conserva el colaborador." +
                        "<br><br>Saludos,<br><b>Servicio Médico Ocupacional</b><br><span style='color:#808080;font-size:9pt;'>Correo automático de CALNEVEX al cierre de la jornada.</span>"));
            return sb.ToString();
        }

        /// <summary>
        /// Envios.TTHH and Envios.Dispensario take a patient record; only the company is filled in,
        /// and null becomes "".
        /// </summary>
        static Paciente De(string empresa) { return new Paciente { Empresa = empresa ?? "" }; }

        // Para Talento Humano: los correos de la pestaña «Correos por área» marcados *TALENTO HUMANO* /
        // *NOMINA* / *TRABAJADOR*SOCIAL* (PARA) más los extra, y los del dispensario (*DISPENSARIO*) en copia (CC).
        public static void Destinatarios(string empresa, Config cfg, out string para, out string cc)
        {
            // For the empty company only the extra addresses are used, since no company lookup is
            // possible.
            para = Cat.Unir(new[] { empresa != "" ? Envios.TTHH(De(empresa)) : "", cfg.Extra });
            // The copy is looked up from the dispensary role regardless of the TO list.
            cc = Envios.Dispensario(De(empresa));
        }

        // Outlook se usa por enlace tardío: puede no estar instalado.
        static object Llamar(object o, string m, params object[] a) { return o.GetType().InvokeMember(m, System.Reflection.BindingFlags.InvokeMethod, null, o, a); }
        /// <summary>
        /// All Outlook access goes through reflection, so the program builds and runs without an
        /// Outlook reference and fails only when a message is sent.
        /// </summary>
        static object Leer(object o, string p) { return o.GetType().InvokeMember(p, System.Reflection.BindingFlags.GetProperty, null, o, null); }
        static void Poner(object o, string p, object v) { o.GetType().InvokeMember(p, System.Reflection.BindingFlags.SetProperty, null, o, new[] { v }); }

        static object NuevoCorreo(string para, string cc, string asunto, string html, string adjunto)
        {
            object app = null;
            // Reuses a running Outlook if there is one; failing to find one is not an error.
            try { app = Marshal.GetActiveObject("Outlook.Application"); } catch { }
            if (app == null)
            {
                // The ProgID lookup is what finds Outlook through COM; a null type means it is not
                // registered.
                Type t = Type.GetType("Outlook.Application") ?? Type.GetTypeFromProgID("Outlook.Application");
                if (t == null) throw new Exception("Outlook no está instalado en esta computadora.");
                app = Activator.CreateInstance(t);
            }
            // Item type 0 is an Outlook mail item.
            object mail = Llamar(app, "CreateItem", 0);
            Poner(mail, "To", para ?? "");
            Poner(mail, "CC", cc ?? "");
            Poner(mail, "Subject", asunto);
            Poner(mail, "HTMLBody", html);
            // A missing PDF does not stop the message; it simply goes without an attachment.
            if (adjunto != null && File.Exists(adjunto))
                Llamar(Leer(mail, "Attachments"), "Add", adjunto);
            return mail;
        }

        static void Enviar(string para, string cc, string asunto, string html, string adjunto)
        {
            // Second guard: even if a caller skips its own test-mode check, no message leaves a
            // test copy.
            if (!EsProduccion) throw new InvalidOperationException("Modo prueba: no se envían correos.");
            // Send queues the message in Outlook; any COM error reaches the caller, which records
            // the send as failed.
            Llamar(NuevoCorreo(para, cc, asunto, html, adjunto), "Send");
        }

        // Modo prueba: abre el correo en Outlook para revisarlo, pero SIN destinatarios para que nunca salga solo
        static void MostrarPrueba(string para, string cc, string asunto, string html, string adjunto)
        {
            // The intended recipients are written in red in the body, so the reviewer can see them
            // while To and CC stay empty.
            html = "<p style='color:#c00000'><b>PRUEBA DE CALNEVEX (copia de la base). No enviar.</b> Destinatarios que tendría: " + Correo.Html(para + (cc != "" ? " | CC: " + cc : "")) + "</p>" + html;
            // Empty To and CC mean the message cannot go out unless someone fills them in.
            object mail = NuevoCorreo("", "", "[PRUEBA - NO ENVIAR] " + asunto, html, adjunto);
            // Display with false opens the message without blocking, so the closing program is not
            // held by the window.
            Llamar(mail, "Display", false);
        }

        // ------- Disparo al cerrar -------

        // Se llama desde MainForm al presionar Cerrar sesión / cerrar el MDI
        public static void AlCerrar(IWin32Window owner)
        {
            // Stays null when reporting is off or outside the window; in that case nothing is
            // shown.
            Resultado r = null;
            var old = Cursor.Current;
            try
            {
                // The cursor is restored in finally even if the report throws.
                Cursor.Current = Cursors.WaitCursor;
                // Uses the current local time to decide whether the close falls inside a window.
                r = Automatico(DateTime.Now);
            }
            catch (Exception ex)
            {
                // Any failure becomes a message instead of an exception, so closing the program
                // continues.
                r = new Resultado { Error = true };
                r.Lineas.Add("No se pudo preparar el reporte de descansos: " + ex.Message + "\nQueda pendiente para el próximo cierre o para Seguimiento > Reporte de descansos.");
            }
            finally { Cursor.Current = old; }

            // Quiet when nothing happened: inactive, outside the window, or no group to send.
            if (r == null || r.Lineas.Count == 0) return;
            try
            {
                // Showing the dialog is also guarded, since the owner form may already be closing.
                if (r.Error) Tema.Error(owner, string.Join("\n\n", r.Lineas));
                else Tema.Info(owner, string.Join("\n\n", r.Lineas));
            }
            catch { }
        }

        // Reporte automático al cerrar sesión / cerrar CALNEVEX: solo si está activo y dentro de la
        // ventana de algún corte; lo que quede fuera se incluye en el reporte del próximo corte.
        public static Resultado Automatico(DateTime ahora)
        {
            // Reads the settings from the database every time, so changes made on another machine
            // apply at once.
            Config cfg = Leer();
            // A null result tells AlCerrar to show nothing.
            if (!cfg.Activo) return null;
            DateTime corte;
            // Outside every window nothing is marked; pending leaves go into the next report sent
            // inside a window.
            if (!EnVentana(cfg, ahora, out corte)) return null;
            // The shift label is based on the cutoff that opened this window, not on the close
            // time.
            return Ejecutar(cfg, false, null, Turno(cfg, corte));
        }

        // Lo llaman el automático (al cerrar) y el formulario manual. Con «soloEmpresa» envía solo
        // lo pendiente de esa empresa; con «mostrar» abre en Outlook los correos de prueba.
        public static Resultado Ejecutar(Config cfg, bool mostrar, string soloEmpresa, string turno = null)
        {
            // Manual runs without a label use the current cutoff, even outside its window.
            if (turno == null) turno = Turno(cfg, CorteVigente(cfg, DateTime.Now));
            // The test flag is set before any work so that callers can tell a test run apart.
            var r = new Resultado { Prueba = !EsProduccion };
            // Full reload before the lock is taken, so Pendientes sees leaves entered on other
            // machines.
            Sincronizar();                    // lee lo que otra computadora cargó
            string quienBloquea;
            // Nothing is read for sending before the lock is held, so two machines cannot both
            // prepare the same leaves.
            if (!Bloquear(out quienBloquea))  // si dos computadoras cierran al mismo tiempo, solo una envía
            { r.Ocupado = true; r.Lineas.Add("El reporte de descansos lo está enviando " + quienBloquea + " en este momento."); return r; }
            try
            {
                // Read again after taking the lock: marks and history written by the machine that
                // just released it must be seen, or its leaves would be sent again.
                Db.Sincronizar(new[] { TABLA_MARCAS, TABLA_ENVIOS });   // lo marcado recién por la otra computadora
                var envios = Db.T(TABLA_ENVIOS).Filas.Values.ToList();

                // A null soloEmpresa handles every group; otherwise only groups that MismaEmpresa
                // matches to it are handled.
                Func<Pendiente, bool> okEmp = x => soloEmpresa == null || Txt.MismaEmpresa(x.Empresa, soloEmpresa);
                foreach (var p in Pendientes(cfg).Where(okEmp))
                {
                    string para, cc;
                    Destinatarios(p.Empresa, cfg, out para, out cc);
                    // Read from the history list loaded after the lock, so it includes a send made
                    // just before by another machine.
                    string desde = Desde(envios, p.Empresa);
                    // The PDF is built before the branches below, so it exists in test mode and
                    // after a failure as well, and its path goes into the history.
                    string pdf = Pdf(p, desde, turno, TABLA_ENVIOS);
                    string asunto = "Reporte de descansos – " + turno + " – " + (p.Empresa != "" ? p.Empresa : "sin empresa");
                    string html = Cuerpo(p, desde);
                    string estado, detalle = "";

                    // In test mode the leaves are still marked below as reported, so a test run
                    // does not offer the same leaves again in that database.
                    if (!EsProduccion)
                    {
                        estado = PRUEBA;
                        // Only the manual form asks to display; the automatic run at close only
                        // lists the PDF path.
                        if (mostrar)
                        {
                            try { MostrarPrueba(para, cc, asunto, html, pdf); }
                            catch (Exception ex) { detalle = "No se pudo abrir Outlook: " + ex.Message; }
                        }
                        r.Lineas.Add("Modo prueba: no se envió. " + (p.Empresa != "" ? p.Empresa : "Sin empresa") + ": " + p.Nuevos.Count + " descanso(s)" +
                                     (p.Cambios.Count > 0 ? " y " + p.Cambios.Count + " modificado(s)" : "") + ". Tendría que ir a: " +
                                     (para != "" ? para : "(sin correos de Talento Humano)") + (cc != "" ? " | CC: " + cc : "") + "\nPDF: " + pdf);
                    }
                    else if (para.Trim() == "")
                    {
                        // No TO address means an ERROR row: history is saved but nothing is
                        // marked, so the group reappears on the next run once addresses exist.
                        estado = ERROR;
                        detalle = "No hay correos de Talento Humano para esta empresa (Administración > Correos).";
                        r.Error = true;
                        r.Lineas.Add("No se envió el reporte de " + (p.Empresa != "" ? p.Empresa : "colaboradores sin empresa") + ": " + detalle + " Queda pendiente.");
                    }
                    else
                    {
                        try
                        {
                            // If Send fails, the group is treated as not sent and kept pending.
                            Enviar(para, cc, asunto, html, pdf);
                            estado = ENVIADO;
                            r.Enviados++;
                            r.Lineas.Add("Se envió el reporte de " + p.Nuevos.Count + " descanso(s)" +
                                         (p.Cambios.Count > 0 ? " (y " + p.Cambios.Count + " modificado(s))" : "") + " de " +
                                         (p.Empresa != "" ? p.Empresa : "colaboradores sin empresa") + " a " + para + (cc != "" ? " (CC: " + cc + ")" : "") + ".");
                        }
                        catch (Exception ex)
                        {
                            // A failure for one company does not stop the loop; the other
                            // companies are still handled.
                            estado = ERROR;
                            detalle = "Outlook: " + ex.Message;
                            r.Error = true;
                            r.Lineas.Add("No se pudo enviar el reporte de " + (p.Empresa != "" ? p.Empresa : "colaboradores sin empresa") + " por Outlook (" + ex.Message + "). Queda pendiente: se enviará en el próximo cierre o desde Seguimiento > Reporte de descansos.\nPDF: " + pdf);
                        }
                    }

                    // Every group is written to history, including failed ones, so errors can be
                    // seen later.
                    Registrar(p, para, cc, asunto, html, pdf, estado, detalle, turno);
                    // Marks are written only for ENVIADO and PRUEBA; ERROR leaves the group
                    // pending.
                    if (estado != ERROR)
                    {
                        // Marks are written after history; if this step throws, finally still
                        // releases the lock.
                        Marcar(p, estado);
                        r.Descansos += p.Nuevos.Count;
                    }
                }
            }
            finally
            {
                // Always releases the lock so other machines can send without waiting for the
                // 10-minute expiry.
                Desbloquear();
            }
            return r;
        }

        // ------- Historial -------

        static void Registrar(Pendiente p, string para, string cc, string asunto, string html, string pdf, string estado, string detalle, string turno)
        {
            // Unlike Marcar, this adds a single row for the group, whatever its outcome.
            Tabla t = Db.T(TABLA_ENVIOS);
            // New history key with the "RDES-" prefix from Db.NuevaClave.
            Registro r = t.Nuevo(Db.NuevaClave("RDES-"));
            r.Set("FECHA", DateTime.Now);
            r.Set("EMPRESA", p.Empresa);
            r.Set("DESCANSOS", (double)p.Nuevos.Count);
            r.Set("CAMBIOS", (double)p.Cambios.Count);
            r.Set("PARA", para);
            r.Set("CC", cc);
            r.Set("ASUNTO", asunto);
            r.Set("TURNO", turno);
            r.Set("ESTADO", estado);
            r.Set("DETALLE", detalle);
            r.Set("ARCHIVO", pdf);
            r.Set("USUARIO", Sesion.Usuario != null ? Sesion.Usuario.Nombre : Db.Usuario);
            r.Set("EQUIPO", Environment.MachineName);
            // The new items' keys and the changed marks' keys, joined with ";", to trace which
            // leaves went in this send.
            r.Set("CLAVES", string.Join(";", p.Nuevos.Select(x => x.Clave).Concat(p.Cambios.Select(x => x.Marca.Clave))));
            // The full HTML body is kept so that Reenviar can send exactly the same text.
            r.Set("CUERPO", html);
            Db.Guardar(r, false);
        }

        // Marca como reportados los descansos del envío (y los modificados/anulados con su estado nuevo)
        static void Marcar(Pendiente p, string estado)
        {
            // One mark row for each new item and each change, all saved together at the end.
            Tabla t = Db.T(TABLA_MARCAS);
            var filas = new List<Registro>();
            DateTime ahora = DateTime.Now;
            // Stores the plain word PRUEBA for test runs instead of the longer state text.
            string envio = estado == ENVIADO ? ENVIADO : "PRUEBA";
            Action<Registro, Item> llenar = (m, it) =>
            {
                m.Set("ORIGEN", it.Origen);
                m.Set("CEDULA", it.Cedula);
                m.Set("COLABORADOR", it.Nombre);
                m.Set("EMPRESA", it.Empresa);
                m.Set("RESUMEN", it.Resumen);
                m.Set("FIRMA", it.Firma);
                m.Set("ESTADO", REPORTADO);
                m.Set("FECHA_REPORTE", ahora);
                m.Set("ENVIO", envio);
            };
            foreach (var it in p.Nuevos)
            {
                // The mark takes the item's key, which is what Pendientes checks to skip it next
                // time.
                Registro m = t.Nuevo(it.Clave);
                llenar(m, it);
                filas.Add(m);
            }
            foreach (var c in p.Cambios)
            {
                // Changes start from a copy of the existing mark and keep its key, so the old mark
                // is replaced instead of a second mark being added.
                Registro m = c.Marca.Copia();
                // A copied mark with no current item only changes state and date; its old
                // signature and summary stay.
                if (c.Ahora == null)
                {
                    m.Set("ESTADO", ANULADO);
                    m.Set("FECHA_REPORTE", ahora);
                    m.Set("ENVIO", envio);
                }
                else llenar(m, c.Ahora);
                filas.Add(m);
            }
            // Saves all marks in one call after every row is ready.
            Db.GuardarVarios(t, filas);
        }

        // Reenvía un envío guardado con el mismo PDF y el mismo cuerpo. Si se guardó sin destinatarios,
        // se usan los de ahora. En modo prueba solo se abre el correo en Outlook sin destinatarios.
        public static string Reenviar(Registro envio)
        {
            // ERROR sends were never marked; resending them here would go outside the normal
            // pending flow.
            if (envio["ESTADO"] == ERROR) throw new Exception("Este reporte no se llegó a enviar. Sus descansos siguen pendientes: use «Enviar ahora».");
            string pdf = envio["ARCHIVO"];
            string cuerpo = envio["CUERPO"];
            // The stored path must still exist; the PDF is not rebuilt.
            if (!File.Exists(pdf)) throw new Exception("No se encuentra el PDF del reporte:\n" + pdf);
            string para = envio["PARA"], cc = envio["CC"];
            // Test-mode or failed-address sends can be saved with an empty TO; current addresses
            // are looked up instead.
            if (para.Trim() == "")   // envío guardado sin destinatarios
            {
                string paraAhora, ccAhora;
                Destinatarios(envio["EMPRESA"], Leer(), out paraAhora, out ccAhora);
                para = paraAhora;
                // A saved CC is kept; the current dispensary copy is used only if none was saved.
                if (cc == "") cc = ccAhora;
            }
            // History rows without a subject get a generic one with the company name.
            string asunto = envio["ASUNTO"] != "" ? envio["ASUNTO"] : "Reporte de descansos médicos - " + envio["EMPRESA"];
            // In test mode the message is only opened, with the intended recipients shown in its
            // body.
            if (!EsProduccion)
            {
                MostrarPrueba(para, cc, "(reenvío) " + asunto, cuerpo, pdf);
                return "Modo prueba: no se envió. Se abrió el correo sin destinatarios.";
            }
            // Still no TO address after the lookup: the resend stops before Outlook is used.
            if (para.Trim() == "") throw new Exception("No hay correos de Talento Humano para " + envio["EMPRESA"] + " (Administración > Correos).");
            Enviar(para, cc, "(reenvío) " + asunto, cuerpo, pdf);
            return "Se reenvió el reporte a " + para + (cc != "" ? " (CC: " + cc + ")" : "") + ".";
        }

        // ------- Pestaña «Reporte de descansos» (Administración de correos) -------

        public static void Pagina(TabControl tabs)
        {
            // Adds its own tab to the caller's TabControl; all controls are placed at fixed
            // positions.
            var tp = new TabPage("Reporte de descansos") { BackColor = Color.White };
            tabs.TabPages.Add(tp);
            Config cfg;
            // If the database cannot be read the tab still opens with defaults. Saving will then
            // write those defaults.
            try { cfg = Leer(); }
            catch { cfg = new Config { Desde = DateTime.Today }; }

            Label info = Tema.Lbl(tp, "Al cerrar sesión o cerrar CALNEVEX cerca de cada hora de corte (fin de turno), CALNEVEX envía por Outlook a Talento Humano de cada empresa un reporte con los descansos médicos registrados desde el último reporte (SIN diagnóstico), con copia al dispensario. Los correos de Talento Humano son los de la pestaña «Correos por área» con rol *TALENTO HUMANO*, *NOMINA* o *TRABAJADOR*SOCIAL*; los del dispensario, rol *DISPENSARIO*.", 14, 10, 1140, false);
            info.Height = 58;
            info.ForeColor = Tema.Gris;

            var chk = new CheckBox { Text = "Enviar automáticamente al cerrar sesión o cerrar CALNEVEX", Left = 14, Top = 78, Width = 520, Checked = cfg.Activo, Font = Tema.Negrita };
            tp.Controls.Add(chk);

            Tema.Lbl(tp, "Horas de corte (fin de turno):", 14, 112, 200, false);
            TextBox tCortes = Tema.Txt(tp, 216, 110, 140, false, 24);
            tCortes.Text = cfg.CortesTxt;
            Tema.Lbl(tp, "Anticipación (min):", 376, 112, 130, false);
            TextBox tAntic = Tema.Txt(tp, 508, 110, 50, false, 24);
            tAntic.Text = cfg.Anticipacion.ToString();
            Label ayuda = Tema.Lbl(tp, "Envía entre (corte − anticipación) y (corte + " + VENTANA_HORAS + " h). Ej.: 07:00; 19:00 con 60 → de 06:00 a 11:00 y de 18:00 a 23:00.", 576, 112, 600, false);
            ayuda.ForeColor = Tema.Gris;

            Tema.Lbl(tp, "Destinatarios extra (separados por ;), van con Talento Humano en todas las empresas:", 14, 146, 700, false);
            TextBox tExtra = Tema.Txt(tp, 14, 172, 760, false, 24);
            tExtra.Text = cfg.Extra;

            Tema.Lbl(tp, "Reportar descansos registrados desde:", 14, 210, 250, false);
            // An empty stored date shows today instead of an invalid value in the picker.
            var dDesde = new DateTimePicker { Left = 270, Top = 208, Width = 120, Format = DateTimePickerFormat.Short, Value = Seg.HayFecha(cfg.Desde) ? cfg.Desde : DateTime.Today };
            tp.Controls.Add(dDesde);
            Label nota = Tema.Lbl(tp, "(lo anterior a esta fecha nunca se envía; los descansos ya reportados no se repiten)", 400, 210, 600, false);
            nota.ForeColor = Tema.Gris;

            // Production or test is decided once, when the tab is built.
            Label modo = Tema.Lbl(tp, EsProduccion ? "Los correos se envían de verdad." : "MODO PRUEBA (" + Cfg.CarpetaSistema + "): no se envía ningún correo, solo se genera el PDF.", 14, 248, 1000, true);
            modo.ForeColor = EsProduccion ? Tema.Verde : Tema.Rojo;

            Button bGuardar = Tema.Btn(tp, "Guardar", 14, 284, 140, Tema.Verde, 30);
            Button bEnviar = Tema.Btn(tp, "Enviar ahora / ver anteriores...", 164, 284, 260, null, 30);

            bGuardar.Click += (s, e) =>
            {
                // Uses the same parser as Leer, so anything accepted here is read back the same
                // way.
                var cortes = LeerCortes(tCortes.Text);
                if (cortes == null || cortes.Count == 0)
                {
                    Tema.Error(tp.FindForm(), "Escriba las horas de corte como HH:mm separadas por punto y coma, por ejemplo 07:00; 19:00.");
                    return;
                }
                int antic;
                // Same 0 to 600 range that Leer enforces, so a saved value is never ignored on
                // read.
                if (!int.TryParse(tAntic.Text.Trim(), out antic) || antic < 0 || antic > 600)
                {
                    Tema.Error(tp.FindForm(), "La anticipación son minutos, entre 0 y 600 (por ejemplo 60).");
                    return;
                }
                // Commas are accepted as separators; each non-empty part must pass
                // Envios.CorreoValido or nothing is saved.
                var malos = tExtra.Text.Replace(',', ';').Split(';').Select(x => x.Trim()).Where(x => x != "" && !Envios.CorreoValido(x)).ToList();
                if (malos.Count > 0)
                {
                    Tema.Error(tp.FindForm(), "Estos correos no son válidos: " + string.Join(", ", malos));
                    return;
                }
                try
                {
                    // The start date is saved as a date only; earlier leaves are left out by
                    // Pendientes from then on.
                    Guardar(new Config { Activo = chk.Checked, Cortes = cortes, Anticipacion = antic, Extra = tExtra.Text.Trim(), Desde = dDesde.Value.Date });
                    Tema.Info(tp.FindForm(), "Guardado.");
                }
                catch (Exception ex)
                {
                    Tema.Error(tp.FindForm(), "No se pudo guardar: " + ex.Message);
                }
            };
            bEnviar.Click += (s, e) =>
            {
                // Opens the manual send/history form modally over this tab's window.
                using (var f = new FormReporteDescansos())
                    f.ShowDialog(tp.FindForm());
            };
        }
    }
}
