/*
 * Manages follow-up cases for collaborators in the "Casos" table. It creates or refreshes cases
 * from consultation records and occupational files, rebuilds missing ones from the source tables,
 * records assessment outcomes and builds a prioritized worklist. Case keys are the source key with
 * a prefix (CASO-REP-, CASO-RES-, CASO-FIC-), so repeated creation for the same source rewrites
 * the same row. Writers call Db.Sincronizar first, edit a Copia of any stored row or a fresh Base
 * row in state ABIERTO, then pass it to Db.Guardar. DateTime.MinValue serves as "no date"
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // GESTIÓN DE CASOS
    // Caso = un reposo, restricción o indicación que necesita valoración periódica.
    public static class Casos
    {
        public const string REPOSO = "REPOSO";
        public const string RESTRICCION = "RESTRICCION";
        /// <summary>
        /// ABIERTO and ALTA are the only ESTADO values written here; Lista also skips rows whose
        /// ESTADO is "ANULADO".
        /// </summary>
        public const string ABIERTO = "ABIERTO", ALTA = "ALTA";
        /// <summary>
        /// RegistrarValoracion closes a case when the result starts with "ALTA", which the first
        /// two entries do. Among the "CONTINÚA" entries, only those containing PRÓRROGA or NUEVAS
        /// RESTRICCIONES also move FECHA_FIN.
        /// </summary>
        public static readonly string[] Resultados = { "ALTA - REINTEGRO NORMAL",
            "ALTA - CON RESTRICCIONES PERMANENTES", "CONTINÚA - NUEVO CONTROL",
            "CONTINÚA - PRÓRROGA DE REPOSO", "CONTINÚA - NUEVAS RESTRICCIONES" };
        static Tabla T { get { return Db.T("Casos"); } }
        public static IEnumerable<Registro> Todos { get { return T.Filas.Values; } }

        /// <summary>
        /// New row under the given key with a normalized cedula. Collaborator name, company, area
        /// and position are copied only when the patient lookup returns non-null; otherwise they
        /// stay unset.
        /// </summary>
        static Registro Base(string clave, string ced, string tipo, string origen, string origenClave)
        {
            Registro r = T.Nuevo(clave);
            Paciente p = Srv.Paciente(ced);
            r.Set("CEDULA", Txt.Cedula(ced)); r.Set("TIPO", tipo); r.Set("ORIGEN", origen);
            r.Set("ORIGEN_CLAVE", origenClave); r.Set("ESTADO", ABIERTO);
            if (p != null) { r.Set("COLABORADOR", p.Nombre); r.Set("EMPRESA", p.Empresa);
                r.Set("AREA", p.Area); r.Set("PUESTO", p.Puesto); }
            return r;
        }
        static void Anotar(Registro r, string texto)
        {
            // Each entry is stamped with the current time and the session user's initials, which
            // are left empty when no user is logged in.
            string nota = DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " " + (Sesion.Usuario != null ? Sesion.Usuario.Iniciales : "") + ": " + texto;
            // The first note is stored alone, and later notes are appended after " | ", e.g. "A"
            // then "A | B".
            string b = r["BITACORA"]; r.Set("BITACORA", b == "" ? nota : b + " | " + nota);
        }

        // ---------------- CREACIÓN ----------------
        // Consulta: SOLO reposo e indicaciones/restricciones generan caso.
        // Diagnóstico / tratamiento / exámenes NO generan casos.
        public static void DesdeConsulta(Registro h, DateTime proximaReintegro, DateTime proximaRestriccion)
        {
            Db.Sincronizar("Casos");
            string ced = Txt.Cedula(h["CÉDULA"]);
            // With code "J06.9" and description "Faringitis" this gives "J06.9 Faringitis". An
            // empty code or "No encontrado" leaves only the description.
            string dx = (h["CÓDIGO CIE-10"] != "" && h["CÓDIGO CIE-10"] != "No encontrado" ? h["CÓDIGO CIE-10"] + " " : "") + h["DIAGNÓSTICO / DESCRIPCIÓN"];
            string med = Cat.NombreDe(h["MÉDICO"]);

            if (Txt.Norm(h["¿REPOSO?"]) == "SI")
            {
                // An existing case is copied, so fields not overwritten below, such as ESTADO,
                // RESULTADO and BITACORA, keep their stored values.
                Registro ex; Registro r = T.Filas.TryGetValue("CASO-REP-" + h.Clave, out ex) ? ex.Copia() : Base("CASO-REP-" + h.Clave, ced, REPOSO, "CONSULTA", h.Clave);
                r.Set("FECHA_INICIO", h.Fecha("INICIO REPOSO")); r.Set("FECHA_FIN", h.Fecha("FIN REPOSO"));
                r.Set("DETALLE", "Reposo " + h["TIPO REPOSO"] + " por " + h.Num("DÍAS REPOSO") + " día(s)");
                r.Set("DIAGNOSTICO", dx); r.Set("MEDICO", med);
                // Without an explicit date, the next assessment is the day after the rest ends:
                // FIN REPOSO on day 10 gives day 11.
                r.Set("PROXIMA_VALORACION", Seg.HayFecha(proximaReintegro) ? proximaReintegro.Date : h.Fecha("FIN REPOSO").AddDays(1));
                // The creation note is written once, so refreshing the case from an edited
                // consultation adds no duplicate entry.
                if (ex == null) Anotar(r, "Reposo registrado en la consulta");
                Db.Guardar(r, false);
            }
            if (Txt.Norm(h["¿REUBICACIÓN / INDICACIÓN?"]) == "SI")
            {
                Registro ex; Registro r = T.Filas.TryGetValue("CASO-RES-" + h.Clave, out ex) ? ex.Copia() : Base("CASO-RES-" + h.Clave, ced, RESTRICCION, "CONSULTA", h.Clave);
                r.Set("FECHA_INICIO", h.Fecha("FECHA")); r.Set("FECHA_FIN", h.Fecha("DURACIÓN INDICACIÓN"));
                // Multi-line indications are flattened: carriage returns are dropped and each line
                // break becomes " | ".
                r.Set("DETALLE", h["INDICACIONES MÉDICAS"].Replace("\r", "").Replace("\n", " | "));
                r.Set("DIAGNOSTICO", dx); r.Set("MEDICO", med);
                DateTime vence = Seg.HayFecha(proximaRestriccion) ? proximaRestriccion : h.Fecha("DURACIÓN INDICACIÓN");
                // Unlike rest, there is no fallback here. Without either date, PROXIMA_VALORACION
                // keeps its previous value or stays empty, and Lista then reports "SIN FECHA DE
                // VALORACIÓN".
                if (Seg.HayFecha(vence)) r.Set("PROXIMA_VALORACION", vence.Date);
                if (ex == null) Anotar(r, "Indicaciones / restricciones registradas en la consulta");
                Db.Guardar(r, false);
            }
        }

        // Ficha ocupacional
        public static void DesdeFicha(string id, string ced, DateTime fecha, string aptitud, string observacion, string limitacion, DateTime proxima, string medico)
        {
            Db.Sincronizar("Casos");
            ced = Txt.Cedula(ced);
            // Only these two aptitudes open or refresh a case. "APTO" closes cases, and any other
            // value does nothing.
            if (aptitud == "APTO EN OBSERVACIÓN" || aptitud == "APTO CON LIMITACIONES")
            {
                Registro ex; Registro r = T.Filas.TryGetValue("CASO-FIC-" + id, out ex) ? ex.Copia() : Base("CASO-FIC-" + id, ced, RESTRICCION, "FICHA", id);
                r.Set("FECHA_INICIO", fecha.Date);
                r.Set("DETALLE", aptitud + (limitacion != "" ? ": " + limitacion : "") + (observacion != "" ? " | Obs.: " + observacion : ""));
                r.Set("MEDICO", medico);
                // Both the next assessment and the end date are set to the same day. Without a
                // date, neither field is changed.
                if (Seg.HayFecha(proxima)) { r.Set("PROXIMA_VALORACION", proxima.Date); r.Set("FECHA_FIN", proxima.Date); }
                if (ex == null) Anotar(r, "Ficha ocupacional " + id);
                Db.Guardar(r, false);
                return;
            }
            // Aptitud limpia: cierra los casos de restricción abiertos del colaborador
            if (aptitud == "APTO")
            {
                // Only open cases that came from an earlier file of the same collaborator are
                // closed. Restriction cases from consultations are left alone, as is the case
                // keyed to this same file.
                foreach (Registro r in Todos.Where(x => Txt.Cedula(x["CEDULA"]) == ced && x["ORIGEN"] == "FICHA" && x["ESTADO"] == ABIERTO && x["ORIGEN_CLAVE"] != id && x.Fecha("FECHA_INICIO") < fecha).ToList())
                {
                    Registro n = r.Copia(); n.Set("ESTADO", ALTA); n.Set("FECHA_ALTA", fecha.Date); n.Set("ULTIMA_VALORACION", fecha.Date);
                    n.Set("RESULTADO", "ALTA - REINTEGRO NORMAL"); Anotar(n, "Alta automática: ficha " + id + " con aptitud APTO"); Db.Guardar(n, false);
                }
            }
        }

        // Reconstruye los casos que faltan desde los registros de origen (reparación e importación)
        public static int CompletarDesdeOrigenes()
        {
            // Historial, Fichas and Nomina are read below, so they are synchronized together with
            // Casos.
            Db.Sincronizar("Casos", "Historial", "Fichas", "Nomina");
            int n = 0;
            // Casos antiguos no se reconstruyen: reposos vencidos hace más de 90 días no son alertas vigentes
            foreach (Registro h in Db.T("Historial").Filas.Values.Where(x => !Anulaciones.Anulada(x)).ToList())
            {
                // Each flag is true only when the consultation asks for that kind of case and no
                // case with its key exists yet.
                bool esRep = Txt.Norm(h["¿REPOSO?"]) == "SI" && !T.Filas.ContainsKey("CASO-REP-" + h.Clave);
                bool esRes = Txt.Norm(h["¿REUBICACIÓN / INDICACIÓN?"]) == "SI" && !T.Filas.ContainsKey("CASO-RES-" + h.Clave);
                if (esRep || esRes)
                {
                    DateTime refFecha = esRep ? h.Fecha("FIN REPOSO") : h.Fecha("DURACIÓN INDICACIÓN");
                    // The rest end date is used when a rest case is missing, otherwise the
                    // indication date. Dates older than 90 days are skipped strictly, so a date 91
                    // days ago is skipped and one 90 days ago is rebuilt. Records without a date
                    // are always rebuilt.
                    if (Seg.HayFecha(refFecha) && refFecha < DateTime.Today.AddDays(-90)) continue;
                    // DesdeConsulta receives a copy whose flag is cleared for any case already
                    // present, so existing cases are left untouched. n counts
                    // consultations processed, not cases created.
                    Registro hc = h.Copia();
                    if (!esRep) hc.Set("¿REPOSO?", "NO");
                    if (!esRes) hc.Set("¿REUBICACIÓN / INDICACIÓN?", "NO");
                    // No explicit next dates are passed, so DesdeConsulta uses the dates stored in
                    // the consultation itself.
                    DesdeConsulta(hc, DateTime.MinValue, DateTime.MinValue); n++;
                }
            }
            // Only the latest file per collaborator, by attention date, is considered, and blank
            // cedulas are dropped. On a tie, the first in table order wins because the sort is
            // stable.
            var porCed = Db.T("Fichas").Filas.Values.GroupBy(f => Txt.Cedula(f["datos_cedula"])).Where(g => g.Key != "").Select(g => g.OrderByDescending(f => f.Fecha("motivo_fecha_atencion")).First()).ToList();
            foreach (Registro f in porCed)
                if (!T.Filas.ContainsKey("CASO-FIC-" + f.Clave))
                {
                    // A "no apto" mark yields no aptitude. Otherwise limitations win over
                    // observation, so a file with both marked gives "APTO CON LIMITACIONES".
                    string apt = Txt.Norm(f["aptitud_no_apto"]) == "X" ? "" : Txt.Norm(f["aptitud_apto_limitaciones"]) == "X" ? "APTO CON LIMITACIONES" : Txt.Norm(f["aptitud_apto_observacion"]) == "X" ? "APTO EN OBSERVACIÓN" : "";
                    // Exit (retiro) evaluations never produce a case.
                    if (apt != "" && Txt.Norm(f["motivo_tipo_evaluacion_retiro"]) != "X")
                    {
                        Registro nom = Srv.FilaNomina(f["datos_cedula"]);
                        // Only collaborators found in the payroll who are not marked INACTIVO get
                        // a rebuilt file case.
                        if (nom != null && Txt.Norm(nom["ESTADO"]) != "INACTIVO")
                        { DesdeFicha(f.Clave, f["datos_cedula"], f.Fecha("motivo_fecha_atencion"), apt, f["aptitud_observacion"], f["aptitud_limitacion"], DateTime.MinValue, f["prof_nombres_apellidos"]); n++; }
                    }
                }
            return n;
        }

        // ---------------- RESULTADO DE VALORACIÓN ----------------
        public static void RegistrarValoracion(Registro caso, DateTime fecha, string resultado, DateTime nuevaFecha, string obs)
        {
            Db.Sincronizar("Casos");
            // The stored version is preferred over the caller's copy, which may be stale. If the
            // key is not in the table, the caller's record is copied instead.
            Registro ex; Registro r = T.Filas.TryGetValue(caso.Clave, out ex) ? ex.Copia() : caso.Copia();
            r.Set("ULTIMA_VALORACION", fecha.Date);
            r.Set("RESULTADO", resultado);
            // On discharge, the next assessment is cleared with an empty value so the case no
            // longer appears as due.
            if (resultado.StartsWith(ALTA))
            { r.Set("ESTADO", ALTA); r.Set("FECHA_ALTA", fecha.Date); r.Set("PROXIMA_VALORACION", ""); }
            else
            {
                r.Set("ESTADO", ABIERTO);
                // Un caso continúa en un ÚNICO proceso: la nueva fecha reemplaza a la anterior
                // (prórroga/nueva restricción cierran la valoración previa). Así el caso deja de
                // vencer y la alerta ya no reaparece.
                if (Seg.HayFecha(nuevaFecha))
                {
                    r.Set("PROXIMA_VALORACION", nuevaFecha.Date);
                    // For a rest, FECHA_FIN is the day before the new control, so Lista's
                    // reintegration date (FECHA_FIN + 1) falls on the control: control on day 20
                    // gives FECHA_FIN 19. A restriction simply ends on the control day.
                    if (resultado.Contains("PRÓRROGA") || resultado.Contains("NUEVAS RESTRICCIONES"))
                        r.Set("FECHA_FIN", nuevaFecha.Date.AddDays(r["TIPO"] == REPOSO ? -1 : 0));
                }
            }
            // An empty observation keeps any previous OBSERVACIONES.
            if (obs != "") r.Set("OBSERVACIONES", obs);
            // The next control date is logged only for non-discharge results that have a date.
            Anotar(r, "Valoración " + fecha.ToString("dd/MM/yyyy") + ": " + resultado + (Seg.HayFecha(nuevaFecha) && !resultado.StartsWith(ALTA) ? " (próximo control " + nuevaFecha.ToString("dd/MM/yyyy") + ")" : "") + (obs != "" ? " - " + obs : ""));
            Db.Guardar(r, false);
        }

        // última vez que se atendió/valoró al colaborador, en cualquier registro posterior a 'desde'
        public static DateTime UltimaAtencion(string ced, DateTime desde)
        {
            ced = Txt.Cedula(ced);
            // Consultations count only when their status is ATENDIDO, while every occupational
            // file of the collaborator counts.
            IEnumerable<DateTime> h = Db.T("Historial").Filas.Values.Where(x => Txt.Cedula(x["CÉDULA"]) == ced && Txt.Norm(x["STATUS"]) == "ATENDIDO").Select(x => x.Fecha("FECHA"));
            IEnumerable<DateTime> f = Db.T("Fichas").Filas.Values.Where(x => Txt.Cedula(x["datos_cedula"]) == ced).Select(x => x.Fecha("motivo_fecha_atencion"));
            // Dates are compared by calendar day and must be strictly after 'desde'. When nothing
            // qualifies, MinValue is returned.
            List<DateTime> fechas = h.Concat(f).Where(d => d.Date > desde.Date).ToList();
            return fechas.Count > 0 ? fechas.Max() : DateTime.MinValue;
        }

        /// <summary>
        /// DiasFin and DiasValoracion are days from today and hold int.MinValue when the date is
        /// missing. Orden is the sort priority, where 0 is most urgent and 9 is discharged.
        /// </summary>
        public class Fila { public Registro R; public string Situacion = ""; public int DiasFin; public int DiasValoracion; public DateTime Reintegro; public DateTime UltimaAtencion; public int Orden; }

        public static List<Fila> Lista(string tipo, bool soloAbiertos, string cedula = null)
        {
            DateTime hoy = DateTime.Today;
            var res = new List<Fila>();
            // A null tipo or cedula means no filter on that field.
            foreach (Registro r in Todos.Where(x => x["ESTADO"] != "ANULADO" && (tipo == null || x["TIPO"] == tipo) && (!soloAbiertos || x["ESTADO"] == ABIERTO) && (cedula == null || Txt.Cedula(x["CEDULA"]) == Txt.Cedula(cedula))))
            {
                Fila f = new Fila { R = r };
                DateTime fin = r.Fecha("FECHA_FIN"), pv = r.Fecha("PROXIMA_VALORACION");
                // Only rest cases get a reintegration date, namely the day after the rest ends.
                f.Reintegro = r["TIPO"] == REPOSO && Seg.HayFecha(fin) ? fin.AddDays(1) : DateTime.MinValue;
                // Both dates are at midnight, so the cast yields whole days: an end date yesterday
                // gives -1 and today gives 0.
                f.DiasFin = Seg.HayFecha(fin) ? (int)(fin.Date - hoy).TotalDays : int.MinValue;
                f.DiasValoracion = Seg.HayFecha(pv) ? (int)(pv.Date - hoy).TotalDays : int.MinValue;
                // Scans the Historial and Fichas tables once per listed case.
                f.UltimaAtencion = UltimaAtencion(r["CEDULA"], r.Fecha("FECHA_INICIO"));
                if (r["ESTADO"] == ALTA) { f.Situacion = "ALTA " + Seg.F(r.Fecha("FECHA_ALTA")); f.Orden = 9; }
                else if (r["TIPO"] == REPOSO)
                {
                    // A rest still running, including its last day, ranks 2. After it ends, a
                    // later attendance ranks 1 ("falta registrar alta"), and none ranks 0.
                    if (f.DiasFin >= 0) { f.Situacion = f.DiasFin == 0 ? "ÚLTIMO DÍA DE REPOSO" : "EN REPOSO"; f.Orden = 2; }
                    else if (Seg.HayFecha(f.UltimaAtencion) && f.UltimaAtencion > fin) { f.Situacion = "VALORADO " + Seg.F(f.UltimaAtencion) + " - FALTA REGISTRAR ALTA"; f.Orden = 1; }
                    else { f.Situacion = "DEBIÓ REINTEGRARSE - SIN VALORACIÓN"; f.Orden = 0; }
                }
                else if (f.DiasValoracion != int.MinValue && f.DiasValoracion < 0)
                {
                    // Si hubo atención posterior a la valoración vencida, se atendió y falta registrar el resultado
                    f.Situacion = Seg.HayFecha(f.UltimaAtencion) && f.UltimaAtencion >= r.Fecha("PROXIMA_VALORACION") ? "VALORADO " + Seg.F(f.UltimaAtencion) + " - FALTA REGISTRAR RESULTADO" : "VALORACIÓN VENCIDA";
                    // An overdue restriction ranks 0 whether or not a later attendance was found;
                    // only the label differs.
                    f.Orden = 0;
                }
                else if (f.DiasValoracion != int.MinValue && f.DiasValoracion <= 7) { f.Situacion = "VALORACIÓN PRÓXIMA"; f.Orden = 1; }
                else if (f.DiasValoracion == int.MinValue) { f.Situacion = "SIN FECHA DE VALORACIÓN"; f.Orden = 3; }
                else { f.Situacion = "VIGENTE"; f.Orden = 4; }
                // For restrictions, an assessment due within 7 days (e.g. 7) ranks 1, a later one
                // (e.g. 8) ranks 4 as VIGENTE, and a missing date ranks 3.
                res.Add(f);
            }
            // Ties within a rank go to the nearest assessment, with missing dates last through the
            // 99999 placeholder, then to the collaborator name.
            return res.OrderBy(x => x.Orden).ThenBy(x => x.DiasValoracion == int.MinValue ? 99999 : x.DiasValoracion).ThenBy(x => (string)x.R["COLABORADOR"]).ToList();
        }
    }
}
