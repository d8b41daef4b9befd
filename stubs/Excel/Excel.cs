// STAND-IN for Microsoft Excel (not the real program). Compiled in only where Office is absent
// (Linux/Mono). It offers only the members ExcelFicha.cs and Pat.cs drive by late binding:
// Excel.Application → Workbooks.Open reads the .xlsx (sheets, defined names, merged areas, cell values
// with shared strings, plain reference formulas, hyperlinks, tables) with System.IO.Compression and
// XML; writes to Value2 stay in memory (the file is never saved); pictures and page setup are accepted
// and kept; ExportAsFixedFormat(0, pdf) writes a plain PDF (the program's own Pdf class) with the
// non-empty cells of the visible sheets, row by row, and the pictures; Close and Quit end it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;

namespace Excel
{
    /// <summary>
    /// Open builds a Workbook that parses the whole package at once and adds it to the
    /// Application's list, which Close and Quit empty. Each Worksheet keeps its cells in one
    /// dictionary keyed by the row shifted 16 bits with the column in the low bits, and Range,
    /// Replace, the formula pass and the PDF export all read and write that same dictionary.
    /// Formula results change only when CalculateFull runs, so writes should come before it and the
    /// export after it.
    /// </summary>
    public class Application
    {
        internal readonly List<Workbook> Libros = new List<Workbook>();
        public Application() { Workbooks = new Workbooks { App = this }; }

        /// <summary>
        /// These settings are only kept, since nothing in this stub reads them, whereas Excel acts
        /// on each one, for example by showing its window or suppressing prompts.
        /// </summary>
        public object Visible { get; set; } = false;
        public object DisplayAlerts { get; set; } = true;
        public object ScreenUpdating { get; set; } = true;
        public object AutomationSecurity { get; set; } = 1;
        public object EnableEvents { get; set; } = true;
        public object Calculation { get; set; } = -4105;
        public object PrintCommunication { get; set; } = true;
        public Workbooks Workbooks { get; }

        /// <summary>
        /// Each formula is evaluated once per call in dictionary order, so a formula that reads
        /// another formula's cell can get that cell's old value. Excel orders the work by
        /// dependencies, and in automatic mode it also recalculates after each write, which this
        /// stub never does.
        /// </summary>
        public void CalculateFull() { foreach (var wb in Libros) wb.Calcular(); }
        public void Quit() { Libros.Clear(); }
    }

    public class Workbooks
    {
        internal Application App;
        /// <summary>
        /// UpdateLinks and ReadOnly are ignored here, while Excel uses them to refresh external
        /// links and to open the file read-only.
        /// </summary>
        public Workbook Open(object Filename, object UpdateLinks, object ReadOnly)
        {
            var wb = new Workbook(Convert.ToString(Filename)) { App = App };
            App.Libros.Add(wb);
            return wb;
        }
    }

    public class Workbook
    {
        internal Application App;
        internal readonly List<Worksheet> Hojas = new List<Worksheet>();
        public Sheets Worksheets { get; }
        public Names Names { get; }

