using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data.OleDb;

namespace Calnevex
{
    // ==========================================================================
    //  PRUEBAS DE DETECCIÓN DE SUSTANCIAS — M-RARH-25 (drogas en orina) y
    //  M-RARH-27 (alcohol en aire espirado)
    //  Cada prueba es su propio registro (tabla PruebasDeteccion), con su
    //  propia clave y su propia acta.
    //
    //  Regla de negocio sobre el resultado del alcohol: si el valor medido es
    //  mayor a cero, el resultado se calcula solo como POSITIVO y se interpreta
    //  con los rangos del formato; si es cero, NEGATIVO. El caso DENEGADA
    //  excluye la prueba (no da resultado).
    // ==========================================================================

    public static class Pruebas
    {
        public const string TABLA = "PruebasDeteccion";

        // El tipo de prueba es el MISMO texto que el título del acta.
        public const string DROGAS = "DROGAS EN ORINA";
        public const string ALCOHOL = "ALCOHOL EN AIRE ESPIRADO";

        public const string ORDEN_SALIDA = "Orden de salida (no labora la jornada)";
        public const string TRABAJO_SOCIAL = "Remitido a Trabajo Social";
        public const string TTHH = "Remitido a Talento Humano";

        public static readonly string[] Tipos = { "DROGAS EN ORINA", "ALCOHOL EN AIRE ESPIRADO" };
        public static readonly string[] Motivos = { "ALEATORIA", "INGRESO / PREEMPLEO", "PERIÓDICA", "EMBARQUE", "POST ACCIDENTE / INCIDENTE",
                                                    "SOSPECHA RAZONABLE", "SEGUIMIENTO / REINSERCIÓN", "OTRO" };
        public static readonly string[] ResultadosDroga = { "NEGATIVO", "POSITIVO", "DENEGADA", "NO VÁLIDA (MUESTRA ADULTERADA / INSUFICIENTE)" };
        public static readonly string[] Sustancias = { "THC (marihuana)", "COC (cocaína)", "OPI / MOR (opiáceos)", "AMP (anfetaminas)",
                                                       "MET (metanfetaminas)", "MDMA (éxtasis)", "BZO (benzodiacepinas)", "BAR (barbitúricos)", "K2 (cannabinoides sintéticos)", "OTRA" };

        // Tabla de referencia del formato M-RARH-27 («Interpretación Resultado»).
        public static readonly object[][] Niveles = {
            new object[] { 0.0d,  "Único nivel seguro" },
            new object[] { 0.1d,  "Aliento alcohólico, disminución mínima de los sentidos" },
            new object[] { 0.24d, "Disminución significativa de los sentidos" },
            new object[] { 0.38d, "Ebriedad completa" },
            new object[] { 0.48d, "Intoxicación" },
            new object[] { 1.5d,  "Pérdida de conciencia" }
        };

        public static readonly string[] Consentimientos = { "(sin registrar)", "ACEPTO", "NO ACEPTO" };
        public static readonly string[] Conductas = { "Orden de salida (no labora la jornada)", "Remitido a Trabajo Social", "Remitido a Talento Humano" };
        public static readonly string[] CondicionesAlcohol = { "fumó", "eructó", "enjuague / spray bucal", "chicle o mentolada", "ninguno" };

        public static Tabla T { get { return Db.T(TABLA); } }

        // =================== ALCOHOLÍMETROS (catálogo: FarEquipos) ===================
        // Los alcoholímetros son los equipos de Farmacia (tabla FarEquipos)
        // cuyo TIPO es «ALCOHOLÍMETRO».

        public static IEnumerable<Registro> Alcoholimetros()
        {
            // Synchronization failures are ignored, so the list falls back to whatever FarEquipos
            // data is already loaded.
            try { Db.Sincronizar("FarEquipos"); } catch { }
            return Farmacia.Equipos.Where(e => Txt.Norm(e["TIPO"]) == Txt.Norm("ALCOHOLÍMETRO") && EnUso(e))
                                   .OrderBy(e => e.Clave);
        }

