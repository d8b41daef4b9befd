/*
 * Builds the absence-report window: a filter strip with a date range, dependency, search text and
 * an "only current" box sits above four tabs, each holding one grid. Any filter change calls
 * Pintar, which clears and refills all four grids and then calls Totales. Totales writes a status
 * line for the selected tab only, so switching tabs recalculates just that line. The first fill
 * waits for the Shown event, after the shared tables are synchronized, and Exportar saves the grid
 * of the active tab.
 */
namespace Calnevex {
    using System;
    using System.Linq;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Collections.Generic;
    /// <summary>
    /// Reportes de ausentismo con rango de fechas explícito: reposos (incluidos certificados externos),
    /// citas externas, indicaciones médicas y resumen del período.
    /// </summary>
    public class FormReportes : Form {
        /// <summary>
        /// Refills every grid whatever tab is visible. Both dates are cut to midnight, so the time
        /// part of the pickers never narrows the range.
        /// </summary>
        void Pintar() {
            DateTime d = dDesde.Value.Date, h = dHasta.Value.Date;
            gAus.Rows.Clear();
            /* Los reposos con evento registrado muestran su número de evento en rojo */
            try { Db.Sincronizar("ReposoEvento"); } catch { }
            foreach (Registro r in Seg.Reposos(d, h, Dep, txtBuscar.Text)) {
                // Values go in the same order as the gAus columns. The Horas cell is days × 8, so
                // a 3-day leave shows 24, and the last cell holds the event number.
                int f = gAus.Rows.Add(Seg.F(r.Fecha("FECHA")), Txt.Cedula(r["CÉDULA"]), r["COLABORADOR"], r["PUESTO"], r["ÁREA"],
                    r["TIPO REPOSO"], Seg.F(r.Fecha("INICIO REPOSO")), Seg.F(r.Fecha("FIN REPOSO")), r["HORA REPOSO"], r.Num("DÍAS REPOSO"),
                    r.Num("DÍAS REPOSO") * 8, r["OBSERVACIONES MÉDICAS"], Cat.NombreDe(r["MÉDICO"]),
                    ReposoEvento.EventoDe(r.Clave));
                // Only column 13 (Evento SST) turns red, and only when EventoDe returns a
                // non-empty number.
                if (ReposoEvento.EventoDe(r.Clave) != "") gAus.Rows[f].Cells[13].Style.ForeColor = Tema.Rojo;
            }
            /* Certificados externos del período: se suman al ausentismo (solo con dependencia TODOS)
             * y se distinguen por color. */
            try { Db.Sincronizar("CertificadosExternos"); } catch { }
            List<Registro> certExt = Dep == "TODOS" ? CertExternos.EnPeriodo(d, h, txtBuscar.Text)
                : new List<Registro>();
            foreach (Registro r in certExt) {
                // The observation text is "CERTIFICADO EXTERNO" plus the issuer, " · institution"
                // when there is one, " (sin validar)" unless VALIDADO is exactly "SI", and then
                // the diagnosis.
                int f = gAus.Rows.Add(Seg.F(r.Fecha("FECHA_RECEPCION")), r["CEDULA"], r["COLABORADOR"], r["PUESTO"], r["AREA"],
                    r["CONTINGENCIA"], Seg.F(r.Fecha("FECHA_INICIO")), Seg.F(r.Fecha("FECHA_FIN")), "",
                    r.Num("DIAS"), r.Num("DIAS") * 8,
                    "CERTIFICADO EXTERNO " + r["EMISOR"] + (r["INSTITUCION"] != "" ? " · " + r["INSTITUCION"] : "")
                    + (r["VALIDADO"] == "SI" ? "" : " (sin validar)") + " · " + r["DIAGNOSTICO"], r["MEDICO_EMISOR"],
                    ReposoEvento.EventoDe(r.Clave));
                // The whole row is tinted blue. Ordinary leave rows only colour their event cell.
                gAus.Rows[f].DefaultCellStyle.ForeColor = Color.FromArgb(0, 102, 153);
            }

            gCitas.Rows.Clear();
            foreach (Registro r in Seg.CitasExternas(d, h, txtBuscar.Text)) {
                // The area comes from the patient lookup; when no patient is found it stays empty.
                Paciente p = Srv.Paciente(r["CEDULA"]);
                // Hours are stored as text formatted "0.##", and Totales parses this text back to
                // add up the hours.
                gCitas.Rows.Add(Seg.F(r.Fecha("FECHA_CITA")), Txt.Cedula(r["CEDULA"]), r["NOMBRE_COMPLETO"], p != null ? p.Area : "",
                    r["MOTIVO_SALIDA"], r["ESPECIALIDAD"], r["HOSPITAL_ASIGNADO"], r["HORA_SALIDA"], r["HORA_RETORNO"],
                    Seg.HorasDerivacion(r).ToString("0.##"), r["ESTADO"]);
            }

            gInd.Rows.Clear();
            // The "only current" flag is passed to the query. Line breaks in the indications are
            // flattened, with \r removed and \n turned into " | ", so each indication fits on one
            // grid row.
            foreach (Seg.FilaInd f in Seg.Indicaciones(d, h, Dep, txtBuscar.Text, chkVig.Checked))
                gInd.Rows.Add(Seg.F(f.R.Fecha("FECHA")), Txt.Cedula(f.R["CÉDULA"]), f.R["COLABORADOR"], f.R["PUESTO"], f.R["ÁREA"],
                    Seg.F(f.Vence), f.Dias, f.Estado, f.R["INDICACIONES MÉDICAS"].Replace("\r", "").Replace("\n", " | "),
                    Cat.NombreDe(f.R["MÉDICO"]));

            gRes.Rows.Clear();
            // Each summary row has three strings: section, indicator and value.
            foreach (string[] r in Seg.ResumenPeriodo(d, h, Dep)) gRes.Rows.Add(r[0], r[1], r[2]);
            // Runs last so the status line counts the rows just added.
            Totales();
        }
        /// <summary>
        /// The case numbers follow the tab order set in the constructor; case 3, the summary, falls
        /// to default.
        /// </summary>
        void Totales() {
            lblEstado.ForeColor = Tema.Gris;
            switch (tabs.SelectedIndex) {
                case 0: {
                    // Adds up cell 9, the Días column, so the sum is in days. Rows of 2 and 3 days
                    // give "5 día(s) · 40 horas".
                    double hrs = gAus.Rows.Cast<DataGridViewRow>().Sum(delegate (DataGridViewRow r) { return Convert.ToDouble(r.Cells[9].Value); });
                    // Collaborators are counted as distinct values in the Cédula cell.
                    lblEstado.Text = gAus.Rows.Count + " reposo(s)  ·  " + hrs + " día(s)  ·  " + (hrs * 8) + " horas de incapacidad  ·  "
                        + gAus.Rows.Cast<DataGridViewRow>().Select(delegate (DataGridViewRow r) { return r.Cells[1].Value; }).Distinct().Count() + " colaborador(es)";
                    break;
                }
                case 1:
                    // Cell 9 holds hour text; text that does not parse counts as 0.
                    double hc = gCitas.Rows.Cast<DataGridViewRow>().Sum(delegate (DataGridViewRow r) { double v; return double.TryParse(Convert.ToString(r.Cells[9].Value), out v) ? v : 0; });
                    lblEstado.Text = gCitas.Rows.Count + " cita(s) externa(s) agendadas en el período  ·  " + hc.ToString("0.##") + " horas de ausentismo por citas"; break;
                case 2:
                    // Counts only rows whose Estado cell is exactly "POR VENCER".
                    lblEstado.Text = gInd.Rows.Count + " indicación(es)  ·  " + gInd.Rows.Cast<DataGridViewRow>().Count(delegate (DataGridViewRow r) { return Convert.ToString(r.Cells[7].Value) == "POR VENCER"; }) + " por vencer en 5 días o menos"
                        + (chkVig.Checked ? "  ·  mostrando solo vigentes (sin filtro de fechas)" : ""); break;
                default: lblEstado.Text = "Indicadores calculados con los filtros de fecha y dependencia."; break;
            }
        }
        DateTimePicker dDesde, dHasta;
        ComboBox cmbDep;
        TextBox txtBuscar;
        CheckBox chkVig;
        TabControl tabs;
        Label lblEstado;
        DataGridView gAus, gCitas, gInd, gRes;
        string Dep { get { return cmbDep.SelectedItem as string ?? "TODOS"; } }
        public FormReportes(int pestaña = 0) {
            Ui.Ventana(this, "Reportes", 1260, 740);
            Panel filtros = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.White };
            Tema.Lbl(filtros, "Desde:", 14, 14, 48);
            // The default range runs from the first of the current month to the current date, the
            // picker's initial value for Hasta.
            dDesde = new DateTimePicker { Left = 64, Top = 12, Width = 112, Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
            filtros.Controls.Add(dDesde);
            Tema.Lbl(filtros, "Hasta:", 186, 14, 46);
            dHasta = new DateTimePicker { Left = 234, Top = 12, Width = 112, Format = DateTimePickerFormat.Short };
            filtros.Controls.Add(dHasta);
            /* Atajos de periodo: mes en curso y año en curso */
            Button btnMes = Tema.Btn(filtros, "Este mes", 354, 10, 80, null, 28);
            Button btnAñoCorrido = Tema.Btn(filtros, "Este año", 440, 10, 80, null, 28);
            Tema.Lbl(filtros, "Dependencia:", 534, 14, 90);
            cmbDep = Tema.Combo(filtros, 626, 12, 90, new object[] { "TODOS", "DM", "IESS" }, true); cmbDep.SelectedIndex = 0;
            Tema.Lbl(filtros, "Buscar:", 730, 14, 52);
            txtBuscar = Tema.Txt(filtros, 784, 12, 180);
            chkVig = new CheckBox { Text = "Indicaciones: solo vigentes", Left = 974, Top = 14, Width = 190, Checked = true };
            filtros.Controls.Add(chkVig);
            Button btnX = Tema.Btn(filtros, "Exportar", 1166, 10, 76, null, 28);
            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
            // These column positions are fixed by the cell indexes used in Pintar and Totales (9
            // Días, 13 Evento SST).
            gAus = Ui.Grilla(new[] { "Fecha|8", "Cédula|8", "Colaborador|16", "Puesto|11", "Área|10", "Tipo de reposo|12", "Inicio|8", "Fin|8", "Hora|5", "Días|4", "Horas|5", "Observaciones|15", "Médico|12", "Evento SST|8" }, false);
            gCitas = Ui.Grilla(new[] { "Fecha cita|8", "Cédula|9", "Paciente|18", "Área|12", "Motivo|11", "Especialidad|13", "Hospital|16", "Salida|6", "Retorno|6", "Horas|5", "Estado|8" }, false);
            gInd = Ui.Grilla(new[] { "Emisión|7", "Cédula|8", "Colaborador|16", "Puesto|11", "Área|11", "Vence|7", "Días|4", "Estado|9", "Indicaciones|30", "Médico|11" }, false);
            gRes = Ui.Grilla(new[] { "Sección|28", "Indicador|52", "Valor|20" }, false);
            // This order sets each tab index, and Totales and the export array depend on it.
            foreach (Tuple<string, DataGridView> t in new[] { Tuple.Create("Ausentismo (reposos)", gAus), Tuple.Create("Citas externas", gCitas), Tuple.Create("Indicaciones y reubicaciones", gInd), Tuple.Create("Resumen del período", gRes) }) {
                TabPage tp = new TabPage(t.Item1) { BackColor = Color.White }; tp.Controls.Add(t.Item2); tabs.TabPages.Add(tp);
            }
            // Only the Estado column (7) is styled: VENCIDO in grey, POR VENCER in amber, any
            // other value in green.
            gInd.CellFormatting += delegate (object s, DataGridViewCellFormattingEventArgs e) {
                if (e.RowIndex < 0 || e.ColumnIndex != 7) return;
                string v = Convert.ToString(e.Value);
                e.CellStyle.Font = Tema.Negrita;
                e.CellStyle.ForeColor = v == "VENCIDO" ? Tema.Gris : v == "POR VENCER" ? Color.FromArgb(156, 87, 0) : Tema.Verde;
            };
            gRes.CellFormatting += delegate (object s, DataGridViewCellFormattingEventArgs e) {
                // A summary row with a non-empty Sección cell is a section heading and is shown
                // bold on a shaded background.
                if (e.RowIndex >= 0 && Convert.ToString(gRes.Rows[e.RowIndex].Cells[0].Value) != "") { e.CellStyle.Font = Tema.Negrita; e.CellStyle.BackColor = Color.FromArgb(242, 246, 252); }
            };
            lblEstado = Ui.Estado();
            Controls.Add(tabs); Controls.Add(lblEstado); Controls.Add(filtros);
            Controls.Add(Ui.Cabecera(this, "Reportes: ausentismo, citas externas, indicaciones y resumen"));
            /* Se abre en la pestaña pedida */
            tabs.SelectedIndex = Math.Max(0, Math.Min(tabs.TabPages.Count - 1, pestaña));

            // The handlers are attached only after the initial values are set, so nothing paints
            // before Shown. Each assignment that changes a date repaints separately.
            btnMes.Click += delegate { dDesde.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); dHasta.Value = DateTime.Today; };
            btnAñoCorrido.Click += delegate { dDesde.Value = new DateTime(DateTime.Today.Year, 1, 1); dHasta.Value = DateTime.Today; };
            foreach (Control c in new Control[] { dDesde, dHasta }) ((DateTimePicker)c).ValueChanged += delegate { Pintar(); };
            cmbDep.SelectedIndexChanged += delegate { Pintar(); };
            // Every keystroke repaints all four grids.
            txtBuscar.TextChanged += delegate { Pintar(); };
            chkVig.CheckedChanged += delegate { Pintar(); };
            tabs.SelectedIndexChanged += delegate { Totales(); };
            btnX.Click += delegate {
                DataGridView[] todas = new[] { gAus, gCitas, gInd, gRes };
                // The file name is the first word of the tab title plus both dates in yyyyMMdd.
                // The array order has to match the tabs.
                try { Seg.ExportarCsv(todas[tabs.SelectedIndex], tabs.SelectedTab.Text.Split(' ')[0] + "_" + dDesde.Value.ToString("yyyyMMdd") + "_" + dHasta.Value.ToString("yyyyMMdd")); }
                catch (Exception e) { Tema.Error(this, e.Message); }
            };
            /* Al mostrarse se sincronizan las tablas compartidas y se pinta el reporte. */
            Shown += delegate {
                // The wait cursor covers only the sync. On failure the error is shown and the
                // report is still painted from the local data.
                try { this.Cursor = Cursors.WaitCursor; Db.Sincronizar("Historial", "Derivaciones", "Nomina", "OrdenesSalida", "Fichas", "PreChequeo", "NoAptos"); } catch (Exception e) { Tema.Error(this, "Sin conexión con la base compartida: " + e.Message); } finally { this.Cursor = Cursors.Default; }
                Pintar();
            };
        }
    }
}
