/*
 * Two Windows Forms dialogs for the pharmacy. FormReceta builds a list of prescription items from
 * the stock of a chosen warehouse. It either dispatches and prints at once, or just closes with OK
 * so the caller can read Items, BodegaElegida and Observaciones. FormIngreso gathers stock receipt
 * rows as strings and saves them one at a time with Farmacia.Ingreso. In both forms the grid is
 * rebuilt from the in-memory list in the same order, so a grid row index is also a list index, and
 * "Quitar renglón" depends on that.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Recetas médicas: formulario simple para otorgar un medicamento.</summary>
    public class FormReceta : Form
    {
        /// <summary>Bodega elegida en el formulario; null si se cancela.</summary>
        public string BodegaElegida;
        /// <summary>
        /// Prescription lines in the order they were added; Pintar shows them in that order, and
        /// the caller reads them after DialogResult.OK.
        /// </summary>
        public List<ItemReceta> Items = new List<ItemReceta>();
        /// <summary>
        /// Filled from the general-instructions box only in Aceptar, so it stays empty if the form
        /// is cancelled.
        /// </summary>
        public string Observaciones = "";

        private readonly Paciente pac;
        /// <summary>
        /// When true, Aceptar creates the prescription and opens its PDF itself; otherwise the form
        /// only collects items and returns them.
        /// </summary>
        private readonly bool suelta;
        private readonly string cie;
        private readonly string dx;
        private DataGridView g;
        private SelectorProducto sel;
        private TextBox tCant, tInd, tObs;
        private ComboBox cBod;
        private Label lInfo;
        /// <summary>
        /// Stock snapshot read once in the constructor; the selector, the info label, Agregar and
        /// Pintar all compute availability from it, and it is not reloaded while the form is open.
        /// </summary>
        private List<LoteStock> stock;

        public FormReceta(Paciente pac, string dependencia, List<ItemReceta> previos, string obsPrevias,
            bool suelta, string cie = "", string dx = "")
        {
            this.pac = pac;
            this.suelta = suelta;
            this.cie = cie;
            this.dx = dx;
            // These two calls come before Farmacia.Stock() so the snapshot is taken after they
            // have run.
            Farmacia.Sincronizar();
            Farmacia.AsegurarBodegasBase();
            stock = Farmacia.Stock();

            Tema.Form(this, "Receta médica", 900, 600);
            var head = new Panel { Left = 0, Top = 0, Width = 900, Height = 52, BackColor = Color.White };
            head.Controls.Add(new Label
            {
                Text = pac.Nombre, Left = 16, Top = 6, Width = 860, Height = 22,
                Font = new Font("Segoe UI Semibold", 12), ForeColor = Tema.Azul,
            });
            // The diagnosis part is appended only when dx is not empty, and the code is prefixed
            // only when cie is not empty; with cie "J06" and dx "X" the line ends in "·   J06 X".
            head.Controls.Add(new Label
            {
                Text = "CI " + pac.Cedula + "   ·   " + pac.Empresa + "   ·   " + pac.Area
                    + (dx != "" ? "   ·   " + (cie != "" ? cie + " " : "") + dx : ""),
                Left = 16, Top = 29, Width = 860, Height = 18, ForeColor = Tema.Gris,
            });
            Controls.Add(head);

            Tema.Lbl(this, "Despachar desde:", 16, 64, 120, true);
            // Each item is an Op holding the warehouse key and its display text; BodegaActual
            // reads the key back from the selection.
            cBod = Tema.Combo(this, 140, 62, 330, Farmacia.BodegasActivas()
                .Select(b => (object)new Op(b.Clave, b["NOMBRE"] + " (" + b.Clave + ")")), true);
            string sug = Farmacia.FarmaciaDe(dependencia);
            // Preselects the warehouse whose key equals the suggested one; if none matches, the
            // next line falls back to the first item.
            foreach (Op o in cBod.Items) if (o.Clave == sug) cBod.SelectedItem = o;
            if (cBod.SelectedIndex < 0 && cBod.Items.Count > 0) cBod.SelectedIndex = 0;

            Tema.Lbl(this, "Medicamento o insumo (nombre, principio activo o código):", 16, 98, 500, false);
            // The selector gets the stock and the current warehouse now; later warehouse changes
            // reach it through the SelectedIndexChanged handler below.
            sel = new SelectorProducto(500, stock, BodegaActual()) { Left = 16, Top = 122 };
            Controls.Add(sel);

            Tema.Lbl(this, "Cantidad:", 528, 98, 80, false);
            tCant = Tema.Txt(this, 528, 122, 80, false, 24);
            Tema.Lbl(this, "Indicación (dosis, vía, frecuencia, duración):", 16, 152, 500, false);
            tInd = Tema.Txt(this, 16, 176, 700, false, 24);
            Button add = Tema.Btn(this, "Agregar", 726, 172, 150, Tema.Verde, 30);
            lInfo = new Label { Left = 620, Top = 98, Width = 260, Height = 50, ForeColor = Tema.Gris, Font = Tema.Sub };
            Controls.Add(lInfo);

            Panel gp = new Panel { Left = 16, Top = 214, Width = 868, Height = 250 };
            Controls.Add(gp);
            g = Ui.Grilla(new[] { "Código|10", "Medicamento / insumo|38", "Cantidad|9", "Indicación|33",
                "Stock|8", "Origen|8" }, false);
            gp.Controls.Add(g);

            sel.Enlazar(this, 160);
            sel.Elegido += delegate(Registro p)
            {
                // Availability comes from the snapshot for the current warehouse; IESS products
                // get an extra warning line and a red label.
                lInfo.Text = (Farmacia.EsIess(p) ? "IESS · PROHIBIDA SU VENTA\n" : "")
                    + "Disponible (no vencido) en " + Farmacia.NombreBodega(BodegaActual()) + ": "
                    + Farmacia.Disponible(stock, BodegaActual(), p.Clave).ToString("0.##")
                    + " " + p["UNIDAD"].ToLowerInvariant();
                lInfo.ForeColor = Farmacia.EsIess(p) ? Tema.Rojo : Tema.Gris;
                tCant.Focus();
            };
            // Changing the warehouse repaints the grid so the Stock column reflects the new
            // warehouse; lines already added are not checked again.
            cBod.SelectedIndexChanged += delegate { sel.Bodega = BodegaActual(); Pintar(); };
            add.Click += delegate { Agregar(); };
            tInd.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter in the indication box adds the line; SuppressKeyPress keeps the key from
                // reaching the text box.
                if (e.KeyCode == Keys.Return) { Agregar(); e.SuppressKeyPress = true; }
            };

            Tema.Lbl(this, "Indicaciones generales (opcional):", 16, 472, 300, false);
            tObs = Tema.Txt(this, 16, 494, 868, true, 46);
            if (obsPrevias != null) tObs.Text = obsPrevias;

            Button quitar = Tema.Btn(this, "Quitar renglón", 16, 552, 140);
            Button aceptar = Tema.Btn(this, suelta ? "Despachar e imprimir" : "Aceptar", 724, 552, 160, Tema.Verde);
            Button cancelar = Tema.Btn(this, "Cancelar", 604, 552, 110);
            Label infoF = Tema.Lbl(this, suelta ? "" : "Se despacha y descuenta del stock al guardar la consulta.", 166, 560, 430, false);
            infoF.ForeColor = Tema.Gris; infoF.Font = Tema.Sub;

            quitar.Click += delegate
            {
                // The index check keeps the removal within Items, because grid rows mirror the
                // list one to one.
                if (g.CurrentRow != null && g.CurrentRow.Index < Items.Count)
                {
                    Items.RemoveAt(g.CurrentRow.Index);
                    Pintar();
                }
            };
            cancelar.Click += delegate { Close(); };
            aceptar.Click += delegate { Aceptar(); };

            // Previous items are copied into new objects carrying only Producto, Nombre, Cantidad
            // and Indicacion, so removals here change this form's list and not the caller's.
            if (previos != null)
                Items.AddRange(previos.Select(i => new ItemReceta
                {
                    Producto = i.Producto, Nombre = i.Nombre, Cantidad = i.Cantidad, Indicacion = i.Indicacion,
                }));
            Pintar();
        }

        /// <summary>
        /// Combo item pairing a key with display text; ToString returns the text, so the combo
        /// shows T while code reads Clave.
        /// </summary>
        private class Op
        {
            public string Clave, T;
            public Op(string c, string t) { Clave = c; T = t; }
            public override string ToString() { return T; }
        }

        /// <summary>
        /// Returns null when nothing is selected, and that null is passed on as the warehouse.
        /// </summary>
        private string BodegaActual()
        {
            Op o = cBod.SelectedItem as Op;
            return o == null ? null : o.Clave;
        }

        /// <summary>
        /// Validates the selected product and quantity, checks availability, then appends one line
        /// and clears the inputs for the next entry.
        /// </summary>
        private void Agregar()
        {
            double cant = Tema.Num(tCant);
            // A selection counts only while the search text still equals that product's
            // description; if the text was edited after choosing, the line becomes free text after
            // confirmation.
            if (sel.Actual == null || Farmacia.Descripcion(sel.Actual) != sel.Buscar.Text.Trim())
            {
                if (sel.Buscar.Text.Trim() == "") { Tema.Error(this, "Elija un medicamento de la lista."); return; }
                if (!Tema.Pregunta(this, "«" + sel.Buscar.Text.Trim() + "» no está en el catálogo de farmacia." +
                    "\n\n¿Agregarlo a la receta como texto libre (no se descuenta del stock)?")) return;
                // With Actual cleared, the line is stored with an empty Producto and the typed
                // name in upper case, and it is not deducted from stock.
                sel.Actual = null;
            }
            // Zero and negative quantities are rejected before any stock check.
            if (cant <= 0) { Tema.Error(this, "Escriba la cantidad a entregar."); tCant.Focus(); return; }
            if (sel.Actual != null)
            {
                // Quantities already on the list for the same product are subtracted, so repeated
                // lines count together: 10 available, 6 already listed and 5 requested gives disp
                // 4, and 5 > 4.00001 asks for confirmation.
                double disp = Farmacia.Disponible(stock, BodegaActual(), sel.Actual.Clave)
                    - Items.Where(i => i.Producto == sel.Actual.Clave).Sum(i => i.Cantidad);
                // The small tolerance lets a request equal to the available amount pass despite
                // floating-point rounding.
                if (cant > disp + 0.00001)
                    if (!Tema.Pregunta(this, "Stock disponible en " + Farmacia.NombreBodega(BodegaActual())
                        + ": " + disp.ToString("0.##") + ".\n\n¿Recetar " + cant
                        + " de todos modos? (el stock quedará negativo y aparecerá en alertas)")) return;
            }
            Items.Add(new ItemReceta
            {
                Producto = sel.Actual != null ? sel.Actual.Clave : "",
                Nombre = sel.Actual != null ? Farmacia.Descripcion(sel.Actual) : sel.Buscar.Text.Trim().ToUpperInvariant(),
                Cantidad = cant, Indicacion = tInd.Text.Trim(),
            });
            // Clears all inputs, including the selection, so the next line starts fresh.
            sel.Buscar.Text = ""; sel.Actual = null; tCant.Text = ""; tInd.Text = ""; lInfo.Text = "";
            sel.Buscar.Focus();
            Pintar();
        }

        /// <summary>
        /// Rebuilds the grid from Items; Stock and Origen stay blank when Farmacia.Producto returns
        /// null, and cell 5 is the Origen column, shown in red for IESS products.
        /// </summary>
        private void Pintar()
        {
            g.Rows.Clear();
            foreach (ItemReceta i in Items)
            {
                Registro p = Farmacia.Producto(i.Producto);
                int n = g.Rows.Add(i.Producto == "" ? "(libre)" : i.Producto, i.Nombre,
                    i.Cantidad.ToString("0.##"), i.Indicacion,
                    p != null ? Farmacia.Disponible(stock, BodegaActual(), p.Clave).ToString("0.##") : "",
                    p != null ? (Farmacia.EsIess(p) ? "IESS" : p["ORIGEN"]) : "");
                if (p != null && Farmacia.EsIess(p)) g.Rows[n].Cells[5].Style.ForeColor = Tema.Rojo;
            }
        }

        /// <summary>
        /// Stores the chosen warehouse and instructions, dispatches when suelta, and closes with
        /// OK.
        /// </summary>
        private void Aceptar()
        {
            // An empty list is rejected only for a standalone prescription; otherwise the form can
            // close with OK and no items.
            if (Items.Count == 0 && suelta) { Tema.Error(this, "Agregue al menos un medicamento."); return; }
            BodegaElegida = BodegaActual();
            Observaciones = tObs.Text.Trim();
            if (suelta)
            {
                // receta suelta: se despacha y se imprime ya
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // The wait cursor is set before saving and reset right after, and also in the
                    // outer catch if saving throws.
                    Registro rec = Farmacia.CrearReceta(pac, null, Items, BodegaElegida, Sesion.Usuario,
                        cie, dx, Observaciones);
                    Cursor = Cursors.Default;
                    string pdf = null;
                    // The prescription is already saved at this point, so a failure building the
                    // PDF is reported without treating the dispatch as failed.
                    try { pdf = Farmacia.RecetaPdf(rec); }
                    catch (Exception exPdf)
                    {
                        Tema.Error(this, "La receta se despachó, pero no se pudo generar el PDF: " + exPdf.Message);
                    }
                    // Errors opening the PDF are ignored, and the form still closes with OK.
                    try { if (pdf != null) Process.Start(pdf); } catch { }
                }
                catch (Exception ex)
                {
                    // On failure the method returns without setting DialogResult, so the form
                    // stays open, although BodegaElegida and Observaciones were already assigned.
                    Cursor = Cursors.Default;
                    Tema.Error(this, "No se pudo despachar la receta: " + ex.Message);
                    return;
                }
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Ingreso de stock a farmacia: compra, donación o producto recibido del IESS.</summary>
    public class FormIngreso : Form
    {
        /// <summary>
        /// Count of rows saved; it is not reset between attempts, so messages show the running
        /// total.
        /// </summary>
        public int Guardados;
        /// <summary>
        /// Each row is {product key, lot, expiry as yyyy-MM-dd, quantity, unit cost}, with the
        /// numbers written in invariant culture and parsed back with Farmacia.Num.
        /// </summary>
        private readonly List<string[]> pendientes = new List<string[]>();
        private SelectorProducto sel;
        private ComboBox cBod;
        private TextBox tLote, tCant, tCosto, tDoc, tProv, tObs;
        private DateTimePicker dVence;
        private DataGridView g;

        public FormIngreso(string bodega)
        {
            Tema.Form(this, "Ingreso a farmacia (compra, IESS, donación)", 900, 600);
            Tema.Lbl(this, "Bodega que recibe:", 16, 16, 140, true);
            // Items are plain strings "key  ·  name"; Bod recovers the key by splitting on that
            // same separator.
            cBod = Tema.Combo(this, 160, 14, 330,
                Farmacia.BodegasActivas().Select(b => (object)(b.Clave + "  ·  " + b["NOMBRE"])), true);
            foreach (object o in cBod.Items)
                if (o.ToString().StartsWith((bodega ?? "FAR-DM") + "  ")) cBod.SelectedItem = o;
            if (cBod.SelectedIndex < 0 && cBod.Items.Count > 0) cBod.SelectedIndex = 0;

            Tema.Lbl(this, "Documento (factura, guía, acta IESS):", 16, 52, 260, false);
            tDoc = Tema.Txt(this, 16, 74, 260, false, 24); tDoc.CharacterCasing = CharacterCasing.Upper;
            Tema.Lbl(this, "Proveedor / entregado por:", 290, 52, 260, false);
            tProv = Tema.Txt(this, 290, 74, 300, false, 24); tProv.CharacterCasing = CharacterCasing.Upper;

            Tema.Lbl(this, "Producto:", 16, 112, 300, false);
            // This selector gets no stock or warehouse, unlike the one in FormReceta.
            sel = new SelectorProducto(420, null, null) { Left = 16, Top = 134 };
            Controls.Add(sel);
            Tema.Lbl(this, "Lote:", 446, 112, 100, false);
            tLote = Tema.Txt(this, 446, 134, 110, false, 24); tLote.CharacterCasing = CharacterCasing.Upper;
            Tema.Lbl(this, "Vence:", 566, 112, 80, false);
            dVence = new DateTimePicker { Left = 566, Top = 134, Width = 110, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddYears(1) };
            Controls.Add(dVence);
            Tema.Lbl(this, "Cantidad:", 686, 112, 80, false);
            tCant = Tema.Txt(this, 686, 134, 70, false, 24);
            Tema.Lbl(this, "Costo unit.:", 766, 112, 90, false);
            tCosto = Tema.Txt(this, 766, 134, 70, false, 24);
            Button add = Tema.Btn(this, "Agregar al ingreso", 16, 168, 170, Tema.Azul, 30);
            Label hintU = Tema.Lbl(this, "Cantidad en la unidad mínima del producto (tabletas, ml, unidades). " +
                "Costo por unidad; si cambia, queda como nuevo costo.", 196, 172, 690, false);
            hintU.ForeColor = Tema.Gris; hintU.Font = Tema.Sub;

            Panel gp = new Panel { Left = 16, Top = 206, Width = 868, Height = 290 };
            Controls.Add(gp);
            g = Ui.Grilla(new[] { "Código|10", "Producto|40", "Lote|12", "Vence|10", "Cantidad|9", "Costo unit.|9", "Total|10" }, false);
            gp.Controls.Add(g);

            sel.Enlazar(this, 180);
            sel.Elegido += delegate(Registro p)
            {
                // The unit cost is prefilled only when the product already has a positive
                // COSTO_UNITARIO; otherwise the box is cleared.
                tCosto.Text = p.Num("COSTO_UNITARIO") > 0 ? p.Num("COSTO_UNITARIO").ToString("0.####") : "";
                tLote.Focus();
            };
            add.Click += delegate { Agregar(); };

            Tema.Lbl(this, "Observaciones:", 16, 504, 120, false);
            tObs = Tema.Txt(this, 130, 502, 754, false, 24);

            Button quitar = Tema.Btn(this, "Quitar renglón", 16, 552, 140);
            Button ok = Tema.Btn(this, "Registrar ingreso", 724, 552, 160, Tema.Verde);
            Button cancelar = Tema.Btn(this, "Cancelar", 604, 552, 110);
            quitar.Click += delegate
            {
                if (g.CurrentRow != null && g.CurrentRow.Index < pendientes.Count)
                {
                    pendientes.RemoveAt(g.CurrentRow.Index);
                    Pintar();
                }
            };
            cancelar.Click += delegate { Close(); };
            ok.Click += delegate { Registrar(); };
        }

        private string Bod()
        {
            // For "FAR-DM  ·  Farmacia" this returns "FAR-DM"; with no selection it returns null,
            // which Registrar rejects.
            return cBod.SelectedItem == null ? null : cBod.SelectedItem.ToString().Split(new[] { "  ·  " }, StringSplitOptions.None)[0];
        }

        private void Agregar()
        {
            // Unlike FormReceta, free text is not accepted here: a catalogue product must be
            // selected.
            if (sel.Actual == null)
            {
                Tema.Error(this, "Elija el producto de la lista (si no existe, créelo primero en la pestaña Productos).");
                return;
            }
            double cant = Tema.Num(tCant);
            if (cant <= 0) { Tema.Error(this, "Escriba la cantidad."); tCant.Focus(); return; }
            // An empty lot is allowed after confirmation and is then stored as "SIN LOTE".
            if (tLote.Text.Trim() == "" && !Tema.Pregunta(this, "No escribió el lote. ¿Continuar sin lote?"))
            { tLote.Focus(); return; }
            DateTime vence = dVence.Value;
            // An expiry date of today or earlier needs confirmation, but it is not blocked.
            if (vence.Date <= DateTime.Today && !Tema.Pregunta(this, "La fecha de vencimiento ya pasó o es hoy. ¿Continuar?")) return;
            pendientes.Add(new[]
            {
                sel.Actual.Clave, tLote.Text.Trim() == "" ? "SIN LOTE" : tLote.Text.Trim(),
                dVence.Value.ToString("yyyy-MM-dd"), cant.ToString("G", System.Globalization.CultureInfo.InvariantCulture),
                Tema.Num(tCosto).ToString("G", System.Globalization.CultureInfo.InvariantCulture),
            });
            sel.Buscar.Text = ""; sel.Actual = null; tLote.Text = ""; tCant.Text = ""; tCosto.Text = "";
            sel.Buscar.Focus();
            Pintar();
        }

        private void Pintar()
        {
            g.Rows.Clear();
            foreach (string[] l in pendientes)
            {
                // The row total is quantity times unit cost, for example 12 × 0.25 shown as
                // "3.00".
                double cant = Farmacia.Num(l[3]), costo = Farmacia.Num(l[4]);
                g.Rows.Add(l[0], Farmacia.Descripcion(Farmacia.Producto(l[0])), l[1],
                    DateTime.Parse(l[2]).ToString("dd/MM/yyyy"), cant.ToString("0.##"), costo.ToString("0.####"),
                    (cant * costo).ToString("0.00"));
            }
        }

        private void Registrar()
        {
            if (pendientes.Count == 0) { Tema.Error(this, "Agregue al menos un producto."); return; }
            if (Bod() == null) { Tema.Error(this, "Elija la bodega."); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                // Db.Sincronizar is called on FarProductos before any row is saved.
                Db.Sincronizar(new[] { "FarProductos" });
                // Each row is removed from the pending list once saved, so pressing the button
                // again after a failure only saves the remaining rows. Guardados keeps counting
                // across attempts, so the totals shown are cumulative.
                while (pendientes.Count > 0)
                {
                    // Always takes the first pending row, so rows are saved in the order they were
                    // added.
                    string[] l = pendientes[0];
                    Farmacia.Ingreso(Bod(), l[0], l[1], DateTime.Parse(l[2]), Farmacia.Num(l[3]), Farmacia.Num(l[4]),
                        tDoc.Text.Trim(), tProv.Text.Trim(), tObs.Text.Trim());
                    pendientes.RemoveAt(0);
                    Guardados++;
                }
                Cursor = Cursors.Default;
                // The message uses the running total, which includes rows saved in earlier failed
                // attempts.
                Tema.Info(this, "Ingreso registrado: " + Guardados + " renglón(es).");
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                // Repainting leaves only the unsaved rows in the grid; the form stays open so the
                // user can retry.
                Pintar();
                Tema.Error(this, "Se registraron " + Guardados + " renglones; error en el siguiente: " + ex.Message);
            }
        }
    }
}
