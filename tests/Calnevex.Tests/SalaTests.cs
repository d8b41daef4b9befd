using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Calnevex;
using Xunit;
using static Calnevex.Tests.Sistema;

namespace Calnevex.Tests
{
    /// <summary>
    /// Jobs 2, 6, 7, 8, 10, 13, 14 and 15 of JOBS.md: the installation test and screenshots (CLI), the
    /// GUI start, the first-run wizard, the login, and the waiting room's visit, pre-check and
    /// consultation, each through Program.Main or the form as a user fills it; then the rules they rest on.
    /// </summary>
    public class SalaTests
    {
        static string Semilla { get { return Path.Combine(Sistema.Raiz, "semilla"); } }

        static string Carpeta(string nombre) { return Path.Combine(Path.GetTempPath(), nombre + "_" + Guid.NewGuid().ToString("N").Substring(0, 8)); }

        /// <summary>A base from semilla/ with its key, before the first-run wizard (no staff yet).</summary>
        static void BaseSinPersonal()
        {
            Instalacion.CrearBaseVacia(Carpeta("CALNEVEX_PRUEBA"), Semilla);
            Instalacion.CrearCarpetas(Cfg.CarpetaSistema);
            Assert.True(ClaveBase.Preparar(null));
            Db.Inicializar();
            Cat.Cargar();
        }

        /// <summary>An applicant as «+ Pre-chequeo» sends them to the room.</summary>
        static Registro Aspirante(string ced, string apellido, string nombre)
        {
            using (var f = new FormPreChequeo(null, false))
            {
                Campo<TextBox>(f, "tCed").Text = ced; Campo<TextBox>(f, "tAp1").Text = apellido; Campo<TextBox>(f, "tNo1").Text = nombre;
                Campo<TextBox>(f, "tPuesto").Text = "Soldador"; Campo<TextBox>(f, "tPeso").Text = "75"; Campo<TextBox>(f, "tTalla").Text = "172";
                Responder(() => Llamar(f, "Guardar"), "OK");   // «Aspirante enviado a la sala de espera.»
            }
            return Srv.PreChequeoDe(ced);
        }

        static int Colores(Bitmap b)
        {
            var c = new HashSet<int>();
            for (int x = 0; x < b.Width; x += 3) for (int y = 0; y < b.Height; y += 3) c.Add(b.GetPixel(x, y).ToArgb());
            return c.Count;
        }

        // job 2: --prueba-instalacion on a PRUEBA folder made by --crear-base-vacia logs each step true and
        // ends in OK (the mails of --empresa-prueba go to its addresses); on a folder without PRUEBA it
        // refuses with exit 2 and writes nothing
        [Fact]
        public void PruebaInstalacion_TodoEnElLogYOK()
        {
            string dir = Carpeta("CALNEVEX_PRUEBA"), log = dir + ".log";
            Assert.Equal(0, Programa("--crear-base-vacia", dir, "--semilla", Semilla));
            Assert.Equal(0, Programa("--carpeta", dir, "--prueba-instalacion", "--empresa-prueba", "Pesquera Manta S.A.", "--log", log));
            var l = File.ReadAllLines(log);
            Assert.Equal("OK", l.Last());
            Assert.Contains("Antes: abre sin contraseña = True | clave guardada en este equipo = False", l);
            Assert.Contains(l, x => x.StartsWith("Después: abre sin contraseña = False") && x.EndsWith("abre con ella = True"));
            Assert.Contains("Filas en todas las tablas de datos: 0", l);
            Assert.Contains("Releída: STATUS=ATENDIDO | CIE=M54.5 | días=2", l);
            Assert.Contains(l, x => x.StartsWith("Paciente ficticio: PRUEBA FICTICIO JUAN CARLOS | PESQUERA MANTA S.A."));
            Assert.Contains("  Correo a Talento Humano y al jefe → Para: talento.humano@demo.example | CC: servicio.medico@demo.example", l);
            var pdfs = l.Where(x => x.TrimStart().StartsWith("PDF")).ToList();
            Assert.Equal(5, pdfs.Count);
            Assert.DoesNotContain(pdfs, x => x.EndsWith("NO EXISTE"));
            Assert.Contains(l, x => x.StartsWith("Respaldo: ") && x.EndsWith("abre sin contraseña = False"));

            string real = Carpeta("CALNEVEX_REAL");
            Assert.Equal(0, Programa("--crear-base-vacia", real, "--semilla", Semilla));
            Assert.Equal(2, Programa("--carpeta", real, "--prueba-instalacion", "--log", log));
            Assert.StartsWith("Rechazado:", File.ReadAllText(log));
            Assert.Equal(new[] { "Datos" }, Directory.GetDirectories(real).Select(Path.GetFileName));
        }

