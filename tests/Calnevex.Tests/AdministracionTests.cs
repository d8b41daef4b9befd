using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Calnevex;
using Xunit;
using static Calnevex.Tests.Sistema;

namespace Calnevex.Tests
{
    /// <summary>
    /// Jobs 4, 9, 62, 63 and 68 of JOBS.md: the base and licence CLI, the licence window and its 15-day
    /// demo (on Mono every activation is refused: the tests stay inside the demo), catalogue
    /// administration, users, optional modules and the base key for another computer; then the rules
    /// they rest on.
    /// </summary>
    public class AdministracionTests
    {
        static IEnumerable<Control> Todos(Control c) { foreach (Control h in c.Controls) { yield return h; foreach (var n in Todos(h)) yield return n; } }

        static readonly Action<Form> Ok = f => f.DialogResult = DialogResult.OK;
        static readonly Action<Form> Si = f => f.DialogResult = DialogResult.Yes;
        static Button Boton(Control c, string texto) { return Todos(c).OfType<Button>().First(b => b.Text.StartsWith(texto)); }
        static Action<Form> Pulsar(string texto) { return f => Boton(f, texto).PerformClick(); }

        // job 4: on an empty PRUEBA folder --preparar-base creates the base with its own key; --codigo-equipo
        // shows this installation's code; --activar with a code not signed by the vendor is refused with
        // exit 3 and stores nothing; --estado-licencia shows the demo
        [Fact]
        public void Cli_PrepararBaseCodigoActivarYEstado()
        {
            string dir = Path.Combine(Path.GetTempPath(), "CALNEVEX_PRUEBA_LIC_" + Guid.NewGuid().ToString("N").Substring(0, 8)), log = dir + ".log";
            Directory.CreateDirectory(dir);

            Assert.Equal(0, Programa("--carpeta", dir, "--preparar-base", "--log", log));
            Assert.Equal(new[] { "Base creada: " + Cfg.RutaBase, "Base protegida con clave propia: True | clave guardada en este equipo: True" }, File.ReadAllLines(log));

            Assert.Equal(0, Programa("--carpeta", dir, "--codigo-equipo", "--log", log));
            Assert.Equal("Código de equipo: " + Licencia.CodigoEquipo() + " | empresa: ", File.ReadAllLines(log).Last());

            Assert.Equal(3, Programa("--carpeta", dir, "--activar", "ABCDE-12345-FGHJK", "--log", log));
            Assert.StartsWith("RECHAZADA: El código de activación no es válido para esta instalación", File.ReadAllLines(log).Last());
            Assert.Equal("", Db.LeerConfig("LICENCIA"));

            Assert.Equal(0, Programa("--carpeta", dir, "--estado-licencia", "--equipo", "PC-RECEPCION", "--log", log));
            Assert.Equal("Estado: Demostración: quedan 15 día(s) | equipos: ", File.ReadAllLines(log).Last());
        }

        // what exit 4 and --activar rest on: an activation of the right shape with a forged signature is
        // refused; an active licence takes no more machines than its seats (a machine already in the
        // list keeps its seat); the demo registers none
        [Fact]
        public void Licencia_FirmaFalsaYPuestos()
        {
            Sistema.Nuevo();
            var falsa = new byte[68]; falsa[0] = 1; falsa[1] = 3;
            Assert.Null(Licencia.Validar(Licencia.CodigoEquipo(), Licencia.Base32(falsa)));

            var activa = new Licencia.Estado { Activa = true, Puestos = 1, Equipos = new List<string> { "PC1" } };
            Assert.Null(Licencia.RegistrarEquipo(activa, "pc1"));
            Assert.StartsWith("La licencia de CALNEVEX es para 1 computadora(s) y ya están registradas: PC1.", Licencia.RegistrarEquipo(activa, "PC2"));
            Assert.Null(Licencia.RegistrarEquipo(Licencia.Actual(), "PC2"));
            Assert.Empty(Licencia.Actual().Equipos);
        }

        // job 9: at start the licence window shows the demo; a pasted wrong code is refused with a
        // message and stores nothing, «Continuar en demostración (15 días)» lets the program go on;
        // from H› Licencia y activación the window offers no demo button and closes with Cancel
        [Fact]
        public void Licencia_DemoAlIniciarYDesdeHerramientas()
        {
            Sistema.Nuevo();
            bool sigue = false;
            Ventanas(() => sigue = Licencia.AlIniciar(null),
                f => { f.Controls.OfType<TextBox>().ElementAt(1).Text = "ABCDE-12345-FGHJK"; Pulsar("Activar")(f); },
                Ok,                                                   // «El código de activación no es válido …»
                Pulsar("Continuar en demostración (15 días)"));
            Assert.True(sigue);
            Assert.Equal("", Db.LeerConfig("LICENCIA"));

            string[] botones = null;
            using (var f = new FormLicencia(Licencia.Actual(), false))
                Ventanas(() => Assert.Equal(DialogResult.Cancel, f.ShowDialog()),
                    v => { botones = v.Controls.OfType<Button>().Select(b => b.Text).ToArray(); Pulsar("Cerrar")(v); });
            Assert.Equal(new[] { "Copiar", "Activar", "Cerrar" }, botones);
        }

