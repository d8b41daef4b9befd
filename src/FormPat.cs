/*
 * A Windows Forms screen for an annual occupational-health plan, with a filter toolbar, an
 * activity grid and a per-program indicator grid below it. Recargar calls Pat.SembrarCatalogos and
 * Pat.Sincronizar, rebuilds the program filter, then calls Pintar. Pintar only filters and redraws
 * from Pat.Actividades, Pat.TE and Pat.Indicadores. Filter edits call Pintar alone, while every
 * dialog (manage, coverage, copy, import) calls Recargar after it closes so changed data shows up.
 * Most actions take their year from Anio() and their company from the cEmp text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormPat : Form
    {
        /// <summary>
        /// g lists the filtered activities, each row carrying its Registro in Tag; gInd lists the
        /// indicators per program.
        /// </summary>
        DataGridView g, gInd;
        ComboBox cAnio, cEmp, cProg, cEst;
        TextBox tB;
        Label lbl;

        public FormPat()
        {
            Ui.Ventana(this, "Plan anual de salud ocupacional", 1280, 760);
            WindowState = FormWindowState.Maximized;

            FlowLayoutPanel f = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White,
                Padding = new Padding(6, 6, 6, 4), WrapContents = true };
            Func<string, Label> lb = (t) => new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            Func<int, ComboBox> cb = (w) => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = w, Margin = new Padding(2, 7, 8, 2) };

            cAnio = cb(70);
            // Five entries, from next year down to three years back, newest first; CopiarAnio can
            // later insert a year outside this range.
            for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 3; y--) cAnio.Items.Add(y.ToString());
            cAnio.SelectedItem = DateTime.Today.Year.ToString();
            cEmp = cb(180);
            // "TODAS" means no company filter; Pintar, Abrir and CopiarAnio compare against this
            // exact text.
            cEmp.Items.Add("TODAS");
            foreach (string x in Cat.Empresas.Select(v => Cat.G(v, 0)).Where(x => x != "")) cEmp.Items.Add(x);
            cEmp.SelectedIndex = 0;
            cProg = cb(250);
            cEst = cb(130);
            // "SIN VERIFICABLE" is not a status an activity holds but a special filter handled in
            // Pintar.
            cEst.Items.AddRange(new object[] { "TODOS", "PENDIENTE", "CON RETRASO", "EN PROCESO", "COMPLETADO", "REPROGRAMADO", "CANCELADO", "SIN VERIFICABLE" });
            cEst.SelectedIndex = 0;
            tB = new TextBox { Width = 160, Margin = new Padding(2, 7, 8, 2) };

            Button nueva = Tema.Btn(this, "+ Planificar actividad", 0, 0, 180, Tema.Verde, 32);
            Button abre = Tema.Btn(this, "Gestionar", 0, 0, 100, Tema.Azul, 32);
            Button inf = Tema.Btn(this, "Informe PDF", 0, 0, 110, null, 32);
            Button carp = Tema.Btn(this, "Abrir carpeta", 0, 0, 110, null, 32);
            Button csv = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            Button imp = Tema.Btn(this, "Importar del Excel...", 0, 0, 160, null, 32);
            Button copia = Tema.Btn(this, "Copiar plan a otro año...", 0, 0, 190, null, 32);
            f.Controls.AddRange(new Control[] { lb("Año:"), cAnio, lb("Empresa:"), cEmp, lb("Programa:"), cProg,
                lb("Estado:"), cEst, lb("Buscar:"), tB, nueva, abre, inf, carp, csv, imp, copia });
            foreach (Button b in new Button[] { nueva, abre, inf, carp, csv, imp, copia }) b.Margin = new Padding(3, 4, 3, 4);
            copia.Click += (s, e) => CopiarAnio();
            Button inter = Tema.Btn(this, "Cobertura MDT", 0, 0, 130, Tema.Azul, 32);
            inter.Margin = new Padding(3, 4, 3, 4);
            f.Controls.Add(inter);
            // The coverage dialog receives the company text as is, which may be "TODAS"; data is
            // reloaded after it closes.
            inter.Click += (s, e) => { using (FormCoberturaMdt fcm = new FormCoberturaMdt(Anio(), cEmp.Text)) fcm.ShowDialog(this); Recargar(); };

            g = Ui.Grilla(new[] { "ID|5", "Programa|13", "Tipo|9", "Actividad o tema|26", "Responsable|9", "Mes|6",
                "Reprog.|6", "Estado|8", "Ejecución|7", "Verif.|4", "Observaciones|14" }, false);

            gInd = Ui.Grilla(new[] { "Programa|34", "Plan|7", "Completadas|9", "% avance|9",
                "A la fecha|9", "% cumplim.|9", "Con retraso|9", "Canceladas|8", "Presupuesto|9" }, false);
            gInd.Dock = DockStyle.Bottom; gInd.Height = 190;

            lbl = Ui.Estado();
            // The last-added docked control is laid out first, so gInd takes the bottom, the
            // splitter sits just above it and g fills the rest; changing the order of these adds
            // changes the layout.
            Panel body = new Panel { Dock = DockStyle.Fill };
            body.Controls.Add(g);
            body.Controls.Add(new Splitter { Dock = DockStyle.Bottom, Height = 4 });
            body.Controls.Add(gInd);
            Controls.Add(body);
            Controls.Add(lbl);
            Controls.Add(f);
            Controls.Add(Ui.Cabecera(this, "Plan anual de salud ocupacional: cronograma, ejecución, verificables e indicadores de cumplimiento"));

            // Filter changes only repaint from data already in memory; they do not resynchronise.
            foreach (ComboBox c in new[] { cAnio, cEmp, cProg, cEst })
                c.SelectedIndexChanged += (s, e) => Pintar();
            tB.TextChanged += (s, e) => Pintar();
            nueva.Click += (s, e) => Abrir(null);
            abre.Click += (s, e) => Abrir(Sel());
            g.CellDoubleClick += (s, e) => Abrir(Sel());
            inf.Click += (s, e) =>
            {
                // The cursor is reset on both paths before the PDF is opened or the error is
                // shown.
                try { Cursor = Cursors.WaitCursor; string p = Pat.Informe(Anio(), cEmp.Text); Cursor = Cursors.Default; Ui.Abrir(p); }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, ex.Message); }
            };
            carp.Click += (s, e) => {
                Registro r = Sel();
                // With no row selected it opens the general PAT folder and creates it if needed; a
                // selected row opens Pat.Carpeta(r), which is not created here. A failure to
                // launch Explorer is ignored.
                string dir = r != null ? Pat.Carpeta(r) : Path.Combine(Cfg.CarpetaDocs, "PAT");
                if (r == null) Directory.CreateDirectory(dir);
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
            };
            // Exports only the rows the grid currently shows, under a name built from "PAT_" and
            // the year text.
            csv.Click += (s, e) => { try { Seg.ExportarCsv(g, "PAT_" + cAnio.Text); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            imp.Click += (s, e) => Importar();
            g.CellFormatting += (s, e) =>
            {
                // Column 7 is Estado; completed is green, delayed red, cancelled gray, in progress
                // blue, and any other value, such as PENDIENTE or REPROGRAMADO, orange.
                if (e.RowIndex < 0 || e.ColumnIndex != 7) return;
                string v = Convert.ToString(e.Value);
                e.CellStyle.Font = Tema.Negrita;
                e.CellStyle.ForeColor = v == "COMPLETADO" ? Tema.Verde : v == "CON RETRASO" ? Tema.Rojo
                                   : v == "CANCELADO" ? Tema.Gris : v == "EN PROCESO" ? Tema.Azul : Color.FromArgb(180, 95, 0);
            };
            // Loading waits until Shown so the window is visible before synchronisation runs.
            Shown += (s, e) => Recargar();
        }

        /// <summary>
        /// Falls back to the current year when the combo text is not a number.
        /// </summary>
        int Anio() { int a; return int.TryParse(cAnio.Text, out a) ? a : DateTime.Today.Year; }
        /// <summary>
        /// Returns null when there is no current row or its Tag is not a Registro, which Abrir
        /// treats as a new activity.
        /// </summary>
        Registro Sel() { return g.CurrentRow == null ? null : g.CurrentRow.Tag as Registro; }

        void Recargar()
        {
            // A synchronisation error is reported, but the method goes on to rebuild the filters
            // from whatever data is loaded.
            try { Cursor = Cursors.WaitCursor; Pat.SembrarCatalogos(); Pat.Sincronizar(); Cursor = Cursors.Default; }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, ex.Message); }
            string prev = cProg.Text;
            cProg.Items.Clear(); cProg.Items.Add("TODOS");
            // Programs come from the catalog and from the activities themselves, so programs used
            // only by activities still appear; empty names are skipped.
            foreach (string x in Pat.Programas().Select(v => v[0]).Union(Pat.Actividades.Select(a => a["PROGRAMA"])).Distinct().Where(x => x != "")) cProg.Items.Add(x);
            cProg.SelectedItem = cProg.Items.Contains(prev) ? prev : "TODOS";
            Pintar();
        }

        void Pintar()
        {
            // Returns early while cProg has no selection, as happens while Recargar clears and
            // refills it.
            if (cProg.SelectedItem == null) return;
            int anio = Anio();
            string emp = cEmp.Text, prog = cProg.Text, est = cEst.Text, q = Txt.Norm(tB.Text);
            // Verificable counts per activity key, built from Pat.TE rows grouped by their
            // ACTIVIDAD field and looked up below with r.Clave.
            Dictionary<string, int> verDe = Pat.TE.Filas.Values.GroupBy(e => e["ACTIVIDAD"]).ToDictionary(x => x.Key, x => x.Count());
            g.Rows.Clear();
            // Sorts by the rescheduled month when it is above zero, else the planned month; an
            // activity planned for month 3 and rescheduled to 6 sorts with month 6.
            foreach (Registro r in Pat.Actividades.Where(x => (int)x.Num("AÑO") == anio &&
                                     (emp == "TODAS" || Txt.MismaEmpresa(x["EMPRESA"], emp)) &&
                                     (prog == "TODOS" || x["PROGRAMA"] == prog))
                                 .OrderBy(x => x.Num("MES_REPROG") > 0 ? x.Num("MES_REPROG") : x.Num("MES_PLAN")).ThenBy(x => x["PROGRAMA"]).ThenBy(x => x["ID_TAREA"]))
            {
                string edo = Pat.EstadoVisible(r);
                int nVer;
                verDe.TryGetValue(r.Clave, out nVer);
                // With "SIN VERIFICABLE" only completed activities with zero verificables pass;
                // any other status must match EstadoVisible exactly.
                bool ok = est == "SIN VERIFICABLE" ? (nVer == 0 && edo == "COMPLETADO")
                        : (est == "TODOS" || edo == est);
                if (!ok) continue;
                // Both the query and the searched text go through Txt.Norm, so the match is a
                // substring test on normalised text across ID, activity, program, type and
                // observations.
                if (q != "")
                {
                    string txt = Txt.Norm(r["ID_TAREA"] + " " + r["ACTIVIDAD"] + " " + r["PROGRAMA"] + " " + r["TIPO_ACTIVIDAD"] + " " + r["OBSERVACIONES"]);
                    if (!txt.Contains(q)) continue;
                }
                // Values must follow the column order given to Ui.Grilla; the Verif. cell stays
                // blank when the count is zero.
                int row = g.Rows.Add(r["ID_TAREA"], r["PROGRAMA"], r["TIPO_ACTIVIDAD"], r["ACTIVIDAD"], r["RESPONSABLE"],
                    Pat.MesNombre((int)r.Num("MES_PLAN")), Pat.MesNombre((int)r.Num("MES_REPROG")), edo,
                    Seg.F(r.Fecha("FECHA_INICIO")), nVer > 0 ? nVer.ToString() : "", r["OBSERVACIONES"]);
                g.Rows[row].Tag = r;
                // A completed activity with no verificable shows "falta" in red in the Verif.
                // column.
                if (edo == "COMPLETADO" && nVer == 0) g.Rows[row].Cells[9].Value = "falta";
                if (edo == "COMPLETADO" && nVer == 0) g.Rows[row].Cells[9].Style.ForeColor = Tema.Rojo;
            }
            gInd.Rows.Clear();
            foreach (Pat.Ind i in Pat.Indicadores(anio, emp))
            {
                // % avance excludes cancelled items from the base: 10 planned, 2 cancelled and 6
                // completed give Pat.Pct(6, 8). The budget cell adds " / executed" only when the
                // executed amount is above zero, and stays blank without a budget.
                int row = gInd.Rows.Add(i.Programa, i.Total, i.Completadas, Pat.Pct(i.Completadas, i.Total - i.Canceladas),
                    i.AlDia, Pat.Pct(i.CompletadasAlDia, i.AlDia), i.Retraso, i.Canceladas,
                    i.Presupuesto > 0 ? i.Presupuesto.ToString("0.00") + (i.Ejecutado > 0 ? " / " + i.Ejecutado.ToString("0.00") : "") : "");
                // The plan total row is set apart with bold text and a background colour.
                if (i.Programa == "TOTAL DEL PLAN") { gInd.Rows[row].DefaultCellStyle.Font = Tema.Negrita; gInd.Rows[row].DefaultCellStyle.BackColor = Tema.Celeste; }
                if (i.Retraso > 0) gInd.Rows[row].Cells[6].Style.ForeColor = Tema.Rojo;
            }
            // The count reflects rows after every filter, not all activities of the year.
            lbl.Text = g.Rows.Count + " actividad(es) · ordenadas por mes · doble clic para gestionar · verificables en CALNEVEX\\Documentos\\PAT\\<empresa>\\<año>\\<programa>";
        }

        void Abrir(Registro r)
        {
            // A specific company is passed in to preselect it; "TODAS" passes null. The data
            // reloads whether or not anything was saved.
            using (FormPatActividad f = new FormPatActividad(r, Anio(), cEmp.Text != "TODAS" ? cEmp.Text : null)) f.ShowDialog(this);
            Recargar();
        }

        void CopiarAnio()
        {
            int origen = Anio();
            string dest = FormTexto.Pedir(this, "Copiar plan a otro año",
                "Se copiarán las actividades del " + origen + (cEmp.Text != "TODAS" ? " de " + cEmp.Text : " (todas las empresas)") + ".\nAño de destino:",
                (origen + 1).ToString());
            int anioDest;
            // Cancelling or entering a non-number exits silently; the same year or a year outside
            // 2000–2100 is rejected with a message.
            if (string.IsNullOrWhiteSpace(dest) || !int.TryParse(dest.Trim(), out anioDest)) return;
            if (anioDest == origen || anioDest < 2000 || anioDest > 2100) { Tema.Error(this, "Escriba un año de destino distinto al " + origen + "."); return; }
            // This check looks only at the year, not the selected company.
            if (!Pat.Actividades.Any(x => (int)x.Num("AÑO") == origen)) { Tema.Error(this, "El " + origen + " no tiene actividades para copiar."); return; }
            bool canc = Tema.Pregunta(this, "¿Copiar también las actividades CANCELADAS del " + origen + "?\n\nSí = copiarlas · No = solo las demás");
            string r;
            // On failure the method returns without switching to the destination year.
            try { Cursor = Cursors.WaitCursor; r = Pat.CopiarAnio(origen, anioDest, cEmp.Text, canc); Cursor = Cursors.Default; Tema.Info(this, r); }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo copiar: " + ex.Message); return; }
            // Selecting the destination year fires Pintar, then Recargar resynchronises and
            // repaints with the copied activities.
            if (!cAnio.Items.Contains(anioDest.ToString())) cAnio.Items.Insert(0, anioDest.ToString());
            cAnio.SelectedItem = anioDest.ToString();
            Recargar();
        }

        void Importar()
        {
            // The dialog starts in the user's Downloads folder when it exists.
            string reco = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            using (OpenFileDialog f = new OpenFileDialog { Title = "Excel del plan anual (hoja CRONOGRAMA_MAESTRO)",
                Filter = "Excel|*.xlsm;*.xlsx", InitialDirectory = Directory.Exists(reco) ? reco : "" })
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The import targets the year selected in the combo, not a year read from the
                // file.
                if (!Tema.Pregunta(this, "Se importará el cronograma del año " + Anio() + " desde:\n" + f.FileName +
                                          "\n\nSe toman la asistencia, los requisitos legales y presupuestos, y se COPIAN los verificables a las carpetas de CALNEVEX (buscándolos en OneDrive si el enlace está roto). El Excel y sus archivos no se modifican.\n\nSi la actividad ya existe (mismo año y código) se actualiza. ¿Continuar?")) return;
                string r;
                try { Cursor = Cursors.WaitCursor; r = Pat.Importar(f.FileName, Anio()); Cursor = Cursors.Default; Tema.Info(this, r); }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo importar: " + ex.Message); }
                // Runs even after a failed import, so the screen reflects anything partly written.
                Recargar();
            }
        }
    }
}
