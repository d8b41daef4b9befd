/*
 * Shows and records blood pressure readings for patients in the R03.0 protocol. The left list
 * holds patients filtered by the search box, each with their reading count, average and last date.
 * Selecting one calls Mostrar, which sets `actual` and `tomas`, fills the grid and summary, and
 * invalidates the chart panel; Dibujar then paints from `tomas`. Refrescar syncs the shared tables
 * and rebuilds the list, which drops the selection, so every action that changes data refreshes
 * and then calls Elegir with the patient key to select that patient again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Control de presión arterial (HTA) del protocolo R03.0.
    /// Registro de tomas, gráfica de evolución e informe PDF.</summary>
    public class FormHta : Form
    {
        ListView lista;
        TextBox txtBuscar;
        Label lblPac, lblStats;
        DataGridView grid;
        Panel graf;
        /// <summary>
        /// Currently selected patient record, or null when none is shown; the edit, PDF and
        /// new-reading actions return early while it is null.
        /// </summary>
        Registro actual;
        /// <summary>
        /// Readings of the selected patient in the order Seg.Tomas returns them. The chart and the
        /// PDF report use this order as is, while the grid shows it reversed.
        /// </summary>
        List<Seg.Toma> tomas = new List<Seg.Toma>();

        public FormHta()
        {
            Ui.Ventana(this, "Control de presión arterial (R03.0)", 1240, 760);
            Panel izq = new Panel { Dock = DockStyle.Left, Width = 380, BackColor = Color.White, Padding = new Padding(10) };
            var btnNuevo = Tema.Btn(izq, "+  Ingresar paciente al protocolo", 10, 10, 358, Tema.Verde, 34);
            Tema.Lbl(izq, "Buscar:", 10, 54, 52);
            txtBuscar = Tema.Txt(izq, 64, 52, 304);
            lista = new ListView { Left = 10, Top = 86, Width = 358, Height = 560, View = View.Details, FullRowSelect = true, HideSelection = false, GridLines = true };
            // Keeps the list filling the panel below the search box (its Top of 86 plus a margin),
            // with a floor of 100 px.
            izq.Resize += delegate { lista.Height = Math.Max(100, izq.ClientSize.Height - 96); };
            lista.Columns.Add("Paciente", 172); lista.Columns.Add("Tomas", 46);
            lista.Columns.Add("Promedio", 66); lista.Columns.Add("Última", 54);
            izq.Controls.Add(lista);

            Panel der = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8) };
            Panel cab = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = Color.White };
            lblPac = new Label { Left = 12, Top = 8, Width = 820, Height = 64, Font = Tema.Normal };
            cab.Controls.Add(lblPac);
            var btnToma = Tema.Btn(cab, "+  Registrar toma", 12, 76, 150, Tema.Azul, 32);
            var btnEditar = Tema.Btn(cab, "Editar datos", 170, 76, 110, null, 32);
            var btnBorrar = Tema.Btn(cab, "Eliminar toma", 288, 76, 120, null, 32);
            var btnPdf = Tema.Btn(cab, "Reporte PDF", 416, 76, 120, Tema.Rojo, 32);
            var btnActualizar = Tema.Btn(cab, "Actualizar", 544, 76, 100, null, 32);

            lblStats = new Label { Dock = DockStyle.Top, Height = 46, BackColor = Color.White, Padding = new Padding(12, 4, 0, 0), Font = Tema.Negrita };
            graf = new Panel { Dock = DockStyle.Top, Height = 270, BackColor = Color.White };
            // DoubleBuffered is not public on Panel, so it is set through reflection to stop the
            // chart flickering when it repaints.
            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(graf, true, null);
            graf.Paint += new PaintEventHandler(Dibujar);
            // Chart coordinates are computed from the panel size at paint time, so any resize must
            // trigger a repaint.
            graf.Resize += delegate { graf.Invalidate(); };
            grid = Ui.Grilla(new[] { "Fecha|10", "Hora|7", "Turno|6", "Sistólica|8", "Diastólica|8", "FC|6", "Observaciones|40" });
            // The date column header is not sortable, so clicking it does not reorder the rows
            // Mostrar added.
            grid.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;

            // Top-docked controls are laid out from the last one added, so cab ends up topmost,
            // followed by a spacer, the stats, the chart and another spacer. The grid takes
            // whatever space remains.
            der.Controls.Add(grid);
            der.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
            der.Controls.Add(graf);
            der.Controls.Add(lblStats);
            der.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
            der.Controls.Add(cab);
            Controls.Add(der);
            Controls.Add(izq);
            Controls.Add(Ui.Cabecera(this, "Control de presión arterial · protocolo R03.0 (elevación de la presión sin diagnóstico de hipertensión)"));

            btnNuevo.Click += delegate
            {
                // Passing null opens the patient dialog for a new entry. On OK, the newly entered
                // ID is selected after the refresh.
                using (var f = new FormHtaPaciente(null))
                    if (f.ShowDialog(this) == DialogResult.OK) { Refrescar(); Elegir(f.Cedula); }
            };
            btnEditar.Click += delegate
            {
                if (actual == null) return;
                using (var f = new FormHtaPaciente(actual))
                    if (f.ShowDialog(this) == DialogResult.OK) { Refrescar(); Elegir(f.Cedula); }
            };
            btnToma.Click += delegate
            {
                if (actual == null) { Tema.Error(this, "Seleccione un paciente."); return; }
                using (var f = new FormHtaToma(actual))
                    if (f.ShowDialog(this) == DialogResult.OK) { Refrescar(); Elegir(actual.Clave); }
            };
            btnBorrar.Click += delegate { Borrar(); };
            btnPdf.Click += delegate
            {
                if (actual == null) return;
                // The report uses the readings already loaded by the last Mostrar, not a fresh
                // sync.
                try { Ui.Abrir(Seg.ReporteHta(actual, tomas)); }
                catch (Exception ex) { Tema.Error(this, "No se pudo generar el reporte: " + ex.Message); }
            };
            // The key is captured before the refresh, because the rebuild clears the selection.
            btnActualizar.Click += delegate { string a = actual != null ? actual.Clave : null; Refrescar(); if (a != null) Elegir(a); };
            txtBuscar.TextChanged += delegate { Lista(); };
            lista.SelectedIndexChanged += delegate { if (lista.SelectedItems.Count > 0) Mostrar(lista.SelectedItems[0].Tag as Registro); };
            // On first display, selecting the first row triggers Mostrar through
            // SelectedIndexChanged. If the list is empty, the placeholder text is shown instead.
            Shown += delegate { Refrescar(); if (lista.Items.Count > 0) lista.Items[0].Selected = true; else Mostrar(null); };
        }

        void Refrescar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // If syncing fails, Lista is skipped and the old list stays. The finally block
                // restores the cursor either way.
                Db.Sincronizar("HtaPacientes", "HtaSeguimiento", "Nomina");
                Lista();
            }
            catch (Exception ex) { Tema.Error(this, "Sin conexión con la base compartida: " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        void Lista()
        {
            // An empty search shows every patient. Otherwise a patient matches when the normalized
            // name or the key contains the normalized text.
            string t = Txt.Norm(txtBuscar.Text);
            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (var p in Db.T("HtaPacientes").Filas.Values
                             .Where(p => t == "" || Txt.Norm(p["Nombres"]).Contains(t) || p.Clave.Contains(t))
                             .OrderBy(p => p["Nombres"]))
            {
                List<Seg.Toma> ts = Seg.Tomas(p.Clave);
                Seg.Resumen r = Seg.Resumir(ts);
                // Four columns: name, reading count, rounded average as systolic/diastolic (blank
                // without readings), and the day/month of the last reading in list order.
                string[] c = { p["Nombres"], ts.Count.ToString(), r.N > 0 ? r.Sys.ToString("0") + "/" + r.Dias.ToString("0") : "",
                               ts.Count > 0 ? ts.Last().Fecha.ToString("dd/MM") : "" };
                ListViewItem it = new ListViewItem(c);
                it.Tag = p;
                // A patient is flagged red when the average reaches either threshold. For example,
                // 138/91 is red because the diastolic is at least 90.
                if (r.N > 0 && (r.Sys >= 140 || r.Dias >= 90)) it.ForeColor = Tema.Rojo;
                lista.Items.Add(it);
            }
            lista.EndUpdate();
        }

        void Elegir(string ced)
        {
            // The given value is first converted with Txt.Cedula before comparing. If nothing
            // matches, no row is selected.
            foreach (ListViewItem it in lista.Items)
                if (((Registro)it.Tag).Clave == Txt.Cedula(ced)) { it.Selected = true; it.EnsureVisible(); return; }
        }

        void Mostrar(Registro p)
        {
            // Set before the null check, so clearing the selection also sets `actual` to null.
            actual = p;
            grid.Rows.Clear();
            if (p == null)
            {
                lblPac.Text = "Seleccione un paciente de la lista o ingrese uno nuevo al protocolo.";
                lblStats.Text = ""; tomas.Clear(); graf.Invalidate(); return;
            }
            // Area is appended only when Srv.Paciente finds a matching entry.
            Paciente o = Srv.Paciente(p.Clave);
            lblPac.Text = p["Nombres"] + "   ·   CI " + p.Clave + "   ·   " + p["Edad"] + " años   ·   " + p["Sexo"] + "   ·   IMC " + p["IMC"]
                        + (o != null ? "   ·   " + o.Area : "")
                        + "\nAntecedentes: " + p["APP"] + "\nMedicación: " + p["Medicacion"];
            lblPac.Font = Tema.Normal;
            tomas = Seg.Tomas(p.Clave);
            // Rows are added newest-last-to-first relative to `tomas`. Each row's Tag keeps the
            // reading so Borrar can reach it.
            foreach (Seg.Toma t in tomas.AsEnumerable().Reverse())
            {
                int i = grid.Rows.Add(Seg.F(t.Fecha), Seg.HoraTxt(t.Hora), t.Turno, t.Sys.ToString("0"), t.Dias.ToString("0"),
                                      t.Fc > 0 ? t.Fc.ToString("0") : "", t.Obs);
                grid.Rows[i].Tag = t;
                // Each reading is judged on its own, with the same 140/90 rule as the list, and
                // only the systolic and diastolic cells are colored.
                if (t.Sys >= 140 || t.Dias >= 90) { grid.Rows[i].Cells[3].Style.ForeColor = Tema.Rojo; grid.Rows[i].Cells[4].Style.ForeColor = Tema.Rojo; }
            }
            Seg.Resumen r = Seg.Resumir(tomas);
            // The AM, PM and heart-rate parts show a dash when their count or value is zero,
            // instead of a meaningless 0/0.
            lblStats.Text = r.N == 0
                ? "Sin tomas registradas."
                : "Promedio: " + r.Sys.ToString("0") + "/" + r.Dias.ToString("0") + " mmHg   ·   AM: " + (r.Nam > 0 ? r.SysAm.ToString("0") + "/" + r.DiasAm.ToString("0") : "-")
                  + "   ·   PM: " + (r.Npm > 0 ? r.SysPm.ToString("0") + "/" + r.DiasPm.ToString("0") : "-") + "   ·   FC: " + (r.Fc > 0 ? r.Fc.ToString("0") : "-")
                  + "\n" + r.N + " tomas  ·  máxima " + r.MaxSys.ToString("0") + "/" + r.MaxDias.ToString("0") + "  ·  " + r.Altas + " toma(s) en 140/90 o más";
            graf.Invalidate();
        }

        void Borrar()
        {
            // Deleting works on the grid row selection, not the patient list.
            if (grid.SelectedRows.Count == 0) { Tema.Error(this, "Seleccione la toma que desea eliminar."); return; }
            Seg.Toma t = grid.SelectedRows[0].Tag as Seg.Toma;
            if (!Tema.Pregunta(this, "¿Eliminar la toma del " + Seg.F(t.Fecha) + " " + Seg.HoraTxt(t.Hora) + " (" + t.Sys + "/" + t.Dias + ")?")) return;
            try
            {
                // A copy of the reading's underlying record is passed to Db.Guardar with the
                // second argument true. Afterwards the data is resynced and the patient is
                // selected again.
                Registro copia = t.R.Copia();
                Db.Guardar(copia, true);
                // The key is read before Refrescar, because the rebuild may change the selection
                // state.
                string ced = actual.Clave;
                Refrescar();
                Elegir(ced);
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo eliminar: " + ex.Message); }
        }

        // ---------- gráfica ----------
        void Dibujar(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The inset leaves 54 px on the left for value labels, 30 px on top for the title, and
            // space on the right for the 140/90 tags and at the bottom for dates.
            Rectangle r = new Rectangle(54, 30, graf.Width - 80, graf.Height - 66);
            g.DrawString("Evolución de la presión arterial (mmHg)", Tema.Negrita, Brushes.Black, 12, 6);
            if (tomas.Count == 0) { g.DrawString("Sin tomas para graficar.", Tema.Normal, Brushes.Gray, r.Left, r.Top + 40); return; }
            // The range always covers at least 50–180 mmHg and extends 10 beyond the lowest
            // diastolic and highest systolic. It is then rounded outward to tens. For example, a
            // highest systolic of 196 gives 206, rounded to 210.
            double min = Math.Min(50, tomas.Min(t => t.Dias) - 10), max = Math.Max(180, tomas.Max(t => t.Sys) + 10);
            min = Math.Floor(min / 10) * 10; max = Math.Ceiling(max / 10) * 10;
            // Linear mapping with max at the top edge and min at the bottom.
            Func<double, float> Y = v => (float)(r.Bottom - (v - min) / (max - min) * r.Height);
            // Points are spaced evenly by index, not by elapsed time. A single reading is
            // centered, which also avoids dividing by zero.
            Func<int, float> X = i => tomas.Count == 1 ? r.Left + r.Width / 2f : r.Left + i * (float)r.Width / (tomas.Count - 1);
            using (Pen pg = new Pen(Color.FromArgb(230, 230, 230)))
                for (double v = min; v <= max; v += 10)
                {
                    g.DrawLine(pg, r.Left, Y(v), r.Right, Y(v));
                    // A line is drawn every 10 mmHg and a label every 20. Because min is a
                    // multiple of 10, v stays a whole number.
                    if ((int)v % 20 == 0) g.DrawString(v.ToString("0"), Tema.Sub, Brushes.Gray, 14, Y(v) - 8);
                }
            using (Pen pl = new Pen(Color.FromArgb(220, 120, 120), 1.5f) { DashStyle = DashStyle.Dash })
            {
                // Dashed reference lines at the same 140/90 thresholds used for the red
                // highlighting.
                g.DrawLine(pl, r.Left, Y(140), r.Right, Y(140));
                g.DrawLine(pl, r.Left, Y(90), r.Right, Y(90));
            }
            g.DrawString("140", Tema.Sub, Brushes.IndianRed, r.Right + 2, Y(140) - 8);
            g.DrawString("90", Tema.Sub, Brushes.IndianRed, r.Right + 2, Y(90) - 8);
            Color cS = Color.FromArgb(192, 0, 0), cD = Color.FromArgb(31, 56, 100);
            // Systolic and diastolic share one drawing loop, each given as a value selector and a
            // color.
            foreach (var serie in new[] { new { V = (Func<Seg.Toma, double>)(t => t.Sys), C = cS }, new { V = (Func<Seg.Toma, double>)(t => t.Dias), C = cD } })
            {
                PointF[] pts = tomas.Select((t, i) => new PointF(X(i), Y(serie.V(t)))).ToArray();
                // DrawLines needs at least two points, so a single reading is drawn as dots only.
                using (Pen p = new Pen(serie.C, 2)) if (pts.Length > 1) g.DrawLines(p, pts);
                using (SolidBrush b = new SolidBrush(serie.C)) foreach (PointF pt in pts) g.FillEllipse(b, pt.X - 3.5f, pt.Y - 3.5f, 7, 7);
            }
            // Thins out the date labels. For example, 25 readings give a step of 2, so labels
            // appear at indexes 0, 2 … 24.
            int paso = Math.Max(1, tomas.Count / 10);
            for (int i = 0; i < tomas.Count; i += paso)
                g.DrawString(tomas[i].Fecha.ToString("dd/MM") + (tomas[i].Turno != "" ? " " + tomas[i].Turno : ""), Tema.Sub, Brushes.Gray, X(i) - 22, r.Bottom + 6);
            // leyenda
            using (SolidBrush b1 = new SolidBrush(cS)) g.FillRectangle(b1, graf.Width - 250, 10, 12, 4);
            // The legend is placed relative to the right edge, so it follows the panel width.
            g.DrawString("Sistólica", Tema.Sub, Brushes.Black, graf.Width - 234, 3);
            using (SolidBrush b2 = new SolidBrush(cD)) g.FillRectangle(b2, graf.Width - 160, 10, 12, 4);
            g.DrawString("Diastólica", Tema.Sub, Brushes.Black, graf.Width - 144, 3);
        }
    }
}