        internal Workbook(string archivo)
        {
            Worksheets = new Sheets { Libro = this };
            Names = new Names();
            using (var zip = ZipFile.OpenRead(archivo))
            {
                Func<string, XmlDocument> Xml = ruta =>
                {
                    var e = zip.GetEntry(ruta);
                    if (e == null) return null;
                    var d = new XmlDocument();
                    using (var s = e.Open()) d.Load(s);
                    return d;
                };
                var compartidos = new List<string>();
                var ss = Xml("xl/sharedStrings.xml");
                if (ss != null)
                    foreach (XmlElement si in Hijos(ss.DocumentElement, "si"))
                        compartidos.Add(string.Concat(Todos(si, "t").Select(t => t.InnerText)));
                var fechas = EstilosDeFecha(Xml("xl/styles.xml"));
                var rels = Relaciones(Xml("xl/_rels/workbook.xml.rels"), "xl");
                var libro = Xml("xl/workbook.xml");
                foreach (XmlElement h in Todos(libro.DocumentElement, "sheet"))
                {
                    string ruta = rels[h.GetAttribute("id", NsR)];
                    var hoja = new Worksheet { Libro = this, Name = h.GetAttribute("name") };
                    if (h.GetAttribute("state") != "" && h.GetAttribute("state") != "visible") hoja.Visible = 0;
                    hoja.Cargar(Xml(ruta), Relaciones(Xml(Path.GetDirectoryName(ruta).Replace('\\', '/') + "/_rels/" + Path.GetFileName(ruta) + ".rels"), Path.GetDirectoryName(ruta).Replace('\\', '/')), Xml, compartidos, fechas);
                    Hojas.Add(hoja);
                }
                foreach (XmlElement n in Todos(libro.DocumentElement, "definedName"))
                {
                    string refe = n.InnerText;
                    int ex = refe.LastIndexOf('!');
                    if (ex < 0) continue;
                    var hoja = Worksheets.Buscar(refe.Substring(0, ex).Trim('\'').Replace("''", "'"));
                    // Los nombres que no son un rango de celdas (filas o columnas enteras, varias áreas, #REF!) se omiten.
                    try { if (hoja != null) Names.Lista[n.GetAttribute("name")] = new Name { RefersToRange = hoja[refe.Substring(ex + 1)] }; }
                    catch (ArgumentException) { }
                }
            }
        }

        internal void Calcular() { foreach (var h in Hojas) h.Calcular(); }

        /// <summary>
        /// Type is ignored and a PDF is always written, while Excel writes XPS when Type is 1.
        /// </summary>
        public void ExportAsFixedFormat(object Type, object Filename) { Worksheet.Exportar(Hojas.Where(h => h.EsVisible), Convert.ToString(Filename)); }
        /// <summary>
        /// SaveChanges is ignored, while Excel saves the workbook when it is true.
        /// </summary>
        public void Close(object SaveChanges) { App.Libros.Remove(this); }

        // ---- lectura del paquete .xlsx ----
        internal const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        internal static IEnumerable<XmlElement> Hijos(XmlElement e, string nombre) { return e.ChildNodes.OfType<XmlElement>().Where(x => x.LocalName == nombre); }
        internal static IEnumerable<XmlElement> Todos(XmlElement e, string nombre) { return e.GetElementsByTagName("*").OfType<XmlElement>().Where(x => x.LocalName == nombre); }

        // Id de relación → ruta dentro del paquete (o la dirección, si es externa).
        internal static Dictionary<string, string> Relaciones(XmlDocument d, string carpeta)
        {
            var r = new Dictionary<string, string>();
            if (d == null) return r;
            foreach (XmlElement e in Todos(d.DocumentElement, "Relationship"))
            {
                string t = e.GetAttribute("Target");
                if (e.GetAttribute("TargetMode") != "External")
                {
                    var partes = new List<string>(t.StartsWith("/") ? new string[0] : carpeta.Split('/'));
                    foreach (var p in t.TrimStart('/').Split('/'))
                        if (p == "..") partes.RemoveAt(partes.Count - 1); else partes.Add(p);
                    t = string.Join("/", partes);
                }
                r[e.GetAttribute("Id")] = t;
            }
            return r;
        }

        // Índices de cellXfs cuyo formato de número es una fecha.
        static HashSet<int> EstilosDeFecha(XmlDocument d)
        {
            var r = new HashSet<int>();
            if (d == null) return r;
            var propios = Todos(d.DocumentElement, "numFmt").ToDictionary(e => e.GetAttribute("numFmtId"), e => e.GetAttribute("formatCode"));
            var xfs = Todos(d.DocumentElement, "cellXfs").FirstOrDefault();
            if (xfs == null) return r;
            int i = 0;
            foreach (XmlElement xf in Hijos(xfs, "xf"))
            {
                string id = xf.GetAttribute("numFmtId");
                int n;
                string codigo;
                if ((int.TryParse(id, out n) && n >= 14 && n <= 22) || (propios.TryGetValue(id, out codigo) && Regex.IsMatch(Regex.Replace(codigo, "\"[^\"]*\"|\\[[^\\]]*\\]", ""), "[dy]", RegexOptions.IgnoreCase)))
                    r.Add(i);
                i++;
            }
            return r;
        }
    }

