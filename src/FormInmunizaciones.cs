using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Inmunizaciones: vigilancia del MDT (indicador 12) y apoyo de Seguridad y Salud en el Trabajo.
    ///
    /// Dos entidades: CAMPAÑAS planificadas (vacuna, dosis, empresa, periodo,
    /// meta, estado) y DOSIS APLICADAS por trabajador (fecha, lote, próxima dosis,
    /// área). El porcentaje de cobertura del indicador MDT se calcula
    /// como dosis aplicadas / dosis planificadas del año y empresa.
    /// </summary>

    public class FormInmunizaciones : Form
    {
        /// <summary>
        /// gD lists applied doses and gC lists campaigns, and each grid row keeps its Registro in
        /// Tag so Editar, Eliminar and the double-click handlers can get the record back from the
        /// selected row.
        /// </summary>
        private DataGridView gD, gC;
        private ComboBox cAnio, cEmp, cVac;
        private TextBox tB;
        private Label lbl;

        /// <summary>
        /// The constructor builds the filter bar, both tabs and the status line, then wires every
        /// filter change to Pintar; anio and empresa only preselect filters, and a null empresa
        /// falls back to TODAS.
        /// </summary>
        public FormInmunizaciones(int anio, string empresa)
        {
            Ui.Ventana(this, "Inmunizaciones", 1220, 720);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White,
                Padding = new Padding(6, 6, 6, 4) };
            Func<string, Label> L = t => new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            Func<int, ComboBox> C = wd => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = wd, Margin = new Padding(2, 7, 8, 2) };

            cAnio = C(70);
            // The year list runs from next year down to five years back, so in 2025 the items are
            // 2026 through 2020.
            for (int a = DateTime.Today.Year + 1; a >= DateTime.Today.Year - 5; a--) cAnio.Items.Add(a.ToString());
            Ui.Seleccionar(cAnio, anio.ToString());

            cEmp = C(220); cEmp.Items.Add("TODAS");
            foreach (string e in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != "")) cEmp.Items.Add(e);
            Ui.Seleccionar(cEmp, empresa ?? "TODAS");
            // If the company passed in is not in the list, the first item, TODAS, is selected so
            // the filter is never left empty.
            if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;

            cVac = C(190); cVac.Items.Add("TODAS"); cVac.Items.AddRange(Inmunizaciones.Vacunas); cVac.SelectedIndex = 0;
            tB = new TextBox { Width = 150, Margin = new Padding(2, 7, 8, 2) };

            var bAct = Tema.Btn(this, "+ Registrar dosis", 0, 0, 150, Tema.Verde, 32);
            var bLot = Tema.Btn(this, "+ Dosis en lote (lista)", 0, 0, 180, Tema.Verde, 32);
            var bCan = Tema.Btn(this, "+ Campaña", 0, 0, 110, Tema.Azul, 32);
            var bEd = Tema.Btn(this, "Editar", 0, 0, 80, null, 32);
            var bEl = Tema.Btn(this, "Eliminar", 0, 0, 90, null, 32);
            var bEx = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            bar.Controls.AddRange(new Control[] { L("Año:"), cAnio, L("Empresa:"), cEmp, L("Vacuna:"), cVac,
                L("Buscar:"), tB, bAct, bLot, bCan, bEd, bEl, bEx });
            foreach (var b in new[] { bAct, bLot, bCan, bEd, bEl, bEx }) b.Margin = new Padding(3, 4, 3, 4);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var pDosis = new TabPage("Dosis aplicadas") { BackColor = Color.White };
            var pCamp = new TabPage("Campañas (planificación)") { BackColor = Color.White };
            tabs.TabPages.Add(pDosis);
            tabs.TabPages.Add(pCamp);
            gD = Ui.Grilla(new[] { "Fecha|8", "Cédula|9", "Colaborador|22", "Empresa|12", "Área|12", "Vacuna|14",
                "Dosis|8", "Lote|8", "Campaña|14", "Próxima dosis|8", "Registró|5" }, false);
            gC = Ui.Grilla(new[] { "Campaña|20", "Vacuna|14", "Dosis|8", "Empresa|14", "Desde|8", "Hasta|8",
                "Meta (dosis)|8", "Aplicadas|8", "Cobertura|8", "Estado|9" }, false);
            pDosis.Controls.Add(gD); pCamp.Controls.Add(gC);

            lbl = Ui.Estado();
            // The order of these additions matters: docking is laid out from the last added
            // control backwards, so the header and the bar claim the top edge first and the tabs,
            // added first, fill whatever space is left.
            Controls.Add(tabs);
            Controls.Add(lbl);
            Controls.Add(bar);
            Controls.Add(Ui.Cabecera(this, "Inmunizaciones: dosis aplicadas por trabajador y campañas planificadas " +
                "(indicador 12 de vigilancia del MDT)"));

            // Any change to year, company, vaccine or search text repaints both grids from the
            // in-memory tables.
            foreach (var c in new[] { cAnio, cEmp, cVac }) c.SelectedIndexChanged += (s, e) => Pintar();
            tB.TextChanged += (s, e) => Pintar();
            bAct.Click += (s, e) =>
            {
                // The row selected in the campaign grid is passed even while the dose tab is
                // active, so a new dose can start linked to that campaign.
                using (var f = new FormDosis(null, CampanaSel()))
                    if (f.ShowDialog(this) == DialogResult.OK) Pintar();
            };
            bLot.Click += (s, e) => Lote();
            bCan.Click += (s, e) =>
            {
                using (var f = new FormCampana(null, Anio(), cEmp.Text))
                    if (f.ShowDialog(this) == DialogResult.OK) { tabs.SelectedIndex = 1; Pintar(); }
            };
            // The active tab index picks the grid: 0 edits doses, 1 edits campaigns.
            bEd.Click += (s, e) => Editar(tabs.SelectedIndex);
            gD.CellDoubleClick += (s, e) => Editar(0);
            gC.CellDoubleClick += (s, e) => Editar(1);
            bEl.Click += (s, e) =>
            {
                var g = tabs.SelectedIndex == 0 ? gD : gC;
                Registro rg = g.CurrentRow != null ? g.CurrentRow.Tag as Registro : null;
                if (rg == null) return;
                // A campaign that already has doses linked is not deleted, because the counts in
                // the Aplicadas column depend on that link.
                if (tabs.SelectedIndex == 1 && Inmunizaciones.DosisDeCampana(rg).Count > 0)
                {
                    Tema.Error(this, "La campaña tiene dosis registradas: no se puede eliminar. Puede marcarla CANCELADA o CERRADA.");
                    return;
                }
                if (!Tema.Pregunta(this, "¿Eliminar el registro seleccionado?")) return;
                // Passing true to Db.Guardar is the removal path here; FormDosis.Guardar uses the
                // same call to drop a dose before writing it again.
                try { Db.Guardar(rg, true); Pintar(); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bEx.Click += (s, e) =>
            {
                // Only the grid on the active tab is exported, with the selected year in the file
                // name.
                try { Seg.ExportarCsv(tabs.SelectedIndex == 0 ? gD : gC, "Inmunizaciones_" + cAnio.Text); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            // Sincronizar runs once the window is shown and before the first paint; if it fails,
            // the error is reported but Pintar still fills the grids from whatever data is already
            // loaded.
            Shown += (s, e) => { try { Inmunizaciones.Sincronizar(); } catch (Exception ex) { Tema.Error(this, ex.Message); } Pintar(); };
        }

        /// <summary>
        /// Non-numeric year text falls back to the current year, so callers always get a usable
        /// year.
        /// </summary>
        private int Anio() { int a; return int.TryParse(cAnio.Text, out a) ? a : DateTime.Today.Year; }

        /// <summary>
        /// Returns null when no campaign row is selected, and the dose forms then start without a
        /// campaign.
        /// </summary>
        private Registro CampanaSel() { return gC.CurrentRow != null ? gC.CurrentRow.Tag as Registro : null; }

        private void Editar(int tab)
        {
            var g = tab == 0 ? gD : gC;
            Registro reg = g.CurrentRow != null ? g.CurrentRow.Tag as Registro : null;
            if (reg == null) return;
            // Dose edits open FormDosis with no preset campaign, because the record carries its
            // own, while campaign edits receive the current year and company filters.
            Form f = tab == 0 ? (Form)new FormDosis(reg, null) : new FormCampana(reg, Anio(), cEmp.Text);
            using (f) if (f.ShowDialog(this) == DialogResult.OK) Pintar();
        }

        private void Lote()
        {
            // The lot form starts with the selected campaign, if there is one, and the current
            // year and company.
            var camp = CampanaSel();
            using (var f = new FormDosisLote(camp, Anio(), cEmp.Text))
                if (f.ShowDialog(this) == DialogResult.OK) Pintar();
        }

        private void Pintar()
        {
            int anio = Anio();
            string emp = cEmp.Text, vac = cVac.Text, b = Txt.Norm(tB.Text);
            // Campaign keys are mapped to names so each dose row can show the campaign name and
            // not its key.
            var campN = Inmunizaciones.TC.Filas.Values.ToDictionary(c => c.Clave, c => c["NOMBRE"]);
            gD.Rows.Clear();
            // Doses are shown newest first, and doses on the same date are sorted by collaborator
            // name.
            foreach (var r in Inmunizaciones.DosisDe(anio, emp).Where(d => vac == "TODAS" || d["VACUNA"] == vac)
                .OrderByDescending(d => d.Fecha("FECHA")).ThenBy(d => d["COLABORADOR"]))
            {
                // The search text and the joined cédula, name, lot and area are both normalized,
                // then matched as a substring; empty search text keeps every row.
                if (b != "" && !Txt.Norm(r["CEDULA"] + " " + r["COLABORADOR"] + " " + r["LOTE"] + " " + r["AREA"]).Contains(b)) continue;
                string camp;
                // An empty or unknown campaign key leaves camp null, which becomes a blank cell.
                campN.TryGetValue(r["CAMPANA"], out camp);
                int i = gD.Rows.Add(Seg.F(r.Fecha("FECHA")), r["CEDULA"], r["COLABORADOR"], r["EMPRESA"], r["AREA"],
                    r["VACUNA"], r["DOSIS"], r["LOTE"], camp ?? "", Seg.F(r.Fecha("PROXIMA_DOSIS")), r["REGISTRADO_POR"]);
                gD.Rows[i].Tag = r;
            }
            gC.Rows.Clear();
            foreach (var c in Inmunizaciones.CampanasDe(anio, emp).Where(c => vac == "TODAS" || c["VACUNA"] == vac)
                .OrderBy(c => c.Fecha("FECHA_INICIO")))
            {
                // Applied counts every dose linked to the campaign, so the vaccine and search
                // filters do not change it.
                int aplicadas = Inmunizaciones.DosisDeCampana(c).Count;
                double meta = c.Num("META");
                // A campaign with an empty company is shown as TODAS.
                int i = gC.Rows.Add(c["NOMBRE"], c["VACUNA"], c["DOSIS"], c["EMPRESA"] == "" ? "TODAS" : c["EMPRESA"],
                    Seg.F(c.Fecha("FECHA_INICIO")), Seg.F(c.Fecha("FECHA_FIN")),
                    meta > 0 ? meta.ToString("0") : "", aplicadas, Pat.Pct(aplicadas, meta), c["ESTADO"]);
                gC.Rows[i].Tag = c;
                // Column 8 is Cobertura, and it turns red only for a closed campaign that fell
                // short of its goal; for example, goal 50, 42 applied and state CERRADA.
                if (meta > 0 && aplicadas < meta && c["ESTADO"] == "CERRADA") gC.Rows[i].Cells[8].Style.ForeColor = Tema.Rojo;
            }
            // The MDT indicator is computed for the year and company only, so it ignores the
            // vaccine and search filters, while the two row counts reflect them.
            var ind = Inmunizaciones.Indicador(anio, emp);
            lbl.Text = gD.Rows.Count + " dosis · " + gC.Rows.Count + " campaña(s) · indicador MDT 12: " +
                ind.Aplicadas + " aplicadas / " + ind.Planificadas + " planificadas (" + Pat.Pct(ind.Aplicadas, ind.Planificadas) + ")";
        }
    }

    public class FormDosis : Form
    {
        /// <summary>
        /// Holds the dose being edited, or null when the dialog registers a new one.
        /// </summary>
        private Registro r;
        private TextBox tC, tLote, tObs;
        private Label lN;
        private ComboBox cVac, cDos, cCamp;
        private DateTimePicker dF, dP;

        public FormDosis(Registro reg, Registro campana)
        {
            r = reg;
            Tema.Form(this, reg == null ? "Registrar dosis aplicada" : "Dosis aplicada", 620, 400);
            Tema.Lbl(this, "Cédula:", 16, 18, 110, true);
            tC = Tema.Txt(this, 130, 16, 140, false, 24);
            var bB = Tema.Btn(this, "Buscar...", 280, 14, 90, null, 30);
            lN = Tema.Lbl(this, "", 380, 18, 220, false); lN.ForeColor = Tema.Azul;

            Tema.Lbl(this, "Campaña:", 16, 56, 110, true);
            cCamp = Tema.Combo(this, 130, 54, 470, new object[] { "(sin campaña)" }, true);
            // Closed campaigns are left out of the list, except the one an edited dose already
            // belongs to so that link can still be selected; the newest start dates come first.
            var camps = Inmunizaciones.TC.Filas.Values.Where(c => c["ESTADO"] != "CERRADA" ||
                (reg != null && reg["CAMPANA"] == c.Clave)).OrderByDescending(c => c.Fecha("FECHA_INICIO")).ToList();
            foreach (var c in camps) cCamp.Items.Add(new Item(c));

            Tema.Lbl(this, "Vacuna:", 16, 94, 110, true);
            cVac = Tema.Combo(this, 130, 92, 260, Inmunizaciones.Vacunas, false);
            Tema.Lbl(this, "Dosis:", 400, 94, 60, true);
            cDos = Tema.Combo(this, 460, 92, 140, Inmunizaciones.NumDosis, false);

            Tema.Lbl(this, "Fecha:", 16, 132, 110, true);
            dF = new DateTimePicker { Left = 130, Top = 130, Width = 130, Format = DateTimePickerFormat.Short };
            Controls.Add(dF);
            Tema.Lbl(this, "Lote:", 280, 132, 50, true);
            tLote = Tema.Txt(this, 330, 130, 270, false, 24);

            Tema.Lbl(this, "Próxima dosis:", 16, 170, 110, true);
            dP = new DateTimePicker { Left = 130, Top = 168, Width = 130, Format = DateTimePickerFormat.Short,
                ShowCheckBox = true, Checked = false };
            Controls.Add(dP);

            Tema.Lbl(this, "Observaciones:", 16, 208, 200, true);
            tObs = Tema.Txt(this, 16, 232, 584, true, 90);
            var bG = Tema.Btn(this, "Guardar", 490, 344, 110, Tema.Verde, 34);
            var bC = Tema.Btn(this, "Cancelar", 370, 344, 110, null, 34);
            bC.Click += (s, e) => Close();
            bG.Click += (s, e) => Guardar();
            bB.Click += (s, e) => { using (var f = new FormBuscar("")) if (f.ShowDialog(this) == DialogResult.OK) tC.Text = f.CedulaElegida; };
            // The payroll lookup runs on every keystroke, and the name label stays blank until the
            // cédula matches a person.
            tC.TextChanged += (s, e) => { var p = Srv.Paciente(tC.Text); lN.Text = p != null ? p.Nombre : ""; };
            // Choosing a campaign copies its vaccine and dose into the combos; the "(sin campaña)"
            // entry is a plain string, not an Item, so it leaves them as they are.
            cCamp.SelectedIndexChanged += (s, e) =>
            {
                var it = cCamp.SelectedItem as Item;
                if (it != null) { cVac.Text = it.R["VACUNA"]; cDos.Text = it.R["DOSIS"]; }
            };

            if (reg != null)
            {
                tC.Text = reg["CEDULA"];
                cVac.Text = reg["VACUNA"];
                cDos.Text = reg["DOSIS"];
                // A stored dose with no date opens with today's date.
                dF.Value = Seg.HayFecha(reg.Fecha("FECHA")) ? reg.Fecha("FECHA") : DateTime.Today;
                tLote.Text = reg["LOTE"];
                tObs.Text = reg["OBSERVACIONES"];
                // The next-dose picker stays unchecked unless the record has a date, and an
                // unchecked picker is saved as DateTime.MinValue.
                if (Seg.HayFecha(reg.Fecha("PROXIMA_DOSIS"))) { dP.Value = reg.Fecha("PROXIMA_DOSIS"); dP.Checked = true; }
                // Selecting the stored campaign raises SelectedIndexChanged, which replaces the
                // vaccine and dose just loaded with that campaign's values.
                foreach (var it in cCamp.Items.OfType<Item>()) if (it.R.Clave == reg["CAMPANA"]) cCamp.SelectedItem = it;
                if (cCamp.SelectedIndex < 0) cCamp.SelectedIndex = 0;
            }
            else
            {
                cCamp.SelectedIndex = 0;
                // The preset campaign is selected only if it appears in the list; a closed
                // campaign is not there, so "(sin campaña)" stays.
                if (campana != null) foreach (var it in cCamp.Items.OfType<Item>())
                    if (it.R.Clave == campana.Clave) cCamp.SelectedItem = it;
            }
        }

        private void Guardar()
        {
            // The cédula must resolve to a payroll person before anything is written.
            if (Srv.Paciente(tC.Text) == null) { Tema.Error(this, "La cédula no está en la nómina."); return; }
            if (cVac.Text.Trim() == "" || cDos.Text.Trim() == "") { Tema.Error(this, "Escriba la vacuna y la dosis."); return; }
            try
            {
                // Syncing first lets TD hold the latest stored rows before the previous version of
                // an edited dose is looked up.
                Inmunizaciones.Sincronizar();
                var it = cCamp.SelectedItem as Item;
                Registro previo = null;
                if (r != null)
                {
                    // An edit uses the stored copy of the record when TD has it, and otherwise the
                    // record the form was opened with.
                    Registro actual; previo = Inmunizaciones.TD.Filas.TryGetValue(r.Clave, out actual) ? actual : r;
                    // An edit is saved as a removal of the old dose followed by a fresh Registrar
                    // with the form's values.
                    Db.Guardar(previo.Copia(), true);
                }
                try
                {
                    // Vaccine and dose are trimmed and upper-cased with invariant rules, and the
                    // campaign key is empty when no campaign is chosen.
                    Inmunizaciones.Registrar(tC.Text, cVac.Text.Trim().ToUpperInvariant(), cDos.Text.Trim().ToUpperInvariant(),
                        dF.Value.Date, tLote.Text.Trim(), it != null ? it.R.Clave : "",
                        dP.Checked ? dP.Value.Date : DateTime.MinValue, tObs.Text.Trim());
                }
                catch
                {
                    // If Registrar throws, the removed dose is written back before rethrowing, so
                    // a failed edit does not lose the record; the outer catch reports the error
                    // and leaves the dialog open.
                    if (previo != null) Db.Guardar(previo.Copia(), false);
                    throw;
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }

        /// <summary>
        /// Wraps a campaign Registro so the combo can show readable text and still give back the
        /// record.
        /// </summary>
        private class Item
        {
            public Registro R;
            public Item(Registro r) { R = r; }
            /// <summary>
            /// The year is cast to int, so a stored 2025.0 is shown as "(2025)".
            /// </summary>
            public override string ToString() { return R["NOMBRE"] + " · " + R["VACUNA"] + " (" + (int)R.Num("AÑO") + ")"; }
        }
    }
}