        // the demo's count: days run from the first start, setting the clock back gives none back, and
        // after 15 days the window only offers «Salir» and the program does not start
        [Fact]
        public void Licencia_DemoCuentaDiasYTermina()
        {
            Sistema.Nuevo();
            Func<int, int, Licencia.Estado> demo = (inicio, ultima) =>
            {
                Db.GuardarConfig("LIC_INICIO", DateTime.Today.AddDays(inicio).ToString("yyyy-MM-dd"));
                Db.GuardarConfig("LIC_ULTIMA_FECHA", DateTime.Today.AddDays(ultima).ToString("yyyy-MM-dd"));
                return Licencia.Actual();
            };
            Assert.Equal(11, demo(-4, -4).DiasRestantes);
            Assert.Equal(12, demo(0, 3).DiasRestantes);                // the clock was set back 3 days
            var fin = demo(-15, 0);
            Assert.True(fin.Vencida);
            Assert.Equal("Demostración terminada: active CALNEVEX", Licencia.Texto(fin));

            bool sigue = true;
            string[] botones = null;
            Ventanas(() => sigue = Licencia.AlIniciar(null), f => { botones = f.Controls.OfType<Button>().Select(b => b.Text).ToArray(); Pulsar("Salir")(f); });
            Assert.False(sigue);
            Assert.Equal(new[] { "Copiar", "Activar", "Salir" }, botones);
        }


        // job 62: in Administración a new nurse without initials is refused; with initials the staff
        // list is saved and reloaded; the Documentos page saves the place of issue
        [Fact]
        public void Administracion_GuardaPersonalYLugarDeEmision()
        {
            Sistema.Nuevo();
            using (var f = new FormAdministracion())
            {
                f.Show(); Application.DoEvents();
                var g = Campo<DataGridView>(f, "gPer");
                int i = g.Rows.Add("Ruiz Loor María", "LICENCIADA EN ENFERMERÍA", "", "", "", "");
                Ventanas(() => Boton(f, "Guardar cambios").PerformClick(), Ok);        // «Falta la columna Iniciales de: Ruiz Loor María»
                Assert.Null(Cat.PorIniciales("RL"));
                g.Rows[i].Cells[2].Value = "rl";
                Ventanas(() => Boton(f, "Guardar cambios").PerformClick(), Si, Ok);    // «¿Guardar 2 fila(s) …?», «Guardado.»
                Assert.Equal("No", g.Rows[i].Cells[6].Value);

                var tabs = Todos(f).OfType<TabControl>().Single();
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Documentos"); Application.DoEvents();
                Campo<TextBox>(f, "txtLugar").Text = "Guayaquil";
                Ventanas(() => Boton(tabs.SelectedTab, "Guardar cambios").PerformClick(), Ok);
            }
            Assert.Equal(new[] { "AP", "RL" }, Db.LeerCatalogo("PERSONAL").Select(x => x[2]));
            Assert.True(Cat.PorIniciales("RL").EsEnfermeria);
            Assert.Equal("Guayaquil", CodigosDoc.Lugar());
        }

        // the staff list's checks: initials repeated in another case, or no doctor left, are refused
        // before anything is asked or saved
        [Fact]
        public void Administracion_PersonalSinMedicoOConInicialesRepetidas()
        {
            Sistema.Nuevo();
            using (var f = new FormAdministracion())
            {
                f.Show(); Application.DoEvents();
                var g = Campo<DataGridView>(f, "gPer");
                int i = g.Rows.Add("Ruiz Loor María", "ENFERMERA", "ap", "", "", "");
                Ventanas(() => Boton(f, "Guardar cambios").PerformClick(), Ok);        // «Iniciales repetidas: AP. …»
                g.Rows[i].Cells[2].Value = "RL";
                g.Rows[0].Cells[1].Value = "ENFERMERA";
                Ventanas(() => Boton(f, "Guardar cambios").PerformClick(), Ok);        // «Debe quedar al menos una persona con cargo de médico.»
            }
            Assert.Equal(new[] { "AP" }, Db.LeerCatalogo("PERSONAL").Select(x => x[2]));
            Assert.True(Cat.PorIniciales("AP").EsMedico);
        }

