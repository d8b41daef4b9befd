/*
 * Keeps the yearly occupational health plan as PatActividades rows keyed "year-code". Proof files
 * are PatEvidencias rows that point at copies under the documents folder. Dropdown values come
 * from system catalogs, which are seeded from the default arrays while empty and fall back to
 * those arrays when nothing usable is stored. Display status, indicators and the yearly report are
 * computed from the stored rows when called, without writing back. CopiarAnio and Importar create
 * or update rows and save them in one batch through Db.GuardarVarios. Importar drives Excel by
 * late-bound COM and then attaches the linked files through Localizar and AgregarEvidencia.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Calnevex
{
    // PLAN ANUAL DE SEGURIDAD, SALUD OCUPACIONAL Y BIENESTAR.
    //
    // Este módulo toma el plan que ya lleva la empresa (Excel del PAT, hoja
    // CRONOGRAMA_MAESTRO): se le da seguimiento, se planifica el año siguiente a partir de lo
    // ejecutado y se guarda la EVIDENCIA VERIFICABLE de cada actividad.
    //
    // TABLAS
    //   PatActividades   una fila por actividad del plan (clave "año-código", ej. 2026-PS-01)
    //   PatEvidencias    los archivos que prueban la ejecución
    //
    // Los catálogos viven en los catálogos del sistema (mismo criterio que Farmacia):
    //   PAT_PROGRAMAS      "Nombre | PREFIJO"
    //   PAT_CATEGORIAS, PAT_TIPOS, PAT_RESPONSABLES, PAT_PUBLICO
    public static class Pat
    {
        /// <summary>
        /// Table names passed to Db.T and Db.Sincronizar. Evidence rows point back to activity rows
        /// by storing the activity's key in their ACTIVIDAD column.
        /// </summary>
        public const string ACTIVIDADES = "PatActividades";
        public const string EVIDENCIAS = "PatEvidencias";

        // Estados de una actividad.
        public const string PENDIENTE = "PENDIENTE";
        public const string EN_PROCESO = "EN PROCESO";
        public const string COMPLETADO = "COMPLETADO";
        public const string REPROGRAMADO = "REPROGRAMADO";
        public const string CANCELADO = "CANCELADO";
        /// <summary>
        /// CON RETRASO is never stored by this code: only EstadoVisible returns it, which is why it
        /// is left out of the Estados list below.
        /// </summary>
        public const string CON_RETRASO = "CON RETRASO";

        /// <summary>
        /// Selectable statuses, in the order offered to the user; the computed CON RETRASO is
        /// deliberately absent.
        /// </summary>
        public static readonly string[] Estados = { PENDIENTE, EN_PROCESO, COMPLETADO, REPROGRAMADO, CANCELADO };
        /// <summary>
        /// Month names indexed 0–11; MesNombre and MesNumero convert between these and the 1–12
        /// numbers stored in MES_PLAN and MES_REPROG.
        /// </summary>
        public static readonly string[] Meses = { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
                                                  "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };

        // Tipos de evidencia de ejecución.
        public static readonly string[] TiposEvidencia = {
            "VERIFICABLE", "REGISTRO DE ASISTENCIA", "FOTOGRAFÍAS", "INFORME",
            "MATERIAL / PRESENTACIÓN", "EVALUACIÓN PRE / POST TEST", "ACTA", "OTRO" };

        // Los seis programas del plan y su prefijo para numerar actividades (PS-01, AD-02...).
        public static readonly string[][] ProgramasDefecto = {
            new[] { "Programa de Prevención de Riesgos Psicosociales", "PS" },
            new[] { "Programa de Prevención de Alcohol Y Drogas", "AD" },
            new[] { "Programa de Prevención de VIH/SIDA", "VIH" },
            new[] { "Programa de Salud Sexual Y Reproductiva", "SSR" },
            new[] { "Espacio 100% Libre de Humo de Tabaco", "ELH" },
            new[] { "Promoción de La Salud en el Trabajo", "PRO" }
        };

        /// <summary>
        /// Seed and fallback list for PAT_CATEGORIAS, used by SembrarCatalogos and Lista.
        /// </summary>
        public static readonly string[] CategoriasDefecto = {
            "Gestión Administrativa y Legal", "Vigilancia de la Salud", "Promoción y Prevención",
            "Gestión Técnica / Operativa", "Asistencia Médica y Emergencias" };

        /// <summary>
        /// Seed and fallback list for PAT_TIPOS; EsCapacitacion looks for CHARLA, TALLER or
        /// CAPACITAC inside these names, so "Charla - Capacitación" and "Taller Práctico" count as
        /// training while the others do not.
        /// </summary>
        public static readonly string[] TiposDefecto = {
            "Planificación y Estrategia", "Gestión Documental y Protocolos", "Auditoría y Seguimiento",
            "Examen Médico Ocupacional", "Atención Médica", "Evaluación - Test Diagnóstico",
            "Charla - Capacitación", "Taller Práctico", "Campaña Informativa", "Campaña de Salud",
            "Inspección y Control", "Cumplimiento Normativo", "Actividad Físico-Recreativa" };

        /// <summary>
        /// Seed and fallback list for PAT_RESPONSABLES.
        /// </summary>
        public static readonly string[] ResponsablesDefecto = { "Médico Ocupacional", "Trabajo Social", "Técnico de Seguridad" };

        // Metodología ARIPE para el desarrollo de las actividades educativas:
        // Activación · Reflexión · Información · Práctica · Evaluación.
        public static readonly string[][] EtapasAripe = {
            new[] { "ARIPE_ACTIVACION", "Activación", "Dinámica de inicio para despertar el interés y conectar con el tema." },
            new[] { "ARIPE_REFLEXION", "Reflexión", "Preguntas o casos para que el grupo piense en su propia experiencia." },
            new[] { "ARIPE_INFORMACION", "Información", "Contenido técnico que se entrega (conceptos, datos, normas)." },
            new[] { "ARIPE_PRACTICA", "Práctica", "Ejercicio, demostración o trabajo en grupo para aplicar lo aprendido." },
            new[] { "ARIPE_EVALUACION", "Evaluación", "Cómo se comprueba lo aprendido (pre / post test, preguntas, observación)." }
        };

        // Programa que se agrega aparte al catálogo de programas (ver SembrarCatalogos).
        public const string PROGRAMA_EDU = "Programa de Educación para la Salud";

        // Opciones del campo "Público objetivo".
        public static readonly string[] PublicoDefecto = {
            "Toda la Empresa", "Personal Operativo", "Personal Administrativo", "Brigada de Primeros Auxilios" };

        // Campos del plan que se copian al planificar el año siguiente.
        private static readonly string[] ColsPlan = {
            "EMPRESA", "CATEGORIA", "PROGRAMA", "TIPO_ACTIVIDAD", "ACTIVIDAD", "RESPONSABLE",
            "PUBLICO", "MES_PLAN", "REQUISITO", "RECURSOS", "PRESUPUESTO", "PROGRAMADOS", "OBJETIVO",
            "DURACION_MIN", "ARIPE_ACTIVACION", "ARIPE_REFLEXION", "ARIPE_INFORMACION", "ARIPE_PRACTICA",
            "ARIPE_EVALUACION", "INDICADOR_MDT" };

        /// <summary>
        /// Each access resolves the table again through Db.T, so callers see whatever that call
        /// currently returns rather than a cached reference.
        /// </summary>
        public static Tabla TA { get { return Db.T(ACTIVIDADES); } }
        /// <summary>
        /// Evidence table, resolved the same way as TA.
        /// </summary>
        public static Tabla TE { get { return Db.T(EVIDENCIAS); } }
        /// <summary>
        /// Live view over the activity rows; LINQ queries over it are evaluated at enumeration
        /// time, so they reflect rows added by TA.Nuevo earlier in the same call.
        /// </summary>
        public static IEnumerable<Registro> Actividades { get { return TA.Filas.Values; } }

        /// <summary>
        /// Called at the start of CopiarAnio and Importar so their duplicate checks against
        /// TA.Filas run on refreshed data.
        /// </summary>
        public static void Sincronizar()
        {
            // Both tables are synchronized in one call.
            Db.Sincronizar(ACTIVIDADES, EVIDENCIAS);
        }

        // Los catálogos se siembran cuando están vacíos, igual que Farmacia:
        // así aparecen desplegables ya llenos, y cada empresa puede ajustarlos a su plan.
        public static void SembrarCatalogos()
        {
            // Any exception ends seeding silently; catalogs already written by earlier steps stay
            // written.
            try
            {
                // Writes a catalog only when reading it returns no rows, so company edits are
                // never overwritten; each value becomes a one-cell row.
                Action<string, IEnumerable<string>> sembrar = delegate(string cat, IEnumerable<string> vals)
                {
                    // An emptied catalog counts as empty and gets the defaults again on the next
                    // call.
                    if (Db.LeerCatalogo(cat).Count == 0)
                    {
                        using (var cn = Db.Abrir())
                            Db.GuardarCatalogo(cn, cat, vals.Select(v => new[] { v }).ToList());
                    }
                };

                // Programas: una celda "Nombre | PREFIJO".
                sembrar("PAT_PROGRAMAS", ProgramasDefecto.Select(p => p[0] + " | " + p[1]));
                // The four single-column catalogs are seeded the same way as the programs catalog.
                sembrar("PAT_CATEGORIAS", CategoriasDefecto);
                sembrar("PAT_TIPOS", TiposDefecto);
                sembrar("PAT_RESPONSABLES", ResponsablesDefecto);
                sembrar("PAT_PUBLICO", PublicoDefecto);

                // El programa de Educación para la Salud se agrega a los sistemas que ya tienen el
                // catálogo de arriba. Se agrega aparte, UNA sola vez: si el
                // médico lo borra después, no vuelve a aparecer y se respeta su decisión.
                if (Db.LeerConfig("PAT_EDU_SEMBRADO") == "")
                {
                    // Read after seeding, so on a fresh system this list already holds the six
                    // default programs and the education program is appended to them.
                    var pr = Db.LeerCatalogo("PAT_PROGRAMAS");
                    if (pr.Count > 0)
                    {
                        // Any one of three forms counts as already present: the name mentions the
                        // program, the single cell ends in "| EDU", or a separate second value is
                        // EDU.
                        bool existe = pr.Any(x => Txt.Norm(Cat.G(x, 0)).Contains("EDUCACION PARA LA SALUD")
                                                  || Cat.G(x, 0).TrimEnd().EndsWith("| EDU")
                                                  || Cat.G(x, 1).Trim().ToUpperInvariant() == "EDU");
                        if (!existe)
                        {
                            // The existing rows are kept in order and the new program is appended
                            // last, so the whole catalog is rewritten with one extra row.
                            var nuevo = pr.Select(x => x).ToList();
                            // Stored in the same "Nombre | PREFIJO" single-cell form as the seeded
                            // programs, so Programas splits it into name and prefix EDU.
                            nuevo.Add(new[] { PROGRAMA_EDU + " | EDU" });
                            using (var cn = Db.Abrir()) Db.GuardarCatalogo(cn, "PAT_PROGRAMAS", nuevo);
                        }
                    }
                    // The marker is written only when the catalog had rows; if the catalog could
                    // not be filled, the step is retried on the next call.
                    if (pr.Count > 0) Db.GuardarConfig("PAT_EDU_SEMBRADO", DateTime.Now.ToString("yyyy-MM-dd"));
                }
            }
            catch { }
        }

        // Los catálogos del plan son de una sola columna: se toma la primera celda de cada
        // fila y, si el catálogo está vacío, la lista por defecto.
        private static List<string> Lista(string cat, string[] defecto)
        {
            // A read failure is treated like an empty catalog and yields the defaults.
            List<string[]> filas;
            try { filas = Db.LeerCatalogo(cat); } catch { filas = new List<string[]>(); }
            // Blank values are dropped before the count check, so a catalog of only blank rows
            // also falls back to the defaults.
            var vals = filas.Select(x => Cat.G(x, 0)).Where(x => x != "").ToList();
            // Returns a new list in both branches; callers can modify it without touching the
            // default arrays.
            return vals.Count > 0 ? vals : defecto.ToList();
        }
        /// <summary>
        /// Category names for the plan's dropdown.
        /// </summary>
        public static List<string> Categorias() { return Lista("PAT_CATEGORIAS", CategoriasDefecto); }
        /// <summary>
        /// Activity-type names; these are the values EsCapacitacion inspects.
        /// </summary>
        public static List<string> TiposActividad() { return Lista("PAT_TIPOS", TiposDefecto); }
        /// <summary>
        /// Responsible roles for the dropdown.
        /// </summary>
        public static List<string> Responsables() { return Lista("PAT_RESPONSABLES", ResponsablesDefecto); }
        /// <summary>
        /// Target-audience options.
        /// </summary>
        public static List<string> Publico() { return Lista("PAT_PUBLICO", PublicoDefecto); }
        /// <summary>
        /// Returns [name, prefix] pairs; the prefix is what SiguienteId puts in front of activity
        /// numbers.
        /// </summary>
        public static List<string[]> Programas()
        {
            List<string[]> filas;
            try { filas = Db.LeerCatalogo("PAT_PROGRAMAS"); } catch { filas = new List<string[]>(); }
            // Rows whose first value is blank are skipped entirely.
            var l = filas.Where(x => Cat.G(x, 0) != "")
                         .Select(x =>
                         {
                             string nombre = Cat.G(x, 0);
                             string pref = Cat.G(x, 1);
                             // Handles the single-cell seeded form: "Programa de Prevención de
                             // VIH/SIDA | VIH" becomes name "Programa de Prevención de VIH/SIDA"
                             // and prefix "VIH". LastIndexOf keeps any earlier bar inside the
                             // name.
                             if (pref == "" && nombre.Contains("|"))
                             {
                                 pref = nombre.Substring(nombre.LastIndexOf('|') + 1).Trim();
                                 nombre = nombre.Substring(0, nombre.LastIndexOf('|')).Trim();
                             }
                             // Prefixes are upper-cased; a program with no prefix gets "GEN".
                             return new[] { nombre, pref != "" ? pref.ToUpperInvariant() : "GEN" };
                         })
                         .ToList();
            // The defaults are cloned so callers cannot change ProgramasDefecto through the
            // returned arrays.
            return l.Count > 0 ? l : ProgramasDefecto.Select(x => (string[])x.Clone()).ToList();
        }
        public static string Prefijo(string programa)
        {
            // Programs are compared after Txt.Norm on both sides; an unknown program falls back to
            // "GEN", the same prefix used for programs without one.
            var p = Programas().FirstOrDefault(x => Txt.Norm(x[0]) == Txt.Norm(programa));
            return p != null ? p[1] : "GEN";
        }

        /// <summary>
        /// Out-of-range months, including 0 for "not set", yield an empty string, so reports print
        /// nothing.
        /// </summary>
        public static string MesNombre(int m) { return m >= 1 && m <= 12 ? Meses[m - 1] : ""; }
        public static int MesNumero(string s)
        {
            int m;
            // A numeric text 1–12 is taken directly; "3" gives 3, while "13" or "0" go on to the
            // name comparison and normally end at 0.
            if (int.TryParse((s ?? "").Trim(), out m) && m >= 1 && m <= 12) return m;
            // Otherwise the text is matched against the month names through Txt.Norm; a match on
            // index 2 ("Marzo") returns 3.
            for (int i = 0; i < 12; i++) if (Txt.Norm(Meses[i]) == Txt.Norm(s)) return i + 1;
            // 0 means no month recognised; Importar stores it in MES_PLAN as is and treats it as
            // absent for MES_REPROG.
            return 0;
        }

        // Las actividades educativas llevan metodología ARIPE y pre/post test; las de gestión
        // (auditorías, documentación) no. Se decide por el tipo de actividad.
        static bool EsCapacitacion(string tipo)
        {
            // Substring tests on the normalized type, so any type name containing CHARLA, TALLER
            // or CAPACITAC qualifies.
            string t = Txt.Norm(tipo);
            return t.Contains("CHARLA") || t.Contains("TALLER") || t.Contains("CAPACITAC");
        }
        /// <summary>
        /// Used by Informe to decide whether to print coverage for an activity.
        /// </summary>
        public static bool EsCapacitacion(Registro a) { return EsCapacitacion(a["TIPO_ACTIVIDAD"]); }

        // El estado guardado es lo que el médico escribió. Lo que se muestra en grilla,
        // informe e indicadores se calcula en vivo: lo completado, cancelado o en proceso
        // se muestra tal cual, y lo pendiente de un mes ya vencido se lee como CON RETRASO.
        // El campo guardado no se toca.
        public static string EstadoVisible(Registro a)
        {
            // Results come only from the stored status, year and months.
            string e = a["ESTADO"];
            // These three are final or active and are shown as stored, even when their month has
            // passed.
            if (e == COMPLETADO || e == CANCELADO || e == EN_PROCESO) return e;
            int anio = (int)a.Num("AÑO");
            // A rescheduled month takes precedence over the planned one when it is above zero.
            int mes = (int)(a.Num("MES_REPROG") > 0 ? a.Num("MES_REPROG") : a.Num("MES_PLAN"));
            // Overdue means a past year, or the current year with a month strictly before the
            // current one. With the current month at 5, a PENDIENTE or REPROGRAMADO activity due
            // in month 3 shows CON RETRASO, while one due in month 5 keeps its stored status. Rows
            // missing a year or month are never shown as delayed.
            if (mes > 0 && anio > 0
                && (anio < DateTime.Today.Year || (anio == DateTime.Today.Year && mes < DateTime.Today.Month)))
                return CON_RETRASO;
            // An empty stored status reads as PENDIENTE.
            return e != "" ? e : PENDIENTE;
        }

        // Siguiente código "PS-026". El prefijo es el programa y el número sigue al mayor del año.
        public static string SiguienteId(int anio, string programa)
        {
            // Numbering is per prefix and year, so programs sharing a prefix (including all "GEN"
            // ones) share one sequence.
            string pre = Prefijo(programa);
            int max = 0;
            // Only rows of the requested year count; the same code can restart in another year.
            foreach (var a in Actividades.Where(x => (int)x.Num("AÑO") == anio))
            {
                string id = a["ID_TAREA"];
                // Requiring the dash keeps prefix "PS" from matching an id such as "PSX-04".
                if (!id.StartsWith(pre + "-")) continue;
                int n;
                // Suffixes that are not plain integers are ignored. With PS-003 and PS-012 present
                // the maximum is 12.
                if (int.TryParse(id.Substring(pre.Length + 1), out n) && n > max) max = n;
            }
            // Continuing the example: "PS-013". The "000" format pads to three digits but does not
            // cap them, so 1000 gives "PS-1000".
            return pre + "-" + (max + 1).ToString("000");
        }

        // ------------------------------------------------------------------
        //  Planificación del año siguiente
        // ------------------------------------------------------------------

        static string Ini() { return Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario; }

        // Hoja de sesión para la charla o taller: tema, objetivo, recursos, desarrollo ARIPE
        // y lo que realmente pasó (asistencia, cobertura y evaluaciones del post-test).
        public static string PlanSesion(Registro a)
        {
            // Builds the document in layout order, so sections appear on the page in the order of
            // these calls.
            var b = new DocFormato("PLAN_SESION_ARIPE", "Plan de sesión educativa (metodología ARIPE)",
                                   a["EMPRESA"], "");
            b.Seccion("Datos de la sesión");
            // The year is stored as a number and cast to int so it prints without decimals.
            b.Fila("Código:", a["ID_TAREA"], "Año:", ((int)a.Num("AÑO")).ToString());
            b.Fila("Programa:", a["PROGRAMA"], null, null);
            b.Fila("Tema:", a["ACTIVIDAD"], null, null);
            b.Fila("Tipo:", a["TIPO_ACTIVIDAD"], "Público:", a["PUBLICO"]);
            // Falls back to the planned or rescheduled month name marked "(planificado)" when the
            // activity has no start date yet.
            b.Fila("Responsable:", a["RESPONSABLE"], "Fecha:",
                   Seg.HayFecha(a.Fecha("FECHA_INICIO"))
                       ? Seg.F(a.Fecha("FECHA_INICIO"))
                       : MesNombre((int)(a.Num("MES_REPROG") > 0 ? a.Num("MES_REPROG") : a.Num("MES_PLAN"))) + " (planificado)");
            // A zero or missing duration leaves the cell blank.
            b.Fila("Duración:", a.Num("DURACION_MIN") > 0 ? a.Num("DURACION_MIN").ToString("0") + " minutos" : "",
                   "Recursos:", a["RECURSOS"]);
            // The objective section is omitted when the field is empty.
            if (a["OBJETIVO"] != "")
            {
                b.Espacio(2);
                b.Seccion("Objetivo de aprendizaje");
                b.Parrafo(a["OBJETIVO"], 9.5f);
            }
            b.Seccion("Desarrollo de la sesión (ARIPE)");
            // One block per ARIPE stage, in Activación to Evaluación order; Asegurar(40) is called
            // before each stage's title and text are written.
            foreach (var et in EtapasAripe)
            {
                b.Asegurar(40);
                // The title is the stage's first letter, a dot, then its name: "Activación" gives
                // "A · Activación".
                b.Parrafo(et[1].ToUpperInvariant().Substring(0, 1) + " · " + et[1], 9.5f, true);
                // An unfilled stage shows "(sin registrar)" followed by the stage's guidance text
                // from EtapasAripe, so the sheet still tells the facilitator what belongs there.
                b.Parrafo(a[et[0]] != "" ? a[et[0]] : "(sin registrar) " + et[2], 9f);
            }
            // Attendance is men plus women; there is no separate total column.
            double total = a.Num("HOMBRES") + a.Num("MUJERES");
            // The results block appears only once attendance or evaluation numbers exist.
            if (total > 0 || a.Num("EVALUADOS") > 0)
            {
                b.Seccion("Resultados");
                b.Fila("Programados:", a.Num("PROGRAMADOS").ToString("0"),
                       "Asistentes:", total.ToString("0") + " (" + a.Num("HOMBRES").ToString("0") + " H / "
                                      + a.Num("MUJERES").ToString("0") + " M)");
                // Coverage is attendance over programmed participants and effectiveness is
                // post-test passes over evaluated people, for example 18 of 20 gives "90.0 %"; a
                // zero denominator prints "—".
                b.Fila("Cobertura:", Pct(total, a.Num("PROGRAMADOS")),
                       "Eficacia (post-test):", Pct(a.Num("APROBARON_POST"), a.Num("EVALUADOS")));
                b.Fila("Evaluados:", a.Num("EVALUADOS").ToString("0"),
                       "Fallaron pre-test:", a.Num("FALLARON_PRE").ToString("0"));
            }
            // Without a recorded responsible the first signature slot is labelled "Facilitador".
            b.FirmasPar(new[] { a["RESPONSABLE"] != "" ? a["RESPONSABLE"] : "Facilitador", "Facilitador / responsable" },
                        DocFormato.Medico(Sesion.Usuario), 46f);
            // Saved in the activity's own folder, beside its evidence, with the base file name cut
            // to 80 characters.
            return b.Guardar(Path.Combine(Carpeta(a), Limpio(a["ID_TAREA"] + "_Plan_de_sesion_ARIPE", 80) + ".pdf"));
        }

        // Copia el relevamiento de un año a otro con el código y el programa, en PENDIENTE.
        // Filtra por empresa cuando viene informada (cada empresa se planifica aparte).
        public static string CopiarAnio(int origen, int destino, string empresa, bool incluirCanceladas)
        {
            // Refresh first so the existence check against TA.Filas sees rows saved elsewhere.
            Sincronizar();
            // Null or "TODAS" selects every company. Cancelled activities are left out unless
            // incluirCanceladas is set.
            var src = Actividades.Where(x => (int)x.Num("AÑO") == origen
                && (empresa == null || empresa == "TODAS" || Txt.MismaEmpresa(x["EMPRESA"], empresa))
                && (incluirCanceladas || x["ESTADO"] != CANCELADO)).ToList();
            var nuevas = new List<Registro>();
            int ya = 0;
            foreach (var a in src)
            {
                // The destination key reuses the code, so copying 2026 "PS-01" into 2027 targets
                // "2027-PS-01".
                string k = destino + "-" + a["ID_TAREA"];
                // Existing destination rows are skipped and counted, never overwritten, so the
                // copy can be repeated safely after adding activities to the source year.
                if (TA.Filas.ContainsKey(k)) { ya++; continue; }
                var n = TA.Nuevo(k);
                n.Set("AÑO", (double)destino);
                n.Set("ID_TAREA", a["ID_TAREA"]);
                // Los campos del plan se copian tal cual.
                foreach (var c in ColsPlan)
                {
                    // Copies by column position, limited to ColsPlan. Execution data such as
                    // dates, attendance, real cost, MES_REPROG and the log are not carried over.
                    // Columns the source row is too short to hold stay at the new row's defaults.
                    int i = TA.Idx(c);
                    if (i >= 0 && i < a.Raw.Length) n.Raw[i] = a.Raw[i];
                }
                // Every copied activity restarts as PENDIENTE regardless of its source status.
                n.Set("ESTADO", PENDIENTE);
                Anotar(n, "Planificada copiando la actividad " + a["ID_TAREA"] + " del " + origen);
                nuevas.Add(n);
            }
            // Saved in one batch; nothing is written when every row already existed.
            if (nuevas.Count > 0) Db.GuardarVarios(TA, nuevas);
            // The summary counts source rows, copied rows and skipped rows; the company is shown
            // only when a single one was chosen.
            return "Actividades del " + origen + (empresa != null && empresa != "TODAS" ? " (" + empresa + ")" : "")
                 + ": " + src.Count + "\nCopiadas al " + destino + ": " + nuevas.Count
                 + "\nYa existían en el " + destino + " (no se tocaron): " + ya
                 + "\n\nQuedan PENDIENTES, con el mismo código, mes, responsable y presupuesto. "
                 + "Revise y ajuste lo que cambie este año.";
        }

        /// <summary>
        /// Appends to the activity's BITACORA in memory only; callers save the row afterwards.
        /// </summary>
        public static void Anotar(Registro a, string texto)
        {
            // Each entry is "dd/MM/yyyy HH:mm INITIALS: text", with initials taken from the
            // session user or, without one, from Db.Usuario.
            string linea = DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " " + Ini() + ": " + texto;
            string acum = a["BITACORA"];
            // Entries are joined with " | ": "01/03/2026 10:15 MO: A | 02/03/2026 09:00 MO: B".
            a.Set("BITACORA", acum == "" ? linea : acum + " | " + linea);
        }

        // ------------------------------------------------------------------
        //  Archivos verificables
        // ------------------------------------------------------------------

        static string Limpio(string s, int max)
        {
            // Null becomes empty so callers can pass unfilled fields directly.
            s = (s ?? "").Trim();
            // Characters invalid in file names are removed, except slashes and backslashes, which
            // become "-" so "VIH/SIDA" reads "VIH-SIDA" instead of "VIHSIDA".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c.ToString(), c == '/' || c == '\\' ? "-" : "");
            s = s.Replace("\"", "").Replace("'", "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Truncated to max characters and trimmed again, so the result can be slightly shorter
            // than max.
            if (s.Length > max) s = s.Substring(0, max).Trim();
            return s;
        }

        // Carpeta de una actividad: <Documentos>\PAT\<Empresa>\<Año>\<Programa>\
        // Las rutas largas chocan con el límite de 260 caracteres de Windows: AgregarEvidencia
        // acorta el nombre del archivo y aquí se limita también la carpeta del programa.
        public static string Carpeta(Registro a)
        {
            // Dots are removed from the company name before cleaning, and a blank company gets the
            // folder "Sin empresa".
            string emp = Limpio(a["EMPRESA"].Replace(".", ""), 60);
            if (emp == "") emp = "Sin empresa";
            string raiz = Path.Combine(Cfg.CarpetaDocs, "PAT", emp, ((int)a.Num("AÑO")).ToString());
            // The program folder name gets 200 minus the root length, clamped to 20–80 characters.
            // A 150-character root allows 50; a 190-character root still allows 20.
            string carpeta = Path.Combine(raiz, Limpio(a["PROGRAMA"], Math.Max(20, Math.Min(80, 200 - raiz.Length))));
            // The folder is created on every call, so callers can write into it without checking.
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        // Copia el archivo a la carpeta de la actividad y guarda la referencia. El nombre incluye
        // el código de la actividad.
        public static Registro AgregarEvidencia(Registro a, string archivo, string tipo, string obs, bool borrarOriginal)
        {
            // A missing source fails before any folder is created or row is added.
            if (!File.Exists(archivo)) throw new FileNotFoundException("No se encuentra el archivo: " + archivo);
            string carpeta = Carpeta(a);
            // The type becomes a file label: "VERIFICABLE" gives "Verificable", "MATERIAL /
            // PRESENTACIÓN" gives "material", and "REGISTRO DE ASISTENCIA" gives
            // "registro_de_asistencia".
            string etiq = tipo == "VERIFICABLE" ? "Verificable" : Limpio(tipo.Split('/')[0].Trim().ToLowerInvariant().Replace(" ", "_"), 30);
            // The name is code, activity (cut to 40) and label, cut to 120; it starts with
            // "<code>_", the pattern Localizar searches for.
            string baseNombre = Limpio(a["ID_TAREA"] + "_" + Limpio(a["ACTIVIDAD"], 40) + "_" + etiq, 120);
            string ext = Path.GetExtension(archivo).ToLowerInvariant();
            // Measures how far the full path would pass 255 characters, keeping four spare for a
            // collision suffix. Folder 180, name 100 and ".pdf" give 180+1+100+4+4-255 = 34, so
            // the name is cut to 66.
            int sobra = carpeta.Length + 1 + baseNombre.Length + ext.Length + 4 - 255;
            // The name is never cut below 12 characters, so a very deep folder can still produce a
            // longer path.
            if (sobra > 0) baseNombre = baseNombre.Substring(0, Math.Max(12, baseNombre.Length - sobra)).Trim();
            string destino = Path.Combine(carpeta, baseNombre + ext);
            int n = 2;
            // Tries name_2, name_3 and so on while the target exists and is not the source file
            // itself.
            while (File.Exists(destino) && !String.Equals(Path.GetFullPath(destino), Path.GetFullPath(archivo), StringComparison.OrdinalIgnoreCase))
                destino = Path.Combine(carpeta, baseNombre + "_" + (n++) + ext);
            // When the source already sits at the target path, nothing is copied or deleted, but a
            // record is still written.
            if (!String.Equals(Path.GetFullPath(destino), Path.GetFullPath(archivo), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(archivo, destino, false);
                // A failed delete of the original is ignored; the copy and the record stand.
                if (borrarOriginal) try { File.Delete(archivo); } catch { }
            }
            // Each evidence row gets a new "EVD-" key from Farmacia.NuevaClave and links to the
            // activity through the activity's Clave, not its code.
            var e = TE.Nuevo(Farmacia.NuevaClave("EVD-"));
            e.Set("ACTIVIDAD", a.Clave);
            e.Set("TIPO", tipo);
            // The stored path is the copy inside the PAT folder, while NOMBRE_ORIGINAL keeps the
            // source file name.
            e.Set("ARCHIVO", destino);
            e.Set("NOMBRE_ORIGINAL", Path.GetFileName(archivo));
            e.Set("FECHA", DateTime.Now);
            e.Set("USUARIO", Ini());
            e.Set("OBSERVACIONES", obs ?? "");
            // Saved right away, unlike activity rows, which their callers save.
            Db.Guardar(e, false);
            return e;
        }

        public static List<Registro> EvidenciasDe(string actividad)
        {
            // Scans the whole evidence table on each call and returns the matches oldest first by
            // FECHA; an unknown key yields an empty list.
            return TE.Filas.Values.Where(e => e["ACTIVIDAD"] == actividad).OrderBy(e => e.Fecha("FECHA")).ToList();
        }

        // ------------------------------------------------------------------
        //  Indicadores y reportes
        // ------------------------------------------------------------------

        // Indicadores de cumplimiento del plan.
        public class Ind
        {
            /// <summary>
            /// Filled per program by Indicadores; the total entry uses the label "TOTAL DEL PLAN".
            /// </summary>
            public string Programa = "";
            /// <summary>
            /// Counters follow EstadoVisible, so an overdue pending activity counts in Retraso, not
            /// Pendientes.
            /// </summary>
            public int Total, Completadas, EnProceso, Pendientes, Retraso, Reprogramadas, Canceladas;
            public int AlDia, CompletadasAlDia;       // las que tocaba hacer a la fecha
            /// <summary>
            /// Sums of the activity numbers; blank cells contribute whatever Num returns for them.
            /// </summary>
            public double Presupuesto, Ejecutado, Asistentes, Programados, Evaluados, Aprobados;
        }

        // Indicadores por programa de un año (todas las empresas si empresa es null o "TODAS").
        public static List<Ind> Indicadores(int anio, string empresa)
        {
            // Null or "TODAS" includes every company of the year.
            var rows = Actividades.Where(a => (int)a.Num("AÑO") == anio
                && (empresa == null || empresa == "TODAS" || Txt.MismaEmpresa(a["EMPRESA"], empresa))).ToList();
            // One group per PROGRAMA text, sorted by that text; slightly different spellings form
            // separate groups.
            var grupos = rows.GroupBy(a => a["PROGRAMA"]).OrderBy(g => g.Key).Select(g => g.ToList()).ToList();
            var lista = new List<Ind>();
            // The plan total is appended after the groups, so the last entry is the total even
            // when the year has no activities.
            foreach (var g in grupos.Concat(new[] { rows }))
            {
                // The total is recognised by reference to the unsplit list, since each group is a
                // new list.
                var ind = new Ind { Programa = ReferenceEquals(g, rows) ? "TOTAL DEL PLAN" : g[0]["PROGRAMA"] };
                foreach (var a in g)
                {
                    string e = EstadoVisible(a);
                    ind.Total++;
                    if (e == COMPLETADO) ind.Completadas++;
                    else if (e == EN_PROCESO) ind.EnProceso++;
                    else if (e == CANCELADO) ind.Canceladas++;
                    else if (e == CON_RETRASO) ind.Retraso++;
                    else if (e == REPROGRAMADO) ind.Reprogramadas++;
                    else ind.Pendientes++;

                    // Same month rule as EstadoVisible: the rescheduled month wins when set.
                    int mes = (int)(a.Num("MES_REPROG") > 0 ? a.Num("MES_REPROG") : a.Num("MES_PLAN"));
                    // Due-by-today counts the current month (<=), while EstadoVisible calls a row
                    // delayed only before it (<). With the current month at 5, a month-5 activity
                    // counts in AlDia but not in Retraso. Cancelled rows never count.
                    bool aldia = e != CANCELADO && mes > 0 && (anio < DateTime.Today.Year
                        || (anio == DateTime.Today.Year && mes <= DateTime.Today.Month));
                    if (aldia) { ind.AlDia++; if (e == COMPLETADO) ind.CompletadasAlDia++; }

                    // Money and participant totals include cancelled activities as well.
                    ind.Presupuesto += a.Num("PRESUPUESTO");
                    ind.Ejecutado += a.Num("COSTO_REAL");
                    ind.Asistentes += a.Num("HOMBRES") + a.Num("MUJERES");
                    ind.Programados += a.Num("PROGRAMADOS");
                    ind.Evaluados += a.Num("EVALUADOS");
                    ind.Aprobados += a.Num("APROBARON_POST");
                }
                lista.Add(ind);
            }
            return lista;
        }

        /// <summary>
        /// Returns "75.0 %" for (3, 4) and "—" when the denominator is zero or negative.
        /// </summary>
        public static string Pct(double a, double b) { return b > 0 ? (100.0 * a / b).ToString("0.0") + " %" : "—"; }

        // Informe anual de cumplimiento del plan.
        public static string Informe(int anio, string empresa)
        {
            // For "TODAS" the document's company field is left blank.
            var d = new DocFormato("INFORME_PAT", "Cumplimiento del plan anual de salud ocupacional " + anio,
                                   empresa == "TODAS" ? "" : empresa, "");
            // The final entry is the plan total and the others are per program, so ind.Last()
            // below is the total.
            var ind = Indicadores(anio, empresa);
            var tot = ind.Last();

            d.Seccion("Resumen");
            // Completion excludes cancelled work from the base: 10 planned, 2 cancelled and 4
            // completed gives 4 of 8, "50.0 %".
            d.Fila("Actividades planificadas:", tot.Total.ToString(), "Completadas:",
                tot.Completadas + " (" + Pct(tot.Completadas, tot.Total - tot.Canceladas) + " del plan)");
            // Compliance compares only what was due by today: 6 due with 3 of them completed gives
            // "50.0 %".
            d.Fila("Previstas a la fecha:", tot.AlDia.ToString(), "Cumplimiento:",
                Pct(tot.CompletadasAlDia, tot.AlDia) + " de lo previsto");
            d.Fila("Con retraso:", tot.Retraso.ToString(), "Reprog. / cancel.:", tot.Reprogramadas + " / " + tot.Canceladas);
            d.Fila("Presupuesto:", tot.Presupuesto.ToString("0.00") + " USD", "Ejecutado:", tot.Ejecutado.ToString("0.00") + " USD");
            // The training line appears only when some activity has programmed participants.
            if (tot.Programados > 0)
                d.Fila("Cobertura capacitación:", Pct(tot.Asistentes, tot.Programados),
                       "Eficacia post-test:", Pct(tot.Aprobados, tot.Evaluados));

            d.Espacio(6);
            d.Seccion("Cumplimiento por programa");
            // Take(Count - 1) leaves out the total already shown in the summary.
            foreach (var x in ind.Take(ind.Count - 1))
                d.Parrafo(x.Programa + ":  " + x.Completadas + " de " + x.Total + " completadas ("
                    + Pct(x.Completadas, x.Total - x.Canceladas) + ")"
                    + (x.Retraso > 0 ? " · " + x.Retraso + " con retraso" : "")
                    + (x.Canceladas > 0 ? " · " + x.Canceladas + " canceladas" : ""), 9.5f);

            d.Espacio(4);
            // The same rows as the indicators, ordered by program, planned month and code for the
            // detailed listing.
            var rows = Actividades.Where(a => (int)a.Num("AÑO") == anio && (empresa == "TODAS" || Txt.MismaEmpresa(a["EMPRESA"], empresa)))
                          .OrderBy(a => a["PROGRAMA"]).ThenBy(a => a.Num("MES_PLAN")).ThenBy(a => a["ID_TAREA"]).ToList();
            // GroupBy keeps the ordering above, so sections come out alphabetically by program.
            foreach (var g in rows.GroupBy(a => a["PROGRAMA"]))
            {
                d.Seccion(g.Key);
                foreach (var a in g)
                {
                    // Looked up per activity, and an activity with no evidence is flagged "SIN
                    // VERIFICABLE".
                    int ev = EvidenciasDe(a.Clave).Count;
                    string est = EstadoVisible(a);
                    d.Parrafo(a["ID_TAREA"] + "  ·  " + a["ACTIVIDAD"], 9.5f, true);
                    // Shows the planned month, an arrow to the rescheduled month when there is
                    // one, the computed status, the execution date, the responsible, coverage for
                    // training activities, and the evidence count.
                    d.Parrafo("     " + MesNombre((int)a.Num("MES_PLAN"))
                        + (a.Num("MES_REPROG") > 0 ? " -> " + MesNombre((int)a.Num("MES_REPROG")) : "")
                        + "  ·  " + est
                        + (Seg.HayFecha(a.Fecha("FECHA_INICIO")) ? "  ·  ejecutada " + Seg.F(a.Fecha("FECHA_INICIO")) : "")
                        + "  ·  " + a["RESPONSABLE"]
                        + (EsCapacitacion(a) && a.Num("PROGRAMADOS") > 0
                            ? "  ·  cobertura " + Pct(a.Num("HOMBRES") + a.Num("MUJERES"), a.Num("PROGRAMADOS")) : "")
                        + "  ·  " + (ev > 0 ? ev + " verificable(s)" : "SIN VERIFICABLE"), 8.5f);
                }
            }
            d.FirmasPar(DocFormato.Medico(Sesion.Usuario), null, 40f);
            // The QR carries the year, company, totals and the due-by-today compliance, with the
            // issue time.
            d.CodigoQr("INFORME_PAT", "PAT-" + anio + "-" + empresa, empresa,
                       "Año: " + anio, "Empresa: " + empresa,
                       "Actividades: " + tot.Total + " · completadas " + tot.Completadas,
                       "Cumplimiento a la fecha: " + Pct(tot.CompletadasAlDia, tot.AlDia),
                       "Emitido: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            // The company part of the file name is cleaned and cut to 30 characters.
            return d.Guardar(Docs.Ruta("PAT", "Informe_PAT_" + anio + "_" + Limpio(empresa, 30)));
        }

        // ------------------------------------------------------------------
        //  Importar el Excel que ya trabaja la empresa
        // ------------------------------------------------------------------

        private static object G(object o, string p, params object[] a)
        {
            // Late-bound property read; an empty argument list passes null, so plain properties
            // read without arguments while indexed ones such as Item receive theirs.
            return o.GetType().InvokeMember(p, BindingFlags.GetProperty, null, o, a.Length == 0 ? null : a);
        }

        private static object C(object o, string m, params object[] a)
        {
            // Late-bound method call; the arguments are passed through unchanged.
            return o.GetType().InvokeMember(m, BindingFlags.InvokeMethod, null, o, a);
        }

        /// <summary>
        /// Late-bound property write with one value.
        /// </summary>
        private static void S(object o, string p, object v)
        {
            o.GetType().InvokeMember(p, BindingFlags.SetProperty, null, o, new[] { v });
        }

        class TablaXl
        {
            // Una tabla de Excel: encabezados, filas y el enlace de cada fila.
            public List<string> Cols = new List<string>();
            /// <summary>
            /// One object array per data row, aligned with Cols.
            /// </summary>
            public List<object[]> Filas = new List<object[]>();
            /// <summary>
            /// Parallel to Filas: index i holds the hyperlink address for row i, or "" when none
            /// was read.
            /// </summary>
            public List<string> Enlaces = new List<string>();
        }

        // Lee una tabla de Excel. Value2 no trae la dirección del hipervínculo, por eso la
        // columna del enlace se pregunta celda por celda.
        static TablaXl LeerTabla(object wb, string hoja, string tabla, string colEnlace)
        {
            // Reaches the named table through the sheet's ListObjects; a missing sheet or table
            // raises an exception to the caller.
            var t = new TablaXl();
            var lo = G(G(G(G(wb, "Worksheets"), "Item", hoja), "ListObjects"), "Item", tabla);
            // Value2 arrays from Excel may not start at 0, so both dimensions are walked from
            // their lower bounds.
            object[,] enc = (object[,])G(G(lo, "HeaderRowRange"), "Value2");
            for (int c = enc.GetLowerBound(1); c <= enc.GetUpperBound(1); c++)
                t.Cols.Add(Convert.ToString(enc[enc.GetLowerBound(0), c]).Trim());
            var cuerpo = G(lo, "DataBodyRange");
            // A table with headers but no data rows returns just the headers.
            if (cuerpo == null) return t;
            object[,] datos = G(cuerpo, "Value2") as object[,];
            // -1 when the link column is missing, and then every link stays "".
            int ce = Col(t.Cols, colEnlace);
            for (int r = datos.GetLowerBound(0); r <= datos.GetUpperBound(0); r++)
            {
                var f = new object[t.Cols.Count];
                for (int c = 0; c < t.Cols.Count; c++) f[c] = datos[r, datos.GetLowerBound(1) + c];
                t.Filas.Add(f);
                string enlace = "";
                if (ce >= 0)
                {
                    try
                    {
                        // Cells are addressed 1-based relative to the body range, so array row r
                        // maps to r - lowerBound + 1 and column index ce maps to ce + 1.
                        var cel = G(G(cuerpo, "Cells"), "Item", r - datos.GetLowerBound(0) + 1, ce + 1);
                        var hl = G(cel, "Hyperlinks");
                        // Only the first hyperlink of the cell is used; any error leaves the link
                        // empty for that row.
                        if (Convert.ToInt32(G(hl, "Count")) > 0)
                            enlace = Convert.ToString(G(G(hl, "Item", 1), "Address"));
                    }
                    catch { }
                }
                // A link is added for every row, keeping Enlaces aligned with Filas.
                t.Enlaces.Add(enlace);
            }
            return t;
        }

        /// <summary>
        /// Reads the whole used range of a sheet as raw rows.
        /// </summary>
        static List<object[]> LeerHoja(object wb, string hoja)
        {
            var l = new List<object[]>();
            try
            {
                // A single-cell or empty used range does not come back as a two-dimensional array,
                // so the result is an empty list.
                object[,] v = G(G(G(G(wb, "Worksheets"), "Item", hoja), "UsedRange"), "Value2") as object[,];
                if (v == null) return l;
                for (int r = v.GetLowerBound(0); r <= v.GetUpperBound(0); r++)
                {
                    var f = new object[v.GetLength(1)];
                    for (int c = 0; c < f.Length; c++) f[c] = v[r, v.GetLowerBound(1) + c];
                    l.Add(f);
                }
            }
            catch { }
            return l;
        }

        // Las columnas se comparan normalizadas y, si no hay igual, por prefijo, para no
        // depender de espacios, mayúsculas ni guiones bajos entre el Excel y el código.
        static int Col(List<string> cols, string col)
        {
            // Underscores become spaces after normalizing, so "ID_Tarea" and a header "ID Tarea"
            // compare on equal terms.
            Func<string, string> K = x => Txt.Norm(x).Replace("_", " ");
            int i = cols.FindIndex(c => K(c) == K(col));
            // The fallback takes the first header whose key starts with the requested key, so a
            // short request can match an earlier, longer header.
            return i >= 0 ? i : cols.FindIndex(c => K(c).StartsWith(K(col)));
        }

        static string X(object[] f, List<string> cols, string col)
        {
            // An unknown column or an empty cell yields "".
            int i = Col(cols, col);
            return i >= 0 && f[i] != null ? Convert.ToString(f[i]).Trim() : "";
        }

        /// <summary>
        /// DateTime.MinValue stands for "no date"; callers test the result with Seg.HayFecha.
        /// </summary>
        static DateTime F(object[] f, List<string> cols, string col)
        {
            int i = Col(cols, col);
            if (i < 0 || f[i] == null) return DateTime.MinValue;
            // Numeric cells are read as OLE Automation dates only strictly between 20000 and
            // 80000; other numbers give no date.
            if (f[i] is double) { double v = (double)f[i]; return v > 20000 && v < 80000 ? DateTime.FromOADate(v) : DateTime.MinValue; }
            // Text cells are handed to Codec.TextoAFecha.
            return Codec.TextoAFecha(Convert.ToString(f[i]));
        }

        // La empresa escribe el enlace con la ruta de su propia máquina. En otro equipo esa
        // ruta deja de existir, así que el archivo se busca también entre los "*_Verificable*"
        // de la carpeta de OneDrive: primero por el nombre del enlace y, si no, por el código
        // de la actividad al inicio del nombre ("<código>_..."), quedándose con el primero.
        static Dictionary<string, List<string>> indice;

        /// <summary>
        /// Returns an existing path for a link, or null when neither the link nor the index finds
        /// one.
        /// </summary>
        static string Localizar(string enlace, string id)
        {
            if (!string.IsNullOrEmpty(enlace))
            {
                // The link is tried exactly as written first.
                if (File.Exists(enlace)) return enlace;
                // La ruta de la otra máquina puede existir igual si OneDrive está en la
                // misma ubicación bajo otro usuario de Windows.
                string tail = Regex.Replace(enlace, @"^[A-Za-z]:\\Users\\[^\\]+",
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace("$", "$$"));
                if (File.Exists(tail)) return tail;
            }
            // The index is built on first need and reused for the rest of the import; Importar
            // clears it at the start.
            if (indice == null)
            {
                indice = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                // The OneDriveCommercial environment variable is the search root; without it, or
                // with a missing folder, the index stays empty.
                string od = Environment.GetEnvironmentVariable("OneDriveCommercial");
                if (!string.IsNullOrEmpty(od) && Directory.Exists(od))
                {
                    try
                    {
                        // Only files with "_Verificable" in the name are indexed, which is how
                        // AgregarEvidencia names verifiable copies.
                        foreach (var f in Directory.EnumerateFiles(od, "*_Verificable*", SearchOption.AllDirectories))
                        {
                            string nombre = Path.GetFileName(f);
                            List<string> l;
                            // Keys are file names compared case-insensitively; files with the same
                            // name in different folders are listed in enumeration order.
                            if (!indice.TryGetValue(nombre, out l)) indice[nombre] = l = new List<string>();
                            l.Add(f);
                        }
                    }
                    catch { }
                }
            }
            List<string> h;
            // A name match on the link wins and returns its first path.
            if (!string.IsNullOrEmpty(enlace) && indice.TryGetValue(Path.GetFileName(enlace), out h)) return h[0];
            // Otherwise, given a code, the first indexed name starting with "<code>_" is used; a
            // null code skips this step and returns null.
            string k = id == null ? null : indice.Where(kv => kv.Key.StartsWith(id + "_", StringComparison.OrdinalIgnoreCase))
                             .Select(kv => kv.Value[0]).FirstOrDefault();
            return k;
        }

        /// <summary>
        /// Reads the workbook into activities of the given year, saves them, then attaches
        /// evidence, and returns a text summary.
        /// </summary>
        public static string Importar(string archivo, int anio)
        {
            object app = null, wb = null;
            // Clears the file index so a new import searches the disk again.
            indice = null;
            try
            {
                Sincronizar();
                // The Excel type is resolved from its ProgID; an exception is raised when it
                // cannot be found.
                var tipoXl = Type.GetType("Excel.Application") ?? Type.GetTypeFromProgID("Excel.Application");
                if (tipoXl == null) throw new Exception("Excel no está instalado.");
                app = Activator.CreateInstance(tipoXl);
                S(app, "Visible", false);
                S(app, "DisplayAlerts", false);
                try { S(app, "AutomationSecurity", 3); } catch { } // msoAutomationSecurityForceDisable
                // Workbooks.Open with UpdateLinks 0 and ReadOnly true, so the company's file is
                // not changed.
                wb = C(G(app, "Workbooks"), "Open", archivo, 0, true);

                // The master schedule table is required; failing to read it ends the import,
                // though finally still closes Excel.
                var m = LeerTabla(wb, "CRONOGRAMA_MAESTRO", "TablaCronograma", "Enlace_a_Evidencia");
                TablaXl ej = null;
                // The execution and attendance table is optional and null when unreadable.
                try { ej = LeerTabla(wb, "Ejecución y Asistencia", "TablaEjecucion", "Evidencia Digital (Link)"); } catch { }
                // Rows from Hoja2 and Hoja3 whose first cell looks like a code such as "PS-01" and
                // that have more than six cells, so cells 2, 5 and 6 can be read.
                var cat = LeerHoja(wb, "Hoja2").Concat(LeerHoja(wb, "Hoja3"))
                              .Where(f => f.Length > 6 && f[0] != null && Regex.IsMatch(Convert.ToString(f[0]), @"^[A-Z]+-\d+$")).ToList();

                var nuevas = new List<Registro>();
                var enlaces = new List<KeyValuePair<Registro, string>>();
                int conRequisito = 0, conAsistencia = 0;
                for (int i = 0; i < m.Filas.Count; i++)
                {
                    var f = m.Filas[i];
                    string id = X(f, m.Cols, "ID_Tarea");
                    // Rows without a task code are skipped.
                    if (id == "") continue;
                    string key = anio + "-" + id;
                    // An existing row for the same year and code is taken through Copia() and
                    // updated; otherwise a new row is created, so re-importing updates rather than
                    // duplicates.
                    Registro a = TA.Filas.TryGetValue(key, out a) ? a.Copia() : TA.Nuevo(key);
                    a.Set("AÑO", (double)anio);
                    a.Set("ID_TAREA", id);
                    string emp = X(f, m.Cols, "Empresa");
                    // A company matching a known catalog company takes that spelling; otherwise
                    // the text is upper-cased.
                    string conocida = Cat.Empresas.Select(x => Cat.G(x, 0)).FirstOrDefault(x => Txt.MismaEmpresa(x, emp));
                    a.Set("EMPRESA", conocida ?? emp.ToUpperInvariant());
                    a.Set("CATEGORIA", X(f, m.Cols, "Categoría_General"));
                    a.Set("PROGRAMA", X(f, m.Cols, "Programa_Gestión"));
                    a.Set("TIPO_ACTIVIDAD", X(f, m.Cols, "Tipo_de_Actividad"));
                    a.Set("ACTIVIDAD", X(f, m.Cols, "Actividad_o_Tema"));
                    a.Set("RESPONSABLE", X(f, m.Cols, "Responsable"));
                    a.Set("PUBLICO", X(f, m.Cols, "Público_Objetivo"));
                    a.Set("MES_PLAN", (double)MesNumero(X(f, m.Cols, "Mes_Planificado")));
                    int mr = MesNumero(X(f, m.Cols, "Mes_Reprogramado"));
                    // An unrecognised rescheduled month is stored as null rather than 0.
                    a.Set("MES_REPROG", mr > 0 ? (object)(double)mr : null);
                    var ini = F(f, m.Cols, "Fecha_Inicio");
                    var fin = F(f, m.Cols, "Fecha_Fin");
                    a.Set("FECHA_INICIO", Seg.HayFecha(ini) ? (object)ini.Date : null);
                    a.Set("FECHA_FIN", Seg.HayFecha(fin) ? (object)fin.Date : null);
                    string obs = X(f, m.Cols, "Observaciones");
                    a.Set("OBSERVACIONES", obs);
                    // Status is derived on each import: cancelled when the notes mention CANCEL,
                    // completed when there is a start date, rescheduled when there is a
                    // rescheduled month, otherwise pending. Statuses edited in the program are
                    // overwritten.
                    a.Set("ESTADO", Txt.Norm(obs).Contains("CANCEL") ? CANCELADO
                        : Seg.HayFecha(ini) ? COMPLETADO : (mr > 0 ? REPROGRAMADO : PENDIENTE));

                    // Cells 2, 5 and 6 of the first catalog row with this code give requirement,
                    // resources and budget; an unparsable budget leaves PRESUPUESTO unchanged.
                    var req = cat.FirstOrDefault(r => Convert.ToString(r[0]).Trim() == id);
                    if (req != null)
                    {
                        a.Set("REQUISITO", Convert.ToString(req[2]));
                        a.Set("RECURSOS", Convert.ToString(req[5]));
                        double p;
                        if (double.TryParse(Convert.ToString(req[6]), out p)) a.Set("PRESUPUESTO", p);
                        conRequisito++;
                    }
                    if (ej != null)
                    {
                        // The first execution row with the same code is used.
                        int de = ej.Filas.FindIndex(x => X(x, ej.Cols, "Código de Actividad") == id);
                        if (de >= 0)
                        {
                            var x = ej.Filas[de];
                            // Non-numeric or empty cells are stored as null.
                            Func<string, object> N = c => { double v; return double.TryParse(X(x, ej.Cols, c), out v) ? (object)v : null; };
                            a.Set("PROGRAMADOS", N("N° Programado"));
                            a.Set("HOMBRES", N("N° Hombres"));
                            a.Set("MUJERES", N("N° Mujeres"));
                            a.Set("EVALUADOS", N("Evaluados (N)"));
                            a.Set("FALLARON_PRE", N("Fallaron Pre-test"));
                            a.Set("APROBARON_POST", N("Aprobaron Post-test"));
                            conAsistencia++;
                            // El registro de asistencia solo se trae si tiene enlace propio,
                            // distinto del verificable de la actividad.
                            if (ej.Enlaces[de] != "" && ej.Enlaces[de] != m.Enlaces[i])
                                enlaces.Add(new KeyValuePair<Registro, string>(a, "ASIS|" + ej.Enlaces[de]));
                        }
                    }
                    // Only rows without a log get the import note, so repeated imports do not add
                    // it again.
                    if (a["BITACORA"] == "") Anotar(a, "Importada del Excel del PAT");
                    nuevas.Add(a);
                    // Each pair carries its type as a "VER|" or "ASIS|" prefix on the link; the
                    // verifiable pair is queued even with an empty link so Localizar can still
                    // search by code.
                    enlaces.Add(new KeyValuePair<Registro, string>(a, "VER|" + m.Enlaces[i]));
                }
                // Activities are saved before any evidence, so evidence rows point at stored
                // activity keys.
                Db.GuardarVarios(TA, nuevas);

                int copiadas = 0, faltan = 0;
                var detalle = new List<string>();
                foreach (var par in enlaces)
                {
                    var a = par.Key;
                    // Splitting into at most two parts keeps any "|" inside the link.
                    var partes = par.Value.Split(new[] { '|' }, 2);
                    string tipo = partes[0] == "ASIS" ? "REGISTRO DE ASISTENCIA" : "VERIFICABLE";
                    string enlace = partes[1];
                    if (enlace == "" && tipo == "REGISTRO DE ASISTENCIA") continue; // la planilla en blanco no es prueba
                    // An activity that already has evidence of this type is skipped.
                    if (EvidenciasDe(a.Clave).Any(e => e["TIPO"] == tipo)) continue;    // no duplicar al reimportar
                    // Only verifiable evidence is searched by code; attendance files are found by
                    // link alone.
                    string real = Localizar(enlace, tipo == "VERIFICABLE" ? a["ID_TAREA"] : null);
                    if (real == null)
                    {
                        // Missing files are counted only when a link was given; an activity with
                        // neither link nor match is skipped silently.
                        if (enlace != "") { faltan++; detalle.Add(a["ID_TAREA"] + ": no se encontró " + Path.GetFileName(enlace)); }
                        continue;
                    }
                    // Copied without deleting the original; a failure is noted in the summary and
                    // the loop continues.
                    try { AgregarEvidencia(a, real, tipo, "Importado: " + real, false); copiadas++; }
                    catch (Exception ex) { detalle.Add(a["ID_TAREA"] + ": " + ex.Message); }
                }
                // The summary lists at most 15 detail lines.
                return "Actividades importadas o actualizadas: " + nuevas.Count
                    + "\nCon requisito legal y presupuesto: " + conRequisito
                    + "\nCon datos de asistencia: " + conAsistencia
                    + "\nVerificables copiados a CALNEVEX\\Documentos\\PAT: " + copiadas
                    + (faltan > 0 ? "\nVerificables que no se encontraron: " + faltan : "")
                    + (detalle.Count > 0 ? "\n\n" + string.Join("\n", detalle.Take(15)) : "");
            }
            finally
            {
                // Closes without saving and then quits; errors here are ignored so cleanup
                // continues.
                try { if (wb != null) C(wb, "Close", false); } catch { }
                try { if (app != null) C(app, "Quit"); } catch { }
                // Releases the COM references and forces a collection so the runtime wrappers are
                // finalized and the Excel process can exit.
                if (wb != null && Marshal.IsComObject(wb)) Marshal.ReleaseComObject(wb);
                if (app != null && Marshal.IsComObject(app)) Marshal.ReleaseComObject(app);
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
        }
    }
}