        // job 6: --capturas writes the five windows painted, asks nothing, and closing the room for the
        // picture sends no sick-leave report
        [Fact]
        public void Capturas_CincoVentanasPintadasSinPreguntar()
        {
            var admin = Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            var h = Srv.NuevaCita(p, "CONSULTAS DISPENSARIO", "DM", admin, admin, new Dictionary<string, object> { { "PESO", 80.0 }, { "TALLA", 170.0 } });
            h.Set("PATOLOGÍA", "OSTEOMUSCULAR / TRAUMATOLÓGICA"); h.Set("DIAGNÓSTICO / DESCRIPCIÓN", "LUMBAGO NO ESPECIFICADO");
            h.Set("¿REPOSO?", "SI"); h.Set("TIPO REPOSO", "ENFERMEDAD CON IESS DE 1 A 3 DIAS"); h.Set("DÍAS REPOSO", 2.0);
            h.Set("INICIO REPOSO", DateTime.Today); h.Set("FIN REPOSO", DateTime.Today.AddDays(1));
            Srv.CerrarConsulta(h, admin);
            string dir = Carpeta("capturas");

            Assert.Equal(0, Programa("--carpeta", Cfg.CarpetaSistema, "--canal", "file:///tmp/nada/version.json"));
            Responder(() => Assert.Equal(0, Programa("--carpeta", Cfg.CarpetaSistema, "--capturas", dir)));

            var png = Directory.GetFiles(dir, "*.png").OrderBy(x => x).ToList();
            Assert.Equal(new[] { "0_primer_arranque.png", "0b_licencia.png", "1_login.png", "2_sala.png", "3_consulta.png" }, png.Select(Path.GetFileName));
            foreach (var f in png) using (var b = new Bitmap(f)) Assert.True(Colores(b) > 20, f + " está en blanco");
            Db.Sincronizar(ReporteDescansos.TABLA_ENVIOS);
            Assert.Empty(Db.T(ReporteDescansos.TABLA_ENVIOS).Filas);
        }

        // job 7: the GUI started on an empty folder offers a new system; «Sí» makes the folders, the base
        // protected with its own key and today's backup, then the wizard opens (left with Cancel)
        [Fact]
        public void ArranqueGui_CarpetaVaciaCreaSistemaClaveYRespaldo()
        {
            string dir = Carpeta("CALNEVEX_PRUEBA_GUI");
            Directory.CreateDirectory(dir);

            Responder(() => Assert.Equal(0, Programa("--carpeta", dir)), "Yes", "Cancel");

            Assert.Equal(new[] { "Datos", "Documentos", "Logos", "Plantillas" }, Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(x => x));
            Assert.False(ClaveBase.SinClave(Cfg.RutaBase));
            Assert.True(ClaveBase.Abre(Cfg.RutaBase, ClaveBase.Leer()));
            string copia = Path.Combine(dir, "Datos", "Respaldos", "calnevex_datos_" + DateTime.Today.ToString("yyyy-MM-dd") + ".accdb");
            for (int i = 0; i < 100 && !File.Exists(copia); i++) Thread.Sleep(100);
            Assert.True(File.Exists(copia));
            Assert.Empty(Cat.Personal);
        }

