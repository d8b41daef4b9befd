/*
 * Builds a year-over-year comparison window. Changing the base year, the number of prior years or
 * the company calls Calcular, which gets a Resultado from ComparativaAnual.Calcular, rebuilds the
 * grid's year and variation columns and adds one row per series, with the Serie kept in the row's
 * Tag. The grid's CellFormatting and the chart panel's Paint both read the shared res field and
 * the selected row's Serie. When the form is first shown, the MDT indicators are prepared and
 * historical values seeded, with any failure ignored, and then the first calculation runs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
  // Comparativa interanual: para el año base y los años anteriores elegidos,
  // arma una tabla de indicadores con una columna por año y dos columnas de
  // variación (frente al año anterior y frente al primer año), y un gráfico de
  // barras del indicador elegido. Los valores ya reportados al MDT se muestran
  // en celeste; el resto es calculado con CALNEVEX.
  public class FormComparativa : Form
  {
    ComboBox cBase, cEmp;
    NumericUpDown nAnios;
    DataGridView g;
    Panel graf;
    Label lbl, lNota;
    /// <summary>
    /// Stays null until the first call to ComparativaAnual.Calcular succeeds; CellFormatting, the
    /// PDF button and Dibujar all check it before using it.
    /// </summary>
    ComparativaAnual.Resultado res;   // null hasta calcular

    public FormComparativa(int anio, string empresa)
    {
      Ui.Ventana(this, "Comparativa interanual", 1260, 760);
      WindowState = FormWindowState.Maximized;

      var filtro = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                                         BackColor = Color.White, Padding = new Padding(6, 6, 6, 4) };
      Func<string, Label> etq = t => new Label { Text = t, AutoSize = true,
                                                 Margin = new Padding(6, 10, 2, 2) };

      cBase = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70,
                             Margin = new Padding(2, 7, 8, 2) };
      // Base years are listed from the current year down to 2021, newest first.
      for (int a = DateTime.Today.Year; a >= 2021; a--) cBase.Items.Add(a.ToString());
      Ui.Seleccionar(cBase, anio.ToString());

      nAnios = new NumericUpDown { Minimum = 1, Maximum = 5, Width = 50,
                                   Margin = new Padding(2, 7, 8, 2) };
      // Setting a NumericUpDown value outside 1–5 throws ArgumentOutOfRangeException, so an
      // out-of-range or failing default falls back to 5.
      try { nAnios.Value = ComparativaAnual.AniosPorDefecto(); } catch { nAnios.Value = 5; }

      cEmp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230,
                            Margin = new Padding(2, 7, 8, 2) };
      cEmp.Items.Add("TODAS");
      foreach (string e in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != "")) cEmp.Items.Add(e);
      Ui.Seleccionar(cEmp, empresa ?? "TODAS");
      // If the requested company is not in the list, the first item, "TODAS", is selected.
      if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;

      var bCalc = Tema.Btn(this, "Calcular", 0, 0, 90, Tema.Azul, 32);
      var bInf  = Tema.Btn(this, "Informe PDF", 0, 0, 110, Tema.Verde, 32);
      var bExp  = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
      filtro.Controls.AddRange(new Control[] { etq("Año base:"), cBase,
        etq("comparar con"), nAnios, etq("años anteriores ·  Empresa:"), cEmp, bCalc, bInf, bExp });
      foreach (var b in new[] { bCalc, bInf, bExp }) b.Margin = new Padding(3, 4, 3, 4);

      // The grid starts with only the indicator column; Calcular keeps column 0 and replaces
      // everything after it on each run.
      g = Ui.Grilla(new[] { "Indicador|30" }, false);

      graf = new Panel { Dock = DockStyle.Bottom, Height = 300, BackColor = Color.White };
      graf.Paint += (s, e) => Dibujar(e.Graphics);
      graf.Resize += (s, e) => graf.Invalidate();
      lNota = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = Tema.Gris,
                          BackColor = Color.White, Padding = new Padding(8, 3, 0, 0) };
      lbl = Ui.Estado();
      // Docked controls added later are laid out first, so the header ends up on top with the
      // filter below it. At the bottom, the status label sits lowest, then the note, the chart and
      // the splitter that resizes it, and the grid fills the rest.
      Controls.Add(g);
      Controls.Add(new Splitter { Dock = DockStyle.Bottom, Height = 4 });
      Controls.Add(graf);
      Controls.Add(lNota);
      Controls.Add(lbl);
      Controls.Add(filtro);
      Controls.Add(Ui.Cabecera(this, "Comparativa interanual: ausentismo, accidentabilidad, vigilancia, plan anual e indicadores del MDT"));
      // Moving to another row repaints the chart for that series and shows its note.
      g.CurrentCellChanged += (s, e) => { graf.Invalidate();
        var q = Sel(); lNota.Text = q == null ? "" : q.Nota; };
      g.CellFormatting += (s, e) =>
      {
        // A row index of -1 is the header row.
        if (e.RowIndex < 0 || res == null) return;
        var serie = g.Rows[e.RowIndex].Tag as ComparativaAnual.Serie;
        if (serie == null) return;
        var anios = res.Anios.ToList();
        // columnas de años: azul para los valores reportados al MDT, negrita para el año base
        if (e.ColumnIndex >= 1 && e.ColumnIndex <= anios.Count)
        {
          // Year columns start at index 1 because column 0 holds the indicator name.
          int an = anios[e.ColumnIndex - 1];
          if (serie.Fuente.ContainsKey(an) && serie.Fuente[an] == "HISTÓRICO REPORTADO") e.CellStyle.ForeColor = Tema.Azul;
          if (an == res.Base) e.CellStyle.Font = Tema.Negrita;
        }
        // columna de variación: verde si el indicador mejora, rojo si empeora
        if (e.ColumnIndex == anios.Count + 1)
        {
          // Only the first variation column gets this colouring. With three years, the year
          // columns are 1–3, column 4 compares base with base−1 and is coloured, and column 5,
          // which compares against the first listed year, keeps the default style.
          bool? m = ComparativaAnual.Mejora(serie, res.Base, res.Base - 1);
          // A null from Mejora means no direction, shown in gray.
          e.CellStyle.ForeColor = m == true ? Tema.Verde : m == false ? Tema.Rojo : Tema.Gris;
          e.CellStyle.Font = Tema.Negrita;
        }
      };
      bCalc.Click += (s, e) => Calcular();
      bInf.Click += (s, e) =>
      {
        if (res == null) return;
        // The cursor is reset before the PDF is opened and again in the catch, so it never stays
        // as the wait cursor.
        try { Cursor = Cursors.WaitCursor; string p = ComparativaAnual.InformePdf(res); Cursor = Cursors.Default; Ui.Abrir(p); }
        catch (Exception x) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo generar el informe: " + x.Message); }
      };
      bExp.Click += (s, e) => { try { Seg.ExportarCsv(g, "Comparativa_" + cBase.Text); } catch (Exception x) { Tema.Error(this, x.Message); } };
      // These handlers are attached after the initial selections are made, so the constructor does
      // not trigger a calculation; the first one runs from Shown.
      cBase.SelectedIndexChanged += (s, e) => Calcular();
      cEmp.SelectedIndexChanged += (s, e) => Calcular();
      nAnios.ValueChanged += (s, e) => Calcular();
      // Preparation errors are swallowed so the comparison still calculates with whatever data
      // exists.
      Shown += (s, e) => { try { IndicadoresMdt.Preparar(); IndicadoresMdt.SembrarHistoricos(); } catch { } Calcular(); };
    }

    ComparativaAnual.Serie Sel() { return g.CurrentRow == null ? null : g.CurrentRow.Tag as ComparativaAnual.Serie; }

    public void Calcular()
    {
      int anio;
      // Returns quietly if the base year text is not an integer or no company is selected.
      if (!int.TryParse(cBase.Text, out anio) || cEmp.SelectedItem == null) return;
      try
      {
        Cursor = Cursors.WaitCursor;
        // The selected series name is remembered so that the same indicator can be selected again
        // after the grid is rebuilt.
        string quedo = Sel() != null ? Sel().Nombre : null;
        res = ComparativaAnual.Calcular(anio, (int)nAnios.Value, cEmp.Text);
        // recordar la elección
        try { Db.GuardarConfig("COMPARATIVA_ANIOS", ((int)nAnios.Value).ToString()); } catch { }
        var anios = res.Anios.ToList();

        // Rows are cleared before columns are removed, and every column after the first is
        // removed.
        g.Rows.Clear();
        while (g.Columns.Count > 1) g.Columns.RemoveAt(1);
        foreach (int a in anios)
          g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = a.ToString(), FillWeight = 9,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Var. " + anio + " / " + (anio - 1),
          FillWeight = 10, SortMode = DataGridViewColumnSortMode.NotSortable,
          DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Var. " + anio + " / " + anios[0],
          FillWeight = 10, SortMode = DataGridViewColumnSortMode.NotSortable,
          DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });

        foreach (var s in res.Series)
        {
          var fila = new System.Collections.Generic.List<object>();
          // Series whose unit is "%" get a " (%)" suffix, the same one the chart title uses.
          fila.Add(s.Nombre + (s.Unidad == "%" ? " (%)" : ""));
          fila.AddRange(anios.Select(a => (object)ComparativaAnual.Valor(s, a)));
          fila.Add(ComparativaAnual.Variacion(s, anio, anio - 1));
          fila.Add(ComparativaAnual.Variacion(s, anio, anios[0]));
          int i = g.Rows.Add(fila.ToArray());
          // The Serie in the Tag is what Sel, CellFormatting and the chart read back.
          g.Rows[i].Tag = s;
          // Setting CurrentCell raises CurrentCellChanged, which repaints the chart and updates
          // the note for the restored row.
          if (s.Nombre == quedo) g.CurrentCell = g.Rows[i].Cells[0];
        }
        lbl.ForeColor = Tema.Gris;
        lbl.Text = "* (en azul) = valor oficial ya reportado al MDT · sin marca = calculado con CALNEVEX · — = sin datos · elija una fila para ver su gráfico · variación = (año base − año comparado) / año comparado x 100";
        graf.Invalidate();
      }
      catch (Exception ex) { lbl.ForeColor = Tema.Rojo; lbl.Text = "No se pudo calcular la comparativa: " + ex.Message; }
      finally { Cursor = Cursors.Default; }
    }

    void Dibujar(Graphics gr)
    {
      gr.SmoothingMode = SmoothingMode.AntiAlias;
      gr.Clear(Color.White);
      var s = Sel();
      if (res == null || s == null)
      {
        gr.DrawString("Elija un indicador de la tabla para ver su gráfico de barras por año.", Tema.Normal, Brushes.Gray, 16, 16);
        return;
      }
      var anios = res.Anios.ToList();
      float izq = 60, abajo = 44;
      float w = graf.ClientSize.Width - izq - 30, h = graf.ClientSize.Height - abajo - 40;
      gr.DrawString(s.Nombre + (s.Unidad == "%" ? " (%)" : ""), Tema.Negrita, new SolidBrush(Tema.Azul), 16, 10);
      // Only years with data count toward the maximum, and DefaultIfEmpty(0) avoids an exception
      // when there are none. A result of 0 or less becomes 1, then 15% headroom is added. For
      // example, a tallest value of 8 gives 9.2, so the scale reads 0.00, 2.30, 4.60, 6.90, 9.20,
      // using two decimals because the maximum is below 10.
      double max = anios.Where(s.Tiene).Select(a => s.V[a]).DefaultIfEmpty(0).Max();
      if (max <= 0) max = 1;
      max *= 1.15;
      // grilla horizontal y escala
      using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
        for (int i = 0; i <= 4; i++)
        {
          // i = 0 is the baseline at abajo + h, and each step moves up a quarter of the plot
          // height.
          float y = abajo + h - (float)(h * i / 4.0);
          gr.DrawLine(pen, izq, y, izq + w, y);
          gr.DrawString((max * i / 4.0).ToString(max < 10 ? "0.00" : "#,##0"), Tema.Sub, Brushes.Gray, 4, y - 8);
        }
      // Each year gets an equal slice of the width, and the bar is 55% of that slice, capped at 80
      // px. For example, a width of 1000 split over 5 years gives 200 per year and a bar of
      // min(80, 110) = 80.
      float anchoGrupo = w / anios.Count;
      float anchoBarra = Math.Min(80f, anchoGrupo * 0.55f);
      for (int k = 0; k < anios.Count; k++)
      {
        int an = anios[k];
        float x = izq + anchoGrupo * k + anchoGrupo / 2f;
        gr.DrawString(an.ToString(), an == res.Base ? Tema.Negrita : Tema.Normal, Brushes.Black, x - 16, abajo + h + 6);
        // A year without data gets a label instead of a bar, and continue also skips its variation
        // text.
        if (!s.Tiene(an)) { gr.DrawString("sin datos", Tema.Sub, Brushes.Gray, x - 24, abajo + h - 18); continue; }
        // Bar height is proportional to value / max, so the padded maximum keeps the tallest bar
        // below the top.
        float altura = (float)(h * s.V[an] / max);
        Color col = s.Fuente.ContainsKey(an) && s.Fuente[an] == "HISTÓRICO REPORTADO"
          ? Color.FromArgb(155, 194, 230)          // valor ya reportado al MDT: celeste
          : an == res.Base ? Tema.Azul : Color.FromArgb(91, 155, 213);
        using (var br = new SolidBrush(col)) gr.FillRectangle(br, x - anchoBarra / 2, abajo + h - altura, anchoBarra, altura);
        string tv = ComparativaAnual.Valor(s, an);
        var sz = gr.MeasureString(tv, Tema.Sub);
        gr.DrawString(tv, Tema.Sub, Brushes.Black, x - sz.Width / 2, abajo + h - altura - 30);
        // The first year has no earlier year to compare with; every later year shows its change
        // against the previous listed year, 16 px above the bar, with its value text 30 px above.
        if (k > 0)
        {
          string v = ComparativaAnual.Variacion(s, an, anios[k - 1]);
          bool? m = ComparativaAnual.Mejora(s, an, anios[k - 1]);
          var vsz = gr.MeasureString(v, Tema.Sub);
          using (var cv = new SolidBrush(m == true ? Tema.Verde : m == false ? Tema.Rojo : Color.Gray))
            gr.DrawString(v, Tema.Sub, cv, x - vsz.Width / 2, abajo + h - altura - 16);
        }
      }
      gr.DrawString("celeste = valor reportado al MDT · azul = calculado por CALNEVEX (año base en azul oscuro) · debajo de cada valor: variación frente al año anterior",
        Tema.Sub, Brushes.Gray, izq, graf.ClientSize.Height - 18);
    }
  }
}
