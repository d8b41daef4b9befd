/*
 * Shows the priority-care group as a grid fed from Prioritario.Lista and edits single rows in
 * FormPrioritarioEditar. Refrescar syncs the tables and reloads the cached filas list, while
 * Pintar only refilters that cache by condition and search text. The condition combo and the
 * search box therefore repaint without a reload, but the closed-rows box, whose value Lista takes,
 * reloads. Any editor closed with OK triggers a reload. The editor validates the cédula and the
 * condition, then hands every field to Prioritario.Guardar with unchecked dates as
 * DateTime.MinValue, together with the row's existing record, if any.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Registro del grupo de atención prioritaria: embarazo, lactancia, discapacidad, enfermedad
    /// catastrófica, adulto mayor y crónico. Las filas sugeridas salen de las marcas de la ficha
    /// ocupacional y de la edad, y se confirman con el editor. El periodo de embarazo se calcula
    /// con la FUM (280 días) y el de lactancia desde el parto.
    /// </summary>
    public class FormPrioritario : Form
    {
        DataGridView grid;
        ComboBox cmbCond;
        CheckBox chkCerr;
        TextBox txtBuscar;
        Label lblEstado;
        /// <summary>
        /// Cache of the last successful load; it starts empty, and a failed reload leaves the
        /// previous contents on screen.
        /// </summary>
        List<Prioritario.Fila> filas = new List<Prioritario.Fila>();

        public FormPrioritario()
        {
            Ui.Ventana(this, "Grupo de atención prioritaria", 1260, 720);
            var grupo = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White };
            var bNu = Tema.Btn(grupo, "+ Registrar", 14, 10, 120, Tema.Verde, 34);
            var bEd = Tema.Btn(grupo, "Editar / confirmar", 142, 10, 160, null, 34);
            var bXls = Tema.Btn(grupo, "Exportar", 310, 10, 90, null, 34);
            var bAc = Tema.Btn(grupo, "Actualizar", 408, 10, 100, null, 34);
            var lSg = Tema.Lbl(grupo, "Las filas SUGERIDO salen de las marcas de atención prioritaria de la ficha ocupacional y de la edad (65 años o más). Confírmelas con «Editar / confirmar».", 520, 12, 720, false);
            lSg.Height = 36; lSg.ForeColor = Tema.Gris;
            lSg.Font = Tema.Sub;
            Tema.Lbl(grupo, "Condición:", 14, 58, 72, false);
            // TODAS is prepended as item 0, the no-filter choice that Pintar compares against.
            cmbCond = Tema.Combo(grupo, 88, 56, 220, new[] { (object)"TODAS" }.Concat(Prioritario.Condiciones), true);
            cmbCond.SelectedIndex = 0;
            chkCerr = new CheckBox { Text = "Incluir cerrados", Left = 324, Top = 58, Width = 130 };
            grupo.Controls.Add(chkCerr);
            Tema.Lbl(grupo, "Buscar:", 470, 58, 52, false);
            txtBuscar = Tema.Txt(grupo, 524, 56, 260, false, 24);

            // Column indexes used elsewhere depend on this order: 8 is the next valuation and 10
            // is the state.
            grid = Ui.Grilla(new[] { "Colaborador|17", "Cédula|8", "Edad|4", "Empresa / área|15", "Condición|12", "Detalle|18",
                "Desde|7", "Hasta / FPP|7", "Próx. valoración|8", "Medidas en el puesto|14", "Estado|7" }, false);
            lblEstado = Ui.Estado();
            Controls.Add(grid); Controls.Add(lblEstado);
            Controls.Add(grupo);
            Controls.Add(Ui.Cabecera(this, "Grupo de atención prioritaria (embarazo, lactancia, discapacidad, enfermedad catastrófica, adultos mayores, crónicos)"));

            grid.CellFormatting += delegate (object s, DataGridViewCellFormattingEventArgs e) {
                // Header cells (row -1) and every column but the state are left alone; SUGERIDO
                // shows amber, VIGENTE green, and any other state gray.
                if (e.RowIndex < 0 || e.ColumnIndex != 10) return;
                var v = Convert.ToString(e.Value);
                e.CellStyle.Font = Tema.Negrita;
                e.CellStyle.ForeColor = v == "SUGERIDO" ? Color.FromArgb(156, 87, 0) : (v == "VIGENTE" ? Tema.Verde : Tema.Gris);
            };
            bNu.Click += delegate { Editar(null); };
            bEd.Click += delegate {
                if (grid.SelectedRows.Count == 0) { Tema.Error(this, "Seleccione una fila."); return; }
                // Each painted row carries its Fila in Tag; a null result here would open the
                // editor as a new registration.
                Editar(grid.SelectedRows[0].Tag as Prioritario.Fila);
            };
            grid.CellDoubleClick += delegate (object s, DataGridViewCellEventArgs e) {
                // Double-clicking a header, row -1, does nothing.
                if (e.RowIndex >= 0) Editar(grid.Rows[e.RowIndex].Tag as Prioritario.Fila);
            };
            bXls.Click += delegate { try { Seg.ExportarCsv(grid, "Grupo_prioritario"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            bAc.Click += delegate { Refrescar(); };
            cmbCond.SelectedIndexChanged += delegate { Pintar(); };
            txtBuscar.TextChanged += delegate { Pintar(); };
            chkCerr.CheckedChanged += delegate { Refrescar(); };
            // The first load waits until the window is shown, so the window appears before the
            // wait cursor and the sync.
            Shown += delegate { Refrescar(); };
        }

        void Editar(Prioritario.Fila f)
        {
            // The list is reloaded only when the editor reports OK; a cancelled edit leaves the
            // grid untouched.
            using (var frm = new FormPrioritarioEditar(f))
                if (frm.ShowDialog(this) == DialogResult.OK) Refrescar();
        }

        void Refrescar()
        {
            try
            {
                // The finally block restores the cursor whether or not the load fails.
                Cursor = Cursors.WaitCursor;
                // The three tables are synced before the list is rebuilt. Any failure in the sync,
                // the load or the paint lands in the catch, which turns the status line red and
                // keeps the old rows.
                Db.Sincronizar("GrupoPrioritario", "Fichas", "Nomina");
                filas = Prioritario.Lista(chkCerr.Checked);
                Pintar();
            }
            catch (Exception ex)
            {
                lblEstado.ForeColor = Tema.Rojo;
                lblEstado.Text = "Sin conexión con la base compartida: " + ex.Message;
            }
            finally { Cursor = Cursors.Default; }
        }

        void Pintar()
        {
            var cond = cmbCond.SelectedItem as string;
            var t = Txt.Norm(txtBuscar.Text);
            grid.Rows.Clear();
            // The search text is normalized once; names and areas are normalized before comparing,
            // while the cédula is matched as stored.
            foreach (var x in filas.Where(x => (cond == "TODAS" || x.Condicion == cond) &&
                       (t == "" || x.Cedula.Contains(t) || Txt.Norm(x.Nombre).Contains(t) || Txt.Norm(x.Area).Contains(t))))
            {
                // An age of zero or less is shown blank. Trimming spaces and slashes drops the
                // separator when one side is empty, so an empty company with area X shows just X.
                // Suggested rows have no record of their own, so their measures cell is blank.
                int i = grid.Rows.Add(x.Nombre, x.Cedula, x.Edad > 0 ? x.Edad.ToString() : "",
                    (x.Empresa + " / " + x.Area).Trim(' ', '/'), x.Condicion, x.Detalle,
                    Seg.F(x.Inicio), Seg.F(x.Fin), Seg.F(x.Proxima), x.R != null ? x.R["MEDIDAS"] : "", x.Estado);
                grid.Rows[i].Tag = x;
                // Only VIGENTE rows whose valuation date has already passed get a red valuation
                // cell; state colours come from CellFormatting.
                if (x.Estado == "VIGENTE" && Seg.HayFecha(x.Proxima) && x.Proxima < DateTime.Today)
                    grid.Rows[i].Cells[8].Style.ForeColor = Tema.Rojo;
            }
            lblEstado.ForeColor = Tema.Gris;
            // The counts cover all loaded rows, not just the filtered view. The breakdown skips
            // CERRADO and lists each condition in lower case with its count, in order of first
            // appearance, such as embarazo 3, lactancia 1.
            lblEstado.Text = filas.Count(x => x.Estado == "VIGENTE") + " registrados vigentes  ·  " +
                filas.Count(x => x.Estado == "SUGERIDO") + " sugeridos por confirmar  ·  " +
                string.Join(", ", filas.Where(x => x.Estado != "CERRADO").GroupBy(x => x.Condicion).Select(g => g.Key.ToLowerInvariant() + " " + g.Count()));
        }
    }

    /// <summary>Editor de una fila del grupo prioritario. Para una fila nueva la cédula se busca
    /// en la nómina; para una ya registrada se traen sus fechas, su porcentaje y su carnet.</summary>
    public class FormPrioritarioEditar : Form
    {
        /// <summary>
        /// Builds the editor for a new registration (f null), a suggested row (f without a record)
        /// or a registered row. Only a registered row loads the state, dates, percentage, carnet,
        /// measures and remarks from its record.
        /// </summary>
        public FormPrioritarioEditar(Prioritario.Fila f)
        {
            var reg = f != null ? f.R : null;                 // registro propio (puede ser null si es sugerido)
            Tema.Form(this, reg == null ? "Registrar en grupo prioritario" : "Grupo prioritario - " + f.Nombre, 680, 560);

            Tema.Lbl(this, "Cédula:", 16, 18, 120, true);
            var tC = Tema.Txt(this, 140, 16, 150, false, 24);
            var bBus = Tema.Btn(this, "Buscar por nombre...", 300, 14, 170, null, 28);
            var lN = Tema.Lbl(this, "", 16, 50, 640, false); lN.Font = Tema.Negrita; lN.ForeColor = Tema.Azul;

            Tema.Lbl(this, "Condición:", 16, 84, 120, true);
            var cC = Tema.Combo(this, 140, 82, 260, Prioritario.Condiciones, true);
            Tema.Lbl(this, "Estado:", 420, 84, 60, true);
            // New rows default to VIGENTE, so cE always has a selection when saving.
            var cE = Tema.Combo(this, 484, 82, 170, new object[] { "VIGENTE", "CERRADO" }, true); cE.SelectedIndex = 0;

            Tema.Lbl(this, "Detalle:", 16, 120, 120, true);
            var tD = Tema.Txt(this, 140, 118, 514, false, 24);

            var lI = Tema.Lbl(this, "Desde:", 16, 156, 120, true);
            // An unchecked date box means no date; on save it is sent as DateTime.MinValue.
            var dI = new DateTimePicker { Left = 140, Top = 154, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false }; Controls.Add(dI);
            var lF = Tema.Lbl(this, "Hasta:", 290, 156, 150, true);
            var dF = new DateTimePicker { Left = 444, Top = 154, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false }; Controls.Add(dF);
            var lAy = Tema.Lbl(this, "", 140, 182, 514, false); lAy.ForeColor = Tema.Gris;
            lAy.Font = Tema.Sub;

            Tema.Lbl(this, "% discapacidad:", 16, 210, 120, true);
            var tP = Tema.Txt(this, 140, 208, 80, false, 24);
            Tema.Lbl(this, "N° carnet:", 240, 210, 80, true);
            var tK = Tema.Txt(this, 324, 208, 150, false, 24);

            Tema.Lbl(this, "Próxima valoración:", 16, 246, 130, true);
            var dV = new DateTimePicker { Left = 150, Top = 244, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false }; Controls.Add(dV);
            Tema.Lbl(this, "Medidas o adaptaciones en el puesto:", 16, 282, 400, true);
            var tM = Tema.Txt(this, 16, 306, 638, true, 70);
            Tema.Lbl(this, "Observaciones:", 16, 386, 400, true);
            var tO = Tema.Txt(this, 16, 410, 638, true, 60);

            var bOk = Tema.Btn(this, "Guardar", 544, 512, 110, Tema.Verde, 30);
            var bCan = Tema.Btn(this, "Cancelar", 424, 512, 110, null, 30);

            // ayuda contextual según la condición elegida
            Action poneAyuda = () => {
                // Any condition other than EMBARAZO and LACTANCIA, or none at all, gets the
                // generic labels and no hint.
                var c = Convert.ToString(cC.SelectedItem);
                lI.Text = c == "EMBARAZO" ? "FUM:" : (c == "LACTANCIA" ? "Fecha del parto:" : "Desde:");
                lF.Text = c == "EMBARAZO" ? "Fecha prob. de parto:" : (c == "LACTANCIA" ? "Fin de la lactancia:" : "Hasta:");
                lAy.Text = c == "EMBARAZO" ? "La fecha probable de parto se calcula sola: FUM + 280 días." :
                           (c == "LACTANCIA" ? "El período de lactancia se calcula a 12 meses desde el parto." :
                            (c == "DISCAPACIDAD" ? "Registre el porcentaje y el carnet." : ""));
            };
            cC.SelectedIndexChanged += delegate { poneAyuda(); };
            dI.ValueChanged += delegate {       // calcula la fecha final cuando es predecible
                if (!dI.Checked) return;
                var c = Convert.ToString(cC.SelectedItem);
                // The due date is the FUM plus 280 days, that is 40 weeks. Lactation ends 12
                // months after the birth on the same day of the month, with AddMonths falling back
                // to the month's last day when that day does not exist. Either result overwrites
                // whatever Hasta held, and changing the condition later does not recompute it.
                if (c == "EMBARAZO") { dF.Value = dI.Value.AddDays(280); dF.Checked = true; }
                if (c == "LACTANCIA") { dF.Value = dI.Value.AddMonths(12); dF.Checked = true; }
            };

            Paciente pac = null;
            tC.TextChanged += delegate {
                // Uses the same 10-character rule as the manual case form; the label also shows
                // the age.
                var c = tC.Text.Trim(); pac = c.Length == 10 ? Srv.Paciente(c) : null;
                lN.Text = pac != null ? pac.Nombre + "  ·  " + pac.Edad + " años  ·  " + pac.Area + "  ·  " + pac.Empresa
                    : (c.Length == 10 ? "No está en la nómina" : "");
            };
            bBus.Click += delegate {
                using (var fb = new FormBuscar(""))
                    if (fb.ShowDialog(this) == DialogResult.OK) tC.Text = fb.CedulaElegida;
            };

            if (f != null)
            {
                // Setting the box runs the lookup above, so pac is set when the cédula is on the
                // payroll. Registered rows lock the cédula and the search; suggested rows keep
                // them editable.
                tC.Text = f.Cedula; tC.ReadOnly = reg != null; bBus.Enabled = reg == null;
                Ui.Seleccionar(cC, f.Condicion); tD.Text = f.Detalle;
                if (reg != null)
                {
                    Ui.Seleccionar(cE, reg["ESTADO"]);
                    // Each date is loaded only when HayFecha accepts it, leaving the box unchecked
                    // otherwise. The value is set before Checked, and the stored end date is
                    // loaded after the start date, so the start date's handler cannot leave a
                    // computed Hasta in place of the saved one.
                    if (Seg.HayFecha(reg.Fecha("FECHA_INICIO"))) { dI.Value = reg.Fecha("FECHA_INICIO"); dI.Checked = true; }
                    if (Seg.HayFecha(reg.Fecha("FECHA_FIN"))) { dF.Value = reg.Fecha("FECHA_FIN"); dF.Checked = true; }
                    if (Seg.HayFecha(reg.Fecha("PROXIMA_VALORACION"))) { dV.Value = reg.Fecha("PROXIMA_VALORACION"); dV.Checked = true; }
                    tP.Text = reg["PORCENTAJE"]; tK.Text = reg["CARNET"]; tM.Text = reg["MEDIDAS"]; tO.Text = reg["OBSERVACIONES"];
                }
            }
            // Called once after loading so the labels match the preselected condition, or show the
            // generic text when there is none.
            poneAyuda();

            bOk.Click += delegate {
                // When the box lookup found nobody, an existing row still passes if the box still
                // holds its own cédula and that cédula is on the payroll.
                if (pac == null) { if (f == null || tC.Text.Trim() != (f.Cedula ?? "").Trim() || Srv.Paciente(f.Cedula) == null) { Tema.Error(this, "Ingrese una cédula de la nómina."); return; } }
                if (cC.SelectedItem == null) { Tema.Error(this, "Elija la condición."); return; }
                // A failed save shows the message and keeps the dialog open for another try.
                try
                {
                    // Detail and measures are stored in upper case, remarks as typed. The
                    // percentage and carnet are only trimmed, not checked as numbers. The existing
                    // record is passed along, null for new and suggested rows, and the origin is
                    // kept from the row or set to MANUAL for a new one.
                    Prioritario.Guardar(reg, tC.Text.Trim(), cC.SelectedItem.ToString(),
                        tD.Text.Trim().ToUpperInvariant(), dI.Checked ? dI.Value : DateTime.MinValue,
                        dF.Checked ? dF.Value : DateTime.MinValue, tP.Text.Trim(), tK.Text.Trim(),
                        tM.Text.Trim().ToUpperInvariant(), dV.Checked ? dV.Value : DateTime.MinValue,
                        cE.SelectedItem.ToString(), tO.Text.Trim(), f != null ? f.Origen : "MANUAL");
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
            };
            bCan.Click += delegate { Close(); };
        }
    }
}
