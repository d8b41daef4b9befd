using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Calnevex
{
    // =========================================================
    // FIRMA ELECTRÓNICA (.p12)
    // =========================================================
    // CALNEVEX firma en el propio programa los documentos que emite el médico, con su certificado
    // de firma electrónica en formato .p12/.pfx.
    // Un médico registra su certificado UNA sola vez en esta computadora: se guarda en una copia
    // cifrada con su usuario de Windows (DPAPI), solo él puede registrarlo con su sesión iniciada
    // con su propio PIN, y la clave del .p12 se le pide al firmar (nunca se guarda en disco).
    /// <summary>Firma electrónica (.p12) de los documentos que emite CALNEVEX.</summary>
    public static class FirmaElectronica
    {
        /// <summary>
        /// When set, Activa reports true without any checked box and AlGuardar does not show its
        /// error message box, and Firmar registers without first asking.
        /// </summary>
        public static bool Forzar;
        public static string ClavePrueba;
        public static string P12Prueba;
        private static string claveIni;
        private static string clave;
        private static bool recordar;

        // Casillas «Firmar electrónicamente» que están abiertas, por la ventana en la que está cada una.
        private static readonly List<CheckBox> casillas = new List<CheckBox>();

        /// <summary>Si la firma electrónica va a estar marcada en cualquier ventana.</summary>
        public static bool Activa
        {
            get
            {
                if (Forzar) return true;
                // Boxes whose window was disposed without FormClosed running are dropped here so
                // the list cannot keep stale controls.
                casillas.RemoveAll(c => c.IsDisposed);
                // A checked box only counts while its window is shown, so a hidden form with a
                // leftover tick does not trigger signing.
                return casillas.Any(c => c.Checked && c.FindForm() != null && c.FindForm().Visible);
            }
        }

        /// <summary>Pone la casilla «Firmar electrónicamente (.p12)» que usan todas las ventanas.</summary>
        public static CheckBox Casilla(Form f, Control padre, int x, int y, int w = 240)
        {
            CheckBox c = new CheckBox { Text = "Firmar electrónicamente (.p12)", Left = x, Top = y, Width = w,
                Height = 24, Font = Tema.Normal, BackColor = Color.Transparent };
            padre.Controls.Add(c);
            casillas.Add(c);
            new ToolTip().SetToolTip(c, "Firma los PDF que emita esta ventana con su certificado de firma electrónica.\nSe pide la clave del .p12 (no se guarda en disco).");
            // Closing any window that has the box clears the remembered password unless the user
            // ticked "remember" in the dialog.
            f.FormClosed += delegate { casillas.Remove(c); if (!recordar) Olvidar(); };
            return c;
        }

        /// <summary>La clave recordada y la opción de recordarla desaparecen con la sesión: sin
        /// esto, la siguiente sesión sería la de otro médico y se reciclaría la clave.</summary>
        public static void Olvidar()
        {
            clave = null; claveIni = null; recordar = false;
        }

        /// <summary>
        /// Null person or null initials give an empty string, so the identity check in Configurar
        /// compares normalized, upper-case initials.
        /// </summary>
        private static string Ini(Persona p) { return (p == null ? "" : p.Iniciales ?? "").Trim().ToUpperInvariant(); }

        /// <summary>La copia local del .p12 (cifrada con DPAPI del usuario).</summary>
        public static string CopiaLocal(string ini)
        {
            return Copia(ini);
        }

        private static string Copia(string ini)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CALNEVEX", "Certificados", Txt.ArchivoSeguro(ini) + ".p12.protegido");
        }
        /// <summary>
        /// The initials enter the DPAPI entropy, so a copy protected for one physician cannot be
        /// unprotected under another physician's initials, even by the same Windows user.
        /// </summary>
        private static byte[] Entropia(string ini) { return System.Text.Encoding.UTF8.GetBytes("CALNEVEX-P12|" + ini); }

        /// <summary>thumbprint|titular|vigencia|emisor del certificado registrado para el
        /// médico (sus iniciales), o null.</summary>
        public static string[] Registrado(string ini)
        {
            string v = "";
            // Any failure reading the setting is treated the same as no registration.
            try { v = Db.LeerConfig("P12_" + ini.Trim().ToUpperInvariant()); } catch { }
            if (string.IsNullOrEmpty(v)) return null;
            string[] d = v.Split('|');
            // Fewer than four fields means a malformed record and is reported as unregistered, so
            // callers can index d[0] to d[3] safely.
            return d.Length >= 4 ? d : null;
        }

        /// <summary>Si en esta computadora está la copia local (DPAPI del usuario) del .p12 de ese médico.</summary>
        public static bool HayCopiaLocal(string ini)
        {
            return File.Exists(Copia(ini));
        }

        /// <summary>Texto corto para la pantalla de Usuarios.</summary>
        public static string Estado(string ini)
        {
            string[] d = Registrado(ini);
            return d == null ? "" : "Sí (vence " + d[2] + ")";
        }

        /// <summary>Borra el .p12 y su registro de un médico (lo revocó la entidad certificadora, lo perdió o registró uno nuevo).</summary>
        public static void Quitar(string ini)
        {
            // Normalized the same way as Ini so the config key and file name match those written
            // by Configurar.
            ini = ini.Trim().ToUpperInvariant();
            try { Db.BorrarConfig("P12_" + ini); } catch { }
            try { if (File.Exists(Copia(ini))) File.Delete(Copia(ini)); } catch { }
            // The remembered password belongs to the removed certificate, so it must not be reused
            // for a new one.
            if (claveIni == ini) Olvidar();
        }

        // ---------------------------
        // PKI: abrir el .p12 con la clave
        // ---------------------------
        private class ClaveIncorrecta : Exception { public ClaveIncorrecta() : base("La clave del certificado no es correcta.") { } }

        // 'Exportable' no se pone: la llave solo se usa en memoria para firmar.
        private static X509Certificate2Collection Abrir(byte[] p12, string pwd)
        {
            X509Certificate2Collection col = new X509Certificate2Collection();
            try
            {
                // Any CryptographicException is reported as a wrong password, although a corrupt
                // file ends up here too.
                col.Import(p12, pwd, X509KeyStorageFlags.UserKeySet);
            }
            catch (CryptographicException)
            {
                throw new ClaveIncorrecta();
            }
            return col;
        }

        /// <summary>El certificado que firma: el que tiene la clave privada y no es de una
        /// autoridad.</summary>
        private static X509Certificate2 Firmante(X509Certificate2Collection col)
        {
            var conClave = col.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToList();
            Func<X509Certificate2, bool> esCA = c => c.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority);
            Func<X509Certificate2, bool> firma = c =>
            {
                X509KeyUsageExtension ku = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                return ku == null || (ku.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) != 0;
            };
            // Prefers a non-CA certificate with a signing key usage, or with no key-usage
            // extension at all; otherwise it falls back to any certificate with a private key, or
            // null if none has one.
            return conClave.FirstOrDefault(c => !esCA(c) && firma(c)) ?? conClave.FirstOrDefault();
        }

        /// <summary>El nombre del titular: primero el CN.</summary>
        public static string Titular(X509Certificate2 c)
        {
            string n = c.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(n) ? c.Subject : n;
        }

        private static void Limpiar(X509Certificate2Collection col)
        {
            if (col == null) return;
            // Reset releases each certificate's key handle; failures are ignored so cleanup never
            // masks the original exception.
            foreach (X509Certificate2 c in col) { try { c.Reset(); } catch { } }
        }

        // ---------------------------
        // CONFIGURAR (registrar el .p12 de un médico en esta computadora)
        // ---------------------------
        /// <summary>Registra, en esta computadora, el .p12 del médico que está iniciando sesión: lo
        /// pide, pide su clave, comprueba que abra y lee el titular y la vigencia, y lo
        /// guarda protegido por DPAPI.</summary>
        public static bool Configurar(IWin32Window owner, Persona p)
        {
            // Solo el propio médico puede registrar su certificado: el .p12 cifrado con DPAPI queda en
            // su usuario de Windows de ESTA computadora y se abre en cada firma.
            if (p == null || Sesion.Usuario == null || Ini(p) != Ini(Sesion.Usuario))
                throw new Exception("Por seguridad, solo el propio médico, con su sesión iniciada con su PIN, puede registrar su certificado .p12.");
            // Checked before any file or password is asked for, so a deactivated physician gets no
            // dialogs.
            if (Bajas.EsInactivo(Ini(p)) || Bajas.P12Revocado(Ini(p)))
                throw new Exception(p.Nombre + " está dado de baja o su certificado fue revocado en CALNEVEX: no puede registrar un .p12.");
            string ini = Ini(p);
            string ruta = P12Prueba;
            if (ruta == null)
            {
                using (OpenFileDialog ofd = new OpenFileDialog
                {
                    Title = "Certificado de firma electrónica de " + p.Nombre,
                    Filter = "Certificado de firma (*.p12;*.pfx)|*.p12;*.pfx"
                })
                {
                    if (ofd.ShowDialog(owner) != DialogResult.OK) return false;
                    ruta = ofd.FileName;
                }
            }
            byte[] p12 = File.ReadAllBytes(ruta);
            X509Certificate2Collection col = null;
            int intentos = 0;
            bool r;
            string clave;
            for (;;)
            {
                clave = ClavePrueba ?? FormClaveP12.Pedir(owner, "Registrar certificado .p12",
                    "Escriba la clave de su archivo " + Path.GetFileName(ruta) + " para comprobarlo.\nLa clave no se guarda.",
                    false, out r);
                // Null means the dialog was cancelled, which aborts registration without error.
                if (clave == null) return false;
                try { col = Abrir(p12, clave); break; }
                catch (ClaveIncorrecta)
                {
                    // Three wrong passwords in total (attempts 0, 1 and 2) rethrow; with a test
                    // password the first failure rethrows since retrying would repeat the same
                    // value.
                    if (intentos >= 2 || ClavePrueba != null) throw;
                    Tema.Error(owner, "La clave no es correcta. Inténtelo de nuevo.");
                }
                intentos++;
            }
            try
            {
                X509Certificate2 cert = Firmante(col);
                if (cert == null) { Tema.Error(owner, "El archivo no contiene un certificado con clave privada para firmar."); return false; }
                if (DateTime.Now > cert.NotAfter)
                {
                    Tema.Error(owner, "El certificado de " + Titular(cert) + " venció el " + cert.NotAfter.ToString("dd/MM/yyyy") + ". Renuévelo con su entidad certificadora."); return false;
                }
                // Si el titular no coincide con el nombre del médico, se le pregunta antes de seguir.
                string tit = Titular(cert);
                string[] ps = Txt.Norm(p.Nombre).Split(' ');
                // Only words longer than two letters count, which skips short particles. For "Ana
                // María de la Torre" this leaves Ana, María and Torre, and at least two must
                // appear in the certificate holder's name.
                var palabras = ps.Where(x => x.Length > 2).ToList();
                int concuerdan = palabras.Count(x => Txt.Norm(tit).Contains(x));
                // With a single qualifying word one match is enough, and with none the check
                // always passes.
                if (concuerdan < Math.Min(2, palabras.Count) && ClavePrueba == null)
                    if (!Tema.Pregunta(owner, "El titular del certificado es «" + tit + "» y no coincide con «" + p.Nombre + "».\n\n¿Es de todos modos SU certificado?"))
                        return false;
                string[] ya = Registrado(ini);
                // The same thumbprint re-registers silently, for example on a second computer; a
                // different one asks before replacing.
                if (ya != null && ya[0] != cert.Thumbprint && ClavePrueba == null)
                    if (!Tema.Pregunta(owner, "Ya tiene registrado otro certificado (" + ya[1] + ", vence " + ya[2] + ").\n¿Reemplazarlo por este (" + tit + ", vence " + cert.NotAfter.ToString("dd/MM/yyyy") + ")?"))
                        return false;
                // Guarda el .p12 protegido por DPAPI del usuario y registra sus datos.
                string copia = Copia(ini);
                Directory.CreateDirectory(Path.GetDirectoryName(copia));
                // The file holds the original .p12 bytes, password-protected as they were, wrapped
                // by DPAPI for the current Windows user.
                File.WriteAllBytes(copia, ProtectedData.Protect(p12, Entropia(ini), DataProtectionScope.CurrentUser));
                // Pipes in the names are replaced because Registrado splits the stored value on
                // '|'.
                Db.GuardarConfig("P12_" + ini, cert.Thumbprint + "|" + tit.Replace("|", " ") + "|" + cert.NotAfter.ToString("dd/MM/yyyy") + "|" + cert.GetNameInfo(X509NameType.SimpleName, true).Replace("|", " "));
                // A password remembered for the previous certificate would not open the new file.
                if (claveIni == ini) Olvidar();
                if (ClavePrueba == null)
                {
                    // UNC paths and the system folder are treated as shared locations, so the user
                    // is warned to move the original file.
                    bool dePuente = ruta.StartsWith(@"\\") || ruta.StartsWith(Cfg.CarpetaSistema, StringComparison.OrdinalIgnoreCase);
                    Tema.Info(owner, "Certificado registrado: " + tit + " (vence " + cert.NotAfter.ToString("dd/MM/yyyy") + ").\n\nCALNEVEX guardó una copia cifrada que solo se puede abrir con su usuario de Windows en esta computadora, y solo cuando usted inicia sesión en CALNEVEX con su PIN. La clave del .p12 se pedirá al firmar y nunca se guarda." + (dePuente ? "\n\nIMPORTANTE: el archivo original está en una carpeta compartida. Muévalo a una memoria USB o a su carpeta personal y bórrelo de la red." : ""));
                }
                return true;
            }
            finally { Limpiar(col); }
        }

        // ---------------------------
        // FIRMAR
        // ---------------------------
        /// <summary>Firma el PDF recién guardado si la firma electrónica está marcada en alguna ventana.</summary>
        public static string AlGuardar(string ruta)
        {
            // Without an active box, or for a missing file, the path is returned untouched, so
            // callers can always use the return value.
            if (!Activa || string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return ruta;
            // A null result (cancelled) falls back to the unsigned path.
            try { return Firmar(Form.ActiveForm, ruta) ?? ruta; }
            catch (Exception ex)
            {
                UltimoError = ex.Message;
                if (!Forzar) Tema.Error(Form.ActiveForm, "El documento se generó, pero NO se pudo firmar electrónicamente:\n" + ex.Message);
                return ruta;
            }
        }

        /// <summary>Firma el PDF. Devuelve la ruta firmada o null si se canceló.</summary>
        public static string Firmar(IWin32Window owner, string ruta)
        {
            Persona p = Sesion.Usuario;
            if (p == null) throw new Exception("Inicie sesión con su PIN para firmar.");
            string ini = Ini(p);
            if (Bajas.EsInactivo(ini) || Bajas.P12Revocado(ini))
                throw new Exception("Usuario dado de baja o certificado revocado en CALNEVEX: no se puede firmar.");
            string[] reg = Registrado(ini);
            // A record in the database without the local copy means the physician registered on
            // another computer.
            if (reg == null || !HayCopiaLocal(ini))
            {
                if (!Forzar)
                    if (!Tema.Pregunta(owner, (reg == null ? "Aún no ha registrado su certificado de firma electrónica (.p12)." : "Su certificado (.p12) no está registrado en esta computadora.") + "\n\n¿Registrarlo ahora? (una sola vez por computadora)"))
                        return null;
                if (!Configurar(owner, p)) return null;
                // Re-read because Configurar may have stored a different certificate than the one
                // registered earlier.
                reg = Registrado(ini);
            }

            byte[] enc = File.ReadAllBytes(Copia(ini));
            byte[] p12 = ProtectedData.Unprotect(enc, Entropia(ini), DataProtectionScope.CurrentUser);
            X509Certificate2Collection col = null;
            try
            {
                int intentos = 0;
                string clave;
                bool recordarDialogo;
                for (;;)
                {
                    // The remembered password is reused only for the same physician's initials, so
                    // another session never inherits it.
                    clave = claveIni == ini ? FirmaElectronica.clave : null;
                    recordarDialogo = recordar;
                    if (clave == null) clave = ClavePrueba ?? FormClaveP12.Pedir(owner, "Firmar con .p12",
                        "Firma de " + reg[1] + " (vence " + reg[2] + ")\nDocumento: " + Path.GetFileName(ruta), true, out recordarDialogo);
                    if (clave == null) return null;
                    // The password is remembered only after it actually opens the file, and the
                    // "remember" choice is kept together with it.
                    try { col = Abrir(p12, clave); FirmaElectronica.clave = clave; claveIni = ini; recordar = recordarDialogo; break; }
                    catch (ClaveIncorrecta) { Olvidar(); if (intentos >= 2 || ClavePrueba != null) throw; Tema.Error(owner, "La clave no es correcta. Inténtelo de nuevo."); }
                    intentos++;
                }

                // The thumbprint must equal the registered one, which catches a local copy
                // replaced after registration.
                X509Certificate2 cert = col.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey && c.Thumbprint == reg[0]);
                if (cert == null) throw new Exception("El certificado guardado no corresponde al registrado. Vuelva a registrar su .p12.");
                if (DateTime.Now > cert.NotAfter) throw new Exception("Su certificado venció el " + cert.NotAfter.ToString("dd/MM/yyyy") + ".");

                byte[] firmado = PdfFirma.Firmar(File.ReadAllBytes(ruta), cert,
                    col.Cast<X509Certificate2>().Where(c => c.Thumbprint != cert.Thumbprint),
                    "Documento emitido por el Servicio Médico Ocupacional (CALNEVEX)",
                    CodigosDoc.Lugar() + ", Ecuador");

                // Se comprueba la firma antes de reemplazar el archivo.
                List<PdfFirma.Resultado> chequeo = PdfFirma.Verificar(firmado);
                // Only the last signature is checked, since that is the one just added to the PDF.
                if (chequeo.Count == 0 || !chequeo.Last().Valida)
                    throw new Exception("La comprobación de la firma falló" + (chequeo.Count > 0 ? ": " + chequeo.Last().Detalle : "."));

                string salida = ruta;
                string tmp = ruta + ".firmando";
                // Signed bytes go to a temporary file first, so the original is never left
                // half-written.
                File.WriteAllBytes(tmp, firmado);
                try
                {
                    // Overwrite fails with IOException when a reader holds the file open.
                    try { File.Copy(tmp, ruta, true); }
                    catch (IOException)
                    {
                        // El PDF está abierto en el lector: se guarda al lado.
                        salida = Path.Combine(Path.GetDirectoryName(ruta), Path.GetFileNameWithoutExtension(ruta) + "_firmado.pdf");
                        File.Copy(tmp, salida, true);
                        try
                        {
                            // Los documentos emitidos que apuntaban al original pasan a apuntar al firmado.
                            foreach (Registro r in Db.T("DocumentosEmitidos").Filas.Values.Where(x => x["ARCHIVO"] == ruta).ToList())
                            {
                                Registro nuevo = r.Copia();
                                nuevo.Set("ARCHIVO", salida);
                                Db.Guardar(nuevo, false);
                            }
                        }
                        catch { }
                    }
                }
                finally { try { File.Delete(tmp); } catch { } }
                return salida;
            }
            finally { Limpiar(col); Array.Clear(p12, 0, p12.Length); }
        }

        /// <summary>El mensaje del último error al firmar desde AlGuardar.</summary>
        public static string UltimoError = "";

        /// <summary>Firma electrónicamente un PDF ya existente, avisando si ya tiene otras firmas.</summary>
        public static void FirmarDocumento(IWin32Window owner, string ruta)
        {
            if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) { Tema.Error(owner, "Seleccione un documento PDF."); return; }
            try
            {
                List<PdfFirma.Resultado> previas = PdfFirma.Verificar(File.ReadAllBytes(ruta));
                // Existing signatures are listed so the user knows the document is being
                // counter-signed.
                if (previas.Count > 0)
                    if (!Tema.Pregunta(owner, "Este PDF ya tiene " + previas.Count + " firma(s) electrónica(s): "
                        + string.Join(", ", previas.Select(x => x.Firmante)) + ".\n\n¿Agregar su firma también?"))
                        return;

                string firmado = Firmar(owner, ruta);
                if (firmado != null)
                    Tema.Info(owner, "Documento firmado electrónicamente.\n\n" + firmado + "\n\nSe puede validar en Adobe Reader (panel Firmas) o en el validador de FirmaEC.");
            }
            catch (Exception ex) { Tema.Error(owner, "No se pudo firmar: " + ex.Message); }
        }
    }

    /// <summary>Pide la clave del .p12, solo en esta ejecución.</summary>
    public class FormClaveP12 : Form
    {
        private readonly TextBox t;
        private readonly CheckBox chk;

        /// <summary>Pide la clave del .p12 en una ventana propia (la clave nunca se ve).</summary>
        public static string Pedir(IWin32Window owner, string titulo, string mensaje, bool permitirRecordar, out bool recordar)
        {
            using (FormClaveP12 f = new FormClaveP12(titulo, mensaje, permitirRecordar))
            {
                bool ok = f.ShowDialog(owner) == DialogResult.OK;
                // Remember is false on cancel even if the box was ticked.
                recordar = ok && f.chk.Checked;
                return ok ? f.t.Text : null;
            }
        }

        private FormClaveP12(string titulo, string mensaje, bool permitirRecordar)
        {
            Tema.Form(this, titulo, 470, 210);
            Label lm = Tema.Lbl(this, mensaje, 16, 10, 440, false);
            lm.Height = 54;
            Tema.Lbl(this, "Clave del .p12:", 16, 72, 110, true);
            t = Tema.Txt(this, 128, 72, 220, false, 24);
            t.UseSystemPasswordChar = true;
            // Hidden during registration, where the password is only used to test the file.
            chk = new CheckBox { Text = "Recordar la clave hasta cerrar sesión (solo en memoria)", Left = 128, Top = 104, Width = 330, Visible = permitirRecordar };
            Controls.Add(chk);
            Button aceptar = Tema.Btn(this, "Aceptar", 344, 162, 110, Tema.Verde, 30);
            Button cancelar = Tema.Btn(this, "Cancelar", 224, 162, 110, null, 30);
            aceptar.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            // Closing without setting DialogResult leaves Cancel, so Pedir returns null.
            cancelar.Click += delegate { Close(); };
            AcceptButton = aceptar;
            CancelButton = cancelar;
        }
    }
}