        // Un equipo de baja / en mantenimiento / dañado NO se ofrece para una
        // prueba nueva.
        private static bool EnUso(Registro e)
        {
            string s = Txt.Norm(e["ESTADO"]);
            // The state is normalized before matching, which is why the words are written without
            // accents, such as DANADO and REPARACION. Any state containing one of these words
            // excludes the device.
            return !s.Contains("BAJA") && !s.Contains("MANTENIMIENTO") && !s.Contains("FUERA")
                && !s.Contains("DANADO") && !s.Contains("REPARACION");
        }

        // «EQ-0004 · A12345» — lo que se imprime y se compara.
        public static string TextoEquipo(Registro e)
        {
            return e.Clave + (e["SERIE"] != "" ? " · " + e["SERIE"] : "");
        }

        // El equipo registrado bajo un texto «EQ-0004 · serie».
        public static Registro EquipoDe(string kit)
        {
            // Only the part before " · " is used as the key, which reverses TextoEquipo. Text that
            // does not start with "EQ-", such as a drug kit lot, returns null rather than being
            // looked up.
            string clave = (kit ?? "").Split(new[] { " · " }, StringSplitOptions.None)[0].Trim().ToUpperInvariant();
            Registro r;
            return clave.StartsWith("EQ-") && Farmacia.T("FarEquipos").Filas.TryGetValue(clave, out r) ? r : null;
        }

        // Aviso informativo (NO bloquea): la última calibración guardada
        // vence / está vencida respecto de la fecha de la prueba.
        public static string AvisoCalibracion(Registro e, DateTime fecha)
        {
            DateTime prox = e.Fecha("PROXIMA_CALIBRACION");
            if (!Seg.HayFecha(prox)) return "ATENCIÓN: el alcoholímetro " + e.Clave + " no tiene registrada la fecha de su próxima calibración";
            // Only the date part is compared, so a calibration due on the day of the test does not
            // produce a warning.
            return prox.Date < fecha.Date
                ? "ATENCIÓN: la calibración del alcoholímetro " + e.Clave + " venció el " + Seg.F(prox)
                : "";
        }

        // =================== INSUMO QUE SE DESCUENTA + BODEGA ===================
        // Por tipo de prueba, en Configuración: «PRUEBA_INSUMO_DROGAS» /
        // «PRUEBA_INSUMO_ALCOHOL» con la CLAVE del insumo de farmacia;
        // «PRUEBA_BODEGA» dice de qué bodega se descuenta.
        public static string Insumo(string tipo)
        {
            // Any type other than ALCOHOL, including an unknown one, reads the drug supply key. A
            // configuration read error counts as not configured, and DescontarInsumo then throws.
            try { return Db.LeerConfig(tipo == ALCOHOL ? "PRUEBA_INSUMO_ALCOHOL" : "PRUEBA_INSUMO_DROGAS"); }
            catch { return ""; }
        }

        public static string BodegaInsumos()
        {
            string b = ""; try { b = Db.LeerConfig("PRUEBA_BODEGA"); } catch { }
            // An empty or unreadable setting falls back to the default warehouse.
            return b != "" ? b : "FAR-DM";
        }

        // Descuenta al colaborador el insumo del tipo de prueba. Devuelve el
        // NÚMERO DE LOTE de donde salió («» si ya estaba descontado o el
        // consumo no devuelve filas).
        public static string DescontarInsumo(Registro r, string bodega)
        {
            string clave = Insumo(r["TIPO"]);
            if (clave == "") throw new Exception("No está configurado qué insumo de farmacia se descuenta para " + r["TIPO"] + " (botón «Insumos que se descuentan»).");
            Farmacia.Sincronizar();
            // This check uses the test's own key as the consumption reference, so saving or
            // printing the same test twice deducts only one unit. It has to come after
            // Sincronizar, so that deductions made elsewhere are seen.
            if (Farmacia.YaDescontado(r.Clave)) return ""; // ya se descontó: no se duplica
            Paciente pac = Srv.Paciente(r["CEDULA"]);
            // If the employee isn't found, a patient is built from the test's own fields so the
            // consumption can still be recorded against them.
            if (pac == null) pac = new Paciente { Cedula = r["CEDULA"], Nombre = r["COLABORADOR"],
                                                  Empresa = r["EMPRESA"], Area = r["AREA"], Puesto = r["PUESTO"] };
            if (string.IsNullOrEmpty(bodega)) bodega = BodegaInsumos();
            if (Farmacia.Bodega(bodega) == null) throw new Exception("La bodega " + bodega + " no existe en Farmacia. Elija la bodega de la que se descuenta.");
            var cons = Farmacia.ConsumoColaborador(bodega, clave, 1, pac, r.Clave,
                                                   "Prueba de " + (r["TIPO"] == ALCOHOL ? "alcohol" : "drogas") + " " + r.Clave);
            // Only the lot of the first row returned is reported, even when the quantity of 1 is
            // split across several rows.
            return cons.Count > 0 ? cons[0]["LOTE"] : "";
        }

