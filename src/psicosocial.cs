/*
 * Imports the 58-item psychosocial risk questionnaire from spreadsheets and stores each answer set
 * anonymously. It also keeps a per-ID participation log and an import log. It then scores the
 * stored answers by dimension, groups them by area and prints a PDF report. Leer finds the item
 * header row and turns each row into a 1–4 answer array, filling small gaps. Guardar archives the
 * source file, persists the records and participation marks, and logs the batch. Calcular,
 * Evolucion and Seccion read the stored RESPUESTAS string back through Respuestas and Puntaje, and
 * hide any group below MIN_GRUPO.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Calnevex {
    // Evaluación psicosocial: el cuestionario oficial del Ministerio del Trabajo (lista de chequeo de factores psicosociales), 58 ítems en 8 dimensiones con 4 opciones.
    // Es anónimo, por eso vive aparte de los exámenes médicos: CALNEVEX solo guarda empresa, área, sexo y rango de edad, nunca el nombre de quien respondió. Además queda marcada la participación por cédula y año (EncuestaParticipacion) para saber quién no ha respondido.
    // Se puede aplicar en línea o tomada a mano y tabulada con la herramienta del MDT; los formatos se importan igual.
    public static class Psicosocial {
        /// <summary>
        /// Names of the three tables this class reads and writes. MIN_GRUPO is the smallest group
        /// whose results are shown, and areas below it are pooled. The two critical thresholds are
        /// percentages compared with &gt;= in Sumar and in the report.
        /// </summary>
        public const string TABLA = "EvalPsicosocial";
        public const string PARTICIPACION = "EncuestaParticipacion";
        public const string IMPORTACIONES = "TamizajeImportaciones";
        public const int MIN_GRUPO = 5;
        public const double CRITICA_GLOBAL = 20, CRITICA_DIM = 35; // áreas críticas: 20 % o más en riesgo alto global, o 35 % en alguna dimensión

        /// <summary>
        /// Each access asks Db.T for the table again, so callers always get whatever Db currently
        /// holds for that name.
        /// </summary>
        public static Tabla T { get { return Db.T(TABLA); } }
        public static Tabla TP { get { return Db.T(PARTICIPACION); } }
        public static Tabla TI { get { return Db.T(IMPORTACIONES); } }
        /// <summary>
        /// Also synchronizes the "Nomina" table alongside the three tables of this class; Guardar
        /// calls it before writing.
        /// </summary>
        public static void Sincronizar() { Db.Sincronizar(TABLA, PARTICIPACION, IMPORTACIONES, "Nomina"); }

        // Los 58 ítems con la dimensión del MDT. El orden de esta lista, que es el de la lista de chequeo, define el orden de las respuestas guardadas (RESPUESTAS, 58 caracteres '1'–'4').
        public static readonly string[][] Items = new string[][] {
            new string[] {"1","Carga y ritmo de trabajo","Considero que son aceptables las solicitudes y requerimientos que me piden otras personas (compañeros de trabajo, usuarios, clientes)"},
            new string[] {"2","Carga y ritmo de trabajo","Decido el ritmo de trabajo en mis actividades"},
            new string[] {"3","Carga y ritmo de trabajo","Las actividades y/o responsabilidades que me fueron asignadas no me causan estrés"},
            new string[] {"4","Carga y ritmo de trabajo","Tengo suficiente tiempo para realizar todas las actividades que me han sido encomendadas dentro de mi jornada laboral"},
            new string[] {"5","Desarrollo de competencias","Considero que tengo los suficientes conocimientos, habilidades y destrezas para desarrollar el trabajo para el cual fui contratado"},
            new string[] {"6","Desarrollo de competencias","En mi trabajo aprendo y adquiero nuevos conocimientos, habilidades y destrezas de mis compañeros de trabajo"},
            new string[] {"7","Desarrollo de competencias","En mi trabajo se cuenta con un plan de carrera, capacitación y/o entrenamiento para el desarrollo de mis conocimientos, habilidades y destrezas"},
            new string[] {"8","Desarrollo de competencias","En mi trabajo se evalúa objetiva y periódicamente las actividades que realizo"},
            new string[] {"9","Liderazgo","En mi trabajo se reconoce y se da crédito a la persona que realiza un buen trabajo o logra sus objetivos."},
            new string[] {"10","Liderazgo","Mi jefe inmediato esta dispuesto a escuchar propuestas de cambio e iniciativas de trabajo"},
            new string[] {"11","Liderazgo","Mi jefe inmediato establece metas, plazos claros y factibles para el cumplimiento de mis funciones o actividades"},
            new string[] {"12","Liderazgo","Mi jefe inmediato interviene, brinda apoyo, soporte y se preocupa cuando tengo demasiado trabajo que realizar"},
            new string[] {"13","Liderazgo","Mi jefe inmediato me brinda suficientes lineamientos y retroalimentación para el desempeño de mi trabajo"},
            new string[] {"14","Liderazgo","Mi jefe inmediato pone en consideración del equipo de trabajo, las decisiones que pueden afectar a todos."},
            new string[] {"15","Margen de acción y control","En mi trabajo existen espacios de discusión para debatir abiertamente los problemas comunes y diferencias de opinión"},
            new string[] {"16","Margen de acción y control","Me es permitido realizar el trabajo con colaboración de mis compañeros de trabajo y/u otras áreas"},
            new string[] {"17","Margen de acción y control","Mi opinión es tomada en cuenta con respecto a fechas límites en el cumplimiento de mis actividades o cuando exista cambio en mis funciones"},
            new string[] {"18","Margen de acción y control","Se me permite aportar con ideas para mejorar las actividades y la organización del trabajo"},
            new string[] {"19","Organización del trabajo","Considero que las formas de comunicación en mi trabajo son adecuados, accesibles y de fácil comprensión"},
            new string[] {"20","Organización del trabajo","En mi trabajo se informa regularmente de la gestión y logros de la empresa o institución a todos los trabajadores y servidores"},
            new string[] {"21","Organización del trabajo","En mi trabajo se respeta y se toma en consideración las limitaciones de las personas con discapacidad para la asignación de roles y tareas"},
            new string[] {"22","Organización del trabajo","En mi trabajo tenemos reuniones suficientes y significantes para el cumplimiento de los objetivos"},
            new string[] {"23","Organización del trabajo","Las metas y objetivos en mi trabajo son claros y alcanzables"},
            new string[] {"24","Organización del trabajo","Siempre dispongo de tareas y actividades a realizar en mi jornada y lugar de trabajo"},
            new string[] {"25","Recuperación","Después del trabajo tengo la suficiente energía como para realizar otras actividades"},
            new string[] {"26","Recuperación","En mi trabajo se me permite realizar pausas de periodo corto para renovar y recuperar la energía."},
            new string[] {"27","Recuperación","En mi trabajo tengo tiempo para dedicarme a reflexionar sobre mi desempeño en el trabajo"},
            new string[] {"28","Recuperación","Tengo un horario y jornada de trabajo que se ajusta a mis expectativas y exigencias laborales"},
            new string[] {"29","Recuperación","Todos los días siento que he descansado lo suficiente y que tengo la energía para iniciar mi trabajo"},
            new string[] {"30","Soporte y apoyo","El trabajo está organizado de tal manera que fomenta la colaboración de equipo y el diálogo con otras personas"},
            new string[] {"31","Soporte y apoyo","En mi trabajo percibo un sentimiento de compañerismo y bienestar con mis colegas"},
            new string[] {"32","Soporte y apoyo","En mi trabajo se brinda el apoyo necesario a los trabajadores sustitutos o trabajadores con algún grado de discapacidad y enfermedad"},
            new string[] {"33","Soporte y apoyo","En mi trabajo se me brinda ayuda técnica y administrativa cuando lo requiero"},
            new string[] {"34","Soporte y apoyo","En mi trabajo tengo acceso a la atención de un médico, psicólogo, trabajadora social, consejero, etc. en situaciones de crisis y/o rehabilitación"},
            new string[] {"35","Acoso discriminatorio","En mi trabajo tratan por igual a todos, indistintamente la edad que tengan"},
            new string[] {"36","Adicción al trabajo","Las directrices y metas que me autoimpongo, las cumplo dentro de mi jornada y horario de trabajo"},
            new string[] {"37","Estabilidad laboral y emocional","En mi trabajo existe un buen ambiente laboral"},
            new string[] {"38","Acoso discriminatorio","Tengo un trabajo donde los hombres y mujeres tienen las mismas oportunidades"},
            new string[] {"39","Estabilidad laboral y emocional","En mi trabajo me siento aceptado y valorado"},
            new string[] {"40","Condiciones del trabajo","Los espacios y ambientes físicos en mi trabajo brindan las facilidades para el acceso de las personas con discapacidad"},
            new string[] {"41","Acoso laboral","Considero que mi trabajo esta libre de amenazas, humillaciones, ridiculizaciones, burlas, calumnias o difamaciones reiteradas con el fin de causarme daño."},
            new string[] {"42","Estabilidad laboral y emocional","Me siento estable a pesar de cambios que se presentan en mi trabajo."},
            new string[] {"43","Acoso sexual","En mi trabajo estoy libre de conductas sexuales que afecten mi integridad física, psicológica y moral"},
            new string[] {"44","Salud auto percibida","Considero que el trabajo que realizo no me causa efectos negativos a mi salud física y mental"},
            new string[] {"45","Adicción al trabajo","Me resulta fácil relajarme cuando no estoy trabajando"},
            new string[] {"46","Doble presencia (laboral – familiar)","Siento que mis problemas familiares o personales no influyen en el desempeño de las actividades en el trabajo"},
            new string[] {"47","Condiciones del trabajo","Las instalaciones, ambientes, equipos, maquinaria y herramientas que utilizo para realizar el trabajo son las adecuadas para no sufrir accidentes de trabajo y enfermedades profesionales"},
            new string[] {"48","Acoso sexual","Mi trabajo está libre de acoso sexual"},
            new string[] {"49","Doble presencia (laboral – familiar)","En mi trabajo se me permite solucionar mis problemas familiares y personales"},
            new string[] {"50","Acoso laboral","Tengo un trabajo libre de conflictos estresantes, rumores maliciosos o calumniosos sobre mi persona."},
            new string[] {"51","Adicción al trabajo","Tengo un equilibrio y separo bien el trabajo de mi vida personal."},
            new string[] {"52","Estabilidad laboral y emocional","Estoy orgulloso de trabajar en mi empresa o institución"},
            new string[] {"53","Acoso discriminatorio","En mi trabajo se respeta mi ideología, opinión política, religiosa, nacionalidad y orientación sexual."},
            new string[] {"54","Estabilidad laboral y emocional","Mi trabajo y los aportes que realizo son valorados y me generan motivación."},
            new string[] {"55","Adicción al trabajo","Me siento libre de culpa cuando no estoy trabajando en algo"},
            new string[] {"56","Acoso discriminatorio","En mi trabajo no existen espacios de uso exclusivo de un grupo determinado de personas ligados a un privilegio, por ejemplo, cafetería exclusiva, baños exclusivos, etc., mismo que causa malestar y perjudica mi ambiente laboral"},
            new string[] {"57","Adicción al trabajo","Puedo dejar de pensar en el trabajo durante mi tiempo libre (pasatiempos, actividades de recreación, otros)"},
            new string[] {"58","Salud auto percibida","Considero que me encuentro física y mentalmente saludable"}
        };

        // Alias de encabezados con que vienen exportados algunos libros; al reconocer ítems solo se usa el del 48.
        static readonly Dictionary<int, string> Alias = new Dictionary<int, string> { { 48, "En mi trabajo no existe acoso sexual" }, { 9, "logran sus objetivos" } };

        /// <summary>
        /// The position of each option plus one is the value Valor returns for it and the digit
        /// stored in RESPUESTAS: "En desacuerdo" is 1 and "Completamente de acuerdo" is 4.
        /// </summary>
        public static readonly string[] Opciones = { "En desacuerdo", "Poco de acuerdo", "Parcialmente de acuerdo", "Completamente de acuerdo" };

        // Los 16 puntajes del instrumento: las 8 dimensiones y las 8 subdimensiones de «Otros puntos importantes».
        public class Dim { public string Nombre; public int[] Items; public bool Sub; }
        /// <summary>
        /// Indexes 0–7 hold the eight main dimensions, whose item sets together cover 1–58 without
        /// overlap; the gap-filling in Leer relies on that to find one main dimension for every
        /// item. Indexes 8–15 are subdimensions of item 35–58 and are flagged Sub. Grupo.PorDim,
        /// Grupo.Promedio and the report tables use this same index order.
        /// </summary>
        public static readonly Dim[] Dims = {
            D("Carga y ritmo de trabajo", false, R(1, 4)),
            D("Desarrollo de competencias", false, R(5, 8)),
            D("Liderazgo", false, R(9, 14)),
            D("Margen de acción y control", false, R(15, 18)),
            D("Organización del trabajo", false, R(19, 24)),
            D("Recuperación", false, R(25, 29)),
            D("Soporte y apoyo", false, R(30, 34)),
            D("Otros puntos importantes", false, R(35, 58)),
            D("Acoso discriminatorio", true, 35, 38, 53, 56),
            D("Acoso laboral", true, 41, 50),
            D("Acoso sexual", true, 43, 48),
            D("Adicción al trabajo", true, 36, 45, 51, 55, 57),
            D("Condiciones del trabajo", true, 40, 47),
            D("Doble presencia (laboral – familiar)", true, 46, 49),
            D("Estabilidad laboral y emocional", true, 37, 39, 42, 52, 54),
            D("Salud auto percibida", true, 44, 58)
        };
        /// <summary>
        /// Builds one Dim; the params list lets subdimensions pass their scattered item numbers
        /// directly.
        /// </summary>
        static Dim D(string n, bool sub, params int[] it) { return new Dim { Nombre = n, Items = it, Sub = sub }; }
        /// <summary>
        /// Inclusive range of item numbers, for example R(1, 4) gives {1, 2, 3, 4} and R(35, 58)
        /// gives 24 items.
        /// </summary>
        static int[] R(int a, int b) { return Enumerable.Range(a, b - a + 1).ToArray(); }

        // Niveles de riesgo de cada dimensión (rangos del MDT, según el número de ítems): debajo del segundo corte es riesgo alto y a partir del primero, bajo.
        public static string Nivel(int puntaje, int nItems) {
            // a is the lowest score still counted as low risk and b the lowest score counted as
            // medium, chosen by how many items the dimension sums.
            int a, b;
            // Only the item counts used in Dims (2, 4, 5, 6, 24) have their own cut-offs; 3 items
            // or any other count falls to the 58-item cut-offs of the global score.
            switch (nItems) {
                case 2: a = 7; b = 5; break;
                case 4: a = 13; b = 8; break;
                case 5: a = 16; b = 10; break;
                case 6: a = 18; b = 12; break;
                case 24: a = 73; b = 49; break;
                default: a = 175; b = 117; break; // 58 ítems
            }
            // Lower scores mean higher risk, for example 4 items scoring 10: 10 is not below 8 but
            // is below 13, so MEDIO; 58 items totalling 180 reach 175, so BAJO.
            return puntaje < b ? "ALTO" : (puntaje < a ? "MEDIO" : "BAJO");
        }
        // Los tres rangos de cada dimensión: bajo, medio, alto.
        public static string Rango(int nItems) {
            // Returns display text matching the cut-offs in Nivel for the same item count, ordered
            // low / medium / high risk.
            switch (nItems) {
                case 2: return "7-8 / 5-6 / 2-4";
                case 4: return "13-16 / 8-12 / 4-7";
                case 5: return "16-20 / 10-15 / 5-9";
                case 6: return "18-24 / 12-17 / 6-11";
                case 24: return "73-96 / 49-72 / 24-48";
                default: return "175-232 / 117-174 / 58-116";
            }
        }
        /// <summary>
        /// Decodes the RESPUESTAS string into a 59-slot array indexed by item number, with slot 0
        /// unused. A stored "4312…" gives v[1]=4, v[2]=3, v[3]=1. Missing characters leave 0 in
        /// their slots.
        /// </summary>
        public static int[] Respuestas(Registro r) {
            string s = r["RESPUESTAS"];
            int[] v = new int[59];
            for (int i = 0; i < 58 && i < s.Length; i++) v[i + 1] = s[i] - '0';
            return v;
        }
        /// <summary>
        /// Sums the item values of one dimension, for example Acoso sexual with item 43 = 4 and
        /// item 48 = 3 scores 7, which Nivel(7, 2) rates BAJO.
        /// </summary>
        public static int Puntaje(int[] resp, Dim d) { return d.Items.Sum(i => resp[i]); }

        /// <summary>
        /// Keeps the records of one year; a null company or "TODAS" keeps every company, otherwise
        /// Txt.MismaEmpresa decides the match.
        /// </summary>
        public static IEnumerable<Registro> Filas(int anio, string empresa) {
            return T.Filas.Values.Where(r => (int)r.Num("AÑO") == anio && (empresa == null || empresa == "TODAS" || Txt.MismaEmpresa(r["EMPRESA"], empresa)));
        }

        /// <summary>
        /// Builds one questionnaire record; it expects resp indexed 1–58 with values 1–4. The key
        /// is "PSI-" plus the first 16 hex digits of a new GUID. Answers are packed one digit per
        /// item in item order. GLOBAL is their sum and NIVEL uses the 58-item cut-offs. completadas
        /// is the count of items that Leer filled in. No name or ID is stored here.
        /// </summary>
        public static Registro Nueva(int anio, DateTime fecha, string empresa, string area, string sexo, string edad, int[] resp, string origen, string lote, string obs, int completadas) {
            Registro r = T.Nuevo("PSI-" + Guid.NewGuid().ToString("N").Substring(0, 16));
            string enc = new string(Enumerable.Range(1, 58).Select(i => (char)('0' + resp[i])).ToArray());
            int total = Enumerable.Range(1, 58).Sum(i => resp[i]);
            r.Set("AÑO", (double)anio);
            r.Set("FECHA", fecha.Date);
            r.Set("EMPRESA", empresa ?? "");
            r.Set("AREA", (area ?? "").Trim().ToUpperInvariant());
            r.Set("SEXO", sexo ?? "");
            r.Set("EDAD", edad ?? "");
            r.Set("ORIGEN", origen);
            r.Set("LOTE", lote ?? "");
            r.Set("RESPUESTAS", enc);
            r.Set("GLOBAL", (double)total);
            r.Set("NIVEL", Nivel(total, 58));
            r.Set("COMPLETADAS", (double)completadas);
            r.Set("OBSERVACIONES", obs ?? "");
            return r;
        }

        // ------------------------------------------------------------------
        // Participación anónima (clave «tipo|año|cédula») para repartir la encuesta sin repetir.
        // ------------------------------------------------------------------
        public static bool Participo(string tipo, int anio, string ced) { return TP.Filas.ContainsKey(tipo + "|" + anio + "|" + Txt.Cedula(ced)); }
        /// <summary>
        /// Uses the same "tipo|año|cédula" key that Participo checks, with the ID passed through
        /// Txt.Cedula both in the key and the CEDULA field; Guardar persists the returned records
        /// in one batch.
        /// </summary>
        public static Registro MarcaParticipacion(string tipo, int anio, string ced, string origen) {
            Registro r = TP.Nuevo(tipo + "|" + anio + "|" + Txt.Cedula(ced));
            r.Set("TIPO", tipo);
            r.Set("AÑO", (double)anio);
            r.Set("CEDULA", Txt.Cedula(ced));
            r.Set("FECHA", DateTime.Today);
            r.Set("ORIGEN", origen);
            return r;
        }

        // ------------------------------------------------------------------
        // Importación del cuestionario: soporta la tabla con los 58 ítems, la exportación «Base de datos» de la herramienta del MDT y las respuestas del formulario en línea. Lee área, sexo, edad, empresa, fecha y observaciones cuando vienen en sus columnas; las filas con hasta 4 ítems sin respuesta se completan con el promedio de su dimensión y las demás se rechazan. Las hojas con cédula y estado (el libro de participación) solo añaden al registro de participación.
        // ------------------------------------------------------------------
        private static string N(string s) { return Txt.Norm(s ?? ""); }
        // Quita el número de ítem del encabezado ("51. En mi trabajo…" → "EN MI TRABAJO…").
        static string SinNumero(string h) { return Regex.Replace(N(h), @"^(ITEM\s*)?\d{1,2}\s*[\.\-\):]\s*", "").Trim(); }
        /// <summary>
        /// Maps a column header to an item number 1–58, or 0 when it is not an item. Headers naming
        /// totals, levels or scores are rejected first. Then a leading number such as "12. Mi
        /// jefe…" or "ITEM 12) …" is trusted. Failing that, the header text without its number must
        /// be at least 15 characters. Its first 35 characters are compared both ways against each
        /// item's text, and the item-48 alias is checked last.
        /// </summary>
        public static int ItemDe(string encabezado) {
            string e = N(encabezado);
            if (e == "" || Regex.IsMatch(e, @"\b(TOTAL|RIESGO|RESULTADO|NIVEL|PUNTAJE)\b")) return 0;
            // Requires a separator and then some non-space text after the number, so a bare "12"
            // does not count as item 12.
            var m = Regex.Match(e, @"^(ITEM\s*)?(\d{1,2})\s*[\.\-\):]\s*\S");
            if (m.Success) {
                int n = int.Parse(m.Groups[2].Value);
                if (n >= 1 && n <= 58) return n;
            }
            string d = SinNumero(encabezado);
            if (d.Length < 15) return 0;
            for (int i = 0; i < Items.Length; i++) {
                string it = N(Items[i][2]);
                string pref = it.Substring(0, Math.Min(35, it.Length));
                // The comparison works in both directions, so a header cut short or one carrying
                // extra text after the item wording still matches; the first item in list order
                // wins.
                if (d.StartsWith(pref) || it.StartsWith(d.Substring(0, Math.Min(35, d.Length)))) return i + 1;
            }
            foreach (var al in Alias) if (d.Contains(N(al.Value)) && al.Key == 48) return 48;
            return 0;
        }
        /// <summary>
        /// Converts a cell to an answer 1–4, or 0 for blank or unrecognised content. Numbers must
        /// be whole, so "3" and "3,0" give 3 but "2,5" gives 0. Otherwise a "(n)" marker such as
        /// "Parcialmente de acuerdo (3)" wins over the wording. The option texts are recognised by
        /// their opening words, and "DESACUERDO" anywhere means 1.
        /// </summary>
        public static int Valor(string celda) {
            string t = N(celda);
            if (t == "") return 0;
            double v;
            if (double.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return v >= 1 && v <= 4 && v == Math.Floor(v) ? (int)v : 0;
            var m = Regex.Match(t, @"\(([1-4])\)");
            if (m.Success) return m.Groups[1].Value[0] - '0';
            if (t.StartsWith("COMPLETAMENTE")) return 4;
            if (t.StartsWith("PARCIALMENTE")) return 3;
            if (t.StartsWith("POCO")) return 2;
            if (t.Contains("DESACUERDO")) return 1;
            return 0;
        }
        /// <summary>
        /// Age bands that Edad assigns; their boundaries match the comparisons there.
        /// </summary>
        public static string[] RangosEdad { get { return Rangos; } }
        static readonly string[] Rangos = { "16-24 años", "25-34 años", "35-43 años", "44-52 años", "53 años o más" };

        /// <summary>
        /// Result of reading one file before anything is saved. Leidas counts rows with at least
        /// one answer. Validas counts the rows turned into records in Nuevas, and Rechazadas the
        /// rows dropped. Completadas counts rows that had some items filled in. Cedulas collects
        /// IDs from participation sheets without removing repeats. Participacion is only set later
        /// by Guardar.
        /// </summary>
        public class Importacion {
            public int Leidas, Validas, Completadas, Rechazadas;
            public string Hoja = "", Formato = "";
            public List<Registro> Nuevas = new List<Registro>();
            public List<string> Cedulas = new List<string>();
            public List<string> Avisos = new List<string>();
            public int Participacion;
            public int ItemsReconocidos;
        }
        /// <summary>
        /// Reads every sheet of the file and returns the parsed records without saving them. All
        /// records from one call share a single batch id built from the current time to the second.
        /// </summary>
        public static Importacion Leer(string archivo, string empresa, int anio) {
            var imp = new Importacion();
            string lote = "LOTE-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            foreach (var hoja in RegistrosMdt.LeerHojas(archivo)) {
                var filas = hoja.Value;
                int cab = -1, mejor = 0; Dictionary<int, int> map = null;
                // Looks in the first 40 rows for the row whose cells match the most distinct items
                // and takes it as the header; ties keep the earlier row. map goes from item number
                // to column index, and the first column matching an item is kept.
                for (int i = 0; i < Math.Min(40, filas.Count); i++) {
                    var m = new Dictionary<int, int>();
                    for (int j = 0; j < filas[i].Length; j++) { int it = ItemDe(filas[i][j]); if (it > 0 && !m.ContainsKey(it)) m[it] = j; }
                    if (m.Count > mejor) { mejor = m.Count; cab = i; map = m; }
                }
                // With fewer than 40 recognised items the sheet is not treated as a questionnaire
                // table. Instead it is searched, in its first 10 rows, for a header with an ID
                // column and a status column, and only participation IDs are taken from it.
                if (mejor < 40) {
                    // Sin tabla de ítems: libro de participación con cédula y estado.
                    for (int i = 0; i < Math.Min(10, filas.Count); i++) {
                        var enc = filas[i].Select(N).ToList();
                        int ic = enc.FindIndex(x => x.StartsWith("CEDULA"));
                        int ie = enc.FindIndex(x => x.Contains("ESTADO") || x.Contains("PARTICIPACION"));
                        if (ic >= 0 && ie >= 0) {
                            foreach (var f in filas.Skip(i + 1)) {
                                // Rows too short to reach both the ID and status columns are
                                // skipped.
                                if (f.Length <= Math.Max(ic, ie)) continue;
                                // Only rows whose status reads as completed, answered, done or
                                // ending in "SI", without "NO" or "INCOMPLET", count as participation.
                                if (!Regex.IsMatch(N(f[ie]), "COMPLET|RESPOND|SI$|REALIZAD") || Regex.IsMatch(N(f[ie]), @"\bNO\b|INCOMPLET")) continue;
                                // Blank IDs are not added; repeats are kept and removed later in
                                // Guardar.
                                string p = Txt.Cedula((f[ic] ?? "").Trim());
                                if (p != "") imp.Cedulas.Add(p);
                            }
                            // Only the first matching header row in a sheet is used, and its data
                            // rows run to the end of the sheet.
                            break;
                        }
                    }
                    continue;
                }
                // When several sheets hold item tables, these two fields end up describing the
                // last one read.
                imp.Hoja = hoja.Key; imp.ItemsReconocidos = mejor;
                var enc2 = filas[cab].Select(N).ToList();
                // Returns the first non-item column matching the patterns, tried in the given
                // order, so earlier patterns take priority; -1 means the column is absent and
                // celda then yields "".
                int Col(string[] pats) { foreach (var p in pats) { int i = enc2.FindIndex(x => Regex.IsMatch(x, p) && ItemDe(x) == 0); if (i >= 0) return i; } return -1; }
                // The specific area wordings are tried before the loose "AREA" so that a more
                // precise column wins when several mention the area.
                int cA = Col(new[] { @"AREA (EN EL QUE|DE) TRABAJ", @"^D\. AREA", @"^AREA", "DEPARTAMENTO", "AREA" });
                int cS = Col(new[] { "SEXO", "GENERO" });
                int cE = Col(new[] { "EDAD", "ETARIO" });
                int cEmp = Col(new[] { "EMPRESA" });
                int cFecha = Col(new[] { @"^A\. FECHA", @"^FECHA", "MARCA TEMPORAL" });
                int cObs = Col(new[] { "OBSERVACION" });
                // Labels the format by sheet name first, then by the "MARCA TEMPORAL" column; that
                // label goes into the import log.
                imp.Formato = N(hoja.Key).Contains("BASE DE DATOS") ? "Herramienta de tabulación del MDT / exportación «Base de datos»" : (enc2.Any(x => x.Contains("MARCA TEMPORAL")) ? "Respuestas de formulario en línea" : "Tabla con los 58 ítems");
                // Warns with the list of item numbers not found. Unfound items are always 0 in
                // every row, so with fewer than 54 recognised items every row of the sheet is
                // rejected below.
                if (mejor < 58) imp.Avisos.Add("Se reconocieron " + mejor + " de los 58 ítems en la hoja «" + hoja.Key + "»: faltan " + string.Join(", ", Enumerable.Range(1, 58).Where(x => !map.ContainsKey(x))) + ".");
                // Matriz de respuestas (1–4 por ítem) de cada cuestionario.
                foreach (var f in filas.Skip(cab + 1)) {
                    // Reads a cell by column index, returning "" for a missing column (-1) or a
                    // short row.
                    Func<int, string> celda = k => k < 0 || k >= f.Length ? "" : (f[k] ?? "").Trim();
                    var resp = new int[59]; int llenos = 0;
                    foreach (var kv in map) { resp[kv.Key] = Valor(celda(kv.Value)); if (resp[kv.Key] > 0) llenos++; }
                    if (llenos == 0) continue; // una fila sin ítems no es un cuestionario
                    imp.Leidas++;
                    // 54 of 58 answered means at most four blanks, counting items whose column was
                    // not found.
                    if (llenos < 54) { imp.Rechazadas++; continue; } // más de 4 ítems en blanco
                    int comp = 0;
                    // Each blank item gets the rounded mean of the answered items of its main
                    // dimension, not its subdimension. Rounding goes half away from zero. For
                    // example, Liderazgo answers 4,3,3,4,4 with item 12 blank average 3.6 and fill
                    // 4. A dimension with nothing answered fills 2. comp counts the filled items
                    // for this row.
                    for (int i = 1; i <= 58; i++) if (resp[i] <= 0) {
                        var d = Dims.First(x => !x.Sub && x.Items.Contains(i));
                        var nr = d.Items.Where(x => resp[x] > 0).ToList();
                        resp[i] = nr.Count > 0 ? (int)Math.Round(nr.Average(x => resp[x]), MidpointRounding.AwayFromZero) : 2;
                        comp++;
                    }
                    if (comp > 0) imp.Completadas++;
                    // Fecha (texto o número de serie; si falta o es de otro año, el primer día del mes en el año importado), empresa registrada y área.
                    DateTime fecha = Codec.TextoAFecha(celda(cFecha));
                    double nf;
                    if (!Seg.HayFecha(fecha) && double.TryParse(celda(cFecha), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out nf) && nf > 30000 && nf < 80000) fecha = DateTime.FromOADate(nf);
                    if (!Seg.HayFecha(fecha) || fecha.Year != anio) fecha = new DateTime(anio, Math.Min(12, DateTime.Today.Year == anio ? DateTime.Today.Month : 12), 1);
                    string empFila = celda(cEmp);
                    // Uses the first registered company that matches the row's company text, so
                    // records carry the registered spelling. A blank or unmatched cell falls back
                    // to the company chosen for the import.
                    string empReg = Cat.Empresas.Select(x => Cat.G(x, 0)).FirstOrDefault(x => empFila != "" && Txt.MismaEmpresa(x, empFila));
                    // Blank, dash or "NO ASIGNADO" areas are stored under a common label, which
                    // Nueva then trims and upper-cases like every area.
                    string area = celda(cA); if (area == "" || area == "—" || N(area) == "NO ASIGNADO") area = "(sin área)";
                    imp.Nuevas.Add(Nueva(anio, fecha, empReg ?? empresa, area, Sexo(celda(cS)), Edad(celda(cE)), resp, "IMPORTACIÓN", lote, celda(cObs), comp)); imp.Validas++;
                }
            }
            return imp;
        }
        /// <summary>
        /// "F…" and any "M…" except "MASC…" map to MUJER, and "H…" or "MASC…" map to HOMBRE. Blank
        /// or a dash gives "", and any other text is kept in its normalised form.
        /// </summary>
        public static string Sexo(string s) { string t = N(s); return t.StartsWith("M") && !t.StartsWith("MASC") ? "MUJER" : (t.StartsWith("F") ? "MUJER" : (t.StartsWith("H") || t.StartsWith("MASC") ? "HOMBRE" : (t == "" || t == "—" ? "" : t))); }
        /// <summary>
        /// Takes the first number in the text. A lone number above 1900 is read as a birth year and
        /// turned into an age using the current year. The result goes into a band, for example "30
        /// a 39" into 25-34 años. Text with no digits is returned normalised as it stands.
        /// </summary>
        public static string Edad(string s) {
            string t = N(s); if (t == "" || t == "—") return "";
            var nums = Regex.Matches(t, @"\d+").Cast<Match>().Select(m => int.Parse(m.Value)).ToList();
            if (nums.Count == 0) return t;
            int a = nums[0]; if (nums.Count == 1 && a > 1900) a = DateTime.Today.Year - a;
            return a < 25 ? Rangos[0] : (a < 35 ? Rangos[1] : (a < 44 ? Rangos[2] : (a < 53 ? Rangos[3] : Rangos[4])));
        }

        /// <summary>
        /// Saves what Leer parsed and returns the path of the archived copy; it throws when there
        /// are neither records nor participation IDs. The file is archived first so its copy path
        /// can be written into the import log. The batch id is taken from the first record so the
        /// log key matches every record's LOTE, which QuitarLote depends on.
        /// </summary>
        public static string Guardar(Importacion imp, string archivo, string empresa, int anio) {
            if (imp.Validas == 0 && imp.Cedulas.Count == 0) throw new Exception("El archivo no tiene cuestionarios válidos.");
            Sincronizar();
            string copia = RegistrosMdt.Archivar(archivo, RegistrosMdt.CarpetaTamizajes(empresa, anio));
            string lote = imp.Nuevas.Count > 0 ? imp.Nuevas[0]["LOTE"] : "LOTE-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            Db.GuardarVarios(T, imp.Nuevas);
            // IDs are de-duplicated and any already marked for this year are skipped, so importing
            // the same participation file twice adds no marks; Participacion reports only the new
            // ones.
            var marcas = imp.Cedulas.Distinct().Where(c => !Participo("PSICOSOCIAL", anio, c)).Select(c => MarcaParticipacion("PSICOSOCIAL", anio, c, "IMPORTACIÓN")).ToList();
            Db.GuardarVarios(TP, marcas); imp.Participacion = marcas.Count;
            RegistrarImportacion(lote, "PSICOSOCIAL", anio, empresa, archivo, copia, imp.Leidas, imp.Validas, imp.Formato + (imp.Completadas > 0 ? " · " + imp.Completadas + " con ítems sin respuesta completados" : "") + (imp.Rechazadas > 0 ? " · " + imp.Rechazadas + " rechazadas (más de 4 ítems sin respuesta)" : ""));
            return copia;
        }
        /// <summary>
        /// Writes one import-log entry keyed by the batch id. It stores the archived copy, the
        /// original path and its content hash, which YaImportado uses to detect repeat imports. It
        /// also stores row counts, the current user's initials (or Db.Usuario when no session user
        /// is set) and the detail text.
        /// </summary>
        public static void RegistrarImportacion(string lote, string tipo, int anio, string empresa, string original, string copia, int leidas, int validas, string detalle) {
            Registro r = TI.Nuevo(lote);
            r.Set("TIPO", tipo); r.Set("AÑO", (double)anio); r.Set("EMPRESA", empresa); r.Set("FECHA", DateTime.Now);
            r.Set("ARCHIVO", copia); r.Set("ORIGINAL", original); r.Set("HASH", Hash(original));
            r.Set("FILAS", (double)leidas); r.Set("IMPORTADAS", (double)validas);
            r.Set("USUARIO", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario); r.Set("DETALLE", detalle);
            Db.Guardar(r, false);
        }
        /// <summary>
        /// Returns the SHA-1 of the file contents as upper-case hex without dashes, or "" when the
        /// file cannot be opened or read.
        /// </summary>
        public static string Hash(string archivo) { try { using (var sha = SHA1.Create()) using (var fs = File.OpenRead(archivo)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""); } catch { return ""; } }
        /// <summary>
        /// Finds an earlier import of a file with identical contents for the same type and year; an
        /// unreadable file gives null instead of matching entries with an empty hash.
        /// </summary>
        public static Registro YaImportado(string archivo, string tipo, int anio) { string hash = Hash(archivo); return hash == "" ? null : TI.Filas.Values.FirstOrDefault(x => x["HASH"] == hash && x["TIPO"] == tipo && (int)x.Num("AÑO") == anio); }
        /// <summary>
        /// Picks the table from the log entry's type: PSICOSOCIAL uses this class's table and any
        /// other type uses DiagnosticoConsumo's. It calls Db.Guardar with true on each record whose
        /// LOTE equals the entry's key, then on the entry itself. It returns how many data records
        /// matched.
        /// </summary>
        public static int QuitarLote(Registro lote) {
            var t = lote["TIPO"] == "PSICOSOCIAL" ? T : DiagnosticoConsumo.T;
            var rm = t.Filas.Values.Where(r => r["LOTE"] == lote.Clave).ToList();
            foreach (var r in rm) Db.Guardar(r, true);
            Db.Guardar(lote, true);
            return rm.Count;
        }

        // ------------------------------------------------------------------
        // Resultados: porcentajes de riesgo global y de cada dimensión, promedios y evolución, con un tamaño mínimo de grupo y marcas de área crítica.
        // ------------------------------------------------------------------
        public class Grupo {
            /// <summary>
            /// Results of one group. Global and each PorDim row count records by level, at index 0
            /// low, 1 medium and 2 high. Promedio holds the mean score per dimension in Dims order.
            /// Visible is false under MIN_GRUPO records, and callers print "—" or nothing for such
            /// groups.
            /// </summary>
            public string Nombre; public int N; public bool Visible { get { return N >= MIN_GRUPO; } }
            public bool Critico;
            public int[] Global = new int[3];
            public int[][] PorDim = Dims.Select(x => new int[3]).ToArray();
            public double[] Promedio = new double[Dims.Length];
        }
        /// <summary>
        /// Any level other than BAJO or MEDIO, including an empty one, is counted as high.
        /// </summary>
        public static int Idx(string nivel) { return nivel == "BAJO" ? 0 : (nivel == "MEDIO" ? 1 : 2); }
        /// <summary>
        /// Percentage of a in n, returning 0 instead of dividing when n is zero or negative.
        /// </summary>
        public static double Pct(int a, int n) { return n <= 0 ? 0 : 100.0 * a / n; }
        /// <summary>
        /// Tallies one group. The global level comes from the stored NIVEL field, while each
        /// dimension level is recomputed from the decoded answers. A group is critical only when
        /// visible and when 20 % or more are high overall or 35 % or more in any dimension. For
        /// example, 10 records with 2 high overall give 20 % and mark it critical.
        /// </summary>
        static Grupo Sumar(string nombre, IEnumerable<Registro> l) {
            var g = new Grupo { Nombre = nombre };
            var sum = new double[Dims.Length];
            foreach (var r in l) {
                var resp = Respuestas(r);
                g.N++;
                g.Global[Idx(r["NIVEL"])]++;
                for (int i = 0; i < Dims.Length; i++) { int p = Puntaje(resp, Dims[i]); sum[i] += p; g.PorDim[i][Idx(Nivel(p, Dims[i].Items.Length))]++; }
            }
            for (int i = 0; i < Dims.Length; i++) g.Promedio[i] = g.N > 0 ? sum[i] / g.N : 0;
            g.Critico = g.Visible && (Pct(g.Global[2], g.N) >= CRITICA_GLOBAL || Enumerable.Range(0, Dims.Length).Any(k => Pct(g.PorDim[k][2], g.N) >= CRITICA_DIM));
            return g;
        }
        public class Resultados { public Grupo Total; public List<Grupo> Areas = new List<Grupo>(); public int Trabajadores; }
        /// <summary>
        /// Totals the year and company. Areas are summed in descending size, and areas under
        /// MIN_GRUPO are pooled into one extra group, which may itself stay under the minimum and
        /// so be hidden. Trabajadores is the staff count used as the participation denominator.
        /// </summary>
        public static Resultados Calcular(int anio, string empresa) {
            var filas = Filas(anio, empresa).ToList();
            var r = new Resultados { Total = Sumar("TOTAL", filas), Trabajadores = IndicadoresMdt.TotalTrabajadores(anio, empresa) };
            var otros = new List<Registro>();
            foreach (var g in filas.GroupBy(x => x["AREA"] == "" ? "(sin área)" : x["AREA"]).OrderByDescending(g => g.Count()))
                if (g.Count() >= MIN_GRUPO) r.Areas.Add(Sumar(g.Key, g)); else otros.AddRange(g);
            if (otros.Count > 0) r.Areas.Add(Sumar("Otras áreas (grupos de menos de " + MIN_GRUPO + ")", otros));
            return r;
        }

        // ------------------------------------------------------------------
        // Informe en PDF.
        // ------------------------------------------------------------------
        static void Tabla(DocFormato d, string[] cab, float[] w, IEnumerable<string[]> filas, Func<string[], Color?> color = null) {
            // Draws a table at a 42-point left margin. Column edges x come from the relative
            // widths scaled to d.Ancho, so widths {40, 60} over 500 points put the split at 242.
            // The first column is left-aligned and the others right-aligned 3 points inside their
            // right edge. The optional color applies only to the first cell.
            var p = d.P;
            const float M = 42f;
            float sx = w.Sum();
            var x = new float[w.Length + 1]; x[0] = M;
            for (int i = 0; i < w.Length; i++) x[i + 1] = x[i] + d.Ancho * w[i] / sx;
            Action enc = delegate {
                d.Asegurar(30);
                p.Rect(M, d.Y - 3, d.Ancho, 15, Color.FromArgb(221, 235, 247));
                for (int i = 0; i < cab.Length; i++) if (i == 0) p.Texto(x[0] + 3, d.Y, cab[0], 7.5f, true); else p.TextoDerecha(x[i + 1] - 3, d.Y, cab[i], 7.5f, true);
                d.Y += 15;
            };
            enc();
            foreach (var f in filas) {
                // When a 14-point row does not fit, the document is asked for far more room than
                // remains and the header is drawn again, so each continued table starts with its
                // column titles.
                if (!d.Cabe(14)) { d.Asegurar(9999); enc(); }
                Color? c = color == null ? null : color(f);
                for (int i = 0; i < f.Length && i < cab.Length; i++) if (i == 0) p.Texto(x[0] + 3, d.Y, f[0], 8f, false, c); else p.TextoDerecha(x[i + 1] - 3, d.Y, f[i], 8f, false);
                p.Linea(M, d.Y + 11.5f, M + d.Ancho, d.Y + 11.5f, 0.3f, 0.85f);
                d.Y += 13.5f;
            }
            d.Y += 6;
        }
        /// <summary>
        /// Formats a percentage with one decimal and " %", or "—" when the denominator is zero, as
        /// when the staff count is unknown.
        /// </summary>
        static string P(int a, int n) { return n <= 0 ? "—" : Pct(a, n).ToString("0.0") + " %"; }

        /// <summary>
        /// Writes the results section. It stops with a note when there are no records or fewer than
        /// MIN_GRUPO. Otherwise it prints participation, the global split and the per-dimension
        /// table. The area table and the multi-year table follow only when they add information.
        /// </summary>
        public static void Seccion(DocFormato d, int anio, string empresa, bool evolucion) {
            var r = Calcular(anio, empresa);
            d.Seccion("Evaluación de riesgo psicosocial " + anio + " (cuestionario del MDT)");
            if (r.Total.N == 0) { d.Parrafo("No hay cuestionarios registrados en " + anio + ".", 8.5f, false); return; }
            if (!r.Total.Visible) { d.Parrafo("Se registraron " + r.Total.N + " cuestionarios: menos de " + MIN_GRUPO + ", por confidencialidad no se muestran resultados.", 8.5f, false); return; }
            d.Fila("Cuestionarios aplicados:", r.Total.N + " de " + r.Trabajadores + " trabajadores (" + P(r.Total.N, r.Trabajadores) + ")", "Resultado global:", "Bajo " + P(r.Total.Global[0], r.Total.N) + " · Medio " + P(r.Total.Global[1], r.Total.N) + " · Alto " + P(r.Total.Global[2], r.Total.N));
            // Tabla de porcentajes por dimensión; en rojo las dimensiones con riesgo alto crítico.
            Tabla(d, new[] { "Dimensión", "Puntaje promedio", "Riesgo bajo", "Riesgo medio", "Riesgo alto" }, new float[] { 46, 14, 13, 13, 14 },
                Enumerable.Range(0, Dims.Length).Select(k => new[] { (Dims[k].Sub ? "   8. " : "") + Dims[k].Nombre, r.Total.Promedio[k].ToString("0.0") + " (" + Rango(Dims[k].Items.Length) + ")", P(r.Total.PorDim[k][0], r.Total.N), P(r.Total.PorDim[k][1], r.Total.N), P(r.Total.PorDim[k][2], r.Total.N) }),
                f => (f[4] != "—" && double.Parse(f[4].Replace(" %", "")) >= CRITICA_DIM) ? Color.FromArgb(192, 0, 0) : (Color?)null);
            // The critical-row colour above reads the printed high-risk text back into a number,
            // so it depends on P's "0.0 %" format.
            d.Parrafo("Rangos de la herramienta del MDT (bajo / medio / alto); a menor puntaje, mayor riesgo. En rojo: dimensiones con " + CRITICA_DIM + " % o más del personal en riesgo alto.", 7f, false);
            var areas = r.Areas.Where(a => a.Visible).ToList();
            // The area table appears when there are several visible areas, or one visible area
            // that does not hold every record; a single area equal to the total would repeat the
            // global line.
            if (areas.Count > 1 || (areas.Count == 1 && areas[0].N < r.Total.N)) {
                d.Seccion("Resultado global por área (áreas con " + MIN_GRUPO + " respuestas o más)");
                Tabla(d, new[] { "Área", "Respuestas", "Riesgo bajo", "Riesgo medio", "Riesgo alto", "Crítica" }, new float[] { 40, 12, 12, 12, 12, 12 },
                    areas.Select(a => new[] { a.Nombre, a.N.ToString(), P(a.Global[0], a.N), P(a.Global[1], a.N), P(a.Global[2], a.N), a.Critico ? "SÍ" : "" }),
                    f => f[5] == "SÍ" ? Color.FromArgb(192, 0, 0) : (Color?)null);
                var crit = areas.Where(a => a.Critico).ToList();
                d.Parrafo("Área crítica: " + CRITICA_GLOBAL + " % o más en riesgo alto global, o " + CRITICA_DIM + " % o más en riesgo alto en alguna dimensión." + (crit.Count > 0 ? " Áreas críticas: " + string.Join(", ", crit.Select(a => a.Nombre + " (" + string.Join(", ", Enumerable.Range(0, Dims.Length).Where(k => Pct(a.PorDim[k][2], a.N) >= CRITICA_DIM).Select(k => Dims[k].Nombre.ToLowerInvariant()).ToArray()) + ")")) + "." : " Ninguna."), 7.5f, false);
            }
            if (!evolucion) return;
            // Asks for the five years before the report year plus that year, and shows the table
            // only when at least two of them have records.
            var ev = Evolucion(anio, 5, empresa);
            if (ev.Count >= 2) {
                d.Seccion("Evolución: porcentaje del personal en riesgo alto por dimensión");
                var anios = ev.Select(x => x.Key).ToList();
                Tabla(d, new[] { "Dimensión" }.Concat(anios.Select(a => a.ToString())).Concat(new[] { "Var." }).ToArray(),
                    new[] { 40f }.Concat(anios.Select(a => 50f / anios.Count)).Concat(new[] { 10f }).ToArray(),
                    new[] { -1 }.Concat(Enumerable.Range(0, Dims.Length)).Select(k => new[] { k < 0 ? "RESULTADO GLOBAL" : Dims[k].Nombre }.Concat(ev.Select(x => x.Value.Visible ? P(k < 0 ? x.Value.Global[2] : x.Value.PorDim[k][2], x.Value.N) : "—")).Concat(new[] { Var(ev, k) }).ToArray()));
                d.Parrafo("Variación en puntos porcentuales (pp) = % en riesgo alto del año " + anio + " − % del año anterior con datos (negativo = mejora). Años con menos de " + MIN_GRUPO + " cuestionarios: «—».", 7f, false);
            }
        }
        /// <summary>
        /// Compares the latest two visible years in the list, not necessarily the report year and
        /// the one before. A change from 30.0 % to 22.5 % in high risk prints "-7.5 pp". k = -1
        /// selects the global result, and fewer than two visible years gives "—".
        /// </summary>
        static string Var(List<KeyValuePair<int, Grupo>> ev, int k) {
            var visibles = ev.Where(x => x.Value.Visible).ToList(); if (visibles.Count < 2) return "—";
            var a = visibles[visibles.Count - 1].Value; var b = visibles[visibles.Count - 2].Value;
            double va = Pct(k < 0 ? a.Global[2] : a.PorDim[k][2], a.N), vb = Pct(k < 0 ? b.Global[2] : b.PorDim[k][2], b.N);
            return (va - vb).ToString("+0.0;-0.0;0.0") + " pp";
        }
        /// <summary>
        /// Covers anioBase - n through anioBase inclusive, so n = 5 spans six years. Years without
        /// records are left out; years with fewer than MIN_GRUPO are kept but not visible.
        /// </summary>
        public static List<KeyValuePair<int, Grupo>> Evolucion(int anioBase, int n, string empresa) {
            var lista = new List<KeyValuePair<int, Grupo>>();
            for (int a = anioBase - n; a <= anioBase; a++) {
                var g = Sumar(a.ToString(), Filas(a, empresa));
                if (g.N > 0) lista.Add(new KeyValuePair<int, Grupo>(a, g));
            }
            return lista;
        }
        /// <summary>
        /// Builds the full PDF and returns the saved path; "TODAS" is shown as all companies. The
        /// file name carries the year, the company (via Txt.ArchivoSeguro, with spaces as
        /// underscores) and the current time to the second.
        /// </summary>
        public static string InformePdf(int anio, string empresa) {
            var d = new DocFormato("INFORME_PSICOSOCIAL", "Informe de resultados de la evaluación de riesgo psicosocial " + anio, empresa == "TODAS" ? "" : empresa, "");
            d.Fila("Instrumento:", "Cuestionario de evaluación de riesgo psicosocial del Ministerio del Trabajo (58 ítems, 8 dimensiones)");
            d.Fila("Empresa:", empresa == "TODAS" ? "Todas las empresas" : empresa, "Año:", anio.ToString());
            d.Espacio(4);
            Seccion(d, anio, empresa, true);
            d.Parrafo("El cuestionario es anónimo: CALNEVEX guarda solo empresa, área, sexo y rango de edad. Los resultados se muestran únicamente para grupos de " + MIN_GRUPO + " personas o más.", 7.5f, false);
            d.FirmasPar(DocFormato.Medico(Sesion.Usuario), new[] { "Responsable de la evaluación", "" });
            return d.Guardar(Docs.Ruta("Informes", "Evaluacion_psicosocial_" + anio + "_" + Txt.ArchivoSeguro(empresa == "TODAS" ? "Todas" : empresa).Replace(" ", "_") + "_" + DateTime.Now.ToString("HHmmss")));
        }
    }
}
