/*
 * Exercises the MDT registers against a small payroll of two workers, which each test sets up
 * first through DosTrabajadores. The tests seed screening, drug-test, vaccination and
 * plan-activity records, then check what RegistrosMdt, IndicadoresMdt and the import classes
 * derive from them: counts of people evaluated, payroll matching, CSV and xlsx reading, cases
 * opened from tests, and attendance tallies. Most records are dated in the current year, because
 * the counts and indicators are asked for that year.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Calnevex;
using Xunit;

namespace Calnevex.Tests
{
    /// <summary>MDT registers (RegistrosMdt): jobs 47-58 of JOBS.md.</summary>
    public class RegistrosMdtTests
    {
        /// <summary>
        /// The current year is used so seeded records fall in the year that Evaluados and Calcular
        /// are asked for; a record dated Anio - 1 is one the yearly counts leave out.
        /// </summary>
        static readonly int Anio = DateTime.Today.Year;
        /// <summary>
        /// Two payroll IDs. The attendance test needs A to count as a man and B as a woman.
        /// </summary>
        const string A = "0912345678", B = "1712345678";

        /// <summary>
        /// Starts a new system and registers A and B on the payroll. B is given "FEMENINO"
        /// explicitly.
        /// </summary>
        static void DosTrabajadores()
        {
            Sistema.Nuevo();
            Sistema.Trabajador(A, "Loor Vera", "Juan Carlos");
            Sistema.Trabajador(B, "Mora Paz", "Ana Lucía", "FEMENINO");
        }

        static string Archivo(string ext, string texto)
        {
            // A random 8-character suffix keeps files from separate runs apart. UTF8Encoding(true)
            // writes a byte-order mark, so accented headers such as "Cédula" are read as UTF-8.
            string f = Path.Combine(Path.GetTempPath(), "rmdt_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
            File.WriteAllText(f, texto, new UTF8Encoding(true));
            return f;
        }

        /// <summary>
        /// Builds and saves an AUDIT consumption screening. If evaluados is above 0, the record is
        /// a group result (AGREGADO "SI") carrying its risk counts. Otherwise it is one person's
        /// result with a NIVEL.
        /// </summary>
        static Registro Tamizaje(string ced, string nivel, DateTime fecha, double evaluados = 0, int alto = 0, int medio = 0, int bajo = 0)
        {
            var t = RegistrosMdt.TT.Nuevo(Farmacia.NuevaClave("TAM-"));
            t.Set("TIPO", "CONSUMO"); t.Set("INSTRUMENTO", "AUDIT"); t.Set("AÑO", (double)fecha.Year); t.Set("FECHA", fecha);
            t.Set("EMPRESA", "INDUSTRIAS DEMO S.A."); t.Set("CEDULA", ced); t.Set("NIVEL", nivel); t.Set("AGREGADO", evaluados > 0 ? "SI" : "");
            t.Set("EVALUADOS", evaluados); t.Set("RIESGO_ALTO", alto); t.Set("RIESGO_MEDIO", medio); t.Set("RIESGO_BAJO", bajo);
            Db.Guardar(t, false);
            return t;
        }

        // jobs 48 and 54: a person counts once (latest result), a group counts its evaluated;
        // the AD-3 indicator and the MDT report take those figures
        [Fact]
        public void Evaluados_CuentaPorTrabajadorYAgregados_EnElIndicadorAD3()
        {
            // Worked case: A screened BAJO then ALTO and counts once as ALTO; B counts as MEDIO;
            // the group adds 10 people (2 high, 3 medium, 5 low); B's ALTO from last year is
            // ignored. That gives 2 individuals + 10 = 12, with Alto 1+2=3, Medio 1+3=4 and Bajo
            // 0+5=5.
            DosTrabajadores();
            Tamizaje(A, "BAJO", new DateTime(Anio, 1, 10));
            Tamizaje(A, "ALTO", new DateTime(Anio, 1, 20));
            Tamizaje(B, "MEDIO", new DateTime(Anio, 1, 15));
            Tamizaje("", "", new DateTime(Anio, 1, 15), 10, 2, 3, 5);
            Tamizaje(B, "ALTO", new DateTime(Anio - 1, 6, 1));

            var ev = RegistrosMdt.Evaluados("CONSUMO", Anio, "TODAS");
            Assert.Equal(new[] { 2, 10, 12, 3, 4, 5 }, new[] { ev.Individuales, ev.Agregados, ev.Total, ev.Alto, ev.Medio, ev.Bajo });
            // Only identified people appear in AltoRiesgo, so the group's two high results add no
            // IDs.
            Assert.Equal(new[] { A }, ev.AltoRiesgo);

            // AD-3 takes the same total of 12. AD-11 lists A among its pending people because A is
            // high risk.
            var res = IndicadoresMdt.Calcular(Anio, "TODAS");
            var ad3 = res.First(r => r.D.Codigo == "AD-3");
            Assert.Equal(12, ad3.Num);
            Assert.Contains("2 por trabajador + 10 en resultados agregados", ad3.Detalle);
            Assert.Contains(res.First(r => r.D.Codigo == "AD-11").Faltan, f => f.Contains(A));
            Assert.True(File.Exists(IndicadoresMdt.InformePdf(Anio, "TODAS", res, true)));
        }

        // jobs 47 and 49: the management report and the year-on-year comparison (which read the
        // MDT registers) are written
        [Fact]
        public void InformeDeGestionYComparativa_SeGeneran()
        {
            DosTrabajadores();
            Tamizaje(A, "ALTO", new DateTime(Anio, 1, 20));
            Assert.True(File.Exists(InformesGestion.InformeGestion(new DateTime(Anio, 1, 1), DateTime.Today, "TODAS")));
            Assert.True(File.Exists(ComparativaAnual.InformePdf(ComparativaAnual.Calcular(Anio, 2, "TODAS"))));
        }

        // jobs 50 and 54: lines or file rows matched against the payroll by ID or full name
        [Fact]
        public void Personas_SeparaEncontradasDeNoEncontradas_YRegistraLasDosis()
        {
            DosTrabajadores();
            // "912345678" lacks the leading zero yet matches A. A lower-case name without accents
            // matches B. The empty line is neither found nor not found. A's full name matches A a
            // second time, but A is listed only once.
            var r = RegistrosMdt.Personas(new[] { "912345678", "mora paz ana lucia", "0999999999", "Nadie Conocido", "", "LOOR VERA JUAN CARLOS" });
            Assert.Equal(new[] { A, B }, r.Encontradas);
            Assert.Equal(new[] { "0999999999", "Nadie Conocido" }, r.NoEncontradas);

            // file rows: a title row is not "not found"; an unknown ID is
            var f = RegistrosMdt.Personas(new[] { new[] { "Cédula", "Nombre", "Puntaje" }, new[] { "0999999999", "X", "3" } });
            Assert.Empty(f.Encontradas);
            Assert.Single(f.NoEncontradas);

            // DateTime.MinValue stands for "no next dose". Both matched workers get one dose each,
            // which gives the count of 2 below.
            foreach (var ced in r.Encontradas) Inmunizaciones.Registrar(ced, "INFLUENZA", "ANUAL", DateTime.Today, "L1", "", DateTime.MinValue, "Registro en lote");
            Assert.Equal(2, Inmunizaciones.DosisDe(Anio, "TODAS").Count());
            // a batch saved within one second never gives two records the same key
            Assert.Equal(500, Enumerable.Range(0, 500).Select(i => Farmacia.NuevaClave("VAC-")).Distinct().Count());
            Assert.Equal(200, Enumerable.Range(0, 200).Select(i => Db.NuevaClave("NA-")).Distinct().Count());

            // a booster without a next date after an overdue dose settles the consultation's warning
            Inmunizaciones.Registrar(A, "HEPATITIS B", "1RA DOSIS", DateTime.Today.AddDays(-60), "L2", "", DateTime.Today.AddDays(-10), "");
            Assert.Contains(Inmunizaciones.Avisos(A), x => x.StartsWith("PRÓXIMA DOSIS de HEPATITIS B: vencida"));
            Inmunizaciones.Registrar(A, "HEPATITIS B", "REFUERZO", DateTime.Today, "L3", "", DateTime.MinValue, "");
            Assert.Empty(Inmunizaciones.Avisos(A));
        }

        // job 54: a results file in CSV (Spanish Excel: ';', quotes) and the level from the score
        [Fact]
        public void LeerArchivo_Csv_YNivelSugerido()
        {
            DosTrabajadores();
            // The separator is ';' and a quoted field may contain ';'. The header counts as a row,
            // giving 3 rows, and the quotes are stripped from "Loor; Juan".
            var filas = RegistrosMdt.LeerArchivo(Archivo(".csv", "Cédula;Nombre;Puntaje AUDIT\r\n0912345678;\"Loor; Juan\";17\r\n1712345678;Ana;3\r\n"));
            Assert.Equal(3, filas.Count);
            Assert.Equal("Loor; Juan", filas[1][1]);
            Assert.Equal(new[] { A, B }, RegistrosMdt.Personas(filas).Encontradas);

            Assert.Equal("ALTO", RegistrosMdt.NivelSugerido("AUDIT", 25));        // MUY ALTO → ALTO
            Assert.Equal("ALTO", RegistrosMdt.NivelSugerido(RegistrosMdt.Instrumentos("PSICOSOCIAL")[0], 100));
            Assert.Equal("", RegistrosMdt.NivelSugerido("Otro instrumento", 10));
        }

        // job 51: the psychosocial questionnaire imported from a CSV is archived under
        // Documentos\Tamizajes and counts as evaluated in aggregate
        [Fact]
        public void Psicosocial_ImportaCsv_ArchivaYCuenta()
        {
            DosTrabajadores();
            // A header of Área plus 58 question columns. The first answer row answers 1 to every
            // question and the four others answer 4. With no ID column, the five rows count as
            // aggregate, giving 1 high and 4 low.
            var sb = new StringBuilder("Área;" + string.Join(";", Enumerable.Range(1, 58).Select(i => i + ". pregunta")) + "\n");
            for (int k = 0; k < 5; k++) sb.Append("PRODUCCION;" + string.Join(";", Enumerable.Range(1, 58).Select(i => k == 0 ? "1" : "4")) + "\n");
            string csv = Archivo(".csv", sb.ToString());
            var imp = Psicosocial.Leer(csv, "INDUSTRIAS DEMO S.A.", Anio);
            // Guardar returns the path of the archived copy, which must lie under the company's
            // screening folder for the year.
            string copia = Psicosocial.Guardar(imp, csv, "INDUSTRIAS DEMO S.A.", Anio);

            Assert.StartsWith(RegistrosMdt.CarpetaTamizajes("INDUSTRIAS DEMO S.A.", Anio), copia);
            Assert.True(File.Exists(copia));
            var ev = RegistrosMdt.Evaluados("PSICOSOCIAL", Anio, "INDUSTRIAS DEMO S.A.");
            Assert.Equal(new[] { 5, 1, 4 }, new[] { ev.Agregados, ev.Alto, ev.Bajo });
        }

        // job 52: the substance-use diagnosis read from an .xlsx (OLE DB, as the payroll), kept
        // identified: each person counts individually and a high level is flagged
        [Fact]
        public void DiagnosticoConsumo_ImportaXlsx()
        {
            DosTrabajadores();
            // A sheet named "Respuestas" with IDs and blank AUDIT scores. A drinks alcohol 2 to 4
            // times a week and B does not consume, so A is expected high and B low, both
            // identified.
            string x = BaseTests.Xlsx(".xlsx", new KeyValuePair<string, object[][]>("Respuestas", new[] {
                new object[] { "Cédula", "Área", "Principal droga que consume", "Frecuencia de consumo", "Reconoce tener un problema", "Puntaje AUDIT" },
                new object[] { A, "PRODUCCION", "Alcohol", "De 2 a 4 veces a la semana", "No", "" },
                new object[] { B, "PRODUCCION", "No consume", "No consume", "No", "" } }));
            var lec = DiagnosticoConsumo.Leer(x);
            var res = DiagnosticoConsumo.Preparar(lec, lec.Mapeo, "INDUSTRIAS DEMO S.A.", Anio, "MATRIZ MDT", false);
            Assert.True(File.Exists(DiagnosticoConsumo.Guardar(res, x, "INDUSTRIAS DEMO S.A.", Anio, "")));

            var ev = RegistrosMdt.Evaluados("CONSUMO", Anio, "TODAS");
            Assert.Equal(new[] { 2, 1, 1 }, new[] { ev.Individuales, ev.Alto, ev.Bajo });
            Assert.Equal(new[] { A }, ev.AltoRiesgo);
        }

        // job 55: a positive test marked «Derivado» becomes one case, never twice; the case's
        // reintegration goes back to the test, and monitorings count
        [Fact]
        public void CasosDesdePruebas_NoDuplica_YMarcaLaPrueba()
        {
            DosTrabajadores();
            // Builds and saves a drug test. RESULTADO and DERIVADO decide whether a case is opened
            // from it.
            Func<string, string, string, Registro> prueba = (ced, res, der) =>
            {
                var p = Pruebas.T.Nuevo(Farmacia.NuevaClave("PDT-"));
                p.Set("TIPO", Pruebas.DROGAS); p.Set("FECHA", DateTime.Today); p.Set("CEDULA", ced); p.Set("COLABORADOR", ced);
                p.Set("EMPRESA", "INDUSTRIAS DEMO S.A."); p.Set("RESULTADO", res); p.Set("DERIVADO", der);
                return Pruebas.Guardar(p);
            };
            // Only A's test is both positive and marked SI. B's positive lacks the referral and
            // B's referral is negative, so one case results.
            var pos = prueba(A, "POSITIVO", "SI");
            prueba(B, "POSITIVO", "");
            prueba(B, "NEGATIVO", "SI");

            Assert.Equal(1, RegistrosMdt.CasosDesdePruebas());
            // A second pass finds the test already linked to a case and creates none.
            Assert.Equal(0, RegistrosMdt.CasosDesdePruebas());
            var caso = RegistrosMdt.Casos("TODAS").Single();
            Assert.Equal(new[] { pos.Clave, "DERIVADO" }, new[] { caso["PRUEBA"], caso["ESTADO"] });

            // The case is edited on a copy. MONITOREOS holds entries separated by " | ", which
            // Monitoreos splits into 2.
            var v = caso.Copia();
            v.Set("MONITOREOS", DateTime.Today.ToString("yyyy-MM-dd") + " terapia | " + DateTime.Today.ToString("yyyy-MM-dd") + " control");
            v.Set("ESTADO", "REINSERTADO"); v.Set("FECHA_REINSERCION", DateTime.Today);
            RegistrosMdt.AnotarTrat(v, "Estado: REINSERTADO");
            Db.Guardar(v, false);
            // Follows the case's PRUEBA key back to the test and sets its REINSERTADO to "SI".
            RegistrosMdt.MarcarPrueba(v);

            Assert.Equal(2, RegistrosMdt.Monitoreos(v).Count);
            Assert.Contains("Estado: REINSERTADO", v["BITACORA"]);
            Assert.Equal("SI", Pruebas.T.Filas[pos.Clave]["REINSERTADO"]);
        }

        // job 56 (and 58, the activity linked to an MDT point): attendance by ID on the
        // activity's tab, counted by sex into the activity and by unique person in the indicator
        [Fact]
        public void Pat_AsistenciaPorCedula_CuentaHombresYMujeres()
        {
            DosTrabajadores();
            // The activity key is the year plus the task ID. INDICADOR_MDT ties it to AD-1.
            var a = Pat.TA.Nuevo(Anio + "-AD-01");
            // Each "field|value" pair is split on '|'. AÑO and MES_PLAN are stored as numbers and
            // the rest as text.
            foreach (var kv in new[] { "AÑO|" + Anio, "ID_TAREA|AD-01", "EMPRESA|INDUSTRIAS DEMO S.A.", "CATEGORIA|Promoción y Prevención",
                "PROGRAMA|Programa de Prevención de Alcohol Y Drogas", "TIPO_ACTIVIDAD|Charla - Capacitación", "ACTIVIDAD|Charla de prevención",
                "PUBLICO|Toda la Empresa", "MES_PLAN|1", "ESTADO|COMPLETADO", "INDICADOR_MDT|AD-1" }.Select(x => x.Split('|')))
                a.Set(kv[0], kv[0] == "AÑO" || kv[0] == "MES_PLAN" ? (object)double.Parse(kv[1]) : kv[1]);
            a.Set("FECHA_INICIO", new DateTime(Anio, 1, 15));
            Db.Guardar(a, false);

            using (var f = new FormPatActividad(a, Anio, null))
            {
                // The form is shown so its tab pages and their controls exist before they are
                // searched.
                f.Show();
                var tabs = f.Controls.OfType<TabControl>().Single();
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(t => t.Text == "Asistencia por cédula");
                var pag = tabs.SelectedTab.Controls.OfType<Panel>().Single();
                // A appears twice and B is given by name. Both the repeat within the text and the
                // second click below must add nothing: only 2 attendance rows are expected.
                pag.Controls.OfType<TextBox>().Single().Text = A + "\r\nMora Paz Ana Lucía\r\n" + A;
                var agregar = pag.Controls.OfType<Button>().First();
                agregar.PerformClick();
                agregar.PerformClick();
                f.Close();
            }
            Assert.Equal(2, RegistrosMdt.TA.Filas.Values.Count(x => x["ACTIVIDAD"] == a.Clave));
            var guardada = Pat.TA.Filas[a.Clave];
            // The two unique people are tallied by sex into the activity as one man and one woman.
            Assert.Equal(new[] { 1.0, 1.0 }, new[] { guardada.Num("HOMBRES"), guardada.Num("MUJERES") });
            Assert.Contains("Personas únicas en la asistencia por cédula de AD-01: 2",
                IndicadoresMdt.Calcular(Anio, "TODAS").First(r => r.D.Codigo == "AD-1").Detalle);
        }
    }
}