    public class Sheets
    {
        internal Workbook Libro;
        public int Count { get { return Libro.Hojas.Count; } }
        public Worksheet this[object index]
        {
            get
            {
                var h = index is string ? Buscar((string)index) : Libro.Hojas[Convert.ToInt32(index) - 1];
                // A missing sheet raises ArgumentException here, where Excel raises a COM error.
                if (h == null) throw new ArgumentException("No existe la hoja " + index + ".");
                return h;
            }
        }
        internal Worksheet Buscar(string nombre) { return Libro.Hojas.FirstOrDefault(h => string.Equals(h.Name, nombre, StringComparison.OrdinalIgnoreCase)); }
    }

    public class Names
    {
        internal readonly Dictionary<string, Name> Lista = new Dictionary<string, Name>(StringComparer.OrdinalIgnoreCase);
        public int Count { get { return Lista.Count; } }
        /// <summary>
        /// Only lookup by name works here, because a number is turned into text and matched as a
        /// name, whereas Excel's Names.Item also accepts a position.
        /// </summary>
        public Name Item(object index)
        {
            Name n;
            if (!Lista.TryGetValue(Convert.ToString(index), out n)) throw new ArgumentException("No existe el nombre " + index + ".");
            return n;
        }
    }

    public class Name
    {
        public Range RefersToRange { get; internal set; }
    }

    internal class Celda
    {
        public object Valor;
        public string Formula;
        public bool Fecha;
    }

    public class Worksheet
    {
        internal const float AnchoCol = 48f, AltoFila = 15f;
        internal Workbook Libro;
        internal readonly Dictionary<long, Celda> Celdas = new Dictionary<long, Celda>();
        internal readonly List<int[]> Combinadas = new List<int[]>();          // {f1, c1, f2, c2}
        internal readonly List<KeyValuePair<int[], string>> Enlaces = new List<KeyValuePair<int[], string>>();

        public string Name { get; set; }
        public object Visible { get; set; } = -1;
        public Shapes Shapes { get; } = new Shapes();
        public PageSetup PageSetup { get; } = new PageSetup();
        public ListObjects ListObjects { get; } = new ListObjects();

        internal static long K(int f, int c) { return (long)f << 16 | (uint)c; }
        internal Celda Celda(int f, int c, bool crear)
        {
            Celda x;
            if (!Celdas.TryGetValue(K(f, c), out x) && crear) Celdas[K(f, c)] = x = new Celda();
            return x;
        }
        internal bool EsVisible
        {
            get { int v = Visible is bool ? ((bool)Visible ? -1 : 0) : Convert.ToInt32(Visible); return v == -1 || v == 1; }
        }

        [IndexerName("Range")]
        public Range this[object cell1]
        {
            get
            {
                var p = Convert.ToString(cell1).Replace("$", "").Split(':');
                int f1, c1, f2, c2;
                Direccion(p[0], out f1, out c1);
                if (p.Length > 1) Direccion(p[1], out f2, out c2); else { f2 = f1; c2 = c1; }
                return new Range(this, Math.Min(f1, f2), Math.Min(c1, c2), Math.Max(f1, f2), Math.Max(c1, c2));
            }
        }

        public Range Cells { get { return new Range(this, 1, 1, 1048576, 16384); } }

