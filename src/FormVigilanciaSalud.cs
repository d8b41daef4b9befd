/*
 * Shows a window that lists employees under health-surveillance programs, with a summary grid on
 * top and a detail grid below. Refrescar builds the list of rows through VigilanciaSalud.Calcular
 * and stores it in filas. Pintar then fills both grids from that stored list. The program, status
 * and search filters call only Pintar, so they never recompute the rows. The exposure checkbox
 * calls Refrescar, because its value is passed to Calcular.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Vigilancia de la salud por programa: colaboradores activos agrupados por
    /// programa según los diagnósticos de sus fichas y consultas, más la
    /// exposición del puesto (matriz), con su último examen de control y si
    /// tienen el examen al día.
    /// </summary>
    public class FormVigilanciaSalud : Form
    {
        /// <summary>
        /// gRes holds one summary row per program and grid holds one row per entry in filas that
        /// passes the filters.
        /// </summary>
        DataGridView grid, gRes;
        ComboBox cmbProg, cmbEst;
        CheckBox chkExp;
        TextBox txtBuscar;
        Label lblEstado;
        /// <summary>
        /// Holds the result of the last Calcular and is read by Pintar; it starts empty, so a
        /// Pintar before the first refresh shows zero counts.
        /// </summary>
        List<VigilanciaSalud.Fila> filas = new List<VigilanciaSalud.Fila>();

        public FormVigilanciaSalud()
        {
            Ui.Ventana(this, "Vigilancia de la salud por programas", 1280, 740);

            Panel cab = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            Tema.Lbl(cab, "Programa:", 14, 18, 70);
            cmbProg = Tema.Combo(cab, 86, 16, 250, new object[] { "TODOS" }.Concat(
                VigilanciaSalud.Programas.Select(p => p.Nombre)), true);
            cmbProg.SelectedIndex = 0;
            Tema.Lbl(cab, "Estado:", 350, 18, 52);
            cmbEst = Tema.Combo(cab, 404, 16, 170,
                new object[] { "TODOS", "CONTROL VENCIDO", "SIN CONTROL", "CONTROL PRÓXIMO", "AL DÍA" }, true);
            cmbEst.SelectedIndex = 0;
            chkExp = new CheckBox
            {
                Text = "Incluir por exposición del puesto (matriz)", Left = 590, Top = 18, Width = 280,
                Checked = true
            };
            cab.Controls.Add(chkExp);
            Tema.Lbl(cab, "Buscar:", 878, 18, 52);
            txtBuscar = Tema.Txt(cab, 932, 16, 180, false, 24);
            Button b1 = Tema.Btn(cab, "Exportar", 1124, 12, 120);

            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
                SplitterDistance = 150, FixedPanel = FixedPanel.Panel1
            };
            gRes = Ui.Grilla(new[] { "Programa|24", "Colaboradores|10", "Por diagnóstico|10",
                "Solo exposición|10", "Control vencido|10", "Sin control|9", "Control próximo|10", "Al día|8", "Exámenes de control|30" }, false);
            grid = Ui.Grilla(new[] { "Programa|13", "Colaborador|17", "Cédula|8", "Área|11", "Puesto|14",
                "Motivo|9", "Diagnósticos|22", "Último control|8", "Próximo|8", "Estado|9" }, false);
            split.Panel1.Controls.Add(gRes);
            split.Panel2.Controls.Add(grid);
            lblEstado = Ui.Estado();

            Controls.Add(split); Controls.Add(lblEstado); Controls.Add(cab);
            Controls.Add(Ui.Cabecera(this, "Vigilancia de la salud: colaboradores activos por programa (según diagnósticos de fichas y consultas, y exposición del puesto)"));

            grid.CellFormatting += (s, e) =>
            {
                // Index 9 is the tenth detail column, Estado, so reordering the columns in the
                // grid definition also requires changing this index.
                if (e.RowIndex >= 0 && e.ColumnIndex == 9)
                {
                    string v = Convert.ToString(e.Value);
                    e.CellStyle.Font = Tema.Negrita;
                    e.CellStyle.ForeColor = v == "CONTROL VENCIDO" ? Tema.Rojo
                        : v == "CONTROL PRÓXIMO" ? Color.FromArgb(156, 87, 0)
                        : v == "AL DÍA" ? Tema.Verde : Tema.Gris;
                }
            };
            gRes.CellDoubleClick += (s, e) =>
            {
                // Passes the program name from the summary row's first cell to Ui.Seleccionar on
                // cmbProg.
                if (e.RowIndex >= 0) Ui.Seleccionar(cmbProg, Convert.ToString(gRes.Rows[e.RowIndex].Cells[0].Value));
            };
            cmbProg.SelectedIndexChanged += (s, e) => Pintar();
            cmbEst.SelectedIndexChanged += (s, e) => Pintar();
            txtBuscar.TextChanged += (s, e) => Pintar();
            // Only this control recomputes the data, because Calcular takes the checkbox state as
            // its argument.
            chkExp.CheckedChanged += (s, e) => Refrescar();
            b1.Click += (s, e) => { try { Seg.ExportarCsv(grid, "Vigilancia_salud"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            // Refrescar first runs when the form is shown, not in the constructor, and the
            // splitter height is set at the same time.
            Shown += (s, e) => { split.SplitterDistance = 270; Refrescar(); };
        }

        void Refrescar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // The listed tables are synchronized before each calculation, so every Refrescar
                // pays for that synchronization.
                Db.Sincronizar("Fichas", "Nomina", "Historial", "HtaPacientes");
                filas = VigilanciaSalud.Calcular(chkExp.Checked);
                Pintar();
            }
            catch (Exception ex) { lblEstado.ForeColor = Tema.Rojo; lblEstado.Text = "Error: " + ex.Message; }
            finally { Cursor = Cursors.Default; }
        }

        void Pintar()
        {
            // The summary ignores the filters and counts all of filas. For example, a program with
            // rows whose Motivo values are "Diagnóstico…", "Diagnóstico…" and "Exposición…" shows
            // 3, 2 and 1. A Motivo with neither prefix is counted only in the total.
            gRes.Rows.Clear();
            foreach (var p in VigilanciaSalud.Programas)
            {
                var de = filas.Where(f => f.Programa == p.Nombre).ToList();
                gRes.Rows.Add(p.Nombre, de.Count, de.Count(f => f.Motivo.StartsWith("Diagnóstico")),
                    de.Count(f => f.Motivo.StartsWith("Exposición")),
                    de.Count(f => f.Estado == "CONTROL VENCIDO"), de.Count(f => f.Estado == "SIN CONTROL"),
                    de.Count(f => f.Estado == "CONTROL PRÓXIMO"), de.Count(f => f.Estado == "AL DÍA"),
                    p.Examenes + " (cada " + p.Meses + " meses)");
            }

            string prog = cmbProg.SelectedItem as string, est = cmbEst.SelectedItem as string;
            // The search term is normalized and checked against the normalized name, area and
            // post, but the cédula is checked as stored. An empty term matches every row.
            string t = Txt.Norm(txtBuscar.Text);
            grid.Rows.Clear();
            var lista = filas.Where(f => (prog == "TODOS" || f.Programa == prog)
                && (est == "TODOS" || f.Estado == est)
                && (t == "" || f.Cedula.Contains(t) || Txt.Norm(f.Nombre).Contains(t) || Txt.Norm(f.Area).Contains(t) || Txt.Norm(f.Puesto).Contains(t)))
                .ToList();
            foreach (var f in lista)
                grid.Rows.Add(f.Programa, f.Nombre, f.Cedula, f.Area, f.Puesto, f.Motivo, f.Diagnosticos,
                    Seg.F(f.UltimoControl), Seg.F(f.Proximo), f.Estado);
            lblEstado.ForeColor = Tema.Gris;
            // One employee can appear in several programs. For example, three rows for two cédulas
            // read "3 fila(s) · 2 colaborador(es)".
            lblEstado.Text = lista.Count + " fila(s)  ·  " + lista.Select(f => f.Cedula).Distinct().Count()
                + " colaborador(es)  ·  doble clic en un programa de arriba para filtrarlo";
        }
    }
}
