/*
 * Edits the dotación and mínimo of each product for one bodega. Entries are loaded into filas,
 * shown in a sorted grid next to the current stock, and saved in one call. Products are added with
 * the selector and two text boxes, and the levels can also be edited directly in the grid. Every
 * change goes through filas, which Pintar reorders and redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Dotación del botiquín "tipo" de cada bodega y su mínimo.
    /// </summary>
    public class FormDotacion : Form
    {
        private DataGridView g;
        private SelectorProducto sel;
        private TextBox tDot, tMin;
        private readonly string bodega;
        private List<LoteStock> stock;
        /// <summary>
        /// One entry per product: code, dotación and mínimo as text. Pintar keeps the grid rows in
        /// this same order, so a grid row index is also an index into this list.
        /// </summary>
        private readonly List<string[]> filas = new List<string[]>();

        public FormDotacion(string bodega, List<LoteStock> stock)
        {
            this.bodega = bodega;
            this.stock = stock;
            var r = Farmacia.Bodega(bodega);
            Tema.Form(this, "Dotación y mínimos · " + (r != null ? r["NOMBRE"] : bodega), 860, 580);
            var aviso = Tema.Lbl(this,
                "Dotación = lo que debe tener el botiquín completo (se usa para la reposición sugerida). Mínimo = alerta cuando baja de ahí.",
                16, 10, 830, false); aviso.ForeColor = Tema.Gris;

            Tema.Lbl(this, "Producto:", 16, 40, 200, false); sel = new SelectorProducto(480, stock, bodega) { Left = 16, Top = 62 }; Controls.Add(sel);
            Tema.Lbl(this, "Dotación:", 506, 40, 80, false); tDot = Tema.Txt(this, 506, 62, 80, false, 24);
            Tema.Lbl(this, "Mínimo:", 596, 40, 80, false); tMin = Tema.Txt(this, 596, 62, 80, false, 24);
            var add = Tema.Btn(this, "Agregar", 686, 58, 110, Tema.Verde, 30);

            var pg = new Panel { Left = 16, Top = 100, Width = 828, Height = 410 }; Controls.Add(pg);
            g = Ui.Grilla(new[] { "Código|12", "Producto|48", "Dotación|12", "Mínimo|12", "Stock actual|12" }, false);
            pg.Controls.Add(g);
            g.ReadOnly = false;
            foreach (DataGridViewColumn c in g.Columns) c.ReadOnly = c.Index != 2 && c.Index != 3;
            // Called after the selector is positioned and added, because the drop-down list takes
            // its place from the selector's Left and Top.
            sel.Enlazar(this, 180);

            var quitar = Tema.Btn(this, "Quitar renglón", 16, 530, 140, null, 34);
            var ok = Tema.Btn(this, "Guardar dotación", 684, 530, 160, Tema.Verde, 34);
            var can = Tema.Btn(this, "Cancelar", 564, 530, 110, null, 34);

            foreach (var d in Farmacia.DotacionDe(bodega))
                filas.Add(new[] { d["PRODUCTO"], d.Num("DOTACION").ToString("0.##"), d.Num("MINIMO").ToString("0.##") });
            Pintar();

            add.Click += delegate
            {
                if (sel.Actual == null) { Tema.Error(this, "Elija el producto."); return; }
                // Re-adding a product replaces its previous entry, so each code appears only once.
                filas.RemoveAll(f => f[0] == sel.Actual.Clave);
                filas.Add(new[] { sel.Actual.Clave, Tema.Num(tDot).ToString("0.##"), Tema.Num(tMin).ToString("0.##") });
                sel.Buscar.Text = ""; sel.Actual = null; tDot.Text = ""; tMin.Text = "";
                sel.Buscar.Focus(); Pintar();
            };
            g.CellEndEdit += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Grid rows past the end of filas have no entry and are ignored.
                if (e.RowIndex < filas.Count)
                {
                    // Edited cells are stored as typed, without the number formatting that is
                    // applied when adding.
                    filas[e.RowIndex][1] = Convert.ToString(g.Rows[e.RowIndex].Cells[2].Value);
                    filas[e.RowIndex][2] = Convert.ToString(g.Rows[e.RowIndex].Cells[3].Value);
                }
            };
            quitar.Click += delegate { if (g.CurrentRow != null && g.CurrentRow.Index < filas.Count) { filas.RemoveAt(g.CurrentRow.Index); Pintar(); } };
            can.Click += delegate { Close(); };
            ok.Click += delegate
            {
                // Commits any cell still in edit mode, so CellEndEdit updates filas before the
                // save.
                g.EndEdit();
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // Decimal commas become dots: 2,5 is saved as 2.5.
                    Farmacia.GuardarDotacion(bodega, filas.Select(f => new[] { f[0], f[1].Replace(',', '.'), f[2].Replace(',', '.') }).ToList());
                    Cursor = Cursors.Default;
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo guardar: " + ex.Message); }
            };
        }

        private void Pintar()
        {
            // Sorts by product description in the current culture, then rebuilds every row, which
            // keeps the grid and filas aligned.
            filas.Sort((a, b) => String.Compare(Farmacia.Descripcion(Farmacia.Producto(a[0])), Farmacia.Descripcion(Farmacia.Producto(b[0])), StringComparison.CurrentCulture));
            g.Rows.Clear();
            // Stock comes from the list passed in at construction and is not read again.
            foreach (var f in filas)
                g.Rows.Add(f[0], Farmacia.Descripcion(Farmacia.Producto(f[0])), f[1], f[2], Farmacia.StockDe(stock, bodega, f[0]).ToString("0.##"));
        }
    }
}
