/*
 * Windows Forms screen that loads crew rows through Tripulacion, shows per-vessel totals in one
 * grid and a filtered per-person grid below it, and launches the boarding, movements, record,
 * mail, PDF and CSV actions on the chosen rows. Refrescar reloads everything from the shared data,
 * rebuilds the vessel list and the totals, then calls Pintar. Pintar filters the cached list by
 * the four filter controls and redraws the rows, tagging each with its Fila. Sel and Visibles read
 * those tags back, so every action works on what Pintar last drew. The pintando flag stops Pintar
 * from running while Refrescar rebuilds the vessel combo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
// =====================================================================
// FormTripulacion — quién está EMBARCADO y quién DESEMBARCADO, en qué
// barco, con sus pendientes (FEMO, certificado médico, incapacidad,
// accidente, restricción laboral), concentrado en una sola lista.
// =====================================================================
namespace Calnevex
{
    public class FormTripulacion : Form
    {
        DataGridView grid, gTot;
        ComboBox cBarco, cEstado;
        CheckBox chkPend;
        TextBox txtBuscar;
        Label lblEstado;
        /// <summary>
        /// Full result of the last Tripulacion.Calcular; Pintar filters it in memory without
        /// reloading, and it is also handed whole to FormRegistroEmbarque.
        /// </summary>
        List<Tripulacion.Fila> todas = new List<Tripulacion.Fila>();
        /// <summary>
        /// True while Refrescar clears and refills cBarco, whose SelectedIndexChanged would
        /// otherwise call Pintar on a half-built list.
        /// </summary>
        bool pintando;
        static readonly Color Naranja = Color.FromArgb(156, 87, 0);

        public FormTripulacion()
        {
            Ui.Ventana(this, "Tripulación: embarcados y desembarcados", 1380, 800);

            Panel acc = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White };
            Button ba = Tema.Btn(acc, "Registrar embarque / desembarque", 14, 12, 236, Tema.Verde, 34);
            Button bc = Tema.Btn(acc, "Movimientos", 256, 12, 110, null, 34);
            Button be = Tema.Btn(acc, "Exportar a Excel", 372, 12, 130, null, 34);
            Button bi = Tema.Btn(acc, "PDF para Flota / T. Humano", 508, 12, 210, Tema.Rojo, 34);
            Button bcor = Tema.Btn(acc, "Enviar por correo (elegidos)", 724, 12, 214, Tema.Azul, 34);
            Button cb = Tema.Btn(acc, "Cambios de barco (T. Humano)", 944, 12, 220, null, 34);
            Button bu = Tema.Btn(acc, "Actualizar", 1170, 12, 100, null, 34);
            Tema.Lbl(acc, "Barco:", 14, 56, 50);
            cBarco = Tema.Combo(acc, 66, 54, 240, null);
            Tema.Lbl(acc, "Estado:", 322, 56, 52);
            cEstado = Tema.Combo(acc, 376, 54, 160, new object[]{"TODOS","EMBARCADO","DESEMBARCADO","SIN REGISTRO"}); cEstado.SelectedIndex = 0;
            chkPend = new CheckBox { Text = "Solo con pendientes (FEMO, certificado, baja, accidente, restricción)", Left = 552, Top = 54, Width = 470, Height = 26 };
            acc.Controls.Add(chkPend);
            Tema.Lbl(acc, "Buscar:", 1030, 56, 52);
            txtBuscar = Tema.Txt(acc, 1084, 54, 200);

            gTot = Ui.Grilla(new[] { "Barco|20", "Tripulantes|8", "Embarcados|8", "Desembarcados|9", "Sin registro|8",
                                     "En baja médica|8", "FEMO vencida|8", "FEMO por vencer|8", "Sin cert. de embarque|9",
                                     "Accidente abierto|8", "Con restricción|8" });
            gTot.Dock = DockStyle.Top; gTot.Height = 170;

            grid = Ui.Grilla(new[] { "Trabajador|20", "Cédula|8", "Puesto|12", "Estado|9", "Barco asignado|10",
                "Barco actual|11", "Desde|7", "Días|4", "FEMO|7", "FEMO vence|7", "Último certificado|14",
                "Certificado pendiente|11", "Baja médica hoy|11", "Hasta|7", "Reintegro|7", "Accidente abierto|10", "Restricción vigente|16" }, true);
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.ScrollBars = ScrollBars.Both;
            // One width per detail column, in the same order as the headers above (17 each).
            int[] an = { 240, 88, 150, 110, 140, 170, 80, 46, 92, 82, 220, 190, 170, 80, 80, 200, 320 };
            for (int i = 0; i < an.Length; i++) grid.Columns[i].Width = an[i];
            // The name column stays in view while the wide grid scrolls sideways.
            grid.Columns[0].Frozen = true;

            lblEstado = Ui.Estado();
            Label lSep = new Label { Dock = DockStyle.Top, Height = 6, BackColor = Tema.Fondo };

            // Top-docked controls added later sit above those added earlier, so the header ends up
            // topmost, then the action panel, then the totals and the separator.
            Controls.Add(grid); Controls.Add(lSep); Controls.Add(gTot); Controls.Add(lblEstado); Controls.Add(acc);
            Controls.Add(Ui.Cabecera(this, "Tripulación: quién está embarcado o desembarcado, en qué barco y qué tiene pendiente"));

            // Styles are chosen by header text, not column index, so renaming a header in the
            // Grilla array silently drops its colouring; FEMO, for example, shows VENCIDA red, POR
            // VENCER orange, VIGENTE green and anything else grey.
            grid.CellFormatting += (s, e) => {
                if (e.RowIndex < 0) return;
                string v = Convert.ToString(e.Value);
                string c = grid.Columns[e.ColumnIndex].HeaderText;
                if (c == "Estado") { e.CellStyle.Font = Tema.Negrita; e.CellStyle.ForeColor = v == "EMBARCADO" ? Tema.Azul : v == "DESEMBARCADO" ? Tema.Verde : Tema.Gris; return; }
                if (c == "FEMO") { e.CellStyle.Font = Tema.Negrita; e.CellStyle.ForeColor = v == "VENCIDA" ? Tema.Rojo : v == "POR VENCER" ? Naranja : v == "VIGENTE" ? Tema.Verde : Tema.Gris; return; }
                // A pending certificate is red when it mentions NO APTO or "sin certificado",
                // otherwise orange.
                if (c == "Certificado pendiente" && v != "") { e.CellStyle.ForeColor = v.Contains("NO APTO") || v.Contains("sin certificado") ? Tema.Rojo : Naranja; e.CellStyle.Font = Tema.Negrita; return; }
                if ((c == "Baja médica hoy" || c == "Accidente abierto") && v != "") { e.CellStyle.ForeColor = Tema.Rojo; e.CellStyle.Font = Tema.Negrita; return; }
                if (c == "Restricción vigente" && v != "") { e.CellStyle.ForeColor = Naranja; return; }
                // The "(préstamo)" suffix is the one Pintar appends for crew working on a vessel
                // on loan.
                if (c == "Barco actual" && v.Contains("(préstamo)")) { e.CellStyle.ForeColor = Naranja; e.CellStyle.Font = Tema.Negrita; return; }
                if (c == "Último certificado" && (v.Contains("NO APTO") || v.Contains("RESTRICCIONES"))) e.CellStyle.ForeColor = v.Contains("NO APTO") ? Tema.Rojo : Naranja;
            };
            gTot.CellFormatting += (s, e) => {
                if (e.RowIndex < 0) return;
                if (Convert.ToString(gTot.Rows[e.RowIndex].Cells[0].Value) == "TOTAL") e.CellStyle.Font = Tema.Negrita;
                // From column 5 (En baja médica) onward each cell counts problems; a non-zero
                // count is red, except columns 7 (FEMO por vencer) and 10 (Con restricción), which
                // are only orange warnings.
                int n; if (e.ColumnIndex >= 5 && int.TryParse(Convert.ToString(e.Value), out n) && n > 0)
                    e.CellStyle.ForeColor = (e.ColumnIndex == 7 || e.ColumnIndex == 10) ? Naranja : Tema.Rojo;
            };
            gTot.CellClick += (s, e) => {
                if (e.RowIndex < 0) return;
                string b = Convert.ToString(gTot.Rows[e.RowIndex].Cells[0].Value);
                cBarco.SelectedItem = b == "TOTAL" ? "Todos" : cBarco.Items.Contains(b) ? b : "Todos";
            };
            // Opens the record of the first selected row by cédula, then reloads, because the
            // record may have been edited.
            grid.CellDoubleClick += (s, e) => { var f = Sel().FirstOrDefault(); if (f != null) { FormExpediente.Abrir(this, f.Cedula); Refrescar(); } };
            cBarco.SelectedIndexChanged += (s, e) => Pintar(); cEstado.SelectedIndexChanged += (s, e) => Pintar();
            chkPend.CheckedChanged += (s, e) => Pintar(); txtBuscar.TextChanged += (s, e) => Pintar();
            bu.Click += (s, e) => Refrescar();
            bi.Click += (s, e) => {
                // The cursor is reset before the file is opened, and the catch resets it again if
                // generation fails.
                try { Cursor = Cursors.WaitCursor; string inf = Tripulacion.InformePdf(Visibles(), Filtro()); Cursor = Cursors.Default; Ui.Abrir(inf); }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo generar el PDF: " + ex.Message); }
            };
            cb.Click += (s, e) => { using (var f = new FormCambiosBarco()) f.ShowDialog(this); };
            bcor.Click += (s, e) => {
                var sel = Sel();
                // With zero or one row chosen and more than one row shown, the user is offered the
                // whole visible list instead; declining keeps the single row, or nothing, in which
                // case the next line stops.
                if (sel.Count <= 1 && grid.Rows.Count > 1 && Tema.Pregunta(this, (sel.Count == 0 ? "No hay tripulantes elegidos" : "Eligió 1 tripulante") + ".\n\nPara elegir varios use Ctrl+clic o Mayús+clic en la lista (o filtre por barco, estado o búsqueda).\n\n¿Enviar en cambio los " + grid.Rows.Count + " que se ven en la lista?")) sel = Visibles();
                if (sel.Count == 0) return;
                using (var f = new FormCorreoTripulacion(sel)) f.ShowDialog(this);
            };
            be.Click += (s, e) => { try { Ui.Abrir(Tripulacion.Csv(Visibles(), "Tripulación")); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            ba.Click += (s, e) => { var b = cBarco.SelectedItem as string; using (FormRegistroEmbarque f = new FormRegistroEmbarque(b != null && b != "Todos" ? b : "", Sel().Select(x => x.Cedula).ToList(), todas)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(); } };
            // Needs a selected row; the screen reloads only if the dialog reports that something
            // changed.
            bc.Click += (s, e) => { var x = Sel().FirstOrDefault(); if (x == null) { Tema.Error(this, "Seleccione un tripulante."); return; } using (var f = new FormMovimientosTripulante(x.Cedula, x.Nombre)) { f.ShowDialog(this); if (f.Cambio) Refrescar(); } };
            // The first load runs on Shown, so the window is already visible while data is
            // fetched.
            Shown += (s, e) => Refrescar();
        }

        /// <summary>
        /// Sorting by Index returns rows in on-screen order whatever order they were clicked in;
        /// rows without a Fila tag are skipped.
        /// </summary>
        List<Tripulacion.Fila> Sel() { var r = new List<Tripulacion.Fila>(); foreach (DataGridViewRow row in grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(z => z.Index)) { var f = row.Tag as Tripulacion.Fila; if (f != null) r.Add(f); } return r; }
        /// <summary>
        /// Every drawn row in display order, i.e. the current filtered view.
        /// </summary>
        List<Tripulacion.Fila> Visibles() { var r = new List<Tripulacion.Fila>(); foreach (DataGridViewRow row in grid.Rows) { var f = row.Tag as Tripulacion.Fila; if (f != null) r.Add(f); } return r; }
        /// <summary>
        /// Readable summary of the active filters for the PDF, e.g. vessel X, state EMBARCADO and
        /// the checkbox give "barco X, estado EMBARCADO, solo con pendientes"; no filters give an
        /// empty string.
        /// </summary>
        string Filtro() { var l = new List<string>(); string b = cBarco.SelectedItem as string; if (b != null && b != "Todos") l.Add("barco " + b); if (cEstado.SelectedIndex > 0) l.Add("estado " + cEstado.SelectedItem); if (chkPend.Checked) l.Add("solo con pendientes"); if (txtBuscar.Text.Trim() != "") l.Add("búsqueda «" + txtBuscar.Text.Trim() + "»"); return string.Join(", ", l.ToArray()); }

        void Refrescar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Re-sincroniza la nómina de tripulantes
                Tripulacion.Sincronizar();
                // A failed migration is ignored so the load continues; its count is only used for
                // the status message.
                int mig = 0; try { mig = Tripulacion.Migrar(); } catch { }
                todas = Tripulacion.Calcular();
                pintando = true;
                string bPrev = cBarco.SelectedItem as string;
                cBarco.Items.Clear(); cBarco.Items.Add("Todos");
                foreach (string b in Tripulacion.Barcos().Concat(todas.Select(f => f.BarcoVisible)).Where(x => x != "").Distinct().OrderBy(x => x)) cBarco.Items.Add(b);
                // Added only when some row has no visible vessel; Pintar maps it to an empty
                // BarcoVisible.
                if (todas.Any(f => f.BarcoVisible == "")) cBarco.Items.Add("(SIN BARCO)");
                // Keeps the user's previous vessel if it still exists after the reload.
                cBarco.SelectedItem = bPrev != null && cBarco.Items.Contains(bPrev) ? bPrev : "Todos";
                // Cleared before Pintar below so it actually filters; the finally block clears it
                // again if an exception skips this line.
                pintando = false;
                gTot.Rows.Clear();
                foreach (var t in Tripulacion.Totales(todas)) gTot.Rows.Add(t.Barco, t.N, t.Emb, t.Des, t.Sin, t.Baja, t.FemoVencida, t.FemoPorVencer, t.SinCert, t.Accidente, t.Restriccion);
                // Sizes the totals grid to its rows, capped at 260 px; a 30 px header and 5 rows
                // of 22 px give 30 + 110 + 4 = 144.
                gTot.Height = Math.Min(260, gTot.ColumnHeadersHeight + gTot.Rows.Count * gTot.RowTemplate.Height + 4);
                gTot.ClearSelection();
                Pintar();
                // Appended after Pintar because Pintar rewrites the status text.
                if (mig > 0) lblEstado.Text += "  ·  " + mig + " certificado(s) de embarque o desembarque pasados al registro de tripulación";
            }
            catch (Exception ex) { lblEstado.ForeColor = Tema.Rojo; lblEstado.Text = "Sin conexión con la base compartida: " + ex.Message; }
            finally { pintando = false; Cursor = Cursors.Default; }
        }

        void Pintar()
        {
            if (pintando) return;
            // Search text and row text both go through Txt.Norm, so the query matches as a
            // substring of name, cédula, position and vessel together.
            string b = cBarco.SelectedItem as string, est = cEstado.SelectedItem as string, q = Txt.Norm(txtBuscar.Text);
            // All four filters must hold; a null selection in either combo counts as no filter.
            var v = todas.Where(f => (b == null || b == "Todos" || (b == "(SIN BARCO)" ? f.BarcoVisible == "" : f.BarcoVisible == b))
                && (est == null || est == "TODOS" || f.Estado == est)
                && (!chkPend.Checked || f.Pendiente)
                && (q == "" || Txt.Norm(f.Nombre + " " + f.Cedula + " " + f.Puesto + " " + f.BarcoVisible).Contains(q))).ToList();
            grid.Rows.Clear();
            foreach (var f in v)
            {
                // Días stays blank when Desde holds no date, and the restriction gets "(hasta …)"
                // only when it has an end date.
                int i = grid.Rows.Add(f.Nombre, f.Cedula, f.Puesto, f.Estado, f.BarcoNomina, f.Barco + (f.Prestado ? " (préstamo)" : ""),
                    Seg.F(f.Desde), Seg.HayFecha(f.Desde) ? f.Dias.ToString() : "", f.Femo, Seg.F(f.FemoVence), f.CertUltimo, f.CertPendiente,
                    f.Baja, Seg.F(f.BajaHasta), Seg.F(f.Reintegro), f.Accidente, f.HayRestriccion ? f.Restriccion + (Seg.HayFecha(f.RestriccionHasta) ? " (hasta " + Seg.F(f.RestriccionHasta) + ")" : "") : "");
                // This tag is what Sel and Visibles read; rows without it are invisible to every
                // action.
                grid.Rows[i].Tag = f;
                // Crew not on the payroll are greyed, though column-specific formatting above can
                // still override a cell.
                if (!f.EnNomina) grid.Rows[i].DefaultCellStyle.ForeColor = Tema.Gris;
            }
            lblEstado.ForeColor = Tema.Gris;
            // Every count except the "de N" total is taken over the filtered rows, not the full
            // list.
            lblEstado.Text = v.Count + " de " + todas.Count + " tripulantes  ·  " + v.Count(f => f.Estado == "EMBARCADO") + " embarcados, " + v.Count(f => f.Estado == "DESEMBARCADO")
                + " desembarcados, " + v.Count(f => f.Baja != "") + " en baja, " + v.Count(f => f.Prestado) + " prestados, " + v.Count(f => f.Pendiente) + " con pendientes"
                + "  ·  Ctrl/Mayús+clic: elegir varios · doble clic: expediente · " + DateTime.Now.ToString("HH:mm");
        }
    }
}
