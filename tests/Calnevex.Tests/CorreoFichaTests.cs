using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Calnevex;
using Xunit;

namespace Calnevex.Tests
{
    /// <summary>E-mail through Outlook and fichas through Excel: jobs 11, 15, 17, 18, 35 and 57 of JOBS.md.
    /// On Linux the Outlook stand-in leaves each message as an .eml file, so the tests read those.</summary>
    public class CorreoFichaTests
    {
        static readonly string Buzon = Path.Combine(Path.GetTempPath(), "CALNEVEX-Outlook");

        // The messages Outlook kept in a folder (Borradores / Enviados) since 'desde' that mention 'texto'.
        static List<string> Correos(string carpeta, DateTime desde, string texto)
        {
            string dir = Path.Combine(Buzon, carpeta);
            if (!Directory.Exists(dir)) return new List<string>();
            return Directory.GetFiles(dir, "*.eml").Where(f => File.GetLastWriteTime(f) >= desde)
                .Select(f => File.ReadAllText(f, Encoding.UTF8)).Where(t => t.Contains(texto)).ToList();
        }

        static string Asunto(string eml)
        {
            string s = Regex.Match(eml, @"^Subject: (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
            var m = Regex.Match(s, @"^=\?utf-8\?B\?(.*)\?=$");
            return m.Success ? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)) : s;
        }

