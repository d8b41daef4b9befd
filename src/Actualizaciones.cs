using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Actualizaciones del programa. El canal (ACTUALIZACIONES_URL, o Canal.Url) publica
    /// version.json: {"Version":"1.2.0.0","Url":"…/Calnevex.exe","Sha256":"hex","Firma":"base64"}.
    /// La firma es del proveedor (Licencia.FirmaValida) sobre "CALNEVEX-ACTUALIZACION|v1|Version|sha256".
    /// Solo una versión firmada, más nueva y que la licencia permite se descarga; se instala al
    /// cerrar CALNEVEX con --actualizador, que espera a que el programa termine y reemplaza el .exe.</summary>
    public static class Actualizaciones
    {
        public class Manifiesto
        {
            public string Version = "", Url = "", Sha256 = "", Firma = "";
        }

        public class Busqueda
        {
            public bool FirmaOk, Hay, Permitida;
            public string Mensaje = "";
            public Manifiesto M;
        }

        /// <summary>Paquete descargado y verificado que se instala al salir; null si no hay.</summary>
        static string pendiente;

        /// <summary>Carpeta de este equipo para el paquete, la copia del actualizador y su registro.</summary>
        static string Carpeta { get { return Path.Combine(Path.GetTempPath(), "CALNEVEX-Actualizacion"); } }

        /// <summary>Versión de este ejecutable (no usa la base).</summary>
        public static string TextoVersion { get { return typeof(Actualizaciones).Assembly.GetName().Version.ToString(); } }

        /// <summary>True si la versión publicada es mayor que la instalada; las partes que faltan
        /// cuentan como 0 ("1.2" = "1.2.0.0").</summary>
        internal static bool EsMasNueva(string version)
        {
            Version v;
            if (!System.Version.TryParse(version ?? "", out v)) return false;
            Func<Version, Version> cuatro = x => new Version(x.Major, x.Minor, Math.Max(0, x.Build), Math.Max(0, x.Revision));
            return cuatro(v) > cuatro(typeof(Actualizaciones).Assembly.GetName().Version);
        }

        public static Busqueda Buscar()
        {
            var b = new Busqueda();
            string url = Db.LeerConfig("ACTUALIZACIONES_URL");
            if (url == "") url = Canal.Url;
            try
            {
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                    b.M = new JavaScriptSerializer().Deserialize<Manifiesto>(wc.DownloadString(url));
            }
            catch (Exception ex)
            {
                b.Mensaje = "No se pudo consultar el canal de actualizaciones (" + url + "): " + ex.Message;
                return b;
            }
            b.Hay = EsMasNueva(b.M.Version);
            byte[] firma;
            try { firma = Convert.FromBase64String(b.M.Firma ?? ""); } catch (FormatException) { firma = new byte[0]; }
            b.FirmaOk = Licencia.FirmaValida(Encoding.UTF8.GetBytes("CALNEVEX-ACTUALIZACION|v1|" + b.M.Version + "|" + (b.M.Sha256 ?? "").ToLowerInvariant()), firma);
            // Las actualizaciones entran con una licencia cuyo soporte no ha vencido (sin fecha de
            // fin = siempre) o durante la demostración.
            var st = Licencia.Actual();
            bool licencia = st.Activa ? st.SoporteHasta == DateTime.MinValue || st.SoporteHasta >= DateTime.Today : !st.Vencida;
            b.Permitida = b.Hay && b.FirmaOk && licencia;
            if (!b.Hay) b.Mensaje = "CALNEVEX está al día (versión publicada: " + b.M.Version + ").";
            else if (!b.FirmaOk) b.Mensaje = "La versión " + b.M.Version + " del canal no tiene una firma válida del proveedor: no se instala.";
            else if (!licencia) b.Mensaje = "Hay una versión nueva (" + b.M.Version + "), pero el soporte de la licencia venció: " + Licencia.Texto(st) + ".";
            else b.Mensaje = "Hay una versión nueva de CALNEVEX: " + b.M.Version + ".";
            return b;
        }

        /// <summary>Descarga el paquete y comprueba su SHA-256; null si quedó listo para instalarse al
        /// salir, si no el motivo.</summary>
        public static string Descargar(Manifiesto m)
        {
            string archivo = Path.Combine(Carpeta, "Calnevex-" + m.Version + ".exe");
            try
            {
                Directory.CreateDirectory(Carpeta);
                using (var wc = new WebClient()) wc.DownloadFile(m.Url, archivo);
                string sha;
                using (var h = SHA256.Create()) using (var f = File.OpenRead(archivo)) sha = string.Concat(h.ComputeHash(f).Select(x => x.ToString("x2")));
                if (!string.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(archivo);
                    return "el paquete descargado no coincide con el SHA-256 publicado";
                }
            }
            catch (Exception ex) { return "no se pudo descargar " + m.Url + ": " + ex.Message; }
            pendiente = archivo;
            return null;
        }

        /// <summary>Al cerrar CALNEVEX: si hay un paquete verificado, arranca una copia de este programa
        /// con --actualizador paquete destino proceso registro, que espera a que este proceso termine y
        /// reemplaza el ejecutable. Sin paquete no hace nada; nunca lanza errores.</summary>
        public static void AlSalir()
        {
            if (pendiente == null) return;
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                // El ejecutable en uso no se puede reemplazar a sí mismo: el que reemplaza es una copia.
                string copia = Path.Combine(Carpeta, "Calnevex-actualizador.exe");
                File.Copy(exe, copia, true);
                Process.Start(new ProcessStartInfo(copia, "--actualizador \"" + pendiente + "\" \"" + exe + "\" " + Process.GetCurrentProcess().Id + " \"" + Path.Combine(Carpeta, "actualizacion.log") + "\"") { UseShellExecute = false });
                pendiente = null;
            }
            catch { }
        }

        /// <summary>--actualizador: espera a que termine el proceso pid, copia el paquete sobre el
        /// destino y anota el resultado en el registro. Devuelve 0 si quedó instalado, 1 si hubo error.</summary>
        public static int Aplicar(string paquete, string destino, int pid, string log)
        {
            var sb = new StringBuilder();
            int code = 0;
            try
            {
                sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Esperando que termine CALNEVEX (proceso " + pid + ")...");
                // Un proceso que ya terminó no se encuentra: se sigue. Se pregunta por HasExited
                // porque en Mono WaitForExit no espera a un proceso que no es hijo de este.
                try { using (var p = Process.GetProcessById(pid)) while (!p.HasExited) Thread.Sleep(250); } catch (ArgumentException) { }
                File.Copy(paquete, destino, true);
                sb.AppendLine("Instalado: " + destino + " (desde " + paquete + ")");
            }
            catch (Exception ex) { sb.AppendLine("ERROR: " + ex.Message); code = 1; }
            try { File.AppendAllText(log, sb.ToString(), Encoding.UTF8); } catch { }
            return code;
        }

        /// <summary>Herramientas > Buscar actualizaciones.</summary>
        public static void BuscarAhora(IWin32Window owner)
        {
            Cursor.Current = Cursors.WaitCursor;
            var b = Buscar();
            Cursor.Current = Cursors.Default;
            if (!b.Permitida) { Tema.Info(owner, "Versión instalada: " + TextoVersion + "\n\n" + b.Mensaje); return; }
            if (!Tema.Pregunta(owner, b.Mensaje + "\n\n¿Descargarla ahora? Se instalará al cerrar CALNEVEX.")) return;
            Cursor.Current = Cursors.WaitCursor;
            string e = Descargar(b.M);
            Cursor.Current = Cursors.Default;
            if (e != null) Tema.Error(owner, "No se descargó la actualización: " + e);
            else Tema.Info(owner, "La versión " + b.M.Version + " se descargó y verificó. Se instalará al cerrar CALNEVEX.");
        }

        /// <summary>Herramientas > Canal de actualizaciones (el que llama comprueba que sea administrador).</summary>
        public static void ConfigurarCanal(IWin32Window owner)
        {
            string url = FormTexto.Pedir(owner, "Canal de actualizaciones", "Dirección del archivo version.json del canal\n(vacío = canal del proveedor: " + Canal.Url + "):", Db.LeerConfig("ACTUALIZACIONES_URL"));
            if (url == null) return;
            try { Db.GuardarConfig("ACTUALIZACIONES_URL", url); }
            catch (Exception ex) { Tema.Error(owner, ex.Message); return; }
            Cursor.Current = Cursors.WaitCursor;
            var b = Buscar();
            Cursor.Current = Cursors.Default;
            Tema.Info(owner, "Canal guardado.\n\n" + b.Mensaje);
        }

        /// <summary>Al mostrar la sala: busca en segundo plano y, si hay una versión permitida, la
        /// descarga para instalarla al salir. No bloquea la sala y calla cualquier error.</summary>
        public static void AlMostrarSala(IWin32Window owner)
        {
            if (pendiente != null) return;
            new Thread(() =>
            {
                try
                {
                    var b = Buscar();
                    if (!b.Permitida || Descargar(b.M) != null) return;
                    var c = owner as Control;
                    if (c != null) c.BeginInvoke((Action)(() => Tema.Info(owner, "Se descargó la versión " + b.M.Version + " de CALNEVEX. Se instalará al cerrar el programa.")));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