        public static IEnumerable<Registro> Todas { get { return T.Filas.Values; } }

        // Nivel de interpretación según el valor medido.
        public static string NivelAlcohol(double v)
        {
            // Zero and negative readings both map to the first level. Any positive reading starts
            // at the second level, even below 0.1, so 0.05 gives "Aliento alcohólico…" rather than
            // the safe level.
            if (v <= 0) return (string)Niveles[0][1];
            string res = (string)Niveles[1][1];
            // Niveles must stay in ascending order, because the last threshold reached wins. For
            // example, 0.40 passes 0.1, 0.24 and 0.38 and ends on "Ebriedad completa". 1.5 or more
            // gives "Pérdida de conciencia".
            foreach (object[] n in Niveles) if (v >= (double)n[0] && (double)n[0] > 0) res = (string)n[1];
            return res;
        }

        public static bool Positiva(Registro r) { return Txt.Norm(r["RESULTADO"]) == "POSITIVO"; }
        public static bool Negativa(Registro r) { return Txt.Norm(r["RESULTADO"]) == "NEGATIVO"; }
        public static bool Denegada(Registro r) { return Txt.Norm(r["RESULTADO"]).StartsWith("DENEGAD"); }

        // Indicadores sobre un rango de fechas (empresa null/ "TODAS" = todas).
        public class Indicadores
        {
            public int Realizadas;
            public int Positivas;
            public int Negativas;
            public int Denegadas;
            public int NoValidas;
            public int Derivados;
            public int Reinsertados;
            public int PendientesReinsercion;
        }

        public static Indicadores Calcular(string tipo, DateTime d, DateTime h, string empresa)
        {
            // Both ends of the range are inclusive and compared by date only. A test dated on h
            // counts even if it was taken late in the day.
            var lista = Todas.Where(r => r["TIPO"] == tipo && r.Fecha("FECHA").Date >= d.Date && r.Fecha("FECHA").Date <= h.Date
                                       && (empresa == null || empresa == "TODAS" || Txt.MismaEmpresa(r["EMPRESA"], empresa))).ToList();
            return new Indicadores
            {
                Realizadas = lista.Count,
                Positivas = lista.Count(Positiva),
                Negativas = lista.Count(Negativa),
                Denegadas = lista.Count(Denegada),
                NoValidas = lista.Count(r => Txt.Norm(r["RESULTADO"]).StartsWith("NO VALIDA")),
                Derivados = lista.Count(r => Farmacia.Si(r["DERIVADO"])),
                Reinsertados = lista.Count(r => Farmacia.Si(r["REINSERTADO"])),
                // Mide la reinserción: derivado a programa que aún no cierra.
                PendientesReinsercion = lista.Count(r => Farmacia.Si(r["DERIVADO"]) && !Farmacia.Si(r["REINSERTADO"])),
            };
        }

        // ---------------- guardar ----------------