        static string Para(string eml) { return Regex.Match(eml, @"^To: (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim(); }
        static int Adjuntos(string eml) { return Regex.Matches(eml, "Content-Disposition: attachment").Count; }
        static string Latin1(string pdf) { return File.ReadAllText(pdf, Encoding.GetEncoding(28591)); }

        // A visit with two days of sick leave, closed by the doctor.
        static Srv.ResultadoConsulta ConsultaConReposo(Paciente pa, Persona medico)
        {
            Registro h = Srv.NuevaCita(pa, "MORBILIDAD", "DM", medico, null, new Dictionary<string, object>());
            h.Set("DIAGNÓSTICO / DESCRIPCIÓN", "LUMBALGIA"); h.Set("¿REPOSO?", "SI"); h.Set("DÍAS REPOSO", 2d);
            h.Set("TIPO REPOSO", "ENFERMEDAD DE 1 A 3 DIAS");
            h.Set("INICIO REPOSO", DateTime.Today); h.Set("FIN REPOSO", DateTime.Today.AddDays(1));
            return Srv.CerrarConsulta(h, medico);
        }

        // The user at the screen: each dialog on top gets the next answer typed (a PIN box) or is
        // acknowledged (a message).
        static void Responder(Action accion, params Func<string>[] respuestas)
        {
            var cola = new Queue<Func<string>>(respuestas);
            using (var t = new Timer { Interval = 200 })
            {
                t.Tick += (s, e) =>
                {
                    var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                    if (f == null) return;
                    var caja = f.Controls.OfType<TextBox>().FirstOrDefault();
                    if (caja == null) { f.Close(); return; }
                    caja.Text = cola.Dequeue()();
                    ((Button)f.AcceptButton).PerformClick();
                };
                t.Start();
                accion();
            }
        }

        // job 11: the recovery code goes out by e-mail; typed back, it lets the user set a new PIN
        [Fact]
        public void RecuperarPin_CodigoPorCorreoYPinNuevo()
        {
            Persona ap = Sistema.Nuevo();
            Usuarios.GuardarCorreoRecuperacion("AP", "ana.recupera@demo.example");
            DateTime desde = DateTime.Now.AddSeconds(-1);
            Func<string> codigo = () => Regex.Match(Correos("Enviados", desde, "ana.recupera@demo.example").Single(), @"<b>(\d{6})</b>").Groups[1].Value;
            bool ok = false;

            Responder(() => ok = Usuarios.Recuperar(null, ap), codigo, () => "1357", () => "1357");

            Assert.True(ok);
            Assert.Equal(Cat.HashPin("AP", "1357"), Cat.PinGuardado("AP"));
        }

        // job 15: closing a visit with sick leave prepares the drafts for HR, the gate and the
        // patient, each with its PDF, and in a test installation without recipients
        [Fact]
        public void ConsultaConReposo_BorradoresParaTthhGaritaYPaciente()
        {
            Persona ap = Sistema.Nuevo();
            var pa = Sistema.Trabajador("0923456789", "Mora Ruiz", "Lucía");
            DateTime desde = DateTime.Now.AddSeconds(-1);
            var r = ConsultaConReposo(pa, ap);

            Envios.Mostrar(null, r.Correos);
            Envios.Mostrar(null, new[] { r.AlPaciente });

            var borradores = Correos("Borradores", desde, "0923456789");
            Assert.Equal(3, borradores.Count);
            Assert.All(borradores, b => Assert.StartsWith("[PRUEBA - NO ENVIAR] ", Asunto(b)));
            Assert.All(borradores, b => Assert.Equal("", Para(b)));
            Assert.All(borradores, b => Assert.True(Adjuntos(b) >= 1));
            Assert.Contains(borradores, b => b.Contains("Destinatarios que tendría: tthh@demo.example"));
            Assert.Contains(borradores, b => b.Contains("Destinatarios que tendría: garita@demo.example"));
            Assert.Contains(borradores, b => b.Contains("Destinatarios que tendría: 0923456789@demo.example"));
        }

        // job 35: the sick-leave report goes to HR with its PDF, marks the leave as reported and
        // does not report it a second time
        [Fact]
        public void ReporteDescansos_PdfAdjuntoMarcaYNoRepite()
        {
            Persona ap = Sistema.Nuevo();
            var pa = Sistema.Trabajador("0934567812", "Vera Paz", "Marco");
            var consulta = ConsultaConReposo(pa, ap);
            DateTime desde = DateTime.Now.AddSeconds(-1);
            var cfg = ReporteDescansos.Leer();

            var r = ReporteDescansos.Ejecutar(cfg, true, null);

            Assert.Equal(1, r.Descansos);
            string eml = Correos("Borradores", desde, "0934567812").Single();
            Assert.StartsWith("[PRUEBA - NO ENVIAR] Reporte de descansos", Asunto(eml));
            Assert.Equal(1, Adjuntos(eml));
            var marca = Db.T(ReporteDescansos.TABLA_MARCAS).Filas.Values.Single(m => m["CEDULA"] == "0934567812");
            Assert.Equal(ReporteDescansos.REPORTADO, marca["ESTADO"]);

            Assert.Equal(0, ReporteDescansos.Ejecutar(cfg, true, null).Descansos);
            Assert.Single(Correos("Borradores", desde, "0934567812"));
        }

        // job 17: a FEMO visit saved from its ficha leaves the Fichas row, the ficha PDF and the
        // aptitude certificate PDF, which carries the QR picture
        [Fact]
        public void FichaFemo_GuardaFilaFichaYCertificadoConQr()
        {
            Persona medico = Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            var cita = Srv.NuevaCita(p, "PERIODICO", "DM", medico, medico, new Dictionary<string, object>());
            var f = Ficha.ParaCita(cita, medico);
            f.V["aptitud_apto"] = "X";

            var r = f.Guardar(medico);

            Assert.Null(r.ErrorPdf);
            Assert.Equal("X", Db.T("Fichas").Filas[r.Id]["aptitud_apto"]);
            Assert.DoesNotContain("/Image", Latin1(r.PdfFicha));
            Assert.Contains("/Image", Latin1(r.PdfCertificado));
        }

        // job 17: without the template the ficha is still saved; only the PDFs are missing
        [Fact]
        public void FichaFemo_SinPlantillaGuardaLaFilaYAvisa()
        {
            Persona medico = Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            File.Delete(ExcelFicha.Plantilla);
            var f = Ficha.ParaCita(Srv.NuevaCita(p, "PERIODICO", "DM", medico, medico, new Dictionary<string, object>()), medico);

            var r = f.Guardar(medico);

            Assert.Contains("Plantilla_FEMO.xlsx", r.ErrorPdf);
            Assert.Null(r.PdfCertificado);
            Assert.True(Db.T("Fichas").Filas.ContainsKey(r.Id));
        }

        // job 18: a special-work ficha gives the ficha PDF and its certificate with the QR
        [Fact]
        public void FichaBrigadista_TrabajosEspecialesDaFichaYCertificado()
        {
            Persona medico = Sistema.Nuevo();
            Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            var b = Brigadista.Para("0912345678", null, medico);
            b.V[Brigadista.CampoTE] = "X";
            b.V["brigada_apto"] = "X";

            var r = b.Guardar(medico);

            Assert.Null(r.ErrorPdf);
            Assert.True(File.Exists(r.PdfFicha));
            Assert.Contains("/Image", Latin1(r.PdfCertificado));
            Assert.Equal("X", Db.T("Brigadistas").Filas[r.Id]["brigada_apto"]);
        }

        // job 57: the PAT comes in from the company's workbook: schedule table, attendance table,
        // legal requirement from Hoja2 and the evidence link that is not on this machine
        [Fact]
        public void Pat_ImportaElCronogramaDelExcel()
        {
            Sistema.Nuevo();

            string msg = Pat.Importar(Path.Combine(Sistema.Raiz, "tests", "Calnevex.Tests", "PAT_ejemplo.xlsx"), 2026);

            Assert.Contains("Actividades importadas o actualizadas: 3", msg);
            Assert.Contains("no se encontró PS-01_Verificable_charla.pdf", msg);
            var a = Pat.TA.Filas["2026-PS-01"];
            Assert.Equal(Pat.COMPLETADO, a["ESTADO"]);
            Assert.Equal(new DateTime(2026, 3, 10), a.Fecha("FECHA_INICIO"));
            Assert.Equal(28, a.Num("EVALUADOS"));
            Assert.Contains("MDT-2017-0082", a["REQUISITO"]);
            Assert.Equal(Pat.REPROGRAMADO, Pat.TA.Filas["2026-PS-02"]["ESTADO"]);
            Assert.Equal(Pat.CANCELADO, Pat.TA.Filas["2026-PS-03"]["ESTADO"]);
        }

        // job 57: a workbook without the CRONOGRAMA_MAESTRO table is refused and imports nothing
        [Fact]
        public void Pat_SinCronogramaNoImporta()
        {
            Sistema.Nuevo();

            Assert.ThrowsAny<Exception>(() => Pat.Importar(ExcelFicha.Plantilla, 2026));
            Assert.Empty(Pat.Actividades);
        }
    }
}
