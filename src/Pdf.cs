/*
 * Builds a PDF document in memory and writes it to a file, using Helvetica text, lines,
 * rectangles, QR matrices and JPEG images. Drawing methods append PDF operators to the
 * StringBuilder of the current page, converting top-left coordinates to PDF's bottom-left origin
 * with H - y. Images are kept in parallel lists whose index fixes their /Im name. Guardar numbers
 * every object, appends the page content streams, images and alpha masks, and writes the
 * cross-reference table from the recorded byte offsets. Text widths are measured with a shared
 * GDI+ Graphics, so they are in points like the PDF.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Calnevex
{
    public class Pdf
    {
        public const float W = 595.28f, H = 841.89f; // A4
        public static class Carta { public const float W = Pdf.W; }
        private static readonly Encoding Win = Encoding.GetEncoding(1252);
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        // medición de texto con GDI+ (Arial, de métricas equivalentes a la Helvetica estándar de PDF)
        private static readonly Graphics G;
        private static readonly Dictionary<string, Font> Fuentes = new Dictionary<string, Font>();

        /// <summary>
        /// Target of every drawing call; it always points to one of the builders in paginas, so
        /// switching pages only swaps this reference.
        /// </summary>
        private StringBuilder c = new StringBuilder();   // página actual
        private readonly List<StringBuilder> paginas = new List<StringBuilder>();
        /// <summary>
        /// Parallel with tamImg and alfas: entry i is drawn as /Im(i+1) and stored as object 5+i.
        /// </summary>
        private readonly List<byte[]> imagenes = new List<byte[]>();   // JPEG
        private readonly List<Size> tamImg = new List<Size>();
        /// <summary>
        /// Null for ordinary images; for signatures it holds one alpha byte per pixel, row by row,
        /// matching the JPEG's pixel size.
        /// </summary>
        private readonly List<byte[]> alfas = new List<byte[]>();      // mapa alfa (firmas)

        public Pdf() { paginas.Add(c); }
        /// <summary>Nueva página en blanco (para compendios de varios comprobantes).</summary>
        public void NuevaPagina() { c = new StringBuilder(); paginas.Add(c); }
        /// <summary>Número de páginas del documento.</summary>
        public int Paginas { get { return paginas.Count; } }

        /// <summary>Continúa en una página ya creada (para escribir debajo de un gráfico o QR incrustado).</summary>
        public void IrAPagina(int i) { c = paginas[i]; }

        /// <summary>Recuadro sin relleno (origen arriba-izquierda).</summary>
        public void Marco(float x, float y, float w, float h, float grosor = 0.8f, float gris = 0)
        {
            // Sets the stroke gray and line width, then strokes a rectangle whose lower-left
            // corner is H - y - h, since PDF measures y upward.
            c.AppendFormat("{0} {0} {0} RG {1} w {2} {3} {4} {5} re S\n", F(gris), F(grosor), F(x), F(H - y - h), F(w), F(h));
        }

        /// <summary>
        /// The 10x10 bitmap is only a surface for measuring; setting PageUnit to Point makes
        /// MeasureString widths use the same unit as the PDF coordinates.
        /// </summary>
        static Pdf()
        {
            var bmp = new Bitmap(10, 10);
            G = Graphics.FromImage(bmp);
            G.PageUnit = GraphicsUnit.Point;
            G.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        }
        /// <summary>
        /// Invariant culture keeps the decimal point a dot under any locale; at most two decimals
        /// are written, e.g. 841.89 stays "841.89", 0.5 becomes "0.5" and 1/3 becomes "0.33".
        /// </summary>
        private static string F(float v) { return v.ToString("0.##", Inv); }

        /// <summary>Ancho de un texto en Helvetica, medido con Arial en puntos.</summary>
        public static float Ancho(string s, float size, bool bold = false)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Fonts are cached per size and weight, so repeated measurements reuse one Font
            // instead of creating a new one each time.
            string clave = size + (bold ? "b" : "");
            Font f;
            if (!Fuentes.TryGetValue(clave, out f))
            {
                f = new Font("Arial", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
                Fuentes[clave] = f;
            }
            // GenericTypographic leaves out GDI+'s extra padding, so the width is close to the
            // text's advance width, which the right-aligned and centred helpers rely on.
            return G.MeasureString(s, f, System.Drawing.PointF.Empty, StringFormat.GenericTypographic).Width;
        }

        private static string Escapar(string s)
        {
            // Encodes to Windows-1252 so the bytes match the /WinAnsiEncoding fonts declared in
            // Guardar.
            byte[] b = Win.GetBytes(s ?? "");
            var sb = new StringBuilder();
            foreach (byte ch in b)
            {
                // Parentheses and backslash must be escaped inside a PDF literal string; every
                // other byte outside 32..126 is written as a three-digit octal escape, e.g. ñ
                // (241) becomes \361.
                if (ch == 40 || ch == 41 || ch == 92) sb.Append('\\').Append((char)ch);
                else if (ch < 32 || ch > 126) sb.Append("\\").Append(Convert.ToString(ch, 8).PadLeft(3, '0'));
                else sb.Append((char)ch);
            }
            return sb.ToString();
        }

        /// <summary>(x,y) esquina superior izquierda en coords de página (origen arriba-izquierda).</summary>
        public void Texto(float x, float y, string s, float size = 10, bool bold = false, Color? color = null)
        {
            Color c2 = color ?? Color.Black;
            // The text matrix is placed at the baseline: 0.8 × size below the given top, e.g. size
            // 10 at y=100 gives 841.89 - 100 - 8 = 733.89.
            c.AppendFormat("BT /{0} {1} Tf {2} {3} {4} rg {5} {6} Td ({7}) Tj ET\n",
                bold ? "F2" : "F1", F(size), F(c2.R / 255f), F(c2.G / 255f), F(c2.B / 255f),
                F(x), F(H - y - size * 0.8f), Escapar(s));
        }

        public void TextoDerecha(float xDer, float y, string s, float size = 10, bool bold = false)
        {
            // The width is measured with the same size and weight that Texto will use, so the text
            // ends exactly at xDer.
            Texto(xDer - Ancho(s, size, bold), y, s, size, bold);
        }

        public void TextoCentro(float xCentro, float y, string s, float size = 10, bool bold = false)
        {
            Texto(xCentro - Ancho(s, size, bold) / 2f, y, s, size, bold);
        }

        /// <summary>Párrafo con salto de línea automático. Devuelve la y tras el último renglón.</summary>
        public float Parrafo(float x, float y, float ancho, string s, float size = 10, bool bold = false, float interlineado = 1.35f, bool centrado = false)
        {
            // Line advance; with size 10 and the default 1.35 each line moves y down 13.5 points.
            float yy = size * interlineado;
            // Normalizes CRLF and lone CR to LF so explicit line breaks always start a new line,
            // and an empty line still advances y.
            string[] lineas = (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string l in lineas)
            {
                string[] palabras = l.Split(' ');
                string linea = "";
                foreach (string w in palabras)
                {
                    string prueba = linea.Length == 0 ? w : linea + " " + w;
                    // Wrapping is greedy by word; the linea.Length check places a word wider than
                    // ancho on its own line instead of looping, so it can overflow the width.
                    if (Ancho(prueba, size, bold) > ancho && linea.Length > 0)
                    {
                        if (centrado) TextoCentro(x + ancho / 2f, y, linea, size, bold);
                        else Texto(x, y, linea, size, bold);
                        y += yy;
                        linea = w;
                    }
                    else linea = prueba;
                }
                // Writes the remaining words of each source line, even when they are an empty
                // string.
                if (centrado) TextoCentro(x + ancho / 2f, y, linea, size, bold);
                else Texto(x, y, linea, size, bold);
                y += yy;
            }
            return y;
        }

        public void Linea(float x1, float y1, float x2, float y2, float grosor = 0.6f, float gris = 0)
        {
            // Moves to the first point and strokes a straight segment to the second, flipping both
            // y values.
            c.AppendFormat("{0} {0} {0} RG {1} w {2} {3} m {4} {5} l S\n", F(gris), F(grosor), F(x1), F(H - y1), F(x2), F(H - y2));
        }

        /// <summary>Dibuja un QR (matriz true=negro) en (x,y) con tamaño total 'tam' (incluye zona quieta).</summary>
        public void DibujarQr(bool[,] m, float x, float y, float tam)
        {
            int n = m.GetLength(0);
            // Reserves two modules of quiet zone on each side, e.g. a 21×21 matrix in 100 points
            // gives 100 / 25 = 4-point modules.
            float modulo = tam / (n + 4);
            // The white background covers the quiet zone too, so the code stays readable over a
            // coloured area.
            Rect(x, y, tam, tam, Color.White);
            c.Append("0 0 0 rg\n");
            for (int fila = 0; fila < n; fila++)
            {
                // pinta por tramos horizontales contiguos
                for (int col = 0; col < n; col++)
                {
                    if (!m[fila, col]) continue;
                    int c0 = col;
                    while (col + 1 < n && m[fila, col + 1]) col++;
                    c.AppendFormat("{0} {1} {2} {3} re\n",
                        F(x + (c0 + 2) * modulo), F(H - (y + (fila + 2) * modulo) - modulo), F((col - c0 + 1) * modulo), F(modulo + 0.05f));
                }
            }
            // One fill operator paints all the rectangles collected since the colour was set.
            c.Append("f\n");
        }

        public void Rect(float x, float y, float w, float h, Color relleno)
        {
            c.AppendFormat("{0} {1} {2} rg {3} {4} {5} {6} re f\n",
                F(relleno.R / 255f), F(relleno.G / 255f), F(relleno.B / 255f), F(x), F(H - y - h), F(w), F(h));
        }

        /// <summary>Inserta una imagen ajustada al rectángulo indicado. Si es firma, se conserva su
        /// transparencia mediante un mapa alfa en el PDF y se centra abajo en el rectángulo.</summary>
        public void Imagen(string archivo, float x, float y, float maxW, float maxH, bool firma = false)
        {
            // A missing or empty path draws nothing and adds no image.
            if (string.IsNullOrEmpty(archivo) || !File.Exists(archivo)) return;
            byte[] jpeg, alpha = null;
            int w, h;
            using (var src = System.Drawing.Image.FromFile(archivo))
            {
                // reducir a máx 900px de ancho para evitar PDFs enormes
                float esc = Math.Min(1f, 900f / src.Width);
                // Images wider than 900 pixels are scaled to that width keeping the ratio, e.g.
                // 1800×600 becomes 900×300; smaller ones keep their size.
                w = Math.Max(1, (int)(src.Width * esc)); h = Math.Max(1, (int)(src.Height * esc));
                using (var bmp = new Bitmap(w, h))
                {
                    if (firma)
                    {
                        // Redraws the source onto a transparent ARGB bitmap so its alpha survives
                        // scaling before it is read out.
                        using (var rgba = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                        {
                            using (var gg = Graphics.FromImage(rgba)) { gg.Clear(Color.Transparent); gg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; gg.DrawImage(src, 0, 0, w, h); }
                            var bd = rgba.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            byte[] raw = new byte[bd.Stride * h]; System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, raw, 0, raw.Length); rgba.UnlockBits(bd);
                            alpha = new byte[w * h];
                            // Rows are addressed through Stride because it can include padding;
                            // byte 3 of each 32bpp pixel is its alpha.
                            for (int yy = 0; yy < h; yy++) for (int xx = 0; xx < w; xx++) alpha[yy * w + xx] = raw[yy * bd.Stride + xx * 4 + 3];
                        }
                    }
                    // The JPEG copy is drawn on white because JPEG has no alpha; for signatures,
                    // transparency comes from the separate mask.
                    using (var gg = Graphics.FromImage(bmp)) { gg.Clear(Color.White); gg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; gg.DrawImage(src, 0, 0, w, h); }
                    var codec = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(), e => e.MimeType == "image/jpeg");
                    var ep = new System.Drawing.Imaging.EncoderParameters(1);
                    ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                    using (var ms = new MemoryStream()) { bmp.Save(ms, codec, ep); jpeg = ms.ToArray(); }
                }
            }
            // calcular tamaño final preservando proporción
            float k = Math.Min(maxW / w, maxH / h);
            // Fits inside maxW×maxH keeping the ratio, e.g. 900×300 in 180×60 gives k = 0.2 and
            // 180×60.
            float dw = w * k, dh = h * k;
            // Signatures are centred horizontally and pushed to the bottom of the box.
            if (firma) { x += (maxW - dw) / 2f; y += (maxH - dh); }
            imagenes.Add(jpeg); tamImg.Add(new Size(w, h)); alfas.Add(alpha);
            // The cm matrix scales the unit image square to dw×dh at the flipped position; the
            // name uses Count after the Add, giving 1-based /Im numbers.
            c.AppendFormat("q {0} 0 0 {1} {2} {3} cm /Im{4} Do Q\n", F(dw), F(dh), F(x), F(H - y - dh), imagenes.Count);
        }

        public void Guardar(string ruta)
        {
            string dir = Path.GetDirectoryName(ruta);
            // Creates the parent folder when the path has one.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // objetos en orden de numeración; guardamos offsets
            var objetos = new List<byte[]>();                       // objeto i+1
            Func<string, byte[]> T = s => Win.GetBytes(s);

            int nImg = imagenes.Count;
            // With 2 images and 3 pages: images are objects 5–6, pages 7, 9, 11 with contents 8,
            // 10, 12, and alpha masks start at 13.
            int dictImgIni = 5;                 // página i = 5 + nImg + 2i, su contenido = +1
            // construir objeto a objeto y recordar su número
            // 1 Catalog, 2 Pages, 3 Font1, 4 Font2, 5..4+n imágenes, luego pares (página, contenido)
            var refs = new StringBuilder();
            // Every page gets the full image dictionary, so an image can be drawn on any page.
            for (int i = 0; i < nImg; i++) refs.AppendFormat("/Im{0} {1} 0 R ", i + 1, 5 + i);
            int fPag = dictImgIni + nImg;                   // primer nº de página = fPag, su contenido = +1, etc.
            var kids = new StringBuilder();
            for (int i = 0; i < paginas.Count; i++) kids.Append((fPag + 2 * i) + " 0 R ");

            objetos.Add(T("<< /Type /Catalog /Pages 2 0 R >>"));
            objetos.Add(T("<< /Type /Pages /Kids [" + kids + "] /Count " + paginas.Count + " >>"));
            // Fuentes estándar WinAnsi (texto en español). Sin esto los acentos y la ñ no se ven.
            objetos.Add(T("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            objetos.Add(T("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            // los mapas alfa se incrustan como objetos SMask a continuación
            var smask = new List<int>();
            int nextId = fPag + 2 * paginas.Count;
            // Mask numbers are given in image order after the last content object; the second loop
            // below adds the masks in that same order so the numbers match.
            for (int i = 0; i < nImg; i++) smask.Add(alfas[i] == null ? 0 : nextId++);
            for (int i = 0; i < nImg; i++)
                objetos.Add(Concat(T("<< /Type /XObject /Subtype /Image /Width " + tamImg[i].Width + " /Height " + tamImg[i].Height +
                    " /ColorSpace /DeviceRGB /BitsPerComponent 8" + (smask[i] > 0 ? " /SMask " + smask[i] + " 0 R" : "") + " /Filter /DCTDecode /Length " + imagenes[i].Length + " >>\nstream\n"),
                    imagenes[i], T("\nendstream")));
            for (int i = 0; i < paginas.Count; i++)
            {
                // Content streams are ASCII from the drawing methods, so the Length is the byte
                // count written.
                byte[] content = T(paginas[i].ToString());
                objetos.Add(T("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(W) + " " + F(H) + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> /XObject << " + refs +
                    ">> >> /Contents " + (fPag + 2 * i + 1) + " 0 R >>"));
                objetos.Add(Concat(T("<< /Length " + content.Length + " >>\nstream\n"), content, T("\nendstream")));
            }
            for (int i = 0; i < nImg; i++)
            {
                if (smask[i] <= 0) continue;
                byte[] z = Zlib(alfas[i]);
                objetos.Add(Concat(T("<< /Type /XObject /Subtype /Image /Width " + tamImg[i].Width + " /Height " + tamImg[i].Height +
                    " /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode /Length " + z.Length + " >>\nstream\n"), z, T("\nendstream")));
            }

            // Objects are written in their numbering order, so the offset list lines up with
            // object numbers 1..n.
            using (var fs = new FileStream(ruta, FileMode.Create, FileAccess.Write))
            {
                var offsets = new List<long>();
                Action<byte[]> w = b => fs.Write(b, 0, b.Length);
                w(T("%PDF-1.4\n%âãÏÓ\n"));
                for (int i = 0; i < objetos.Count; i++)
                {
                    offsets.Add(fs.Position);
                    w(T(((i + 1) + " 0 obj\n")));
                    w(objetos[i]);
                    w(T("\nendobj\n"));
                }
                long xref = fs.Position;
                var sb = new StringBuilder();
                // Entry 0 is the required free entry; each entry is exactly 20 bytes with its
                // ten-digit offset, as the xref format requires.
                sb.Append("xref\n0 " + (objetos.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long o in offsets) sb.Append(o.ToString("0000000000") + " 00000 n \n");
                // startxref gives the byte position of the xref keyword recorded just before it
                // was written.
                sb.Append("trailer\n<< /Size " + (objetos.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                w(T(sb.ToString()));
            }
        }

        /// <summary>Compresión zlib (cabecera + deflate + adler32) para mapas alfa.</summary>
        private static byte[] Zlib(byte[] datos)
        {
            using (var ms = new MemoryStream())
            {
                // Writes the zlib header before the raw deflate data that DeflateStream produces.
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                // leaveOpen keeps ms usable, and disposing the DeflateStream flushes its last
                // block before the checksum is written.
                using (var def = new DeflateStream(ms, CompressionMode.Compress, true)) def.Write(datos, 0, datos.Length);
                // adler32
                uint a = 1, b = 0;
                // Adler-32 over the uncompressed bytes: a starts at 1, and b adds a running total
                // of a, both reduced modulo 65521.
                foreach (byte x in datos) { a = (a + x) % 65521; b = (b + a) % 65521; }
                uint check = (b << 16) | a;
                // The checksum goes last, most significant byte first.
                ms.WriteByte((byte)(check >> 24)); ms.WriteByte((byte)(check >> 16)); ms.WriteByte((byte)(check >> 8)); ms.WriteByte((byte)check);
                return ms.ToArray();
            }
        }

        private static byte[] Concat(params byte[][] partes)
        {
            using (var m = new MemoryStream())
            {
                // Joins a dictionary header, raw stream bytes and the endstream keyword into one
                // object body.
                foreach (var p in partes) m.Write(p, 0, p.Length);
                return m.ToArray();
            }
        }
    }
}
