using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Vista única por trabajador. Consolida, sin duplicar los datos de origen, todo lo que existe de
    /// una persona en el sistema: la consulta como médico (tabla Historial de CALNEVEX), la ficha
    /// periódica y el informe de brigadista, los eventos SST y sus seguimientos, las derivaciones
    /// y los documentos PDF.
    ///
    /// La cédula es la clave con la que se cruza cada origen.
    /// </summary>
    public static class Expediente
    {
        public static readonly string[] Tablas = new string[]{ "Historial", "Nomina", "Fichas", "Brigadistas", "Eventos", "EventoSeguimientos",
            "Casos", "GrupoPrioritario", "HtaPacientes", "HtaSeguimiento", "Derivaciones", "Agenda", "OrdenesSalida" };

        /// <summary>Hoja de vida como médico: encabezado + consultas.</summary>
        public static Paciente Paciente(string ced)
        {
            Paciente p = Srv.Paciente(ced);
            if (p != null) return p;
            // Lookup order: the payroll record first, then the latest consultation, then the
            // pre-check row. If none exist, a placeholder is built so the view always gets a
            // non-null patient.
            Registro cita = Consultas(ced).FirstOrDefault();
            if (cita != null) return Srv.PacienteDeCita(cita);
            Registro pc = Srv.PreChequeoDe(ced);
            return new Paciente{ Cedula = Txt.Cedula(ced),
                Nombre = pc != null ? pc["COLABORADOR"] : "(no registrado en la nómina)",
                Puesto = pc != null ? pc["PUESTO_APLICA"] : "" };
        }

        public static List<Registro> Consultas(string ced)
        {
            ced = Txt.Cedula(ced);
            // Newest first, by date and then by time. Callers that use FirstOrDefault rely on this
            // to get the latest consultation.
            return Db.T("Historial").Filas.Values
                .Where(r => Txt.Cedula(r["CÉDULA"]) == ced)
                .OrderByDescending(r => r.Fecha("FECHA"))
                .ThenByDescending(r => Seg.Hora(r["HORA"]))
                .ToList();
        }

        // Fichas periódicas y de brigadista ………

        public static List<Registro> Fichas(string ced)
        {
            ced = Txt.Cedula(ced);
            return Db.T("Fichas").Filas.Values
                .Where(r => Txt.Cedula(r["datos_cedula"]) == ced)
                .OrderByDescending(r => r.Fecha("motivo_fecha_atencion"))
                .ToList();
        }

        public static List<Registro> Brigadistas(string ced)
        {
            ced = Txt.Cedula(ced);
            return Db.T("Brigadistas").Filas.Values
                .Where(r => Txt.Cedula(r["datos_cedula"]) == ced)
                .OrderByDescending(r => r.Fecha("motivo_fecha_atencion"))
                .ToList();
        }

        /// <summary>Tipo del examen ocupacional marcado. Vacío si no se encontró.</summary>
        public static string TipoFicha(Registro f)
        {
            // The first marked box wins, checked in this fixed order, so a form with two boxes
            // marked reports the earlier one.
            foreach (string t in new[]{"INGRESO","PERIODICO","REINTEGRO","RETIRO"})
                if (Txt.Norm(f["motivo_tipo_evaluacion_" + t.ToLowerInvariant()]) == "X") return t;
            // plantillas antiguas: el tipo está en la clave ("123-SSO10-PERIODICO")
            string[] p = f.Clave.Split('-');
            // Fallback reads the last dash-separated part of the key, so "123-SSO10-PERIODICO"
            // gives "PERIODICO". A key with fewer than three parts gives "".
            return p.Length >= 3 ? p[p.Length - 1] : "";
        }

        public static string AptitudFicha(Registro f)
        {
            // Checked from most to least restrictive, so if several boxes are marked the strictest
            // verdict is reported.
            if (Txt.Norm(f["aptitud_no_apto"])            == "X") return "NO APTO";
            if (Txt.Norm(f["aptitud_apto_limitaciones"])  == "X") return "APTO CON LIMITACIONES";
            if (Txt.Norm(f["aptitud_apto_observacion"])   == "X") return "APTO EN OBSERVACIÓN";
            if (Txt.Norm(f["aptitud_apto"])               == "X") return "APTO";
            return "";
        }

        public static string AptitudBrigadista(Registro f)
        {
            // Same precedence as AptitudFicha: a "no apto" mark overrides any apto mark.
            if (Txt.Norm(f["brigada_no_apto"])            == "X") return "NO APTO";
            if (Txt.Norm(f["brigada_apto_limitaciones"])  == "X") return "APTO CON LIMITACIONES";
            if (Txt.Norm(f["brigada_apto"])               == "X") return "APTO";
            return "";
        }

        public static string TipoBrigadista(Registro f)
        {
            // Special works takes precedence over the brigade type. With nothing marked, the
            // generic label is returned.
            if (Txt.Norm(f["motivo_trabajos_especiales"]) == "X") return "TRABAJOS ESPECIALES";
            if (Txt.Norm(f["brigada_tipo_emergencias"])   == "X") return "BRIGADA DE EMERGENCIAS";
            if (Txt.Norm(f["brigada_tipo_primeros_auxilios"]) == "X") return "BRIGADA DE PRIMEROS AUXILIOS";
            return "BRIGADISTA";
        }

        // Diagnósticos …………………………………………………………………………

        /// <summary>Un diagnóstico visto a través de todos los orígenes.</summary>
        public class Dx
        {
            public int Veces;
            public string Cie = "", Desc = "", Fuentes = "";
            /// <summary>
            /// Sentinels: Primera stays MaxValue and Ultima stays MinValue when no dated occurrence
            /// was seen.
            /// </summary>
            public DateTime Primera = DateTime.MaxValue, Ultima = DateTime.MinValue;
        }

        /// <summary>
        /// Agrupa los diagnósticos que fueron vistos DE VERDAD: consultas atendidas, fichas y
        /// eventos. Son un resumen, no la sustitución del CIE10 oficial.
        /// </summary>
        public static List<Dx> Diagnosticos(string ced)
        {
            Dictionary<string, Dx> res = new Dictionary<string,Dx>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, HashSet<string>> fuentes = new Dictionary<string,HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            Action<string,string,DateTime,string> add = (cie, desc, f, fuente) =>
            {
                cie = (cie ?? "").Trim().ToUpperInvariant(); desc = (desc ?? "").Trim();
                if (cie == "" && desc == "") return;
                // el "NO ENCONTRADO" del explorador no es un código, es la ausencia de uno: se agrupa
                // por la descripción
                if (cie == "NO ENCONTRADO") cie = "";
                // Grouping key is the CIE code when present, otherwise the normalized description.
                // The same code written in different case merges because the dictionaries ignore
                // case.
                string k = cie != "" ? cie : Txt.Norm(desc);
                Dx d;
                // fuentes gets its set at the same moment as res, so every key in res has a source
                // set when Fuentes is built.
                if (!res.TryGetValue(k, out d)){ d = new Dx{ Cie = cie, Desc = desc }; res[k] = d; fuentes[k] = new HashSet<string>(); }
                d.Veces++;
                fuentes[k].Add(fuente);
                // Undated occurrences still count in Veces but never move Primera or Ultima. Only
                // the most recent dated, non-empty description replaces Desc.
                if (d.Desc == "") d.Desc = desc;
                if (Seg.HayFecha(f)){ if (f < d.Primera) d.Primera = f; if (f > d.Ultima){ d.Ultima = f; if (desc != "") d.Desc = desc; } }
            };

            foreach (Registro c in Consultas(ced))
                if (Txt.Norm(c["STATUS"]) == "ATENDIDO")
                    add(c["CÓDIGO CIE-10"], c["DIAGNÓSTICO / DESCRIPCIÓN"], c.Fecha("FECHA"), "Consulta");

            foreach (Registro f in Fichas(ced))
            {
                // A form has eight diagnosis slots. Empty slots are dropped by add because both
                // code and text are blank.
                for (int i = 1; i <= 8; i++)
                    add(f["diag_cie10_dx" + i], f["diag_desc_dx" + i], f.Fecha("motivo_fecha_atencion"), "Ficha " + TipoFicha(f));
            }

            foreach (Registro ev in Eventos(ced))
            {
                // en eventos el diagnóstico viene en texto libre, a veces con el CIE delante
                // ("A08.4 - Enteritis viral no especificada")
                var m = System.Text.RegularExpressions.Regex.Match(ev["Diagnóstico"].Trim(), @"^([A-Z]\d{2}(\.[0-9A-Z]{1,2})?)\s*[:\-–]?\s*(.*)$");
                // The match is case-sensitive and expects an uppercase letter, so a lowercase code
                // falls to the text-only branch.
                if (m.Success) add(m.Groups[1].Value, m.Groups[3].Value, ev.Fecha("Fecha del evento"), "Accidente/SST");
                else add("", ev["Diagnóstico"], ev.Fecha("Fecha del evento"), "Accidente/SST");
            }

            foreach (var kv in res)
                kv.Value.Fuentes = string.Join(", ", fuentes[kv.Key].OrderBy(x => x));

            // Most frequent diagnosis first. Ties go to the one seen most recently.
            return res.Values.OrderByDescending(d => d.Veces).ThenByDescending(d => d.Ultima).ToList();
        }

        // Eventos SST / accidentalidad ………………………………………………………

        public static List<Registro> Eventos(string ced)
        {
            ced = Txt.Cedula(ced);
            return Db.T("Eventos").Filas.Values
                .Where(r => Txt.Cedula(r["Cédula"]) == ced)
                .OrderByDescending(r => r.Fecha("Fecha del evento"))
                .ToList();
        }

        public static List<Registro> SeguimientosEvento(string idEvento)
        {
            return Db.T("EventoSeguimientos").Filas.Values
                .Where(r => r["ID_Evento"] == idEvento)
                .OrderBy(r => r.Fecha("Fecha Seguimiento"))
                .ToList();
        }

        // Derivaciones ……………………………………………………………………………

        public static List<Registro> Derivaciones(string ced)
        {
            ced = Txt.Cedula(ced);
            return Seg.Derivaciones.Where(r => Txt.Cedula(r["CEDULA"]) == ced)
                .OrderByDescending(r => r.Fecha("FECHA_SOLICITUD")).ToList();
        }

        // Expediente digital: los PDF que los médicos generaron al atender ………

        public static List<FileInfo> Documentos(string ced)
        {
            ced = Txt.Cedula(ced);
            List<FileInfo> r = new List<FileInfo>();
            // An empty cédula or a missing folder yields an empty list rather than an exception.
            if (ced == "" || !Directory.Exists(Cfg.CarpetaDocs)) return r;
            foreach (string f in Directory.EnumerateFiles(Cfg.CarpetaDocs, ced + "*.pdf", SearchOption.AllDirectories))
            {
                string n = Path.GetFileNameWithoutExtension(f);
                if (n.Length > ced.Length && char.IsLetterOrDigit(n[ced.Length])) continue;
                try{ r.Add(new FileInfo(f)); }catch{}
            }
            return r.OrderByDescending(f => f.LastWriteTime).ToList();
        }

        /// <summary>Carpeta categoría del documento ("Certificado de apto médico", "Órdenes de salida"…)</summary>
        public static string Categoria(FileInfo f)
        {
            DirectoryInfo d = f.Directory;
            DateTime _;
            // Documents may sit in a date subfolder named yyyy-MM-dd. It is skipped so the
            // category is the folder above it.
            if (d != null && DateTime.TryParseExact(d.Name, "yyyy-MM-dd", null, DateTimeStyles.None, out _)) d = d.Parent;
            // Files directly in the root "Documentos" folder have no category.
            return d == null || string.Equals(d.Name, "Documentos", StringComparison.OrdinalIgnoreCase) ? "" : d.Name;
        }

        public static string NombreLegible(FileInfo f, string ced)
        {
            string n = Path.GetFileNameWithoutExtension(f.Name);
            // Strips the cédula prefix and underscore, so "123_Orden_salida" becomes "Orden
            // salida".
            if (n.StartsWith(ced + "_")) n = n.Substring(ced.Length + 1);
            return n.Replace('_', ' ');
        }

        // Estado actual: lo que vigila y lo que está pendiente ………………………

        /// <summary>Estado actual del trabajador: vigencia, restricciones, reposo y próxima cita.</summary>
        public class Estado
        {
            public Seg.FilaVig Femo;
            public List<string> Restricciones = new List<string>();
            public Registro ProximaCita;
            public List<string> Prioritario = new List<string>();
            public string Hta = "";
            public DateTime ReposoHasta = DateTime.MinValue;
            public string ReposoDx = "";
        }

        /// <summary>
        /// Responde a la pregunta de mayor uso: ¿está apto? Mira el reposo vigente de las consultas
        /// y de los casos, las restricciones activas, el grupo prioritario, el control de presión
        /// arterial, la vigencia del examen ocupacional y cuándo le toca la próxima cita.
        /// </summary>
        public static Estado EstadoActual(string ced)
        {
            ced = Txt.Cedula(ced);
            DateTime hoy = DateTime.Today;
            Estado e = new Estado();

            List<Registro> consultas = Consultas(ced);
            // el reposo está en la consulta (¿REPOSO? + FIN REPOSO)
            foreach (Registro c in consultas.Where(h => Txt.Norm(h["¿REPOSO?"]) == "SI"))
            {
                DateTime hasta = c.Fecha("FIN REPOSO");
                // Only leave ending today or later counts. Across consultations and cases, the
                // latest end date wins and its diagnosis is shown.
                if (hasta.Date >= hoy && hasta > e.ReposoHasta){ e.ReposoHasta = hasta; e.ReposoDx = c["DIAGNÓSTICO / DESCRIPCIÓN"]; }
            }

            // Casos abiertos: el reposo se combina con el de la consulta quedándose con el más largo.
            foreach (Registro c in Casos.Todos.Where(c => Txt.Cedula(c["CEDULA"]) == ced && c["ESTADO"] == "ABIERTO"))
            {
                DateTime hasta = c.Fecha("FECHA_FIN"), prox = c.Fecha("PROXIMA_VALORACION");
                if (c["TIPO"] == "REPOSO")
                {
                    if (hasta.Date >= hoy && hasta > e.ReposoHasta) { e.ReposoHasta = hasta; e.ReposoDx = c["DIAGNOSTICO"]; }
                }
                else
                {
                    // Long details are cut to 140 characters plus "..." to keep the status list
                    // short.
                    string det = c["DETALLE"]; if (det.Length > 140) det = det.Substring(0,140)+"...";
                    e.Restricciones.Add(det + (Seg.HayFecha(hasta) ? " (hasta "+Seg.F(hasta)+")" : "")
                        + (Seg.HayFecha(prox) ? " · valoración "+Seg.F(prox) : ""));
                }
            }
            // Consultations that already spawned a case are skipped below, so the same restriction
            // is not listed twice.
            HashSet<string> conCaso = new HashSet<string>(Casos.Todos.Where(c => c["ORIGEN"] == "CONSULTA").Select(c => c["ORIGEN_CLAVE"]));
            foreach (Registro c in Consultas(ced).Where(h =>
                Txt.Norm(h["¿REUBICACIÓN / INDICACIÓN?"]) == "SI" && h.Fecha("DURACIÓN INDICACIÓN").Date >= hoy && !conCaso.Contains(h.Clave)))
            {
                // Line breaks are flattened into " · " so each restriction fits on one line.
                string txt = c["INDICACIONES MÉDICAS"].Replace("\r","").Replace("\n"," · ");
                if (txt.Length > 140) txt = txt.Substring(0,140) + "...";
                e.Restricciones.Add(txt + " (hasta " + Seg.F(c.Fecha("DURACIÓN INDICACIÓN")) + ")");
            }

            foreach (Registro g in Db.T("GrupoPrioritario").Filas.Values.Where(g => Txt.Cedula(g["CEDULA"]) == ced && Txt.Norm(g["ESTADO"]) != "CERRADO"))
                e.Prioritario.Add(g["CONDICION"] + (g["DETALLE"] != "" ? " ("+g["DETALLE"]+")" : ""));

            // HtaPacientes is keyed by cédula. Being enrolled is enough to show the line, even
            // with no readings.
            if (Db.T("HtaPacientes").Filas.Keys.Any(k => Txt.Cedula(k) == ced))
            {
                Seg.Resumen r = Seg.Resumir(Seg.Tomas(ced));
                // With readings it reads like "5 tomas, promedio 130/85 mmHg". Without readings
                // the suffix is omitted.
                e.Hta = "En control de presión arterial (R03.0)" + (r.N > 0 ? ": " + r.N + " tomas, promedio " + r.Sys.ToString("0") + "/" + r.Dias.ToString("0") + " mmHg" : "");
            }

            Registro ficha = Fichas(ced).FirstOrDefault();
            Registro nom = Srv.FilaNomina(ced);
            // Validity is computed from the newest periodic form only (Fichas is sorted newest
            // first). ficha may be null.
            e.Femo = Seg.CalcularVigencia(new Seg.FilaVig{ Cedula = ced, Nombre = nom != null ? nom["NOMBRE COMPLETO"] : "" }, ficha, hoy);
            e.ProximaCita = Agenda.Proxima(ced);
            return e;
        }
    }

    /// <summary>
    /// Anulación de consulta. No se borra el registro: la receta se anula, el certificado emitido
    /// deja de ser válido (y el QR responde que fue anulado), los casos se anulan, las citas
    /// pendientes se cancelan, y se deja trazo.
    /// </summary>
    public static class Anulaciones
    {
        public const string ANULADA = "ANULADA";

        public static bool Anulada(Registro h) { return h != null && Txt.Norm(h["STATUS"]) == ANULADA; }

        /// <summary>
        /// Without a session user, the database user name is recorded instead.
        /// </summary>
        private static string Ini() { return Sesion.Usuario == null ? Db.Usuario : Sesion.Usuario.Iniciales; }
        private static string Linea(string texto) { return DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " " + Ini() + ": " + texto; }

        // ------------------------------------------------------------------ permisos
        //
        // Puede anular un administrador o el médico que atendió la consulta.

        public static bool PuedeAnular(Registro h, Persona p)
        {
            if (p == null) return false;
            // Initials compare case-insensitively and ignore surrounding spaces in the MÉDICO
            // field.
            return Usuarios.EsAdmin(p) ||
                   string.Equals((h["MÉDICO"] ?? "").Trim(), p.Iniciales,
                                 StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------------ anular

        /// <summary>Anula una consulta. Relee la fila vigente del historial (o usa la recibida si no
        /// está) y le pone el status.</summary>
        public static string Anular(Registro consulta, string motivo)
        {
            // Sync first so the voided check and the related cases and appointments reflect the
            // latest shared state.
            Db.Sincronizar("Historial", "Casos", "Agenda", "Anulaciones");
            Farmacia.Sincronizar();
            // Work on a copy of the current row, falling back to the row passed in. The cached row
            // changes only through Db.Guardar.
            Registro h = Db.T("Historial").Filas.TryGetValue(consulta.Clave, out h) ? h.Copia() : consulta.Copia();
            // Voiding twice is refused, which keeps the prescription stock from being returned
            // twice.
            if (Anulada(h)) throw new Exception("La consulta ya está anulada.");
            List<string> hechos = new List<string>();

            // Receta de esa consulta: se devuelve el material; la receta queda, anulada.
            Registro receta = Farmacia.T("FarRecetas").Filas.Values.FirstOrDefault(r => r["ID_CONSULTA"] == h.Clave && r["ESTADO"] != ANULADA);
            if (receta != null)
            {
                Farmacia.AnularReceta(receta, "consulta anulada: " + motivo);
                hechos.Add("receta " + receta.Clave + " anulada (medicamentos devueltos a farmacia)");
            }

            // The audit row is keyed by the consultation key and saved before the status change.
            // It keeps the previous status.
            Registro a = Db.T("Anulaciones").Nuevo(h.Clave);
            a.Set("FECHA", DateTime.Now);
            a.Set("CEDULA", Txt.Cedula(h["CÉDULA"]));
            a.Set("PACIENTE", h["COLABORADOR"]);
            a.Set("TIPO_ATENCION", h["TIPO DE ATENCIÓN"]);
            a.Set("FECHA_CONSULTA", h.Fecha("FECHA"));
            a.Set("STATUS_ANTERIOR", h["STATUS"]);
            a.Set("MOTIVO", motivo);
            a.Set("USUARIO", Ini());
            a.Set("RECETA", receta != null ? receta.Clave : "");
            Db.Guardar(a, false);

            // El certificado deja de ser válido: el QR lo responde.
            try{ int v = Verificacion.AnularDe(h.Clave, motivo); if (v > 0) hechos.Add(v + " documento(s) con QR marcados como anulados"); }
            catch (Exception ex){ throw new Exception("No se pudieron marcar como anulados los documentos con QR; la consulta no se anuló: " + ex.Message, ex); }

            // Status is set only after the audit row and the QR marking, so the consultation is
            // never shown voided without its trace.
            h.Set("STATUS", ANULADA);
            Db.Guardar(h, false);

            // El reposo que acompañaba la consulta ya no rige: se quita del evento.
            try{ Db.Sincronizar("ReposoEvento"); }catch{}
            string ev = ReposoEvento.EventoDe(h.Clave);
            // An empty event id means the consultation carried no leave into an event.
            if (ev != "") { ReposoEvento.AlAnular(h.Clave); hechos.Add("reposo quitado del evento " + ev); }

            // Casos de esa consulta: anular reposo/restricción nacidos de ella. El vínculo es la
            // clave del caso (CASO-REP-<idconsulta>). No se borra: queda trazo.
            foreach (string pre in new[]{ "CASO-REP-", "CASO-RES-" })
            {
                // Cases born from a consultation have keys of the form prefix plus the
                // consultation key. Missing ones are simply skipped.
                Registro caso;
                if (!Db.T("Casos").Filas.TryGetValue(pre + h.Clave, out caso)) continue;
                caso = caso.Copia();
                caso.Set("ESTADO", "ANULADO");
                string bit = caso["BITACORA"];
                // The log is appended with " | ", keeping earlier entries, and the case is marked
                // ANULADO rather than deleted.
                caso.Set("BITACORA", (bit == "" ? "" : bit + " | ") + Linea("Consulta anulada: " + motivo));
                Db.Guardar(caso, false);
                hechos.Add("caso " + (pre + h.Clave) + " anulado");
            }

            // Citas pendientes que nacieron de esa consulta: se cancelan.
            foreach (Registro c in Agenda.Todas.Where(x => x["ORIGEN"] == "CONSULTA" && x["ORIGEN_CLAVE"] == h.Clave && x["ESTADO"] == "PENDIENTE").ToList())
            {
                // The list is materialized first because CambiarEstado may change the collection
                // being filtered.
                Agenda.CambiarEstado(c, "CANCELADA", "consulta anulada");
                hechos.Add("cita del " + Seg.F(c.Fecha("FECHA")) + " cancelada");
            }

            // Returns "" when nothing besides the consultation itself was undone. Otherwise it
            // returns one bullet per action.
            return hechos.Count == 0 ? "" : string.Join("\n", hechos.Select(x => "• " + x));
        }
    }
}
