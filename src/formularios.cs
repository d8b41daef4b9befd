/*
 * Schedules a medical appointment for a person identified by a ten-digit ID, or edits the triage
 * data of an existing record, and also holds shared form helpers. Typing an ID runs Cargar, which
 * looks the person up in the payroll data. If they are not there, Cargar falls back to a pre-check
 * record, accepted only when its state is APTO. Choosing a department preselects the on-duty
 * doctor. Guardar validates the form, builds a field dictionary of vital signs and BMI, and then
 * either creates appointments or updates a copy of the stored record. The fields reg and pac are
 * shared state that decide the mode and gate saving.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormCita : Form
    {
        /// <summary>
        /// Null means create mode; otherwise this is the record being edited. It switches captions,
        /// hides the extra-reasons button, stops clearing and doctor auto-selection, and picks the
        /// branch taken in Guardar.
        /// </summary>
        private readonly Registro reg;
        private TextBox txtCedula;
        private Label lblNombre, lblDatos;
        private ComboBox cmbTipo, cmbDep, cmbMed, cmbEnf;
        private TextBox tT, tTas, tTad, tFc, tFr, tSat, tPeso, tTalla;
        private Label lblImc;
        /// <summary>
        /// Patient resolved from the ID by Cargar or CargarEdicion; while null, Guardar refuses to
        /// save.
        /// </summary>
        private Paciente pac;
        /// <summary>
        /// Extra reasons picked in FormMotivos; in create mode Guardar schedules one more
        /// appointment for each of them.
        /// </summary>
        private List<string> otrosMotivos = new List<string>();
        private Label lblMotivos;

        public FormCita(Registro editar)
        {
            reg = editar;
            Tema.Form(this, editar == null ? "Agendar cita" : "Editar triaje", 640, 470);

            Tema.Lbl(this, "Cédula:", 20, 20, 80, true);
            // The handler attached further down loads a patient only when the trimmed text is
            // exactly ten digits.
            txtCedula = Tema.Txt(this, 100, 18, 150, false, 24); txtCedula.MaxLength = 13;
            Button bb = Tema.Btn(this, "Buscar por nombre...", 260, 16, 170);
            lblNombre = new Label { Left = 20, Top = 54, Width = 600, Height = 24, Font = new Font("Segoe UI Semibold", 12f), ForeColor = Tema.Azul };
            Controls.Add(lblNombre);
            lblDatos = new Label { Left = 20, Top = 80, Width = 600, Height = 22, ForeColor = Tema.Gris };
            Controls.Add(lblDatos);

            lblMotivos = new Label { Left = 20, Top = 104, Width = 600, Height = 20, ForeColor = Tema.Azul, Font = Tema.Negrita };
            Controls.Add(lblMotivos);
            // Hidden when editing because Guardar only uses otrosMotivos in the create branch.
            Button bm = Tema.Btn(this, "+ Otros motivos...", 440, 16, 170); bm.Visible = editar == null;
            bm.Click += (s, e) =>
            {
                // The main type is needed here because it is passed to FormMotivos and is later
                // excluded from the extra appointments.
                if (cmbTipo.SelectedItem == null) { Tema.Error(this, "Elija primero el tipo de atención principal."); return; }
                using (FormMotivos fm = new FormMotivos(Cat.Tipos, cmbTipo.SelectedItem.ToString(), otrosMotivos))
                    if (fm.ShowDialog(this) == DialogResult.OK)
                    {
                        // The dialog's list replaces the previous one rather than merging with it;
                        // the label is cleared when nothing is chosen.
                        otrosMotivos = fm.Elegidos;
                        lblMotivos.Text = otrosMotivos.Count > 0 ? "También: " + string.Join(", ", otrosMotivos) : "";
                    }
            };
            Tema.Lbl(this, "Tipo de atención:", 20, 130, 120, true);
            cmbTipo = Tema.Combo(this, 145, 128, 200, Cat.Tipos.Cast<object>(), true);
            Tema.Lbl(this, "Dependencia:", 365, 130, 90, true);
            cmbDep = Tema.Combo(this, 460, 128, 150, Cat.Dependencias.Cast<object>(), true);
            Tema.Lbl(this, "Médico:", 20, 166, 120, true);
            cmbMed = Tema.Combo(this, 145, 164, 465, Cat.Activos.Where(p => p.EsMedico).Cast<object>(), true);
            Tema.Lbl(this, "Enfermería:", 20, 202, 120, true);
            // Doctors are included in the nursing list too, so a doctor can be recorded in the
            // nurse role.
            cmbEnf = Tema.Combo(this, 145, 200, 465, Cat.Activos.Where(p => p.EsEnfermeria || p.EsMedico).Cast<object>(), true);

            GroupBox gb = Tema.Grupo(this, "Signos vitales", 20, 240, 600, 150);
            string[] lbls = { "T° (°C)", "TAS", "TAD", "FC", "FR", "Sat O2 %", "Peso (kg)", "Talla (cm)" };
            TextBox[] txts = new TextBox[8];
            for (int i = 0; i < 8; i++)
            {
                // Lays out two rows of four. For example, i = 5 gives column 1 and row 1, so cx =
                // 16 + 145 = 161 and cy = 28 + 56 = 84.
                int cx = 16 + (i % 4) * 145, cy = 28 + (i / 4) * 56;
                Label lb = Tema.Lbl(gb, lbls[i], cx, cy, 120); lb.Font = Tema.Normal;
                txts[i] = Tema.Txt(gb, cx, cy + 22, 110, false, 24); txts[i].Font = Tema.Normal;
            }
            // These assignments depend on the order of the lbls array; reordering one without the
            // other swaps fields.
            tT = txts[0]; tTas = txts[1]; tTad = txts[2]; tFc = txts[3]; tFr = txts[4]; tSat = txts[5]; tPeso = txts[6]; tTalla = txts[7];
            lblImc = new Label { Left = 20, Top = 398, Width = 300, Height = 22, Font = Tema.Negrita };
            Controls.Add(lblImc);
            // BMI is recomputed on every keystroke in either weight or height.
            tPeso.TextChanged += (s, e) => Imc(); tTalla.TextChanged += (s, e) => Imc();

            Button bg = Tema.Btn(this, editar == null ? "Agendar" : "Guardar cambios", 470, 426, 150, Tema.Verde, 30);
            Button bc = Tema.Btn(this, "Cancelar", 350, 426, 110, null, 30);
            bg.Click += (s, e) => Guardar();
            bc.Click += (s, e) => Close();

            txtCedula.TextChanged += (s, e) =>
            {
                string c = txtCedula.Text.Trim();
                // For example, "0912345678" loads a patient. Any other text clears the patient
                // only in create mode, so an edit keeps its patient.
                if (c.Length == 10 && c.All(char.IsDigit)) Cargar(c); else if (reg == null) Limpiar();
            };
            bb.Click += (s, e) =>
            {
                using (FormBuscar f = new FormBuscar(""))
                    if (f.ShowDialog(this) == DialogResult.OK) txtCedula.Text = f.CedulaElegida;
            };
            cmbDep.SelectedIndexChanged += (s, e) =>
            {
                // auto-seleccionar el médico de turno según la dependencia
                if (reg == null)
                {
                    // The doctor is matched by exact name; if nobody matches, the current doctor
                    // selection is left as it was.
                    string dm = Srv.TurnoMedico(Convert.ToString(cmbDep.SelectedItem));
                    Persona m = cmbMed.Items.Cast<Persona>().FirstOrDefault(p => p.Nombre == dm);
                    if (m != null) cmbMed.SelectedItem = m;
                }
            };
            // por defecto, la enfermera que agenda
            if (Sesion.Usuario != null)
            {
                // Defaults the nurse to the logged-in user by exact name match; no match leaves
                // the combo unselected.
                Persona en = cmbEnf.Items.Cast<Persona>().FirstOrDefault(p => p.Nombre == Sesion.Usuario.Nombre);
                if (en != null) cmbEnf.SelectedItem = en;
            }
            // Runs after all handlers are attached, so setting the ID inside it also fires Cargar;
            // CargarEdicion then overwrites pac and the selections.
            if (editar != null) CargarEdicion();
        }

        /// <summary>Precarga la cédula y el tipo de atención.</summary>
        public void Precargar(string cedula, string tipo)
        {
            // Setting Text fires Cargar first, so an explicit tipo found below overrides any
            // INGRESO preselected by the pre-check path.
            txtCedula.Text = Txt.Cedula(cedula);
            object t = cmbTipo.Items.Cast<object>().FirstOrDefault(x => Txt.Norm(x.ToString()) == Txt.Norm(tipo));
            if (t != null) cmbTipo.SelectedItem = t;
        }

        private void Imc()
        {
            double p = Tema.Num(tPeso), t = Tema.Num(tTalla);
            // Height is in centimetres and must exceed 50. For example, 70 kg and 175 cm give 70 /
            // 1.75² = 70 / 3.0625 ≈ 22.857, shown as "IMC: 22.86".
            lblImc.Text = (p > 0 && t > 50) ? "IMC: " + (p / Math.Pow(t / 100.0, 2)).ToString("0.00") : "";
        }
        private void Limpiar()
        {
            pac = null; lblNombre.Text = ""; lblDatos.Text = "";
        }
        private void Cargar(string ced)
        {
            pac = Srv.Paciente(ced);
            if (pac == null)
            {
                // ¿está en el pre-chequeo? solo si aprobó, y como INGRESO
                Registro pre = Srv.PreChequeoDe(ced);
                if (pre != null)
                {
                    // Any state other than APTO after normalisation clears the patient, shows the
                    // state and stops.
                    if (Txt.Norm(pre["ESTADO"]) != "APTO")
                    {
                        Limpiar(); Tema.Error(this, "El aspirante está en estado " + pre["ESTADO"] + " en el pre-chequeo. No se puede agendar para evaluación de ingreso."); return;
                    }
                    // Builds a patient from pre-check columns only, with a fixed area label, and
                    // forces the INGRESO type when that item exists.
                    pac = new Paciente { Cedula = Txt.Cedula(ced), Nombre = pre["COLABORADOR"], Puesto = pre["PUESTO_APLICA"], Area = "ASPIRANTE NUEVO INGRESO" };
                    object ing = cmbTipo.Items.Cast<object>().FirstOrDefault(x => Txt.Norm(x.ToString()) == "INGRESO");
                    if (ing != null) cmbTipo.SelectedItem = ing;
                }
            }
            // Reached when the ID is neither in the payroll data nor has a pre-check record.
            if (pac == null)
            {
                Limpiar(); lblNombre.Text = "Cédula no registrada en la nómina ni en el pre-chequeo"; lblNombre.ForeColor = Tema.Rojo; return;
            }
            // Restores blue after an earlier red not-found message.
            lblNombre.ForeColor = Tema.Azul;
            lblNombre.Text = pac.Nombre;
            // Age is appended only when it is positive, and sex only when it is non-empty.
            lblDatos.Text = pac.Puesto + "  ·  " + pac.Area + "  ·  " + pac.Empresa
                + (pac.Edad > 0 ? "  ·  " + pac.Edad + " años" : "") + (pac.Sexo != "" ? "  ·  " + pac.Sexo : "");
        }
        private void CargarEdicion()
        {
            // The ID is locked in edit mode; setting it fires the TextChanged handler before pac
            // is replaced on the next line.
            txtCedula.Text = Txt.Cedula(reg["CÉDULA"]); txtCedula.ReadOnly = true;
            pac = Srv.PacienteDeCita(reg);
            lblNombre.Text = pac.Nombre; lblDatos.Text = pac.Puesto + "  ·  " + pac.Area + "  ·  " + pac.Empresa;
            Seleccionar(cmbTipo, reg["TIPO DE ATENCIÓN"]); Seleccionar(cmbDep, reg["IESS / DM"]);
            // The stored doctor and nurse are initials. If they do not resolve, the combos stay
            // unselected and Guardar will ask for them.
            Persona m = Cat.PorIniciales(reg["MÉDICO"]); if (m != null) Seleccionar(cmbMed, m.Nombre);
            Persona e = Cat.PorIniciales(reg["ENF."]); if (e != null) Seleccionar(cmbEnf, e.Nombre);
            tT.Text = reg["T°"]; tTas.Text = reg["TAS"]; tTad.Text = reg["TAD"]; tFc.Text = reg["FC"]; tFr.Text = reg["FR"];
            tSat.Text = reg["SATURACIÓN"]; tPeso.Text = reg["PESO"]; tTalla.Text = reg["TALLA"];
        }
        /// <summary>
        /// Matches display text exactly, ignoring case. If nothing matches and the combo is a
        /// drop-down list, the raw value is added as a new item so that the stored value still
        /// shows.
        /// </summary>
        private static void Seleccionar(ComboBox c, string valor)
        {
            foreach (object o in c.Items) if (string.Equals(o.ToString(), valor, StringComparison.OrdinalIgnoreCase)) { c.SelectedItem = o; return; }
            if (!string.IsNullOrEmpty(valor) && c.DropDownStyle == ComboBoxStyle.DropDownList) { c.Items.Add(valor); c.SelectedItem = valor; }
        }
        private void Guardar()
        {
            // Checks run in order: patient first, then all four combos; the first failure shows a
            // message and returns.
            if (pac == null) { Tema.Error(this, "Ingrese una cédula válida."); return; }
            if (cmbTipo.SelectedItem == null || cmbDep.SelectedItem == null || cmbMed.SelectedItem == null || cmbEnf.SelectedItem == null)
            { Tema.Error(this, "Complete tipo de atención, dependencia, médico y enfermería."); return; }
            Dictionary<string, object> cam = new Dictionary<string, object>();
            // Every vital sign is stored as the number read by Tema.Num, including empty boxes.
            cam["T°"] = Tema.Num(tT); cam["TAS"] = Tema.Num(tTas); cam["TAD"] = Tema.Num(tTad);
            cam["FC"] = Tema.Num(tFc); cam["FR"] = Tema.Num(tFr); cam["SATURACIÓN"] = Tema.Num(tSat);
            cam["PESO"] = Tema.Num(tPeso); cam["TALLA"] = Tema.Num(tTalla);
            double p = Tema.Num(tPeso), t = Tema.Num(tTalla);
            // Uses the same formula and guard as Imc, rounded to two decimals; the empty string is
            // the value when weight or height is out of range.
            cam["IMC"] = (p > 0 && t > 50) ? (object)Math.Round(p / Math.Pow(t / 100.0, 2), 2) : "";
            try
            {
                if (reg == null)
                {
                    // The history table is synchronised before each write, in both branches.
                    Db.Sincronizar("Historial");
                    // Creates the main appointment, then one per extra reason unless it equals the
                    // main type. All of them share the same department, staff and vitals
                    // dictionary.
                    Srv.NuevaCita(pac, cmbTipo.SelectedItem.ToString(), cmbDep.SelectedItem.ToString(),
                        cmbMed.SelectedItem as Persona, cmbEnf.SelectedItem as Persona, cam);
                    // otros motivos: se agendan también como cita del paciente, con el mismo médico
                    foreach (string otro in otrosMotivos.Where(x => x != cmbTipo.SelectedItem.ToString()))
                        Srv.NuevaCita(pac, otro, cmbDep.SelectedItem.ToString(), cmbMed.SelectedItem as Persona, cmbEnf.SelectedItem as Persona, cam);
                }
                else
                {
                    Db.Sincronizar("Historial");
                    // Prefers the row currently stored under the same key and falls back to the
                    // record passed in. The changes are applied to a copy, so reg is not mutated
                    // before Db.Guardar.
                    Registro f = Db.T("Historial").Filas.TryGetValue(reg.Clave, out Registro cur) ? cur.Copia() : reg.Copia();
                    Srv.AplicarTriaje(f, cmbTipo.SelectedItem.ToString(), cmbDep.SelectedItem.ToString(),
                        cmbMed.SelectedItem as Persona, cmbEnf.SelectedItem as Persona, cam);
                    Db.Guardar(f);
                }
                // Only reached when no exception occurred, so callers see OK only after a
                // successful save.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }

    // ======================================================================
    // Utilidades compartidas de los formularios
    // ======================================================================
    internal static class Ui
    {
        /// <summary>
        /// Each column spec is "header|weight". For example, "Nombre|200" gives header Nombre with
        /// FillWeight 200; a spec without '|' or with a non-integer weight throws.
        /// </summary>
        public static DataGridView Grilla(string[] cols, bool multi = false)
        {
            DataGridView g = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = multi, RowHeadersVisible = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeight = 32, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false
            };
            g.ColumnHeadersDefaultCellStyle.BackColor = Tema.Celeste;
            g.ColumnHeadersDefaultCellStyle.Font = Tema.Negrita;
            // Together with the AutoSize mode set below, which overrides the DisableResizing set
            // above, long headers wrap and the header row grows beyond 32.
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(2, 5, 2, 5);
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            g.RowTemplate.Height = 26;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(189, 215, 238);
            g.DefaultCellStyle.SelectionForeColor = Color.Black;
            foreach (string c in cols)
                g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.Split('|')[0], FillWeight = int.Parse(c.Split('|')[1]), SortMode = DataGridViewColumnSortMode.Automatic });
            return g;
        }
        /// <summary>
        /// Applies the requested size, then clamps both the size and the minimum size to the
        /// working area of the screen under the cursor. For example, h = 800 on a 760-pixel area
        /// gives a height of 760 with a minimum of 520.
        /// </summary>
        public static void Ventana(Form f, string titulo, int w, int h)
        {
            f.Text = "CALNEVEX - " + titulo; f.Font = Tema.Normal; f.BackColor = Tema.Fondo;
            f.Width = w; f.Height = h; f.StartPosition = FormStartPosition.CenterParent;
            f.MinimumSize = new Size(900, 520); f.ShowIcon = false;
            // si la pantalla es menor que el tamaño pedido, ajustar (no cortar contenido)
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            if (f.Height > wa.Height || f.Width > wa.Width)
            {
                f.MinimumSize = new Size(Math.Min(900, wa.Width), Math.Min(520, wa.Height));
                f.Size = new Size(Math.Min(w, wa.Width), Math.Min(h, wa.Height));
            }
        }
        public static Panel Cabecera(Form f, string titulo)
        {
            Panel p = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Tema.Azul };
            p.Controls.Add(new Label { Text = titulo, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13f), Left = 14, Top = 10, AutoSize = true });
            return p;
        }
        public static Label Estado()
        {
            return new Label { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.White, ForeColor = Tema.Gris, Padding = new Padding(12, 5, 0, 0) };
        }
        /// <summary>
        /// Any failure to start the path is swallowed with no message.
        /// </summary>
        public static void Abrir(string ruta) { try { System.Diagnostics.Process.Start(ruta); } catch { } }
        /// <summary>
        /// Unlike FormCita.Seleccionar, this compares normalised text, ignores blank values, and
        /// sets the text of editable combos instead of adding an item.
        /// </summary>
        public static void Seleccionar(ComboBox c, string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return;
            foreach (object o in c.Items)
                if (Txt.Norm(o.ToString()) == Txt.Norm(valor)) { c.SelectedItem = o; return; }
            if (c.DropDownStyle == ComboBoxStyle.DropDownList) { c.Items.Add(valor); c.SelectedItem = valor; } else c.Text = valor;
        }
    }
}