        // job 8: the wizard refuses two different PINs, then saves company, logo, mails and the admin
        [Fact]
        public void PrimerArranque_GuardaEmpresaCorreosYAdministrador()
        {
            BaseSinPersonal();
            string logo = Path.Combine(Path.GetTempPath(), "logo_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
            using (var b = new Bitmap(120, 40)) b.Save(logo, System.Drawing.Imaging.ImageFormat.Png);
            using (var f = new FormPrimerArranque())
            {
                var t = Campo<Dictionary<string, TextBox>>(f, "t");
                foreach (var kv in new Dictionary<string, string> {
                    { "empresa", "Clínica Andes S.A." }, { "ruc", "1790012345001" }, { "actividad", "Servicios médicos" }, { "lugar", "Quito" },
                    { "feriado", "06/12|Fundación de Quito" }, { "nombre", "Mora Vera Lucía Isabel" }, { "ini", "lm" }, { "registro", "MSP-12345" },
                    { "correo", "lucia@andes.example" }, { "pin", "1357" }, { "pin2", "1358" }, { "cServicio", "servicio@andes.example" },
                    { "cTthh", "tthh@andes.example; nomina@andes.example" }, { "cGarita", "garita@andes.example" } })
                    t[kv.Key].Text = kv.Value;
                f.GetType().GetField("logo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, logo);

                Responder(() => Llamar(f, "Guardar"), "OK");          // «Los PIN no coinciden.»
                Assert.Empty(Cat.Personal);
                t["pin2"].Text = "1357";
                Responder(() => Llamar(f, "Guardar"), "OK");          // «Listo. …»
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            var lm = Cat.PorIniciales("LM");
            Assert.Equal("MORA VERA LUCÍA ISABEL", lm.Nombre);
            Assert.True(Usuarios.EsAdmin(lm));
            Assert.Equal(Cat.HashPin("LM", "1357"), Cat.PinGuardado("LM"));
            Assert.Equal("lucia@andes.example", Usuarios.CorreoRecuperacion("LM"));
            Assert.Equal("CLÍNICA ANDES S.A.", Cat.G(Cat.Empresas[0], 0));
            Assert.Equal("tthh@andes.example; nomina@andes.example", Cat.CorreosPorRol("CLÍNICA ANDES S.A.", "*TALENTO*"));
            Assert.Equal(Path.Combine(Cfg.CarpetaLogos, "GRUPO.png"), Cat.Logo("CLÍNICA ANDES S.A."));
        }

        // the wizard's checks: the administrator must be a doctor, the RUC 13 digits, the holiday dd/mm
        [Fact]
        public void Instalacion_ValidarRechazaDatosIncompletos()
        {
            Func<string, string, string, string> validar = (cargo, ruc, feriado) => Instalacion.Validar(new DatosInstalacion
            {
                Empresa = "Clínica Andes", Ruc = ruc, Actividad = "", Logo = "", Lugar = "Quito", FeriadoLocal = feriado,
                AdminNombre = "Mora Vera Lucía", AdminIniciales = "LM", AdminCargo = cargo, AdminRegistro = "", AdminCorreo = "",
                Pin = "1357", CorreoServicio = "", CorreoTTHH = "", CorreoGarita = ""
            });
            Assert.Null(validar("MÉDICO GENERAL", "", ""));
            Assert.StartsWith("El administrador debe ser médico", validar("ENFERMERA", "", ""));
            Assert.StartsWith("El RUC debe tener 13 dígitos", validar("MEDICO", "179001234500", ""));
            Assert.StartsWith("El feriado local va como dd/mm|nombre", validar("MEDICO", "", "12/06/2024|Fundación"));
        }

        // job 10: a wrong PIN is refused, the right one opens the DM session and records the doctor on
        // duty (FormCita then proposes them); «Cambiar mi PIN» asks the old one and the new one twice
        [Fact]
        public void Login_SesionTurnoYCambioDePin()
        {
            var admin = Sistema.Nuevo();
            Sesion.Usuario = null;
            using (var fl = new FormLogin())
            {
                Campo<RadioButton>(fl, "rbDm").Checked = true;
                Campo<TextBox>(fl, "txtPin").Text = "1111";
                Responder(() => Llamar(fl, "Ingresar"), "OK");       // «PIN incorrecto. Le quedan 2 intento(s).»
                Assert.Null(Sesion.Usuario);
                Campo<TextBox>(fl, "txtPin").Text = "2468";
                Llamar(fl, "Ingresar");
                Assert.Equal(DialogResult.OK, fl.DialogResult);
            }
            Assert.Equal("AP", Sesion.Usuario.Iniciales);
            Assert.Equal("DM", Sesion.Modulo);
            using (var fc = new FormCita(null))
            {
                Campo<ComboBox>(fc, "cmbDep").SelectedItem = "DM";
                Assert.Equal(admin.Nombre, ((Persona)Campo<ComboBox>(fc, "cmbMed").SelectedItem).Nombre);
            }
            using (var fs = new FormSala())
                Responder(() => Llamar(fs, "CambiarPin"), "2468", "135790", "135790", "OK");
            Assert.Equal(Cat.HashPin("AP", "135790"), Cat.PinGuardado("AP"));
        }

        // three wrong PINs in one login window close it with Abort, which ends the program
        [Fact]
        public void Login_TresPinIncorrectosCierran()
        {
            Sistema.Nuevo();
            using (var fl = new FormLogin())
            {
                Responder(() => { for (int i = 0; i < 3; i++) { Campo<TextBox>(fl, "txtPin").Text = "1111"; Llamar(fl, "Ingresar"); } }, "OK", "OK", "OK");
                Assert.Equal(DialogResult.Abort, fl.DialogResult);
            }
        }

        // job 13: «+ Agendar» refuses a cédula outside the payroll, books the visit with its vitals and BMI
        // (and a second reason as its own visit); «Editar triaje» changes type and vitals of the same row
        [Fact]
        public void Agendar_YEditarTriaje()
        {
            Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            using (var f = new FormCita(null))
            {
                Campo<TextBox>(f, "txtCedula").Text = "0999999999";
                Responder(() => Llamar(f, "Guardar"), "OK");          // «Ingrese una cédula válida.»
                Campo<TextBox>(f, "txtCedula").Text = p.Cedula;
                Campo<ComboBox>(f, "cmbTipo").SelectedItem = "CONSULTAS DISPENSARIO";
                Campo<ComboBox>(f, "cmbDep").SelectedItem = "DM";
                Campo<ComboBox>(f, "cmbMed").SelectedIndex = 0;
                f.GetType().GetField("otrosMotivos", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, new List<string> { "CONTROL" });
                Campo<TextBox>(f, "tTas").Text = "150"; Campo<TextBox>(f, "tTad").Text = "95";
                Campo<TextBox>(f, "tPeso").Text = "80"; Campo<TextBox>(f, "tTalla").Text = "170";
                Llamar(f, "Guardar");
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            var citas = Db.T("Historial").Filas.Values.OrderBy(r => r.Version).ToList();
            Assert.Equal(new[] { "CONSULTAS DISPENSARIO", "CONTROL" }, citas.Select(r => r["TIPO DE ATENCIÓN"]));
            Registro c = citas[0];
            Assert.Equal("AGENDADO", c["STATUS"]);
            Assert.Equal(new[] { "AP", "AP" }, new[] { c["MÉDICO"], c["ENF."] });
            Assert.Equal(27.68, c.Num("IMC"));

            using (var f = new FormCita(c))
            {
                Campo<ComboBox>(f, "cmbTipo").SelectedItem = "EMERGENCIA";
                Campo<TextBox>(f, "tTas").Text = "160"; Campo<TextBox>(f, "tFr").Text = "20";
                Llamar(f, "Guardar");
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            Db.Sincronizar("Historial");
            Registro e = Db.T("Historial").Filas[c.Clave];
            Assert.Equal(new[] { "EMERGENCIA", "AGENDADO", "160", "20", "80" }, new[] { e["TIPO DE ATENCIÓN"], e["STATUS"], e["TAS"], e["FR"], e["PESO"] });
            Assert.Equal(2, Srv.Sala(DateTime.Today, DateTime.Today, "DM", "").Count(i => i.Estado == "AGENDADO"));
        }

        // job 14: two applicants go to the room; a NO APTO verdict needs its reason, then moves the
        // applicant to NoAptos and out of the room
        [Fact]
        public void PreChequeo_NoAptoPasaALaListaDeNoAptos()
        {
            Sistema.Nuevo();
            Aspirante("1722334455", "Zambrano", "Pedro");
            Registro pre = Aspirante("1799887766", "Ruiz", "María");
            Assert.Equal(25.35, pre.Num("IMC"));
            Assert.Equal(2, Srv.Sala(DateTime.Today, DateTime.Today, "DM", "").Count(i => i.EsPreChequeo && i.Estado == "AGENDADO"));

            using (var f = new FormPreChequeo(pre, true))
            {
                Campo<ComboBox>(f, "cmbApt").SelectedItem = "NO APTO";
                Responder(() => Llamar(f, "Guardar"), "OK");          // «Para NO APTO debe escribir el motivo del rechazo.»
                Assert.Empty(Db.T("NoAptos").Filas);
                Campo<TextBox>(f, "tMotivo").Text = "Hipertensión grado 2";
                Responder(() => Llamar(f, "Guardar"), "OK");          // «Dictamen NO APTO guardado. …»
            }
            Db.Sincronizar("PreChequeo", "NoAptos");
            Registro na = Db.T("NoAptos").Filas.Values.Single();
            Assert.Equal(new[] { "1799887766", "RUIZ MARÍA", "NO APTO", "HIPERTENSIÓN GRADO 2", "SOLDADOR" },
                new[] { na["CÉDULA"], na["COLABORADOR"], na["ESTADO"], na["MOTIVO_RECHAZO"], na["PUESTO_APLICA"] });
            Assert.Null(Srv.PreChequeoDe("1799887766"));
            Assert.Equal("ZAMBRANO PEDRO", Srv.Sala(DateTime.Today, DateTime.Today, "DM", "").Single().Nombre);
        }

        // the verdict rules behind «+ Agendar»: only an APTO applicant is booked, as INGRESO; APLAZADO
        // needs a return date and an observation and is then refused at booking
        [Fact]
        public void PreChequeo_SoloElAptoSeAgendaComoIngreso()
        {
            Sistema.Nuevo();
            using (var f = new FormPreChequeo(Aspirante("1722334455", "Zambrano", "Pedro"), true))
            {
                Campo<ComboBox>(f, "cmbApt").SelectedItem = "APTO";
                Responder(() => Llamar(f, "Guardar"), "OK");
            }
            using (var f = new FormPreChequeo(Aspirante("1799887766", "Ruiz", "María"), true))
            {
                Campo<ComboBox>(f, "cmbApt").SelectedItem = "APLAZADO";
                Responder(() => Llamar(f, "Guardar"), "OK");          // «Para APLAZADO debe indicar la fecha de retorno y la observación.»
                var ret = Campo<DateTimePicker>(f, "dRet"); ret.Checked = true; ret.Value = DateTime.Today.AddDays(15);
                Campo<TextBox>(f, "tObs").Text = "Control de presión";
                Responder(() => Llamar(f, "Guardar"), "OK");
            }
            Assert.Equal(DateTime.Today.AddDays(15), Srv.PreChequeoDe("1799887766").Fecha("FECHA_RETORNO"));

            using (var f = new FormCita(null))
            {
                Campo<TextBox>(f, "txtCedula").Text = "1722334455";
                Assert.Equal("INGRESO", Campo<ComboBox>(f, "cmbTipo").SelectedItem);
                Assert.Equal("ZAMBRANO PEDRO", Campo<Label>(f, "lblNombre").Text);
                Responder(() => Campo<TextBox>(f, "txtCedula").Text = "1799887766", "OK");   // «… en estado APLAZADO …»
                Assert.Null(Campo<Paciente>(f, "pac"));
            }
        }

        // job 15: «Atender» with leave and indications: a 1-to-3-day leave of 5 days is questioned, then a
        // 3-day leave closes the visit ATENDIDO with its four PDFs, the phone and the two follow-up cases
        [Fact]
        public void Consulta_ConReposoEIndicaciones()
        {
            var admin = Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            Registro c = Srv.NuevaCita(p, "CONSULTAS DISPENSARIO", "DM", admin, admin, new Dictionary<string, object> { { "PESO", 80.0 }, { "TALLA", 170.0 } });
            DateTime hoy = DateTime.Today;
            using (var f = new FormConsulta(c))
            {
                Campo<ComboBox>(f, "cmbPat").SelectedItem = "OSTEOMUSCULAR / TRAUMATOLÓGICA";
                Campo<TextBox>(f, "txtDx").Text = "LUMBAGO NO ESPECIFICADO"; Campo<TextBox>(f, "txtCie").Text = "M54.5";
                Campo<CheckBox>(f, "chkRep").Checked = true;
                Campo<ComboBox>(f, "cmbTipoRep").SelectedItem = "ENFERMEDAD CON IESS DE 1 A 3 DIAS";
                Campo<DateTimePicker>(f, "dIni").Value = hoy; Campo<DateTimePicker>(f, "dFin").Value = hoy.AddDays(4);
                Campo<TextBox>(f, "txtTel").Text = "0991234567";
                Campo<CheckBox>(f, "chkInd").Checked = true;
                Campo<TextBox>(f, "txtInd").Text = "1. No levantar más de 10 kg.\r\n2. Pausas activas cada hora.";
                Campo<DateTimePicker>(f, "dVig").Value = hoy.AddDays(7);
                Responder(() => Llamar(f, "Guardar"), "No");          // «… es para los días 1 a 3 y el reposo tiene 5 días …»
                Assert.Equal("AGENDADO", Db.T("Historial").Filas[c.Clave]["STATUS"]);
                Campo<DateTimePicker>(f, "dFin").Value = hoy.AddDays(2);
                Responder(() => Llamar(f, "Guardar"), "No");          // «¿Abrirlos para imprimir?»
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
            Db.Sincronizar("Historial", "Casos", "Nomina");
            Registro h = Db.T("Historial").Filas[c.Clave];
            Assert.Equal(new[] { "ATENDIDO", "SI", "3", "M54.5", "SI" }, new[] { h["STATUS"], h["¿REPOSO?"], h["DÍAS REPOSO"], h["CÓDIGO CIE-10"], h["¿REUBICACIÓN / INDICACIÓN?"] });
            Assert.Equal(new[] { "CertificadoReposo", "Indicaciones", "NotificacionDescanso", "OrdenSalida" },
                Directory.GetFiles(Cfg.CarpetaDocs, p.Cedula + "_" + c.Clave + "_*.pdf", SearchOption.AllDirectories)
                    .Select(x => Path.GetFileNameWithoutExtension(x).Substring((p.Cedula + "_" + c.Clave + "_").Length)).OrderBy(x => x));
            Assert.Equal("0991234567", Srv.FilaNomina(p.Cedula)["TELEFONO"]);
            Assert.Equal(hoy.AddDays(3), Db.T("Casos").Filas["CASO-REP-" + c.Clave].Fecha("PROXIMA_VALORACION"));
            Assert.Equal(hoy.AddDays(7), Db.T("Casos").Filas["CASO-RES-" + c.Clave].Fecha("PROXIMA_VALORACION"));
        }
    }
}
