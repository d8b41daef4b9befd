/*
 * Performs the application's first-run setup. The Instalacion methods create the system folders
 * and the database, either by copying a bundled empty base or by building one through Db, and they
 * can also seed a new base from .tsv catalog files. FormPrimerArranque gathers company, logo,
 * place, holiday, administrator and mail data into a DatosInstalacion. It checks that the two PIN
 * entries match and runs Validar before calling Aplicar. Aplicar validates again, saves the logo,
 * writes the catalogs and config keys over one connection, then stores the PIN, the recovery mail
 * and the crew module flag, and finally reloads Cat.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // ---------------------------------------------------------------- datos ---
    public static class Instalacion
    {
        /// <summary>
        /// File name that BaseVaciaIncluida looks for in each of its candidate folders.
        /// </summary>
        public const string BASE_VACIA = "calnevex_datos_vacia.accdb";

        public static void CrearCarpetas(string carpeta)
        {
            // Directory.CreateDirectory does nothing when a folder already exists, so calling this
            // again on an existing system folder changes nothing.
            string[] subs = { "Datos", "Documentos", "Logos", "Plantillas" };
            foreach (string s in subs) Directory.CreateDirectory(Path.Combine(carpeta, s));
        }

        /// <summary>Busca la base vacía que acompaña a la distribución (junto al programa o en la carpeta
        /// Base); devuelve su ruta completa o null si no viene.</summary>
        public static string BaseVaciaIncluida()
        {
            string pref = AppDomain.CurrentDomain.BaseDirectory;
            // Candidates are tried in order: beside the program, its Base subfolder, then a Base
            // folder one level up. The first match wins, and GetFullPath resolves the ".." so the
            // caller gets an absolute path.
            foreach (string c in new[] { Path.Combine(pref, BASE_VACIA), Path.Combine(pref, "Base", BASE_VACIA),
                                         Path.Combine(pref, "..", "Base", BASE_VACIA) })
                if (File.Exists(c)) return Path.GetFullPath(c);
            return null;
        }

        /// <summary>Prepara el sistema nuevo: carpetas y base (a partir de la base vacía si viene, copiándola
        /// como quedó; si no, con el molde fijo de C#).</summary>
        public static void CrearSistema()
        {
            CrearCarpetas(Cfg.CarpetaSistema);
            // An existing base is never replaced, although the folders above are still created.
            if (File.Exists(Cfg.RutaBase)) return;
            string plantilla = BaseVaciaIncluida();
            // File.Copy would throw if the target existed, which the check above rules out.
            if (plantilla != null) File.Copy(plantilla, Cfg.RutaBase);
            else Db.CrearBase(Cfg.RutaBase);
        }

        /// <summary>Crea en "carpeta" una base nueva y la llena con los catálogos de los archivos .tsv
        /// de la carpeta "semilla" (uno por tabla). Devuelve el resumen de lo cargado.</summary>
        public static string CrearBaseVacia(string carpeta, string semilla)
        {
            var log = new System.Text.StringBuilder();
            // Sets the global system folder, so Cfg.RutaBase and every later Db call point into
            // it; a trailing backslash is dropped, e.g. "C:\X\" becomes "C:\X".
            Cfg.CarpetaSistema = Path.GetFullPath(carpeta).TrimEnd('\\');
            Db.CrearBase(Cfg.RutaBase);
            using (var cn = Db.AbrirRuta(Cfg.RutaBase, null, false))
            {
                // Files are sorted by path so that tables load in the same order on every run.
                foreach (string arch in Directory.GetFiles(semilla, "*.tsv").OrderBy(x => x))
                {
                    string nombre = Path.GetFileNameWithoutExtension(arch);
                    // Table name comes from the file name: "empresas.tsv" becomes EMPRESAS, while
                    // "COLS_..." names keep their case.
                    string tabla = nombre.StartsWith("COLS_") ? nombre : nombre.ToUpperInvariant();
                    // Lines that are empty or whitespace-only are skipped; every other line
                    // becomes one row whose cells are split on tabs.
                    var filas = File.ReadAllLines(arch, System.Text.Encoding.UTF8)
                                    .Where(l => l.Trim() != "")
                                    .Select(l => l.Split('\t')).ToList();
                    Db.GuardarCatalogo(cn, tabla, filas);
                    // COLS_ tables also report the cell count of their first row.
                    log.AppendLine(tabla + ": " + filas.Count +
                                   (nombre.StartsWith("COLS_") ? " (" + filas[0].Length + " columnas)" : ""));
                }
            }
            // The flag is raised only around Inicializar, and the finally block resets it even
            // when Inicializar throws.
            Db.SinContrasena = true;
            try { Db.Inicializar(); }
            finally { Db.SinContrasena = false; }
            log.AppendLine("Tablas de datos: " + Db.Tablas.Count + " (todas vacías)");
            return log.ToString();
        }

        /// <summary>Comprueba que lo escrito en el asistente sea completo y razonable.</summary>
        public static string Validar(DatosInstalacion d)
        {
            // Checks run in order and only the first failing message is returned; null means every
            // check passed.
            if (d.Empresa.Trim().Length < 3) return "Escriba el nombre de la empresa o del consultorio.";
            // RUC is optional, but if present its trimmed value must be exactly 13 digits.
            if (d.Ruc.Trim() != "" && (d.Ruc.Trim().Length != 13 || !d.Ruc.Trim().All(char.IsDigit)))
                return "El RUC debe tener 13 dígitos (o déjelo vacío).";
            if (d.Lugar.Trim().Length < 3) return "Escriba la ciudad o parroquia donde se emiten los documentos.";
            if (d.AdminNombre.Trim().Length < 5) return "Escriba los apellidos y nombres del administrador.";
            string ini = d.AdminIniciales.Trim();
            // char.IsLetter also accepts accented letters, so "ÑA" passes while "A1" fails.
            if (ini.Length < 2 || ini.Length > 4 || !ini.All(char.IsLetter))
                return "Las iniciales deben ser de 2 a 4 letras.";
            if (!Txt.Norm(d.AdminCargo).Contains("MEDICO")) return "El administrador debe ser médico (el cargo debe decir MÉDICO).";
            // Pin is not trimmed here; the form's Datos has already trimmed it.
            if (d.Pin.Length < 4 || d.Pin.Length > 6 || !d.Pin.All(char.IsDigit))
                return "El PIN debe tener de 4 a 6 dígitos.";
            // Los correos que escribe se comprueban como direcciones (aunque sean varios separados por ;).
            foreach (string mails in new[] { d.AdminCorreo, d.CorreoServicio, d.CorreoTTHH, d.CorreoGarita })
                foreach (string uno in (mails ?? "").Replace(',', ';').Split(';').Select(x => x.Trim()).Where(x => x != ""))
                    if (!Usuarios.CorreoValido(uno)) return "Correo no válido: " + uno;
            if (d.FeriadoLocal.Trim() != "")
            {
                // Only the text before the first '|' is checked. For "25/07|Fundación", dm is
                // "25/07", which gives dd 25 and mm 7. The day is only range-checked against 1–31,
                // so "31/02" is accepted.
                string dm = d.FeriadoLocal.Split('|')[0]; var p = dm.Split('/'); int dd, mm;
                if (p.Length != 2 || !int.TryParse(p[0], out dd) || !int.TryParse(p[1], out mm) || mm < 1 || mm > 12 || dd < 1 || dd > 31)
                    return "El feriado local va como dd/mm|nombre (por ejemplo 25/07|Fundación de Guayaquil).";
            }
            // The logo is only checked for existence here; Aplicar opens it as an image later.
            if (d.Logo.Trim() != "" && !File.Exists(d.Logo)) return "No se encuentra el archivo del logo.";
            return null;
        }

        /// <summary>Guarda la configuración y crea el administrador.</summary>
        public static void Aplicar(DatosInstalacion d)
        {
            // Aplicar repeats the validation so that callers other than the form get the same
            // checks, and it reports a failure as an Exception carrying the message.
            string error = Validar(d);
            if (error != null) throw new Exception(error);
            string empresa = d.Empresa.Trim().ToUpperInvariant();
            string ini = d.AdminIniciales.Trim().ToUpperInvariant();

            // Stays empty when no logo was chosen and is stored as the last column of the EMPRESAS
            // row.
            string logoFile = "";
            if (d.Logo.Trim() != "")
            {
                Directory.CreateDirectory(Cfg.CarpetaLogos);
                // Copying into a new Bitmap and saving as PNG converts a JPG too. The same picture
                // is written as GRUPO.png and as LOGO_EMPRESA.png, and only the latter's name is
                // recorded.
                using (var img = Image.FromFile(d.Logo))
                using (var bmp = new Bitmap(img))
                {
                    bmp.Save(Path.Combine(Cfg.CarpetaLogos, "GRUPO.png"), System.Drawing.Imaging.ImageFormat.Png);
                    logoFile = "LOGO_EMPRESA.png";
                    bmp.Save(Path.Combine(Cfg.CarpetaLogos, logoFile), System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            // Each row is company, area, addresses; the medical service row has an empty company.
            var cors = new List<string[]>();
            if (d.CorreoServicio.Trim() != "") cors.Add(new[] { "", "DISPENSARIO MÉDICO", d.CorreoServicio.Trim() });
            if (d.CorreoTTHH.Trim() != "")     cors.Add(new[] { empresa, "TALENTO HUMANO", d.CorreoTTHH.Trim() });
            if (d.CorreoGarita.Trim() != "")   cors.Add(new[] { empresa, "GARITA / SEGURIDAD", d.CorreoGarita.Trim() });

            using (var cn = Db.Abrir())
            {
                // EMPRESAS row: uppercase name, RUC, an empty cell, a description built from the
                // name, uppercase activity, and the logo file name.
                Db.GuardarCatalogo(cn, "EMPRESAS", new List<string[]> {
                    new[] { empresa, d.Ruc.Trim(), "", "Servicio médico de " + empresa,
                            d.Actividad.Trim().ToUpperInvariant(), logoFile } });
                Db.GuardarCatalogo(cn, "PERSONAL", new List<string[]> {
                    new[] { d.AdminNombre.Trim().ToUpperInvariant(), d.AdminCargo.Trim().ToUpperInvariant(),
                            ini, d.AdminRegistro.Trim(), d.AdminCorreo.Trim(), "" } });
                Db.GuardarCatalogo(cn, "PROFESIONALES", new List<string[]> {
                    new[] { d.AdminNombre.Trim().ToUpperInvariant(), d.AdminRegistro.Trim() } });
                Db.GuardarCatalogo(cn, "CORREOS", cors);

                Db.GuardarConfig(cn, "ADMIN", ini);
                Db.GuardarConfig(cn, "LUGAR_EMISION", d.Lugar.Trim());
                Db.GuardarConfig(cn, "MODO_LOGO", "GRUPO");
                Db.GuardarConfig(cn, "MODULO_TRIPULACION", d.Tripulacion ? "SI" : "NO");
                if (d.FeriadoLocal.Trim() != "") Db.GuardarConfig(cn, "FERIADO_LOCAL", d.FeriadoLocal.Trim());
                // These two keys are written only when they are empty, so running setup again
                // keeps an existing licence company and installation identifier.
                if (Db.LeerConfig(cn, "EMPRESA_LICENCIA") == "") Db.GuardarConfig(cn, "EMPRESA_LICENCIA", empresa);
                // Identificador de esta instalación.
                if (Db.LeerConfig(cn, "INSTALACION_ID") == "") Db.GuardarConfig(cn, "INSTALACION_ID",
                    Guid.NewGuid().ToString("N").ToUpperInvariant());
                // Records the local time and machine name, e.g. "2024-... 10:30 · PC01".
                Db.GuardarConfig(cn, "INSTALADO", DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " · "
                                 + Environment.MachineName);
            }
            // PIN, recovery mail and module flag are stored after the connection has been
            // disposed.
            Cat.GuardarPin(ini, d.Pin);
            // Only the first address before ';' is used for recovery; a comma is not split here,
            // even though Validar accepts commas as separators.
            if (d.AdminCorreo.Trim() != "") Usuarios.GuardarCorreoRecuperacion(ini, d.AdminCorreo.Trim().Split(';')[0].Trim());
            Modulos.PonerTripulacion(d.Tripulacion);
            // Cat is reloaded last, after all the writes above.
            Cat.Cargar();
        }
    }

    // -------------------------------------------------------- pantalla inicial ---
    /// <summary>Primer arranque: carpeta, empresa, logo, lugar, feriado y administrador.
    /// El que instala rellena todo una vez y queda listo.</summary>
    public class FormPrimerArranque : Form
    {
        /// <summary>
        /// Text boxes keyed by the names passed to campo; Datos and Guardar read them back with the
        /// same keys.
        /// </summary>
        private readonly Dictionary<string, TextBox> t = new Dictionary<string, TextBox>();
        private ComboBox cCargo;
        /// <summary>
        /// Path picked in the file dialog; it stays empty until a file is chosen.
        /// </summary>
        private string logo = "";
        private Label lLogo;
        private CheckBox chTrip;

        public FormPrimerArranque()
        {
            Tema.Form(this, "Primer arranque", 720, 640);
            StartPosition = FormStartPosition.CenterScreen;

            var cab = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Tema.Azul };
            cab.Controls.Add(new Label { Text = "Bienvenido a CALNEVEX", ForeColor = Color.White,
                                         Font = new Font("Segoe UI Semibold", 15f), Left = 16, Top = 6, AutoSize = true });
            cab.Controls.Add(new Label { Text = "Datos de la empresa, del administrador y de los correos. " +
                                                "Todo se puede cambiar luego en Administración.",
                                         ForeColor = Color.FromArgb(200, 215, 235), Font = Tema.Sub,
                                         Left = 18, Top = 34, AutoSize = true });
            Controls.Add(cab);

            // Running vertical position shared by the lambdas below: each section heading adds 26
            // and each field adds 30.
            int y = 70;
            Action<string> secc = s => { var l = Tema.Lbl(this, s, 16, y, 680, true); l.ForeColor = Tema.Azul; y += 26; };
            Func<string, string, int, TextBox> campo = (clave, etiqueta, ancho) => {
                Tema.Lbl(this, etiqueta, 24, y + 3, 190);
                var cx = Tema.Txt(this, 220, y, ancho); t[clave] = cx; y += 30; return cx; };

            secc("1. Carpeta del sistema");
            var lCarp = Tema.Lbl(this, Cfg.CarpetaSistema, 24, y, 680); lCarp.ForeColor = Tema.Gris; y += 26;

            secc("2. Empresa o consultorio");
            campo("empresa", "Nombre (razón social):", 470);
            campo("ruc", "RUC (13 dígitos):", 160);
            campo("actividad", "Actividad económica:", 470);
            Tema.Lbl(this, "Logo (PNG o JPG):", 24, y + 3, 190);
            // The button sits 2 px above the row so that it lines up with the label.
            var bLogo = Tema.Btn(this, "Elegir logo...", 220, y - 2, 120); lLogo = Tema.Lbl(this, "(sin logo)", 350, y + 3, 340); lLogo.ForeColor = Tema.Gris;
            bLogo.Click += delegate {
                using (var ofd = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg" })
                    if (ofd.ShowDialog(this) == DialogResult.OK) { logo = ofd.FileName; lLogo.Text = Path.GetFileName(logo); } };
            // Advances past the logo row by hand, since it is not built with campo.
            y += 32;
            campo("lugar", "Lugar de emisión (ciudad):", 240);
            campo("feriado", "Feriado local (dd/mm|nombre):", 240);

            secc("3. Administrador de CALNEVEX (médico)");
            campo("nombre", "Apellidos y nombres:", 470);
            campo("ini", "Iniciales (2 a 4 letras):", 80);
            Tema.Lbl(this, "Cargo:", 24, y + 3, 190);
            cCargo = Tema.Combo(this, 220, y, 240, new object[] { "MEDICO OCUPACIONAL", "MEDICO GENERAL", "MEDICO" }, false); cCargo.SelectedIndex = 0; y += 30;
            campo("registro", "Registro / código MSP:", 160);
            campo("correo", "Correo (recuperar el PIN):", 300);
            // MaxLength 6 matches the upper PIN length that Validar enforces.
            var pin1 = campo("pin", "PIN (4 a 6 dígitos):", 100); pin1.PasswordChar = '●'; pin1.MaxLength = 6;
            var pin2 = campo("pin2", "Repita el PIN:", 100); pin2.PasswordChar = '●'; pin2.MaxLength = 6;

            secc("4. Correos (opcionales; varios separados por ;)");
            campo("cServicio", "Servicio médico (copia):", 300);
            campo("cTthh", "Talento Humano:", 300);
            campo("cGarita", "Garita / seguridad:", 300);

            chTrip = new CheckBox { Text = "Activar el módulo de tripulación y barcos", Left = 24, Top = y + 4, Width = 400 };
            Controls.Add(chTrip);
            var bOk = Tema.Btn(this, "Guardar y empezar", 540, y, 160, Tema.Verde, 34);
            bOk.Click += delegate { Guardar(); };
            // The height comes from the final y, so the window fits every row plus the button.
            ClientSize = new Size(720, y + 50);
        }

        /// <summary>Reúne lo escrito en la pantalla.</summary>
        public DatosInstalacion Datos()
        {
            // Every text value is trimmed; the cargo comes from the combo's text.
            Func<string, string> v = k => t[k].Text.Trim();
            return new DatosInstalacion {
                Empresa = v("empresa"), Ruc = v("ruc"), Actividad = v("actividad"), Logo = logo,
                Lugar = v("lugar"), FeriadoLocal = v("feriado"),
                AdminNombre = v("nombre"), AdminIniciales = v("ini"), AdminCargo = Convert.ToString(cCargo.Text),
                AdminRegistro = v("registro"), AdminCorreo = v("correo"), Pin = v("pin"),
                CorreoServicio = v("cServicio"), CorreoTTHH = v("cTthh"), CorreoGarita = v("cGarita"),
                Tripulacion = chTrip.Checked };
        }

        private void Guardar()
        {
            var d = Datos();
            // The two PIN boxes are compared as raw text before any trimming; the length and digit
            // rules are left to Validar.
            if (t["pin"].Text != t["pin2"].Text) { Tema.Error(this, "Los PIN no coinciden."); return; }
            string error = Instalacion.Validar(d);
            if (error != null) { Tema.Error(this, error); return; }
            // The wait cursor is reset on both the success path and the error path.
            try {
                Cursor = Cursors.WaitCursor;
                Instalacion.Aplicar(d);
                Cursor = Cursors.Default;
                Tema.Info(this, "Listo. A continuación verá el código de equipo para activar la licencia " +
                                "(o puede seguir en demostración " + 15 + " días)." +
                                " Luego ingrese con " + d.AdminIniciales.ToUpperInvariant() +
                                " y su PIN.\n\nPara usar CALNEVEX en otra computadora con esta misma carpeta, en " +
                                "ella se pedirá la clave de la base: la ve el administrador en Herramientas > " +
                                "Clave de la base para otra computadora.\n\nSiguientes pasos: Herramientas > " +
                                "Importar nómina desde Excel, y Administración para agregar el resto del personal.");
                // An OK result tells the caller that setup finished; on any exception the form
                // stays open and shows the message.
                DialogResult = DialogResult.OK; Close();
            } catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }
}