        /// <summary>
        /// Only cells holding a value count here, while Excel's used range also covers cells that
        /// carry only formatting.
        /// </summary>
        public Range UsedRange
        {
            get
            {
                var llenas = Celdas.Where(kv => kv.Value.Valor != null).Select(kv => kv.Key).ToList();
                if (llenas.Count == 0) return new Range(this, 1, 1, 1, 1);
                return new Range(this, llenas.Min(k => (int)(k >> 16)), llenas.Min(k => (int)(k & 0xFFFF)),
                                       llenas.Max(k => (int)(k >> 16)), llenas.Max(k => (int)(k & 0xFFFF)));
            }
        }

        public void ExportAsFixedFormat(object Type, object Filename) { Exportar(new[] { this }, Convert.ToString(Filename)); }

        // "AB12" → fila 12, columna 28.
        internal static void Direccion(string a, out int fila, out int col)
        {
            var m = Regex.Match(a.Trim().ToUpperInvariant(), @"^([A-Z]+)(\d+)$");
            if (!m.Success) throw new ArgumentException("Dirección no válida: " + a);
            col = 0;
            foreach (char ch in m.Groups[1].Value) col = col * 26 + (ch - 'A' + 1);
            fila = int.Parse(m.Groups[2].Value);
        }

        internal int[] Area(string refe)
        {
            var r = this[refe];
            return new[] { r.F1, r.C1, r.F2, r.C2 };
        }

        internal void Cargar(XmlDocument d, Dictionary<string, string> rels, Func<string, XmlDocument> xml, List<string> compartidos, HashSet<int> fechas)
        {
            foreach (XmlElement c in Workbook.Todos(d.DocumentElement, "c"))
            {
                int f, col;
                Direccion(c.GetAttribute("r"), out f, out col);
                string t = c.GetAttribute("t");
                var v = Workbook.Hijos(c, "v").FirstOrDefault();
                var fo = Workbook.Hijos(c, "f").FirstOrDefault();
                object valor = null;
                if (t == "inlineStr") valor = string.Concat(Workbook.Todos(c, "t").Select(x => x.InnerText));
                else if (v != null)
                {
                    if (t == "s") valor = compartidos[int.Parse(v.InnerText)];
                    else if (t == "str" || t == "e") valor = v.InnerText;
                    else if (t == "b") valor = v.InnerText == "1";
                    else valor = double.Parse(v.InnerText, CultureInfo.InvariantCulture);
                }
                int estilo;
                bool fecha = int.TryParse(c.GetAttribute("s"), out estilo) && fechas.Contains(estilo);
                if (valor == null && fo == null && !fecha) continue;
                var celda = Celda(f, col, true);
                celda.Valor = valor;
                celda.Formula = fo != null ? fo.InnerText : null;
                celda.Fecha = fecha;
            }
            foreach (XmlElement m in Workbook.Todos(d.DocumentElement, "mergeCell"))
                Combinadas.Add(Area(m.GetAttribute("ref")));
            foreach (XmlElement h in Workbook.Todos(d.DocumentElement, "hyperlink"))
            {
                string dir;
                if (!rels.TryGetValue(h.GetAttribute("id", Workbook.NsR), out dir)) dir = h.GetAttribute("location");
                Enlaces.Add(new KeyValuePair<int[], string>(Area(h.GetAttribute("ref")), dir));
            }
            foreach (XmlElement tp in Workbook.Todos(d.DocumentElement, "tablePart"))
            {
                var t = xml(rels[tp.GetAttribute("id", Workbook.NsR)]).DocumentElement;
                var a = Area(t.GetAttribute("ref"));
                int enc = t.GetAttribute("headerRowCount") == "0" ? 0 : 1;
                int tot = t.GetAttribute("totalsRowCount") == "" ? 0 : int.Parse(t.GetAttribute("totalsRowCount"));
                ListObjects.Lista.Add(new ListObject
                {
                    Name = t.GetAttribute("displayName"), Nombre2 = t.GetAttribute("name"),
                    HeaderRowRange = enc == 0 ? null : new Range(this, a[0], a[1], a[0], a[3]),
                    DataBodyRange = a[2] - tot >= a[0] + enc ? new Range(this, a[0] + enc, a[1], a[2] - tot, a[3]) : null
                });
            }
        }