        // job 63: Personal y usuarios: a doctor is made administrator, his PIN is reset, a wrong admin
        // PIN stops his deactivation, the right one deactivates him (no longer admin, not offered at
        // login); reactivated he is back without a PIN
        [Fact]
        public void Usuarios_AdministradorPinBajaYReactivacion()
        {
            Sistema.Nuevo();
            var filas = Db.LeerCatalogo("PERSONAL");
            filas.Add(new[] { "RÍOS RUIZ CARLOS", "MEDICO GENERAL", "CR", "", "", "" });
            using (var cn = Db.Abrir()) Db.GuardarCatalogo(cn, "PERSONAL", filas);
            Cat.Cargar();
            Cat.GuardarPin("CR", "1357");
            using (var f = new FormAdministracion())
            {
                f.Show(); Application.DoEvents();
                var g = Campo<DataGridView>(f, "gPer");
                g.CurrentCell = g.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[2].Value) == "CR").Cells[0];
                Ventanas(() => Llamar(f, "CambiarAdmin"), Si);
                Assert.Equal(new[] { "AP", "CR" }, Usuarios.Admins());
                Ventanas(() => Llamar(f, "RestablecerPin"), Si, Ok);
                Assert.False(Usuarios.TienePin("CR"));
                Ventanas(() => Llamar(f, "DarDeBaja"), Si, Teclear("Renuncia"), Teclear("1111"), Ok);   // «PIN incorrecto.»
                Assert.False(Bajas.EsInactivo("CR"));
                Ventanas(() => Llamar(f, "DarDeBaja"), Si, Teclear("Renuncia"), Teclear("2468"), Ok);
                Assert.True(Bajas.EsInactivo("CR"));
                Assert.Equal(new[] { "AP" }, Usuarios.Admins());
                Assert.StartsWith("INACTIVO desde ", Convert.ToString(g.CurrentRow.Cells[11].Value));
                using (var fl = new FormLogin())
                    Assert.Equal(new[] { "AP" }, Campo<ComboBox>(fl, "cmbPersona").Items.Cast<Persona>().Select(p => p.Iniciales));
                Ventanas(() => Llamar(f, "Reactivar"), Teclear("Regresó"), Teclear("2468"), Ok);
            }
            Assert.True(Cat.PorIniciales("CR").Activo);
            Assert.False(Bajas.P12Revocado("CR"));
            Assert.False(Usuarios.TienePin("CR"));
            Assert.Contains("REACTIVACIÓN de RÍOS RUIZ CARLOS (CR). Motivo: Regresó", Bajas.Historial());

            // a second leave makes the log longer than a setting's 255 characters; it reads back whole
            Bajas.DarDeBaja(Cat.PorIniciales("CR"), "Licencia sin sueldo");
            Bajas.Reactivar(Cat.PorIniciales("CR"), "Fin de la licencia");
            Assert.Contains("Motivo: Regresó", Bajas.Historial());
            Assert.EndsWith("Motivo: Fin de la licencia", Bajas.Historial());
        }

        // nobody deactivates himself, and the last administrator can be neither deactivated nor
        // removed as administrator
        [Fact]
        public void Bajas_NiUnoMismoNiElUltimoAdministrador()
        {
            Persona ap = Sistema.Nuevo();
            Assert.StartsWith("No puede darse de baja a sí mismo", Assert.Throws<Exception>(() => Bajas.DarDeBaja(ap, "Renuncia")).Message);
            using (var f = new FormAdministracion())
            {
                f.Show(); Application.DoEvents();
                Ventanas(() => Llamar(f, "CambiarAdmin"), Ok);        // «… es el único administrador. …»
            }
            Sesion.Usuario = new Persona { Nombre = "RÍOS RUIZ CARLOS", Cargo = "MEDICO", Iniciales = "CR" };
            Assert.Contains("es el único administrador", Assert.Throws<Exception>(() => Bajas.DarDeBaja(ap, "Renuncia")).Message);
            Assert.False(Bajas.EsInactivo("AP"));
            Assert.Equal(new[] { "AP" }, Usuarios.Admins());
        }

        // job 68: H› Módulos opcionales turns the crew module on; H› Clave de la base asks the PIN, refuses
        // a wrong one, and shows the key that opens this base
        [Fact]
        public void Modulos_YClaveDeLaBaseParaOtraComputadora()
        {
            Sistema.Nuevo();
            Assert.False(Modulos.Tripulacion);
            Ventanas(() => Modulos.Configurar(null), f => { f.Controls.OfType<CheckBox>().Single().Checked = true; Pulsar("Guardar")(f); });
            Assert.Equal("SI", Db.LeerConfig("MODULO_TRIPULACION"));
            Assert.True(Modulos.Tripulacion);

            string vista = null;
            Ventanas(() => ClaveBase.Mostrar(null), Teclear("1111"), Ok);        // «PIN incorrecto.»
            Ventanas(() => ClaveBase.Mostrar(null), Teclear("2468"), f => { vista = f.Controls.OfType<TextBox>().Single().Text; Pulsar("Cerrar")(f); });
            Assert.Equal(ClaveBase.Leer(), vista);
            Assert.True(ClaveBase.Abre(Cfg.RutaBase, vista));
        }
    }
}
