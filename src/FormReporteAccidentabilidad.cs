/*
 * Shows a filterable grid of the event records in Sst.TE, with one row per event and a closing
 * TOTAL row, plus a status label that summarises the same set. The constructor builds the filter
 * bar and the grid and fills the year and company choices. Only after that does it wire each
 * filter control to Pintar, so the initial selections cause no repaint, and the first fill happens
 * on Shown. Pintar re-reads the records, filters and sorts them, rebuilds every row, and uses
 * Situacion and GeneraAus for the rest columns and counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex {
  // Reporte de accidentabilidad: reposo, días hábiles perdidos, jornadas por lesión y reintegro.
  public class FormReporteAccidentabilidad : Form {
    DataGridView g;
    ComboBox cA;
    ComboBox cE;
    ComboBox cT;
    CheckBox chkAus;
    TextBox txtB;
    Label lblTot;

    public FormReporteAccidentabilidad(string anio, string empresa) {
      Ui.Ventana(this, "Reporte de accidentabilidad", 1300, 740);
      Panel top = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.White };
      Tema.Lbl(top, "Año:", 14, 16, 36, false);
      cA = Tema.Combo(top, 52, 14, 90, null, true);
      Tema.Lbl(top, "Empresa:", 156, 16, 62, false);
      // The company list starts with the TODAS entry, which Pintar treats as no filter, and blank
      // company names are dropped.
      cE = Tema.Combo(top, 220, 14, 230, new object[] { "TODAS" }.Concat(Cat.Empresas.Select(e => (object)Cat.G(e, 0)).Where(e => e.ToString() != "")), true);
      Tema.Lbl(top, "Tipo:", 464, 16, 40, false);
      cT = Tema.Combo(top, 506, 14, 190, new object[] { "TODOS" }.Concat(Sst.ListaO("Tipo", Sst.TiposDef)), true);
      cT.SelectedIndex = 0;
      chkAus = new CheckBox { Text = "Solo los que generan ausentismo", Left = 712, Top = 16, Width = 230 };
      top.Controls.Add(chkAus);
      Tema.Lbl(top, "Buscar:", 948, 16, 52, false);
      txtB = Tema.Txt(top, 1002, 14, 170, false, 24);
      Button bExp = Tema.Btn(top, "Exportar", 1184, 10, 96, null, 30);

      g = Ui.Grilla(new[] { "Cédula|7", "Tipo de evento|9", "Trabajador|13", "Puesto|9", "Departamento|8", "Empresa|8", "Diagnóstico|12",
        "Ausentismo|5", "Fecha registro|6", "Fecha evento|6", "Incapacidad permanente|9", "Inicio descanso|6", "Fin descanso|6",
        "Días reposo|4", "Horas descanso|4", "Días hábiles perdidos|5", "Horas hábiles perdidas|5", "Jornada por secuela|5",
        "Jornadas para IG|5", "Reintegro / situación|11", "Próx. control|6", "Estado|8" }, false);
      g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
      g.ScrollBars = ScrollBars.Both;
      g.ColumnHeadersHeight = 46;
      g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
      // Holds one width per grid column, in header order, and the loop stops at the shorter of the
      // two counts so a mismatch cannot index past the end.
      int[] anchos = { 88, 140, 230, 150, 130, 130, 240, 70, 82, 82, 180, 82, 82, 60, 64, 70, 70, 70, 70, 300, 82, 150 };
      for (int i = 0; i < anchos.Length && i < g.Columns.Count; i++) g.Columns[i].Width = anchos[i];
      // Keeps the cédula column in view while scrolling sideways across the wide grid.
      g.Columns[0].Frozen = true;
      g.Columns[2].Frozen = false;
      WindowState = FormWindowState.Maximized;
      lblTot = Ui.Estado();
      Controls.Add(g);
      Controls.Add(lblTot);
      Controls.Add(top);
      Controls.Add(Ui.Cabecera(this, "Reporte de accidentabilidad: reposo, días hábiles perdidos, jornadas por lesión y reintegro"));

      g.CellFormatting += (s, e) => {
        if (e.RowIndex < 0) return;
        // The totals row is recognised only by the literal TOTAL in its first cell, which Pintar
        // writes there.
        if (Convert.ToString(g.Rows[e.RowIndex].Cells[0].Value) == "TOTAL") {
          e.CellStyle.Font = Tema.Negrita;
          e.CellStyle.BackColor = Tema.Celeste;
          return;
        }
        // Column 19 holds the Situacion text, and its prefix picks red for an ongoing rest, green
        // for a return and grey for anything else.
        if (e.ColumnIndex == 19) {
          string z = Convert.ToString(e.Value);
          e.CellStyle.Font = Tema.Negrita;
          e.CellStyle.ForeColor = z.StartsWith("EN REPOSO") ? Tema.Rojo : z.StartsWith("REINTEGRADO") ? Tema.Verde : Tema.Gris;
        }
      };

      // Offers every year found in a valid event date plus the current year, so the default below
      // is always present. Years are listed newest first, as strings that match the year text
      // Pintar compares.
      List<object> anios = Sst.TE.Filas.Values.Select(x => x.Fecha("Fecha del evento")).Where(f => Seg.HayFecha(f)).Select(f => f.Year)
        .Concat(new[] { DateTime.Today.Year }).Distinct().OrderByDescending(x => x).Select(x => (object)x.ToString()).ToList();
      cA.Items.Add("TODOS");
      foreach (object o in anios) cA.Items.Add(o);
      // A requested year that is not in the list falls back to the current year.
      cA.SelectedItem = anio == null || !cA.Items.Contains(anio) ? DateTime.Today.Year.ToString() : anio;
      if (empresa != null && cE.Items.Contains(empresa)) cE.SelectedItem = empresa;
      else cE.SelectedIndex = 0;

      // Handlers are attached after the initial selections, so setting those selections does not
      // call Pintar before the form is shown.
      foreach (ComboBox c in new[] { cA, cE, cT }) c.SelectedIndexChanged += (s, e) => Pintar();
      chkAus.CheckedChanged += (s, e) => Pintar();
      // Repaints on each keystroke, so the whole grid is rebuilt for every character typed.
      txtB.TextChanged += (s, e) => Pintar();
      bExp.Click += (s, e) => {
        try { Seg.ExportarCsv(g, "Reporte_accidentabilidad_" + cA.Text); }
        catch (Exception ex) { Tema.Error(this, ex.Message); }
      };
      Shown += (s, e) => Pintar();
    }

    /// <summary>
    /// An event counts as generating absence when its normalised Genera Ausentismo value begins
    /// with S.
    /// </summary>
    static bool GeneraAus(Registro e) {
      return Txt.Norm(e["Genera Ausentismo"]).StartsWith("S");
    }

    static string Situacion(Registro e) {
      if (!GeneraAus(e)) return "SIN REPOSO";
      DateTime fin = e.Fecha("FIN DESCANSO");
      if (!Seg.HayFecha(fin)) return "REPOSO SIN FECHAS";
      // Both dates are at midnight, so this is a whole number of days: a rest ending today gives 0
      // and one that ended yesterday gives -1.
      int dias = (int)(fin.Date - DateTime.Today).TotalDays;
      // Counts today as a remaining day, so ending today gives dias 0 and "falta 1 día", and
      // ending in two days gives dias 2 and "faltan 3 días". The return date shown is the day
      // after the end.
      if (dias >= 0)
        return "EN REPOSO: falta" + (dias + 1 == 1 ? " 1 día" : "n " + (dias + 1) + " días") + " (reintegra " + fin.AddDays(1).ToString("dd/MM/yyyy") + ")";
      // A past end date means the worker returned the day after it, and the suffix marks events
      // that Sst.Cerrado does not report as closed.
      return "REINTEGRADO " + fin.AddDays(1).ToString("dd/MM/yyyy") + (Sst.Cerrado(e) ? "" : " - caso abierto");
    }

    void Pintar() {
      string anio = cA.Text, emp = cE.Text, tipo = cT.Text;
      // The search text is normalised once and matched as a substring against cédula, worker,
      // department and diagnosis.
      string t = Txt.Norm(txtB.Text);
      List<Registro> evs = Sst.TE.Filas.Values.Where(e =>
          (anio == "TODOS" || e.Fecha("Fecha del evento").Year.ToString() == anio)
          && (emp == "TODAS" || Txt.MismaEmpresa(e["Empresa"], emp))
          && (tipo == "TODOS" || e["Tipo de Evento"] == tipo)
          && (!chkAus.Checked || GeneraAus(e))
          && (t == "" || Txt.Cedula(e["Cédula"]).Contains(t) || Txt.Norm(e["Trabajador"]).Contains(t)
              || Txt.Norm(e["Departamento"]).Contains(t) || Txt.Norm(e["Diagnóstico"]).Contains(t)))
        .OrderByDescending(e => e.Fecha("Fecha del evento")).ToList();
      g.Rows.Clear();
      // Shows zero as 0 and other values with up to two decimals, so 2.5 stays 2.5 and 3.456
      // becomes 3.46.
      Func<double, string> num = x => x == 0 ? "0" : x.ToString("0.##");
      foreach (Registro d in evs) {
        int f = g.Rows.Add(Txt.Cedula(d["Cédula"]), d["Tipo de Evento"], d["Trabajador"], d["Puesto de Trabajo"], d["Departamento"], d["Empresa"],
          d["Diagnóstico"], d["Genera Ausentismo"], Seg.F(d.Fecha("Fecha Registro")), Seg.F(d.Fecha("Fecha del evento")), d["INCAPACIDAD PERMANENTE"],
          Seg.F(d.Fecha("INICIO DESCANSO")), Seg.F(d.Fecha("FIN DESCANSO")), num(d.Num("Días Reposo")), num(d.Num("Horas de descanso")),
          num(d.Num("DÍAS HÁBILES PERDIDOS")), num(d.Num("HORAS HÁBILESPERDIDAS")), num(d.Num("JORNADA EQUIVALENTE POR SECUELA")),
          num(d.Num("JORNADAS PARA IG")), Situacion(d), Seg.F(d.Fecha("Fecha Control")), d["Estado del Evento"]);
        // Keeps the source record on each data row, while the totals row gets no Tag.
        g.Rows[f].Tag = d;
      }
      // Situacion is evaluated against today's date, so this count reflects the day the grid is
      // painted.
      int enReposo = evs.Count(e => Situacion(e).StartsWith("EN REPOSO"));
      // The totals line up with the same columns: the event count sits under type, the rest count
      // under Ausentismo, the sums under the numeric columns and the in-rest count under the
      // situation column.
      g.Rows.Add("TOTAL", evs.Count + " evento(s)", "", "", "", "", "", evs.Count(GeneraAus) + " con reposo", "", "", "", "", "",
        num(evs.Sum(e => e.Num("Días Reposo"))), num(evs.Sum(e => e.Num("Horas de descanso"))),
        num(evs.Sum(e => e.Num("DÍAS HÁBILES PERDIDOS"))), num(evs.Sum(e => e.Num("HORAS HÁBILESPERDIDAS"))),
        num(evs.Sum(e => e.Num("JORNADA EQUIVALENTE POR SECUELA"))), num(evs.Sum(e => e.Num("JORNADAS PARA IG"))),
        enReposo + " en reposo hoy", "", "");
      lblTot.ForeColor = Tema.Gris;
      lblTot.Text = evs.Count + " evento(s)  ·  " + num(evs.Sum(e => e.Num("Días Reposo"))) + " días de reposo  ·  "
        + num(evs.Sum(e => e.Num("DÍAS HÁBILES PERDIDOS"))) + " días hábiles perdidos  ·  "
        + num(evs.Sum(e => e.Num("JORNADAS PARA IG"))) + " jornadas para el IG  ·  "
        + enReposo + " en reposo hoy  ·  "
        + evs.Count(e => e["INCAPACIDAD PERMANENTE"] != "" && !Txt.Norm(e["INCAPACIDAD PERMANENTE"]).StartsWith("SIN")) + " con incapacidad permanente";
    }
  }
}