        // Fórmulas sencillas: referencias (con o sin hoja) y textos unidos con &.
        internal void Calcular()
        {
            foreach (var c in Celdas.Values.Where(x => x.Formula != null))
            {
                var partes = Regex.Matches(c.Formula, "\"(?:[^\"]|\"\")*\"|[^&]+").Cast<Match>().Select(m => m.Value.Trim()).Where(x => x != "").ToList();
                var valores = partes.Select(p => p.StartsWith("\"") ? p.Substring(1, p.Length - 2).Replace("\"\"", "\"") : Referencia(p)).ToList();
                c.Valor = valores.Count == 1 ? valores[0] : string.Concat(valores.Select(x => Texto(x, false)));
            }
        }

        object Referencia(string p)
        {
            int ex = p.LastIndexOf('!');
            var hoja = ex < 0 ? this : Libro.Worksheets.Buscar(p.Substring(0, ex).Trim('\'').Replace("''", "'"));
            int f, col;
            Direccion(p.Substring(ex + 1).Replace("$", ""), out f, out col);
            var c = hoja.Celda(f, col, false);
            return c == null ? null : c.Valor;
        }

        internal static string Texto(object v, bool fecha)
        {
            if (v == null) return "";
            if (v is double && fecha) return DateTime.FromOADate((double)v).ToString("dd/MM/yyyy");
            if (v is bool) return (bool)v ? "VERDADERO" : "FALSO";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // ---- PDF: una o más páginas por hoja; cada fila con contenido es un renglón (sus celdas en
        // orden de columna) y cada imagen se pone a la altura de la fila donde está anclada ----
        internal static void Exportar(IEnumerable<Worksheet> hojas, string ruta)
        {
            const float margen = 40f, tam = 9f, renglon = 12f;
            var pdf = new Calnevex.Pdf();
            bool primera = true;
            foreach (var h in hojas)
            {
                if (!primera) pdf.NuevaPagina();
                primera = false;
                var ps = h.PageSetup;
                float arriba = Convert.ToSingle(ps.TopMargin), abajo = Convert.ToSingle(ps.BottomMargin);
                float y = 0;
                Action pagina = () =>
                {
                    y = arriba;
                    if (ps.LeftHeaderPicture.Archivo != null)
                    {
                        pdf.Imagen(ps.LeftHeaderPicture.Archivo, margen, Convert.ToSingle(ps.HeaderMargin), ps.LeftHeaderPicture.Ancho, ps.LeftHeaderPicture.Alto);
                        y = Math.Max(y, Convert.ToSingle(ps.HeaderMargin) + ps.LeftHeaderPicture.Alto + 6f);
                    }
                    float pie = Calnevex.Pdf.H - Convert.ToSingle(ps.FooterMargin);
                    if (ps.RightFooterPicture.Archivo != null)
                        pdf.Imagen(ps.RightFooterPicture.Archivo, Calnevex.Pdf.W - margen - ps.RightFooterPicture.Ancho, pie - ps.RightFooterPicture.Alto, ps.RightFooterPicture.Ancho, ps.RightFooterPicture.Alto);
                    string izq = Regex.Replace(Convert.ToString(ps.LeftFooter), @"&(\d+|[A-Za-z])", "");
                    if (izq != "") pdf.Parrafo(margen, pie - 24f, Calnevex.Pdf.W - 2 * margen - ps.RightFooterPicture.Ancho - 10f, izq, 7f);
                };
                pagina();
                Action<float> sitio = alto => { if (y + alto > Calnevex.Pdf.H - abajo) { pdf.NuevaPagina(); pagina(); } };
                float ancho = Calnevex.Pdf.W - 2 * margen;
                var filas = h.Celdas.Where(kv => Texto(kv.Value.Valor, kv.Value.Fecha).Trim() != "").GroupBy(kv => (int)(kv.Key >> 16)).OrderBy(g => g.Key).ToList();
                int maxCol = Math.Max(1, filas.SelectMany(g => g).Select(kv => (int)(kv.Key & 0xFFFF)).DefaultIfEmpty(1).Max());
                float escala = Math.Min(1f, ancho / (maxCol * AnchoCol));
                var imagenes = h.Shapes.Lista.OrderBy(s => Convert.ToSingle(s.Top)).ToList();
                int fin = Math.Max(filas.Count == 0 ? 0 : filas.Last().Key, imagenes.Select(s => (int)(Convert.ToSingle(s.Top) / AltoFila) + 1).DefaultIfEmpty(0).Max());
                var porFila = filas.ToDictionary(g => g.Key);
                for (int f = 1; f <= fin; f++)
                {
                    foreach (var s in imagenes.Where(s => (int)(Convert.ToSingle(s.Top) / AltoFila) + 1 == f))
                    {
                        float alto = Math.Min(s.Alto, 120f);
                        sitio(alto);
                        pdf.Imagen(s.Archivo, margen + Convert.ToSingle(s.Left) * escala, y, s.Ancho, alto);
                        y += alto + 2f;
                    }
                    IGrouping<int, KeyValuePair<long, Celda>> fila;
                    if (!porFila.TryGetValue(f, out fila)) continue;
                    // Las celdas de una fila van seguidas; un salto de varias columnas (otro bloque de la hoja) se marca con «|».
                    string texto = "";
                    int antes = 0;
                    foreach (var kv in fila.OrderBy(kv => kv.Key))
                    {
                        int c = (int)(kv.Key & 0xFFFF);
                        texto += (antes == 0 ? "" : c - antes > 3 ? "   |   " : "    ") + Texto(kv.Value.Valor, kv.Value.Fecha).Trim();
                        antes = c;
                    }
                    foreach (var parte in texto.Replace("\r\n", "\n").Split('\n'))
                    {
                        string linea = "";
                        foreach (var w in parte.Split(' '))
                        {
                            if (linea != "" && Calnevex.Pdf.Ancho(linea + " " + w, tam) > ancho)
                            {
                                sitio(renglon); pdf.Texto(margen, y, linea, tam); y += renglon;
                                linea = w;
                            }
                            else linea = linea == "" ? w : linea + " " + w;
                        }
                        sitio(renglon); pdf.Texto(margen, y, linea, tam); y += renglon;
                    }
                }
            }
            pdf.Guardar(ruta);
        }
    }

