using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Calnevex
{
    // Registros propios del MDT que alimentan los indicadores de los programas de drogas y
    // psicosocial y la asistencia del plan anual:
    //   Tamizajes            tamizajes por trabajador o resultados agregados (AUDIT, ASSIST...)
    //   TratamientoConsumo   casos de consumo derivados: tratamiento, monitoreos y reinserción
    //   PatAsistencia        asistencia por cédula de cada actividad del plan anual
    // Lee también las pruebas D/A (PruebasDeteccion) para crear los casos derivados, y las
    // listas de personas o resultados en Excel o CSV.
    public static class RegistrosMdt
    {
        public const string TAMIZAJES = "Tamizajes";
        public const string TRATAMIENTOS = "TratamientoConsumo";
        public const string ASISTENCIA = "PatAsistencia";

        public static Tabla TT { get { return Db.T(TAMIZAJES); } }
        public static Tabla TR { get { return Db.T(TRATAMIENTOS); } }
        public static Tabla TA { get { return Db.T(ASISTENCIA); } }

        public static readonly string[] Niveles = { "ALTO", "MEDIO", "BAJO" };
        // Estados de un caso de consumo; un caso nuevo desde una prueba queda DERIVADO.
        public static readonly string[] EstadosTrat = { "DERIVADO", "EN TRATAMIENTO", "CULMINÓ TRATAMIENTO", "REINSERTADO" };

        public static void Sincronizar()
        {
            Db.Sincronizar(TAMIZAJES, TRATAMIENTOS, ASISTENCIA, Pruebas.TABLA, Psicosocial.PARTICIPACION, Psicosocial.IMPORTACIONES,
                Psicosocial.TABLA, DiagnosticoConsumo.TABLA, "Nomina");
        }

        public static string TituloTipo(string tipo)
        {
            return tipo == "CONSUMO" ? "Tamizajes de consumo de sustancias psicoactivas" : "Evaluaciones de riesgo psicosocial";
        }

        public static string[] Instrumentos(string tipo)
        {
            return tipo == "CONSUMO" ? new[] { "AUDIT", "AUDIT-C", "ASSIST" }
                                     : new[] { "Cuestionario de evaluación de riesgo psicosocial del MDT", "ISTAS 21 (CoPsoQ)" };
        }

        /// <summary>Nivel que corresponde al puntaje con los cortes del instrumento: AUDIT, AUDIT-C y
        /// ASSIST los del diagnóstico de consumo, el cuestionario del MDT los de sus 58 ítems; ""
        /// sin puntaje o sin regla para el instrumento.</summary>
        public static string NivelSugerido(string instrumento, double puntaje)
        {
            string ins = Txt.Norm(instrumento);
            if (puntaje <= 0) return "";
            if (ins.StartsWith("AUDIT") || ins.StartsWith("ASSIST"))
            {
                string n = DiagnosticoConsumo.Nivel(instrumento, puntaje, "", "", "", "");
                return n == DiagnosticoConsumo.MUY_ALTO ? "ALTO" : n;
            }
            if (ins.Contains("PSICOSOCIAL")) return Psicosocial.Nivel((int)puntaje, 58);
            return "";
        }

        public static IEnumerable<Registro> Tamizajes(string tipo, int anio, string emp)
        {
            return TT.Filas.Values.Where(r => r["TIPO"] == tipo && (int)r.Num("AÑO") == anio
                && (emp == null || emp == "TODAS" || Txt.MismaEmpresa(r["EMPRESA"], emp)));
        }

        public class ResumenEvaluados
        {
            public int Individuales, Agregados, Alto, Medio, Bajo;
            public int Total { get { return Individuales + Agregados; } }
            /// <summary>Cédulas cuyo último resultado del año es de riesgo alto.</summary>
            public List<string> AltoRiesgo = new List<string>();
        }

        // MUY ALTO cuenta como alto y SIN CONSUMO como bajo; sin nivel no cuenta.
        static void Contar(ResumenEvaluados ev, string nivel)
        {
            string x = Txt.Norm(nivel);
            if (x.Contains("ALTO")) ev.Alto++;
            else if (x.Contains("MEDIO")) ev.Medio++;
            else if (x == "BAJO" || x == DiagnosticoConsumo.SIN) ev.Bajo++;
        }

        /// <summary>Personas evaluadas en el año: por trabajador, una vez por cédula con su resultado
        /// más reciente (tamizajes y, en consumo, diagnósticos identificados), y en resultados
        /// agregados (grupos registrados y cuestionarios anónimos del módulo psicosocial o de
        /// consumo, que solo se muestran agregados).</summary>
        public static ResumenEvaluados Evaluados(string tipo, int anio, string emp)
        {
            var ev = new ResumenEvaluados();
            var tam = Tamizajes(tipo, anio, emp).ToList();
            var indiv = tam.Where(r => !Farmacia.Si(r["AGREGADO"]))
                           .Select(r => new { Ced = Txt.Cedula(r["CEDULA"]), F = r.Fecha("FECHA"), Nivel = r["NIVEL"] }).ToList();
            foreach (var g in tam.Where(r => Farmacia.Si(r["AGREGADO"])))
            {
                ev.Agregados += (int)g.Num("EVALUADOS");
                ev.Alto += (int)g.Num("RIESGO_ALTO"); ev.Medio += (int)g.Num("RIESGO_MEDIO"); ev.Bajo += (int)g.Num("RIESGO_BAJO");
            }
            var anonimos = new List<string>();
            if (tipo == "CONSUMO")
            {
                foreach (var d in DiagnosticoConsumo.Filas(anio, emp))
                {
                    if (d["CEDULA"] != "") indiv.Add(new { Ced = Txt.Cedula(d["CEDULA"]), F = d.Fecha("FECHA"), Nivel = d["NIVEL"] });
                    else anonimos.Add(d["NIVEL"]);
                }
            }
            else anonimos.AddRange(Psicosocial.Filas(anio, emp).Select(p => p["NIVEL"]));
            ev.Agregados += anonimos.Count;
            foreach (var n in anonimos) Contar(ev, n);
            foreach (var u in indiv.GroupBy(x => x.Ced).Select(g => g.OrderByDescending(x => x.F).First()))
            {
                ev.Individuales++;
                Contar(ev, u.Nivel);
                if (Txt.Norm(u.Nivel).Contains("ALTO")) ev.AltoRiesgo.Add(u.Ced);
            }
            return ev;
        }

        // ------------------------------------------------------------------
        //  Personas de una lista (cédulas o nombres) contra la nómina
        // ------------------------------------------------------------------

        public class Reconocidas
        {
            /// <summary>Cédulas de la nómina reconocidas, sin repetir.</summary>
            public List<string> Encontradas = new List<string>();
            /// <summary>Lo que no se reconoció, tal como venía escrito.</summary>
            public List<string> NoEncontradas = new List<string>();
        }

        /// <summary>Una cédula o un nombre completo por línea; toda línea escrita que no se reconoce
        /// queda en NoEncontradas.</summary>
        public static Reconocidas Personas(IEnumerable<string> lineas)
        {
            return Personas(lineas.Select(l => new[] { l }), true);
        }

        /// <summary>Filas de un archivo: se reconoce a la persona por cualquier celda con su cédula o
        /// su nombre completo. Una fila sin reconocer queda en NoEncontradas solo si trae algo con
        /// forma de cédula, así las filas de títulos o en blanco no cuentan.</summary>
        public static Reconocidas Personas(IEnumerable<string[]> filas)
        {
            return Personas(filas, false);
        }

        static Reconocidas Personas(IEnumerable<string[]> filas, bool lineas)
        {
            var res = new Reconocidas();
            var nomina = Db.T("Nomina").Filas.Values;
            var cedulas = new HashSet<string>(nomina.Select(n => Txt.Cedula(n["CEDULA"])));
            // Como en la importación de pruebas: solo los nombres que no se repiten en la nómina.
            var porNombre = nomina.GroupBy(n => Txt.Norm(n["NOMBRE COMPLETO"])).Where(g => g.Key != "" && g.Count() == 1)
                                  .ToDictionary(g => g.Key, g => Txt.Cedula(g.First()["CEDULA"]));
            foreach (var f in filas)
            {
                string ced = null, suelta = null;
                foreach (var c in f.Select(x => (x ?? "").Trim()).Where(x => x != ""))
                {
                    string valida = ImportNomina.CedulaValida(c);
                    string k = valida != "" ? valida : Txt.Cedula(c);
                    if (cedulas.Contains(k)) { ced = k; break; }
                    if (porNombre.TryGetValue(Txt.Norm(c), out ced)) break;
                    if (suelta == null && (lineas || valida != "")) suelta = c;
                }
                if (ced != null) { if (!res.Encontradas.Contains(ced)) res.Encontradas.Add(ced); }
                else if (suelta != null) res.NoEncontradas.Add(suelta);
            }
            return res;
        }

        // ------------------------------------------------------------------
        //  Archivos de resultados: Excel (por OLE DB, como la nómina) o CSV
        // ------------------------------------------------------------------

        /// <summary>Cada hoja con sus filas de celdas en texto; un CSV es una sola hoja con el
        /// nombre del archivo, como lo abre Excel.</summary>
        public static List<KeyValuePair<string, List<string[]>>> LeerHojas(string archivo)
        {
            if (Path.GetExtension(archivo).ToLowerInvariant() == ".csv")
                return new List<KeyValuePair<string, List<string[]>>> {
                    new KeyValuePair<string, List<string[]>>(Path.GetFileNameWithoutExtension(archivo), LeerCsv(archivo)) };
            return ImportNomina.Hojas(archivo).Select(h => new KeyValuePair<string, List<string[]>>(h, ImportNomina.Leer(archivo, h).Filas)).ToList();
        }

        /// <summary>Las filas de todas las hojas del archivo, una tras otra.</summary>
        public static List<string[]> LeerArchivo(string archivo)
        {
            return LeerHojas(archivo).SelectMany(h => h.Value).ToList();
        }

        static List<string[]> LeerCsv(string archivo)
        {
            byte[] b = File.ReadAllBytes(archivo);
            string texto;
            // Excel guarda el CSV en UTF-8 o en la página de códigos de Windows (acentos y Ñ).
            try { texto = new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException) { texto = Encoding.GetEncoding(1252).GetString(b); }
            texto = texto.TrimStart('\uFEFF');
            string primera = texto.Split('\n')[0];
            // Separador: el punto y coma de Excel en español (y de las exportaciones del
            // programa), si no el tabulador o la coma.
            char sep = primera.Contains(";") ? ';' : primera.Contains("\t") ? '\t' : ',';
            var filas = new List<string[]>();
            var fila = new List<string>();
            var celda = new StringBuilder();
            bool comillas = false;
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                if (comillas)
                {
                    if (c != '"') celda.Append(c);
                    else if (i + 1 < texto.Length && texto[i + 1] == '"') { celda.Append('"'); i++; }
                    else comillas = false;
                }
                else if (c == '"') comillas = true;
                else if (c == sep) { fila.Add(celda.ToString().Trim()); celda.Clear(); }
                else if (c == '\n') { fila.Add(celda.ToString().Trim()); celda.Clear(); filas.Add(fila.ToArray()); fila.Clear(); }
                else if (c != '\r') celda.Append(c);
            }
            if (celda.Length > 0 || fila.Count > 0) { fila.Add(celda.ToString().Trim()); filas.Add(fila.ToArray()); }
            return filas;
        }

        /// <summary>Documentos\Tamizajes\&lt;empresa&gt;\&lt;año&gt;: copia de cada archivo importado.</summary>
        public static string CarpetaTamizajes(string empresa, int anio)
        {
            return Path.Combine(Cfg.CarpetaDocs, "Tamizajes", Txt.ArchivoSeguro(empresa ?? ""), anio.ToString());
        }

        /// <summary>Copia el archivo a la carpeta (con la fecha y hora delante del nombre) y devuelve
        /// la ruta de la copia.</summary>
        public static string Archivar(string archivo, string carpeta)
        {
            Directory.CreateDirectory(carpeta);
            string destino = Path.Combine(carpeta, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Path.GetFileName(archivo));
            File.Copy(archivo, destino, false);
            return destino;
        }

        // ------------------------------------------------------------------
        //  Casos de consumo (tratamiento y reinserción)
        // ------------------------------------------------------------------

        public static IEnumerable<Registro> Casos(string emp)
        {
            return TR.Filas.Values.Where(t => emp == null || emp == "TODAS" || Txt.MismaEmpresa(t["EMPRESA"], emp));
        }

        /// <summary>Fechas de los monitoreos («aaaa-mm-dd nota», separados por " | ").</summary>
        public static List<DateTime> Monitoreos(Registro caso)
        {
            return caso["MONITOREOS"].Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries)
                                     .Select(m => Codec.TextoAFecha(m)).Where(Seg.HayFecha).ToList();
        }

        public static void AnotarTrat(Registro caso, string texto) { Pat.Anotar(caso, texto); }

        /// <summary>La prueba de la que salió el caso queda derivada, y reinsertada cuando el caso
        /// lo está, con las fechas del caso.</summary>
        public static void MarcarPrueba(Registro caso)
        {
            Registro p;
            if (caso["PRUEBA"] == "" || !Pruebas.T.Filas.TryGetValue(caso["PRUEBA"], out p)) return;
            var c = p.Copia();
            bool rein = caso["ESTADO"] == "REINSERTADO";
            c.Set("DERIVADO", "SI");
            c.Set("FECHA_DERIVACION", caso.Fecha("FECHA_DERIVACION").Date);
            c.Set("REINSERTADO", rein ? "SI" : "");
            c.Set("FECHA_REINSERCION", rein && Seg.HayFecha(caso.Fecha("FECHA_REINSERCION")) ? (object)caso.Fecha("FECHA_REINSERCION").Date : null);
            if (Codec.Unir(c.Raw) != Codec.Unir(p.Raw)) Db.Guardar(c, false);
        }

        /// <summary>Un caso DERIVADO por cada prueba positiva marcada «Derivado» que aún no tiene
        /// el suyo. La clave sale de la prueba, así dos equipos que lo crean a la vez no lo
        /// duplican. Devuelve cuántos casos se crearon.</summary>
        public static int CasosDesdePruebas()
        {
            var conCaso = new HashSet<string>(TR.Filas.Values.Select(t => t["PRUEBA"]).Where(x => x != ""));
            var nuevos = new List<Registro>();
            foreach (var p in Pruebas.Todas.Where(p => Pruebas.Positiva(p) && Farmacia.Si(p["DERIVADO"]) && !conCaso.Contains(p.Clave)))
            {
                var t = TR.Nuevo("TRAT-" + p.Clave);
                t.Set("CEDULA", Txt.Cedula(p["CEDULA"])); t.Set("COLABORADOR", p["COLABORADOR"]);
                t.Set("EMPRESA", p["EMPRESA"]); t.Set("AREA", p["AREA"]);
                t.Set("PRUEBA", p.Clave);
                t.Set("ORIGEN", "Prueba de " + (p["TIPO"] == Pruebas.ALCOHOL ? "alcohol" : "drogas") + " positiva del " + Seg.F(p.Fecha("FECHA")) + " (" + p.Clave + ")");
                t.Set("FECHA_DERIVACION", (Seg.HayFecha(p.Fecha("FECHA_DERIVACION")) ? p.Fecha("FECHA_DERIVACION") : p.Fecha("FECHA")).Date);
                t.Set("ESTADO", "DERIVADO");
                AnotarTrat(t, "Caso creado desde la prueba derivada " + p.Clave);
                nuevos.Add(t);
            }
            Db.GuardarVarios(TR, nuevos);
            return nuevos.Count;
        }

        // ------------------------------------------------------------------
        //  Pestaña «Asistencia por cédula» de una actividad del plan anual
        // ------------------------------------------------------------------

        /// <summary>Agrega a la ficha de la actividad la lista de asistentes por cédula (pegada o
        /// importada del Excel o CSV de firmas). Al cambiarla, cuenta hombres y mujeres, los pasa
        /// a la ficha y la guarda; una actividad nueva se guarda antes de tomar asistencia.</summary>
        public static void Pagina(TabControl tabs, Func<Registro> actividad, Func<bool> guardar, Action<int, int> hombresMujeres)
        {
            var tp = new TabPage("Asistencia por cédula") { BackColor = Color.White };
            tabs.TabPages.Add(tp);
            var arriba = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.White };
            var ayuda = Tema.Lbl(arriba, "Cédulas o nombres completos de los asistentes, uno por línea, o la lista de firmas en Excel o CSV:", 10, 4, 840, false);
            ayuda.ForeColor = Tema.Gris;
            var tLista = Tema.Txt(arriba, 10, 30, 580, true, 110);
            var bAgr = Tema.Btn(arriba, "Agregar a la asistencia", 604, 30, 200, Tema.Verde, 32);
            var bImp = Tema.Btn(arriba, "Importar lista de firmas...", 604, 68, 200, Tema.Azul, 32);
            var bQui = Tema.Btn(arriba, "Quitar seleccionados", 604, 106, 200, null, 32);
            var g = Ui.Grilla(new[] { "Cédula|10", "Colaborador|26", "Empresa|16", "Área|16", "Sexo|8", "Fecha|9", "Origen|15" }, true);
            var lbl = Ui.Estado();
            tp.Controls.Add(g); tp.Controls.Add(lbl); tp.Controls.Add(arriba);

            Func<List<Registro>> lista = () => actividad() == null ? new List<Registro>()
                : TA.Filas.Values.Where(x => x["ACTIVIDAD"] == actividad().Clave).OrderBy(x => x["COLABORADOR"]).ToList();
            Action<string> pintar = aviso =>
            {
                g.Rows.Clear();
                var l = lista();
                foreach (var x in l)
                    g.Rows[g.Rows.Add(x["CEDULA"], x["COLABORADOR"], x["EMPRESA"], x["AREA"], x["SEXO"], Seg.F(x.Fecha("FECHA")), x["ORIGEN"])].Tag = x;
                lbl.Text = (actividad() == null ? "La actividad se guarda al agregar la primera lista." : l.Count + " asistente(s) por cédula")
                    + (aviso != "" ? " · " + aviso : "");
            };
            // Tras cada cambio: hombres y mujeres de la lista a la ficha, y la ficha se guarda.
            Action contar = () =>
            {
                var l = lista();
                hombresMujeres(l.Count(x => Psicosocial.Sexo(x["SEXO"]) == "HOMBRE"), l.Count(x => Psicosocial.Sexo(x["SEXO"]) == "MUJER"));
                guardar();
            };
            Action<Reconocidas, string> agregar = (res, origen) =>
            {
                if (res.Encontradas.Count == 0) { Tema.Error(tp.FindForm(), "No se reconoció ninguna persona de la nómina en la lista."); return; }
                if (actividad() == null && !guardar()) return;
                try
                {
                    Db.Sincronizar(ASISTENCIA);
                    var a = actividad();
                    DateTime fecha = Seg.HayFecha(a.Fecha("FECHA_INICIO")) ? a.Fecha("FECHA_INICIO").Date : DateTime.Today;
                    var nuevos = new List<Registro>();
                    // Una fila por persona y actividad: la clave lleva las dos, y repetir la
                    // lista no la duplica.
                    foreach (var ced in res.Encontradas.Where(c => !TA.Filas.ContainsKey(a.Clave + "|" + c)))
                    {
                        var p = Srv.Paciente(ced);
                        var x = TA.Nuevo(a.Clave + "|" + ced);
                        x.Set("ACTIVIDAD", a.Clave); x.Set("CEDULA", ced); x.Set("COLABORADOR", p.Nombre);
                        x.Set("EMPRESA", p.Empresa); x.Set("AREA", p.Area); x.Set("SEXO", p.Sexo);
                        x.Set("FECHA", fecha); x.Set("ORIGEN", origen);
                        x.Set("REGISTRADO_POR", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
                        nuevos.Add(x);
                    }
                    Db.GuardarVarios(TA, nuevos);
                    contar();
                    pintar(nuevos.Count + " agregado(s)"
                        + (res.NoEncontradas.Count > 0 ? " · no se reconocieron " + res.NoEncontradas.Count + ": " + string.Join(", ", res.NoEncontradas.Take(8)) : ""));
                }
                catch (Exception ex) { Tema.Error(tp.FindForm(), "No se pudo guardar la asistencia: " + ex.Message); }
            };

            bAgr.Click += (s, e) => { agregar(Personas(tLista.Lines), "REGISTRO MANUAL"); };
            bImp.Click += (s, e) =>
            {
                using (var d = new OpenFileDialog { Title = "Lista de firmas de la actividad", Filter = "Excel o CSV|*.xlsx;*.xlsm;*.xls;*.csv" })
                {
                    if (d.ShowDialog(tp.FindForm()) != DialogResult.OK) return;
                    List<string[]> filas;
                    try { filas = LeerArchivo(d.FileName); }
                    catch (Exception ex) { Tema.Error(tp.FindForm(), "No se pudo leer el archivo: " + ex.Message); return; }
                    agregar(Personas(filas), "IMPORTACIÓN: " + Path.GetFileName(d.FileName));
                }
            };
            bQui.Click += (s, e) =>
            {
                var sel = g.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as Registro).Where(r => r != null).ToList();
                if (sel.Count == 0 || !Tema.Pregunta(tp.FindForm(), "¿Quitar " + sel.Count + " asistente(s) de la actividad?")) return;
                try { foreach (var x in sel) Db.Guardar(x, true); contar(); pintar(""); }
                catch (Exception ex) { Tema.Error(tp.FindForm(), ex.Message); }
            };
            tabs.SelectedIndexChanged += (s, e) =>
            {
                if (tabs.SelectedTab != tp) return;
                try { Db.Sincronizar(ASISTENCIA, "Nomina"); } catch (Exception ex) { Tema.Error(tp.FindForm(), ex.Message); }
                pintar("");
            };
        }
    }
}
