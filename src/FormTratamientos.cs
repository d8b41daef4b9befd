/*
 * Lists drug-use cases referred to treatment, filtered by company and status, with actions to
 * create a case, manage one, log a monitoring note and export the grid to CSV. On first display it
 * syncs the records and creates cases from referred positive tests, then Pintar fills the grid.
 * Each action that changes data ends with Pintar, which rebuilds every row from RegistrosMdt.Casos
 * and stores each Registro in its row's Tag so Sel can read it back.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Casos de consumo derivados y su tratamiento, monitoreo y reinserción (programa de drogas).
    // Los casos se crean solos al marcar "Derivado" en una prueba positiva.
    public class FormTratamientos : Form
    {
        private DataGridView g;
        private ComboBox cEmp, cEst;
        private Label lbl;

        public FormTratamientos(string empresa)
        {
            Ui.Ventana(this, "Seguimiento de casos de consumo", 1200, 660);
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4) };
            Func<string, Label> div = t => new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            cEmp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Margin = new Padding(2, 7, 8, 2) };
            cEmp.Items.Add("TODAS");
            foreach (string x in Cat.Empresas.Select(q => Cat.G(q, 0)).Where(q => q != "")) cEmp.Items.Add(x);
            // A null company selects "TODAS"; an unknown name leaves no selection and the next
            // line falls back to "TODAS".
            Ui.Seleccionar(cEmp, empresa ?? "TODAS");
            if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;
            cEst = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Margin = new Padding(2, 7, 8, 2) };
            cEst.Items.Add("TODOS");
            cEst.Items.Add("ABIERTOS");
            cEst.Items.AddRange(RegistrosMdt.EstadosTrat);
            // Index 1 is "ABIERTOS", so only open cases are shown at first.
            cEst.SelectedIndex = 1;
            Button bNu = Tema.Btn(this, "+ Caso", 0, 0, 90, Tema.Verde, 32);
            Button bUp = Tema.Btn(this, "Gestionar", 0, 0, 100, Tema.Azul, 32);
            Button bMo = Tema.Btn(this, "Registrar monitoreo", 0, 0, 160, null, 32);
            Button bExX = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            top.Controls.AddRange(new Control[] { div("Empresa:"), cEmp, div("Estado:"), cEst, bNu, bUp, bMo, bExX });
            foreach (Button b in new[] { bNu, bUp, bMo, bExX }) { b.Margin = new Padding(3, 4, 3, 4); }
            g = Ui.Grilla(new[] { "Cédula|9", "Colaborador|20", "Empresa|12", "Origen|22", "Derivado|8", "Institución|13", "Estado|11", "Último monitoreo|8", "Monitoreos|6", "Reinserción|8" }, false);
            lbl = Ui.Estado();
            Controls.Add(g); Controls.Add(lbl); Controls.Add(top); Controls.Add(Ui.Cabecera(this,
                "Casos de consumo derivados: tratamiento, monitoreo y reinserción (programa de drogas, actividades 11, 12 y 14)"));
            cEmp.SelectedIndexChanged += (s, e) => Pintar();
            cEst.SelectedIndexChanged += (s, e) => Pintar();
            bNu.Click += (s, e) => { using (FormTratamiento f = new FormTratamiento(null)) if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Pintar(); };
            bUp.Click += (s, e) => Gestionar();
            g.CellDoubleClick += (s, e) => Gestionar();
            bMo.Click += (s, e) =>
            {
                Registro r = Sel(); if (r == null) return;
                // Null means the prompt was cancelled; an empty note still gets saved.
                string n = FormTexto.Pedir(this, "Monitoreo del tratamiento", "Nota del monitoreo de hoy (asistencia a terapia, resultado de control, etc.):", "");
                if (n == null) return;
                try
                {
                    Db.Sincronizar("TratamientoConsumo");
                    Registro viva;
                    // Re-reads the current row after syncing and edits a copy, in the same way as
                    // the screening dialog.
                    Registro cp = RegistrosMdt.TR.Filas.TryGetValue(r.Clave, out viva) ? viva.Copia() : r.Copia();
                    // A pipe in the note becomes "/" because " | " separates entries in
                    // MONITOREOS; for example, "therapy | control" is saved as "therapy /
                    // control".
                    string linea = DateTime.Today.ToString("yyyy-MM-dd") + " " + n.Trim().Replace("|", "/");
                    cp.Set("MONITOREOS", cp["MONITOREOS"] == "" ? linea : cp["MONITOREOS"] + " | " + linea);
                    cp.Set("ULTIMO_MONITOREO", DateTime.Today);
                    // The first monitoring note moves a case from DERIVADO to EN TRATAMIENTO;
                    // other states are left unchanged.
                    if (cp["ESTADO"] == "DERIVADO") cp.Set("ESTADO", "EN TRATAMIENTO");
                    RegistrosMdt.AnotarTrat(cp, "Monitoreo: " + n.Trim());
                    Db.Guardar(cp, false);
                    Pintar();
                }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bExX.Click += (s, e) => { try { Seg.ExportarCsv(g, "Casos_consumo"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            Shown += (s, e) =>
            {
                try
                {
                    // Errors here are reported, and the grid is still painted afterwards with
                    // whatever data is loaded.
                    RegistrosMdt.Sincronizar();
                    int n = RegistrosMdt.CasosDesdePruebas();
                    if (n > 0) lbl.Text = n + " caso(s) nuevo(s) desde las pruebas derivadas.";
                }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
                Pintar();
            };
        }

        /// <summary>
        /// Returns null when no row is selected or the row carries no Registro.
        /// </summary>
        private Registro Sel() { return g.CurrentRow == null ? null : g.CurrentRow.Tag as Registro; }

        private void Gestionar()
        {
            Registro r = Sel(); if (r == null) return;
            using (FormTratamiento f = new FormTratamiento(r)) if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Pintar();
        }

        private void Pintar()
        {
            string est = cEst.Text;
            g.Rows.Clear();
            // Newest referral date first.
            foreach (Registro r in RegistrosMdt.Casos(cEmp.Text).OrderByDescending(x => x.Fecha("FECHA_DERIVACION")))
            {
                string s = r["ESTADO"];
                // Three states count as open; any other state counts as closed.
                bool ab = s == "DERIVADO" || s == "EN TRATAMIENTO" || s == "CULMINÓ TRATAMIENTO";
                if (est == "ABIERTOS" ? !ab : (est != "TODOS" && s != est)) continue;
                int i = g.Rows.Add(r["CEDULA"], r["COLABORADOR"], r["EMPRESA"], r["ORIGEN"], Seg.F(r.Fecha("FECHA_DERIVACION")), r["INSTITUCION"], s,
                    Seg.F(r.Fecha("ULTIMO_MONITOREO")), RegistrosMdt.Monitoreos(r).Count, Seg.F(r.Fecha("FECHA_REINSERCION")));
                g.Rows[i].Tag = r;
                // Column 7 turns red for cases in treatment with no monitoring date, or with one
                // more than 30 days old; 31 days ago is red, while exactly 30 days ago is not,
                // because the comparison is strict.
                if (s == "EN TRATAMIENTO" && (!Seg.HayFecha(r.Fecha("ULTIMO_MONITOREO")) || r.Fecha("ULTIMO_MONITOREO") < DateTime.Today.AddDays(-30))) g.Rows[i].Cells[7].Style.ForeColor = Tema.Rojo;
            }
            // The count is of rows after filtering, not of all cases for the company.
            lbl.Text = g.Rows.Count + " caso(s) · los casos se crean solos al marcar «Derivado» en una prueba positiva · en rojo: en tratamiento sin monitoreo en los últimos 30 días";
        }
    }
}
