/*
 * Two stock dialogs: FormTransferencia builds product and quantity lines from one storeroom to
 * another and hands them to Farmacia.Transferencia, while FormConteo collects counted quantities
 * for one storeroom and hands them to Farmacia.RegistrarConteo. Each one syncs the pharmacy data
 * and takes its own stock snapshot when it opens, then uses that snapshot for its stock columns
 * and checks. Each closes with DialogResult.OK only after a save succeeds. Storeroom combos use
 * "key  ·  name" text, which is read back by splitting at the separator.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Transferencia entre bodegas / reposición a botiquines de empresa.
    /// </summary>
    public class FormTransferencia : Form
    {
        /// <summary>
        /// The pending lines as product key and quantity pairs, kept in grid row order. Pintar
        /// rebuilds the grid from this list, and cell edits write back to it by row index.
        /// </summary>
        private readonly List<KeyValuePair<string, double>> items = new List<KeyValuePair<string, double>>();
        private ComboBox cOri, cDes;
        private SelectorProducto sel;
        private TextBox tCant, tObs;
        private DataGridView g;
        private List<LoteStock> stock;

        public FormTransferencia(string destino)
        {
            Farmacia.Sincronizar();
            stock = Farmacia.Stock();
            Tema.Form(this, "Transferencia / reposición de botiquín", 860, 560);
            var bodegas = Farmacia.BodegasActivas().Select(b => (object)(b.Clave + "  ·  " + b["NOMBRE"])).ToArray();
            Tema.Lbl(this, "Desde:", 16, 16, 60, true);
            cOri = Tema.Combo(this, 80, 14, 320, bodegas, true);
            Tema.Lbl(this, "Hacia:", 420, 16, 60, true);
            cDes = Tema.Combo(this, 484, 14, 360, bodegas, true);
            // The origin defaults to the storeroom keyed FAR-DM when it is listed, and otherwise
            // to the first storeroom.
            foreach (var o in cOri.Items)
                if (o.ToString().StartsWith("FAR-DM  ")) cOri.SelectedItem = o;
            if (cOri.SelectedIndex < 0 && cOri.Items.Count > 0) cOri.SelectedIndex = 0;
            // The destination is preselected by key prefix before any SelectedIndexChanged handler
            // is attached, so no repaint runs yet.
            if (destino != null)
                foreach (var o in cDes.Items) if (o.ToString().StartsWith(destino + "  ")) cDes.SelectedItem = o;

            var b1 = Tema.Btn(this, "Sugerir reposición según la dotación del destino", 16, 50, 360, Tema.Azul, 30);
            Tema.Lbl(this, "Producto:", 16, 90, 200);
            // The product selector is scoped to the origin storeroom; changing the origin updates
            // that scope.
            sel = new SelectorProducto(520, stock, Bod(cOri)) { Left = 16, Top = 112 };
            Controls.Add(sel);
            Tema.Lbl(this, "Cantidad:", 546, 90, 80);
            tCant = Tema.Txt(this, 546, 112, 80);
            var b2 = Tema.Btn(this, "Agregar", 636, 108, 110, Tema.Verde, 30);
            var pan = new Panel { Left = 16, Top = 150, Width = 828, Height = 300 };
            Controls.Add(pan);
            g = Ui.Grilla(new[] { "Código|12", "Producto|48", "Cantidad|12", "Stock origen|14", "Stock destino|14" });
            pan.Controls.Add(g);
            sel.Enlazar(this, 180);
            Tema.Lbl(this, "Observaciones:", 16, 460, 120);
            tObs = Tema.Txt(this, 130, 458, 714);
            var b3 = Tema.Btn(this, "Quitar renglón", 16, 512, 140, null, 34);
            var b4 = Tema.Btn(this, "Registrar transferencia", 664, 512, 180, Tema.Verde, 34);
            var b5 = Tema.Btn(this, "Cancelar", 544, 512, 110, null, 34);
            cOri.SelectedIndexChanged += delegate { sel.Bodega = Bod(cOri); Pintar(); };
            cDes.SelectedIndexChanged += delegate { Pintar(); };
            b1.Click += delegate
            {
                if (Bod(cDes) == null) { Tema.Error(this, "Elija el destino."); return; }
                // The suggestion replaces any lines already entered; it does not append to them.
                var sug = Farmacia.Reposicion(Bod(cDes), stock);
                if (sug.Count == 0)
                { Tema.Info(this, "El destino no tiene dotación definida o ya está completo. Defina la dotación en la pestaña Bodegas y botiquines."); return; }
                items.Clear(); items.AddRange(sug);
                Pintar();
            };
            b2.Click += delegate
            {
                if (sel.Actual == null) { Tema.Error(this, "Elija el producto de la lista."); return; }
                double c = Tema.Num(tCant);
                if (c <= 0) { Tema.Error(this, "Escriba la cantidad."); return; }
                // Adding the same product twice creates two separate lines; they are not merged.
                items.Add(new KeyValuePair<string, double>(sel.Actual.Clave, c));
                sel.Buscar.Text = ""; sel.Actual = null; tCant.Text = ""; sel.Buscar.Focus();
                Pintar();
            };
            g.ReadOnly = false;
            // Only column 2, the quantity, can be edited.
            foreach (DataGridViewColumn c in g.Columns) c.ReadOnly = c.Index != 2;
            g.CellEndEdit += delegate (object s, DataGridViewCellEventArgs e)
            {
                // The edited text is parsed with Farmacia.Num and stored back into the line with
                // the same index, which matches because rows are built from items in order.
                if (e.RowIndex < items.Count) items[e.RowIndex] = new KeyValuePair<string, double>(items[e.RowIndex].Key, Farmacia.Num(Convert.ToString(g.Rows[e.RowIndex].Cells[2].Value)));
            };
            // The line is removed by row index, which stays aligned because Pintar rebuilds the
            // rows from items.
            b3.Click += delegate { if (g.CurrentRow != null && g.CurrentRow.Index < items.Count) { items.RemoveAt(g.CurrentRow.Index); Pintar(); } };
            b5.Click += delegate { Close(); };
            b4.Click += delegate
            {
                // EndEdit commits a cell still being edited, so its value reaches items before the
                // checks below.
                g.EndEdit();
                if (Bod(cOri) == null || Bod(cDes) == null) { Tema.Error(this, "Elija origen y destino."); return; }
                // At least one line must have a positive quantity.
                if (items.Count(i => i.Value > 0) == 0) { Tema.Error(this, "Agregue productos."); return; }
                // Each line is checked alone against the origin snapshot with a 0.00001 tolerance;
                // two lines of the same product are not added together for this check.
                var falta = items.Where(i => i.Value > Farmacia.Disponible(stock, Bod(cOri), i.Key) + 0.00001)
                                 .Select(i => Farmacia.Descripcion(Farmacia.Producto(i.Key))).ToList();
                // At most ten product names are listed. The user may still go ahead and leave the
                // origin negative.
                if (falta.Count > 0 && !Tema.Pregunta(this, "No hay stock suficiente en el origen para:\n" + string.Join("\n", falta.Take(10)) + "\n\n¿Transferir de todos modos? (el origen quedará negativo)"))
                    return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    Farmacia.Transferencia(Bod(cOri), Bod(cDes), items, tObs.Text.Trim());
                    Cursor = Cursors.Default;
                    Tema.Info(this, "Transferencia registrada.");
                    // The dialog result is set only after Farmacia.Transferencia returns without
                    // an exception.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo registrar: " + ex.Message); }
            };
        }
        private static string Bod(ComboBox c) { return c.SelectedItem == null ? null : c.SelectedItem.ToString().Split(new string[] { "  ·  " }, StringSplitOptions.None)[0]; }
        /// <summary>
        /// Rebuilds the grid from items, adding origin and destination stock from the snapshot when
        /// each storeroom is chosen.
        /// </summary>
        private void Pintar()
        {
            g.Rows.Clear();
            foreach (var it in items)
                g.Rows.Add(it.Key, Farmacia.Descripcion(Farmacia.Producto(it.Key)), it.Value.ToString("0.##"),
                    Bod(cOri) == null ? "" : Farmacia.StockDe(stock, Bod(cOri), it.Key).ToString("0.##"),
                    Bod(cDes) == null ? "" : Farmacia.StockDe(stock, Bod(cDes), it.Key).ToString("0.##"));
        }
    }

    /// <summary>
    /// Conteo físico del botiquín: el botiquín cuenta y escribe lo que tiene; la diferencia respecto del
    /// sistema se registra como consumo (salida).
    /// </summary>
    public class FormConteo : Form
    {
        private DataGridView g;
        private ComboBox cBod;
        private TextBox tObs;
        private List<LoteStock> stock;

        public FormConteo(string bodega)
        {
            Farmacia.Sincronizar();
            stock = Farmacia.Stock();
            Tema.Form(this, "Conteo físico del botiquín (registra el consumo)", 860, 600);
            Tema.Lbl(this, "Botiquín / bodega:", 16, 16, 130, true);
            cBod = Tema.Combo(this, 150, 14, 420, Farmacia.BodegasActivas().Select(b => (object)(b.Clave + "  ·  " + b["NOMBRE"])).ToArray(), true);
            // This preselection also runs before the SelectedIndexChanged handler is attached.
            // That is why the last lines either select index 0, whose event loads the grid, or
            // call Cargar directly.
            if (bodega != null)
                foreach (var o in cBod.Items) if (o.ToString().StartsWith(bodega + "  ")) cBod.SelectedItem = o;
            var aviso = Tema.Lbl(this, "Escriba lo que hay físicamente en «Contado». La diferencia contra el sistema se registra como CONSUMO (se carga a la empresa del botiquín); si sobra, como AJUSTE.", 16, 46, 830);
            aviso.Height = 36;
            aviso.ForeColor = Tema.Gris;
            var pan = new Panel { Left = 16, Top = 86, Width = 828, Height = 400 };
            Controls.Add(pan);
            g = Ui.Grilla(new[] { "Código|12", "Producto|44", "Dotación|11", "En sistema|11", "Contado|11", "Diferencia|11" });
            pan.Controls.Add(g);
            g.ReadOnly = false;
            foreach (DataGridViewColumn c in g.Columns) c.ReadOnly = c.Index != 4;
            g.Columns[4].DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 220);
            Tema.Lbl(this, "Observaciones (viaje, responsable, motivo):", 16, 496, 300);
            tObs = Tema.Txt(this, 16, 518, 828);
            var b1 = Tema.Btn(this, "Registrar conteo", 684, 552, 160, Tema.Verde, 34);
            var b2 = Tema.Btn(this, "Cancelar", 564, 552, 110, null, 34);
            cBod.SelectedIndexChanged += delegate { Cargar(); };
            g.CellEndEdit += delegate (object s, DataGridViewCellEventArgs e) { Diferencia(e.RowIndex); };
            b2.Click += delegate { Close(); };
            b1.Click += delegate { Registrar(); };
            if (cBod.SelectedIndex < 0 && cBod.Items.Count > 0) cBod.SelectedIndex = 0;
            else Cargar();
        }
        private string Bod() { return cBod.SelectedItem == null ? null : cBod.SelectedItem.ToString().Split(new string[] { "  ·  " }, StringSplitOptions.None)[0]; }
        private void Cargar()
        {
            g.Rows.Clear();
            string b = Bod(); if (b == null) return;
            // Lists the products in the storeroom's dotation plus any product with nonzero stock
            // there, ordered by description.
            var prods = Farmacia.DotacionDe(b).Select(d => d["PRODUCTO"])
                .Union(stock.Where(x => x.Bodega == b && Math.Abs(x.Cantidad) > 0.00001).Select(x => x.Producto)).Distinct()
                .OrderBy(x => Farmacia.Descripcion(Farmacia.Producto(x)));
            foreach (string p in prods)
            {
                // Dotation rows are keyed "storeroom|product"; a product without one shows an
                // empty Dotación.
                Registro d; Farmacia.T("FarDotacion").Filas.TryGetValue(b + "|" + p, out d);
                // Contado and Diferencia start empty; only rows the user fills are sent when the
                // count is registered.
                g.Rows.Add(p, Farmacia.Descripcion(Farmacia.Producto(p)), d == null ? "" : d.Num("DOTACION").ToString("0.##"), Farmacia.StockDe(stock, b, p).ToString("0.##"), "", "");
            }
        }
        private void Diferencia(int i)
        {
            if (i < 0) return;
            var r = g.Rows[i];
            string s = Convert.ToString(r.Cells[4].Value).Trim();
            if (s == "") { r.Cells[5].Value = ""; return; }
            // Example: 10 on the system and 7 counted gives −3 in red; 12 counted gives 2 in
            // green. A blank count clears the difference.
            double conteo = Farmacia.Num(s), sis = Farmacia.Num(Convert.ToString(r.Cells[3].Value)), d = conteo - sis;
            r.Cells[5].Value = d.ToString("0.##");
            r.Cells[5].Style.ForeColor = d < 0 ? Tema.Rojo : (d > 0 ? Tema.Verde : Color.Black);
        }
        private void Registrar()
        {
            g.EndEdit();
            string b = Bod(); if (b == null) return;
            var cont = new Dictionary<string, double>();
            // Only rows with a typed count are collected, keyed by product code; a product
            // repeated in the grid would keep its last value.
            foreach (DataGridViewRow r in g.Rows)
            {
                string s = Convert.ToString(r.Cells[4].Value).Trim();
                if (s != "") cont[Convert.ToString(r.Cells[0].Value)] = Farmacia.Num(s);
            }
            if (cont.Count == 0) { Tema.Error(this, "Escriba al menos una cantidad contada."); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                // The returned n is the number of products with a difference, as the message below
                // reports.
                int n = Farmacia.RegistrarConteo(b, cont, tObs.Text.Trim());
                Cursor = Cursors.Default;
                Tema.Info(this, n == 0 ? "Sin diferencias: el botiquín coincide con el sistema." : "Conteo registrado: " + n + " producto(s) con diferencia.\n\nPara completar el botiquín use «Transferir / reponer».");
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo registrar: " + ex.Message); }
        }
    }
}