    public class Range
    {
        internal readonly Worksheet Hoja;
        internal readonly int F1, C1, F2, C2;
        internal Range(Worksheet hoja, int f1, int c1, int f2, int c2) { Hoja = hoja; F1 = f1; C1 = c1; F2 = f2; C2 = c2; }

        public int Row { get { return F1; } }
        public int Column { get { return C1; } }
        /// <summary>
        /// Positions and sizes assume every column is 48 points wide and every row 15 points high,
        /// while Excel uses each column's and row's own size. For example, C5 gives Left (3 - 1) *
        /// 48 = 96 and Top (5 - 1) * 15 = 60.
        /// </summary>
        public double Left { get { return (C1 - 1) * Worksheet.AnchoCol; } }
        public double Top { get { return (F1 - 1) * Worksheet.AltoFila; } }
        public double Width { get { return (C2 - C1 + 1) * Worksheet.AnchoCol; } }
        public double Height { get { return (F2 - F1 + 1) * Worksheet.AltoFila; } }
        public Range Cells { get { return this; } }

        public Range this[object RowIndex, object ColumnIndex]
        {
            get { int f = F1 + Convert.ToInt32(RowIndex) - 1, c = C1 + Convert.ToInt32(ColumnIndex) - 1; return new Range(Hoja, f, c, f, c); }
        }

        public Range MergeArea
        {
            get
            {
                var m = Hoja.Combinadas.FirstOrDefault(a => F1 >= a[0] && F1 <= a[2] && C1 >= a[1] && C1 <= a[3]);
                return m == null ? new Range(Hoja, F1, C1, F1, C1) : new Range(Hoja, m[0], m[1], m[2], m[3]);
            }
        }