        public static Registro Guardar(Registro r)
        {
            // Trae lo último de la tabla de pruebas antes de guardar.
            Db.Sincronizar(TABLA);

            // Regla del formato: valor > 0 ⇒ POSITIVO (y se interpreta); valor = 0 ⇒ NEGATIVO.
            if (r["TIPO"] == ALCOHOL && r["RESULTADO"] != "DENEGADA")
            {
                double v = r.Num("VALOR");
                r.Set("RESULTADO", v > 0 ? "POSITIVO" : "NEGATIVO");
                r.Set("NIVEL", NivelAlcohol(v));
            }
            // A refused test carries no interpretation, whatever type it is.
            if (r["RESULTADO"] == "DENEGADA") r.Set("NIVEL", "");

            // Quien REALIZA la prueba: solo una prueba NUEVA sin firmante
            // toma las iniciales de la persona de la sesión.
            if (r["REALIZADO_POR"] == "" && !T.Filas.ContainsKey(r.Clave))
                r.Set("REALIZADO_POR", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
            if (r["ORIGEN"] == "") r.Set("ORIGEN", "CALNEVEX");

            Db.Guardar(r, false);
            return r;
        }

        // Acta imprimible (formatos M-RARH-25 / M-RARH-27).
        public static string Acta(Registro r)
        {
            bool alcohol = r["TIPO"] == ALCOHOL;
            string carpeta = alcohol ? "ACTA_ALCOHOL" : "ACTA_DROGAS";
            var doc = new DocFormato(alcohol ? "ACTA_ALCOHOL" : "ACTA_DROGAS",
                                     alcohol ? "Acta de prueba de alcohol en aire espirado" : "Acta de prueba de detección de drogas en orina",
                                     r["EMPRESA"], r["CEDULA"]);
            doc.Seccion("Datos del colaborador");
            doc.Fila("Colaborador:", r["COLABORADOR"], "Cédula:", r["CEDULA"]);
            doc.Fila("Puesto:", r["PUESTO"], "Área:", r["AREA"]);
            doc.Fila("Empresa:", r["EMPRESA"], null, null);
            doc.Espacio(6f);
            doc.Seccion("Datos de la prueba");
            doc.Fila("Fecha y hora:", Seg.F(r.Fecha("FECHA")) + (r["HORA"] != "" ? "  " + r["HORA"] : ""), "Motivo:", r["MOTIVO"]);
            doc.Fila(alcohol ? "Alcoholímetro:" : "Kit / lote:", r["KIT_EQUIPO"], "N.º de prueba:", r.Clave);
            doc.Espacio(6f);
            doc.Seccion("Resultado");
            if (alcohol && !Denegada(r))
            {
                doc.Fila("Valor medido:", r.Num("VALOR").ToString("0.000") + " mg/L", "Resultado:", r["RESULTADO"]);
                doc.Fila("Interpretación:", r["NIVEL"], null, null);
            }
            else
            {
                doc.Fila("Resultado:", r["RESULTADO"], null, null);
                if (r["SUSTANCIAS"] != "") doc.Fila("Sustancias detectadas:", r["SUSTANCIAS"], null, null);
            }
            if (r["CONFIRMATORIA"] != "") doc.Fila("Prueba confirmatoria:", r["CONFIRMATORIA"], null, null);
            if (Farmacia.Si(r["DERIVADO"]))
                doc.Fila("Derivado a programa:", "SÍ" + (Seg.HayFecha(r.Fecha("FECHA_DERIVACION")) ? " (" + Seg.F(r.Fecha("FECHA_DERIVACION")) + ")" : ""),
                         "Reinsertado:", Farmacia.Si(r["REINSERTADO"]) ? "SÍ" + (Seg.HayFecha(r.Fecha("FECHA_REINSERCION")) ? " (" + Seg.F(r.Fecha("FECHA_REINSERCION")) + ")" : "") : "NO");
            if (r["OBSERVACIONES"] != "")
            {
                doc.Espacio(4f);
                doc.Seccion("Observaciones");
                doc.Parrafo(r["OBSERVACIONES"], 9.5f, false);
            }
            doc.Espacio(6f);
            doc.Seccion("Declaración del colaborador");
            doc.Parrafo(Denegada(r)
                ? "El colaborador fue informado del procedimiento y de su propósito preventivo, y DECIDIÓ NO REALIZARSE la prueba. Firma en constancia de haber sido informado."
                : "Declaro que fui informado del procedimiento, de su carácter preventivo y confidencial, y que acepté voluntariamente realizarme la prueba. La muestra fue tomada en mi presencia y conozco el resultado.", 9f, false);
            var quien = Cat.PorIniciales(r["REALIZADO_POR"]) ?? Sesion.Usuario;
            doc.FirmasPar(DocFormato.Medico(quien), new[] { r["COLABORADOR"], "C.I. " + r["CEDULA"] + "  ·  Firma del colaborador" }, 46f);
            doc.FirmasPar(null, new[] { r["TESTIGO"] != "" ? r["TESTIGO"] : "Testigo", "Nombre y firma del testigo" }, 40f);
            doc.CodigoQr(carpeta, r.Clave, r["COLABORADOR"], new[] { "N.º prueba: " + r.Clave, "Colaborador: " + r["COLABORADOR"],
                "CI: " + r["CEDULA"], "Fecha: " + Seg.F(r.Fecha("FECHA")) + (r["HORA"] != "" ? " " + r["HORA"] : ""),
                "Resultado: " + r["RESULTADO"] + (alcohol && !Denegada(r) ? " (" + r.Num("VALOR").ToString("0.000") + " mg/L)" : ""),
                "Realizada por: " + Cat.NombreDe(r["REALIZADO_POR"]) });
            return doc.Guardar(Docs.Ruta(TABLA, r["CEDULA"] + "_" + r.Clave));
        }

        // =================== IMPORTACIÓN DESDE EL EXCEL (hojas «TEST DROGAS» y «TEST DE ALCOHOL») ===================
        // Las filas cuya clave ya existe no se duplican.
        // Columnas A..J (con cabecera propia; la fila de cabecera empieza por «CEDULA»):
        //   Drogas:  CED.,COLABORADOR,PUESTO,AREA,EMPRESA,RESULTADO,FECHA,OBSERVACIONES,DERIVADO,REINSERTADO
        //   Alcohol: CED.,COLABORADOR,PUESTO,AREA,EMPRESA,RESULTADO,FECHA,DERIVADO,REINSERTADO,OBSERVACIONES
        // En alcohol la columna de RESULTADO trae el VALOR medido (mg/L) y el resultado se
        // decide con la regla del motor: valor=0 ⇒ NEGATIVO, valor>0 ⇒ POSITIVO (interpretada);
        // si la observación o el resultado dicen «DENEG…» ⇒ DENEGADA (sin resultado).
        private static string Cel(object[] f, int i)
        {
            // Out-of-range indexes and DBNull both read as "". This lets short rows from the sheet
            // be handled without checks.
            return i >= f.Length || f[i] == null || f[i] is DBNull ? "" : Convert.ToString(f[i]).Trim();
        }

        private static List<object[]> LeerHoja(string archivo, string hoja, string rango = "")
        {
            var filas = new List<object[]>();
            Exception ultimo = null;
            // The 16.0 provider is tried first and 12.0 second. Rows from a failed attempt are
            // cleared so a partial read is never returned. Only the last error is reported.
            foreach (string proveedor in new[] { "Microsoft.ACE.OLEDB.16.0", "Microsoft.ACE.OLEDB.12.0" })
            {
                try
                {
                    // With HDR=NO the header row comes back as data. With IMEX=1 mixed columns are
                    // read as text. Importar relies on both to find the "CEDULA" row itself.
                    using (var con = new OleDbConnection("Provider=" + proveedor + ";Data Source=" + archivo + ";Extended Properties=\"Excel 12.0 Xml;HDR=NO;IMEX=1\";"))
                    {
                        con.Open();
                        using (var cmd = new OleDbCommand("SELECT * FROM [" + hoja + "$" + rango + "]", con))
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read()) { var f = new object[rd.FieldCount]; rd.GetValues(f); filas.Add(f); }
                    }
                    return filas;
                }
                catch (Exception ex) { ultimo = ex; filas.Clear(); }
            }
            throw new Exception("No se pudo leer la hoja «" + hoja + "»: " + (ultimo != null ? ultimo.Message : ""));
        }

