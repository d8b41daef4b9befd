/*
 * Manages the password of the database at a given path, one per computer: it creates random keys,
 * stores each one encrypted with machine-scope DPAPI in a file under common application data, and
 * reads it back. Keys are tested by opening the database through Db.AbrirRuta. At startup Preparar
 * uses the saved key if it works, protects a database that still has no password with a fresh key,
 * or asks the user for the key until it opens the database or the user cancels. Mostrar shows the
 * saved key, after checking the user's PIN, so it can be typed on another computer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;

namespace Calnevex
{
    public static class ClaveBase
    {
        public class FaltaException : Exception
        {
            public FaltaException() : base("Esta computadora todavía no tiene la clave de la base de datos.") { }
        }

        public const int Largo = 20;
        /// <summary>
        /// Alphabet of 66 characters: 24 uppercase, 25 lowercase, 8 digits and 9 symbols. Generar
        /// draws from it, and Valida accepts only these characters.
        /// </summary>
        const string Letras = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789-_.!#$%*+";
        /// <summary>
        /// Passed to both Protect and Unprotect. Changing it makes every key file written earlier
        /// unreadable, so Leer would return null.
        /// </summary>
        static readonly byte[] Entropia = Encoding.UTF8.GetBytes("CALNEVEX|clave-base|v1");

        static string Carpeta
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CALNEVEX", "Claves"); }
        }
        static string Archivo(string rutaBase)
        {
            using (var sha = SHA256.Create())
            {
                // The full path is uppercased, so differences in letter case or relative spelling
                // of the same path map to the same key file. The first 10 hash bytes become 20 hex
                // characters in the file name.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(rutaBase).ToUpperInvariant()));
                return Path.Combine(Carpeta, "base_" + string.Concat(h.Take(10).Select(b => b.ToString("x2"))) + ".clave");
            }
        }

        public static string Generar()
        {
            var sb = new StringBuilder();
            using (var rng = RandomNumberGenerator.Create())
            {
                var caja = new byte[1];
                while (sb.Length < Largo)
                {
                    rng.GetBytes(caja);
                    // Rejection sampling: 256 % 66 = 58, so bytes 0..197 are kept and 198..255 are
                    // discarded. Each letter then comes from exactly 3 byte values, for example 70
                    // % 66 = 4, giving 'E'.
                    if (caja[0] < 256 - 256 % Letras.Length) sb.Append(Letras[caja[0] % Letras.Length]);
                }
            }
            return sb.ToString();
        }
        public static bool Valida(string c)
        {
            // Accepts any length from 1 to Largo, so a shorter typed key passes if all of its
            // characters are in the alphabet.
            return !string.IsNullOrEmpty(c) && c.Length <= Largo && c.All(ch => Letras.IndexOf(ch) >= 0);
        }

        /// <summary>Lee la clave guardada en este equipo (null si no hay).</summary>
        public static string Leer() { return Leer(Cfg.RutaBase); }
        public static string Leer(string rutaBase)
        {
            try
            {
                string f = Archivo(rutaBase);
                if (!File.Exists(f)) return null;
                // With LocalMachine scope, any user on this computer can decrypt the file, but a
                // copy taken from another computer fails. Every failure, including corrupt or
                // invalid content, ends as null.
                byte[] c = ProtectedData.Unprotect(File.ReadAllBytes(f), Entropia, DataProtectionScope.LocalMachine);
                string t = Encoding.UTF8.GetString(c);
                return Valida(t) ? t : null;
            }
            catch { return null; }
        }
        public static void Guardar(string rutaBase, string clave)
        {
            if (!Valida(clave)) throw new ArgumentException("La clave no es válida.");
            Directory.CreateDirectory(Carpeta);
            byte[] cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(clave), Entropia, DataProtectionScope.LocalMachine);
            // Overwrites any key saved earlier for the same database path.
            File.WriteAllBytes(Archivo(rutaBase), cifrado);
        }

        /// <summary>¿La base abre sin clave (porque aún no se ha protegido)?</summary>
        public static bool SinClave(string rutaBase)
        {
            // Returns false on any exception, so a missing or locked file counts the same as a
            // password-protected one.
            try { using (Db.AbrirRuta(rutaBase, null, false)) return true; }
            catch { return false; }
        }
        public static bool Abre(string rutaBase, string clave)
        {
            try { using (Db.AbrirRuta(rutaBase, clave, false)) return true; }
            catch { return false; }
        }

        /// <summary>
        /// Protege la base con una clave nueva y la conserva en este equipo.
        /// Debe usarse con la base cerrada (sin nadie conectado).
        /// </summary>
        public static string ProtegerNueva(string rutaBase)
        {
            string destino = Path.ChangeExtension(rutaBase, ".laccdb");
            if (File.Exists(destino))
            {
                // The lock file beside the database cannot be deleted while another session holds
                // it, so a failed delete is reported as the base being open elsewhere.
                try { File.Delete(destino); }
                catch { throw new Exception("La base está abierta en otra computadora. Cierre CALNEVEX allí y vuelva a intentar."); }
            }
            string clave = Generar();
            // The key is saved before protecting so it is never lost: when it cannot be written the
            // base stays without a password. The reopen check then confirms that the database
            // really accepts it.
            Guardar(rutaBase, clave);
            Db.Proteger(rutaBase, clave);
            // The key is already saved at this point, so Leer still returns it even if this check
            // fails.
            if (!Abre(rutaBase, clave)) throw new Exception("La base quedó protegida pero no abre con la clave nueva.");
            return clave;
        }

        /// <summary>
        /// Al iniciar: comprueba que este equipo tiene la clave; si no, la pide y la guarda.
        /// </summary>
        public static bool Preparar(IWin32Window owner)
        {
            string ruta = Cfg.RutaBase;
            // Without a database file there is nothing to unlock, and startup continues.
            if (!File.Exists(ruta)) return true;
            string guardada = Leer(ruta);
            // A saved key that no longer opens the base falls through, and the user is asked for a
            // new one.
            if (guardada != null && Abre(ruta, guardada)) return true;
            if (SinClave(ruta))
            {
                // Base vieja sin clave: se protege sola en esta primera apertura
                ProtegerNueva(ruta);
                return true;
            }
            // Repeats until a typed key opens the base, which returns true, or the dialog is
            // cancelled, which returns false.
            while (true)
            {
                string c = FormPin.Pedir(owner,
                    "Esta computadora todavía no tiene la clave de la base de datos.\n\n" +
                    "Pídasela al administrador de CALNEVEX (Herramientas > Clave de la base para otra computadora) y escríbala aquí. Se guarda cifrada en este equipo.",
                    false, ClaveBase.Largo);
                if (c == null) return false;
                if (Valida(c) && Abre(ruta, c))
                {
                    // The key is stored only after it has opened the database, so a wrong key is
                    // never saved.
                    Guardar(ruta, c);
                    return true;
                }
                Tema.Error(owner, "La clave no es correcta para la base:\n" + ruta);
            }
        }

        /// <summary>Muestra la clave para pasarla a otra computadora (pide PIN).</summary>
        public static void Mostrar(IWin32Window owner)
        {
            var u = Sesion.Usuario;
            if (u == null) return;
            string pin = FormPin.Pedir(owner, "Escriba su PIN para ver la clave de la base:", true, 6);
            if (pin == null) return;
            // The PIN is never compared as plain text: its hash for the user's initials is checked
            // against the stored hash.
            if (Cat.HashPin(u.Iniciales, pin) != Cat.PinGuardado(u.Iniciales))
            { Tema.Error(owner, "PIN incorrecto."); return; }
            string c = Leer();
            if (c == null) { Tema.Error(owner, "Esta computadora no tiene la clave guardada."); return; }
            using (var f = new Form())
            {
                Tema.Form(f, "Clave de la base", 520, 230);
                var lb = Tema.Lbl(f, "Escríbala en la otra computadora cuando CALNEVEX la pida (solo una vez por equipo). No la envíe por correo ni la guarde en la carpeta compartida.", 16, 12, 480, false);
                lb.Height = 48;
                var tx = Tema.Txt(f, 16, 70, 480, false, 24);
                tx.Text = c; tx.ReadOnly = true; tx.Font = new Font("Consolas", 14);
                // A clipboard failure is ignored; the key can still be read in the box.
                var b1 = Tema.Btn(f, "Copiar", 16, 140, 110, null, 30); b1.Click += (s, e) => { try { Clipboard.SetText(c); } catch { } };
                var b2 = Tema.Btn(f, "Cerrar", 386, 140, 110, Tema.Verde, 30); b2.Click += (s, e) => f.Close();
                f.ShowDialog(owner);
            }
        }
    }
}
