/*
 * Main reads its command-line flags and chooses one of three paths: the updater mode, a headless
 * mode that writes a report to the --log file and returns an exit code, or the interactive
 * WinForms start. Every path that opens the base follows the same order: Cfg.Cargar, then
 * ClaveBase.Preparar, then Db.Inicializar, then Cat.Cargar, because later steps read the catalogs
 * Cat loads. A --carpeta flag changes Cfg.CarpetaSistema before any of these steps reads
 * Cfg.RutaBase. The interactive path loops until a base opens, then runs the first-start, license,
 * login and room steps. The installation test and Capturas run the same services without user
 * input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Calnevex
{
    internal static class Program
    {
        /// <summary>
        /// FolderBrowserDialog and the other WinForms dialogs opened from Main need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // The arguments are turned into a list so flags can be found with IndexOf and
            // Contains; each flag's value is the element right after it.
            var a = args.ToList();
            // The updater mode is checked before Cfg.Cargar and needs at least five arguments;
            // int.Parse throws if the fourth one is not a whole number, and the result of Aplicar
            // becomes the exit code.
            if (a.Count >= 5 && a[0] == "--actualizador") return Actualizaciones.Aplicar(a[1], a[2], int.Parse(a[3]), a[4]);

            Cfg.Cargar();
            int i0 = a.IndexOf("--carpeta");
            // Trailing backslashes are trimmed, so "D:\Calnevex\" becomes "D:\Calnevex"; the
            // override is not saved here.
            if (i0 >= 0 && i0 + 1 < a.Count) Cfg.CarpetaSistema = a[i0 + 1].TrimEnd('\\');
            int il = a.IndexOf("--log");
            // With no --log, or with --log as the last argument, log stays null and the headless
            // reports below are built but never written.
            string log = il >= 0 && il + 1 < a.Count ? a[il + 1] : null;
            int ic = a.IndexOf("--crear-base-vacia");
            if (ic >= 0)
            {
                var sb = new StringBuilder();
                int code = 0;
                try
                {
                    int isem = a.IndexOf("--semilla");
                    // The value after --crear-base-vacia is passed together with the value after
                    // --semilla; any exception is turned into an ERROR line and exit code 1.
                    sb.Append(Instalacion.CrearBaseVacia(a[ic + 1], a[isem + 1]));
                }
                catch (Exception ex)
                {
                    sb.AppendLine("ERROR: " + ex);
                    code = 1;
                }
                // This mode logs the whole exception text, stack trace included, while the
                // maintenance block below logs only ex.Message.
                if (log != null) System.IO.File.WriteAllText(log, sb.ToString(), System.Text.UTF8Encoding.UTF8);
                return code;
            }
            if (a.Contains("--prueba-instalacion"))
            {
                var sb = new StringBuilder();
                int code;
                try { code = PruebaInstalacion(sb, a); }
                catch (Exception ex) { sb.AppendLine("ERROR: " + ex); code = 1; }
                if (log != null) File.WriteAllText(log, sb.ToString(), Encoding.UTF8);
                return code;
            }
            if (a.Contains("--version"))
            {
                // The version text goes only to the log file; without --log this mode writes
                // nothing and returns 0.
                if (log != null) File.WriteAllText(log, Actualizaciones.TextoVersion, Encoding.UTF8);
                return 0;
            }
            // Exit codes in this block are 0 on success, 1 on an exception, 3 for a rejected
            // activation, 4 for a rejected device and 5 when an update is not installed; a later
            // code overwrites an earlier one.
            if (a.Contains("--preparar-base") || a.Contains("--codigo-equipo") || a.Contains("--activar") || a.Contains("--estado-licencia") || a.Contains("--guia") || a.Contains("--canal") || a.Contains("--buscar-actualizacion") || a.Contains("--actualizar-ahora"))
            {
                var sb = new StringBuilder();
                int code = 0;
                try
                {
                    int ig = a.IndexOf("--guia");
                    if (ig >= 0)
                    {
                        // --guia returns right after the guide is generated and never opens or
                        // creates the base.
                        sb.AppendLine("Guía: " + Guia.Generar(a[ig + 1], ""));
                    }
                    else
                    {
                        // A missing base is created first, so the key can then be prepared and the
                        // tables initialised on it.
                        if (!File.Exists(Cfg.RutaBase)) { Instalacion.CrearSistema(); sb.AppendLine("Base creada: " + Cfg.RutaBase); }
                        if (!ClaveBase.Preparar(null)) throw new Exception("No se pudo preparar la clave de la base.");
                        sb.AppendLine("Base protegida con clave propia: " + !ClaveBase.SinClave(Cfg.RutaBase) + " | clave guardada en este equipo: " + (ClaveBase.Leer() != null));
                        Db.Inicializar();
                        Cat.Cargar();
                        // The device code line is skipped whenever --preparar-base is present,
                        // even if other flags are given too.
                        if (!a.Contains("--preparar-base")) sb.AppendLine("Código de equipo: " + Licencia.CodigoEquipo() + " | empresa: " + Licencia.Empresa());
                        int i = a.IndexOf("--activar");
                        // The argument is read as a file path when a file with that name exists,
                        // and used as literal text otherwise; Activar returns null on success, or
                        // a message whose first line is reported.
                        if (i >= 0) { var r = Licencia.Activar(File.Exists(a[i + 1]) ? File.ReadAllText(a[i + 1]) : a[i + 1]); sb.AppendLine(r == null ? "ACTIVADA" : "RECHAZADA: " + r.Split('\n')[0]); if (r != null) code = 3; }
                        int ix = a.IndexOf("--canal");
                        // The channel is saved under ACTUALIZACIONES_URL before the update search
                        // below runs in the same call.
                        if (ix >= 0) { Db.GuardarConfig("ACTUALIZACIONES_URL", a[ix + 1]); sb.AppendLine("Canal: " + a[ix + 1]); }
                        if (a.Contains("--buscar-actualizacion") || a.Contains("--actualizar-ahora"))
                        {
                            sb.AppendLine("Versión instalada: " + Actualizaciones.TextoVersion);
                            var b = Actualizaciones.Buscar();
                            // Newlines in the message are replaced so the result stays on one
                            // report line.
                            sb.AppendLine("Firma válida: " + b.FirmaOk + " | hay versión nueva: " + b.Hay + " | permitida: " + b.Permitida + " | " + b.Mensaje.Replace("\n", " "));
                            if (a.Contains("--actualizar-ahora") && b.Permitida)
                            {
                                // Descargar returns null on success and an error text otherwise;
                                // the report shows the first 16 characters of the hash.
                                string e = Actualizaciones.Descargar(b.M);
                                sb.AppendLine(e == null ? "Descargada y verificada (SHA-256 " + b.M.Sha256.Substring(0, 16) + "…); se instala al cerrar" : "NO SE INSTALA: " + e);
                                // AlSalir is called directly because this path returns before the
                                // interactive finally that normally calls it.
                                if (e == null) Actualizaciones.AlSalir(); else code = 5;
                            }
                            else if (a.Contains("--actualizar-ahora")) { sb.AppendLine("NO SE INSTALA"); code = 5; }
                        }
                        if (a.Contains("--estado-licencia"))
                        {
                            var est = Licencia.Actual();
                            int ie = a.IndexOf("--equipo");
                            // --equipo is only read together with --estado-licencia; the equipment
                            // list is read again through a fresh Licencia.Actual so a device
                            // registered just now is listed.
                            if (ie >= 0) { var err = Licencia.RegistrarEquipo(est, a[ie + 1]); sb.AppendLine("Equipo " + a[ie + 1] + ": " + (err == null ? "registrado" : "RECHAZADO (" + err.Split('\n')[0] + ")")); if (err != null) code = 4; }
                            sb.AppendLine("Estado: " + Licencia.Texto(est) + " | equipos: " + string.Join(",", Licencia.Actual().Equipos));
                        }
                    }
                }
                catch (Exception ex) { sb.AppendLine("ERROR: " + ex.Message); code = 1; }
                if (log != null) File.WriteAllText(log, sb.ToString(), Encoding.UTF8);
                return code;
            }

            // Both calls come before any window is created, and SetCompatibleTextRenderingDefault
            // throws if a window already exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Capturas de prueba de las ventanas principales.
            int ik = a.IndexOf("--capturas");
            // Screenshot mode returns before the error handler and the connection loop; Capturas
            // opens the base on its own.
            if (ik >= 0) { Capturas(a[ik + 1]); return 0; }
            // An unhandled error on the UI thread shows its message, and the application keeps
            // running.
            Application.ThreadException += (s, e) =>
            {
                MessageBox.Show("Ocurrió un error: " + e.Exception.Message, "CALNEVEX", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // The loop repeats with the newly chosen folder after each continue, and ends at break
            // once the base, key and catalogs have loaded.
            for (;;)
            {
                try
                {
                    if (!File.Exists(Cfg.RutaBase))
                    {
                        var r = MessageBox.Show("No hay una base de CALNEVEX en la carpeta:\n" + Cfg.CarpetaSistema + "\n\nSí = crear un sistema NUEVO en esa carpeta\nNo = elegir otra carpeta (por ejemplo la carpeta compartida de otra computadora)\nCancelar = salir", "CALNEVEX", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        // Yes creates a new system, No asks for another folder and tries again,
                        // and Cancel ends with exit code 1.
                        if (r == DialogResult.Cancel) return 1;
                        if (r == DialogResult.No) { if (!ElegirCarpeta()) return 1; continue; }
                        Instalacion.CrearSistema();
                        // The folder is saved after the system is created, so the next start opens
                        // it without asking.
                        Cfg.Guardar();
                    }
                    // When Preparar fails the program exits with code 1 and shows no dialog.
                    if (!ClaveBase.Preparar(null)) return 1;
                    Db.Inicializar();
                    Cat.Cargar();
                }
                catch (Exception ex)
                {
                    var r = MessageBox.Show("No se pudo conectar con la base de CALNEVEX:\n\n" + ex.Message + "\n\n¿Desea indicar otra carpeta del sistema?\n(Actual: " + Cfg.CarpetaSistema + ")", "CALNEVEX", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // An exception in any step, creation included, offers another folder; No, or a
                    // cancelled folder dialog, ends with exit code 1.
                    if (r != DialogResult.Yes || !ElegirCarpeta()) return 1;
                    continue;
                }
                break;
            }
            // The backup runs on a background thread and its exceptions are ignored; IsBackground
            // keeps it from holding the process open at exit.
            new Thread(() => { try { Respaldo.HacerSiFalta(); } catch { } }) { IsBackground = true }.Start();
            // An empty staff catalog is treated as the first start; leaving that dialog without OK
            // exits with 0.
            if (Cat.Personal.Count == 0)
            {
                using (var fp = new FormPrimerArranque())
                    if (fp.ShowDialog() != DialogResult.OK) return 0;
            }
            if (!Licencia.AlIniciar(null)) return 0;
            // The finally around this loop calls Actualizaciones.AlSalir on every return from it;
            // the returns above this point never reach it.
            try
            {
                for (;;)
                {
                    using (var fl = new FormLogin())
                        if (fl.ShowDialog() != DialogResult.OK) return 0;
                    var fs = new FormSala();
                    // FormSala closing with DialogResult.Retry sends the user back to login, and
                    // any other result ends the program; the form is disposed even if Run throws.
                    try { Application.Run(fs); if (fs.DialogResult != DialogResult.Retry) return 0; }
                    finally { fs.Dispose(); }
                }
            }
            finally { Actualizaciones.AlSalir(); }
        }

        /// <summary>
        /// Returns false when the dialog is cancelled. Otherwise the chosen folder is saved at once
        /// without checking its contents, and the caller's loop finds out whether it holds a base.
        /// </summary>
        private static bool ElegirCarpeta()
        {
            using (var d = new FolderBrowserDialog { Description = "Seleccione la carpeta del sistema CALNEVEX (la que contiene Datos, Documentos y Logos), o una carpeta vacía para una instalación nueva" })
            {
                if (d.ShowDialog() != DialogResult.OK) return false;
                Cfg.CarpetaSistema = d.SelectedPath.TrimEnd('\\');
                Cfg.Guardar();
                return true;
            }
        }

        /// Prueba automatizada de instalación contra una base de prueba ficticia. No abre ventanas:
        /// ejercita datos, cálculo, consulta, correos, PDF y respaldo.
        private static int PruebaInstalacion(StringBuilder sb, List<string> a)
        {
            // The test refuses to run with code 2 when Cfg.EsPrueba is false, before anything
            // touches the base.
            if (!Cfg.EsPrueba)
            {
                sb.AppendLine("Rechazado: la prueba solo corre en una carpeta cuyo nombre contenga PRUEBA.");
                return 2;
            }
            sb.AppendLine("Carpeta del sistema: " + Cfg.CarpetaSistema);
            sb.AppendLine("Base: " + Cfg.RutaBase + " | existe: " + File.Exists(Cfg.RutaBase));
            sb.AppendLine("Antes: abre sin contraseña = " + ClaveBase.SinClave(Cfg.RutaBase) + " | clave guardada en este equipo = " + (ClaveBase.Leer() != null));
            if (!ClaveBase.Preparar(null)) { sb.AppendLine("No se pudo preparar la clave."); return 1; }
            var clave = ClaveBase.Leer();
            // The before and after lines show whether Preparar put a password on the base, and
            // whether the stored key opens it.
            sb.AppendLine("Después: abre sin contraseña = " + ClaveBase.SinClave(Cfg.RutaBase) + " | clave propia de " + clave.Length + " caracteres guardada con DPAPI | abre con ella = " + ClaveBase.Abre(Cfg.RutaBase, clave));
            Db.Inicializar();
            Cat.Cargar();
            sb.AppendLine("Tablas: " + Db.Tablas.Count + " | personal: " + Cat.Personal.Count + " | CIE-10: " + Cat.Cie10.Count + " | tipos: " + Cat.Tipos.Count + " | patologías: " + Cat.Patologias.Count + " | tipos de reposo: " + Cat.TiposReposo.Count + " | motivos de salida: " + Cat.MotivosSalida.Count + " | columnas ficha: " + Db.T("Fichas").Columnas.Length);
            // Every table is synchronised first so the row total below counts the data held in the
            // base.
            Db.Sincronizar(Db.Tablas.Keys.ToArray());
            sb.AppendLine("Filas en todas las tablas de datos: " + Db.Tablas.Values.Sum(t => t.Filas.Count));
            // A 300 by 90 PNG logo is drawn in the temp folder so the installation has a real
            // image file to store.
            string logoPrueba = Path.Combine(Path.GetTempPath(), "calnevex_logo_prueba.png");
            using (var bmp = new Bitmap(300, 90)) using (var g = Graphics.FromImage(bmp))
            { g.Clear(Color.White); g.DrawString("CLÍNICA DEMO", new Font("Segoe UI", 22, FontStyle.Bold), Brushes.DarkBlue, 10, 20); bmp.Save(logoPrueba, System.Drawing.Imaging.ImageFormat.Png); }
            // --empresa-prueba replaces the default company name; every other value is fixed test
            // data.
            var datos = new DatosInstalacion
            {
                Empresa = a.IndexOf("--empresa-prueba") >= 0 ? a[a.IndexOf("--empresa-prueba") + 1] : "Industrias Demo S.A.",
                Ruc = "1790000000001", Actividad = "Fabricación de productos de prueba", Logo = logoPrueba,
                Lugar = "Quito", FeriadoLocal = "06/12|Fundación de Quito",
                AdminNombre = "Pérez Prueba Ana María", AdminIniciales = "AP", AdminCargo = "MEDICO OCUPACIONAL", AdminRegistro = "MSP-00000", AdminCorreo = "medico@demo.example",
                Pin = "2468", CorreoServicio = "servicio.medico@demo.example", CorreoTTHH = "talento.humano@demo.example", CorreoGarita = "garita@demo.example"
            };
            Instalacion.Aplicar(datos);
            // Instalacion.Aplicar has to run first, since it registers the administrator with the
            // initials "AP" that PorIniciales looks up.
            var admin0 = Cat.PorIniciales("AP");
            // The PIN check compares hashes: the hash of the right PIN must match the stored one,
            // and the hash of "1111" must not.
            sb.AppendLine("Empresa: " + Cat.G(Cat.Empresas[0], 0) + " | administrador: " + admin0.Nombre + " (" + admin0.Iniciales + ") | es admin: " + Usuarios.EsAdmin(admin0) + " | PIN correcto: " + (Cat.HashPin("AP", "2468") == Cat.PinGuardado("AP")) + " | PIN incorrecto rechazado: " + (Cat.HashPin("AP", "1111") != Cat.PinGuardado("AP")));
            sb.AppendLine("Lugar de emisión: " + CodigosDoc.Lugar() + " | feriado local: " + string.Join(" ", Feriados.Local()) + " | módulo tripulación: " + Modulos.Tripulacion + " | logo: " + Cat.Logo(Cat.G(Cat.Empresas[0], 0)));

            // Paciente y cita de prueba
            Sesion.Usuario = admin0; Sesion.Modulo = "DM"; Db.Usuario = admin0.Nombre;
            // The session user, module and Db.Usuario are set just above, before any row is
            // written.
            var nom = Db.T("Nomina");
            var fila = nom.Nuevo("0000000019");
            fila.Set("NOMBRE COMPLETO", "PRUEBA FICTICIO JUAN CARLOS");
            fila.Set("APELLIDO_1", "PRUEBA"); fila.Set("APELLIDO_2", "FICTICIO");
            fila.Set("NOMBRE_1", "JUAN"); fila.Set("NOMBRE_2", "CARLOS");
            fila.Set("FECHA_NACIMIENTO", new DateTime(1990, 5, 14)); fila.Set("SEXO", "MASCULINO");
            fila.Set("PUESTO_TRABAJO", "OPERADOR DE PRUEBA"); fila.Set("DEPARTAMENTO", "PRODUCCIÓN");
            // The patient works for the company just installed, so --empresa-prueba also routes
            // the HR and gate mails to its addresses.
            fila.Set("NOMBRE_EMPRESA", Cat.G(Cat.Empresas[0], 0)); fila.Set("FECHA_INGRESO", new DateTime(2024, 1, 2));
            fila.Set("CORREO", "juan.prueba@demo.example"); fila.Set("ESTADO", "ACTIVO");
            Db.Guardar(fila, false);
            // The patient is read back through Srv.Paciente by the same ID passed to Nuevo, and
            // the age is reported from that result.
            var pac = Srv.Paciente("0000000019");
            sb.AppendLine("Paciente ficticio: " + pac.Nombre + " | " + pac.Empresa + " | " + pac.Edad + " años");

            // IMC matches the weight and height: 72 / 1.72² = 72 / 2.9584 ≈ 24.34.
            var vitales = new Dictionary<string, object> { { "T°", 36.6 }, { "TAS", 118.0 }, { "TAD", 76.0 }, { "FC", 70.0 }, { "FR", 16.0 }, { "SATURACIÓN", 98.0 }, { "PESO", 72.0 }, { "TALLA", 172.0 }, { "IMC", 24.34 } };
            // The appointment type is the first catalog entry containing "CONSULTAS", with a fixed
            // name as the fallback when none matches.
            var cita = Srv.NuevaCita(pac, Cat.Tipos.FirstOrDefault(x => x.Contains("CONSULTAS")) ?? "CONSULTAS DISPENSARIO", "DM", admin0, admin0, vitales);
            // The closing data is written on a copy, while cita keeps the Clave used later for the
            // readback.
            var dr = cita.Copia();
            // The first M54.5 entry is used if one exists, otherwise the first catalog entry; c[0]
            // holds the code and c[1] the description.
            var cie = Cat.Cie10.FirstOrDefault(c => c[0].StartsWith("M54.5")) ?? Cat.Cie10[0];
            dr.Set("PATOLOGÍA", "OSTEOMUSCULAR / TRAUMATOLÓGICA");
            dr.Set("CÓDIGO CIE-10", cie[0]); dr.Set("DIAGNÓSTICO / DESCRIPCIÓN", cie[1]);
            dr.Set("OBSERVACIONES MÉDICAS", "Consulta ficticia de prueba de instalación");
            dr.Set("¿REPOSO?", "SI"); dr.Set("TIPO REPOSO", Cat.TiposReposo.FirstOrDefault(x => x.Contains("ENFERMEDAD")) ?? Cat.TiposReposo.First());
            // Leave from today to tomorrow counts both days, which matches the 2.0 in DÍAS REPOSO.
            dr.Set("INICIO REPOSO", DateTime.Today); dr.Set("FIN REPOSO", DateTime.Today.AddDays(1));
            dr.Set("HORA REPOSO", DateTime.Now.TimeOfDay);
            dr.Set("DÍAS REPOSO", 2.0);
            dr.Set("¿REUBICACIÓN / INDICACIÓN?", "SI"); dr.Set("DURACIÓN INDICACIÓN", DateTime.Today.AddDays(7));
            dr.Set("INDICACIONES MÉDICAS", "1. Reposo relativo.\n2. Evitar levantar más de 10 kg.\n3. Pausas activas cada hora.");

            var res = Srv.CerrarConsulta(dr, admin0);
            sb.AppendLine("Consulta cerrada: " + cita.Clave);
            foreach (var pdf in res.Pdfs) sb.AppendLine("  PDF: " + pdf + " | " + (File.Exists(pdf) ? new FileInfo(pdf).Length + " bytes" : "NO EXISTE"));
            // AlPaciente may be null, so it is filtered out along with any null mails before
            // listing.
            foreach (var c in new[] { res.AlPaciente }.Concat(res.Correos).Where(c => c != null))
                sb.AppendLine("  Correo " + c.Etiqueta + " → Para: " + c.Para + " | CC: " + c.CC);

            // Orden de salida directa
            var orden = new DatosOrden { Numero = Db.NuevaClave("OS-"), Motivo = Cat.MotivosSalida.FirstOrDefault() ?? "REPOSO MÉDICO", Detalle = "Prueba", Desde = DateTime.Today, Hasta = DateTime.Today, Dias = 1, HoraSalida = DateTime.Now };
            // The PDF is generated first, under OrdenesSalida and named from ID and order number,
            // so its path can be passed to RegistrarOrden.
            var pdfOrden = Docs.OrdenSalida(pac, orden, admin0, Docs.Ruta("OrdenesSalida", pac.Cedula + "_" + orden.Numero));
            Srv.RegistrarOrden(pac, orden, admin0, pdfOrden);
            sb.AppendLine("  PDF orden de salida: " + pdfOrden + " | " + (File.Exists(pdfOrden) ? new FileInfo(pdfOrden).Length + " bytes" : "NO EXISTE"));

            // Releer lo guardado
            Db.T("Historial").Filas.Clear(); Db.T("Historial").UltimaVersion = -1; Db.Sincronizar("Historial");
            // If the appointment was not reloaded, guardado stays null and each field is reported
            // as "?".
            Db.T("Historial").Filas.TryGetValue(cita.Clave, out var guardado);
            sb.AppendLine("Releída: STATUS=" + (guardado != null ? guardado["STATUS"] : "?") + " | CIE=" + (guardado != null ? guardado["CÓDIGO CIE-10"] : "?") + " | días=" + (guardado != null ? guardado["DÍAS REPOSO"] : "?"));

            var respaldo = Respaldo.Hacer("prueba");
            // The report shows whether the backup copy opens without a password.
            sb.AppendLine("Respaldo: " + respaldo + " | abre sin contraseña = " + ClaveBase.SinClave(respaldo));
            sb.AppendLine("Carpeta de documentos: " + Cfg.CarpetaDocs);
            // A system folder given as a UNC path, starting with \\, is flagged for review.
            sb.AppendLine("Ruta de red fija: " + (Cfg.CarpetaSistema.StartsWith(@"\\") ? "SÍ (revisar)" : "no"));
            {
                int iCap = a.IndexOf("--capturas");
                if (iCap >= 0)
                {
                    // The test mode never reached the visual-styles setup in Main, so it is
                    // enabled here before any window is drawn.
                    Application.EnableVisualStyles();
                    Capturas(a[iCap + 1]);
                    sb.AppendLine("Capturas en " + a[iCap + 1]);
                }
            }
            sb.AppendLine("OK");
            return 0;
        }

        /// Captura de las ventanas principales (con datos de muestra) — no es parte de la instalación.
        private static void Capturas(string dir)
        {
            Directory.CreateDirectory(dir);
            Db.Inicializar();
            Cat.Cargar();
            // Only the tables the captured windows read are synced; the user is the first staff
            // member marked as a doctor, or null if there is none.
            Db.Sincronizar("Historial", "PreChequeo", "Nomina", "OrdenesSalida", "Agenda");
            Sesion.Usuario = Cat.Personal.FirstOrDefault(p => p.EsMedico);
            Sesion.Modulo = "DM";
            Action<Form, string> snap = (f, nombre) =>
            {
                // Forms are placed far off screen so the screenshots never show on the desktop.
                // Mono's DrawToBitmap paints no child control and nothing off screen: there the
                // form is shown at the screen's corner and copied from the screen.
                var fuera = Type.GetType("Mono.Runtime") == null ? new Point(-6000, -6000) : Point.Empty;
                f.StartPosition = FormStartPosition.Manual; f.Location = fuera;
                f.ShowInTaskbar = false; f.Show();
                f.Location = fuera; // redescuenta si el gestor reubica la ventana al mostrarla
                // The pause and the two DoEvents calls let the form finish painting before
                // it is copied.
                Application.DoEvents(); Thread.Sleep(300); Application.DoEvents();
                // A form placed off screen is painted with DrawToBitmap; at the screen corner its
                // area is copied from the screen instead.
                using (var bmp = new Bitmap(f.Width, f.Height)) { if (fuera.X < 0) f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); else using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(f.Location, Point.Empty, f.Size); bmp.Save(Path.Combine(dir, nombre + ".png")); }
                // Disposed without Close: closing FormSala would send the sick-leave report to HR
                // and show its message, and the screenshot mode asks nothing.
                f.Dispose();
            };
            snap(new FormPrimerArranque(), "0_primer_arranque");
            snap(new FormLicencia(Licencia.Actual(), true), "0b_licencia");
            snap(new FormLogin(), "1_login");
            snap(new FormSala(), "2_sala");
            // The consultation screenshot uses the Historial row with the highest Version, and is
            // skipped when that table is empty.
            var ultima = Db.T("Historial").Filas.Values.OrderByDescending(r => r.Version).FirstOrDefault();
            if (ultima != null) snap(new FormConsulta(ultima), "3_consulta");
        }
    }
}
