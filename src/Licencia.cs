/*
 * Handles licensing without a server. A machine code is a SHA-256 hash of the company key and
 * installation id, cut to 80 bits and written in a 32-symbol alphabet in groups of four. An
 * activation uses the same alphabet to encode a version byte, a seat count, a 16-bit support-day
 * count and a 64-byte ECDSA signature. The signature covers a message rebuilt from the machine
 * code and those two numbers, and Validar checks it with the embedded public key. Actual falls
 * back to a demo state counted from dates kept in Db config. AlIniciar shows FormLicencia during
 * the demo and then records this machine as a seat.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Licenciamiento sin servidor: el código de equipo deriva de la empresa y del
    /// identificador de instalación; la activación son bytes firmados con
    /// ECDSA por el proveedor. Aquí solo está la CLAVE PÚBLICA: no alcanza para generar activaciones.</summary>
    public static class Licencia
    {
        const string B32 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        public const int DiasDemo = 15;

        /// <summary>Clave pública (EccPublicBlob, P-256, X||Y 32+32 bytes) incrustada en este ejecutable.
        /// Quien no tenga la clave privada no puede emitir activaciones.</summary>
        public const string ClavePublica = "RUNTMSAAAAA2kMgeLwyuFF7tca6ykDiFcEhLOc2vyFJJy7FxD2dV83LzraqOx+mzXgkn4K28Jz++b1SfrIKye1oun8gceXZW";

        /// <summary>
        /// Reference day for the support-day count stored in an activation; DiasDesdeEpoca maps
        /// MinValue to 0.
        /// </summary>
        static readonly DateTime Epoca = new DateTime(2020, 1, 1);

        /// <summary>
        /// Appends each byte to a bit buffer and emits one symbol per 5 bits from the top; leftover
        /// bits are padded with zeros on the right. For example, 10 bytes (80 bits) give exactly 16
        /// symbols with no padding.
        /// </summary>
        public static string Base32(byte[] b)
        {
            var o = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte v in b)
            {
                buffer = (buffer << 8) | v;
                bits += 8;
                while (bits >= 5) { bits -= 5; o.Append(B32[(buffer >> bits) & 31]); }
            }
            if (bits > 0) o.Append(B32[(buffer << (5 - bits)) & 31]);
            return o.ToString();
        }

        /// <summary>
        /// Skips any character outside the alphabet after upper-casing and lookalike substitution,
        /// so dashes, spaces and case do not matter. It emits a byte for every 8 bits gathered and
        /// drops a final group shorter than 8 bits.
        /// </summary>
        public static byte[] DeBase32(string s)
        {
            var o = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char ch0 in (s ?? "").ToUpperInvariant())
            {
                char ch = ch0 == 'O' ? '0' : (ch0 == 'I' || ch0 == 'L' ? '1' : ch0);
                int p = B32.IndexOf(ch);
                if (p < 0) continue;
                buffer = (buffer << 5) | p;
                bits += 5;
                if (bits >= 8) { o.Add((byte)((buffer >> (bits - 8)) & 255)); bits -= 8; }
            }
            return o.ToArray();
        }

        /// <summary>
        /// Splits into chunks of n characters joined by dashes, with a possibly shorter last chunk.
        /// For example, "ABCDEFGHIJ" with n = 4 gives "ABCD-EFGH-IJ".
        /// </summary>
        public static string Agrupar(string s, int n)
        {
            return string.Join("-", Enumerable.Range(0, (s.Length + n - 1) / n)
                .Select(i => s.Substring(i * n, Math.Min(n, s.Length - i * n))));
        }

        /// <summary>
        /// Canonical form of a code, used both in the signed message and for the stored activation,
        /// so separators and lookalike letters never change what gets verified.
        /// </summary>
        public static string Limpio(string codigo) { return Base32(DeBase32(codigo)); }

        /// <summary>10 bytes (80 bits) de SHA-256 sobre empresa e instalación.</summary>
        public static string CodigoDe(string empresa, string instalacion)
        {
            using (var sha = SHA256.Create())
            {
                // The company goes through Txt.ClaveEmpresa and the installation id is trimmed and
                // upper-cased. Renaming the company changes the code, which is why Activar asks
                // for a new activation in that case. The first 10 hash bytes become 16 symbols in
                // four groups.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("CALNEVEX-EQUIPO|" + Txt.ClaveEmpresa(empresa) + "|" + (instalacion ?? "").Trim().ToUpperInvariant()));
                return Agrupar(Base32(h.Take(10).ToArray()), 4);
            }
        }

        public static byte[] Mensaje(string codigoEquipo, int puestos, int diasSoporte)
        {
            // Seats and support days enter the message as decimal text, so changing either one
            // makes the signature check fail.
            return Encoding.UTF8.GetBytes("CALNEVEX-LICENCIA|v1|" + Limpio(codigoEquipo) + "|" + puestos + "|" + diasSoporte);
        }

        public static int DiasDesdeEpoca(DateTime f) { return f == DateTime.MinValue ? 0 : (int)(f.Date - Epoca).TotalDays; }

        public class Estado
        {
            public bool Activa, Demo, Vencida;
            public int DiasRestantes;
            public int Puestos;
            public DateTime SoporteHasta = DateTime.MinValue;
            public string Codigo, Mensaje = "";
            public List<string> Equipos = new List<string>();
        }

        /// <summary>
        /// Byte 0 must be version 1, byte 1 is the seat count, bytes 2-3 hold the support days low
        /// byte first, and bytes 4-67 are the signature; any extra bytes are ignored. For example,
        /// bytes 0x6E and 0x01 give 366 days after Epoca. Returns null when the data is too short,
        /// has another version or fails verification.
        /// </summary>
        public static Estado Validar(string codigoEquipo, string activacion)
        {
            byte[] d = DeBase32(activacion);
            if (d.Length < 4 + 64 || d[0] != 1) return null;
            int puestos = d[1], supD = d[2] | (d[3] << 8);
            var firma = d.Skip(4).Take(64).ToArray();
            if (!FirmaValida(Mensaje(codigoEquipo, puestos, supD), firma)) return null;
            // A seat count of 0 is raised to 1, and 0 support days leaves SoporteHasta unset.
            return new Estado { Activa = true, Puestos = Math.Max(1, puestos),
                SoporteHasta = supD > 0 ? Epoca.AddDays(supD) : DateTime.MinValue,
                Codigo = Limpio(activacion) };
        }

        /// <summary>True si la firma (ECDSA P-256, SHA-256) de los datos es del proveedor, según la
        /// clave pública de arriba. Cualquier error (también en Mono, donde CngKey no existe) es false.</summary>
        public static bool FirmaValida(byte[] datos, byte[] firma)
        {
            try
            {
                byte[] q = Convert.FromBase64String(ClavePublica);
                using (var pub = System.Security.Cryptography.CngKey.Import(q, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new System.Security.Cryptography.ECDsaCng(pub))
                {
                    // SHA-256 is selected before verifying so that it matches the hash named in
                    // the signing scheme.
                    ecdsa.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                    return ecdsa.VerifyData(datos, firma);
                }
            }
            catch { return false; }
        }

        public static string Instalacion()
        {
            string i = Db.LeerConfig("INSTALACION_ID");
            // The id is created once as an upper-case hex GUID, saved, then read back so the
            // caller gets exactly what the store holds.
            if (i == "") { i = Guid.NewGuid().ToString("N").ToUpperInvariant(); Db.GuardarConfig("INSTALACION_ID", i); i = Db.LeerConfig("INSTALACION_ID"); }
            return i;
        }

        public static string Empresa()
        {
            string e = Db.LeerConfig("EMPRESA_LICENCIA");
            // When unset, the first catalog company's first field is saved, so later calls keep
            // returning that same value; the result is empty when there are no companies.
            if (e == "" && Cat.Empresas.Count > 0) { e = Cat.G(Cat.Empresas[0], 0); if (e != "") Db.GuardarConfig("EMPRESA_LICENCIA", e); }
            return e;
        }

        public static string CodigoEquipo() { return CodigoDe(Empresa(), Instalacion()); }

        public static Estado Actual()
        {
            string mio = CodigoEquipo();
            // Any activation that fails Validar, including an empty one, leads to the demo state.
            Estado st = Validar(mio, Db.LeerConfig("LICENCIA"));
            if (st == null)
            {
                st = new Estado { Demo = true };
                // On the first run without LIC_INICIO, today is saved as the demo start.
                DateTime inicio; if (!DateTime.TryParse(Db.LeerConfig("LIC_INICIO"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out inicio)) { inicio = DateTime.Today; Db.GuardarConfig("LIC_INICIO", inicio.ToString("yyyy-MM-dd")); }
                DateTime ultima; if (!DateTime.TryParse(Db.LeerConfig("LIC_ULTIMA_FECHA"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ultima)) ultima = DateTime.Today;
                // LIC_ULTIMA_FECHA only moves forward, so a run with an earlier system date still
                // counts from the latest date seen.
                if (DateTime.Today > ultima) { ultima = DateTime.Today; Db.GuardarConfig("LIC_ULTIMA_FECHA", ultima.ToString("yyyy-MM-dd")); }
                else if (Db.LeerConfig("LIC_ULTIMA_FECHA") == "") Db.GuardarConfig("LIC_ULTIMA_FECHA", ultima.ToString("yyyy-MM-dd"));
                // For example, a start on the 1st with a latest date of the 11th means 10 days
                // used and 5 left; 15 or more days give 0 and mark the demo as ended.
                st.DiasRestantes = Math.Max(0, DiasDemo - (int)(ultima - inicio).TotalDays);
                st.Vencida = st.DiasRestantes == 0;
            }
            // The seat list is a comma-separated LIC_EQUIPOS value with blanks dropped; it is
            // loaded in demo too.
            st.Equipos = Db.LeerConfig("LIC_EQUIPOS").Split(',').Select(x => x.Trim()).Where(x => x != "").ToList();
            return st;
        }

        /// <summary>Activa el equipo si el código de activación es válido para su código de equipo.</summary>
        public static string Activar(string activacion)
        {
            string mio = CodigoEquipo();
            var st = Validar(mio, activacion);
            if (st == null) return "El código de activación no es válido para esta instalación (código de equipo " + mio + ").\n" +
                                   "Revise que lo copió completo; si cambió el nombre de la empresa, pida un código nuevo.";
            // Stored in groups of five; Validar ignores the dashes when reading it back.
            Db.GuardarConfig("LICENCIA", Agrupar(st.Codigo, 5));
            return null;
        }

        /// <summary>Registra este equipo como puesto; devuelve el mensaje de error, o null si quedó registrado.</summary>
        public static string RegistrarEquipo(Estado st, string equipo)
        {
            // A demo has no seats to track and always succeeds. A name already in the list
            // succeeds without saving.
            if (!st.Activa) return null;
            equipo = (equipo ?? "").Trim().ToUpperInvariant();
            if (st.Equipos.Contains(equipo)) return null;
            // A new name is refused once the list reaches Puestos. For example, with 2 seats and
            // "PC1,PC2" saved, PC3 gets this message.
            if (st.Equipos.Count >= st.Puestos)
                return "La licencia de CALNEVEX es para " + st.Puestos + " computadora(s) y ya están registradas: " + string.Join(", ", st.Equipos) +
                       ".\n\nPida al proveedor ampliar la licencia, o que el administrador libere una computadora que ya no se use (Herramientas > Licencia).";
            st.Equipos.Add(equipo);
            // The in-memory st.Equipos list is updated along with the stored value.
            Db.GuardarConfig("LIC_EQUIPOS", string.Join(",", st.Equipos));
            return null;
        }

        public static string Texto(Estado st)
        {
            if (st.Activa) return "Licencia activa · " + st.Puestos + " computadora(s)" +
                (st.SoporteHasta != DateTime.MinValue ? " · soporte hasta " + st.SoporteHasta.ToString("dd/MM/yyyy") + (st.SoporteHasta < DateTime.Today ? " (vencido)" : "") : "");
            return st.Vencida ? "Demostración terminada: active CALNEVEX" : "Demostración: quedan " + st.DiasRestantes + " día(s)";
        }

        /// <summary>Al iniciar: mientras dure la demo, ofrece continuar o activar. Devuelve false si no
        /// hay licencia vigente y el usuario cierra (la demo de 15 días se acabó).</summary>
        public static bool AlIniciar(IWin32Window owner)
        {
            // During the demo, any dialog result other than OK, such as Salir after expiry or
            // closing the window, stops startup. The state is read again afterwards because the
            // dialog may have activated the licence.
            Estado st = Actual();
            if (st.Demo)
            {
                using (var f = new FormLicencia(st, true))
                    if (f.ShowDialog(owner) != DialogResult.OK) return false;
                st = Actual();
                if (st.Demo) return !st.Vencida;
            }
            // Once activated, this machine name must fit within the seat count, or a warning is
            // shown and startup stops.
            string err = RegistrarEquipo(st, Environment.MachineName);
            if (err != null) { MessageBox.Show(owner, err, "CALNEVEX - Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            return true;
        }
    }

    /// <summary>
    /// Dialog showing the licence status and the machine code to send, plus a box for pasting an
    /// activation. In startup mode it adds a continue-demo button; otherwise, for an active
    /// licence, it adds an admin-only button that releases seats.
    /// </summary>
    public class FormLicencia : Form
    {
        public FormLicencia(Licencia.Estado st, bool alIniciar)
        {
            Tema.Form(this, "Licencia y activación", 600, 400);
            StartPosition = FormStartPosition.CenterScreen;
            string mio = Licencia.CodigoEquipo();
            var lb0 = Tema.Lbl(this, Licencia.Texto(st), 16, 14, 560);
            lb0.ForeColor = st.Activa ? Tema.Verde : (st.Vencida ? Tema.Rojo : Tema.Azul);
            Tema.Lbl(this, "1. Envíe este código de equipo a su proveedor de CALNEVEX (por WhatsApp o correo):", 16, 46, 560, false);
            var tC = Tema.Txt(this, 16, 70, 330);
            tC.Text = mio; tC.ReadOnly = true; tC.Font = new System.Drawing.Font("Consolas", 14F);
            // Clipboard failures are ignored.
            Tema.Btn(this, "Copiar", 356, 70, 90, default(Color?), 30).Click += (s, e) => { try { Clipboard.SetText(mio); } catch { } };
            Tema.Lbl(this, "Empresa: " + Licencia.Empresa(), 16, 108, 560, false).ForeColor = Tema.Gris;
            Tema.Lbl(this, "2. Pegue aquí el código de activación que le respondan:", 16, 138, 560, false);
            var tA = Tema.Txt(this, 16, 162, 566, true, 90);
            tA.Font = new System.Drawing.Font("Consolas", 10F);
            var bAct = Tema.Btn(this, "Activar", 472, 262, 110, Tema.Verde, 30);
            var lbEq = Tema.Lbl(this, st.Activa ? "Computadoras registradas: " + string.Join(", ", st.Equipos) : "", 16, 262, 440, false);
            lbEq.Height = 40; lbEq.ForeColor = Tema.Gris;
            bAct.Click += (s, e) =>
            {
                try
                {
                    // On success the activation is already stored, and closing with OK lets
                    // AlIniciar read the new state.
                    string err = Licencia.Activar(tA.Text);
                    if (err != null) { Tema.Error(this, err); return; }
                    Tema.Info(this, "CALNEVEX quedó activado. " + Licencia.Texto(Licencia.Actual()));
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            // Continuing the demo is offered only at startup while days remain.
            if (alIniciar && !st.Vencida)
                Tema.Btn(this, "Continuar en demostración (" + st.DiasRestantes + " días)", 16, 340, 300, default(Color?), 30).Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            if (!alIniciar && st.Activa)
                Tema.Btn(this, "Liberar computadoras registradas", 16, 340, 260, default(Color?), 30).Click += (s, e) =>
                {
                    if (!Usuarios.EsAdmin(Sesion.Usuario)) { Tema.Error(this, "Solo el administrador de CALNEVEX puede liberar computadoras."); return; }
                    if (!Tema.Pregunta(this, "Se borrará la lista de computadoras registradas; cada una se volverá a registrar al abrir CALNEVEX. ¿Continuar?")) return;
                    // Resets the list to just this machine, upper-cased to match RegistrarEquipo;
                    // the others register again at their next start.
                    Db.GuardarConfig("LIC_EQUIPOS", Environment.MachineName.ToUpperInvariant()); Close();
                };
            // At startup an ended demo closes with Cancel so the program exits, a running demo
            // closes with OK, and outside startup the result is Cancel.
            Tema.Btn(this, alIniciar && st.Vencida ? "Salir" : "Cerrar", 472, 340, 110, default(Color?), 30).Click += (s, e) =>
            { DialogResult = (alIniciar && st.Vencida) ? DialogResult.Cancel : (alIniciar ? DialogResult.OK : DialogResult.Cancel); Close(); };
            // Pressing Enter triggers Activar.
            AcceptButton = bAct;
        }
    }
}