        // Convierte un valor de celda (fecha como número serial de Excel o como texto).
        private static DateTime FechaCel(string s)
        {
            double serie;
            // Only numbers between 20000 and 80000 are taken as Excel serial dates, roughly 1954
            // to 2119. For example, 45000 becomes 15/03/2023. Any other text goes to the text
            // parser.
            if (double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out serie)
                && serie > 20000 && serie < 80000)
                return DateTime.FromOADate(serie);
            return Codec.TextoAFecha(s);
        }

        /// <summary>Importa pruebas del Excel. Devuelve el resumen.</summary>
        public static string Importar(string archivo)
        {
            Db.Sincronizar(TABLA, "Nomina");

            // cruce por nombre (solo nombres únicos) contra la nómina
            var porNombre = Db.T("Nomina").Filas.Values.GroupBy(n => Txt.Norm(n["NOMBRE COMPLETO"]))
                              .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First());

            var nuevos = new List<Registro>();
            int leidas = 0, sinFecha = 0, yaEstaban = 0, sinCedula = 0;
            var existentes = new HashSet<string>(T.Filas.Keys);

            var hojas = new[] { new[] { "TEST DROGAS", DROGAS }, new[] { "TEST DE ALCOHOL", ALCOHOL } };
            foreach (var cfg in hojas)
            {
                List<object[]> todas;
                try { todas = LeerHoja(archivo, cfg[0]); }
                catch { continue; }
                int cab = todas.FindIndex(f => Txt.Norm(Cel(f, 0)) == "CEDULA");
                if (cab < 0) continue;
                // The sheet is read again starting at the header row, so a used range that begins
                // above the header does not shift the columns. If this second read fails, the
                // first read is kept, and cab still points at its header.
                try { todas = LeerHoja(archivo, cfg[0], "A" + (cab + 1) + ":Z30000"); cab = 0; }
                catch { }
                bool esAlcohol = cfg[1] == ALCOHOL;

                for (int i = cab + 1; i < todas.Count; i++)
                {
                    var f = todas[i];
                    string nombre = Cel(f, 1);
                    if (nombre == "") continue;
                    leidas++;
                    DateTime fecha = FechaCel(Cel(f, 6));
                    if (!Seg.HayFecha(fecha)) { sinFecha++; continue; }

                    string cedula = new string(Cel(f, 0).Where(char.IsDigit).ToArray());
                    // A 9-digit ID has its leading zero restored, since Excel drops it when the
                    // cell is numeric. For example, 912345678 becomes 0912345678.
                    if (cedula.Length == 9) cedula = "0" + cedula;
                    Registro nom = cedula.Length == 10 ? Srv.FilaNomina(cedula) : null;
                    // The name lookup only fills in the ID when the ID is missing or not on the
                    // payroll. Only names that appear once in the payroll are used, so homonyms
                    // are never matched.
                    if (nom == null && porNombre.TryGetValue(Txt.Norm(nombre), out nom)) cedula = Txt.Cedula(nom["CEDULA"]);
                    if (cedula.Length != 10) sinCedula++;

                    // The key is made of type, ID (or the name without spaces) and date. This
                    // makes re-importing the same file idempotent, and it means only one test per
                    // person, type and day is kept. For example, PDT-IMP-A-0912345678-20240105.
                    string clave = "PDT-IMP-" + (esAlcohol ? "A" : "D") + "-" + (cedula.Length == 10 ? cedula : Txt.ArchivoSeguro(Txt.Norm(nombre)).Replace(" ", "")) + "-" + fecha.ToString("yyyyMMdd");
                    if (existentes.Contains(clave)) { yaEstaban++; continue; }
                    // The key is added here so that duplicates within the same file are also
                    // skipped, not only those already in the table.
                    existentes.Add(clave);

                    var r = T.Nuevo(clave);
                    r.Set("TIPO", cfg[1]);
                    r.Set("FECHA", fecha.Date);
                    r.Set("CEDULA", cedula);
                    r.Set("COLABORADOR", nombre.ToUpperInvariant());
                    r.Set("PUESTO", Cel(f, 2) != "" ? Cel(f, 2) : (nom != null ? nom["PUESTO_TRABAJO"] : ""));
                    r.Set("AREA", Cel(f, 3) != "" ? Cel(f, 3).Trim() : (nom != null ? nom["DEPARTAMENTO"] : ""));
                    r.Set("EMPRESA", Cel(f, 4) != "" ? Cel(f, 4) : (nom != null ? nom["NOMBRE_EMPRESA"] : (Cat.Empresas.Count > 0 ? Cat.G(Cat.Empresas[0], 0) : "")));
                    r.Set("MOTIVO", "ALEATORIA");

                    if (esAlcohol)
                    {
                        // Only the first number in the cell is used. "0,25 mg/L" gives 0.25. A
                        // cell with no digits counts as 0, and so as NEGATIVO.
                        Match mv = Regex.Match(Cel(f, 5), @"\d+([.,]\d+)?");
                        double valor = mv.Success ? Farmacia.Num(mv.Value) : 0;
                        // The two sheets have different column layouts. In alcohol, observations
                        // are in column 9. In drugs they are in column 7, and DERIVADO and
                        // REINSERTADO follow in 8 and 9.
                        bool denegada = Txt.Norm(Cel(f, 9)).Contains("DENEG") || Txt.Norm(Cel(f, 5)).Contains("DENEG");
                        r.Set("VALOR", valor);
                        r.Set("RESULTADO", denegada ? "DENEGADA" : (valor > 0 ? "POSITIVO" : "NEGATIVO"));
                        r.Set("NIVEL", denegada ? "" : NivelAlcohol(valor));
                        r.Set("DERIVADO", Farmacia.Si(Cel(f, 7)) ? "SI" : "");
                        r.Set("REINSERTADO", Farmacia.Si(Cel(f, 8)) ? "SI" : "");
                        r.Set("OBSERVACIONES", Cel(f, 9));
                    }
                    else
                    {
                        string res = Txt.Norm(Cel(f, 5));
                        // An invalid, adulterated or insufficient sample is imported as NO VÁLIDA.
                        // Anything else that doesn't start with POSIT or DENEG is imported as
                        // NEGATIVO, including blanks.
                        r.Set("RESULTADO", res.StartsWith("POSIT") ? "POSITIVO" : (res.StartsWith("DENEG") || Txt.Norm(Cel(f, 7)).Contains("DENEG") ? "DENEGADA"
                            : (res.StartsWith("NO VALID") || res.StartsWith("INVALID") || res.Contains("ADULTER") || res.Contains("INSUFIC") ? ResultadosDroga[3] : "NEGATIVO")));
                        r.Set("OBSERVACIONES", Cel(f, 7));
                        r.Set("DERIVADO", Farmacia.Si(Cel(f, 8)) ? "SI" : "");
                        r.Set("REINSERTADO", Farmacia.Si(Cel(f, 9)) ? "SI" : "");
                        // Sustancias: las del catálogo cuya sigla aparece en el
                        // texto de la observación.
                        string obs = Txt.Norm(Cel(f, 7));
                        // The match uses the first word of each catalogue entry, such as THC or
                        // COC, as a whole word. "OTRA" also matches any observation that
                        // contains that word.
                        var hallazgos = Sustancias.Where(s => Regex.IsMatch(obs, @"\b" + Regex.Escape(Txt.Norm(s.Split(' ')[0])) + @"\b")).ToList();
                        if (hallazgos.Count > 0) r.Set("SUSTANCIAS", string.Join(", ", hallazgos));
                    }
                    r.Set("ORIGEN", "IMPORTADO EXCEL");
                    r.Set("REALIZADO_POR", ""); // registro histórico: no se atribuye a persona alguna
                    nuevos.Add(r);
                }
            }

            // Everything is saved in one call at the end. A sheet that can't be read, or has no
            // header, is skipped without being counted.
            Db.GuardarVarios(T, nuevos);
            return "Filas leídas: " + leidas + "\nImportadas: " + nuevos.Count + "\nYa estaban (no se duplicaron): " + yaEstaban +
                   "\nSin fecha (no se importaron): " + sinFecha + "\nSin cédula identificable (importadas con el nombre): " + sinCedula;
        }
    }
}
