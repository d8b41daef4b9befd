/*
 * Tests for forms and services that each start from a fresh system with Sistema.Nuevo, seed
 * payroll workers with Sistema.Trabajador, and then check what lands in the database tables
 * reached through Db.T. Form controls are looked up by their field names, and non-public form
 * methods are invoked by reflection, so no window needs to be shown. The Ficha helper seeds exam
 * records, and the remaining tests exercise the blood-pressure, surveillance and survey services.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Calnevex;
using Xunit;
using static Calnevex.Tests.Sistema;

namespace Calnevex.Tests
{
    /// <summary>Blood-pressure control, periodic-exam surveillance and survey mode: jobs 28, 29 and 53 of JOBS.md.</summary>
    public class FormulariosTests
    {

        /// <summary>
        /// Saves an exam record keyed "F-" plus the cédula, so a second call for the same cédula
        /// reuses that key; the fitness field is always marked and the surname defaults to empty.
        /// </summary>
        static void Ficha(string ced, DateTime atencion, string apellido = "")
        {
            var f = Db.T("Fichas").Nuevo("F-" + ced);
            f.Set("datos_cedula", ced); f.Set("motivo_fecha_atencion", atencion);
            f.Set("datos_primer_apellido", apellido); f.Set("aptitud_apto", "X");
            Db.Guardar(f);
        }

        // job 28: a patient entered into the protocol from the payroll, two readings, the PDF report
        [Fact]
        public void Hta_PacienteTomasYReporte()
        {
            Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            using (var f = new FormHtaPaciente(null))
            {
                Campo<TextBox>(f, "tCed").Text = p.Cedula;
                Campo<TextBox>(f, "tPeso").Text = "70"; Campo<TextBox>(f, "tTalla").Text = "175";
                // Guardar is non-public and takes no arguments, so it is invoked through
                // reflection; afterwards the form exposes the cédula it stored.
                f.GetType().GetMethod("Guardar", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                Assert.Equal(p.Cedula, f.Cedula);
            }
            Registro pac = Db.T("HtaPacientes").Filas[p.Cedula];
            Assert.Equal("LOOR VERA JUAN CARLOS", pac["Nombres"]);
            // The BMI is the weight over the height squared: 70 / (1.75 × 1.75) = 22.857…, which
            // the assertion expects rounded to 22.86.
            Assert.Equal(22.86, pac.Num("IMC"));

            Seg.GuardarToma(p.Cedula, DateTime.Today.AddDays(-1), new TimeSpan(8, 30, 0), 150, 95, 80, "");
            Seg.GuardarToma(p.Cedula, DateTime.Today, new TimeSpan(12, 0, 0), 130, 85, 0, "control");
            var tomas = Seg.Tomas(p.Cedula);
            // A reading at 08:30 falls in the AM shift and one at 12:00 in the PM shift; only the
            // 150/95 reading is expected to count as high.
            Assert.Equal(new[] { "AM", "PM" }, tomas.Select(t => t.Turno));
            Assert.Equal(1, Seg.Resumir(tomas).Altas);
            Assert.True(File.Exists(Seg.ReporteHta(pac, tomas)));
        }

        // job 29: expired, alerting and unregistered workers (the alerting one outside the payroll), one exam order for all
        [Fact]
        public void Vigilancia_EstadosYOrdenDeExamenes()
        {
            Sistema.Nuevo();
            Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            Sistema.Trabajador("0923456789", "Mera Paz", "Ana");
            // The payroll worker's exam is 400 days old and expected CADUCADA; 0934567890 is not
            // on the payroll and its 300-day-old exam is expected ALERTA; 0923456789 has no exam
            // and is expected SIN REGISTRO.
            Ficha("0912345678", DateTime.Today.AddDays(-400));
            Ficha("0934567890", DateTime.Today.AddDays(-300), "ZAMBRANO");

            // Passing false leaves out the worker who is not on the payroll, so only two states
            // remain.
            Assert.Equal(new[] { "CADUCADA", "SIN REGISTRO" }, Seg.Vigilancia(false).Select(v => v.Estado));
            var todas = Seg.Vigilancia(true);
            Assert.Equal(new[] { "CADUCADA", "ALERTA", "SIN REGISTRO" }, todas.Select(v => v.Estado));
            Assert.Equal("(fuera de nómina)", todas[1].Depto);

            // The order covers the three surveillance rows, and that count appears in the
            // generated file name.
            string pdf = Seg.OrdenExamenes(todas, Seg.ExamenesPeriodicos.Take(3).ToList(), "PERIÓDICO");
            Assert.True(File.Exists(pdf));
            Assert.Contains("OrdenExamenes_3_colaboradores", pdf);
        }

        // job 53: a worker answers the psychosocial survey and is no longer asked; the answers keep no cédula
        [Fact]
        public void Encuesta_PsicosocialMarcaParticipacion()
        {
            Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            int anio = DateTime.Today.Year;
            Db.GuardarConfig("ENCUESTA_ACTIVA_PSICOSOCIAL", anio.ToString());
            Assert.True(EncuestasMdt.Pendiente("PSICOSOCIAL", p.Cedula));

            // All 59 answers set to 3 are expected to give the MEDIO level.
            var resp = Enumerable.Repeat(3, 59).ToArray();
            Db.Guardar(Psicosocial.Nueva(anio, DateTime.Today, p.Empresa, p.Area, "HOMBRE", "25-34 años", resp, "MODO ENCUESTA", "", "", 0));
            // Participation is saved as its own record, separate from the answers, which is what
            // clears the pending state while the answers stay free of the cédula.
            Db.Guardar(Psicosocial.MarcaParticipacion("PSICOSOCIAL", anio, p.Cedula, "MODO ENCUESTA"));

            Assert.False(EncuestasMdt.Pendiente("PSICOSOCIAL", p.Cedula));
            Assert.Equal("MEDIO", Psicosocial.Filas(anio, "TODAS").Single()["NIVEL"]);
            Assert.DoesNotContain(Psicosocial.T.Filas.Values, r => r.Raw.Any(c => c.Contains(p.Cedula)));

            // Opened with the filter on TODAS (no company handed in): the kiosk asks for the
            // company, and the anonymous answers count under it.
            using (var f = new FormEncuesta("PSICOSOCIAL", null, null))
            {
                Ui.Seleccionar(Campo<ComboBox>(f, "cEmp"), p.Empresa);
                Campo<ComboBox>(f, "cArea").Text = p.Area;
                Campo<ComboBox>(f, "cSexo").SelectedIndex = 1; Campo<ComboBox>(f, "cEdad").SelectedIndex = 0;
                // Checks the second option of every question.
                foreach (var o in Campo<RadioButton[][]>(f, "opciones")) o[1].Checked = true;
                // Enviar raises a message box, which Responder answers with OK.
                Responder(() => Llamar(f, "Enviar"), "OK");
            }
            // Two rows: the one saved directly above plus the kiosk submission counted under the
            // chosen company.
            Assert.Equal(2, Psicosocial.Filas(anio, p.Empresa).Count());
        }

        // job 53, consumption: an identified diagnosis from the kiosk is enough for the notice to stop
        [Fact]
        public void Encuesta_ConsumoIdentificadoNoSeVuelveAPedir()
        {
            Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            int anio = DateTime.Today.Year;
            Db.GuardarConfig("ENCUESTA_ACTIVA_CONSUMO", anio.ToString());
            Assert.True(EncuestasMdt.Pendiente("CONSUMO", p.Cedula));

            // This diagnosis carries the cédula itself, so saving it is enough to clear the
            // pending state; with Frecuencias[2] it is expected to rate MEDIO.
            Db.Guardar(DiagnosticoConsumo.Nuevo(anio, DateTime.Today, p.Cedula, p.Empresa, p.Area, p.Puesto, p.Sexo, "1990", "Alcohol", "",
                DiagnosticoConsumo.Frecuencias[2], "NO", "No aplica", "No aplica", "SI", "MATRIZ MDT", 0, "", "MODO ENCUESTA", ""));

            Assert.False(EncuestasMdt.Pendiente("CONSUMO", p.Cedula));
            Assert.Equal("MEDIO", DiagnosticoConsumo.De(p.Cedula, anio)["NIVEL"]);
        }
    }
}
