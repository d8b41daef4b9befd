/*
 * Signs a PDF by appending an incremental update, and verifies the signatures found in a PDF.
 * Lector parses PDF values from bytes into the small model of Ref, Raw, Arr and Dic. Doc finds
 * startxref and walks the xref sections through /XRefStm and /Prev to map object numbers to
 * offsets or object-stream slots, then resolves objects on demand. Firmar rewrites the last page's
 * annotations and the AcroForm and appends new objects with a placeholder /Contents. It then
 * writes an xref of the same kind the file uses, patches /ByteRange, and fills the placeholder
 * with a detached CMS that Cms computes over the two covered spans. Verificar scans for each
 * /ByteRange and checks the CMS found there against the bytes it covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

namespace Calnevex
{
    // Firma electrónica de PDF: lee la estructura del archivo (incluidas las
    // tablas xref comprimidas de los PDF modernos) y añade el campo de firma con
    // la firma CAdES dentro, mediante una actualización incremental.
    public static class PdfFirma
    {
        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps each byte to the char of the same value and
        /// back, so byte offsets and string indices agree everywhere they are mixed.
        /// </summary>
        static readonly Encoding L1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// The /Contents placeholder holds Reserva*2 hex digits, and Firmar throws if the encoded
        /// CMS is longer than Reserva bytes.
        /// </summary>
        const int Reserva = 24000;   // bytes reservados para la firma (cabe una cadena larga)

        // ================================================================
        // Modelo del documento
        // ================================================================
        class Ref
        {
            /// <summary>
            /// Object number and generation of an indirect reference; ToString writes the PDF form,
            /// e.g. N=12, G=0 gives "12 0 R".
            /// </summary>
            public int N, G;
            public override string ToString() { return N + " " + G + " R"; }
        }
        class Raw
        {
            /// <summary>
            /// Holds a value kept verbatim: names with their slash, numbers, keywords, and literal
            /// or hex strings with their delimiters, so writing it back reproduces the source text.
            /// </summary>
            public string S;
            public Raw(string s) { S = s; }
            public override string ToString() { return S; }
        }
        class Arr : List<object>
        {
            /// <summary>
            /// Elements are joined with single spaces, so a parsed array is rewritten with
            /// normalized spacing rather than byte for byte.
            /// </summary>
            public override string ToString() { return "[" + string.Join(" ", this.Select(x => x.ToString())) + "]"; }
        }
        class Dic
        {
            /// <summary>
            /// An ordered list rather than a dictionary, so rewriting keeps the original key order;
            /// parsing adds through K.Add, so duplicate keys are kept and the indexer reads the
            /// first one.
            /// </summary>
            public readonly List<KeyValuePair<string, object>> K = new List<KeyValuePair<string, object>>();
            public object this[string k]
            {
                // Linear search; a missing key yields null, which callers use as the test for an
                // absent entry.
                get { foreach (var kv in K) if (kv.Key == k) return kv.Value; return null; }
                set
                {
                    // An existing key is replaced in place and keeps its position; a new key is
                    // appended.
                    int i = K.FindIndex(x => x.Key == k);
                    if (i >= 0) K[i] = new KeyValuePair<string, object>(k, value);
                    else K.Add(new KeyValuePair<string, object>(k, value));
                }
            }
            public override string ToString()
            {
                // Each value is written through its own ToString, so nested Dic, Arr, Ref and Raw
                // values serialize recursively; e.g. the key /Type with value /Sig gives "<< /Type
                // /Sig >>".
                return "<<" + string.Join("", K.Select(kv => " " + kv.Key + " " + kv.Value)) + " >>";
            }
        }

        // -- Lector de objetos PDF sobre byte[] ---------------------------
        class Lector
        {
            /// <summary>
            /// Lector is a cursor over a byte buffer: P is the read position, and each reading
            /// method advances it past what it consumed.
            /// </summary>
            readonly byte[] b;
            public int P;
            public Lector(byte[] b, int p) { this.b = b; P = p; }
            /// <summary>
            /// PDF whitespace bytes: NUL, tab, LF, FF, CR and space.
            /// </summary>
            static bool Blanco(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
            /// <summary>
            /// Any of these ends a bare word; % also starts a comment.
            /// </summary>
            static bool Delim(byte c) { return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%'; }

            /// <summary>
            /// Skips whitespace and % comments up to the end of their line, leaving P on the next
            /// significant byte or at b.Length.
            /// </summary>
            public void Saltar()
            {
                while (P < b.Length)
                {
                    if (Blanco(b[P])) { P++; continue; }
                    if (b[P] == '%') { while (P < b.Length && b[P] != '\n' && b[P] != '\r') P++; continue; }
                    break;
                }
            }
            /// <summary>
            /// Returns the run of regular characters after the whitespace; when the next byte is a
            /// delimiter or the data ends, it returns an empty string and P stays on that byte.
            /// </summary>
            public string Palabra()
            {
                Saltar();
                int i = P;
                while (P < b.Length && !Blanco(b[P]) && !Delim(b[P])) P++;
                return L1.GetString(b, i, P - i);
            }
            /// <summary>
            /// Tests for a literal token at the next significant byte without consuming it, so
            /// callers advance P themselves, as LeerXref does with P += 4.
            /// </summary>
            public bool Sigue(string s)
            {
                Saltar();
                return P + s.Length <= b.Length && L1.GetString(b, P, s.Length) == s;
            }
            static bool Entero(string s)
            {
                // Only plain digits count, so signed or decimal numbers stay Raw and are never
                // taken as parts of a reference.
                return s.Length > 0 && s.All(char.IsDigit);
            }
            // valor de tipo PDF en la posición actual
            public object Valor()
            {
                // Dispatches on the first significant byte: << for dictionaries, [ for arrays, (
                // and < for strings, / for names, and otherwise a word that may begin an indirect
                // reference.
                Saltar();
                byte c = b[P];
                // Both a dictionary and a hex string start with <, so the second byte decides
                // between them.
                if (c == '<' && b[P + 1] == '<')
                {
                    P += 2;
                    var d = new Dic();
                    while (true)
                    {
                        Saltar();
                        if (b[P] == '>' && b[P + 1] == '>') { P += 2; return d; }
                        if (b[P] != '/') throw new Exception("PDF: diccionario mal formado en " + P);
                        P++;
                        // Keys are stored with their leading slash, which is why lookups elsewhere
                        // use "/Root", "/Size" and so on.
                        string clave = "/" + Palabra();
                        d.K.Add(new KeyValuePair<string, object>(clave, Valor()));
                    }
                }
                if (c == '[')
                {
                    P++;
                    var arr = new Arr();
                    // Nested structures are handled by the recursive Valor call; the array ends at
                    // the first ] found at its own level.
                    while (true) { Saltar(); if (b[P] == ']') { P++; return arr; } arr.Add(Valor()); }
                }
                if (c == '(')
                {
                    // cadena; paréntesis balanceados
                    int i = P, niv = 0;
                    // The scan starts on the opening parenthesis, so niv becomes 1 at once and the
                    // loop ends on the matching close; a backslash skips the escaped byte, so \(
                    // and \) leave the depth unchanged.
                    while (true)
                    {
                        byte ch = b[P];
                        if (ch == '\\') P += 2;
                        else if (ch == '(') { niv++; P++; }
                        else if (ch == ')') { niv--; P++; if (niv == 0) break; }
                        else P++;
                    }
                    // The text keeps both parentheses, so writing it back yields a valid literal
                    // string.
                    return new Raw(L1.GetString(b, i, P - i));
                }
                if (c == '<')
                {
                    // A hex string is copied up to and including the first >.
                    int i = P;
                    while (b[P] != '>') P++;
                    P++;
                    return new Raw(L1.GetString(b, i, P - i));
                }
                if (c == '/')
                {
                    P++;
                    // Palabra stops at the next delimiter, so "/Type/Page" yields /Type and leaves
                    // P on the second slash.
                    return new Raw("/" + Palabra());
                }
                string w = Palabra();
                // An empty word means the next byte is a delimiter that none of the branches above
                // accepts, or the data has ended.
                if (w.Length == 0) throw new Exception("PDF: valor inesperado en " + P);
                if (Entero(w))
                {
                    // ¿referencia? « <num> <gen> R »
                    int guardado = P;
                    string w2 = Palabra();
                    if (Entero(w2))
                    {
                        string w3 = Palabra();
                        if (w3 == "R") return new Ref { N = int.Parse(w), G = int.Parse(w2) };
                    }
                    P = guardado;
                }
                return new Raw(w);
            }
        }

        // -- El documento: objetos, xref, streams -------------------------
        class Doc
        {
            public readonly byte[] B;
            /// <summary>
            /// Off and Gen hold the header offset and generation of each object in use, taken from
            /// the newest xref section that mentions it.
            /// </summary>
            public readonly Dictionary<int, long> Off = new Dictionary<int, long>();
            public readonly Dictionary<int, int> Gen = new Dictionary<int, int>();
            /// <summary>
            /// The index is stored, but Obj finds the object by its number in the stream header
            /// rather than by this index.
            /// </summary>
            public readonly Dictionary<int, int[]> EnStm = new Dictionary<int, int[]>();   // objeto -> {stream, indice}
            public Dic Trailer;
            public bool XrefStream;
            public long StartXref;
            /// <summary>
            /// Object numbers already settled by a newer section; older sections reached through
            /// /Prev cannot override them, even when the newer entry was a free one.
            /// </summary>
            readonly HashSet<int> vistos = new HashSet<int>();
            /// <summary>
            /// Cache of decoded object streams, keyed by stream object number: the data, the header
            /// pairs of number and offset, and /First, so each stream is inflated only once.
            /// </summary>
            readonly Dictionary<int, Tuple<byte[], int[], int>> stms = new Dictionary<int, Tuple<byte[], int[], int>>();

            /// <summary>
            /// Reads up to the last 2048 bytes as text and finds the last startxref keyword; the
            /// tail is converted back to bytes because Lector works on byte arrays.
            /// </summary>
            public Doc(byte[] b)
            {
                B = b;
                // startxref cerca del final
                string cola = L1.GetString(b, Math.Max(0, b.Length - 2048), Math.Min(2048, b.Length));
                int i = cola.LastIndexOf("startxref");
                if (i < 0) throw new Exception("El archivo no es un PDF válido (sin startxref).");
                // i + 9 skips the nine letters of startxref.
                var lk = new Lector(L1.GetBytes(cola), i + 9);
                StartXref = long.Parse(lk.Palabra());
                // A fresh set of visited xref offsets keeps a /Prev chain that loops from
                // recursing forever.
                LeerXref(StartXref, new HashSet<long>());
                if (Trailer == null || Trailer["/Root"] == null) throw new Exception("PDF sin catálogo (/Root).");
                // Encrypted documents are rejected before any object is read as plain text.
                if (Trailer["/Encrypt"] != null) throw new Exception("El PDF está protegido con contraseña: no se puede firmar.");
            }

            /// <summary>
            /// The first writer wins: sections are read newest first, so entries from older
            /// sections are ignored for numbers already seen.
            /// </summary>
            void Marcar(int n, long off, int gen)
            {
                if (vistos.Add(n)) { Off[n] = off; Gen[n] = gen; }
            }
            /// <summary>
            /// Parses the xref section at pos, either a classic table or an xref stream, records
            /// its entries, then recurses into /XRefStm and /Prev; hechos keeps any offset from
            /// being processed twice.
            /// </summary>
            void LeerXref(long pos, HashSet<long> hechos)
            {
                if (!hechos.Add(pos)) return;
                var lk = new Lector(B, (int)pos);
                Dic t;
                if (lk.Sigue("xref"))
                {
                    lk.P += 4;
                    while (true)
                    {
                        // Each subsection header is "first count", and the loop ends at the
                        // trailer keyword.
                        string w = lk.Palabra();
                        if (w == "trailer") break;
                        int ini = int.Parse(w);
                        int n = int.Parse(lk.Palabra());
                        for (int i = 0; i < n; i++)
                        {
                            // Each entry holds an offset, a generation and a type n or f; e.g.
                            // after the header "10 2", the two entries are objects 10 and 11.
                            string off = lk.Palabra(), gen = lk.Palabra(), tipo = lk.Palabra();
                            int num = ini + i;
                            if (tipo == "n") Marcar(num, long.Parse(off), int.Parse(gen));
                            else if (num != 0) vistos.Add(num);   // libre: ya registrado, más reciente
                        }
                    }
                    t = (Dic)lk.Valor();
                    // Only the first trailer read, the newest, is kept as the document trailer.
                    if (Trailer == null) Trailer = t;
                    // A hybrid file names an extra xref stream in /XRefStm; it is read before
                    // /Prev, so its entries take precedence over older sections.
                    if (t["/XRefStm"] is Raw rx) LeerXref(long.Parse(rx.S), hechos);
                }
                else
                {
                    // tabla en stream (PDF 1.5+)
                    byte[] datos;
                    // The xref stream is itself an object, and its dictionary also serves as the
                    // trailer.
                    Dic d = Stream((int)pos, out datos);
                    t = d;
                    // XrefStream records which table style the newest section uses, so that Firmar
                    // writes the same kind.
                    if (Trailer == null) { Trailer = d; XrefStream = true; }
                    // /W gives the byte width of the three fields in each entry; e.g. [1 3 1]
                    // means 5 bytes per entry.
                    int[] w = ((Arr)d["/W"]).Select(x => int.Parse(x.ToString())).ToArray();
                    var idx = d["/Index"] as Arr;
                    // Without /Index, the stream covers objects 0 to /Size-1 in one subsection.
                    int[] ix = idx == null ? new[] { 0, int.Parse(d["/Size"].ToString()) } : idx.Select(x => int.Parse(x.ToString())).ToArray();
                    int tamReg = w.Sum();
                    int p = 0;
                    // Reads a big-endian unsigned field of the given width from datos and advances
                    // p; a width of 0 yields 0.
                    long Leer(int campos)
                    {
                        long v = 0;
                        for (int i = 0; i < campos; i++) v = (v << 8) | datos[p++];
                        return v;
                    }
                    // ix holds pairs of start and count; the inner loop also stops when fewer than
                    // tamReg bytes remain.
                    for (int k = 0; k < ix.Length; k += 2)
                        for (int j = 0; j < ix[k + 1] && p + tamReg <= datos.Length; j++)
                        {
                            int num = ix[k] + j;
                            // A zero-width type field defaults to type 1; type 1 gives an offset
                            // and a generation, type 2 gives the containing object stream and an
                            // index, and any other type is treated as free.
                            long tipo = w[0] == 0 ? 1 : Leer(w[0]);
                            long a = Leer(w[1]);
                            long c = Leer(w[2]);
                            if (tipo == 1) Marcar(num, a, (int)c);
                            else if (tipo == 2) { if (vistos.Add(num)) EnStm[num] = new[] { (int)a, (int)c }; }
                            else if (num != 0) vistos.Add(num);
                        }
                }
                // Both kinds of table continue into the previous section, so the whole chain back
                // to the first xref is merged.
                if (t["/Prev"] is Raw pv) LeerXref(long.Parse(pv.S), hechos);
            }

            // diccionario + datos de un objeto-stream
            Dic Stream(int pos, out byte[] datos)
            {
                // Skips the "n g obj" words and reads the dictionary, then places P after the
                // stream keyword and its end of line, accepting CRLF, LF or a lone CR.
                var lk = new Lector(B, pos);
                lk.Palabra(); lk.Palabra(); lk.Palabra();      // "n g obj"
                var d = (Dic)lk.Valor();
                if (!lk.Sigue("stream")) throw new Exception("PDF: se esperaba un stream en " + pos);
                lk.P += "stream".Length;
                if (B[lk.P] == '\r') lk.P++;
                if (B[lk.P] == '\n') lk.P++;
                // Resolver allows /Length to be an indirect object, looked up through the xref
                // data read so far.
                int len = int.Parse(Resolver(d["/Length"]).ToString());   // /Length indirecto, p.ej. 63 R
                byte[] crudos = new byte[len];
                Array.Copy(B, lk.P, crudos, 0, len);
                object f = d["/Filter"];
                // For a filter array, only the first filter is applied.
                if (f is Arr fa) f = fa.FirstOrDefault();
                if (f == null) datos = crudos;
                else if (f.ToString() == "/FlateDecode")
                {
                    // Two bytes of zlib header are skipped because DeflateStream reads raw deflate
                    // data; the trailing checksum is left unread.
                    using (var ms = new MemoryStream(crudos, 2, crudos.Length - 2))
                    using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                    using (var ss = new MemoryStream()) { ds.CopyTo(ss); datos = ss.ToArray(); }
                    // Predictor values of 10 and above are PNG predictors, undone row by row with
                    // /Columns bytes per row.
                    if (Resolver(d["/DecodeParms"]) is Dic pa && pa["/Predictor"] != null && int.Parse(pa["/Predictor"].ToString()) >= 10)
                        datos = Png(datos, pa["/Columns"] != null ? int.Parse(pa["/Columns"].ToString()) : 1);
                }
                else throw new Exception("PDF: filtro no admitido " + f);
                return d;
            }

            /// <summary>
            /// Each row is a filter-type byte followed by cols data bytes; e.g. 6 columns and 70
            /// bytes give 10 rows. a is the byte to the left, c the byte above and e the byte
            /// above-left, each 0 outside the data.
            /// </summary>
            static byte[] Png(byte[] d, int cols)
            {
                int filas = d.Length / (cols + 1);
                byte[] res = new byte[filas * cols];
                var previo = new byte[cols];
                for (int f = 0; f < filas; f++)
                {
                    int tipo = d[f * (cols + 1)];
                    for (int i = 0; i < cols; i++)
                    {
                        int x = d[f * (cols + 1) + 1 + i];
                        int a = i > 0 ? res[f * cols + i - 1] : 0, c = previo[i], e = i > 0 ? previo[i - 1] : 0;
                        int v;
                        switch (tipo)
                        {
                            case 1: v = x + a; break;
                            case 2: v = x + c; break;
                            // The average filter uses integer halving of left plus above.
                            case 3: v = x + (a + c) / 2; break;
                            case 4:
                                // Paeth picks whichever of left, above and above-left is closest
                                // to a+c-e, preferring left and then above on ties.
                                int p = a + c - e, pa = Math.Abs(p - a), pc = Math.Abs(p - c), pe = Math.Abs(p - e);
                                v = x + (pa <= pc && pa <= pe ? a : (pc <= pe ? c : e));
                                break;
                            default: v = x; break;
                        }
                        // The cast to byte reduces the sum modulo 256, as PNG filters require.
                        res[f * cols + i] = (byte)v;
                    }
                    // The decoded row becomes the row above for the next pass.
                    Array.Copy(res, f * cols, previo, 0, cols);
                }
                return res;
            }

            // resuelve una referencia indirecta y, si no, la devuelve tal cual
            public object Resolver(object o) { return o is Ref r ? Obj(r.N) : o; }

            /// <summary>
            /// Looks up direct offsets first, then object streams; a header whose object number
            /// differs from n throws, while its generation is skipped unchecked.
            /// </summary>
            public object Obj(int n)
            {
                long off;
                if (Off.TryGetValue(n, out off))
                {
                    var lk = new Lector(B, (int)off);
                    if (int.Parse(lk.Palabra()) != n) throw new Exception("PDF: la tabla de objetos no coincide (objeto " + n + ").");
                    // Skips the generation and the obj keyword.
                    lk.Palabra(); lk.Palabra();
                    return lk.Valor();
                }
                if (EnStm.TryGetValue(n, out int[] se))
                {
                    Tuple<byte[], int[], int> t;
                    if (!stms.TryGetValue(se[0], out t))
                    {
                        byte[] datos;
                        // The object stream must itself be stored directly, since it is found
                        // through Off.
                        Dic d = Stream((int)Off[se[0]], out datos);
                        // The decompressed data opens with /N pairs of object number and relative
                        // offset, and the relative offsets count from /First.
                        int m = int.Parse(d["/N"].ToString()), first = int.Parse(d["/First"].ToString());
                        var lk = new Lector(datos, 0);
                        var encab = new int[m * 2];
                        for (int i = 0; i < m * 2; i++) encab[i] = int.Parse(lk.Palabra());
                        t = Tuple.Create(datos, encab, first);
                        stms[se[0]] = t;
                    }
                    // Searches the header pairs for n; e.g. the header "7 0 9 15" with /First 20
                    // puts object 9 at byte 35.
                    for (int i = 0; i < t.Item2.Length; i += 2)
                        if (t.Item2[i] == n)
                            return new Lector(t.Item1, t.Item3 + t.Item2[i + 1]).Valor();
                }
                // Also reached when an object stream does not list the number that EnStm assigned
                // to it.
                throw new Exception("PDF: no se encuentra el objeto " + n + ".");
            }

            // páginas en orden; siguiendo /Kids como dice el estándar
            public List<Ref> Paginas(Ref nodo, List<Ref> res, int prof = 0)
            {
                // The depth limit stops recursion in cyclic or very deep page trees; pages below
                // it are left out of the list.
                if (prof > 50) return res;
                var d = (Dic)Obj(nodo.N);
                // A node without a /Kids array counts as a page; only Ref kids are followed.
                var kids = Resolver(d["/Kids"]) as Arr;
                if (kids == null) { res.Add(nodo); return res; }
                foreach (var k in kids.OfType<Ref>()) Paginas(k, res, prof + 1);
                return res;
            }
        }

        // ================================================================
        // Firmar
        // ================================================================
        static string Hex(string s)
        {
            // Encodes text as a UTF-16BE hex string that starts with the byte order mark FEFF, the
            // PDF form for Unicode text; null becomes empty, and "A" gives <FEFF0041>.
            return "<FEFF" + string.Concat(Encoding.BigEndianUnicode.GetBytes(s ?? "").Select(x => x.ToString("X2"))) + ">";
        }

        /// <summary>
        /// Builds the DER value of the signing-certificate-v2 attribute: nested SEQUENCEs around an
        /// OCTET STRING holding the SHA-256 hash of the certificate. The hash algorithm is omitted,
        /// which in that structure means SHA-256.
        /// </summary>
        static byte[] SigningCertificateV2(X509Certificate2 c)
        {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(c.RawData);
            Func<byte, byte[], byte[]> tlv = (tag, v) =>
            {
                // Lengths below 128 use the short form, others the one-byte long form 0x81; a
                // 32-byte hash gives 04 20 and the hash, which is then wrapped three times in 30
                // headers.
                byte[] len = v.Length < 128 ? new[] { (byte)v.Length } : new byte[] { 0x81, (byte)v.Length };
                return new[] { tag }.Concat(len).Concat(v).ToArray();
            };
            return tlv(0x30, tlv(0x30, tlv(0x30, tlv(0x04, hash))));
        }

        /// <summary>
        /// Returns a detached CMS SignedData over datos, with a SHA-256 digest, the certificate
        /// chain, and signing time plus signing-certificate-v2 as signed attributes.
        /// </summary>
        static byte[] Cms(byte[] datos, X509Certificate2 cert, IEnumerable<X509Certificate2> otros, DateTime hora)
        {
            var signed = new SignedCms(new ContentInfo(datos), detached: true);
            // EndCertOnly includes only the signer's certificate automatically; the rest of the
            // chain is added explicitly below.
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),   // SHA-256
                IncludeOption = X509IncludeOption.EndCertOnly
            };
            // toda la cadena, también la raíz
            var certs = new List<X509Certificate2>(otros);
            // Errors while building the chain are swallowed, leaving just the caller's
            // certificates.
            try
            {
                using (var ch = new X509Chain())
                {
                    ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;   // offline: ni CRL ni OCSP
                    // AllFlags ignores validation problems, so the chain is assembled even from
                    // expired or untrusted certificates.
                    ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                    // The caller's certificates serve as candidate intermediates.
                    ch.ChainPolicy.ExtraStore.AddRange(certs.ToArray());
                    ch.Build(cert);
                    foreach (var el in ch.ChainElements) certs.Add(el.Certificate);
                }
            }
            catch { }
            // Deduplicates by thumbprint, starting with the signer's own certificate, which
            // EndCertOnly already adds.
            var vistos = new HashSet<string> { cert.Thumbprint };
            foreach (var c in certs) if (vistos.Add(c.Thumbprint)) signer.Certificates.Add(c);
            // firmado en el instante en que el operador pulsa Firmar
            signer.SignedAttributes.Add(new Pkcs9SigningTime(hora.ToUniversalTime()));
            // CAdES: más allá del nombre y la hora, liga la firma al certificado concreto
            signer.SignedAttributes.Add(new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"), SigningCertificateV2(cert)));
            // silent false lets the platform show a prompt, such as a PIN request, while signing.
            signed.ComputeSignature(signer, silent: false);
            return signed.Encode();
        }

        /// <summary>
        /// The steps must stay in this order: lay out the object text, write the xref, patch
        /// /ByteRange with the final offsets, and only then hash and sign the covered bytes.
        /// </summary>
        public static byte[] Firmar(byte[] pdf, X509Certificate2 cert, IEnumerable<X509Certificate2> otros,
                                    string razon, string lugar)
        {
            var doc = new Doc(pdf);
            var root = (Ref)doc.Trailer["/Root"];
            var catalogo = (Dic)doc.Obj(root.N);
            // Pages are collected in tree order, and the widget goes on the last one.
            var paginas = doc.Paginas((Ref)catalogo["/Pages"], new List<Ref>());
            if (paginas.Count == 0) throw new Exception("El PDF no tiene páginas.");
            var pag = paginas.Last();
            var pagina = (Dic)doc.Obj(pag.N);

            // New objects take the next numbers from /Size; e.g. /Size 40 makes the signature
            // object 40 and the widget object 41.
            int n = int.Parse(doc.Trailer["/Size"].ToString());
            int cSig = n,       // diccionario de la firma
                cW = n + 1;     // el widget: campo y anotación en un solo objeto

            // objetos nuevos o modificados
            var actual = new SortedDictionary<int, string>();
            // actual maps object numbers to their new text and is sorted, so offsets and xref
            // subsections come out in number order. Rewritten objects keep the generation from the
            // xref, and new ones use 0.
            int Gen(int num)
            {
                int g;
                return doc.Gen.TryGetValue(num, out g) ? g : 0;
            }

            // 1) el widget, en las anotaciones de la última página
            var wRef = new Ref { N = cW, G = 0 };
            var annots = pagina["/Annots"];
            // When /Annots is indirect, only that array object is rewritten; otherwise the whole
            // page dictionary is rewritten, carrying the new inline array.
            if (annots is Ref ar)
            {
                var lista = (Arr)doc.Obj(ar.N);
                lista.Add(wRef);
                actual[ar.N] = lista.ToString();
            }
            else
            {
                var lista = annots as Arr ?? new Arr();
                lista.Add(wRef);
                pagina["/Annots"] = lista;
                actual[pag.N] = pagina.ToString();
            }

            // 2) el campo, en el AcroForm
            var acroform = catalogo["/AcroForm"];
            Dic form; int formRef = -1;
            // The AcroForm may be indirect, inline in the catalog, or absent, in which case a new
            // inline one is created.
            if (acroform is Ref fr) { formRef = fr.N; form = (Dic)doc.Obj(formRef); }
            else form = acroform as Dic ?? new Dic();
            var fields = form["/Fields"];
            // numFirma is the count of existing fields plus one and serves only to make the field
            // name distinct.
            int numFirma = 1;
            if (fields is Ref fdr)
            {
                var lista = (Arr)doc.Obj(fdr.N);
                numFirma = lista.Count + 1;
                lista.Add(wRef);
                actual[fdr.N] = lista.ToString();
            }
            else
            {
                var lista = fields as Arr ?? new Arr();
                numFirma = lista.Count + 1;
                lista.Add(wRef);
                form["/Fields"] = lista;
            }
            form["/SigFlags"] = new Raw("3");
            // A referenced AcroForm is rewritten as its own object; an inline or new one is stored
            // by rewriting the catalog.
            if (formRef >= 0) actual[formRef] = form.ToString();
            else { catalogo["/AcroForm"] = form; actual[root.N] = catalogo.ToString(); }

            // 3) el diccionario de la firma y el widget
            DateTime ahora = DateTime.Now;
            // The local UTC offset at that instant is written as +HH'mm' in PDF date form; e.g.
            // UTC-5 ends the date in -05'00'.
            var site = TimeZoneInfo.Local.GetUtcOffset(ahora);
            string pdfDate = "(D:" + ahora.ToString("yyyyMMddHHmmss") +
                             (site < TimeSpan.Zero ? "-" : "+") + site.Duration().Hours.ToString("00") +
                             "'" + site.Duration().Minutes.ToString("00") + "')";

            // The ByteRange placeholder has a fixed width, so patching it later shifts no offsets;
            // /Contents is Reserva*2 zeros between angle brackets.
            actual[cSig] = "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached " +
                           "/ByteRange [0 ********** ********** **********] " +
                           "/Contents <" + new string('0', Reserva * 2) + "> " +
                           "/M " + pdfDate + " /Name " + Hex(FirmaElectronica.Titular(cert)) +
                           " /Reason " + Hex(razon) + " /Location " + Hex(lugar) + " >>";
            // One object serves as both field and annotation: /V points to the signature
            // dictionary and /P to the page.
            actual[cW] = "<< /Type /Annot /Subtype /Widget /FT /Sig /T " + Hex("Firma" + numFirma + " " + FirmaElectronica.Titular(cert)) +
                         " /V " + cSig + " 0 R /F 132 /Rect [0 0 0 0] /P " + pag + " >>";

            // 4) el archivo, con una actualización incremental
            var buf = new MemoryStream();
            // The original bytes are copied unchanged, so the ByteRanges of earlier signatures
            // stay valid.
            buf.Write(pdf, 0, pdf.Length);
            // Guarantees a line break before the first appended object.
            if (pdf[pdf.Length - 1] != '\n' && pdf[pdf.Length - 1] != '\r') buf.WriteByte((byte)'\n');

            var offsets = new SortedDictionary<int, long>();
            long offSig = 0;
            foreach (var kv in actual)
            {
                // Each offset is taken before writing, so it points at the "n g obj" header as
                // xref entries require.
                offsets[kv.Key] = buf.Position;
                if (kv.Key == cSig) offSig = buf.Position;
                byte[] cab = L1.GetBytes(kv.Key + " " + Gen(kv.Key) + " obj\n" + kv.Value + "\nendobj\n");
                buf.Write(cab, 0, cab.Length);
            }

            // trailer…
            var trailer = new Dic();
            // The new /Size covers the two new objects, and /Prev links back to the previous xref
            // so readers merge both sections.
            trailer["/Size"] = new Raw((cW + 1).ToString());
            trailer["/Root"] = root;
            if (doc.Trailer["/Info"] != null) trailer["/Info"] = doc.Trailer["/Info"];
            if (doc.Trailer["/ID"] != null) trailer["/ID"] = doc.Trailer["/ID"];
            trailer["/Prev"] = new Raw(doc.StartXref.ToString());
            long xrefPos = buf.Position;

            // Classic table entries are 20 bytes: a 10-digit offset, a 5-digit generation, n, a
            // space and LF.
            if (!doc.XrefStream)
            {
                var tabla = new StringBuilder("xref\n");
                // las entradas se escriben por sub-secciones de números consecutivos
                var claves = offsets.Keys.ToList();
                int i = 0;
                while (i < claves.Count)
                {
                    // Groups consecutive numbers into one subsection; e.g. keys 5, 40 and 41 give
                    // the subsections "5 1" and "40 2".
                    int j = i;
                    while (j + 1 < claves.Count && claves[j + 1] == claves[j] + 1) j++;
                    tabla.Append(claves[i] + " " + (j - i + 1) + "\n");
                    for (int k = i; k <= j; k++) tabla.Append(offsets[claves[k]].ToString("0000000000") + " " + Gen(claves[k]).ToString("00000") + " n \n");
                    i = j + 1;
                }
                // startxref points at this table, and %%EOF ends the update.
                tabla.Append("trailer\n" + trailer + "\nstartxref\n" + xrefPos + "\n%%EOF\n");
                byte[] t = L1.GetBytes(tabla.ToString());
                buf.Write(t, 0, t.Length);
            }
            else
            {
                // la misma clase de tabla que ya usa el documento (PDF 1.5+)
                int xnum = cW + 1;
                // The xref stream is a new object itself, so /Size grows by one more and the
                // stream gets its own entry.
                trailer["/Size"] = new Raw((xnum + 1).ToString());
                offsets[xnum] = xrefPos;
                var stm = new MemoryStream();
                var index = new Arr();
                var claves = offsets.Keys.ToList();
                int i = 0;
                while (i < claves.Count)
                {
                    int j = i;
                    while (j + 1 < claves.Count && claves[j + 1] == claves[j] + 1) j++;
                    index.Add(new Raw(claves[i].ToString()));
                    index.Add(new Raw((j - i + 1).ToString()));
                    for (int k = i; k <= j; k++)
                    {
                        long off = offsets[claves[k]];
                        int gen = claves[k] == xnum ? 0 : Gen(claves[k]);
                        stm.WriteByte(1);                 // en uso
                        // Writes a 4-byte big-endian offset, then a 2-byte generation, matching /W
                        // [1 4 2], 7 bytes per entry.
                        for (int s = 3; s >= 0; s--) stm.WriteByte((byte)(off >> (8 * s)));
                        stm.WriteByte((byte)(gen >> 8)); stm.WriteByte((byte)gen);
                    }
                    i = j + 1;
                }
                // The trailer dictionary becomes the xref stream's dictionary; the data is written
                // uncompressed, so no /Filter is set.
                trailer["/Type"] = new Raw("/XRef");
                trailer["/W"] = new Raw("[1 4 2]");
                trailer["/Index"] = index;
                trailer["/Length"] = new Raw(stm.Length.ToString());
                byte[] cab = L1.GetBytes(xnum + " 0 obj\n" + trailer + "\nstream\n");
                buf.Write(cab, 0, cab.Length);
                buf.Write(stm.ToArray(), 0, (int)stm.Length);
                cab = L1.GetBytes("\nendstream\nendobj\nstartxref\n" + xrefPos + "\n%%EOF\n");
                buf.Write(cab, 0, cab.Length);
            }

            // 5) ByteRange: todo el archivo salvo el hueco de la firma
            byte[] resultado = buf.ToArray();
            // The search starts at the signature object, so an earlier signature's /Contents is
            // not matched; contents is the index of the < bracket.
            int contents = IndexOf(resultado, L1.GetBytes("/Contents <"), (int)offSig) + "/Contents ".Length;
            // ini2 lies just past the closing >, after Reserva*2 hex digits and the two brackets;
            // e.g. contents 1000 gives ini2 = 1000 + 48000 + 2 = 49002.
            int ini2 = contents + Reserva * 2 + 2;
            // The ByteRange is [0 contents ini2 rest], which covers everything except the
            // bracketed hex string.
            string br = "/ByteRange [0 " + contents + " " + ini2 + " " + (resultado.Length - ini2);
            int donde = IndexOf(resultado, L1.GetBytes("/ByteRange [0 ********** ********** **********]"), (int)offSig);
            // Padded with spaces to the placeholder length minus its bracket, so the file length
            // and every offset stay the same; the real numbers must fit in that width.
            byte[] nuevo = L1.GetBytes(br.PadRight("/ByteRange [0 ********** ********** **********]".Length - 1) + "]");
            Array.Copy(nuevo, 0, resultado, donde, nuevo.Length);

            // 6) firmar esos dos tramos
            var cubierto = new byte[contents + (resultado.Length - ini2)];
            // Joins the two ranges, which is exactly the byte sequence a verifier hashes.
            Array.Copy(resultado, 0, cubierto, 0, contents);
            Array.Copy(resultado, ini2, cubierto, contents, resultado.Length - ini2);
            // The signing time passed in is the same instant written to /M.
            byte[] sobre = Cms(cubierto, cert, otros, ahora);
            if (sobre.Length > Reserva)
                throw new Exception("La firma es más grande que el espacio reservado (" + sobre.Length + " bytes).");
            // Each byte becomes two uppercase hex digits, written after the <, so the leftover
            // zeros pad out the reservation.
            byte[] hex = L1.GetBytes(string.Concat(sobre.Select(x => x.ToString("X2"))));
            Array.Copy(hex, 0, resultado, contents + 1, hex.Length);   // el resto queda a ceros

            return resultado;
        }

        /// <summary>
        /// Plain byte search starting at desde; returns -1 when the pattern is not found.
        /// </summary>
        static int IndexOf(byte[] b, byte[] p, int desde)
        {
            for (int i = desde; i <= b.Length - p.Length; i++)
            {
                int j = 0;
                while (j < p.Length && b[i + j] == p[j]) j++;
                if (j == p.Length) return i;
            }
            return -1;
        }

        // ================================================================
        // Verificar: ¿la firma del documento es íntegra y de quién?
        // ================================================================
        public class Resultado
        {
            /// <summary>
            /// Valida is set only after the signature check succeeds; CubreTodo is true when the
            /// second range ends at the end of the file.
            /// </summary>
            public bool Valida;
            public bool CubreTodo;
            public string Firmante = "";
            public DateTime Hora;
            public string Detalle = "";
        }

        /// <summary>
        /// Finds each /ByteRange in the raw bytes rather than through the xref. An occurrence whose
        /// value is not a four-element array is skipped, while parse errors produce a failed
        /// result.
        /// </summary>
        public static List<Resultado> Verificar(byte[] pdf)
        {
            var res = new List<Resultado>();
            byte[] marca = L1.GetBytes("/ByteRange");
            for (int i = IndexOf(pdf, marca, 0); i >= 0; i = IndexOf(pdf, marca, i + marca.Length))
            {
                var r = new Resultado();
                try
                {
                    var lk = new Lector(pdf, i + marca.Length);
                    if (!(lk.Valor() is Arr rango) || rango.Count != 4) continue;
                    long[] tr = rango.Select(x => long.Parse(x.ToString())).ToArray();
                    // Requires the first range to start at 0, room for the two brackets between
                    // the ranges, and the second range to fit inside the file.
                    if (tr[0] != 0 || tr[1] + 2 > tr[2] || tr[2] + tr[3] > pdf.Length)
                    { r.Detalle = "ByteRange no válido"; res.Add(r); continue; }
                    r.CubreTodo = tr[2] + tr[3] == pdf.Length;
                    // The hex text lies between the brackets, hence the start at tr[1]+1 and the
                    // length of the gap minus 2.
                    string hex = L1.GetString(pdf, (int)tr[1] + 1, (int)(tr[2] - tr[1] - 2));
                    byte[] firma = new byte[hex.Length / 2];
                    for (int k = 0; k < firma.Length; k++) firma[k] = Convert.ToByte(hex.Substring(k * 2, 2), 16);
                    firma = RecortarDer(firma);   // la reserva va rellena de ceros
                    byte[] cubierto = new byte[tr[1] + tr[3]];
                    Array.Copy(pdf, 0, cubierto, 0, tr[1]);
                    Array.Copy(pdf, tr[2], cubierto, tr[1], tr[3]);
                    var signed = new SignedCms(new ContentInfo(cubierto), detached: true);
                    signed.Decode(firma);
                    signed.CheckSignature(verifySignatureOnly: true);   // íntegro; la cadena se orilla a propósito
                    // Only the first signer is reported.
                    var info = signed.SignerInfos[0];
                    r.Firmante = FirmaElectronica.Titular(info.Certificate);
                    // The signing time comes from the signed attributes; if it is absent, Hora
                    // stays DateTime.MinValue and is left out of Detalle.
                    foreach (var a in info.SignedAttributes)
                        foreach (var v in a.Values)
                            if (v is Pkcs9SigningTime t) r.Hora = t.SigningTime.ToLocalTime();
                    r.Valida = true;
                    r.Detalle = "Firma íntegra de " + r.Firmante +
                                (r.Hora > DateTime.MinValue ? " (" + r.Hora.ToString("dd/MM/yyyy HH:mm") + ")" : "") +
                                (r.CubreTodo ? "" : "; después se agregaron cambios al PDF");
                }
                catch (Exception e) { r.Valida = false; r.Detalle = e.Message; }
                // A failure is reported through Detalle, and the result is still added.
                res.Add(r);
            }
            return res;
        }

        // Un PKCS#7 trae el tamaño real en su propia cabecera DER: el resto sobra
        static byte[] RecortarDer(byte[] d)
        {
            // The input is returned unchanged unless it starts with the SEQUENCE tag 0x30.
            if (d.Length < 2 || d[0] != 0x30) return d;
            int lon, ini;
            // A DER length below 128 is the short form; otherwise the low seven bits count the
            // length bytes that follow. E.g. 30 82 05 10 gives length 0x0510 = 1296 from offset 4,
            // so 1300 bytes are kept.
            if (d[1] < 128) { lon = d[1]; ini = 2; }
            else
            {
                int nb = d[1] & 0x7f;
                lon = 0;
                for (int i = 0; i < nb; i++) lon = (lon << 8) | d[2 + i];
                ini = 2 + nb;
            }
            // When the declared length runs past the data, the array is returned unchanged.
            if (ini + lon > d.Length) return d;
            var r = new byte[ini + lon];
            Array.Copy(d, r, r.Length);
            return r;
        }
    }
}
