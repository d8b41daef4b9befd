using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Calnevex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calnevex.Tests
{
    /// <summary>
    /// A fresh test system, as an installer leaves it: a folder whose name contains PRUEBA, the base
    /// built from semilla/ (as --crear-base-vacia does), its key prepared, the first-run wizard's data
    /// applied (as --prueba-instalacion does) and the administrator logged in.
    /// </summary>
    public static class Sistema
    {
        /// <summary>The repository root (holding semilla/ and Plantillas/), found from this file's path.</summary>
        public static string Raiz { get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Aqui()), "..", "..")); } }
        static string Aqui([CallerFilePath] string ruta = "") { return ruta; }

        public static Persona Nuevo()
        {
            string dir = Path.Combine(Path.GetTempPath(), "CALNEVEX_PRUEBA_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Instalacion.CrearBaseVacia(dir, Path.Combine(Raiz, "semilla"));
            Instalacion.CrearCarpetas(dir);
            foreach (var f in Directory.GetFiles(Path.Combine(Raiz, "Plantillas")))
                File.Copy(f, Path.Combine(dir, "Plantillas", Path.GetFileName(f)));
            if (!ClaveBase.Preparar(null)) throw new Exception("No se pudo preparar la clave de la base.");
            Db.Inicializar();
            Cat.Cargar();
            Instalacion.Aplicar(new DatosInstalacion
            {
                Empresa = "Industrias Demo S.A.", Ruc = "1790000000001", Actividad = "Pruebas", Logo = "",
                Lugar = "Quito", FeriadoLocal = "06/12|Fundación de Quito",
                AdminNombre = "Pérez Prueba Ana María", AdminIniciales = "AP", AdminCargo = "MEDICO OCUPACIONAL", AdminRegistro = "MSP-00000",
                AdminCorreo = "medico@demo.example", Pin = "2468", CorreoServicio = "servicio@demo.example",
                CorreoTTHH = "tthh@demo.example", CorreoGarita = "garita@demo.example"
            });
            // The update channel points at this machine, so no test asks the vendor's host.
            Db.GuardarConfig("ACTUALIZACIONES_URL", new Uri(Path.Combine(dir, "version.json")).AbsoluteUri);
            var admin = Cat.PorIniciales("AP");
            Sesion.Usuario = admin; Sesion.Modulo = "DM"; Db.Usuario = admin.Nombre;
            return admin;
        }

        /// <summary>Runs the program as its command line does (Program.Main) and returns the exit code.</summary>
        public static int Programa(params string[] args) { return (int)typeof(Cfg).Assembly.EntryPoint.Invoke(null, new object[] { args }); }

        public static T Campo<T>(object f, string nombre) { return (T)f.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }

        public static void Llamar(object f, string metodo) { f.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null); }

        /// <summary>The user at the screen: each time a modal window comes to the top while 'accion'
        /// runs, the next step acts on it. A window left over when the steps are used up is closed
        /// with Abort and makes the test fail.</summary>
        public static void Ventanas(Action accion, params Action<Form>[] pasos)
        {
            var cola = new Queue<Action<Form>>(pasos);
            int sobran = 0;
            Form ultima = null;
            using (var t = new System.Windows.Forms.Timer { Interval = 150 })
            {
                t.Tick += (s, e) =>
                {
                    var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                    if (f == null || f == ultima) return;
                    ultima = f;
                    if (cola.Count == 0) { sobran++; f.DialogResult = DialogResult.Abort; return; }
                    // The step runs after this tick returns, so a message it opens gets the next tick.
                    var paso = cola.Dequeue();
                    f.BeginInvoke((Action)(() => paso(f)));
                };
                t.Start();
                accion();
            }
            Assert.Empty(cola);
            Assert.Equal(0, sobran);
        }

        /// <summary>Ventanas with plain answers: digits are typed into the dialog's box (a PIN) and
        /// accepted, any other answer is the button pressed (OK, Yes, No, Cancel).</summary>
        public static void Responder(Action accion, params string[] respuestas)
        {
            Ventanas(accion, respuestas.Select(r => char.IsDigit(r[0]) ? Teclear(r) : f => f.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), r)).ToArray());
        }

        public static Action<Form> Teclear(string texto) { return f => { f.Controls.OfType<TextBox>().First().Text = texto; ((Button)f.AcceptButton).PerformClick(); }; }

        /// <summary>Adds an active worker to the payroll and returns it as Srv.Paciente reads it.</summary>
        public static Paciente Trabajador(string ced, string apellidos, string nombres, string sexo = "MASCULINO", int anioNac = 1990)
        {
            var fila = Db.T("Nomina").Nuevo(ced);
            var a = apellidos.Split(' '); var n = nombres.Split(' ');
            fila.Set("NOMBRE COMPLETO", apellidos + " " + nombres);
            fila.Set("APELLIDO_1", a[0]); fila.Set("APELLIDO_2", a.Length > 1 ? a[1] : "");
            fila.Set("NOMBRE_1", n[0]); fila.Set("NOMBRE_2", n.Length > 1 ? n[1] : "");
            fila.Set("FECHA_NACIMIENTO", new DateTime(anioNac, 5, 14)); fila.Set("SEXO", sexo);
            fila.Set("PUESTO_TRABAJO", "OPERADOR"); fila.Set("DEPARTAMENTO", "PRODUCCIÓN");
            fila.Set("NOMBRE_EMPRESA", "INDUSTRIAS DEMO S.A."); fila.Set("FECHA_INGRESO", new DateTime(2024, 1, 2));
            fila.Set("CORREO", ced + "@demo.example"); fila.Set("ESTADO", "ACTIVO");
            Db.Guardar(fila, false);
            return Srv.Paciente(ced);
        }
    }
}
