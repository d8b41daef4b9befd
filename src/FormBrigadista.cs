/*
 * Edits one Brigadista record in a three-tab Windows Forms dialog, then saves it and offers to
 * open the PDFs the save produces. Each tab builder creates its input controls and registers each
 * one in campos under the record key it edits. After the tabs are built, Cargar copies record
 * values into those controls. On save, Leer copies them back into b.V, and Guardar validates the
 * record, asks before overwriting an existing one and then calls b.Guardar. Radio buttons get
 * their mutual exclusion from the key groups in grupos rather than from WinForms.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Calnevex {
    // Formulario A-H de la ficha de brigadista / trabajos especiales.
    // Captura: datos personales, motivo (fecha, tipo), antecedentes,
    // constantes vitales, examen físico con campos checkbox y
    // aptitud médica. Guarda la ficha y genera los PDF.
    public class FormBrigadista : Form {
        /// <summary>
        /// The caller's record. Leer writes straight into b.V, so control values reach the record
        /// even when a later validation step in Guardar stops the save.
        /// </summary>
        private readonly Brigadista b;
        private TabControl tabs;
        /// <summary>
        /// Maps each record key to the control that edits it, ignoring case. Registering a key
        /// twice replaces the earlier control, so only the last one is loaded and read.
        /// </summary>
        private readonly Dictionary<string, Control> campos = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each array is a set of radio keys where at most one may be checked. Because AutoCheck is
        /// off, these arrays are the only thing that enforces exclusivity. A radio key in no group
        /// toggles on its own.
        /// </summary>
        private readonly List<string[]> grupos = new List<string[]>();
        private Label lblCab;

        // Letra del brigadista: mayúsculas excepto empresa, RUC, CIIU, sexo y datos del médico
        private static readonly HashSet<string> SinMayus = new HashSet<string> { "datos_institucion", "datos_ruc", "datos_ciiu", "datos_sexo", "prof_nombres_apellidos", "prof_codigo_medico" };
        /// <summary>
        /// Uppercases with the Ecuadorian Spanish culture, so "peña" becomes "PEÑA". A null value
        /// becomes "" when it is uppercased, but keys in SinMayus pass through unchanged, null
        /// included.
        /// </summary>
        private static string M(string campo, string v) { return SinMayus.Contains(campo) ? v : (v ?? "").ToUpper(new CultureInfo("es-EC")); }

        public FormBrigadista(Brigadista brig) {
            b = brig;
            // The form is set up before any child control is added.
            Tema.Form(this, "Ficha de brigadista / trabajos especiales - " + b.Nombre(), 1060, 720);
            Panel cabecera = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            lblCab = new Label {
                Text = b.Nombre() + "   ·   CI " + b.S("datos_cedula"), Left = 16, Top = 6, Width = 1020, Height = 24,
                Font = new Font("Segoe UI Semibold", 12f), ForeColor = Tema.Azul
            };
            cabecera.Controls.Add(lblCab);
            cabecera.Controls.Add(new Label { Text = b.Origen, Left = 18, Top = 30, Width = 1020, Height = 20, ForeColor = Tema.Gris });
            Panel pie = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Tema.Fondo };
            Button btnGuardar = Tema.Btn(pie, "Guardar y generar ficha (y certificado)", 720, 8, 320, Tema.Verde, 34);
            FirmaElectronica.Casilla(this, pie, 350, 14, 240);
            Button btnCancelar = Tema.Btn(pie, "Cancelar", 600, 8, 110, null, 34);
            btnGuardar.Click += (s, e) => Guardar();
            btnCancelar.Click += (s, e) => Close();
            // The fill-docked tabs are added before the footer and header. WinForms docks the
            // last-added controls first, so the footer and header claim their edges and the tabs
            // take the remaining space.
            tabs = new TabControl { Dock = DockStyle.Fill, Font = Tema.Normal, Padding = new Point(14, 5) };
            Controls.Add(tabs);
            Controls.Add(pie);
            Controls.Add(cabecera);
            // These calls must run in this order and before Cargar. Cargar only fills controls
            // already in campos, and Guardar relies on tab index 0 for sections A-C and index 2
            // for section G.
            TabDatos(); TabExamen(); TabAptitud();
            Cargar();
        }

        // ----- Fábricas -----
        private TabPage Tab(string t) { TabPage p = new TabPage(t) { BackColor = Color.White, AutoScroll = true }; tabs.TabPages.Add(p); return p; }
        private Label L(Control p, string t, int x, int y, int w = 150, bool n = false) { return Tema.Lbl(p, t, x, y, w, n); }
        /// <summary>
        /// Typing is forced to uppercase for the same keys that M uppercases on save, so what the
        /// user sees matches what is stored.
        /// </summary>
        private TextBox T(Control p, string campo, int x, int y, int w, bool multi = false, int h = 24) {
            TextBox t = Tema.Txt(p, x, y, w, multi, h);
            if (!SinMayus.Contains(campo)) t.CharacterCasing = CharacterCasing.Upper;
            campos[campo] = t; return t;
        }
        private CheckBox K(Control p, string campo, string texto, int x, int y, int w = 180) {
            CheckBox c = new CheckBox { Text = texto, Left = x, Top = y, Width = w, Height = 22 };
            p.Controls.Add(c); campos[campo] = c; return c;
        }
        /// <summary>
        /// With AutoCheck off, a click does nothing by itself; the handler decides the new state.
        /// This lets a click on a checked button clear it. For example, clicking a checked APTO
        /// leaves every button in its group unchecked.
        /// </summary>
        private RadioButton R(Control p, string campo, string texto, int x, int y, int w = 190) {
            RadioButton r = new RadioButton { Text = texto, Left = x, Top = y, Width = w, Height = 22, AutoCheck = false };
            p.Controls.Add(r); campos[campo] = r;
            r.Click += (s, e) => {
                // Null when the key belongs to no group, in which case only this button changes.
                string[] gr = grupos.FirstOrDefault(g2 => g2.Contains(campo));
                // The new state is read before the group is cleared, because clearing also
                // unchecks this button.
                // Mono invierte Checked antes de Click aunque AutoCheck esté apagado.
                bool marcar = Type.GetType("Mono.Runtime") != null ? r.Checked : !r.Checked;
                // The cast assumes every key in a group was registered through R.
                if (gr != null) foreach (string o in gr) ((RadioButton)campos[o]).Checked = false;
                r.Checked = marcar;
                Cambio();
            };
            return r;
        }
        private ComboBox Cb(Control p, string campo, int x, int y, int w, IEnumerable<string> items) {
            ComboBox c = Tema.Combo(p, x, y, w, items.Cast<object>(), false);
            campos[campo] = c; return c;
        }
        private GroupBox Gb(Control p, string t, int x, int y, int w, int h) {
            GroupBox g = new GroupBox { Text = t, Left = x, Top = y, Width = w, Height = h, Font = Tema.Negrita };
            p.Controls.Add(g); return g;
        }
        /// <summary>
        /// Child controls inherit the GroupBox's bold font. This resets bold labels to Negrita and
        /// everything else to Normal. Labels given Tema.Sub earlier therefore need that font set
        /// again after Fn.
        /// </summary>
        private static void Fn(Control g) {
            foreach (Control c in g.Controls) c.Font = (c is Label && c.Font.Bold) ? Tema.Negrita : Tema.Normal;
        }
        /// <summary>
        /// Returns null when the key maps to a control that is not a TextBox, and throws when the
        /// key is not registered.
        /// </summary>
        private TextBox Caja(string k) { return campos[k] as TextBox; }

        // ===================== 1. A-C: DATOS, MOTIVO, ANTECEDENTES =====================
        private void TabDatos() {
            TabPage tp = Tab("A-C  Datos, motivo y antecedentes");
            GroupBox gA = Gb(tp, "A. Datos del establecimiento y del usuario", 10, 8, 1010, 200);
            L(gA, "Empresa:", 12, 26, 80);
            ComboBox inst = Cb(gA, "datos_institucion", 96, 24, 330, Cat.Empresas.Select(e => Cat.G(e, 0)));
            // RUC and CIIU are read-only because the company handler on the next lines fills them.
            L(gA, "RUC:", 440, 26, 40); T(gA, "datos_ruc", 482, 24, 130).ReadOnly = true;
            L(gA, "CIIU:", 626, 26, 40); T(gA, "datos_ciiu", 668, 24, 110).ReadOnly = true;
            L(gA, "N° archivo:", 792, 26, 80); T(gA, "datos_numero_archivo", 874, 24, 120);
            L(gA, "Primer apellido:", 12, 62, 110); T(gA, "datos_primer_apellido", 124, 60, 130);
            L(gA, "Segundo apellido:", 264, 62, 116); T(gA, "datos_segundo_apellido", 382, 60, 130);
            L(gA, "Primer nombre:", 522, 62, 104); T(gA, "datos_primer_nombre", 628, 60, 130);
            L(gA, "Segundo nombre:", 766, 62, 118); T(gA, "datos_segundo_nombre", 886, 60, 108);
            L(gA, "Cédula:", 12, 98, 60); T(gA, "datos_cedula", 74, 96, 120).ReadOnly = true;
            L(gA, "Sexo:", 208, 98, 40); Cb(gA, "datos_sexo", 250, 96, 100, new[] { "Hombre", "Mujer" });
            L(gA, "Nacimiento:", 366, 98, 84);
            // The checkbox allows the birth date to stay empty. Leer stores null while it is
            // unchecked.
            DateTimePicker dn = new DateTimePicker { Left = 452, Top = 96, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true };
            gA.Controls.Add(dn); campos["datos_fecha_nacimiento"] = dn;
            L(gA, "Edad:", 594, 98, 46); T(gA, "datos_edad", 642, 96, 48);
            L(gA, "Grupo sanguíneo:", 704, 98, 120);
            Cb(gA, "datos_grupo_sanguineo", 826, 96, 168, new[] { "O RH POSITIVO", "O RH NEGATIVO", "A RH POSITIVO", "A RH NEGATIVO", "B RH POSITIVO", "B RH NEGATIVO", "AB RH POSITIVO", "AB RH NEGATIVO" });
            L(gA, "Puesto de trabajo:", 12, 134, 120); T(gA, "motivo_puesto_trabajo", 134, 132, 420);
            L(gA, "Departamento:", 570, 134, 100); T(gA, "datos_departamento", 672, 132, 322);
            Fn(gA);
            // Writes the company into the record at once and lets Brigadista.Empresa fill RUC and
            // CIIU, then shows them. Setting the combo text in Cargar also fires this handler.
            inst.TextChanged += (s, e) => { b.V["datos_institucion"] = inst.Text; Brigadista.Empresa(b); Caja("datos_ruc").Text = b.S("datos_ruc"); Caja("datos_ciiu").Text = b.S("datos_ciiu"); };
            // Age is recomputed only while the date is checked. Unchecking the date keeps the last
            // age in the box.
            dn.ValueChanged += (s, e) => { if (dn.Checked) Caja("datos_edad").Text = Srv.Edad(dn.Value, DateTime.Today).ToString(); };

            GroupBox gB = Gb(tp, "B. Motivo de consulta", 10, 214, 1010, 96);
            L(gB, "Fecha de atención:", 12, 28, 130);
            // Without ShowCheckBox this picker always yields a date when read.
            DateTimePicker f = new DateTimePicker { Left = 144, Top = 26, Width = 130, Format = DateTimePickerFormat.Short };
            gB.Controls.Add(f); campos["motivo_fecha_atencion"] = f;
            L(gB, "Tipo de atención:", 12, 62, 130);
            R(gB, "brigada_tipo_primeros_auxilios", "Primeros auxilios", 144, 60, 190);
            R(gB, "brigada_tipo_emergencias", "Emergencia y desastres", 344, 60, 220);
            R(gB, "motivo_trabajos_especiales", "Trabajos especiales", 574, 60, 190);
            grupos.Add(new[] { "brigada_tipo_primeros_auxilios", "brigada_tipo_emergencias", "motivo_trabajos_especiales" });
            Label nota = L(gB, "También genera el certificado.", 776, 62, 220);
            nota.ForeColor = Tema.Gris; nota.Font = Tema.Sub;
            // Fn has just reset the note's font, so it is set again.
            Fn(gB); nota.Font = Tema.Sub;

            GroupBox gC = Gb(tp, "C. Antecedentes personales", 10, 316, 1010, 130);
            L(gC, "Clínicos:", 12, 28, 100); T(gC, "ant_clinicos_desc", 114, 26, 880);
            L(gC, "Quirúrgicos:", 12, 62, 100); T(gC, "ant_quirurgicos_desc", 114, 60, 880);
            L(gC, "Alérgicos:", 12, 96, 100); T(gC, "ant_alergicos_desc", 114, 94, 880);
            Fn(gC);
        }

        // ===================== 2. D-F: ENFERMEDAD, CONSTANTES Y EXAMEN FÍSICO =====================
        private void TabExamen() {
            TabPage tp = Tab("D-F  Signos y examen físico");
            L(tp, "D. Enfermedad o problema actual:", 12, 10, 260, true);
            T(tp, "enf_actual_descripcion", 12, 34, 1000, true, 44);
            GroupBox gE = Gb(tp, "E. Constantes vitales y antropometría", 10, 86, 1010, 76);
            // Pairs of record key and caption, laid out 110 px apart. The ninth pair therefore
            // starts at x = 12 + 8·110 = 892.
            string[][] sv = {
                new[] { "sv_presion_arterial", "TA (mmHg)" }, new[] { "sv_temperatura", "T° (°C)" },
                new[] { "sv_frecuencia_cardiaca", "FC" }, new[] { "sv_frecuencia_respiratoria", "FR" },
                new[] { "sv_saturacion_o2", "Sat O2 %" }, new[] { "sv_peso_kg", "Peso (kg)" },
                new[] { "sv_talla_cm", "Talla (cm)" }, new[] { "sv_imc", "IMC" },
                new[] { "sv_perimetro", "Per. abdominal" }
            };
            for (int i = 0; i < sv.Length; i++) {
                L(gE, sv[i][1], 12 + i * 110, 24, 104);
                T(gE, sv[i][0], 12 + i * 110, 44, 96);
            }
            Fn(gE);
            // IMC is kg divided by metres squared. For 70 kg and 175 cm, 70 / 1.75² gives 22.86.
            // If weight is not positive or height is 50 cm or less, the IMC box keeps its previous
            // text.
            EventHandler calc = (s, e) => {
                double p = Tema.Num(Caja("sv_peso_kg")), t = Tema.Num(Caja("sv_talla_cm"));
                if (p > 0 && t > 50) Caja("sv_imc").Text = (p / Math.Pow(t / 100, 2)).ToString("0.00");
            };
            Caja("sv_peso_kg").TextChanged += calc;
            Caja("sv_talla_cm").TextChanged += calc;

            GroupBox gF = Gb(tp, "F. Examen físico regional (marque si hay evidencia de patología)", 10, 168, 1010, 350);
            // col selects a 200 px wide column and y is the next free row, in 22 px steps.
            int col = 0, y = 24;
            string sec = "";
            // FichaCampos.ExamenFisico is walked in order, and a section title is emitted whenever
            // the section text changes. Items of one section must therefore stay contiguous in the catalog.
            foreach (var e in FichaCampos.ExamenFisico) {
                if (e[1] != sec) {
                    int cnt = FichaCampos.ExamenFisico.Count(x => x[1] == e[1]);
                    // A new section moves to the next column when its title plus all its items
                    // would pass 336 px. For example, at y = 24 a five-item section needs 24 +
                    // 22·6 = 156 and stays in the current column.
                    if (y + 22 * (cnt + 1) > 336) { col++; y = 24; }
                    sec = e[1];
                    L(gF, sec, 14 + col * 200, y, 190, true);
                    y += 22;
                }
                // e[0] is the record key and e[2] is the checkbox caption.
                K(gF, e[0], e[2], 22 + col * 200, y, 178);
                y += 22;
            }
            Fn(gF);
            L(tp, "Descripción (numeral y hallazgo):", 12, 528, 240, true);
            T(tp, "exf_descripcion", 250, 526, 762, true, 40);
        }

        // ===================== 3. G-H: APTITUD Y MÉDICO =====================
        private void TabAptitud() {
            TabPage tp = Tab("G-H  Aptitud y médico");
            GroupBox gG = Gb(tp, "G. Aptitud médica", 10, 8, 1010, 236);
            // Aptitude is a second exclusive group, registered just below.
            R(gG, "brigada_apto", "APTO", 14, 28, 120);
            R(gG, "brigada_apto_limitaciones", "APTO CON LIMITACIONES", 150, 28, 240);
            R(gG, "brigada_no_apto", "NO APTO", 400, 28, 140);
            grupos.Add(new[] { "brigada_apto", "brigada_apto_limitaciones", "brigada_no_apto" });
            L(gG, "Observación / problema:", 14, 66, 170); T(gG, "brigada_observacion_aptitud", 186, 64, 804, true, 60);
            L(gG, "Recomendación adicional:", 14, 138, 170); T(gG, "brigada_recom_extra", 186, 136, 804, true, 44);
            Label idc = L(gG, "La recomendación adicional se agrega al certificado de trabajos especiales, después de las recomendaciones de siempre.", 186, 186, 804);
            idc.ForeColor = Tema.Gris; idc.Font = Tema.Sub;
            // Restores the note's smaller font after Fn resets it.
            Fn(gG); idc.Font = Tema.Sub;
            GroupBox gH = Gb(tp, "H. Datos del médico", 10, 252, 1010, 72);
            L(gH, "Nombres y apellidos:", 14, 30, 150); T(gH, "prof_nombres_apellidos", 166, 28, 470);
            L(gH, "Código / ID:", 660, 30, 90); T(gH, "prof_codigo_medico", 752, 28, 160);
            Fn(gH);
        }

        // ===================== Cargar / Leer / Guardar =====================
        private void Cambio() {
            // Appends the current attention type to the header, or nothing when no type is
            // checked.
            lblCab.Text = b.Nombre() + "   ·   CI " + b.S("datos_cedula") + (TipoActual() != "" ? "   ·   " + TipoActual() : "");
        }
        /// <summary>
        /// Cargar can check several of these buttons at once, because it sets Checked directly. The
        /// order here then decides which one is shown.
        /// </summary>
        private string TipoActual() {
            if (((RadioButton)campos["motivo_trabajos_especiales"]).Checked) return "TRABAJOS ESPECIALES";
            if (((RadioButton)campos["brigada_tipo_emergencias"]).Checked) return "EMERGENCIAS";
            if (((RadioButton)campos["brigada_tipo_primeros_auxilios"]).Checked) return "PRIMEROS AUXILIOS";
            return "";
        }
        private void Cargar() {
            foreach (KeyValuePair<string, Control> par in campos) {
                Control c = par.Value;
                // Turns both bare \n and \r\n into \r\n so multiline text boxes display the line
                // breaks.
                if (c is TextBox) ((TextBox)c).Text = System.Text.RegularExpressions.Regex.Replace(b.S(par.Key), "\r?\n", "\r\n");
                else if (c is ComboBox) ((ComboBox)c).Text = b.S(par.Key);
                else if (c is CheckBox) ((CheckBox)c).Checked = b.X(par.Key);
                else if (c is RadioButton) ((RadioButton)c).Checked = b.X(par.Key);
                else if (c is DateTimePicker) {
                    DateTimePicker d = (DateTimePicker)c;
                    DateTime v = b.F(par.Key);
                    // DateTime.MinValue means no date. Pickers without a checkbox simply keep
                    // their default value.
                    if (v > DateTime.MinValue) { d.Value = v; d.Checked = true; }
                    else if (d.ShowCheckBox) d.Checked = false;
                }
            }
            Cambio();
        }
        /// <summary>
        /// Text is trimmed and passed through M. Flags become "X" or "". Dates keep only the date
        /// part, or null for a birth date left unchecked.
        /// </summary>
        private void Leer() {
            foreach (KeyValuePair<string, Control> par in campos) {
                Control c = par.Value;
                if (c is TextBox) b.V[par.Key] = M(par.Key, ((TextBox)c).Text.Trim());
                else if (c is ComboBox) b.V[par.Key] = M(par.Key, ((ComboBox)c).Text.Trim());
                else if (c is CheckBox) b.V[par.Key] = ((CheckBox)c).Checked ? "X" : "";
                else if (c is RadioButton) b.V[par.Key] = ((RadioButton)c).Checked ? "X" : "";
                else if (c is DateTimePicker) { DateTimePicker d = (DateTimePicker)c; b.V[par.Key] = (d.ShowCheckBox && !d.Checked) ? null : (object)d.Value.Date; }
            }
        }
        private void Guardar() {
            Leer();
            // Checks run in order: attention type, first surname and first name, aptitude
            // (confirmable) and overwrite (confirmable). Each one reads the record Leer just
            // filled and stops the save without closing the form.
            if (b.Tipo == "") { Tema.Error(this, "Marque el tipo de atención: primeros auxilios, emergencia y desastres o trabajos especiales (sección B)."); tabs.SelectedIndex = 0; return; }
            if (b.S("datos_primer_apellido") == "" || b.S("datos_primer_nombre") == "") { Tema.Error(this, "Complete apellidos y nombres (sección A)."); tabs.SelectedIndex = 0; return; }
            if (b.Aptitud() == "" && !Tema.Pregunta(this, "No marcó la aptitud médica (sección G). ¿Guardar de todas formas?")) { tabs.SelectedIndex = 2; return; }
            // An existing row with the same b.Id() triggers the overwrite question, which names
            // the type and attention date.
            if (Db.T("Brigadistas").Filas.ContainsKey(b.Id()) &&
                !Tema.Pregunta(this, "Ya existe una ficha de " + b.Tipo + " de este colaborador con fecha " + b.F("motivo_fecha_atencion").ToString("dd/MM/yyyy") + ". ¿Sobrescribirla?")) return;
            try {
                // The form is disabled during the save. The normal path and the catch both restore
                // it before showing any message.
                Cursor = Cursors.WaitCursor; Enabled = false;
                Ficha.Resultado r = b.Guardar(Sesion.Usuario);
                Enabled = true; Cursor = Cursors.Default;
                string msg = "Ficha guardada con el código " + r.Id + "." + (r.Mensaje != "" ? "\n\n" + r.Mensaje : "");
                // A PDF failure is reported, but the record is already saved, so the dialog still
                // closes with OK.
                if (r.ErrorPdf != null) Tema.Error(this, msg + "\n\nNo se pudieron generar los PDF: " + r.ErrorPdf);
                else if (Tema.Pregunta(this, msg + "\n\nSe generó la ficha" + (r.PdfCertificado != null ? " y el certificado de trabajos especiales" : "") + " en PDF. ¿Abrir para imprimir?")) {
                    try {
                        // Opens each PDF with the program associated with its file type. Any
                        // failure to open is ignored.
                        System.Diagnostics.Process.Start(r.PdfFicha);
                        if (r.PdfCertificado != null) System.Diagnostics.Process.Start(r.PdfCertificado);
                    } catch { }
                }
                DialogResult = DialogResult.OK; Close();
            } catch (Exception ex) {
                // A failed save keeps the form open so the user can retry.
                Enabled = true; Cursor = Cursors.Default;
                Tema.Error(this, "No se pudo guardar la ficha: " + ex.Message);
            }
        }
    }
}