        public object Value2
        {
            get
            {
                if (F1 == F2 && C1 == C2) { var c = Hoja.Celda(F1, C1, false); return c == null ? null : c.Valor; }
                var r = (object[,])Array.CreateInstance(typeof(object), new[] { F2 - F1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
                foreach (var kv in Hoja.Celdas)
                {
                    int f = (int)(kv.Key >> 16), c = (int)(kv.Key & 0xFFFF);
                    if (f >= F1 && f <= F2 && c >= C1 && c <= C2) r[f - F1 + 1, c - C1 + 1] = kv.Value.Valor;
                }
                return r;
            }
            // The same value goes to every cell of the range, and text starting with = stays text.
            // Excel spreads a two-dimensional array over the cells and turns such text into a
            // formula.
            set
            {
                // En un bloque combinado el valor queda en su primera celda.
                for (int f = F1; f <= F2; f++)
                    for (int c = C1; c <= C2; c++)
                    {
                        var m = Hoja.Combinadas.FirstOrDefault(a => f >= a[0] && f <= a[2] && c >= a[1] && c <= a[3]);
                        if (m != null && (m[0] != f || m[1] != c)) continue;
                        var celda = Hoja.Celda(f, c, true);
                        celda.Valor = value; celda.Formula = null;
                    }
            }
        }

        public Hyperlinks Hyperlinks
        {
            get
            {
                return new Hyperlinks(Hoja.Enlaces.Where(e => e.Key[0] <= F2 && e.Key[2] >= F1 && e.Key[1] <= C2 && e.Key[3] >= C1)
                                                  .Select(e => new Hyperlink { Address = e.Value }).ToList());
            }
        }

        // LookAt 2 (xlPart): reemplaza también dentro del texto de la celda.
        public bool Replace(object What, object Replacement, object LookAt)
        {
            string que = Convert.ToString(What), por = Convert.ToString(Replacement);
            bool parte = Convert.ToInt32(LookAt) == 2, hubo = false;
            foreach (var kv in Hoja.Celdas)
            {
                int f = (int)(kv.Key >> 16), c = (int)(kv.Key & 0xFFFF);
                var s = kv.Value.Valor as string;
                if (s == null || f < F1 || f > F2 || c < C1 || c > C2) continue;
                if (parte ? s.IndexOf(que, StringComparison.OrdinalIgnoreCase) >= 0 : string.Equals(s, que, StringComparison.OrdinalIgnoreCase))
                {
                    kv.Value.Valor = parte ? Regex.Replace(s, Regex.Escape(que), por.Replace("$", "$$"), RegexOptions.IgnoreCase) : por;
                    hubo = true;
                }
            }
            return hubo;
        }
    }

    public class Hyperlinks
    {
        readonly List<Hyperlink> lista;
        internal Hyperlinks(List<Hyperlink> l) { lista = l; }
        public int Count { get { return lista.Count; } }
        public Hyperlink this[object Index] { get { return lista[Convert.ToInt32(Index) - 1]; } }
    }

    public class Hyperlink
    {
        public string Address { get; internal set; }
    }

    public class ListObjects
    {
        internal readonly List<ListObject> Lista = new List<ListObject>();
        public int Count { get { return Lista.Count; } }
        public ListObject this[object Index]
        {
            get
            {
                var t = Index is string
                    ? Lista.FirstOrDefault(x => string.Equals(x.Name, (string)Index, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Nombre2, (string)Index, StringComparison.OrdinalIgnoreCase))
                    : Lista[Convert.ToInt32(Index) - 1];
                if (t == null) throw new ArgumentException("No existe la tabla " + Index + ".");
                return t;
            }
        }
    }

    public class ListObject
    {
        internal string Nombre2;
        public string Name { get; internal set; }
        public Range HeaderRowRange { get; internal set; }
        public Range DataBodyRange { get; internal set; }
    }

