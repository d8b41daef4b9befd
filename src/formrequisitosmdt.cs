/*
 * Shows the MDT requirement catalog in a grid filtered by version and program, and lets the user
 * edit single points or clone a whole version for a new year. When the form is shown, the catalog
 * is seeded and Recargar rebuilds the version list. Reselecting an entry raises
 * SelectedIndexChanged, and Pintar then refills the grid from RequisitosMdt.T. Records are keyed
 * by year and code, so each version holds its own copy of every point. Editar saves one record and
 * repaints; the new-version button saves a batch and reloads the version list.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormRequisitosMdt : Form
    {
        /// <summary>
        /// Each grid row's Tag holds the Registro it displays, which the edit button and
        /// double-click read back.
        /// </summary>
        private DataGridView g;
        /// <summary>
        /// cVer always starts with the "Vigentes en" entry and ends with "Todas las versiones",
        /// with one "Rige desde" entry per distinct year between them; Pintar relies on that index
        /// and those prefixes.
        /// </summary>
        private ComboBox cVer, cProg;

        public FormRequisitosMdt()
        {
            Ui.Ventana(this, "Requisitos MDT (catálogo)", 1280, 720);
            FlowLayoutPanel f = new FlowLayoutPanel(); f.Dock = DockStyle.Top; f.AutoSize = true; f.BackColor = Color.White;
            f.Padding = new Padding(6, 6, 6, 4);
            Func<string, Label> l = (t) => new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            cVer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(2, 7, 8, 2) };
            cProg = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(2, 7, 8, 2) };
            cProg.Items.AddRange(new object[] { "TODOS", "VS", "VSN", "AD", "PS" }); cProg.SelectedIndex = 0;
            Button bE = Tema.Btn(this, "Editar", 0, 0, 80, Tema.Azul, 32), d = Tema.Btn(this, "+ Punto", 0, 0, 90, Tema.Verde, 32),
                f2 = Tema.Btn(this, "Nueva versión desde un año...", 0, 0, 220, null, 32), h = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            f.Controls.AddRange(new Control[] { l("Ver:"), cVer, l("Programa:"), cProg, bE, d, f2, h });
            foreach (Button bt in new[] { bE, d, f2, h }) bt.Margin = new Padding(3, 4, 3, 4);
            // Column order must match the value order passed to Rows.Add in Pintar.
            g = Ui.Grilla(new[] { "Código|6", "Vigente desde|7", "Texto oficial|42", "Indicador|26", "Medida|10", "Activo|5" }, false);
            g.Columns[2].DefaultCellStyle.WrapMode = DataGridViewTriState.True; g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            Controls.Add(g); Controls.Add(f); Controls.Add(Ui.Cabecera(this, "Puntos de los formularios del MDT por versión: una versión nueva rige desde su año y las anteriores quedan como histórico"));
            cVer.SelectedIndexChanged += (s, e) => Pintar();
            cProg.SelectedIndexChanged += (s, e) => Pintar();
            bE.Click += (s, e) => Editar(g.CurrentRow != null ? g.CurrentRow.Tag as Registro : null);
            g.CellDoubleClick += (s, e) => bE.PerformClick();
            d.Click += (s, e) => Editar(null);
            h.Click += delegate { try { Seg.ExportarCsv(g, "Requisitos_MDT"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            f2.Click += delegate
            {
                string v = FormTexto.Pedir(this, "Nueva versión", "Año de gestión desde el que rige la nueva versión (se copian los puntos vigentes de ese año para editarlos):", (DateTime.Today.Year + 1).ToString());
                if (v == null) return; int a;
                // Non-numeric input or a year outside 2015–2100 cancels without a message.
                if (!int.TryParse(v.Trim(), out a) || a < 2015 || a > 2100) return;
                // Only one version may start in a given year, so an existing year is refused
                // rather than overwritten.
                if (RequisitosMdt.T.Filas.Values.Any(r => (int)r.Num("VIGENCIA") == a)) { Tema.Error(this, "Ya existe una versión que rige desde " + a + ": edítela."); return; }
                // Each point in force in year a is cloned under key "a|CODIGO", e.g. 2026 and
                // "AD-4" give "2026|AD-4". Raw slots from index 1 up to the shorter length are
                // copied, slot 0 keeps what Nuevo set, and VIGENCIA is then overwritten with a.
                var nuevos = RequisitosMdt.Vigentes(a).Select(r => { Registro n = RequisitosMdt.T.Nuevo(a + "|" + r["CODIGO"]); for (int i = 1; i < r.Raw.Length && i < n.Raw.Length; i++) n.Raw[i] = r.Raw[i]; n.Set("VIGENCIA", (double)a); return n; }).ToList();
                // Recargar runs first so that the "Rige desde" entry exists before Ui.Seleccionar
                // looks for it.
                try { Db.GuardarVarios(RequisitosMdt.T, nuevos); Recargar(); Ui.Seleccionar(cVer, "Rige desde " + a);
                    Tema.Info(this, nuevos.Count + " puntos copiados a la versión " + a + ". Edite los textos que cambiaron, agregue los nuevos y desactive los eliminados."); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            // Sembrar runs before Recargar, so the version list is built from the seeded table.
            Shown += delegate { RequisitosMdt.Sembrar(); Recargar(); };
        }

        private void Recargar()
        {
            // A failed sync is ignored and the list is built from whatever the table already
            // holds.
            try { Db.Sincronizar("RequisitosMdt"); } catch { }
            // The previous text is kept so the same version stays selected after the rebuild when
            // it still exists; otherwise the current-year view is chosen.
            string ant = cVer.Text; cVer.Items.Clear();
            cVer.Items.Add("Vigentes en " + DateTime.Today.Year);
            foreach (int v in RequisitosMdt.T.Filas.Values.Select(r => (int)r.Num("VIGENCIA")).Distinct().OrderByDescending(v => v)) cVer.Items.Add("Rige desde " + v);
            cVer.Items.Add("Todas las versiones");
            cVer.SelectedItem = cVer.Items.Contains(ant) ? ant : cVer.Items[0];
        }

        private void Pintar()
        {
            if (cVer.SelectedItem == null) return;
            // Index 0 shows the points in force this year, a "Rige desde" entry shows only rows
            // whose year text matches exactly, and "Todas las versiones" shows every row.
            var q = cVer.SelectedIndex == 0 ? RequisitosMdt.Vigentes(DateTime.Today.Year) : cVer.Text.StartsWith("Rige") ? RequisitosMdt.T.Filas.Values.Where(r => "Rige desde " + (int)r.Num("VIGENCIA") == cVer.Text) : (System.Collections.Generic.IEnumerable<Registro>)RequisitosMdt.T.Filas.Values;
            g.Rows.Clear();
            // Sorting by program, then number, then year keeps the versions of one point next to
            // each other; inactive rows are greyed rather than hidden.
            foreach (Registro r in q.Where(r => cProg.Text == "TODOS" || r["PROGRAMA"] == cProg.Text).OrderBy(r => r["PROGRAMA"]).ThenBy(r => r.Num("NUMERO")).ThenBy(r => r.Num("VIGENCIA")))
            { int i = g.Rows.Add(r["CODIGO"], (int)r.Num("VIGENCIA"), r["TEXTO"], r["INDICADOR"], r["MEDIDA"], r["ACTIVO"]); g.Rows[i].Tag = r; if (Txt.Norm(r["ACTIVO"]) == "NO") g.Rows[i].DefaultCellStyle.ForeColor = Tema.Gris; }
        }

        private void Editar(Registro r)
        {
            using (Form f = new Form())
            {
                Tema.Form(f, r == null ? "Nuevo punto" : "Punto " + r["CODIGO"] + " (rige desde " + r["VIGENCIA"] + ")", 720, 470);
                Tema.Lbl(f, "Programa:", 16, 16, 100, true); var cP = Tema.Combo(f, 120, 14, 90, new object[] { "VS", "VSN", "AD", "PS" }, true);
                Tema.Lbl(f, "Número:", 230, 16, 70, true); var tN = Tema.Txt(f, 300, 14, 60, false, 24);
                Tema.Lbl(f, "Rige desde:", 380, 16, 90, true); var tV = Tema.Txt(f, 470, 14, 70, false, 24);
                Tema.Lbl(f, "Texto oficial:", 16, 52, 200, true); var tT = Tema.Txt(f, 16, 76, 688, true, 90);
                Tema.Lbl(f, "Indicador (numerador / denominador):", 16, 174, 300, true); var tI = Tema.Txt(f, 16, 198, 688, true, 50);
                Tema.Lbl(f, "Medida:", 16, 260, 70, true); var cM = Tema.Combo(f, 90, 258, 260, RequisitosMdt.Medidas, true);
                var chk = new CheckBox { Text = "Activo (desmarcar si el MDT lo eliminó)", Left = 370, Top = 260, Width = 330, Checked = true };
                f.Controls.Add(chk);
                Tema.Lbl(f, "Medio de verificación:", 16, 296, 200, true); var tVe = Tema.Txt(f, 16, 320, 688, true, 70);
                Button a = Tema.Btn(f, "Guardar", 594, 410, 110, Tema.Verde, 34), c = Tema.Btn(f, "Cancelar", 474, 410, 110, null, 34);
                c.Click += (s, e) => f.Close();
                // When editing, program, number and year are locked because they form the key, so
                // a save replaces the same record. New points default to the third program (AD),
                // the current year and the second measure.
                if (r != null) { Ui.Seleccionar(cP, r["PROGRAMA"]); tN.Text = r["NUMERO"]; tV.Text = r["VIGENCIA"]; tT.Text = r["TEXTO"]; tI.Text = r["INDICADOR"]; Ui.Seleccionar(cM, r["MEDIDA"]); chk.Checked = Txt.Norm(r["ACTIVO"]) != "NO"; tVe.Text = r["VERIFICABLE"]; cP.Enabled = tN.Enabled = tV.Enabled = false; }
                else { cP.SelectedIndex = 2; tV.Text = DateTime.Today.Year.ToString(); cM.SelectedIndex = 1; }
                a.Click += delegate
                {
                    int n, v; if (!int.TryParse(tN.Text.Trim(), out n) || !int.TryParse(tV.Text.Trim(), out v) || tT.Text.Trim() == "") { Tema.Error(f, "Complete programa, número, año y texto."); return; }
                    try
                    {
                        Registro orig;
                        // An existing point is edited on a copy of the stored row when the table
                        // still has it, falling back to a copy of the row's Tag.
                        Registro c2 = r != null ? (RequisitosMdt.T.Filas.TryGetValue(r.Clave, out orig) ? orig.Copia() : r.Copia()) : RequisitosMdt.T.Nuevo(v + "|" + cP.Text + "-" + n);
                        // Only new points are checked for duplicates, since edits keep their
                        // original key.
                        if (r == null && RequisitosMdt.T.Filas.ContainsKey(c2.Clave)) { Tema.Error(f, "Ese punto ya existe en esa versión."); return; }
                        c2.Set("PROGRAMA", cP.Text); c2.Set("NUMERO", (double)n); c2.Set("CODIGO", cP.Text + "-" + n); c2.Set("VIGENCIA", (double)v); c2.Set("TEXTO", tT.Text.Trim());
                        c2.Set("INDICADOR", tI.Text.Trim()); c2.Set("MEDIDA", cM.Text); c2.Set("ACTIVO", chk.Checked ? "SI" : "NO"); c2.Set("VERIFICABLE", tVe.Text.Trim());
                        // Setting DialogResult to OK is what makes the caller repaint the grid
                        // after the dialog closes.
                        Db.Guardar(c2, false); f.DialogResult = DialogResult.OK; f.Close();
                    }
                    catch (Exception ex) { Tema.Error(f, ex.Message); }
                };
                if (f.ShowDialog(this) == DialogResult.OK) Pintar();
            }
        }
    }
}
