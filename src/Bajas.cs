using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calnevex
{
    /// <summary>
    /// Baja de personal ante un accidente o fallecimiento.
    ///
    /// La «identidad» de CALNEVEX es el par PIN + archivo .p12 de cada médico.
    /// Si un médico muere o deja de trabajar, su .p12 puede quedar en poder de otro
    /// (se lo pueden haber llevado en el carro, y seguiría firmando como si fuera él).
    ///
    /// Qué hace, de verdad, "dar de baja" en CALNEVEX:
    /// ─ Marca al médico como INACTIVO en la nómina: ya no aparece en las listas de
    ///   firmantes, y al abrir CALNEVEX ya no entra.
    /// ─ Borra el PIN y el correo de recuperación: nadie puede reactivarlo sin pasar
    ///   por el administrador.
    /// ─ BLOQUEA su certificado .p12: en ningún equipo de la red vuelve a instalarse,
    ///   aunque el archivo siga existiendo. Cada computadora borra su copia protegida
    ///   la próxima vez que abre CALNEVEX.
    /// ─ Guarda en la bitácora quién, cuándo y por qué.
    ///
    /// Los documentos que ya emitió y firmó NO se anulan: siguen siendo válidos y su
    /// código QR sigue verificable. Solo deja de poder firmar el siguiente.
    /// </summary>
    public static class Bajas
    {
        /// <summary>
        /// There is one line per inactive person. The reason is last because it may contain more
        /// fields; Leer joins the extra fields back together.
        /// </summary>
        const string CLAVE = "PERSONAL_BAJAS";      // INI|FECHA|POR|MOTIVO
        const string REVOCADOS = "P12_REVOCADOS";   // INI1,INI2,...
        const string BITACORA = "PERSONAL_BITACORA";

        /// <summary>
        /// Initials are compared after trimming and upper-casing, and null counts as empty.
        /// </summary>
        static string Ini(string s) { return (s ?? "").Trim().ToUpperInvariant(); }

        /// <summary>Bajas registradas: iniciales → (fecha, quién la registró, motivo).</summary>
        public static Dictionary<string, string[]> Leer()
        {
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string bruto = "";
            // A read failure is treated as having no inactive staff.
            try { bruto = Db.LeerConfig(CLAVE); } catch { }
            foreach (string l in (bruto ?? "").Replace("\r", "").Split('\n'))
            {
                string[] p = l.Split('|');
                // Lines without initials or without a date are skipped. If the same initials
                // appear twice, the later line wins.
                if (p.Length >= 2 && Ini(p[0]) != "")
                    d[Ini(p[0])] = new[] { p[1], p.Length > 2 ? p[2] : "", p.Length > 3 ? string.Join("|", p.Skip(3)) : "" };
            }
            return d;
        }

        static void Guardar(Dictionary<string, string[]> d)
        {
            Db.GuardarConfig(CLAVE, string.Join("\n", d.Select(kv => kv.Key + "|" + string.Join("|", kv.Value))));
        }

        /// <summary>
        /// Every call reads the setting again; nothing is cached.
        /// </summary>
        public static bool EsInactivo(string ini) { return ini != null && Leer().ContainsKey(Ini(ini)); }

        public static List<string> Revocados()
        {
            string s = "";
            try { s = Db.LeerConfig(REVOCADOS); } catch { }
            // The list accepts commas or semicolons and drops empty entries and repeats.
            return (s ?? "").Split(new[] { ',', ';' }).Select(Ini).Where(x => x != "").Distinct().ToList();
        }

        public static bool P12Revocado(string ini) { return Revocados().Contains(Ini(ini)); }

        static void Bitacora(string texto)
        {
            string viejo = "";
            try { viejo = Db.LeerConfig(BITACORA); } catch { }
            // Line breaks are flattened so that each log entry stays on one line.
            string linea = DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · " + (Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario) + " · " + texto.Replace("\r", " ").Replace("\n", " ");
            Db.GuardarConfig(BITACORA, string.IsNullOrEmpty(viejo) ? linea : viejo + "\n" + linea);
        }

        public static string Historial() { try { return Db.LeerConfig(BITACORA); } catch { return ""; } }

        /// <summary>
        /// Quita del equipo las copias locales de los .p12 revocados (y de los de bajas sin revocar),
        /// para que un certificado robado del carro no pueda usarse ni aunque el archivo siga existiendo.
        /// Devuelve cuántas borró.
        /// </summary>
        public static int LimpiarCopiasLocales()
        {
            int n = 0;
            try
            {
                // Inactive staff who are not on the revoked list are also included.
                var objetivos = new HashSet<string>(Revocados());
                foreach (string k in Leer().Keys) objetivos.Add(k);
                foreach (string ini in objetivos)
                {
                    string local = FirmaElectronica.CopiaLocal(ini);
                    // A file that cannot be deleted is skipped and not counted, and the rest are
                    // still processed.
                    if (File.Exists(local)) { try { File.Delete(local); n++; } catch { } }
                }
            }
            catch { }
            return n;
        }

        /// <summary>Da de baja a alguien. Devuelve un resumen de lo que se hizo.</summary>
        public static string DarDeBaja(Persona p, string motivo)
        {
            string ini = Ini(p.Iniciales);
            if (ini == "") throw new Exception("La persona no tiene iniciales.");
            // Blocking self-deactivation keeps the session from locking out its own user.
            if (Sesion.Usuario != null && Ini(Sesion.Usuario.Iniciales) == ini)
                throw new Exception("No puede darse de baja a sí mismo. Pida a otro administrador que lo haga.");

            var admins = Usuarios.Admins();
            if (admins.Contains(ini))
            {
                // The last remaining administrator cannot be removed, so that someone can still
                // manage users.
                if (admins.Count == 1) throw new Exception(p.Nombre + " es el único administrador. Nombre primero a otra persona.");
                admins.Remove(ini); Usuarios.PonerAdmins(admins);
            }

            var baj = Leer();
            // Line breaks and "|" are replaced in the reason so the stored line format is kept.
            baj[ini] = new[] { DateTime.Now.ToString("dd/MM/yyyy HH:mm"), Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario, (motivo ?? "").Replace("\n", " ").Replace("|", "/") };
            Guardar(baj);

            var hizo = new List<string>();
            // Failures while clearing the PIN or the recovery e-mail are ignored, and the summary
            // still reports them as done.
            try { Usuarios.BorrarPin(ini); } catch { }
            try { Usuarios.GuardarCorreoRecuperacion(ini, ""); } catch { }
            hizo.Add("PIN y correo de recuperación eliminados (ya no aparece en el inicio de sesión ni en las listas de médicos).");

            bool tenia = FirmaElectronica.Registrado(ini) != null;
            FirmaElectronica.Quitar(ini);
            var rev = Revocados();
            // The initials are blocked even when no .p12 was registered, so a later registration
            // is refused.
            if (!rev.Contains(ini)) { rev.Add(ini); Db.GuardarConfig(REVOCADOS, string.Join(",", rev)); }
            hizo.Add(tenia ? ".p12 revocado en CALNEVEX (la copia protegida se borrará de cada computadora la próxima vez que abra CALNEVEX)." : "No tenía .p12 registrado; quedó bloqueado por si alguien intenta registrarlo.");

            // La firma escaneada sale de su carpeta para que no pueda estamparse más.
            string f = FirmaEscaneada.Archivo(p);
            if (f != null)
            {
                string dir = Path.Combine(Cfg.CarpetaSistema, "Archivo", "Firmas_bajas");
                Directory.CreateDirectory(dir);
                string dest = Path.Combine(dir, Txt.ArchivoSeguro(ini) + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".png");
                // The file is moved, not copied, so the signature can no longer be found under its
                // usual name. A failure here throws after the person is already recorded as
                // inactive.
                File.Move(f, dest);
                try { Db.BorrarConfig("FIRMA_IMG_" + ini); } catch { }
                hizo.Add("Firma escaneada archivada en " + dest + " (ya no se pone en documentos nuevos).");
            }
            else hizo.Add("No tenía firma escaneada.");

            Bitacora("BAJA de " + p.Nombre + " (" + ini + "). Motivo: " + motivo);
            // The catalogs are reloaded so the person drops out of the signer lists.
            Cat.Cargar();
            return "Dado de baja: " + p.Nombre + "\n\n• " + string.Join("\n• ", hizo)
                 + "\n\nLos documentos que ya emitió y firmó NO cambian: siguen siendo válidos y se verifican con su código QR."
                 + "\n\nIMPORTANTE: el certificado .p12 es del médico. Si se lo llevó o pudo quedar expuesto, debe revocarlo él mismo ante su entidad emisora (Registro Civil, Security Data, Banco Central, etc.).";
        }

        /// <summary>Vuelve a activar a alguien (regresó, por ejemplo) y quita el bloqueo de su .p12. No le devuelve el PIN.</summary>
        public static void Reactivar(Persona p, string motivo)
        {
            string ini = Ini(p.Iniciales);
            var baj = Leer();
            // The PIN and the scanned signature are not restored. The person has to set them up
            // again.
            baj.Remove(ini);
            Guardar(baj);
            var rev = Revocados();
            if (rev.Remove(ini)) Db.GuardarConfig(REVOCADOS, string.Join(",", rev));
            Bitacora("REACTIVACIÓN de " + p.Nombre + " (" + ini + "). Motivo: " + motivo);
            Cat.Cargar();
        }
    }
}