    // Imagen con su tamaño en puntos; con LockAspectRatio, cambiar el alto cambia el ancho y viceversa.
    public class Imagen
    {
        internal string Archivo;
        internal float Ancho, Alto;
        public object LockAspectRatio { get; set; } = 0;
        bool Fija { get { return LockAspectRatio is bool ? (bool)LockAspectRatio : Convert.ToInt32(LockAspectRatio) != 0; } }

        internal void Abrir(string archivo)
        {
            Archivo = archivo;
            using (var img = System.Drawing.Image.FromFile(archivo))
            {
                Ancho = img.Width * 72f / (img.HorizontalResolution > 0 ? img.HorizontalResolution : 96f);
                Alto = img.Height * 72f / (img.VerticalResolution > 0 ? img.VerticalResolution : 96f);
            }
        }

        public object Height
        {
            get { return Alto; }
            set { float h = Convert.ToSingle(value); if (Fija && Alto > 0) Ancho *= h / Alto; Alto = h; }
        }
        public object Width
        {
            get { return Ancho; }
            set { float w = Convert.ToSingle(value); if (Fija && Ancho > 0) Alto *= w / Ancho; Ancho = w; }
        }
    }

    public class Shape : Imagen
    {
        internal Shapes Dueña;
        public object Name { get; set; } = "";
        public int Type { get { return 13; } }   // msoPicture
        public object Left { get; set; } = 0f;
        public object Top { get; set; } = 0f;
        public void Delete() { Dueña.Lista.Remove(this); }
    }

    public class Shapes
    {
        internal readonly List<Shape> Lista = new List<Shape>();
        public int Count { get { return Lista.Count; } }
        public Shape Item(object Index) { return Lista[Convert.ToInt32(Index) - 1]; }

        // Width/Height -1: tamaño propio de la imagen.
        public Shape AddPicture(object Filename, object LinkToFile, object SaveWithDocument, object Left, object Top, object Width, object Height)
        {
            var s = new Shape { Dueña = this, Left = Convert.ToSingle(Left), Top = Convert.ToSingle(Top), Name = "Imagen " + (Lista.Count + 1) };
            s.Abrir(Convert.ToString(Filename));
            if (Convert.ToSingle(Width) >= 0) s.Width = Width;
            if (Convert.ToSingle(Height) >= 0) s.Height = Height;
            Lista.Add(s);
            return s;
        }
    }

    public class Graphic : Imagen
    {
        public object Filename { get { return Archivo ?? ""; } set { Abrir(Convert.ToString(value)); } }
    }

    public class PageSetup
    {
        /// <summary>
        /// Only the margins, LeftFooter and the two pictures reach the PDF. Zoom, the fit-to-page
        /// settings, centring, scaling and RightFooter are kept but ignored, while Excel applies
        /// them when printing or exporting.
        /// </summary>
        public object Zoom { get; set; } = 100;
        public object FitToPagesWide { get; set; } = 1;
        public object FitToPagesTall { get; set; } = 1;
        public object CenterHorizontally { get; set; } = false;
        public object ScaleWithDocHeaderFooter { get; set; } = true;
        /// <summary>
        /// On export, codes such as &amp;P or &amp;8 are deleted, where Excel replaces them with a
        /// page number or a font size.
        /// </summary>
        public object LeftFooter { get; set; } = "";
        public object RightFooter { get; set; } = "";
        public object TopMargin { get; set; } = 54d;
        public object BottomMargin { get; set; } = 54d;
        public object HeaderMargin { get; set; } = 21.6d;
        public object FooterMargin { get; set; } = 21.6d;
        /// <summary>
        /// A picture with a file set is always drawn, while Excel shows it only where the header or
        /// footer text holds the &amp;G code.
        /// </summary>
        public Graphic LeftHeaderPicture { get; } = new Graphic();
        public Graphic RightFooterPicture { get; } = new Graphic();
    }
}
