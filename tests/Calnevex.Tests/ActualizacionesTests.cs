using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Calnevex;
using Xunit;
using static Calnevex.Tests.Sistema;

namespace Calnevex.Tests
{
    /// <summary>Jobs 3, 69 and the exit path of 7. The channel is a version.json in a temporary folder
    /// read through file:// (never Canal.Url).</summary>
    public class ActualizacionesTests
    {

        static string Carpeta()
        {
            // Eight hex digits of a new GUID give each call its own folder, so a leftover
            // version.json or package from another test is never found.
            string d = Path.Combine(Path.GetTempPath(), "CALNEVEX_PRUEBA_ACT_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void Job3_VersionYActualizarAhoraSinFirmaDelProveedorNoSeInstala()
        {
            Sistema.Nuevo();
            string d = Carpeta(), log = Path.Combine(d, "log.txt"), paquete = Path.Combine(d, "Calnevex.exe");
            File.WriteAllText(paquete, "paquete");
            string sha;
            // BitConverter gives "AB-CD-…". Removing the dashes and lowering the case gives the
            // 64-character "abcd…" form, so the manifest's Sha256 matches the package. That leaves
            // the empty Firma as the only reason to refuse.
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(paquete))).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(Path.Combine(d, "version.json"), "{\"Version\":\"99.0.0.0\",\"Url\":\"" + new Uri(paquete).AbsoluteUri + "\",\"Sha256\":\"" + sha + "\",\"Firma\":\"\"}");
            string canal = new Uri(Path.Combine(d, "version.json")).AbsoluteUri;

            Assert.Equal(0, Programa("--carpeta", Cfg.CarpetaSistema, "--version", "--log", log));
            Assert.Equal(Actualizaciones.TextoVersion, File.ReadAllText(log));
            Assert.Equal(5, Programa("--carpeta", Cfg.CarpetaSistema, "--canal", canal, "--actualizar-ahora", "--log", log));
            string t = File.ReadAllText(log);
            Assert.Contains("Firma válida: False | hay versión nueva: True | permitida: False", t);
            Assert.Contains("NO SE INSTALA", t);
            Assert.Equal(canal, Db.LeerConfig("ACTUALIZACIONES_URL"));
        }

        [Fact]
        public void Job3_ActualizadorReemplazaElDestinoCuandoTerminaElProceso()
        {
            string d = Carpeta(), destino = Path.Combine(d, "Calnevex.exe"), paquete = Path.Combine(d, "nuevo.exe");
            File.WriteAllText(destino, "versión vieja");
            File.WriteAllText(paquete, "versión nueva");
            // The child "sleep 1" stands for the running program. HasExited being true after
            // Programa returns shows that the updater waited for that process to end before
            // replacing the destination. The test needs a sleep executable on the host.
            using (var p = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
            {
                Assert.Equal(0, Programa("--actualizador", paquete, destino, p.Id.ToString(), Path.Combine(d, "log.txt")));
                Assert.True(p.HasExited);
            }
            Assert.Equal("versión nueva", File.ReadAllText(destino));
        }

        [Fact]
        public void Job69_AlMostrarSalaNoBloqueaYCallaSiElCanalFalla()
        {
            Sistema.Nuevo();
            Db.GuardarConfig("ACTUALIZACIONES_URL", new Uri(Path.Combine(Carpeta(), "version.json")).AbsoluteUri);
            var sw = Stopwatch.StartNew();
            using (var f = new System.Windows.Forms.Form()) Actualizaciones.AlMostrarSala(f);
            // Carpeta creates only the folder, so the channel URI points to a file that does not
            // exist. The check must fail without delaying the caller by a second or more.
            Assert.True(sw.ElapsedMilliseconds < 1000);
            // Any error of the background search is swallowed; an escaped one would end the test run.
            System.Threading.Thread.Sleep(1000);
        }

        [Fact]
        public void Job7_AlSalirSinActualizacionPendienteNoHaceNada()
        {
            string copia = Path.Combine(Path.GetTempPath(), "CALNEVEX-Actualizacion", "Calnevex-actualizador.exe");
            if (File.Exists(copia)) File.Delete(copia);
            Actualizaciones.AlSalir();
            Assert.False(File.Exists(copia));
        }

        [Fact]
        public void SoloEsNuevaUnaVersionMayorQueLaInstalada()
        {
            // The installed version is 1.0.0.0 (src/Calnevex.csproj); missing parts count as 0.
            Assert.True(Actualizaciones.EsMasNueva("1.0.0.1"));
            Assert.True(Actualizaciones.EsMasNueva("1.1"));
            Assert.False(Actualizaciones.EsMasNueva("1.0"));
            Assert.False(Actualizaciones.EsMasNueva("0.9.9.9"));
            Assert.False(Actualizaciones.EsMasNueva("nueva"));
        }

        [Fact]
        public void DescargarRechazaUnPaqueteCuyoSha256NoCoincide()
        {
            string paquete = Path.Combine(Carpeta(), "Calnevex.exe");
            File.WriteAllText(paquete, "paquete alterado");
            // Sixty-four zeros do not match the SHA-256 of "paquete alterado", so Descargar must
            // return a message that names the hash.
            var m = new Actualizaciones.Manifiesto { Version = "99.0.0.0", Url = new Uri(paquete).AbsoluteUri, Sha256 = new string('0', 64) };
            Assert.Contains("SHA-256", Actualizaciones.Descargar(m));
        }

        [Fact]
        public void AplicarSinPaqueteDevuelve1YDejaElDestino()
        {
            string d = Carpeta(), destino = Path.Combine(d, "Calnevex.exe"), log = Path.Combine(d, "log.txt");
            File.WriteAllText(destino, "versión vieja");
            // The package path does not exist, so Aplicar returns 1 and writes ERROR to the log.
            // The destination file keeps its old content.
            Assert.Equal(1, Actualizaciones.Aplicar(Path.Combine(d, "no-existe.exe"), destino, int.MaxValue, log));
            Assert.Equal("versión vieja", File.ReadAllText(destino));
            Assert.Contains("ERROR", File.ReadAllText(log));
        }
    }
}
