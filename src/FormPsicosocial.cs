/*
 * Builds a window that shows anonymous psychosocial risk results for a chosen year and company in
 * four tabs: results per dimension, results per area, a five-year evolution with a stacked bar
 * chart, and the log of imported files. Pintar is the single refresh path: it asks Psicosocial for
 * the year's results and evolution, refills every grid, stores them in res and evo, and
 * invalidates the chart panel. Dibujar paints that panel from evo and the current evolution row. A
 * change of year or company, closing survey mode, an import, removing a batch and the first Shown
 * all end in Pintar. Shown synchronizes the data before the first refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Evaluación de riesgo psicosocial (cuestionario del MDT): resultados anónimos
    /// por dimensión, por área y evolución por año.
    /// </summary>
    public class FormPsicosocial : Form
    {
        private ComboBox cAnio;
        private ComboBox cEmp;
        private DataGridView gDim;
        private DataGridView gArea;
        private DataGridView gEvo;
        private DataGridView gImp;
        private Panel graf;
        private Label lbl;
        /// <summary>
        /// Latest result set computed by Pintar; it stays null until the first refresh.
        /// </summary>
        private Psicosocial.Resultados res;
        /// <summary>
        /// Year-to-group pairs from the last Pintar. Dibujar draws from this list and treats null
        /// or empty as no data, which covers a paint that happens before Shown runs Pintar.
        /// </summary>
        private List<KeyValuePair<int, Psicosocial.Grupo>> evo;

        public FormPsicosocial(int anio, string empresa)
        {
            Ui.Ventana(this, "Evaluación de riesgo psicosocial", 1300, 780);
            WindowState = FormWindowState.Maximized;

            FlowLayoutPanel arriba = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                BackColor = Color.White,
                Padding = new Padding(6, 6, 6, 4)
            };
            // Creates a new caption label on each call, because a control can belong to only one
            // parent.
            Func<string, Label> etiqueta = t => new Label
            {
                Text = t,
                AutoSize = true,
                Margin = new Padding(6, 10, 2, 2)
            };

            cAnio = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 70,
                Margin = new Padding(2, 7, 8, 2)
            };
            // Years are listed newest first, down to 2019.
            for (int y = DateTime.Today.Year; y >= 2019; y--)
                cAnio.Items.Add(y.ToString());
            Ui.Seleccionar(cAnio, anio.ToString());

            cEmp = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 230,
                Margin = new Padding(2, 7, 8, 2)
            };
            // Company names come from the first field of each Cat.Empresas entry, and empty names
            // are skipped. "TODAS" is appended last as the all-companies option.
            foreach (string nombre in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != ""))
                cEmp.Items.Add(nombre);
            cEmp.Items.Add("TODAS");
            // A null company and "TODAS" both select the aggregate entry. If the requested name is
            // not in the list and nothing gets selected, the next check falls back to the first
            // item.
            Ui.Seleccionar(cEmp, empresa != null && empresa != "TODAS" ? empresa : "TODAS");
            if (cEmp.SelectedIndex < 0)
                cEmp.SelectedIndex = 0;

            // The 0,0 positions do not matter here, because the flow panel arranges its children.
            Button bImportar = Tema.Btn(this, "Importar Excel...", 0, 0, 140, Tema.Verde, 32);
            Button bEncuesta = Tema.Btn(this, "Modo encuesta", 0, 0, 130, Tema.Azul, 32);
            Button bAviso = Tema.Btn(this, "Aviso de pendientes...", 0, 0, 170, null, 32);
            Button bPdf = Tema.Btn(this, "Informe PDF", 0, 0, 110, null, 32);
            Button bExportar = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            arriba.Controls.AddRange(new Control[]
            {
                etiqueta("Año:"), cAnio, etiqueta("Empresa:"), cEmp,
                bImportar, bEncuesta, bAviso, bPdf, bExportar
            });
            foreach (Button b in new Button[] { bImportar, bEncuesta, bAviso, bPdf, bExportar })
                b.Margin = new Padding(3, 4, 3, 4);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            // Each page is added to tabs as soon as it is created, so tab indices follow the call
            // order: dimension 0, area 1, evolution 2, imports 3. The Export handler depends on
            // these indices.
            Func<string, TabPage> pestaña = t =>
            {
                TabPage p = new TabPage(t) { BackColor = Color.White };
                tabs.TabPages.Add(p);
                return p;
            };

            gDim = Ui.Grilla(new string[] { "Dimensión|34", "Ítems|10", "Puntaje promedio|10",
                "Rango bajo / medio / alto|18", "Riesgo bajo|9", "Riesgo medio|9", "Riesgo alto|9" }, false);
            pestaña("Por dimensión").Controls.Add(gDim);

            // The 35 in this header is the same threshold Pintar uses to flag high-risk
            // dimensions, so the values must change together.
            gArea = Ui.Grilla(new string[] { "Área|30", "Respuestas|9", "Riesgo bajo|9", "Riesgo medio|9",
                "Riesgo alto|9", "Dimensiones en riesgo alto (≥ " + 35d + " %)|30", "Crítica|6" }, false);
            pestaña("Por área").Controls.Add(gArea);

            TabPage pEvo = pestaña("Evolución (hasta 5 años)");
            gEvo = Ui.Grilla(new string[] { "Dimensión (% en riesgo alto)|30" }, false);
            graf = new Panel { Dock = DockStyle.Bottom, Height = 260, BackColor = Color.White };
            // The chart is repainted after each Pintar and whenever the evolution grid's current
            // cell changes, so it follows the selected dimension row.
            graf.Paint += (s, e) => Dibujar(e.Graphics);
            pEvo.Controls.Add(gEvo);
            pEvo.Controls.Add(graf);

            gImp = Ui.Grilla(new string[] { "Fecha|11", "Año|5", "Empresa|14", "Archivo original|28",
                "Leídas|6", "Importadas|7", "Detalle|24", "Usuario|5" }, false);
            TabPage pImp = pestaña("Importaciones");
            Button bQuitar = Tema.Btn(pImp, "Quitar importación seleccionada", 0, 0, 230, null, 30);
            bQuitar.Dock = DockStyle.Bottom;
            Button bAbrir = Tema.Btn(pImp, "Abrir archivo archivado", 0, 0, 200, null, 30);
            bAbrir.Dock = DockStyle.Bottom;
            pImp.Controls.Add(gImp);
            // Z-order decides docking order. Bringing the grid to the front lets the two
            // bottom-docked buttons be laid out before it.
            gImp.BringToFront();

            lbl = Ui.Estado();
            // Controls added later are docked first, so the filter bar docks before the tab
            // control, which then fills the remaining space.
            Controls.Add(tabs);
            Controls.Add(lbl);
            Controls.Add(arriba);
            Controls.Add(Ui.Cabecera(this, "Evaluación de riesgo psicosocial (cuestionario del MDT): resultados anónimos por dimensión, área y año"));

            gEvo.CurrentCellChanged += (s, e) => graf.Invalidate();
            cAnio.SelectedIndexChanged += (s, e) => Pintar();
            cEmp.SelectedIndexChanged += (s, e) => Pintar();
            bImportar.Click += (s, e) => Importar();
            bEncuesta.Click += (s, e) =>
            {
                // "TODAS" is passed as a null company. Pintar runs as soon as the call returns, so
                // any new answers show up.
                EncuestasMdt.AbrirPsicosocial(this, cEmp.Text == "TODAS" ? null : cEmp.Text, null);
                Pintar();
            };
            bAviso.Click += (s, e) => EncuestasMdt.ConfigurarAviso(this, "PSICOSOCIAL", Anio());
            bPdf.Click += (s, e) =>
            {
                try
                {
                    // The cursor is reset on both the success path and the error path before any
                    // message or file opens.
                    Cursor = Cursors.WaitCursor;
                    string archivo = Psicosocial.InformePdf(Anio(), cEmp.Text);
                    Cursor = Cursors.Default;
                    Ui.Abrir(archivo);
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    Tema.Error(this, ex.Message);
                }
            };
            bExportar.Click += (s, e) =>
            {
                try
                {
                    // The export grid follows the selected tab: 1 exports areas, 2 exports
                    // evolution, and any other tab, including imports, exports the dimension grid.
                    Seg.ExportarCsv(tabs.SelectedIndex == 1 ? gArea : tabs.SelectedIndex == 2 ? gEvo : gDim,
                        "Psicosocial_" + Anio());
                }
                catch (Exception ex)
                {
                    Tema.Error(this, ex.Message);
                }
            };
            bAbrir.Click += (s, e) =>
            {
                // The row Tag holds the Registro that Pintar attached. Nothing happens if there is
                // no current row or the archived file no longer exists.
                Registro r = gImp.CurrentRow != null ? gImp.CurrentRow.Tag as Registro : null;
                if (r != null && File.Exists(r["ARCHIVO"]))
                    Ui.Abrir(r["ARCHIVO"]);
            };
            bQuitar.Click += (s, e) =>
            {
                Registro r = gImp.CurrentRow != null ? gImp.CurrentRow.Tag as Registro : null;
                if (r == null)
                    return;
                if (!Tema.Pregunta(this, "¿Quitar la importación del " + r["FECHA"] + " (" + r.Num("IMPORTADAS")
                    + " cuestionarios)?\n\nEl archivo archivado se conserva."))
                    return;
                try
                {
                    // QuitarLote returns the number of questionnaires removed. That number is
                    // shown, and then the grids are rebuilt.
                    Tema.Info(this, Psicosocial.QuitarLote(r) + " cuestionarios quitados.");
                    Pintar();
                }
                catch (Exception ex)
                {
                    Tema.Error(this, ex.Message);
                }
            };
            Shown += (s, e) =>
            {
                try
                {
                    // A failed synchronization is reported, but Pintar still runs so the form
                    // shows whatever data is available.
                    Psicosocial.Sincronizar();
                }
                catch (Exception ex)
                {
                    Tema.Error(this, ex.Message);
                }
                Pintar();
            };
        }

        /// <summary>
        /// Reads the year from the combo box and falls back to the current year when the text does
        /// not parse, for example when it is empty.
        /// </summary>
        private int Anio()
        {
            int a;
            if (!int.TryParse(cAnio.Text, out a))
                return DateTime.Today.Year;
            return a;
        }

        /// <summary>
        /// Formats a count as a percentage of n through Psicosocial.Pct. When n is zero or negative
        /// it returns a dash, so Pct is never called with an empty group.
        /// </summary>
        private static string P(int a, int n)
        {
            if (n <= 0)
                return "—";
            return Psicosocial.Pct(a, n).ToString("0.0") + " %";
        }

        private void Pintar()
        {
            // Nothing is refreshed until a company is selected.
            if (cEmp.SelectedItem == null)
                return;
            int anio = Anio();
            string empresa = cEmp.Text;
            // Results are recomputed on every call, and every grid below is rebuilt from scratch.
            res = Psicosocial.Calcular(anio, empresa);
            Psicosocial.Grupo total = res.Total;
            gDim.Rows.Clear();
            gArea.Rows.Clear();

            // When the total group is not visible, the dimension and area grids stay empty. The
            // evolution and import grids are still filled.
            if (total.Visible)
            {
                // The global row covers all 58 items. It has no average score, and its range text
                // comes from Rango(58).
                int fg = gDim.Rows.Add(new object[] { "RESULTADO GLOBAL", "58", "", Psicosocial.Rango(58),
                    P(total.Global[0], total.N), P(total.Global[1], total.N), P(total.Global[2], total.N) });
                gDim.Rows[fg].DefaultCellStyle.Font = Tema.Negrita;
                for (int i = 0; i < Psicosocial.Dims.Length; i++)
                {
                    Psicosocial.Dim dim = Psicosocial.Dims[i];
                    // Sub-dimensions are indented under 8. and list their items one by one. Other
                    // dimensions show "first al last". The last three cells are the low, medium
                    // and high shares.
                    int fila = gDim.Rows.Add(new object[]
                    {
                        (dim.Sub ? "      8. " : "") + dim.Nombre,
                        dim.Sub ? string.Join(", ", dim.Items) : dim.Items.First() + " al " + dim.Items.Last(),
                        total.Promedio[i].ToString("0.0"),
                        Psicosocial.Rango(dim.Items.Length),
                        P(total.PorDim[i][0], total.N),
                        P(total.PorDim[i][1], total.N),
                        P(total.PorDim[i][2], total.N)
                    });
                    // When the high-risk share reaches 35 %, only the "Riesgo alto" cell (column
                    // 6) is painted red.
                    if (Psicosocial.Pct(total.PorDim[i][2], total.N) >= 35d)
                        gDim.Rows[fila].Cells[6].Style.ForeColor = Tema.Rojo;
                }

                foreach (Psicosocial.Grupo area in res.Areas)
                {
                    // Areas that are too small are still listed with their response count, but
                    // their percentages are replaced by dashes.
                    if (!area.Visible)
                    {
                        gArea.Rows.Add(new object[] { area.Nombre, area.N, "—", "—", "—",
                            "Menos de " + 5 + " respuestas: no se muestra", "" });
                    }
                    else
                    {
                        Psicosocial.Grupo a = area;
                        int fila = gArea.Rows.Add(new object[]
                        {
                            a.Nombre,
                            a.N,
                            P(a.Global[0], a.N),
                            P(a.Global[1], a.N),
                            P(a.Global[2], a.N),
                            string.Join(", ", Enumerable.Range(0, Psicosocial.Dims.Length)
                                .Where(k => Psicosocial.Pct(a.PorDim[k][2], a.N) >= 35d)
                                .Select(k => Psicosocial.Dims[k].Nombre)),
                            a.Critico ? "SÍ" : ""
                        });
                        if (a.Critico)
                            gArea.Rows[fila].DefaultCellStyle.ForeColor = Tema.Rojo;
                    }
                }
            }

            // Asks for up to five years ending at the selected year. The year columns are rebuilt
            // each time, so the column count matches evo.
            evo = Psicosocial.Evolucion(anio, 5, empresa);
            gEvo.Rows.Clear();
            // Keeps only the first column, which holds the dimension names, and drops every year
            // column.
            while (gEvo.Columns.Count > 1)
                gEvo.Columns.RemoveAt(1);
            foreach (KeyValuePair<int, Psicosocial.Grupo> kv in evo)
            {
                gEvo.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = kv.Key + " (n=" + kv.Value.N + ")",
                    FillWeight = 10f,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            // n = -1 produces the global row first, followed by one row per dimension. Each cell
            // is the high-risk share for that year, or a dash when the year's group is not
            // visible.
            for (int n = -1; n < Psicosocial.Dims.Length; n++)
            {
                List<object> valores = new List<object> { n < 0 ? "RESULTADO GLOBAL" : Psicosocial.Dims[n].Nombre };
                foreach (KeyValuePair<int, Psicosocial.Grupo> kv in evo)
                    valores.Add(kv.Value.Visible
                        ? P(n < 0 ? kv.Value.Global[2] : kv.Value.PorDim[n][2], kv.Value.N)
                        : "—");
                int fila = gEvo.Rows.Add(valores.ToArray());
                // The Tag stores n so Dibujar knows which series to chart, with -1 meaning the
                // global result.
                gEvo.Rows[fila].Tag = n;
            }

            gImp.Rows.Clear();
            // The import log lists every PSICOSOCIAL record, newest first, whatever year or
            // company is selected. Each row's Tag keeps its Registro for the open and remove
            // buttons.
            foreach (Registro r in Psicosocial.TI.Filas.Values
                .Where(x => x["TIPO"] == "PSICOSOCIAL")
                .OrderByDescending(x => x.Fecha("FECHA")))
            {
                int fila = gImp.Rows.Add(new object[] { r["FECHA"], r["AÑO"], r["EMPRESA"],
                    Path.GetFileName(r["ORIGINAL"]), r.Num("FILAS"), r.Num("IMPORTADAS"), r["DETALLE"], r["USUARIO"] });
                gImp.Rows[fila].Tag = r;
            }

            graf.Invalidate();
            // The status line has three cases: no questionnaires, too few questionnaires to show,
            // or a participation rate of questionnaires over workers.
            lbl.Text = total.N == 0
                ? "Sin cuestionarios en " + anio + ": importe el Excel de tabulación o use el modo encuesta."
                : !total.Visible
                    ? total.N + " cuestionarios: menos de " + 5 + ", por confidencialidad no se muestran resultados."
                    : total.N + " cuestionarios de " + res.Trabajadores + " trabajadores (" + P(total.N, res.Trabajadores)
                      + ") · indicador PS-3 · áreas con menos de " + 5 + " respuestas se agrupan · en rojo: dimensiones o áreas críticas";
        }

        private void Dibujar(Graphics g)
        {
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // evo is null until the first Pintar, and empty when no years come back.
            if (evo == null || evo.Count == 0)
            {
                g.DrawString("Sin datos para comparar.", Tema.Normal, Brushes.Gray, 12f, 12f);
                return;
            }
            // When there is no current row or its Tag is not an int, the chart shows the global
            // result (-1).
            int dim = gEvo.CurrentRow != null && gEvo.CurrentRow.Tag is int ? (int)gEvo.CurrentRow.Tag : -1;
            g.DrawString((dim < 0 ? "Resultado global" : Psicosocial.Dims[dim].Nombre) + ": riesgo bajo / medio / alto por año",
                Tema.Negrita, new SolidBrush(Tema.Azul), 12f, 8f);

            // Margins leave room for the title at the top and for the year labels and legend at
            // the bottom.
            float izq = 60f;
            float arriba = 36f;
            float ancho = graf.ClientSize.Width - 90;
            float alto = graf.ClientSize.Height - 70;
            // Each year gets an equal slot, and a bar is at most 70 px or half a slot. Example: a
            // 900 px panel gives ancho 810; five years give paso 162 and barra min(70, 81) = 70.
            float paso = ancho / evo.Count;
            float barra = Math.Min(70f, paso * 0.5f);
            Color[] colores = new Color[]
            {
                Color.FromArgb(112, 173, 71), Color.FromArgb(255, 192, 0), Color.FromArgb(192, 0, 0)
            };
            for (int j = 0; j < evo.Count; j++)
            {
                Psicosocial.Grupo grupo = evo[j].Value;
                // x is the centre of slot j, and y starts at the baseline.
                float x = izq + paso * j + paso / 2f;
                float y = arriba + alto;
                g.DrawString(evo[j].Key.ToString(), Tema.Normal, Brushes.Black, x - 16f, arriba + alto + 4f);
                if (!grupo.Visible)
                {
                    // A year below the visibility minimum shows a gray marker instead of bars.
                    g.DrawString("< " + 5, Tema.Sub, Brushes.Gray, x - 10f, y - 18f);
                    continue;
                }
                // Stacks low, medium and high from the bottom up, each segment sized as a
                // percentage of alto. Example: alto 190 and pct 40 give h 76, and y then moves up
                // 76 px so the next segment sits on top.
                for (int n = 0; n < 3; n++)
                {
                    double pct = Psicosocial.Pct(dim < 0 ? grupo.Global[n] : grupo.PorDim[dim][n], grupo.N);
                    float h = (float)(alto * pct / 100d);
                    using (SolidBrush pincel = new SolidBrush(colores[n]))
                        g.FillRectangle(pincel, x - barra / 2f, y - h, barra, h);
                    // A percentage label is drawn only when the segment is taller than 14 px. It
                    // is white on the red high-risk segment.
                    if (h > 14f)
                        g.DrawString(pct.ToString("0") + "%", Tema.Sub, n == 2 ? Brushes.White : Brushes.Black,
                            x - 12f, y - h / 2f - 7f);
                    y -= h;
                }
            }
            g.DrawString("verde = bajo · amarillo = medio · rojo = alto", Tema.Sub, Brushes.Gray, izq,
                (float)(graf.ClientSize.Height - 18));
        }

        private void Importar()
        {
            // Questionnaires must be assigned to one specific company, so the aggregate option is
            // rejected.
            if (cEmp.Text == "TODAS")
            {
                Tema.Error(this, "Elija la empresa a la que pertenecen los cuestionarios.");
                return;
            }
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Cuestionario psicosocial: herramienta de tabulación del MDT o respuestas (Excel / CSV)",
                Filter = "Excel o CSV|*.xlsx;*.xlsm;*.xls;*.csv"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                int anio = Anio();
                Psicosocial.Importacion imp;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // Data is synchronized before the file is read, and any failure in either step
                    // is reported as an unreadable file.
                    Psicosocial.Sincronizar();
                    imp = Psicosocial.Leer(dlg.FileName, cEmp.Text, anio);
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    Tema.Error(this, "No se pudo leer el archivo: " + ex.Message);
                    return;
                }
                Cursor = Cursors.Default;

                // With no valid questionnaires the import stops. The rejected count is shown only
                // when rows were actually read.
                if (imp.Validas == 0)
                {
                    Tema.Error(this, "No se encontró una hoja con los 58 ítems del cuestionario del MDT"
                        + (imp.Leidas > 0 ? " (" + imp.Rechazadas + " filas con más de 4 ítems sin respuesta)" : "")
                        + ".\n\nFormatos reconocidos: hoja «Base de datos» de la herramienta de tabulación, respuestas de formulario en línea o una tabla con un ítem por columna (encabezado con el número o el texto del ítem; respuestas de 1 a 4 o el texto de la opción).");
                    return;
                }

                // A repeat import of the same file for this year only adds a warning to the
                // confirmation. It does not block the import.
                Registro previo = Psicosocial.YaImportado(dlg.FileName, "PSICOSOCIAL", anio);
                // Summary for the user: format, sheet, valid and read counts, completed and
                // rejected questionnaires, distinct ID numbers from the control sheet, and any
                // reader notices.
                string pregunta = "Archivo: " + Path.GetFileName(dlg.FileName)
                    + "\nFormato: " + imp.Formato + " (hoja «" + imp.Hoja + "»)"
                    + "\nCuestionarios válidos: " + imp.Validas + " de " + imp.Leidas
                    + (imp.Completadas > 0 ? "\nCon 1 a 4 ítems sin respuesta (se completaron con el promedio de su dimensión): " + imp.Completadas : "")
                    + (imp.Rechazadas > 0 ? "\nRechazados (más de 4 ítems sin respuesta): " + imp.Rechazadas : "")
                    + (imp.Cedulas.Count > 0 ? "\nParticipación por cédula (hoja de control): " + imp.Cedulas.Distinct().Count() : "")
                    + (imp.Avisos.Count > 0 ? "\n\n" + string.Join("\n", imp.Avisos) : "")
                    + (previo != null ? "\n\nATENCIÓN: este mismo archivo ya se importó el " + previo["FECHA"] + " para " + anio + "." : "")
                    + "\n\nSe importarán como " + cEmp.Text + ", año " + anio
                    + ", y se archivará una copia en Documentos\\Tamizajes. ¿Continuar?";
                if (!Tema.Pregunta(this, pregunta))
                    return;

                try
                {
                    Cursor = Cursors.WaitCursor;
                    // Guardar returns the path of the archived copy, which is shown to the user.
                    string copia = Psicosocial.Guardar(imp, dlg.FileName, cEmp.Text, anio);
                    Cursor = Cursors.Default;
                    Tema.Info(this, imp.Validas + " cuestionarios importados.\nCopia archivada en:\n" + copia);
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    Tema.Error(this, "No se pudo importar: " + ex.Message);
                }
                // The grids are refreshed whether or not the save succeeded.
                Pintar();
            }
        }
    }
}
