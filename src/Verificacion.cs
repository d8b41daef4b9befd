/*
 * Issues and checks tamper-evident numbers for printed documents, keeping one record per issued
 * document in the DocumentosEmitidos table. Emitir builds a summary from the document's lines and
 * reuses a matching VALIDO record or creates one. A new record gets a random number and an
 * HMAC-SHA256 code over the number and summary, and Emitir returns the text to encode in the QR.
 * Verificar extracts the number and an optional code from scanned or typed text, then tests
 * existence, stored signature, printed code, printed lines and annulment in that order. The HMAC
 * key is read from the QR_CLAVE setting, created there when absent, and cached in a static field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calnevex
{
    public static class Verificacion
    {
        public const string TABLA = "DocumentosEmitidos";
        const string B32 = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // sin caracteres ambiguos (I, O, 1, 0)
        /// <summary>
        /// Filled on the first Clave call and reused afterwards, so a later change to QR_CLAVE is
        /// not picked up while the process runs.
        /// </summary>
        static byte[] clave;
        static Tabla T { get { return Db.T(TABLA); } }

        static byte[] Clave()
        {
            if (clave != null) return clave;
            string k = Db.LeerConfig("QR_CLAVE");
            if (string.IsNullOrEmpty(k))
            {
                // autogenera y guarda en la base de DATOS COMPARTIDA (así cualquier PC valida),
                // no en la configuración de una máquina
                byte[] b = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                k = Convert.ToBase64String(b);
                Db.GuardarConfig("QR_CLAVE", k);
                // The key that gets used is the one read back from the store, not the freshly
                // generated bytes.
                k = Db.LeerConfig("QR_CLAVE");
            }
            clave = Convert.FromBase64String(k);
            return clave;
        }

        /// <summary>
        /// Feeds bytes into a bit buffer and emits one alphabet character per 5 bits until n
        /// characters exist. With n = 12, 8 bytes (64 bits) are consumed and 60 bits are used. Bits
        /// that were already emitted are masked off by &amp; 31.
        /// </summary>
        static string Base32(byte[] b, int n)
        {
            StringBuilder s = new StringBuilder(); int buffer = 0, bits = 0;
            foreach (byte v in b)
            {
                buffer = (buffer << 8) | v; bits += 8;
                while (bits >= 5 && s.Length < n) { s.Append(B32[(buffer >> (bits - 5)) & 31]); bits -= 5; }
                if (s.Length >= n) break;
            }
            return s.ToString();
        }

        /// <summary>
        /// Editing either the number or the summary in the stored record makes the recomputed code
        /// differ from FIRMA. The result is 12 characters (60 bits of the hash) grouped as
        /// XXXX-XXXX-XXXX.
        /// </summary>
        public static string Firma(string numero, string resumen)
        {
            using (var h = new HMACSHA256(Clave()))
            {
                string s = Base32(h.ComputeHash(Encoding.UTF8.GetBytes(numero + "|" + resumen)), 12);
                return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4);
            }
        }

        static readonly Random rnd = new Random();
        static string NuevoNumero()
        {
            // Gives a number such as CALNEVEX-250314- followed by 5 random alphabet characters.
            string t = "CALNEVEX-" + DateTime.Now.ToString("yyMMdd") + "-";
            StringBuilder s = new StringBuilder(t);
            // Random is not thread-safe, so concurrent callers are serialized on the shared
            // instance.
            lock (rnd) for (int i = 0; i < 5; i++) s.Append(B32[rnd.Next(B32.Length)]);
            return s.ToString();
        }

        /// <summary>
        /// Newlines become spaces. With n = 70, an 80-character line becomes its first 69
        /// characters plus "…", 70 in total.
        /// </summary>
        static string Corto(string s, int n)
        { s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

        /// <summary>Crea (o reutiliza) el registro del documento y devuelve lo que va en el QR.</summary>
        public static DocQr Emitir(string tipo, string claveDoc, string cedula, string nombre, IEnumerable<string> lineas)
        {
            // Blank lines are dropped and the rest are joined with LF. This exact string is signed
            // and stored, and a reused record is found only on an exact match with it.
            string resumen = string.Join("\n", lineas.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => Corto(l, 70)));
            Db.Sincronizar(TABLA);
            // reutiliza el registro válido ya emitido para el mismo documento (mismo contenido)
            Registro r = T.Filas.Values.FirstOrDefault(x => x["TIPO"] == tipo && x["CLAVE_DOC"] == (claveDoc ?? "") && x["RESUMEN"] == resumen && x["ESTADO"] == "VALIDO");
            // No identical VALIDO record exists, so a new one is created, and its code is computed
            // from the same resumen that is stored with it.
            if (r == null)
            {
                string numero = NuevoNumero();
                r = T.Nuevo(numero);
                r.Set("TIPO", tipo); r.Set("CLAVE_DOC", claveDoc ?? ""); r.Set("CEDULA", Txt.Cedula(cedula)); r.Set("NOMBRE", nombre ?? "");
                r.Set("FECHA_EMISION", DateTime.Now); r.Set("RESUMEN", resumen);
                r.Set("FIRMA", Firma(numero, resumen));
                r.Set("EMITIDO_POR", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
                r.Set("ESTADO", "VALIDO");
                Db.Guardar(r, false);
            }
            // Texto del QR
            string texto = "CALNEVEX · Servicio Médico Ocupacional\n" + resumen + "\nN.º " + r.Clave + "\nVerificación: " + r["FIRMA"];
            // The QR text carries the summary lines, the number and the code, which lets Verificar
            // recover all three from a single scan.
            return new DocQr { Numero = r.Clave, Firma = r["FIRMA"], Texto = texto, R = r };
        }

        /// <summary>Último número emitido (válido) para un documento concreto.</summary>
        public static string NumeroDe(string tipo, string claveDoc)
        {
            try
            {
                Db.Sincronizar(TABLA);
                // When several VALIDO records exist, the newest by FECHA_EMISION wins. Any failure
                // yields an empty string.
                Registro r = T.Filas.Values.Where(x => x["TIPO"] == tipo && x["CLAVE_DOC"] == claveDoc && x["ESTADO"] == "VALIDO").OrderByDescending(x => x.Fecha("FECHA_EMISION")).FirstOrDefault();
                return r != null ? r.Clave : "";
            }
            catch { return ""; }
        }

        public static void Archivo(DocQr d, string ruta)
        {
            // Nothing is saved when there is no record or the path is unchanged; save errors are
            // ignored.
            if (d == null || d.R == null || d.R["ARCHIVO"] == ruta) return;
            try { Registro c = d.R.Copia(); c.Set("ARCHIVO", ruta); Db.Guardar(c, false); } catch { }
        }

        /// <summary>Anula todos los documentos válidos con esa clave de documento.</summary>
        public static int AnularDe(string claveDoc, string motivo)
        {
            // Emitir stores a null claveDoc as "", and an empty key returns 0 here, so such
            // records are never annulled by this method.
            if (string.IsNullOrEmpty(claveDoc)) return 0;
            Db.Sincronizar(TABLA);
            int n = 0;
            foreach (Registro r in T.Filas.Values.Where(x => x["CLAVE_DOC"] == claveDoc && x["ESTADO"] == "VALIDO").ToList())
            {
                // Only ESTADO changes while RESUMEN is kept, so the signature still matches and
                // Verificar reports ANULADO rather than REGISTRO ALTERADO.
                Registro c = r.Copia(); c.Set("ESTADO", "ANULADO"); c.Set("RESUMEN", c["RESUMEN"]); Db.Guardar(c, false); n++;
            }
            return n;
        }

        public class Resultado
        {
            public bool Valido;
            public Registro R;
            public string Titulo = "", Detalle = "";
        }

        public static Resultado Verificar(string entrada)
        {
            entrada = (entrada ?? "").Trim();
            // Matching runs on upper-cased text, so a number typed in lower case is found, and the
            // table lookup uses the upper-cased value.
            Match mNum = Regex.Match(entrada.ToUpperInvariant(), @"CALNEVEX-\d{6}-[A-Z0-9]{5}");
            // firma: grupos 4-4-4 sin letras ni dígitos pegados (evita tomar parte del número CALNEVEX)
            Match mFir = Regex.Match(entrada.ToUpperInvariant(), @"(?<![A-Z0-9])[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}(?![A-Z0-9])");
            if (!mNum.Success)
                return new Resultado { Titulo = "No se encontró un número de documento CALNEVEX", Detalle = "Escanee el código QR del documento o escriba su número (CALNEVEX-AAMMDD-XXXXX) y el código de verificación." };

            Db.Sincronizar(TABLA);
            Registro r; 
            if (!T.Filas.TryGetValue(mNum.Value, out r))
                return new Resultado { Titulo = "DOCUMENTO NO REGISTRADO", Detalle = "El número " + mNum.Value + " no fue emitido por CALNEVEX en este dispensario. El documento podría ser falso." };

            var res = new Resultado { R = r };
            string fEsp = Firma(r.Clave, r["RESUMEN"]);
            // Detects a stored record whose RESUMEN or FIRMA was edited after issue, before
            // anything is compared with the scanned input.
            if (fEsp != r["FIRMA"])
            {
                res.Titulo = "REGISTRO ALTERADO"; res.Detalle = "El registro del documento en la base no coincide con su firma. Avise al administrador de CALNEVEX."; return res;
            }
            // The printed code is compared only when one was found; without one the check
            // continues, and the success detail asks the user to compare the code by hand.
            if (mFir.Success && mFir.Value != r["FIRMA"])
            {
                res.Titulo = "CÓDIGO DE VERIFICACIÓN INCORRECTO"; res.Detalle = "El número existe, pero el código de verificación no corresponde: el documento o el código fueron modificados."; return res;
            }
            // comparar los datos impresos en el código contra los registrados
            string[] qrLin = entrada.Replace("\r", "").Split('\n');
            var qEns = qrLin.Select(l => l.Trim()).Where(l => l != "").ToList();
            // A typed "number code" pair is one line and skips this comparison. A scanned QR has a
            // header, summary, number and code lines, so it exceeds two.
            if (qEns.Count > 2)
            {
                string[] esp = r["RESUMEN"].Split('\n');
                // Every emitted summary line must appear among the scanned lines; order and extra
                // lines are not checked.
                List<string> no = esp.Where(l => !qEns.Contains(l.Trim())).ToList();
                if (no.Count > 0)
                {
                    res.Titulo = "DATOS MODIFICADOS";
                    res.Detalle = "El texto del código no coincide con lo emitido. Diferencias:\n" + string.Join("\n", no.Select(l => "  emitido: " + l));
                    return res;
                }
            }
            // Annulment is checked only after the tamper checks, so an altered annulled record is
            // reported as altered.
            if (r["ESTADO"] == "ANULADO")
            {
                res.Titulo = "DOCUMENTO ANULADO";
                res.Detalle = "Fue emitido por CALNEVEX, pero luego se anuló (por ejemplo, consulta o receta anulada). No es válido."; return res;
            }
            res.Valido = true;
            res.Titulo = "DOCUMENTO VÁLIDO";
            res.Detalle = "Emitido por el Servicio Médico Ocupacional (CALNEVEX) el " + r.Fecha("FECHA_EMISION").ToString("dd/MM/yyyy HH:mm")
                + " por " + Cat.NombreDe(r["EMITIDO_POR"]) + "." + (mFir.Success ? "" : "\n(Se verificó solo el número: para mayor seguridad, compare también el código de verificación impreso: " + r["FIRMA"] + ")");
            return res;
        }
    }
}
