/*
 * Builds a data-entry dialog from Campo descriptions, shows each one as a labelled control, and
 * turns the entries back into values on Guardar. The constructor sizes the form from the field
 * counts and calls Crear for each field, which fills the control from the Registro or from the
 * field's default. Controls are kept by column in ctl. Aceptar converts and checks every field,
 * runs Validar, and only then closes with OK, after which Volcar can copy Valores into a record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Formulario genérico de campos: en dos columnas los normales, y al final, a todo
    /// lo ancho, los campos M (de varios renglones) — así una descripción larga puede
    /// escribirse completa sin perderse bajo un renglón de 24 puntos. Las fechas son
    /// calendario, no se escriben.
    /// </summary>
    public class Campo
    {
        /// <summary>
        /// Key for ctl, Valores and the record; if two fields share a key, the later control
        /// replaces the earlier one in ctl.
        /// </summary>
        public string Col;
        public string Etiqueta;
        /// <summary>T, C (combo cerrado), CE (combo editable), N (número), F (fecha), S (sí/no), M (varios renglones)</summary>
        public string Tipo = "T";
        public object[] Opciones;
        public bool Obligatorio;
        public string Defecto;
        public bool Mayus = true;
        public Campo(string col, string etq, string tipo = "T", object[] opciones = null, bool obligatorio = false)
        { Col = col; Etiqueta = etq; Tipo = tipo; Opciones = opciones; Obligatorio = obligatorio; }
    }

    public class FormCampos : Form
    {
        private readonly List<Campo> campos;
        private readonly Dictionary<string, Control> ctl = new Dictionary<string, Control>();
        /// <summary>
        /// Cleared at each save attempt, so after a failed check it holds only the fields read
        /// before the failure.
        /// </summary>
        public Dictionary<string, object> Valores = new Dictionary<string, object>();
        /// <summary>
        /// Runs only after every field passes; a non-empty returned message is shown and keeps the
        /// form open.
        /// </summary>
        public Func<Dictionary<string, object>, string> Validar;

        public FormCampos(string titulo, List<Campo> campos, Registro r, int columnas = 2)
        {
            this.campos = campos;
            const int ancho = 380, ox = 16, gap = 14;
            var anchos = campos.Where(c => c.Tipo == "M").ToList();               // los de varios renglones van al final, a lo ancho
            var normales = campos.Where(c => c.Tipo != "M").ToList();
            // Ceiling division: 5 normal fields in 2 columns give (5 + 1) / 2 = 3 rows.
            int filas = (normales.Count + columnas - 1) / columnas;
            // Three rows and one M field give 14 + 162 + 96 + 60 = 332 pixels.
            int alto = 14 + filas * 54 + anchos.Count * 96 + 60;
            Tema.Form(this, titulo, ox * 2 + ancho * columnas, alto);

            for (int i = 0; i < normales.Count; i++)
            {
                var c = normales[i];
                int col = i % columnas, fila = i / columnas;
                int x = ox + col * ancho, y = gap + fila * 54;
                Tema.Lbl(this, c.Etiqueta + (c.Obligatorio ? " *" : ""), x, y, ancho - 20, false);
                ctl[c.Col] = Crear(c, x, y + 22, ancho - 20, r);
            }
            int extra = gap + filas * 54;
            foreach (var c in anchos)
            {
                Tema.Lbl(this, c.Etiqueta, ox, extra, 600, false);
                ctl[c.Col] = Crear(c, ox, extra + 22, ancho * columnas - 20, r);
                extra += 96;
            }
            var ok = Tema.Btn(this, "Guardar", ClientSize.Width - ox - 140, alto - 46, 140, Tema.Verde, 34);
            var can = Tema.Btn(this, "Cancelar", ClientSize.Width - ox - 140 - 120, alto - 46, 110, null, 34);
            ok.Click += delegate { Aceptar(); };
            can.Click += delegate { Close(); };
            // With no accept button, Enter does not save; Escape still closes the form through
            // Cancelar.
            AcceptButton = null;
            CancelButton = can;
        }

        private Control Crear(Campo c, int x, int y, int w, Registro r)
        {
            string v = r == null ? c.Defecto ?? "" : r[c.Col];
            switch (c.Tipo)
            {
                case "C":
                    var co = Tema.Combo(this, x, y, w, c.Opciones ?? new object[0], true);
                    // An empty value leaves a closed combo unselected unless the field is
                    // required, in which case the first option is preselected.
                    if (v != "") Ui.Seleccionar(co, v);
                    else if (co.Items.Count > 0 && c.Obligatorio) co.SelectedIndex = 0;
                    return co;
                case "CE":
                    var ce = Tema.Combo(this, x, y, w, c.Opciones ?? new object[0], false);
                    if (v != "") Ui.Seleccionar(ce, v);
                    ce.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                    ce.AutoCompleteSource = AutoCompleteSource.ListItems;
                    return ce;
                case "S":
                    var sn = Tema.Combo(this, x, y, 90, new object[] { "SI", "NO" }, true);
                    sn.SelectedItem = v != "" ? (Farmacia.Si(v) ? "SI" : "NO") : (c.Defecto ?? "NO");
                    return sn;
                case "F":
                    var dt = new DateTimePicker { Left = x, Top = y, Width = 150, Format = DateTimePickerFormat.Short, ShowCheckBox = !c.Obligatorio };
                    var f = r == null ? DateTime.MinValue : r.Fecha(c.Col);
                    if (Seg.HayFecha(f)) { dt.Value = f; dt.Checked = true; }
                    else { dt.Value = DateTime.Today; if (dt.ShowCheckBox) dt.Checked = false; }
                    Controls.Add(dt);
                    return dt;
                case "M":
                    var mtxt = Tema.Txt(this, x, y, w, true, 66);
                    // CRLF is collapsed to LF first so that existing pairs are not doubled: both
                    // a\r\nb and a\nb end up as a\r\nb.
                    mtxt.Text = v.Replace("\r\n", "\n").Replace("\n", "\r\n");   // MULTILINE sin CRLF no ajusta el renglón
                    return mtxt;
                default:
                    var t = Tema.Txt(this, x, y, c.Tipo == "N" ? 150 : w, false, 24);
                    // Stored numbers lose their trailing zeros, so 2.50 shows as 2.5.
                    t.Text = c.Tipo == "N" && r != null && r[c.Col] != "" ? r.Num(c.Col).ToString("0.####") : v;
                    if (c.Tipo == "T" && c.Mayus) t.CharacterCasing = CharacterCasing.Upper;
                    return t;
            }
        }

        /// <summary>Vuelve fijo un campo (por ejemplo el código al modificar).</summary>
        public void Bloquear(string col) { Control c; if (ctl.TryGetValue(col, out c)) c.Enabled = false; }
        /// <summary>
        /// Returns null for a column that has no control.
        /// </summary>
        public Control Ctl(string col) { Control c; return ctl.TryGetValue(col, out c) ? c : null; }

        private void Aceptar()
        {
            Valores.Clear();
            foreach (var c in campos)
            {
                var control = ctl[c.Col];
                object val;
                if (control is DateTimePicker)
                {
                    var dt = (DateTimePicker)control;
                    val = !dt.ShowCheckBox || dt.Checked ? (object)dt.Value.Date : null;
                }
                else if (control is ComboBox)
                {
                    var cb = (ComboBox)control;
                    // Closed lists give the selected item, or empty text when nothing is selected;
                    // editable ones give the trimmed typed text.
                    val = cb.DropDownStyle == ComboBoxStyle.DropDownList ? Convert.ToString(cb.SelectedItem) : cb.Text.Trim();
                }
                else if (c.Tipo == "N")
                {
                    string t = control.Text.Trim();
                    val = t == "" ? null : (object)Farmacia.Num(t);
                    // A zero result is accepted only for text made of zeros, dots and commas, such
                    // as 0,00; any other text that yields zero stops the save.
                    if (t != "" && Farmacia.Num(t) == 0 && t.Trim('0', '.', ',') != "") { Tema.Error(this, c.Etiqueta + ": número no válido."); control.Focus(); return; }
                }
                else val = control.Text.Trim();

                // A required field fails on null or empty text, which also covers an unselected
                // closed combo.
                if (c.Obligatorio && (val == null || Convert.ToString(val) == "")) { Tema.Error(this, "Complete: " + c.Etiqueta); control.Focus(); return; }
                Valores[c.Col] = val;
            }
            if (Validar != null)
            {
                string msg = Validar(Valores);
                if (!String.IsNullOrEmpty(msg)) { Tema.Error(this, msg); return; }
            }
            DialogResult = DialogResult.OK; Close();
        }

        public void Volcar(Registro r)
        {
            // Copies every collected value, nulls included; Valores is complete only after an OK
            // result.
            foreach (var kv in Valores) r.Set(kv.Key, kv.Value);
        }
    }
}
