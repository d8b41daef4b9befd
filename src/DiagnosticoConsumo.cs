/*
 * Imports confidential substance-use interview answers from spreadsheet files, gives each person a
 * risk level and builds aggregated reports from the stored rows. Leer finds the title row of each
 * sheet and proposes a column mapping, reusing one stored earlier by GuardarMapeo. Preparar takes
 * that Lectura and turns the data rows into unsaved records through Nuevo, which computes NIVEL
 * with Nivel. Guardar takes the Resultado from Preparar, writes the records, marks participation
 * and logs the import. Calcular, Evolucion and Seccion summarise stored rows through Sumar and
 * hide groups of fewer than five people, while Cruce sets positive tests beside the latest
 * declared diagnosis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calnevex
{
    /// <summary>Diagnóstico de consumo de alcohol, tabaco y drogas del MDT. Tabla DiagConsumo.
    /// Entrevista confidencial: niveles de riesgo propios a partir de frecuencia, droga y reconocimiento
    /// (matriz de diagnóstico del MDT); AUDIT y ASSIST cuando el archivo trae puntaje.</summary>
    public static class DiagnosticoConsumo
    {
        public const string TABLA = "DiagConsumo";
        public const string SIN = "SIN CONSUMO", BAJO = "BAJO", MEDIO = "MEDIO", ALTO = "ALTO", MUY_ALTO = "MUY ALTO";
        /// <summary>
        /// Ordered from no risk to highest; Res seeds PorNivel from this array and Seccion prints
        /// the levels in this order.
        /// </summary>
        public static readonly string[] Niveles = { SIN, BAJO, MEDIO, ALTO, MUY_ALTO };
        public static readonly string[] Drogas = { "No consume", "Alcohol", "Tabaco", "Cannabis (Hachís, Marihuana, THC)", "Cocaína",
            "Base de Cocaína", "Anfetaminas (Speed)", "Drogas de Síntesis (Éxtasis, MDMA, Ketamina)", "Inhalantes (Aerosoles, Pegamentos, Disolventes, Éter)",
            "Opiáceos (Opio, Heroína, Morfina, Metadona)", "Hongos", "L.S.D", "Mezcalina", "Psilocibina", "Otro" };
        public static readonly string[] Frecuencias = { "De 5 a 7 días a la semana", "De 2 a 4 veces a la semana",
            "Al menos una vez a la semana", "De 2 a 12 veces al año", "Una vez al año", "No consume" };
        public static readonly string[] Factores = { "No aplica", "Agobio y tensión en el trabajo", "Acoso laboral", "Cansancio intenso, agobio",
            "Compañeros consumidores", "Contratos precarios (precariedad contractual)", "Curiosidad sobre los efectos de las drogas",
            "Dificultad en la resolución de problemas", "Elevados niveles de tensión y estrés laboral", "Existencia de expendio de drogas en el lugar de trabajo",
            "Familiares consumidores", "Insatisfacción con el tipo de trabajo que se realiza",
            "Insatisfacción con el trato que se recibe de los superiores y/o compañeros", "Inseguridad en cuanto al futuro laboral",
            "Largas ausencias del hogar por motivos laborales", "Mala situación económica en la familia", "Peligrosidad en el desempeño de la tarea",
            "Problemas de conciliación entre el trabajo y las tareas domésticas", "Sentimiento de estar poco capacitado para el puesto",
            "Síndrome del «burnout»", "Tareas rutinarias o monótonas", "Trabajos nocturnos, a destajo o de alto rendimiento", "Turnos rotatorios y cambiantes", "Otro" };
        public static readonly string[] Tratamientos = { "No aplica", "Desea recibir tratamiento con apoyo de la empresa",
            "Desea recibir tratamiento en forma particular", "No desea recibir tratamiento" };
        /// <summary>
        /// Prefixes of sheet names that carry no area meaning; a sheet whose normalized name starts
        /// with one of them is never used as an area name in Preparar.
        /// </summary>
        static readonly string[] HojasGenericas = { "HOJA", "SHEET", "RESPUESTAS", "DATOS", "BASE", "DIAGNOSTICO" };

        public static Tabla T { get { return Db.T(TABLA); } }
        public static void Sincronizar() { Db.Sincronizar(new[] { TABLA, "EncuestaParticipacion", "TamizajeImportaciones", "Nomina", "PruebasDeteccion" }); }
        public static System.Collections.Generic.IEnumerable<Registro> Filas(int anio, string empresa)
        {
            // A null empresa or "TODAS" turns the company filter off; AÑO is stored as a number,
            // so it is cast to int before comparing.
            return T.Filas.Values.Where(r => (int)r.Num("AÑO") == anio && (empresa == null || empresa == "TODAS"
                || InformesGestion.DeEmpresa(r["CEDULA"], r["EMPRESA"], empresa)));
        }
        /// <summary>Con varias aplicaciones en el año, cuenta el diagnóstico más reciente.</summary>
        public static Registro De(string ced, int anio)
        {
            // The argument and each stored CEDULA both go through Txt.Cedula, so they compare in
            // the same form.
            ced = Txt.Cedula(ced);
            return T.Filas.Values.Where(r => Txt.Cedula(r["CEDULA"]) == ced && (int)r.Num("AÑO") == anio)
                .OrderByDescending(r => r.Fecha("FECHA")).FirstOrDefault();
        }

        /// <summary>
        /// Null becomes empty before normalizing, and every check below compares this normalized
        /// text against uppercase patterns.
        /// </summary>
        static string N(string s) { return Txt.Norm(s ?? ""); }
        public static bool Ilicita(string droga)
        {
            var d = N(droga);
            // Alcohol, tobacco and every "no"/"none" answer are excluded, so any other non-empty
            // answer, including "Otro", counts as illicit.
            return d != "" && !d.StartsWith("NO ") && d != "NO" && !d.Contains("ALCOHOL") && !d.Contains("TABACO") && !d.Contains("NO APLICA") && d != "NINGUNA";
        }
        public static bool NoConsume(string droga)
        {
            var d = N(droga);
            // An empty answer counts as no consumption, so a row with no drug column is treated
            // the same as "No consume".
            return d == "" || d.StartsWith("NO CONSUME") || d == "NO" || d == "NINGUNA" || d == "NO APLICA";
        }
        /// <summary>Nivel derivado de la entrevista, matriz del diagnóstico MDT. Si el archivo trae el nivel
        /// calculado (instrumento diligenciado), el propio timbra.</summary>
        public static string Nivel(string instrumento, double puntaje, string nivelDado, string droga, string frecuencia, string reconoce)
        {
            var ins = N(instrumento);
            // AUDIT-C must be tested before AUDIT because "AUDIT-C" also starts with "AUDIT"; for
            // example AUDIT-C with a score of 5 gives MEDIO. A score of 0 skips all instrument
            // rules.
            if (puntaje > 0 && ins.StartsWith("AUDIT-C")) return puntaje >= 8 ? ALTO : puntaje >= 4 ? MEDIO : BAJO;
            // Full AUDIT bands: 0-7 BAJO, 8-15 MEDIO, 16-19 ALTO, 20 or more MUY ALTO; a score of
            // 17 gives ALTO.
            if (puntaje > 0 && ins.StartsWith("AUDIT")) return puntaje >= 20 ? MUY_ALTO : puntaje >= 16 ? ALTO : puntaje >= 8 ? MEDIO : BAJO;
            // ASSIST uses a higher MEDIO threshold for alcohol: a score of 6 gives MEDIO for
            // cannabis but BAJO for alcohol, and 27 or more is ALTO for any drug.
            if (puntaje > 0 && ins.StartsWith("ASSIST")) { bool alcohol = N(droga).Contains("ALCOHOL"); return puntaje >= 27 ? ALTO : puntaje >= (alcohol ? 11 : 4) ? MEDIO : BAJO; }
            var nd = N(nivelDado); if (nd != "")
            {
                // "MUY" is checked before ALTO because "MUY ALTO" also contains "ALTO"; a level
                // given in the file wins over the interview matrix.
                if (nd.Contains("MUY") || nd.Contains("DEPEND")) return MUY_ALTO;
                if (nd.Contains(ALTO) || nd.Contains("PERJUD")) return ALTO;
                if (nd.Contains(MEDIO) || nd.Contains("MODERADO")) return MEDIO;
                if (nd.Contains(BAJO)) return BAJO;
                if (nd.Contains("SIN")) return SIN;
            }
            // SIN only when both drug and frequency say no; a blank drug with "Una vez al año"
            // still falls through to the matrix and comes out BAJO.
            if (NoConsume(droga) && (N(frecuencia) == "" || N(frecuencia).StartsWith("NO"))) return SIN;
            string f = N(frecuencia);
            // "De 5 a 7 días a la semana" matches the pattern and gives ALTO, "Al menos una vez a
            // la semana" only contains SEMANA and gives MEDIO, and "De 2 a 12 veces al año"
            // matches neither and gives BAJO.
            string nivel = Regex.IsMatch(f, "5 A 7|2 A 4|2 A 7|DIARI") ? ALTO : f.Contains("SEMANA") ? MEDIO : BAJO;
            // An illicit drug never stays at BAJO.
            if (Ilicita(droga) && nivel == BAJO) nivel = MEDIO;
            // Acknowledging a problem lifts ALTO to MUY ALTO and any lower level straight to ALTO.
            if (N(reconoce).StartsWith("SI")) nivel = nivel == ALTO ? MUY_ALTO : ALTO;
            return nivel;
        }

        /// <summary>
        /// Filas holds every raw row of the sheet, Encabezado is the index of the title row in it,
        /// and Cab is that row trimmed with nulls turned into empty text.
        /// </summary>
        public class Hoja { public string Nombre; public List<string[]> Filas; public int Encabezado; public List<string> Cab; }
        public class Lectura
        {
            /// <summary>
            /// Hojas holds only sheets that have a title row and at least one non-blank row below
            /// it; Encabezados is the union of their titles in first-seen order; Mapeo goes from a
            /// Campos key to one header text.
            /// </summary>
            public List<Hoja> Hojas = new List<Hoja>();
            public List<string> Encabezados = new List<string>();
            public Dictionary<string, string> Mapeo = new Dictionary<string, string>();
        }
        /// <summary>Identifica la fila de títulos (tiene cédula y droga principal o puntaje).</summary>
        public static Lectura Leer(string archivo)
        {
            var lec = new Lectura();
            foreach (var kv in RegistrosMdt.LeerHojas(archivo))
            {
                // Only the first 25 rows of each sheet are searched for the title row.
                for (int i = 0; i < Math.Min(25, kv.Value.Count); i++)
                {
                    var cab = kv.Value[i].Select(N).ToList();
                    // Counts how many Campos fields have at least one matching cell in this row.
                    int puntos = Campos.Count(c => cab.Any(x => x != "" && Regex.IsMatch(x, c[2])));
                    // A title row needs at least four recognised fields plus an identifying or
                    // answer column; sheets whose name contains "OCULT" are ignored.
                    if (puntos >= 4 && cab.Any(x => Regex.IsMatch(x, "CEDULA|PRINCIPAL DROGA|DROGA PRINCIPAL|PUNTAJE|AUDIT|ASSIST TOTAL")) && !N(kv.Key).Contains("OCULT"))
                    {
                        var h = new Hoja { Nombre = kv.Key, Filas = kv.Value, Encabezado = i,
                            Cab = kv.Value[i].Select(x => (x ?? "").Trim()).ToList() };
                        // A title row with nothing under it still contributes headers but is not
                        // added as a sheet to import.
                        if (h.Filas.Skip(i + 1).Any(f => f.Any(c => !string.IsNullOrWhiteSpace(c)))) lec.Hojas.Add(h);
                        foreach (var c in h.Cab.Where(c => c != "" && !lec.Encabezados.Contains(c))) lec.Encabezados.Add(c);
                        // Only the first qualifying row of each sheet is taken as its title row.
                        break;
                    }
                }
            }
            var guardado = new Dictionary<string, string>();
            // A missing or unreadable stored mapping leaves guardado empty and every field falls
            // back to pattern matching.
            try
            {
                // The stored mapping is key=value pairs separated by the U+001F character;
                // splitting on the first '=' keeps any '=' inside the header text.
                foreach (var x in (Db.LeerConfig(CONFIG_MAPEO) ?? "").Split('\u001f'))
                {
                    var p = x.Split(new[] { '=' }, 2);
                    if (p.Length == 2) guardado[p[0]] = p[1];
                }
            }
            catch { }
            // Normalized headers already taken, so no header feeds two fields.
            var usados = new HashSet<string>();
            // Fields are mapped in Campos order, so an earlier field claims a header first; a
            // header such as "Cargo en la empresa" therefore goes to AREA before CARGO is tried.
            foreach (var c in Campos)
            {
                string g;
                // A stored choice is reused only if this file has that header and it is still
                // free.
                if (guardado.TryGetValue(c[0], out g) && lec.Encabezados.Any(x => N(x) == N(g)) && usados.Add(N(g)))
                    lec.Mapeo[c[0]] = lec.Encabezados.First(x => N(x) == N(g));
                else
                {
                    // Otherwise the first free header matching the field pattern is taken,
                    // skipping education-level headers for NIVEL and "otra" headers for
                    // DROGA_PRINCIPAL.
                    var m = lec.Encabezados.FirstOrDefault(x => !usados.Contains(N(x)) && Regex.IsMatch(N(x), c[2])
                        && !(c[0] == "NIVEL" && N(x).Contains("INSTRUCCION")) && !(c[0] == "DROGA_PRINCIPAL" && N(x).Contains("OTRA")));
                    if (m != null) { lec.Mapeo[c[0]] = m; usados.Add(N(m)); }
                }
            }
            return lec;
        }
        const string CONFIG_MAPEO = "DIAG_CONSUMO_MAPEO";
        public static void GuardarMapeo(Dictionary<string, string> mapeo)
        {
            // Fields mapped to empty text are dropped; a save failure is swallowed, which only
            // means the next Leer will not remember this mapping.
            try { Db.GuardarConfig(CONFIG_MAPEO, string.Join("\u001f", mapeo.Where(kv => kv.Value != "").Select(kv => kv.Key + "=" + kv.Value))); } catch { }
        }

        /// <summary>El archivo identifica a la persona, para poder hacerle seguimiento.</summary>
        public static bool Identifica(Dictionary<string, string> mapeo) { string v; return mapeo.TryGetValue("CEDULA", out v) && v != ""; }

        public class Resultado
        {
            /// <summary>
            /// Leidas counts rows with some answer; Duplicadas rows repeating a cédula already
            /// seen; SinCedula and FueraNomina rows still imported but without a match in the
            /// payroll.
            /// </summary>
            public int Leidas, Validas, SinCedula, FueraNomina, Duplicadas;
            public bool Anonimo;
            public List<Registro> Nuevas = new List<Registro>();
            public List<string> Avisos = new List<string>();
            public List<string> Cedulas = new List<string>();
        }
        public static Resultado Preparar(Lectura lec, Dictionary<string, string> mapeo, string empresa, int anio,
            string instrumentoDefecto, bool anonimo = true)
        {
            var res = new Resultado { Anonimo = anonimo };
            // One batch id for every row of this import, built from the current time to the
            // second.
            string lote = "LOTE-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            // Shared by all sheets, so a cédula repeated on another sheet is still a duplicate.
            var vistas = new HashSet<string>();
            foreach (var h in lec.Hojas)
            {
                var idx = new Dictionary<string, int>();
                foreach (var kv in mapeo) if (kv.Value != "")
                {
                    // Column positions are looked up per sheet, since each sheet can order its
                    // titles differently.
                    var ic = h.Cab.FindIndex(x => N(x) == N(kv.Value));
                    if (ic >= 0) idx[kv.Key] = ic;
                }
                // With no mapped area column and a sheet name that is not generic, the sheet name
                // itself becomes the area of its rows.
                bool porArea = !idx.ContainsKey("AREA") && !HojasGenericas.Any(g => N(h.Nombre).StartsWith(g));
                foreach (var f in h.Filas.Skip(h.Encabezado + 1))
                {
                    // Returns the trimmed cell for a field, or empty when the field is unmapped or
                    // the row is shorter than that column.
                    Func<string, string> F = c => { int i; return idx.TryGetValue(c, out i) && i < f.Length ? (f[i] ?? "").Trim() : ""; };
                    // Everything except letters and digits is stripped before Txt.Cedula, so dots,
                    // dashes and spaces in the cell do not matter.
                    string ced = Txt.Cedula(Regex.Replace(F("CEDULA"), @"[^\dA-Za-z]", ""));
                    // Rows without any answer column filled are skipped and not counted as read.
                    if (F("DROGA_PRINCIPAL") == "" && F("FRECUENCIA") == "" && F("PUNTAJE") == "" && F("NIVEL") == "" && F("RECONOCE") == "") continue;
                    res.Leidas++;
                    // Only the first row of each cédula is kept; rows without a cédula are never
                    // treated as duplicates.
                    if (ced != "" && !vistas.Add(ced)) { res.Duplicadas++; continue; }
                    var p = ced != "" ? Srv.Paciente(ced) : null;
                    if (ced == "") res.SinCedula++;
                    else if (p == null) res.FueraNomina++;
                    // A comma decimal is accepted; text that does not parse leaves the score at 0,
                    // which Nivel treats as no score.
                    double puntaje; double.TryParse(F("PUNTAJE").Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out puntaje);
                    string instr = F("INSTRUMENTO") != "" ? F("INSTRUMENTO") : instrumentoDefecto;
                    DateTime fecha = Codec.TextoAFecha(F("FECHA"));
                    // When the date text does not parse, a plain number strictly between 30000 and
                    // 80000 is read as a spreadsheet date serial.
                    double dserial; if (!Seg.HayFecha(fecha) && double.TryParse(F("FECHA"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dserial) && dserial > 30000 && dserial < 80000) fecha = DateTime.FromOADate(dserial);
                    // A missing date or one from another year is replaced by day 1 of the current
                    // month when importing the current year, or of month 12 for any other year.
                    if (!Seg.HayFecha(fecha) || fecha.Year != anio) fecha = new DateTime(anio, DateTime.Today.Year == anio ? DateTime.Today.Month : 12, 1);
                    string anioNac = F("ANIO_NAC");
                    // A missing birth year is taken from the payroll row when the person is found
                    // there.
                    if (anioNac == "" && p != null) { var pf = Srv.FilaNomina(ced); if (pf != null && Seg.HayFecha(pf.Fecha("FECHA_NACIMIENTO"))) anioNac = pf.Fecha("FECHA_NACIMIENTO").Year.ToString(); }
                    // In anonymous mode the cédula is kept apart only for participation marks and
                    // is not stored in the record.
                    if (anonimo && ced != "") res.Cedulas.Add(ced);
                    // Payroll data wins over the file for company, area, position and sex; the
                    // area then falls back to the file column and then to the sheet name. Age is
                    // computed here, so the age range survives even when the birth year is
                    // blanked.
                    var reg = Nuevo(anio, fecha.Date,
                        anonimo ? "" : ced,
                        p != null ? p.Empresa : empresa,
                        p != null && p.Area != "" ? p.Area : (F("AREA") != "" ? F("AREA") : (porArea ? h.Nombre.Trim() : "")),
                        p != null ? p.Puesto : F("CARGO"),
                        p != null && p.Sexo != "" ? p.Sexo : F("SEXO"),
                        anonimo ? "" : anioNac,
                        F("DROGA_PRINCIPAL") + (F("OTRA") != "" ? " (" + F("OTRA") + ")" : ""),
                        F("OTRAS_DROGAS"),
                        F("FRECUENCIA"), F("RECONOCE"), F("FACTOR"), F("TRATAMIENTO"), F("SENSIBILIZADO"),
                        instr, puntaje > 0 ? puntaje : 0, F("NIVEL"), "IMPORTACIÓN", lote, Psicosocial.Edad(anioNac));
                    res.Nuevas.Add(reg); res.Validas++;
                }
            }
            // The notice shown to the user depends on whether a cédula column exists and on the
            // anonymous choice.
            if (!Identifica(mapeo))
                res.Avisos.Add("Sin columna de cédula: los diagnósticos quedan anónimos y no hay marcas de participación para el aviso de pendientes.");
            else if (anonimo)
                res.Avisos.Add("Se guardarán de forma ANÓNIMA: sin cédula ni año de nacimiento (solo el rango de edad); las cédulas solo se usan para marcar quién participó, sin enlace con las respuestas.");
            else
                res.Avisos.Add("Se guardarán IDENTIFICADOS (con cédula): el detalle por persona y el cruce con las pruebas D/A solo los verá un usuario médico.");
            return res;
        }
        public static Registro Nuevo(int anio, DateTime fecha, string ced, string empresa, string area, string cargo, string sexo, string anioNac,
            string droga, string otras, string frecuencia, string reconoce, string factor, string tratamiento, string sensibilizado,
            string instrumento, double puntaje, string nivelDado, string origen, string lote, string edad = "")
        {
            // An identified record gets a key from year and cédula, so the same person and year
            // yield the same key; anonymous records get 16 characters of a fresh GUID.
            var r = T.Nuevo("DGC-" + (ced != "" ? anio + "-" + ced : Guid.NewGuid().ToString("N").Substring(0, 16)));
            r.Set("AÑO", (double)anio); r.Set("FECHA", fecha.Date); r.Set("CEDULA", ced);
            r.Set("EMPRESA", empresa ?? ""); r.Set("AREA", (area ?? "").ToUpperInvariant()); r.Set("CARGO", cargo ?? "");
            r.Set("SEXO", Psicosocial.Sexo(sexo)); r.Set("ANIO_NAC", anioNac ?? "");
            r.Set("DROGA_PRINCIPAL", droga ?? ""); r.Set("OTRAS_DROGAS", otras ?? "");
            r.Set("FRECUENCIA", frecuencia ?? ""); r.Set("RECONOCE", reconoce ?? "");
            r.Set("FACTOR", factor ?? ""); r.Set("TRATAMIENTO", tratamiento ?? ""); r.Set("SENSIBILIZADO", sensibilizado ?? "");
            // A score of 0 or less is stored as null rather than zero.
            r.Set("INSTRUMENTO", instrumento ?? ""); r.Set("PUNTAJE", puntaje > 0 ? (object)puntaje : null);
            // The stored level always goes through Nivel, using the raw drug, frequency and
            // acknowledgement texts.
            r.Set("NIVEL", Nivel(instrumento, puntaje, nivelDado, droga, frecuencia, reconoce));
            // An empty edad argument makes the age be computed from the birth year.
            r.Set("ORIGEN", origen); r.Set("LOTE", lote ?? ""); r.Set("EDAD", edad != "" ? edad : Psicosocial.Edad(anioNac));
            return r;
        }
        public static string Guardar(Resultado res, string archivo, string empresa, int anio, string detalle)
        {
            // Nothing is archived or written when no row was valid.
            if (res.Validas == 0) throw new Exception("El archivo no tiene diagnósticos válidos.");
            // Tables are synchronised before the archive and the writes below.
            Sincronizar();
            string dest = RegistrosMdt.Archivar(archivo, RegistrosMdt.CarpetaTamizajes(empresa, anio));
            Db.GuardarVarios(T, res.Nuevas);
            // Cédulas from identified records and from the anonymous list are merged,
            // deduplicated, and those already marked for this year are left out.
            var nuevas = res.Nuevas.Select(r => Txt.Cedula(r["CEDULA"])).Concat(res.Cedulas).Where(c => c != "" && !Psicosocial.Participo("CONSUMO", anio, c)).Distinct();
            var marcas = nuevas.Select(c => Psicosocial.MarcaParticipacion("CONSUMO", anio, c, "IMPORTACIÓN")).ToList();
            Db.GuardarVarios(Psicosocial.TP, marcas);
            // The batch id comes from the first record; Validas is never zero here, so the
            // time-based fallback is only a guard.
            Psicosocial.RegistrarImportacion(res.Nuevas.Count > 0 ? res.Nuevas[0]["LOTE"] : "LOTE-" + DateTime.Now.ToString("yyyyMMddHHmmss"), "CONSUMO", anio, empresa, archivo, dest, res.Leidas, res.Validas, detalle);
            return dest;
        }

        /// <summary>Resumen agregado: niveles de riesgo, sustancias, factores y tratamiento,
        /// mostrando solo grupos de cinco personas o más (confidencialidad del cumplimiento).</summary>
        public class Res
        {
            public int N, Trabajadores, DeseaTratamiento, Reconoce;
            /// <summary>
            /// Every level starts at zero so lookups by level in Seccion never fail.
            /// </summary>
            public Dictionary<string, int> PorNivel = Niveles.ToDictionary(x => x, x => 0);
            public Dictionary<string, int> PorSustancia = new Dictionary<string, int>();
            public Dictionary<string, int> PorFactor = new Dictionary<string, int>();
            public List<KeyValuePair<string, Res>> Areas = new List<KeyValuePair<string, Res>>();
            /// <summary>
            /// Groups under five people are not shown; for example an area with 4 people stays
            /// hidden.
            /// </summary>
            public bool Visible { get { return N >= 5; } }
        }
        public static string Sustancia(string d)
        {
            var n = N(d);
            if (NoConsume(d)) return "";
            if (n.Contains("ALCOHOL")) return "Alcohol";
            if (n.Contains("TABACO") || n.Contains("CIGARR")) return "Tabaco";
            if (n.Contains("CANNABIS") || n.Contains("MARIHUANA")) return "Cannabis";
            // "Base de cocaína" must be tested before "COCA", since it contains that text as well.
            if (n.Contains("BASE")) return "Base de cocaína";
            if (n.Contains("COCA")) return "Cocaína";
            return "Otras drogas";
        }
        static Res Sumar(IEnumerable<Registro> l, bool areas)
        {
            var r = new Res();
            var lista = l.ToList();
            foreach (var x in lista)
            {
                r.N++;
                var nivel = x["NIVEL"];
                // Any NIVEL text outside the five known levels is counted as BAJO.
                if (!r.PorNivel.ContainsKey(nivel)) nivel = BAJO;
                r.PorNivel[nivel]++;
                // The main drug and the comma- or semicolon-separated others are mapped to
                // substance groups and deduplicated, so a person counts once per group and the
                // percentages can add up to more than 100.
                foreach (var s in new[] { x["DROGA_PRINCIPAL"] }.Concat(x["OTRAS_DROGAS"].Split(',', ';')).Select(d => Sustancia(d)).Where(d => d != "").Distinct())
                {
                    int cs; r.PorSustancia.TryGetValue(s, out cs); r.PorSustancia[s] = cs + 1;
                }
                // Factors are counted by their exact trimmed text; "No aplica" is ignored.
                var f = x["FACTOR"].Trim(); if (f != "" && !N(f).StartsWith("NO APLICA"))
                {
                    int cf; r.PorFactor.TryGetValue(f, out cf); r.PorFactor[f] = cf + 1;
                }
                // Treatment is counted for answers that start with "desea" or are exactly "sí", so
                // "No desea recibir tratamiento" is not counted.
                if (N(x["TRATAMIENTO"]).StartsWith("DESEA") || N(x["TRATAMIENTO"]) == "SI") r.DeseaTratamiento++;
                if (N(x["RECONOCE"]).StartsWith("SI")) r.Reconoce++;
            }
            if (areas)
            {
                var otras = new List<Registro>();
                // Areas of five or more people get their own summary, largest first; smaller ones
                // are merged. With areas of 7, 3 and 2 people, one area is listed and "Otras
                // áreas" holds 5.
                foreach (var g in lista.GroupBy(x => x["AREA"] == "" ? "(sin área)" : x["AREA"]).OrderByDescending(g => g.Count()))
                {
                    if (g.Count() >= 5) r.Areas.Add(new KeyValuePair<string, Res>(g.Key, Sumar(g, false)));
                    else otras.AddRange(g);
                }
                // The merged group can still be under five, in which case Visible hides it in the
                // report.
                if (otras.Count > 0) r.Areas.Add(new KeyValuePair<string, Res>("Otras áreas (grupos de menos de " + 5 + ")", Sumar(otras, false)));
            }
            return r;
        }
        public static Res Calcular(int anio, string empresa)
        {
            var r = Sumar(Filas(anio, empresa), true);
            // The worker count comes from another source and can differ from N; Seccion uses it
            // only for the coverage percentage.
            r.Trabajadores = IndicadoresMdt.TotalTrabajadores(anio, empresa);
            return r;
        }
        public static System.Collections.Generic.List<string[]> Cruce(int anio, string empresa)
        {
            var l = new System.Collections.Generic.List<string[]>();
            // Only positive tests of the year for the company are taken, grouped by person so each
            // person gives one row.
            foreach (var g in Pruebas.Todas.Where(p => p.Fecha("FECHA").Year == anio && Pruebas.Positiva(p)
                && InformesGestion.DeEmpresa(p["CEDULA"], p["EMPRESA"], empresa)).GroupBy(p => Txt.Cedula(p["CEDULA"])))
            {
                // The latest diagnosis of that year, which can be null.
                var c = De(g.Key, anio);
                var d = g.OrderByDescending(x => x.Fecha("FECHA")).First();
                // Columns: cédula, name from the latest test, every positive test with its date
                // and type, the declared level and drug, and an alert when the person declared no
                // consumption or has no diagnosis.
                l.Add(new[] { g.Key, d["COLABORADOR"],
                    string.Join(", ", g.Select(x => Seg.F(x.Fecha("FECHA")) + " " + (x["TIPO"] == "ALCOHOL EN AIRE ESPIRADO" ? "alcohol" : "drogas")
                        + (x["SUSTANCIAS"] != "" ? " (" + x["SUSTANCIAS"] + ")" : ""))),
                    c == null ? "SIN DIAGNÓSTICO" : c["NIVEL"] + " · declaró: " + (c["DROGA_PRINCIPAL"] == "" ? "—" : c["DROGA_PRINCIPAL"]),
                    c != null && c["NIVEL"] == SIN ? "Declaró no consumir y tuvo una prueba positiva" : (c == null ? "Aplicar el diagnóstico" : "") });
            }
            return l;
        }
        public static System.Collections.Generic.List<KeyValuePair<int, Res>> Evolucion(int anioBase, int n, string empresa)
        {
            var l = new List<KeyValuePair<int, Res>>();
            // Covers n + 1 years ending at anioBase; years without records are left out rather
            // than reported as zero.
            for (int a = anioBase - n; a <= anioBase; a++)
            {
                var r = Sumar(Filas(a, empresa), false);
                if (r.N > 0) l.Add(new KeyValuePair<int, Res>(a, r));
            }
            return l;
        }
        /// <summary>
        /// Percentage with one decimal, or a dash when the denominator is zero or less; P(3, 8)
        /// gives "37.5 %".
        /// </summary>
        static string P(int a, int n) { return n <= 0 ? "—" : (100.0 * a / n).ToString("0.0") + " %"; }
        public static void Seccion(DocFormato d, int anio, string empresa, bool evolucion)
        {
            var r = Calcular(anio, empresa);
            d.Seccion("Diagnóstico de consumo de alcohol, tabaco y otras drogas " + anio);
            if (r.N == 0) { d.Parrafo("No hay diagnósticos registrados en " + anio + ".", 8.5f, false); return; }
            // With 1 to 4 diagnoses no figure is printed at all, not even the level breakdown.
            if (!r.Visible) { d.Parrafo("Se registraron " + r.N + " diagnósticos: menos de " + 5 + ", por confidencialidad no se muestran resultados.", 8.5f, false); return; }
            d.Fila("Personas evaluadas:", r.N + " de " + r.Trabajadores + " trabajadores (" + P(r.N, r.Trabajadores) + ")", "Desean tratamiento:", r.DeseaTratamiento.ToString());
            d.Fila("Nivel de riesgo:", string.Join(" · ", Niveles.Select(n => n.ToLowerInvariant() + " " + P(r.PorNivel[n], r.N))), null, null);
            d.Fila("Consumo por sustancia:", r.PorSustancia.Count == 0 ? "ninguna declarada" : string.Join(" · ",
                r.PorSustancia.OrderByDescending(x => x.Value).Select(x => x.Key + " " + P(x.Value, r.N))), null, null);
            if (r.PorFactor.Count > 0) d.Fila("Factores más citados:", string.Join(" · ",
                r.PorFactor.OrderByDescending(x => x.Value).Take(4).Select(x => x.Key + " (" + x.Value + ")")), null, null);
            var areas = r.Areas.Where(a => a.Value.Visible).ToList();
            // Areas are listed only when at least two are visible, so a single group never repeats
            // the overall figures.
            if (areas.Count > 1) foreach (var a in areas)
                d.Fila(a.Key + ":", a.Value.N + " evaluados · riesgo medio o mayor " + P(a.Value.PorNivel[MEDIO] + a.Value.PorNivel[ALTO] + a.Value.PorNivel[MUY_ALTO], a.Value.N), null, null);
            d.Parrafo("Escala: AUDIT 0-7 bajo, 8-15 medio, 16-19 alto, 20 o más muy alto; sin puntaje, según frecuencia, sustancia y si reconoce el problema (matriz de diagnóstico del MDT). Solo se muestran grupos de " + 5 + " personas o más.", 7, false);
            if (!evolucion) return;
            // Five years back plus the current one; the trend is printed only when two or more
            // visible years remain.
            var ev = Evolucion(anio, 5, empresa).Where(x => x.Value.Visible).ToList();
            if (ev.Count >= 2) foreach (var x in ev)
                d.Fila(x.Key + ":", x.Value.N + " evaluados · riesgo medio o mayor " + P(x.Value.PorNivel[MEDIO] + x.Value.PorNivel[ALTO] + x.Value.PorNivel[MUY_ALTO], x.Value.N) + " · consumo de alcohol " + P(x.Value.PorSustancia.ContainsKey("Alcohol") ? x.Value.PorSustancia["Alcohol"] : 0, x.Value.N), null, null);
        }

        public static string InformePdf(int anio, string empresa)
        {
            // With "TODAS" no company name goes into the header.
            var d = new DocFormato("INFORME_DIAG_CONSUMO", "Informe del diagnóstico de consumo de alcohol, tabaco y otras drogas " + anio,
                empresa == "TODAS" ? "" : empresa, "");
            d.Fila("Empresa:", empresa == "TODAS" ? "Todas las empresas" : empresa, "Año:", anio.ToString());
            d.Espacio(4);
            Seccion(d, anio, empresa, true);
            d.Parrafo("Informe con datos agregados, sin identificar a ninguna persona. El detalle individual es confidencial y solo lo consulta el médico.", 7.5f, false);
            d.FirmasPar(DocFormato.Medico(Sesion.Usuario), new[] { "Responsable de la evaluación", "" }, 46);
            // The time suffix keeps reports made on the same day from overwriting each other.
            return d.Guardar(Docs.Ruta("Informes", "Diagnostico_consumo_" + anio + "_" + Txt.ArchivoSeguro(empresa == "TODAS" ? "Todas" : empresa).Replace(" ", "_")
                + "_" + DateTime.Now.ToString("HHmmss")));
        }

        /// <summary>Campos del diagnóstico del MDT y los encabezados posibles del documento de respuestas.</summary>
        public static readonly string[][] Campos = {
            new[] { "CEDULA", "Cédula / pasaporte", "CEDULA|PASAPORTE|IDENTIFICACION" },
            new[] { "FECHA", "Fecha", "FECHA DEL DIAGNOSTICO|^FECHA|MARCA TEMPORAL" },
            new[] { "EMPRESA", "Empresa", "NOMBRE DE LA EMPRESA|^EMPRESA" },
            new[] { "AREA", "Área / departamento", "^AREA|DEPARTAMENTO|CARGO EN LA EMPRESA" },
            new[] { "CARGO", "Cargo / puesto", "CARGO ?/ ?PUESTO|PUESTO" },
            new[] { "SEXO", "Sexo / género", "GENERO|SEXO" },
            new[] { "ANIO_NAC", "Año de nacimiento", "ANO DE NACIMIENTO|NACIMIENTO" },
            new[] { "DROGA_PRINCIPAL", "Principal droga que consume", "PRINCIPAL DROGA|DROGA PRINCIPAL" },
            new[] { "OTRA", "Otra droga (especifique)", "ESPECIFIQUE|INDIQUE CUAL" },
            new[] { "OTRAS_DROGAS", "Otras drogas que consume", "OTRAS? DROGAS? QUE CONSUME" },
            new[] { "FRECUENCIA", "Frecuencia de consumo", "FRECUENCIA" },
            new[] { "RECONOCE", "Reconoce tener un problema de consumo", "RECONOCE" },
            new[] { "FACTOR", "Factores psicosociales relacionados", "FACTORES" },
            new[] { "TRATAMIENTO", "Tratamiento", "^\\d*\\.? ?TRATAMIENTO|TRATAMIENTO" },
            new[] { "SENSIBILIZADO", "Recibió sensibilización / charlas", "SENSIBILIZACION|CHARLAS" },
            new[] { "INSTRUMENTO", "Instrumento (AUDIT, ASSIST…)", "^INSTRUMENTO|INSTRUMENTO APLICADO" },
            new[] { "PUNTAJE", "Puntaje total (AUDIT / ASSIST)", "PUNTAJE|PUNTUACION|TOTAL AUDIT|AUDIT TOTAL|ASSIST TOTAL" },
            new[] { "NIVEL", "Nivel de riesgo (si ya viene calculado)", "NIVEL DE RIESGO|^RIESGO|^NIVEL$" }
        };
    }
}
