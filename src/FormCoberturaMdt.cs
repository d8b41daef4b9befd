/*
 * Shows, for a chosen year and company, every linkable MDT requirement grouped by program, with
 * the plan activities linked to it, the indicator's achieved value and a status. The constructor
 * builds the toolbar and grid and wires events. Changing year or company, closing the linking
 * dialog and the first display all call Pintar, which resyncs data, recomputes indicators and
 * rebuilds the grid from scratch. The Shown handler seeds the requirements before that first
 * paint, and export writes the grid exactly as last painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormCoberturaMdt : Form
    {
        /// <summary>
        /// Cleared and refilled on every Pintar; column 5 holds the status text whose colour marks
        /// delayed or rescued points.
        /// </summary>
        private DataGridView g;
        private ComboBox cAnio, cEmp;
        private Label lbl;

        /// <summary>
        /// An empresa of null or "TODAS" opens the view for all companies; any other value
        /// preselects that company if it is listed.
        /// </summary>
        public FormCoberturaMdt(int anio, string empresa)
        {
            Ui.Ventana(this, "Cobertura del plan anual sobre los puntos del MDT", 1280, 740);
            var barra = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6) };
            Func<string, Label> L = t =>
                new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            cAnio = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70, Margin = new Padding(2, 7, 8, 2) };
            // Five years, newest first, starting one year ahead: in 2025 the list is 2026 down to
            // 2022.
            for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 3; y--) cAnio.Items.Add(y.ToString());
            Ui.Seleccionar(cAnio, anio.ToString());
            cEmp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Margin = new Padding(2, 7, 8, 2) };
            foreach (var e in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != "")) cEmp.Items.Add(e);
            cEmp.Items.Add("TODAS");
            Ui.Seleccionar(cEmp, empresa != null && empresa != "TODAS" ? empresa : "TODAS");
            // If nothing ended up selected, the first company is chosen so that Pintar, which
            // returns early without a selection, can still draw.
            if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;
            var bv = Tema.Btn(this, "Vincular actividades...", 0, 0, 180, Tema.Azul); bv.Margin = new Padding(3, 4, 3, 4);
            var be = Tema.Btn(this, "Exportar", 0, 0, 90); be.Margin = new Padding(3, 4, 3, 4);
            barra.Controls.AddRange(new Control[] { L("Año:"), cAnio, L("Empresa:"), cEmp, bv, be });
            g = Ui.Grilla(new[] { "Punto|6", "Requisito (versión vigente)|36", "Medida|11", "Actividades que lo sustentan|28", "Alcanzado|8", "Situación|11" }, false);
            g.Columns[1].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.Columns[3].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            lbl = Ui.Estado();
            Controls.Add(g); Controls.Add(lbl); Controls.Add(barra);
            Controls.Add(Ui.Cabecera(this, "Cobertura por programa: qué actividades sustentan cada punto del MDT, el porcentaje alcanzado y qué falta planificar"));
            // Handlers are attached only after the initial selections, so preselecting year and
            // company triggers no paint before Shown.
            cAnio.SelectedIndexChanged += (s, e) => Pintar();
            cEmp.SelectedIndexChanged += (s, e) => Pintar();
            bv.Click += (s, e) =>
            {
                // The dialog is modal, and the grid is repainted whatever its outcome so that new
                // or removed links show at once.
                using (var f = new FormVincularPat(Anio(), cEmp.Text)) f.ShowDialog(this);
                Pintar();
            };
            be.Click += (s, e) =>
            {
                // Export failures are reported in an error message instead of escaping the click
                // handler; the file name carries the selected year.
                try { Seg.ExportarCsv(g, "Cobertura_MDT_" + cAnio.Text); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            Shown += (s, e) =>
            {
                // Seeding runs before the first paint so that Vinculables has requirements to
                // list.
                RequisitosMdt.Sembrar();
                Pintar();
            };
        }

        private int Anio()
        {
            int a;
            // Empty or non-numeric combo text falls back to the current year.
            return int.TryParse(cAnio.Text, out a) ? a : DateTime.Today.Year;
        }

        private void Pintar()
        {
            if (cEmp.SelectedItem == null) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                int anio = Anio();
                string emp = cEmp.Text;
                // Both syncs run before any reading so that activities, requirements and indicator
                // results come from the same refreshed data.
                Pat.Sincronizar();
                Db.Sincronizar(new[] { "RequisitosMdt" });
                var res = IndicadoresMdt.Calcular(anio, emp, new[] { "VS", "AD", "PS" }, true);
                // Results are keyed by requirement code; a duplicate code makes ToDictionary
                // throw, which the catch below shows in the status label.
                var porCod = res.ToDictionary(r => r.D.Codigo);
                // With "TODAS" every activity of the year is kept; otherwise only those whose
                // company matches the selected one.
                var acts = Pat.Actividades.Where(a => (int)a.Num("AÑO") == anio && (emp == "TODAS" || Txt.MismaEmpresa(a["EMPRESA"], emp))).ToList();
                g.Rows.Clear();
                string prog = ""; int sinCobertura = 0;
                foreach (var r in RequisitosMdt.Vinculables(anio))
                {
                    // A bold header row is inserted each time PROGRAMA changes, so a program that
                    // reappears after another one gets a second header.
                    if (r["PROGRAMA"] != prog)
                    {
                        prog = r["PROGRAMA"];
                        int fila = g.Rows.Add("", IndicadoresMdt.NombreForm(prog).ToUpperInvariant(), "", "", "", "");
                        g.Rows[fila].DefaultCellStyle.BackColor = Tema.Celeste;
                        g.Rows[fila].DefaultCellStyle.Font = Tema.Negrita;
                    }
                    string cod = r["CODIGO"];
                    // An activity supports the point when the codes parsed from its INDICADOR_MDT
                    // field include this code.
                    var hay = acts.Where(a => RequisitosMdt.Codigos(a["INDICADOR_MDT"]).Contains(cod)).ToList();
                    IndicadoresMdt.Res ri;
                    // ri stays null when no indicator result exists for the code; every later use
                    // checks for that.
                    porCod.TryGetValue(cod, out ri);
                    bool fuentePropia = r["MEDIDA"] == "CALCULADO POR CALNEVEX";
                    // A point counts as rescued only when nothing is linked, CALNEVEX does not compute
                    // it itself, and the indicator still has a manual, historically reported or
                    // calculated value; such points are not counted as uncovered.
                    bool rescatado = hay.Count == 0 && !fuentePropia && ri != null && (ri.Fuente == "MANUAL" || ri.Fuente == "HISTÓRICO REPORTADO" || ri.Calculado);
                    // Status precedence: with no linked activity, CALNEVEX's own records win, then a
                    // rescued value, else the point is flagged as unplanned. With activities, all
                    // completed gives "Completado", otherwise any delay gives "Con retraso", else
                    // "En curso".
                    string sit = hay.Count == 0
                        ? (fuentePropia ? "Registros de CALNEVEX" : rescatado ? (ri.Fuente == "MANUAL" ? "Valor manual" : "Detectado sin vínculo: vincúlelo") : "SIN ACTIVIDAD PLANIFICADA")
                        : (hay.All(a => Pat.EstadoVisible(a) == "COMPLETADO") ? "Completado"
                            : (hay.Any(a => Pat.EstadoVisible(a) == "CON RETRASO") ? "Con retraso" : "En curso"));
                    // Alcanzado is filled only when a result has data and a positive denominator,
                    // e.g. Num 3 and Den 4 give "3 / 4 (" plus PctTxt's text plus " %)"; otherwise
                    // it shows a dash. Linked activities appear one per line with the activity
                    // text cut down by Corto.
                    int fil = g.Rows.Add(cod, r["TEXTO"], r["MEDIDA"].ToLowerInvariant(),
                        string.Join("\n", hay.Select(a => a["ID_TAREA"] + " · " + IndicadoresMdt.Corto(a["ACTIVIDAD"], 50) + " (" + Pat.EstadoVisible(a).ToLowerInvariant() + ")")),
                        ri != null && ri.Fuente != "SIN DATOS" && ri.Den > 0 ? IndicadoresMdt.Num(ri.Num) + " / " + IndicadoresMdt.Num(ri.Den) + " (" + IndicadoresMdt.PctTxt(ri) + " %)" : "—",
                        sit);
                    // Only unlinked, non-rescued points that CALNEVEX does not compute turn the
                    // whole row red and add to the uncovered count; rescued points colour only the
                    // status cell amber, and delayed ones colour it red.
                    if (hay.Count == 0 && !fuentePropia && !rescatado) { g.Rows[fil].DefaultCellStyle.ForeColor = Tema.Rojo; sinCobertura++; }
                    else if (rescatado) g.Rows[fil].Cells[5].Style.ForeColor = Color.FromArgb(156, 87, 0);
                    else if (sit == "Con retraso") g.Rows[fil].Cells[5].Style.ForeColor = Tema.Rojo;
                }
                // The summary turns red with the count whenever at least one point is uncovered,
                // and stays grey otherwise.
                lbl.ForeColor = sinCobertura > 0 ? Tema.Rojo : Tema.Gris;
                lbl.Text = sinCobertura > 0
                    ? sinCobertura + " punto(s) del MDT sin ninguna actividad planificada en " + anio + " (en rojo): planifíquelas o vincúlelas."
                    : "Todos los puntos tienen actividades vinculadas o se calculan con los registros de CALNEVEX.";
            }
            catch (Exception ex) { lbl.ForeColor = Tema.Rojo; lbl.Text = ex.Message; }
            finally { Cursor = Cursors.Default; }
        }
    }
}
