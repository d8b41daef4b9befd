/*
 * Lists each collaborator's periodic exam validity as returned by Seg.Vigilancia, with a state
 * filter, a text search, a PDF exam order for selected rows and a CSV export. Data moves in two
 * stages. Refrescar syncs Fichas and Nomina and reloads the full list into filas. Pintar then
 * filters that cached list into the grid without reloading. Each grid row carries its FilaVig in
 * Tag, which Orden reads back for the selected rows. Refrescar runs when the window is first shown
 * and whenever the out-of-nómina checkbox changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Vigilancia de exámenes periódicos: vigencia del periódico de cada colaborador según su
    /// última ficha (Seg.Vigilancia), con la orden de exámenes en PDF para los elegidos y la
    /// exportación a CSV.
    /// </summary>
    public class FormVigilancia : Form
    {
        DataGridView grid;
        ComboBox cmbEst;
        CheckBox chkFuera;
        TextBox txtBuscar;
        Label lblEstado;
        /// <summary>
        /// Full result of the last Refrescar. It starts empty, so Pintar can run before the first
        /// load. State and search filters are always applied to this list.
        /// </summary>
        List<Seg.FilaVig> filas = new List<Seg.FilaVig>();

        public FormVigilancia()
        {
            Ui.Ventana(this, "Vigilancia de exámenes periódicos", 1280, 740);

            Panel cab = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            Tema.Lbl(cab, "Estado:", 14, 18, 52);
            cmbEst = Tema.Combo(cab, 68, 16, 160, new object[] { "TODOS", "CADUCADA", "ALERTA", "SIN REGISTRO", "VIGENTE" }, true);
            cmbEst.SelectedIndex = 0;
            chkFuera = new CheckBox { Text = "Incluir evaluados fuera de nómina", Left = 244, Top = 18, Width = 250 };
            cab.Controls.Add(chkFuera);
            Tema.Lbl(cab, "Buscar:", 504, 18, 52);
            txtBuscar = Tema.Txt(cab, 558, 16, 220, false, 24);
            Button bOrden = Tema.Btn(cab, "Orden de exámenes...", 796, 12, 170, Tema.Verde);
            Button bExp = Tema.Btn(cab, "Exportar", 976, 12, 110);

            // Column order matters: index 9 is Estado, which CellFormatting colours, and Pintar
            // adds values in this same order.
            grid = Ui.Grilla(new[] { "Cédula|8", "Colaborador|18", "Empresa|10", "Departamento|11", "Puesto|13", "Última ficha|8",
                "Exámenes|8", "Vence|8", "Días|5", "Estado|9", "Aptitud|11", "Observación|16" }, true);
            lblEstado = Ui.Estado();

            Controls.Add(grid); Controls.Add(lblEstado); Controls.Add(cab);
            Controls.Add(Ui.Cabecera(this, "Vigilancia de exámenes periódicos: vigencia de " + Seg.DiasVigencia + " días desde los exámenes de la última ficha; alerta a " + Seg.DiasAlerta + " días"));

            grid.CellFormatting += (s, e) =>
            {
                // RowIndex >= 0 skips the header. SIN REGISTRO and any other value fall through to
                // gray.
                if (e.RowIndex >= 0 && e.ColumnIndex == 9)
                {
                    string v = Convert.ToString(e.Value);
                    e.CellStyle.Font = Tema.Negrita;
                    e.CellStyle.ForeColor = v == "CADUCADA" ? Tema.Rojo
                        : v == "ALERTA" ? Color.FromArgb(156, 87, 0)
                        : v == "VIGENTE" ? Tema.Verde : Tema.Gris;
                }
            };
            cmbEst.SelectedIndexChanged += (s, e) => Pintar();
            txtBuscar.TextChanged += (s, e) => Pintar();
            // Only the checkbox reloads, since it changes which rows Seg.Vigilancia returns.
            chkFuera.CheckedChanged += (s, e) => Refrescar();
            bOrden.Click += (s, e) => Orden();
            // The export receives the grid, not filas, so it works from the rows Pintar put there.
            bExp.Click += (s, e) => { try { Seg.ExportarCsv(grid, "Vigilancia_examenes_periodicos"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            Shown += (s, e) => Refrescar();
        }

        void Refrescar()
        {
            try
            {
                // The finally block restores the cursor even when sync or loading throws.
                Cursor = Cursors.WaitCursor;
                Db.Sincronizar("Fichas", "Nomina");
                // If this throws, filas keeps the previous list, and the grid is not repainted.
                filas = Seg.Vigilancia(chkFuera.Checked);
                Pintar();
            }
            catch (Exception ex) { lblEstado.ForeColor = Tema.Rojo; lblEstado.Text = "Error: " + ex.Message; }
            finally { Cursor = Cursors.Default; }
        }

        void Pintar()
        {
            string est = cmbEst.SelectedItem as string;
            // The search text and the name, department, position and company are passed through
            // Txt.Norm before comparing; the cédula is matched as stored.
            string t = Txt.Norm(txtBuscar.Text);
            var lista = filas.Where(f => (est == "TODOS" || f.Estado == est)
                && (t == "" || f.Cedula.Contains(t) || Txt.Norm(f.Nombre).Contains(t) || Txt.Norm(f.Depto).Contains(t)
                    || Txt.Norm(f.Puesto).Contains(t) || Txt.Norm(f.Empresa).Contains(t)))
                .ToList();
            // The grid is rebuilt on every filter change, so any earlier selection is lost.
            grid.Rows.Clear();
            foreach (var f in lista)
            {
                // Days are shown only when there is a due date to count from.
                int i = grid.Rows.Add(f.Cedula, f.Nombre, f.Empresa, f.Depto, f.Puesto, Seg.F(f.Femo), Seg.F(f.Examenes),
                    Seg.F(f.Vence), Seg.HayFecha(f.Vence) ? f.Dias.ToString() : "", f.Estado, f.Aptitud, f.Obs);
                // Orden reads this Tag back to get the FilaVig of each selected row.
                grid.Rows[i].Tag = f;
            }
            // Nothing starts selected, so an order is only made for rows the user picks.
            grid.ClearSelection();
            // Resets the colour after an earlier error (red) or order message (green).
            lblEstado.ForeColor = Tema.Gris;
            // The counts are of the whole list, not of the filtered view.
            lblEstado.Text = lista.Count + " de " + filas.Count + " colaborador(es)  ·  " + filas.Count(f => f.Estado == "CADUCADA") + " caducada(s)  ·  "
                + filas.Count(f => f.Estado == "ALERTA") + " en alerta  ·  " + filas.Count(f => f.Estado == "SIN REGISTRO") + " sin registro  ·  "
                + filas.Count(f => f.Estado == "VIGENTE") + " vigente(s)  ·  seleccione uno o varios para la orden de exámenes";
        }

        void Orden()
        {
            // Rows are taken in the order shown, not in the order they were selected.
            var elegidas = grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => (Seg.FilaVig)r.Tag).ToList();
            // Nothing is selected after Pintar, so the user must pick rows before an order is
            // made.
            if (elegidas.Count == 0) { Tema.Error(this, "Seleccione uno o más colaboradores de la lista."); return; }
            // FormExamenes gets the count of chosen rows. After OK, its Elegidos and Tipo go to
            // Seg.OrdenExamenes.
            using (var f = new FormExamenes(elegidas.Count))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    string ruta = Seg.OrdenExamenes(elegidas, f.Elegidos, f.Tipo);
                    // There is no finally here, so the cursor is reset before the file opens and
                    // again in the catch block.
                    Cursor = Cursors.Default;
                    Ui.Abrir(ruta);
                    lblEstado.ForeColor = Tema.Verde;
                    lblEstado.Text = "Orden de exámenes generada: " + ruta;
                }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo generar la orden: " + ex.Message); }
            }
        }
    }
}
