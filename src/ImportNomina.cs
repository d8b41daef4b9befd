/*
 * Reads an Excel payroll workbook through the ACE OLE DB provider and merges its rows into the
 * "Nomina" table, keyed by an Ecuadorian cédula. Callers use Hojas to list the sheets and Leer to
 * load one sheet as trimmed strings with a detected header row. Proponer then maps system fields
 * to column indexes, and Importar builds the changed records from that map. Importar can also
 * inactivate people missing from their company's file and, unless simulating, backs up the
 * database through Respaldo.Hacer before saving. Respaldo copies the database file into a backup
 * folder, prunes old or abandoned copies, and reports the newest one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.OleDb;
using System.Linq;

namespace Calnevex
{
    /// <summary>Importación de la nómina general desde Excel (.xlsx/.xlsm/.xlsb/.xls).</summary>
    public static class ImportNomina
    {
        /// <summary>
        /// Filas holds every row read, including any above the header; FilaEncabezado indexes into
        /// Filas, and Encabezados stays an empty array when the sheet has no rows.
        /// </summary>
        public class Hoja { public string Nombre; public List<string[]> Filas = new List<string[]>(); public int FilaEncabezado; public string[] Encabezados = new string[0]; }
        /// <summary>
        /// Respaldo is the backup path, or null when none was made; Avisos gets at most 15 row
        /// messages, plus a possible backup-failure message inserted at the front.
        /// </summary>
        public class Resultado { public int Nuevos, Actualizados, SinCambios, Inactivados, Omitidos; public string Respaldo; public List<string> Avisos = new List<string>(); }

        /// <summary>Campos que el sistema conoce, con los alias que se buscan en el encabezado.</summary>
        public static readonly string[][] Campos = new string[][]
        {
            new[]{"CEDULA","Cédula","CEDULA","CEDULA DE IDENTIDAD","NUMERO DE CEDULA","NO. CEDULA","IDENTIFICACION","NUMERO DE IDENTIFICACION","NO. IDENTIFICACION","CI","C.I.","DOCUMENTO","CEDULA/RUC"},
            new[]{"NOMBRE COMPLETO","Nombre completo","NOMBRE COMPLETO","APELLIDOS Y NOMBRES","NOMBRES Y APELLIDOS","COLABORADOR","EMPLEADO","TRABAJADOR","NOMBRE DEL EMPLEADO","NOMBRE"},
            new[]{"APELLIDOS","Apellidos (juntos)","APELLIDOS"},
            new[]{"NOMBRES","Nombres (juntos)","NOMBRES"},
            new[]{"APELLIDO_1","Primer apellido","APELLIDO_1","PRIMER APELLIDO","APELLIDO PATERNO"},
            new[]{"APELLIDO_2","Segundo apellido","APELLIDO_2","SEGUNDO APELLIDO","APELLIDO MATERNO"},
            new[]{"NOMBRE_1","Primer nombre","NOMBRE_1","PRIMER NOMBRE"},
            new[]{"NOMBRE_2","Segundo nombre","NOMBRE_2","SEGUNDO NOMBRE"},
            new[]{"FECHA_NACIMIENTO","Fecha de nacimiento","FECHA_NACIMIENTO","FECHA NACIMIENTO","FECHA DE NACIMIENTO","F. NACIMIENTO","F. NAC.","FEC. NAC.","NACIMIENTO"},
            new[]{"SEXO","Sexo","SEXO","GENERO"},
            new[]{"PUESTO_TRABAJO","Puesto de trabajo","PUESTO_TRABAJO","PUESTO DE TRABAJO","PUESTO","CARGO","OCUPACION","DENOMINACION DEL CARGO"},
            new[]{"DEPARTAMENTO","Departamento / área","DEPARTAMENTO","AREA","SECCION","CENTRO DE COSTO","UNIDAD"},
            new[]{"NOMBRE_EMPRESA","Empresa","NOMBRE_EMPRESA","EMPRESA","COMPANIA","RAZON SOCIAL"},
            new[]{"FECHA_INGRESO","Fecha de ingreso","FECHA_INGRESO","FECHA INGRESO","FECHA DE INGRESO","F. INGRESO","INGRESO"},
            new[]{"FECHA_SALIDA","Fecha de salida","FECHA_SALIDA","FECHA SALIDA","FECHA DE SALIDA","F. SALIDA","SALIDA"},
            new[]{"TELEFONO","Teléfono","TELEFONO","CELULAR","TELEFONO CELULAR","MOVIL","TELF."},
            new[]{"CORREO","Correo","CORREO","EMAIL","E-MAIL","CORREO ELECTRONICO","MAIL"},
            new[]{"ESTADO","Estado","ESTADO","SITUACION","ESTATUS"},
            new[]{"datos_numero_archivo","N° de archivo","DATOS_NUMERO_ARCHIVO","NUMERO DE ARCHIVO","N° ARCHIVO","ARCHIVO"}
        };

        /// <summary>
        /// Chooses the Extended Properties by extension: ".xls" gives "Excel 8.0", ".xlsm" gives
        /// "Excel 12.0 Macro", ".xlsb" gives "Excel 12.0", and anything else, ".xlsx" included,
        /// gives "Excel 12.0 Xml". HDR=NO returns the first row as data, so Leer must find the
        /// header itself; IMEX=1 reads mixed-type columns as text.
        /// </summary>
        static string Conexion(string archivo)
        {
            string ext = Path.GetExtension(archivo).ToLowerInvariant();
            string proveedor = ext == ".xls" ? "Excel 8.0" : ext == ".xlsm" ? "Excel 12.0 Macro" : ext == ".xlsb" ? "Excel 12.0" : "Excel 12.0 Xml";
            return "Provider=Microsoft.ACE.OLEDB.16.0;Data Source=" + archivo + ";Extended Properties=\"" + proveedor + ";HDR=NO;IMEX=1\";";
        }

        /// <summary>
        /// Sheet tables come back from the schema with a trailing '$', and may be wrapped in single
        /// quotes. Entries without the '$' and entries containing "FilterDatabase" are skipped, and
        /// the '$' is removed from the returned names.
        /// </summary>
        public static List<string> Hojas(string archivo)
        {
            var hojas = new List<string>();
            using (var con = new OleDbConnection(Conexion(archivo)))
            {
                con.Open();
                var esquema = con.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                foreach (System.Data.DataRow r in esquema.Rows)
                {
                    string n = Convert.ToString(r["TABLE_NAME"]).Trim('\'');
                    if (n.EndsWith("$") && !n.Contains("FilterDatabase")) hojas.Add(n.TrimEnd('$'));
                }
            }
            return hojas;
        }

        /// <summary>
        /// Reads the whole sheet into a DataTable and turns each cell into a trimmed string, with
        /// DBNull becoming "". It then picks the header row by looking for a known cédula alias.
        /// </summary>
        public static Hoja Leer(string archivo, string hoja)
        {
            var h = new Hoja { Nombre = hoja };
            using (var con = new OleDbConnection(Conexion(archivo)))
            using (var da = new OleDbDataAdapter("SELECT * FROM [" + hoja.Replace("]", "") + "$]", con))
            {
                var dt = new System.Data.DataTable();
                da.Fill(dt);
                // Invariant culture keeps any decimal separator as '.', which the ".0" stripping
                // in CedulaValida and the phone handling relies on.
                foreach (System.Data.DataRow r in dt.Rows)
                    h.Filas.Add(r.ItemArray.Select(o => o == null || o is DBNull ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture).Trim()).ToArray());
            }
            // detectar fila de encabezados: la primera de las 20 primeras que tenga un encabezado de cédula conocido
            h.FilaEncabezado = 0;
            // Only the first 20 rows are searched; Skip(2) passes over the key and display label
            // of Campos[0]. If no row matches, FilaEncabezado stays 0 and the first row is treated
            // as the header.
            for (int i = 0; i < Math.Min(20, h.Filas.Count); i++)
                if (h.Filas[i].Any(c => Campos[0].Skip(2).Contains(Txt.Norm(c)))) { h.FilaEncabezado = i; break; }
            // Guarded because an empty sheet has no row 0 to use.
            if (h.Filas.Count > 0) h.Encabezados = h.Filas[h.FilaEncabezado];
            return h;
        }

        /// <summary>Propone qué columna del archivo corresponde a cada campo del sistema.</summary>
        public static Dictionary<string, int> Proponer(string[] encabezados)
        {
            // Each Campos entry is key, display label, then aliases. Every header column can be
            // claimed by only one field (usados), so Campos order decides ties: CEDULA is matched
            // before any later field can take its column.
            var map = new Dictionary<string, int>();
            var usados = new HashSet<int>();
            // Headers are normalized with Txt.Norm, '_' becomes a space and 'º' becomes '°', so
            // "N_º ARCHIVO"-style headers can equal aliases written with '°'.
            var norm = encabezados.Select(e => Txt.Norm(e).Replace("_", " ").Replace("º", "°")).ToArray();
            // coincidencia exacta primero
            foreach (var c in Campos)
                for (int i = 0; i < norm.Length; i++)
                    if (!usados.Contains(i) && c.Skip(2).Any(a => Txt.Norm(a).Replace("_", " ") == norm[i])) { map[c[0]] = i; usados.Add(i); break; }
            // coincidencia por contenido después
            foreach (var c in Campos)
            {
                if (map.ContainsKey(c[0])) continue;
                // Second pass matches by containment, for example "NUMERO DE CEDULA DEL
                // TRABAJADOR" contains "NUMERO DE CEDULA". Aliases shorter than 6 normalized
                // characters are left out here, since "CI" would otherwise match inside
                // "OCUPACION".
                for (int i = 0; i < norm.Length; i++)
                    if (!usados.Contains(i) && c.Skip(2).Any(a => Txt.Norm(a).Length >= 6 && norm[i].Contains(Txt.Norm(a).Replace("_", " ")))) { map[c[0]] = i; usados.Add(i); break; }
            }
            // Every field ends up as a key, and -1 marks no column, which Importar's get treats as
            // blank.
            foreach (var c in Campos) if (!map.ContainsKey(c[0])) map[c[0]] = -1;
            return map;
        }

        /// <summary>
        /// Returns DateTime.MinValue for a blank cell, and callers compare against it to skip the
        /// field.
        /// </summary>
        static DateTime Fecha(string s)
        {
            s = (s ?? "").Trim();
            if (s == "") return DateTime.MinValue;
            double num;
            // Numbers between 1000 and 80000 are taken as Excel serial days, for example 36526
            // becomes 2000-01-01.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out num) && num > 1000 && num < 80000)
                return DateTime.FromOADate(num);
            DateTime d;
            // The invariant parse is used only for text containing ':', that is, a date with a
            // time. All other text goes to Codec.TextoAFecha.
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) && s.Contains(":"))
                return d.Date; // fecha y hora → guardar solo la fecha
            return Codec.TextoAFecha(s);
        }

        /// <summary>Cédula limpia y validada; "" si no es una cédula de Ecuador válida.</summary>
        public static string CedulaValida(string s)
        {
            s = (s ?? "").Trim();
            if (s.EndsWith(".0")) s = s.Substring(0, s.Length - 2);
            s = new string(s.Where(char.IsDigit).ToArray());
            if (s.Length == 9 || s.Length == 10 || s.Length == 13)
            {
                s = Txt.Cedula(s).Substring(0, 10);
                int prov = int.Parse(s.Substring(0, 2));
                // && binds tighter than ||, so the rule reads prov < 1 || (prov > 24 && prov !=
                // 30): codes 01 to 24 and 30 pass.
                if (prov < 1 || prov > 24 && prov != 30) return "";
                return s;
            }
            return "";
        }

        /// <summary>Importa la nómina. mapa: campo del sistema → índice de columna del archivo (o -1).</summary>
        public static Resultado Importar(Hoja h, Dictionary<string, int> mapa, string empresaFija, bool inactivarAusentes, bool soloSimular = false)
        {
            var r = new Resultado();
            // t.Filas is looked up by cédula as its key, with a scan as the fallback below.
            Tabla t = Db.T("Nomina");
            // Yields "" for unmapped fields (-1), absent keys and rows shorter than the mapped
            // index.
            Func<string[], string, string> get = (fila, campo) =>
            {
                int idx;
                return mapa.TryGetValue(campo, out idx) && idx >= 0 && idx < fila.Length ? fila[idx].Trim() : "";
            };
            var cambios = new List<Registro>();
            // Serves twice: it rejects repeated cédulas within the file, and later it spares these
            // people from inactivation.
            var vistas = new HashSet<string>(); // cédulas vistas en este archivo
            var empresasArchivo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // es-EC is used for ToUpper so Spanish letters are upper-cased under that culture.
            var ci = new System.Globalization.CultureInfo("es-EC");
            for (int i = h.FilaEncabezado + 1; i < h.Filas.Count; i++)
            {
                string[] fila = h.Filas[i];
                // Fully blank rows are skipped without being counted as omitted.
                if (fila.All(c => c == "")) continue;
                string ced = CedulaValida(get(fila, "CEDULA"));
                // The reported row number is i + 1, the 1-based position among the rows read.
                if (ced == "") { r.Omitidos++; if (r.Avisos.Count < 15) r.Avisos.Add("Fila " + (i + 1) + ": cédula no válida (" + get(fila, "CEDULA") + ")"); continue; }
                // The first occurrence of a cédula wins, and later duplicates are omitted.
                if (!vistas.Add(ced)) { r.Omitidos++; if (r.Avisos.Count < 15) r.Avisos.Add("Fila " + (i + 1) + ": cédula repetida " + ced); continue; }

                // Separate name columns take precedence. Combined APELLIDOS or NOMBRES are split
                // at the first space, and NOMBRE COMPLETO is used only if the first surname is
                // still empty.
                string apellido1 = get(fila, "APELLIDO_1"), apellido2 = get(fila, "APELLIDO_2"), nombre1 = get(fila, "NOMBRE_1"), nombre2 = get(fila, "NOMBRE_2");
                string apellidos = get(fila, "APELLIDOS"), nombres = get(fila, "NOMBRES"), completo = get(fila, "NOMBRE COMPLETO");
                // separar nombre completo si vienen juntos
                if (apellido1 == "" && apellidos != "")
                {
                    var p = apellidos.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    apellido1 = p.FirstOrDefault() ?? ""; apellido2 = string.Join(" ", p.Skip(1));
                }
                if (nombre1 == "" && nombres != "")
                {
                    var p = nombres.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    nombre1 = p.FirstOrDefault() ?? ""; nombre2 = string.Join(" ", p.Skip(1));
                }
                if (apellido1 == "" && completo != "")
                {
                    var p = completo.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Se asume nombres y apellidos con formato: APELLIDO1 APELLIDO2 NOMBRE1 NOMBRE2
                    if (p.Length >= 1) apellido1 = p[0];
                    if (p.Length >= 2) apellido2 = p[1];
                    if (p.Length >= 3) nombre1 = p[2];
                    // Example: "PEREZ LOPEZ JUAN CARLOS ANDRES" gives PEREZ, LOPEZ, JUAN and
                    // "CARLOS ANDRES".
                    if (p.Length >= 4) nombre2 = string.Join(" ", p.Skip(3));
                }
                if (completo == "") completo = string.Join(" ", new[] { apellido1, apellido2, nombre1, nombre2 }.Where(x => x != ""));
                // A row with no name from any source is omitted.
                if (completo == "") { r.Omitidos++; if (r.Avisos.Count < 15) r.Avisos.Add("Fila " + (i + 1) + ": sin nombre (" + ced + ")"); continue; }

                // A non-empty empresaFija replaces the file's company column for every row. The
                // companies collected here define the scope of the inactivation pass.
                string empresa = empresaFija != "" ? empresaFija : get(fila, "NOMBRE_EMPRESA");
                if (empresa != "") empresasArchivo.Add(empresa);

                Registro existente;
                // buscar por cédula directamente
                t.Filas.TryGetValue(ced, out existente);
                // Linear fallback for stored rows whose key differs from the normalized cédula.
                if (existente == null) existente = t.Filas.Values.FirstOrDefault(x => Txt.Cedula(x["CEDULA"]) == ced);
                // Edits go to the Copia or to a new record, and the serialized Raw kept in antes
                // lets the code tell later whether anything changed.
                Registro rec = existente != null ? existente.Copia() : t.Nuevo(ced);
                string antes = Codec.Unir(rec.Raw);

                // Null or empty values are ignored so blank cells never erase stored data, and
                // columns the table lacks are skipped.
                Action<string, object> set = (col, val) => { if (val == null || (val is string && (string)val == "")) return; if (t.Idx(col) >= 0) rec.Set(col, val); };
                set("CEDULA", ced);
                set("NOMBRE COMPLETO", completo.ToUpper(ci));
                set("APELLIDO_1", apellido1.ToUpper(ci)); set("APELLIDO_2", apellido2.ToUpper(ci));
                set("NOMBRE_1", nombre1.ToUpper(ci)); set("NOMBRE_2", nombre2.ToUpper(ci));
                DateTime fnac = Fecha(get(fila, "FECHA_NACIMIENTO"));
                // EDAD is recomputed from the birth date as of today on every import.
                if (fnac > DateTime.MinValue) { set("FECHA_NACIMIENTO", fnac.Date); set("EDAD", (double)Srv.Edad(fnac, DateTime.Today)); }
                string sexo = Txt.Norm(get(fila, "SEXO"));
                // "MASCULINO" or "HOMBRE" become Hombre, while "FEMENINO" or "MUJER" become Mujer.
                // The MUJ check must come before the plain M test, and any other value is stored
                // as written.
                if (sexo != "") set("SEXO", sexo.StartsWith("M") && !sexo.StartsWith("MUJ") ? "Hombre" : sexo.StartsWith("H") ? "Hombre" : sexo.StartsWith("F") || sexo.StartsWith("MUJ") ? "Mujer" : get(fila, "SEXO"));
                set("PUESTO_TRABAJO", get(fila, "PUESTO_TRABAJO").ToUpper(ci));
                // When CambiosBarco.Mantener returns true, the stored department is left as is.
                if (!CambiosBarco.Mantener(ced)) set("DEPARTAMENTO", get(fila, "DEPARTAMENTO").ToUpper(ci));
                set("NOMBRE_EMPRESA", empresa.ToUpper(ci));
                DateTime fing = Fecha(get(fila, "FECHA_INGRESO"));
                if (fing > DateTime.MinValue) set("FECHA_INGRESO", fing.Date);
                DateTime fsal = Fecha(get(fila, "FECHA_SALIDA"));
                if (fsal > DateTime.MinValue) set("FECHA_SALIDA", fsal.Date);
                string tel = get(fila, "TELEFONO");
                // Numeric phone cells can arrive with ".0", which is removed before the
                // leading-zero rule below.
                if (tel.EndsWith(".0")) tel = tel.Substring(0, tel.Length - 2);
                // 9 dígitos: si empieza en 9 falta el 0 del móvil; si empieza en 2 o 4 es fijo y el 0 de la provincia se perdió al pasarlo a número
                if (tel.Length == 9 && tel.All(char.IsDigit) && (tel[0] == '9' || tel[0] == '2' || tel[0] == '4')) tel = "0" + tel;
                set("TELEFONO", tel);
                set("CORREO", get(fila, "CORREO").ToLowerInvariant());
                set("datos_numero_archivo", get(fila, "datos_numero_archivo"));
                // Words starting INAC, RETIR, BAJA or DESVINC, or an exit date of today or
                // earlier, give INACTIVO; otherwise the row is forced to ACTIVO. Example: a blank
                // status with exit date tomorrow stays ACTIVO.
                string est = Txt.Norm(get(fila, "ESTADO"));
                if (est.StartsWith("INAC") || est.StartsWith("RETIR") || est.StartsWith("BAJA") || est.StartsWith("DESVINC")) set("ESTADO", "INACTIVO");
                else if (fsal > DateTime.MinValue && fsal.Date <= DateTime.Today) set("ESTADO", "INACTIVO");
                else set("ESTADO", "ACTIVO"); // el archivo maestro manda
                // New records are always queued, while existing ones are queued only if their
                // serialized Raw differs from antes.
                if (existente == null) { r.Nuevos++; cambios.Add(rec); }
                else if (Codec.Unir(rec.Raw) != antes) { r.Actualizados++; cambios.Add(rec); }
                else r.SinCambios++;
            }

            // trabajadores que ya no están en el archivo de la empresa → inactivos
            if (inactivarAusentes && empresasArchivo.Count > 0)
            {
                // Iterates a ToList snapshot of the rows. This pass runs only when at least one
                // company was seen, and only touches active people of those companies absent from
                // the file.
                foreach (Registro rec in t.Filas.Values.ToList())
                {
                    if (vistas.Contains(Txt.Cedula(rec["CEDULA"]))) continue;
                    if (Txt.Norm(rec["ESTADO"]) == "INACTIVO") continue;
                    if (!empresasArchivo.Any(e => Txt.MismaEmpresa(e, rec["NOMBRE_EMPRESA"]))) continue; // sin verlo en el archivo de su empresa no se inactiva
                    Registro cp = rec.Copia(); cp.Set("ESTADO", "INACTIVO");
                    // The exit date is set to today only when the column exists and is still
                    // empty.
                    if (t.Idx("FECHA_SALIDA") >= 0 && rec["FECHA_SALIDA"] == "") cp.Set("FECHA_SALIDA", DateTime.Today);
                    cambios.Add(cp); r.Inactivados++;
                }
            }

            // With soloSimular the counts are returned with no backup and no save.
            if (!soloSimular && cambios.Count > 0)
            {
                // A failed backup doesn't stop the save; its message goes first in Avisos.
                try { r.Respaldo = Respaldo.Hacer("antes_nomina"); } catch (Exception ex) { r.Avisos.Insert(0, "No se pudo hacer el respaldo previo: " + ex.Message); }
                // Saves in batches of 500, so 1,234 changes are saved as 500, 500 and 234.
                for (int i = 0; i < cambios.Count; i += 500)
                    Db.GuardarVarios(t, cambios.Skip(i).Take(500).ToList());
            }
            return r;
        }
    }

    /// <summary>Copia de la base de datos. Se guardan 30 días.</summary>
    public static class Respaldo
    {
        public const int DiasGuardados = 30;
        /// <summary>
        /// Every backup file, including the daily one HacerSiFalta checks, lives in this folder
        /// under Cfg.CarpetaSistema.
        /// </summary>
        public static string Carpeta { get { return Path.Combine(Cfg.CarpetaSistema, "Datos", "Respaldos"); } }

        /// <summary>Respaldo de hoy si todavía no hay uno. null si no se necesita.</summary>
        public static string HacerSiFalta()
        {
            // Returns null when there is no database file or today's unsuffixed copy already
            // exists; otherwise it makes that copy.
            if (!File.Exists(Cfg.RutaBase)) return null;
            string hoy = Path.Combine(Carpeta, "calnevex_datos_" + DateTime.Today.ToString("yyyy-MM-dd") + ".accdb");
            if (File.Exists(hoy)) return null;
            return Hacer("");
        }

        public static string Hacer(string sufijo)
        {
            Directory.CreateDirectory(Carpeta);
            // With sufijo "antes_nomina" at 14:05:09 the name ends "_antes_nomina_140509.accdb",
            // so several copies a day can coexist. An empty sufijo gives the plain daily name.
            string nombre = "calnevex_datos_" + DateTime.Today.ToString("yyyy-MM-dd") + (sufijo != "" ? "_" + sufijo + "_" + DateTime.Now.ToString("HHmmss") : "") + ".accdb";
            string ruta = Path.Combine(Carpeta, nombre);
            // The copy is written under ".copiando" and renamed afterwards, so a partial file
            // never carries the .accdb name that Ultimo and HacerSiFalta look for.
            string tmp = ruta + ".copiando";
            // abrir compartido para copiar aunque los demás estén usando la base
            using (var origen = new FileStream(Cfg.RutaBase, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var destino = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                origen.CopyTo(destino, 1024 * 1024);
            // File.Move throws if the target exists, hence the delete beforehand.
            if (File.Exists(ruta)) File.Delete(ruta);
            File.Move(tmp, ruta);
            Limpiar();
            return ruta;
        }

        static void Limpiar()
        {
            try
            {
                // The pattern catches both finished and ".copiando" files. It deletes those older
                // than 30 days, and ".copiando" leftovers older than 2 hours. Errors are swallowed
                // so cleanup can't fail a backup that already succeeded.
                foreach (FileInfo f in new DirectoryInfo(Carpeta).GetFiles("calnevex_datos_*"))
                    if (f.LastWriteTime < DateTime.Now.AddDays(-DiasGuardados) || (f.Name.EndsWith(".copiando") && f.LastWriteTime < DateTime.Now.AddHours(-2)))
                        f.Delete();
            }
            catch { }
        }

        public static string Ultimo()
        {
            try
            {
                // Picks the newest file by last write time, and returns "ninguno" when there is no
                // file or the folder can't be read.
                var f = new DirectoryInfo(Carpeta).GetFiles("calnevex_datos_*.accdb").OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
                return f == null ? "ninguno" : f.Name + " (" + f.LastWriteTime.ToString("dd/MM/yyyy HH:mm") + ")";
            }
            catch { return "ninguno"; }
        }
    }
}
