/*
 * Builds the pharmacy window as a tab control with eight pages: stock, alerts, products,
 * storerooms, movements, prescriptions, equipment and consumption. Each page is a toolbar row
 * above a grid. All pages read one shared in-memory snapshot of lot stock plus the Farmacia
 * tables. Recargar refreshes that snapshot and then PintarActual repaints only the visible page; a
 * tab switch also repaints from the snapshot without reloading. Every write runs through Accion,
 * which opens the dialog or saves and then reloads, so the grids show stored data after each edit.
 * Storeroom combos hold "key  ·  name" strings, which BodCombo turns back into a key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Farmacia, botiquines por bodega y equipos médicos: stock por lote y bodega, kardex,
    /// consumo por empresa contra el presupuesto, alertas y hojas de vida de los equipos.
    /// </summary>
    public class FormFarmacia : Form
    {
        TabControl tabs;
        /// <summary>
        /// The lot stock snapshot shared by every page. Recargar replaces it as a whole, and it is
        /// also handed to the dotation dialog, so pages painted between reloads all see the same
        /// numbers.
        /// </summary>
        List<LoteStock> stock = new List<LoteStock>();
        /// <summary>
        /// One status line serves every page; each Pintar method overwrites it with that page's row
        /// count and totals.
        /// </summary>
        Label lblEstado;

        /// <summary>Atajo para entrar directo a una pestaña (1 Stock, 2 Alertas, 3 Productos, 4 Bodegas,
        /// 5 Movimientos, 6 Recetas, 7 Equipos, 8 Consumo). Queda seleccionada tras cargar los datos.</summary>
        public FormFarmacia(int pestana = 0)
        {
            Ui.Ventana(this, "Farmacia, botiquines y equipos", 1320, 780);
            WindowState = FormWindowState.Maximized;

            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
            lblEstado = Ui.Estado();
            // The fill-docked tab control is added first. WinForms lays out docked controls added
            // later before earlier ones, so the status line and the header take their edges first
            // and the tabs fill what is left.
            Controls.Add(tabs);
            Controls.Add(lblEstado);
            Controls.Add(Ui.Cabecera(this, "Farmacia · medicamentos, insumos, botiquines y equipos médicos con trazabilidad por lote"));

            // The pages must be created in this order, because their position in tabs matches the
            // case numbers in PintarActual. The Stock and Movimientos combos must also exist
            // before Recargar fills them.
            PaginaStock(); PaginaAlertas(); PaginaProductos(); PaginaBodegas();
            PaginaMovimientos(); PaginaRecetas(); PaginaEquipos(); PaginaConsumo();

            // Data is loaded only once the window is shown, so construction itself touches no
            // tables. The requested page is selected after loading, and that selection change
            // repaints it through the SelectedIndexChanged handler.
            Shown += delegate
            {
                Recargar();
                // pestana is used as a zero-based tab index. 0, negatives and any value at or
                // above the page count leave the first page (Stock) selected.
                if (pestana > 0 && pestana < tabs.TabPages.Count) tabs.SelectedIndex = pestana;
            };
            // A tab switch repaints from the current snapshot and fetches nothing; only Recargar
            // reads fresh data.
            tabs.SelectedIndexChanged += delegate { PintarActual(); };
        }

        /// <summary>
        /// Creates and registers the tab page and returns a toolbar panel that is never itself
        /// added to a control. Callers place controls on it with absolute coordinates, and Montar
        /// later moves them into a wrapping flow row.
        /// </summary>
        TabPage Pagina(string titulo, out Panel barra, int altoBarra = 50)
        {
            var tp = new TabPage(titulo) { BackColor = Color.White };
            barra = new Panel { Dock = DockStyle.Top, Height = altoBarra, BackColor = Color.White };
            tabs.TabPages.Add(tp);
            return tp;
        }

        /// <summary>
        /// Reflows the absolutely placed toolbar controls into a wrapping row so they stay usable
        /// in narrow windows. It then gives the grid taller, wrapping headers and adds both the
        /// grid and the row to the page.
        /// </summary>
        void Montar(TabPage tp, Panel barra, DataGridView g)
        {
            var fila = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, BackColor = Color.White, Padding = new Padding(6, 4, 6, 4) };
            // Reading order is kept: controls with Top at most 30 come first and the rest follow,
            // each group ordered left to right. The list is materialised before the loop because
            // adding a control to fila removes it from barra.Controls.
            foreach (Control c in barra.Controls.Cast<Control>().OrderBy(x => x.Top <= 30 ? 0 : 1).ThenBy(x => x.Left).ToList())
            {
                if (c is Label)
                {
                    var lb = (Label)c;
                    // Explanatory notes are recognised by their Sub font or grey colour. They keep
                    // their set width and get at least 34 pixels of height so wrapped text shows,
                    // while short captions size themselves to their text.
                    if (lb.Font == Tema.Sub || lb.ForeColor == Tema.Gris) { lb.AutoSize = false; lb.Height = Math.Max(lb.Height, 34); }
                    else lb.AutoSize = true;
                    // The different top margins per control type line up captions, check boxes,
                    // buttons and inputs on the same baseline inside the flow row.
                    c.Margin = new Padding(6, 10, 2, 2);
                }
                else if (c is CheckBox) { ((CheckBox)c).AutoSize = true; c.Margin = new Padding(8, 9, 8, 2); }
                else if (c is Button) c.Margin = new Padding(3, 4, 3, 4);
                else c.Margin = new Padding(2, 7, 8, 2);
                fila.Controls.Add(c);
            }
            // Taller headers with wrapping let long titles such as "Productos en dotación" take
            // two lines instead of being cut.
            g.ColumnHeadersHeight = 44;
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // The grid goes in before the row. WinForms docks the later-added control first, so
            // the top-docked row is placed first and the grid gets the space below it.
            tp.Controls.Add(g); tp.Controls.Add(fila);
        }

        /// <summary>
        /// Returns the Registro stored in the current row's Tag. It gives null when there is no
        /// current row or when the tag holds something else, such as the LoteStock objects of the
        /// Stock grid or the company strings of the Consumo grid.
        /// </summary>
        static Registro Sel(DataGridView g)
        {
            return g.CurrentRow == null ? null : g.CurrentRow.Tag as Registro;
        }

        /// <summary>
        /// Full refresh in a fixed order: sync the pharmacy tables and the Nomina table, make sure
        /// the base storerooms exist, rebuild the lot snapshot and the storeroom combos, then
        /// repaint the visible page.
        /// </summary>
        void Recargar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                Farmacia.Sincronizar();
                Db.Sincronizar("Nomina");
                Farmacia.AsegurarBodegasBase();
                stock = Farmacia.Stock();
                LlenarCombosBodega();
                // The cursor is restored before painting, so the page's own repaint runs with the
                // normal cursor.
                Cursor = Cursors.Default;
                PintarActual();
            }
            catch (Exception x)
            {
                // On failure the previous snapshot stays in place, so every page keeps showing the
                // last data that loaded.
                Cursor = Cursors.Default;
                Tema.Error(this, "No se pudo leer la farmacia: " + x.Message);
            }
        }

        /// <summary>
        /// Runs an action, usually a dialog or a save, and shows any exception message. It then
        /// reloads by default whether or not the action succeeded; read-only actions such as
        /// opening a PDF pass recargar false to skip the reload.
        /// </summary>
        void Accion(Action a, bool recargar = true)
        {
            try { a(); }
            catch (Exception x) { Cursor = Cursors.Default; Tema.Error(this, x.Message); }
            if (recargar) Recargar();
        }

        /// <summary>
        /// Rebuilds the storeroom filters of the Stock and Movimientos pages from the active
        /// storerooms. Each combo keeps its previous choice when that exact text is still offered,
        /// and otherwise falls back to TODAS, for example after a storeroom is deactivated or
        /// renamed.
        /// </summary>
        void LlenarCombosBodega()
        {
            ComboBox[] combos = { cStBod, cMoBod };
            foreach (var c in combos)
            {
                // The current choice is read before Clear, which drops the selection.
                string sel = Convert.ToString(c.SelectedItem);
                c.Items.Clear();
                c.Items.Add("TODAS");
                foreach (Registro b in Farmacia.BodegasActivas()) c.Items.Add(b.Clave + "  ·  " + b["NOMBRE"]);
                // Setting the selection can fire the combo's SelectedIndexChanged handler, which
                // repaints that combo's page.
                c.SelectedItem = c.Items.Contains(sel) ? sel : "TODAS";
            }
        }

        /// <summary>Clave de bodega elegida en un combo (null = todas).</summary>
        static string BodCombo(ComboBox c)
        {
            // Example: "BOT-01  ·  Botiquín planta" gives "BOT-01". An empty text (no selection,
            // since Convert.ToString of null is "") or TODAS gives null, which every caller reads
            // as "no storeroom filter".
            string s = Convert.ToString(c.SelectedItem);
            return (s == "" || s == "TODAS") ? null : s.Split(new[] { "  ·  " }, StringSplitOptions.None)[0];
        }

        /// <summary>
        /// Repaints only the selected page; case numbers follow the order in which the constructor
        /// created the pages, and any other index, such as -1, does nothing.
        /// </summary>
        void PintarActual()
        {
            switch (tabs.SelectedIndex)
            {
                case 0: PintarStock(); break;
                case 1: PintarAlertas(); break;
                case 2: PintarProductos(); break;
                case 3: PintarBodegas(); break;
                case 4: PintarMovimientos(); break;
                case 5: PintarRecetas(); break;
                case 6: PintarEquipos(); break;
                case 7: PintarConsumo(); break;
            }
        }

        // ================= Stock =================

        DataGridView gSt;
        /// <summary>
        /// Storeroom filter of the Stock page. It also supplies the default storeroom for the
        /// entry, transfer and count dialogs and for the Kardex button.
        /// </summary>
        ComboBox cStBod;
        TextBox tStB;
        /// <summary>
        /// When checked, every lot is its own row. When cleared, rows are summed per storeroom and
        /// product, and Ajuste refuses to work.
        /// </summary>
        CheckBox chkLotes;

        void PaginaStock()
        {
            Panel b; var tp = Pagina("Stock", out b, 54);
            Tema.Lbl(b, "Bodega:", 10, 16, 56);
            // The combo starts with TODAS only; LlenarCombosBodega adds the storerooms on every
            // reload.
            cStBod = Tema.Combo(b, 66, 14, 290, new object[] { "TODAS" }, true);
            Tema.Lbl(b, "Buscar:", 368, 16, 52);
            tStB = Tema.Txt(b, 420, 14, 200, false, 24);
            chkLotes = new CheckBox { Text = "Ver por lote", Left = 630, Top = 16, Width = 100, Checked = true }; b.Controls.Add(chkLotes);
            Button bIng = Tema.Btn(b, "+ Ingreso", 736, 10, 100, Tema.Verde, 32);
            Button bTra = Tema.Btn(b, "Transferir / reponer", 842, 10, 160, Tema.Azul, 32);
            Button bCon = Tema.Btn(b, "Conteo de botiquín", 1008, 10, 150, null, 32);
            Button bAju = Tema.Btn(b, "Ajuste / baja", 1164, 10, 110, null, 32);
            Button bKar = Tema.Btn(b, "Kardex", 1280, 10, 80, null, 32);
            Button bExp = Tema.Btn(b, "Exportar", 1366, 10, 84, null, 32);

            gSt = Ui.Grilla(new[] {"Código|7", "Producto|24", "Categoría|8", "Origen|6", "Bodega|15", "Lote|8",
                "Vence|7", "Stock|6", "Unidad|7", "Mínimo|5", "Costo unit.|6", "Valor|6", "Alerta|10" });
            Montar(tp, b, gSt);

            cStBod.SelectedIndexChanged += delegate { PintarStock(); };
            tStB.TextChanged += delegate { PintarStock(); };
            chkLotes.CheckedChanged += delegate { PintarStock(); };
            // Each dialog runs inside Accion, so closing it always triggers a full reload, even
            // when the user cancelled.
            bIng.Click += delegate { Accion(delegate { using (var f = new FormIngreso(BodCombo(cStBod))) f.ShowDialog(this); }); };
            // The filtered storeroom is captured here and offered to the transfer dialog as its
            // destination only when its TIPO is not FARMACIA. With TODAS or a pharmacy storeroom,
            // the dialog opens with no preset destination.
            bTra.Click += delegate { string desde = BodCombo(cStBod); Accion(delegate
            { using (var f = new FormTransferencia(desde != null && Farmacia.Bodega(desde)["TIPO"] != "FARMACIA" ? desde : null)) f.ShowDialog(this); }); };
            bCon.Click += delegate { Accion(delegate { using (var f = new FormConteo(BodCombo(cStBod))) f.ShowDialog(this); }); };
            bAju.Click += delegate { Ajuste(); };
            // The Kardex button takes the product from the row but the storeroom from the combo,
            // where null means all storerooms. Double-click on the next line uses the row's own
            // storeroom instead.
            bKar.Click += delegate { LoteStock l = gSt.CurrentRow == null ? null : gSt.CurrentRow.Tag as LoteStock; KardexDe(l == null ? null : l.Producto, BodCombo(cStBod)); };
            gSt.CellDoubleClick += delegate { LoteStock l = gSt.CurrentRow == null ? null : gSt.CurrentRow.Tag as LoteStock; if (l != null) KardexDe(l.Producto, l.Bodega); };
            bExp.Click += delegate { Exportar(gSt, "Stock_farmacia"); };
        }

        /// <summary>
        /// Fills the stock grid from the snapshot: storeroom filter, zero lines dropped, optional
        /// grouping per product, text search, expiry and stock alerts, then row colours. The status
        /// line gets the row count and the value of positive stock.
        /// </summary>
        void PintarStock()
        {
            string bod = BodCombo(cStBod), b = Txt.Norm(tStB.Text);
            var als = Farmacia.Alertas(stock);
            // Lines within 1e-5 of zero count as empty and are hidden, so fully used lots
            // disappear while negative balances stay visible.
            var vista = stock.Where(l => (bod == null || l.Bodega == bod) && Math.Abs(l.Cantidad) > 1e-5).ToList();
            if (!chkLotes.Checked)
                vista = vista.GroupBy(l => l.Bodega + "|" + l.Producto).Select(gr => new LoteStock
                {
                    Bodega = gr.First().Bodega, Producto = gr.First().Producto, Lote = gr.Count() + " lote(s)",
                    Vence = gr.Where(x => x.Cantidad > 0 && Seg.HayFecha(x.Vence)).Select(x => x.Vence).DefaultIfEmpty(DateTime.MinValue).Min(),
                    Cantidad = gr.Sum(x => x.Cantidad)
                }).ToList();

            gSt.Rows.Clear();
            double valor = 0; int n = 0;
            // Rows are ordered by storeroom name, then product description, then expiry, so within
            // a product the lot that expires first is listed first.
            foreach (LoteStock l in vista.OrderBy(x => Farmacia.NombreBodega(x.Bodega)).ThenBy(x => Farmacia.Descripcion(Farmacia.Producto(x.Producto))).ThenBy(x => x.Vence))
            {
                Registro p = Farmacia.Producto(l.Producto);
                // The search text is normalised with Txt.Norm and matched against code, name,
                // active ingredient and lot. A deleted product can still be found by its code and
                // lot.
                if (b != "" && !Txt.Norm(l.Producto + " " + (p != null ? p["NOMBRE"] + " " + p["PRINCIPIO_ACTIVO"] : "") + " " + l.Lote).Contains(b)) continue;
                double costo = p != null ? p.Num("COSTO_UNITARIO") : 0, min = Farmacia.MinimoDe(l.Bodega, l.Producto);
                string alerta = "";
                // Only lots with a real date and positive stock get an expiry label. Example: a
                // lot due in 10 days shows "Vence en 10 d", one due yesterday shows "VENCIDO", and
                // one due in 91 days shows nothing.
                if (Seg.HayFecha(l.Vence) && l.Cantidad > 0)
                {
                    int dias = (int)(l.Vence.Date - DateTime.Today).TotalDays;
                    alerta = dias < 0 ? "VENCIDO" : dias <= 90 ? "Vence en " + dias + " d" : "";
                }
                // Only these three stock-level alert types for the same storeroom and product are
                // appended to the label; any other alert in the list is ignored here.
                var a = als.FirstOrDefault(x => x.Bodega == l.Bodega && x.Producto == l.Producto
                    && (x.Tipo == "BAJO MÍNIMO" || x.Tipo == "AGOTADO" || x.Tipo == "NEGATIVO"));
                if (a != null) alerta = (alerta != "" ? alerta + " · " : "") + a.Tipo;

                // The value column is cost times quantity and goes negative for negative lines.
                // The status total below counts positive quantities only.
                int i = gSt.Rows.Add(l.Producto, p != null ? Farmacia.Descripcion(p) : "(producto borrado)",
                    p != null ? p["CATEGORIA"] : "", p != null ? (Farmacia.EsIess(p) ? "IESS" : p["ORIGEN"]) : "",
                    Farmacia.NombreBodega(l.Bodega), l.Lote, Seg.F(l.Vence), l.Cantidad.ToString("0.##"),
                    p != null ? p["UNIDAD"] : "", min > 0 ? min.ToString("0.##") : "", costo.ToString("0.####"),
                    (costo * l.Cantidad).ToString("0.00"), alerta);
                // The LoteStock itself is stored in the Tag because Ajuste, the Kardex button and
                // double-click all read it back from the current row.
                gSt.Rows[i].Tag = l;
                valor += costo * Math.Max(0, l.Cantidad);
                n++;
                // Red marks expired or negative stock; any other non-empty alert is shown in
                // amber.
                if (alerta.Contains("VENCIDO") || alerta.Contains("NEGATIVO"))
                    gSt.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
                else if (alerta != "") gSt.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(180, 95, 0);
            }
            // The alert count covers the whole snapshot, not just the rows left after filtering
            // and search.
            lblEstado.Text = n + " línea(s)  ·  valor del stock " + valor.ToString("0.00") + " USD  ·  " + als.Count
                + " alerta(s)  ·  doble clic en una fila para ver su kardex";
        }

        /// <summary>
        /// Asks for an adjustment or write-off of the selected lot and saves it through
        /// Farmacia.AjusteOBaja inside Accion, which then reloads.
        /// </summary>
        void Ajuste()
        {
            LoteStock l = gSt.CurrentRow == null ? null : gSt.CurrentRow.Tag as LoteStock;
            // A grouped row stands for several lots at once, so the lot view must be on to get a
            // single lot to adjust.
            if (l == null || !chkLotes.Checked) { Tema.Error(this, "Elija una fila de la lista (con «Ver por lote» marcado) para ajustar ese lote."); return; }
            // A lot whose product record no longer exists is skipped without a message.
            Registro p = Farmacia.Producto(l.Producto); if (p == null) return;
            var campos = new List<Campo> {
                new Campo("TIPO", "Tipo", "C", new object[] { "AJUSTE (corregir conteo)", "BAJA (vencido, dañado, perdido)" }, true),
                new Campo("CANT", "Cantidad (en ajuste: + suma, − resta)", "N", null, true),
                new Campo("OBS", "Motivo", "M") };
            using (var f = new FormCampos("Ajuste o baja · " + Farmacia.Descripcion(p) + " · lote " + l.Lote + " · " + Farmacia.NombreBodega(l.Bodega), campos, null, 1))
            {
                // An already expired lot preselects the write-off option at index 1.
                if (Seg.HayFecha(l.Vence) && l.Vence < DateTime.Today) ((ComboBox)f.Ctl("TIPO")).SelectedIndex = 1;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The chosen option is reduced to BAJA or AJUSTE by the first word of its text.
                string tipo = Convert.ToString(f.Valores["TIPO"]).StartsWith("BAJA") ? "BAJA" : "AJUSTE";
                double cantidad = Convert.ToDouble(f.Valores["CANT"]);
                // For a write-off, the absolute amount is compared with the lot balance plus 1e-5.
                // Example: writing off 12 from a lot of 10 asks for confirmation, while writing
                // off 10 goes through without asking.
                if (tipo == "BAJA" && Math.Abs(cantidad) > l.Cantidad + 1e-5
                    && !Tema.Pregunta(this, "La baja supera el stock del lote (" + l.Cantidad.ToString("0.##") + "). ¿Continuar?")) return;
                // Storeroom, product, lot and expiry come from the selected row, not from the
                // form; only type, amount and reason are typed by the user.
                Accion(delegate { Farmacia.AjusteOBaja(tipo, l.Bodega, l.Producto, l.Lote, l.Vence, cantidad, Convert.ToString(f.Valores["OBS"])); });
            }
        }

        /// <summary>
        /// Opens a modal movement history for one product, limited to one storeroom when bodega is
        /// given, with a running balance.
        /// </summary>
        void KardexDe(string producto, string bodega)
        {
            // A null product means no stock row was selected.
            if (producto == null) { Tema.Error(this, "Elija un producto de la lista."); return; }
            var ventana = new Form();
            Ui.Ventana(ventana, "Kardex · " + Farmacia.Descripcion(Farmacia.Producto(producto)), 1200, 640);
            var g = Ui.Grilla(new[] { "Fecha|10", "Tipo|11", "Bodega|15", "Lote|8", "Vence|7", "Entrada|6", "Salida|6",
                "Saldo|6", "Paciente / destino|16", "Receta / documento|12", "Usuario|5", "Observaciones|16" });
            var est = Ui.Estado();
            ventana.Controls.Add(g); ventana.Controls.Add(est);
            ventana.Controls.Add(Ui.Cabecera(ventana, "Kardex: " + Farmacia.Descripcion(Farmacia.Producto(producto))
                + (bodega != null ? " · " + Farmacia.NombreBodega(bodega) : " · todas las bodegas")));
            // The balance starts at zero and adds each signed CANTIDAD in the order
            // Farmacia.Kardex returns. Example: +20, −5, −3 gives balances 20, 15 and 12. With no
            // storeroom, the balance spans all storerooms.
            double saldo = 0;
            foreach (Registro m in Farmacia.Kardex(producto, bodega))
            {
                double c = m.Num("CANTIDAD"); saldo += c;
                // Positive quantities go to Entrada and negative ones, sign removed, to Salida. An
                // empty patient falls back to the charged company, and an empty prescription falls
                // back to the document.
                g.Rows.Add(m.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm"), m["TIPO"], Farmacia.NombreBodega(m["BODEGA"]),
                    m["LOTE"], Seg.F(m.Fecha("VENCIMIENTO")), c > 0 ? c.ToString("0.##") : "", c < 0 ? (-c).ToString("0.##") : "",
                    saldo.ToString("0.##"), m["PACIENTE"] != "" ? m["PACIENTE"] : m["EMPRESA_CARGO"], m["RECETA"] != "" ? m["RECETA"] : m["DOCUMENTO"],
                    m["USUARIO"], m["OBSERVACIONES"]);
            }
            est.Text = g.Rows.Count + " movimiento(s) · saldo " + saldo.ToString("0.##");
            // Scrolls to the last row, which holds the final balance.
            if (g.Rows.Count > 0) g.FirstDisplayedScrollingRowIndex = g.Rows.Count - 1;
            // The window is built fresh on each call and disposed once its modal loop ends.
            ventana.ShowDialog(this); ventana.Dispose();
        }

        // ================= Alertas =================

        DataGridView gAl;

        void PaginaAlertas()
        {
            Panel b; var tp = Pagina("Alertas", out b, 54);
            // The 90 and 30 in this text are fixed literals for the expiry and equipment windows
            // the label describes.
            var aviso = Tema.Lbl(b, "Vencidos, por vencer (" + 90 + " días), bajo mínimo, agotados, stock negativo y equipos con mantenimiento o calibración vencidos o próximos ("
                + 30 + " días).", 10, 6, 900);
            aviso.Height = 40; aviso.ForeColor = Tema.Gris;
            Button bRep = Tema.Btn(b, "Reponer botiquín seleccionado", 930, 10, 230, Tema.Azul, 32);
            Button bExp = Tema.Btn(b, "Exportar", 1166, 10, 90, null, 32);

            gAl = Ui.Grilla(new[] { "Tipo|10", "Bodega / ubicación|22", "Producto / equipo|30", "Detalle|38" });
            Montar(tp, b, gAl);

            bRep.Click += delegate
            {
                Farmacia.Alerta a = gAl.CurrentRow == null ? null : gAl.CurrentRow.Tag as Farmacia.Alerta;
                // Only stock alert rows carry a Farmacia.Alerta tag. For equipment rows, no
                // selection, a missing storeroom or a FARMACIA storeroom, the transfer dialog
                // opens with no preset destination.
                Accion(delegate { using (var f = new FormTransferencia(a != null && Farmacia.Bodega(a.Bodega) != null && Farmacia.Bodega(a.Bodega)["TIPO"] != "FARMACIA" ? a.Bodega : null)) f.ShowDialog(this); });
            };
            bExp.Click += delegate { Exportar(gAl, "Alertas_farmacia"); };
        }

        /// <summary>
        /// Lists the stock alerts computed from the snapshot, then every equipment item whose
        /// AlertaEquipo text is not empty.
        /// </summary>
        void PintarAlertas()
        {
            gAl.Rows.Clear();
            foreach (Farmacia.Alerta a in Farmacia.Alertas(stock))
            {
                int i = gAl.Rows.Add(a.Tipo, Farmacia.NombreBodega(a.Bodega), Farmacia.Descripcion(Farmacia.Producto(a.Producto)), a.Detalle);
                gAl.Rows[i].Tag = a;
                // Orden 0 is shown in red, 1 in amber, and anything else in grey.
                gAl.Rows[i].DefaultCellStyle.ForeColor = a.Orden == 0 ? Tema.Rojo : a.Orden == 1 ? Color.FromArgb(180, 95, 0) : Tema.Gris;
            }
            // Equipment rows get no Tag, so the replenish button cannot take a destination from
            // them.
            foreach (Registro e in Farmacia.Equipos.Where(x => Farmacia.AlertaEquipo(x) != ""))
            {
                int i = gAl.Rows.Add("EQUIPO", Farmacia.NombreBodega(e["BODEGA"]), e["NOMBRE"] + " · serie " + e["SERIE"], Farmacia.AlertaEquipo(e));
                // An equipment alert is red when its text contains "vencid" or "fuera", and amber
                // otherwise.
                gAl.Rows[i].DefaultCellStyle.ForeColor = Farmacia.AlertaEquipo(e).Contains("vencid") || Farmacia.AlertaEquipo(e).Contains("fuera")
                    ? Tema.Rojo : Color.FromArgb(180, 95, 0);
            }
            lblEstado.Text = gAl.Rows.Count + " alerta(s)";
        }

        // ================= Productos =================

        DataGridView gPr;
        TextBox tPrB;
        CheckBox chkInact;

        void PaginaProductos()
        {
            Panel b; var tp = Pagina("Productos", out b, 54);
            Tema.Lbl(b, "Buscar:", 10, 16, 52);
            tPrB = Tema.Txt(b, 64, 14, 260, false, 24);
            // Unchecked by default, so only active products are listed.
            chkInact = new CheckBox { Text = "Incluir inactivos", Left = 336, Top = 16, Width = 130 }; b.Controls.Add(chkInact);
            Button bNue = Tema.Btn(b, "+ Nuevo producto", 480, 10, 150, Tema.Verde, 32);
            Button bEdi = Tema.Btn(b, "Editar", 636, 10, 90, null, 32);
            Button bExp = Tema.Btn(b, "Exportar", 732, 10, 90, null, 32);
            var nota = Tema.Lbl(b, "Origen IESS = «Prohibida su venta» y costo cero. Costo por unidad mínima (tableta, ml, unidad).", 834, 16, 520);
            nota.ForeColor = Tema.Gris; nota.Font = Tema.Sub;

            gPr = Ui.Grilla(new[] { "Código|7", "Nombre|17", "Principio activo|13", "Concentración|8", "Forma|8",
                "Unidad|7", "Categoría|8", "Grupo terapéutico|11", "Origen|6", "Prohibida venta|6", "Costo unit.|6",
                "Mín.|4", "Stock total|6", "Activo|4" });
            Montar(tp, b, gPr);

            tPrB.TextChanged += delegate { PintarProductos(); };
            chkInact.CheckedChanged += delegate { PintarProductos(); };
            bNue.Click += delegate { EditarProducto(null); };
            bEdi.Click += delegate { EditarProducto(Sel(gPr)); };
            gPr.CellDoubleClick += delegate { EditarProducto(Sel(gPr)); };
            bExp.Click += delegate { Exportar(gPr, "Productos_farmacia"); };
        }

        /// <summary>
        /// Lists products by name and hides inactive ones unless the box is checked. An empty
        /// ACTIVO counts as active.
        /// </summary>
        void PintarProductos()
        {
            string b = Txt.Norm(tPrB.Text);
            gPr.Rows.Clear();
            foreach (Registro p in Farmacia.Productos.Where(x => chkInact.Checked || x["ACTIVO"] == "" || Farmacia.Si(x["ACTIVO"])).OrderBy(x => x["NOMBRE"]))
            {
                // The search covers code, name, active ingredient and therapeutic group after
                // normalisation.
                if (b != "" && !Txt.Norm(p.Clave + " " + p["NOMBRE"] + " " + p["PRINCIPIO_ACTIVO"] + " " + p["GRUPO_TERAPEUTICO"]).Contains(b)) continue;
                // IESS products always show SI under Prohibida venta, whatever their stored flag
                // says. Stock total sums the snapshot across all storerooms by passing a null
                // storeroom.
                int i = gPr.Rows.Add(p.Clave, p["NOMBRE"], p["PRINCIPIO_ACTIVO"], p["CONCENTRACION"], p["FORMA"],
                    p["UNIDAD"], p["CATEGORIA"], p["GRUPO_TERAPEUTICO"], p["ORIGEN"], Farmacia.EsIess(p) ? "SI" : p["PROHIBIDA_VENTA"],
                    p.Num("COSTO_UNITARIO").ToString("0.####"), p.Num("STOCK_MINIMO") > 0 ? p.Num("STOCK_MINIMO").ToString("0.##") : "",
                    Farmacia.StockDe(stock, null, p.Clave).ToString("0.##"), p["ACTIVO"] == "" ? "SI" : p["ACTIVO"]);
                gPr.Rows[i].Tag = p;
                // Cell 9 is the Prohibida venta column; it is highlighted for IESS products.
                if (Farmacia.EsIess(p)) gPr.Rows[i].Cells[9].Style.ForeColor = Tema.Rojo;
            }
            lblEstado.Text = gPr.Rows.Count + " producto(s)";
        }

        /// <summary>
        /// Opens the product form for a new product (r null) or an existing one, and saves it
        /// inside Accion.
        /// </summary>
        void EditarProducto(Registro r)
        {
            // The therapeutic groups already in use, distinct and sorted, are offered in an
            // editable combo so new values can still be typed.
            object[] grupos = Farmacia.Productos.Select(p => p["GRUPO_TERAPEUTICO"]).Where(x => x != "").Distinct().OrderBy(x => x).Cast<object>().ToArray();
            var campos = new List<Campo> {
                new Campo("CATEGORIA", "Categoría", "C", Farmacia.Categorias, true),
                new Campo("CLAVE", "Código (se asigna solo si lo deja vacío)", "T"),
                new Campo("NOMBRE", "Nombre comercial o genérico", "T", null, true),
                new Campo("PRINCIPIO_ACTIVO", "Principio activo", "T"),
                new Campo("CONCENTRACION", "Concentración (500 mg, 5 mg/ml…)", "T"),
                new Campo("FORMA", "Forma farmacéutica", "CE", Farmacia.Formas),
                new Campo("PRESENTACION", "Presentación (caja x 20…)", "T"),
                new Campo("UNIDAD", "Unidad de despacho", "CE", Farmacia.Unidades, true),
                new Campo("GRUPO_TERAPEUTICO", "Grupo terapéutico", "CE", grupos),
                new Campo("ORIGEN", "Origen", "C", Farmacia.Origenes, true),
                new Campo("PROHIBIDA_VENTA", "Prohibida su venta", "S"),
                new Campo("COSTO_UNITARIO", "Costo por unidad (USD; IESS = 0)", "N"),
                new Campo("STOCK_MINIMO", "Stock mínimo en farmacia", "N"),
                new Campo("REQUIERE_RECETA", "Requiere receta", "S") { Defecto = "SI" },
                new Campo("CONTROLADO", "Controlado (psicotrópico)", "S"),
                new Campo("CODIGO_BARRAS", "Código de barras", "T"),
                new Campo("ACTIVO", "Activo", "S") { Defecto = "SI" },
                new Campo("OBSERVACIONES", "Observaciones", "M") };
            using (var f = new FormCampos(r == null ? "Nuevo producto" : "Producto " + r.Clave, campos, r, 2))
            {
                // The key of an existing product cannot be changed.
                if (r != null) f.Bloquear("CLAVE");
                // Validation only rejects a new product whose typed code, after trimming and
                // upper-casing, already exists. An empty code passes because one is generated on
                // save.
                f.Validar = delegate(Dictionary<string, object> v)
                {
                    string id = Convert.ToString(v["CLAVE"]).Trim().ToUpperInvariant();
                    return r == null && id != "" && Farmacia.Producto(id) != null ? "Ya existe un producto con el código " + id + "." : null;
                };
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Accion(delegate
                {
                    // The table is synced right before writing, so the record below starts from
                    // the latest stored row.
                    Db.Sincronizar("FarProductos");
                    Registro p;
                    if (r == null)
                    {
                        string id = Convert.ToString(f.Valores["CLAVE"]).Trim().ToUpperInvariant();
                        // Example: a typed " am-01 " becomes "AM-01". When left blank,
                        // Farmacia.SiguienteCodigo builds a code from the chosen category.
                        p = Farmacia.T("FarProductos").Nuevo(id != "" ? id : Farmacia.SiguienteCodigo(Convert.ToString(f.Valores["CATEGORIA"])));
                    }
                    else p = Farmacia.T("FarProductos").Filas.TryGetValue(r.Clave, out var pe) ? pe.Copia() : r.Copia();
                    // CLAVE is removed from the values so the key already set above is not handed
                    // on with the other fields.
                    f.Valores.Remove("CLAVE");
                    f.Volcar(p);
                    // After the form values are applied, an IESS origin always forces
                    // PROHIBIDA_VENTA to SI and the cost to zero, whatever was typed.
                    if (Txt.Norm(p["ORIGEN"]) == "IESS") { p.Set("PROHIBIDA_VENTA", "SI"); p.Set("COSTO_UNITARIO", 0d); }
                    Db.Guardar(p);
                });
            }
        }

        // ================= Bodegas y botiquines =================

        DataGridView gBo;

        void PaginaBodegas()
        {
            Panel b; var tp = Pagina("Bodegas y botiquines", out b, 54);
            Button bNue = Tema.Btn(b, "+ Nueva bodega / botiquín", 10, 10, 210, Tema.Verde, 32);
            Button bEdi = Tema.Btn(b, "Editar", 226, 10, 90, null, 32);
            Button bDot = Tema.Btn(b, "Dotación y mínimos", 322, 10, 160, Tema.Azul, 32);
            Button bVer = Tema.Btn(b, "Ver stock", 488, 10, 100, null, 32);
            Button bRep = Tema.Btn(b, "Reponer", 594, 10, 90, null, 32);
            Button bCon = Tema.Btn(b, "Conteo", 690, 10, 90, null, 32);
            var nota = Tema.Lbl(b, "Cada botiquín (barco, área, vehículo, ambulancia) es una bodega con su empresa: su consumo se carga a esa empresa.", 790, 16, 600);
            nota.ForeColor = Tema.Gris; nota.Font = Tema.Sub;

            gBo = Ui.Grilla(new[] { "Código|10", "Nombre|22", "Tipo|12", "Empresa|16", "Ubicación|14", "Responsable|14",
                "Productos en dotación|8", "Faltan para dotación|8", "Valor stock|7", "Activa|5" });
            Montar(tp, b, gBo);

            bNue.Click += delegate { EditarBodega(null); };
            bEdi.Click += delegate { EditarBodega(Sel(gBo)); };
            gBo.CellDoubleClick += delegate { EditarBodega(Sel(gBo)); };
            // The dotation dialog needs a selected storeroom and receives the current stock
            // snapshot.
            bDot.Click += delegate { Registro a = Sel(gBo); if (a == null) { Tema.Error(this, "Elija una bodega."); return; } Accion(delegate { using (var f = new FormDotacion(a.Clave, stock)) f.ShowDialog(this); }); };
            bVer.Click += delegate
            {
                Registro a = Sel(gBo); if (a == null) return;
                // Matching on the key followed by two spaces keeps "BOT-1" from matching "BOT-10
                // ·  …". Switching to tab 0 then repaints the stock page with that filter.
                foreach (object o in cStBod.Items) if (o.ToString().StartsWith(a.Clave + "  ")) cStBod.SelectedItem = o;
                tabs.SelectedIndex = 0;
            };
            // Replenishment opens with the selected storeroom as destination, or with none when
            // nothing is selected.
            bRep.Click += delegate { Registro a = Sel(gBo); Accion(delegate { using (var f = new FormTransferencia(a != null ? a.Clave : null)) f.ShowDialog(this); }); };
            bCon.Click += delegate { Registro a = Sel(gBo); Accion(delegate { using (var f = new FormConteo(a != null ? a.Clave : null)) f.ShowDialog(this); }); };
        }

        /// <summary>
        /// Lists every storeroom, FARMACIA type first, then by type and name. Each row shows
        /// dotation size, how many products are short and the stock value.
        /// </summary>
        void PintarBodegas()
        {
            gBo.Rows.Clear();
            foreach (Registro b in Farmacia.Bodegas.OrderBy(x => x["TIPO"] == "FARMACIA" ? 0 : 1).ThenBy(x => x["TIPO"]).ThenBy(x => x["NOMBRE"]))
            {
                List<Registro> dot = Farmacia.DotacionDe(b.Clave);
                // This is the same replenishment list the transfer dialog uses for its suggestion;
                // its length is shown as the number of products missing.
                List<KeyValuePair<string, double>> falta = Farmacia.Reposicion(b.Clave, stock);
                // The value counts only lots with positive stock, at the product's current unit
                // cost; lots of deleted products add zero.
                double valor = stock.Where(l => l.Bodega == b.Clave && l.Cantidad > 0).Sum(l => { Registro p = Farmacia.Producto(l.Producto); return p == null ? 0 : p.Num("COSTO_UNITARIO") * l.Cantidad; });
                int i = gBo.Rows.Add(b.Clave, b["NOMBRE"], b["TIPO"], b["EMPRESA"], b["UBICACION"], b["RESPONSABLE"],
                    dot.Count > 0 ? dot.Count.ToString() : "", falta.Count > 0 ? falta.Count + " producto(s)" : "", valor.ToString("0.00"), b["ACTIVA"] == "" ? "SI" : b["ACTIVA"]);
                gBo.Rows[i].Tag = b;
                // Cell 7 is the missing-for-dotation column.
                if (falta.Count > 0) gBo.Rows[i].Cells[7].Style.ForeColor = Color.FromArgb(180, 95, 0);
            }
            lblEstado.Text = gBo.Rows.Count + " bodega(s) y botiquín(es)";
        }

        void EditarBodega(Registro r)
        {
            var campos = new List<Campo> {
                new Campo("TIPO", "Tipo", "C", Farmacia.TiposBodega, true),
                new Campo("CLAVE", "Código (BOT-PLANTA-01, AMB-01…)", "T", null, r == null),
                new Campo("NOMBRE", "Nombre", "T", null, true),
                new Campo("EMPRESA", "Empresa a la que se carga el consumo", "C", Cat.Empresas.Select(e => Cat.G(e, 0)).Where(x => x.ToString() != "").ToArray(), false),
                new Campo("UBICACION", "Ubicación (barco, área, placa)", "T"),
                new Campo("RESPONSABLE", "Responsable", "T"),
                new Campo("ACTIVA", "Activa", "S") { Defecto = "SI" },
                new Campo("OBSERVACIONES", "Observaciones", "M") };
            using (var f = new FormCampos(r == null ? "Nueva bodega o botiquín" : "Bodega " + r.Clave, campos, r, 2))
            {
                if (r != null) f.Bloquear("CLAVE");
                f.Validar = delegate(Dictionary<string, object> v)
                {
                    // Example: " bot planta 01" becomes "BOT-PLANTA-01", the same form the key
                    // gets when it is saved.
                    string id = Convert.ToString(v["CLAVE"]).Trim().ToUpperInvariant().Replace(' ', '-');
                    // Duplicate codes are checked only for new storerooms, on the trimmed
                    // upper-case text with spaces replaced by hyphens.
                    return r == null && Farmacia.Bodega(id) != null ? "Ya existe una bodega con ese código." : null;
                };
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Accion(delegate
                {
                    // Synced before writing so an edit starts from the latest stored row.
                    Db.Sincronizar("FarBodegas");
                    Registro b;
                    // A new storeroom's key uses the same trim, upper-case and hyphen
                    // normalisation as the validator.
                    if (r == null) b = Farmacia.T("FarBodegas").Nuevo(Convert.ToString(f.Valores["CLAVE"]).Trim().ToUpperInvariant().Replace(' ', '-'));
                    else b = Farmacia.T("FarBodegas").Filas.TryGetValue(r.Clave, out var pb) ? pb.Copia() : r.Copia();
                    f.Valores.Remove("CLAVE");
                    f.Volcar(b);
                    Db.Guardar(b);
                });
            }
        }

        // ================= Movimientos =================

        DataGridView gMo;
        DateTimePicker dMoD, dMoH;
        ComboBox cMoBod, cMoTipo;
        TextBox tMoB;

        void PaginaMovimientos()
        {
            Panel b; var tp = Pagina("Movimientos (kardex)", out b, 54);
            Tema.Lbl(b, "Desde:", 10, 16, 46);
            // The default range is the last 30 days up to today.
            dMoD = new DateTimePicker { Left = 58, Top = 14, Width = 110, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) }; b.Controls.Add(dMoD);
            Tema.Lbl(b, "Hasta:", 176, 16, 44);
            dMoH = new DateTimePicker { Left = 222, Top = 14, Width = 110, Format = DateTimePickerFormat.Short }; b.Controls.Add(dMoH);
            Tema.Lbl(b, "Bodega:", 342, 16, 56);
            cMoBod = Tema.Combo(b, 398, 14, 250, new object[] { "TODAS" }, true);
            Tema.Lbl(b, "Tipo:", 658, 16, 38);
            cMoTipo = Tema.Combo(b, 696, 14, 170, new object[] { "TODOS" }.Concat(Farmacia.TiposMov).ToArray(), true);
            cMoTipo.SelectedIndex = 0;
            Tema.Lbl(b, "Buscar:", 876, 16, 52);
            tMoB = Tema.Txt(b, 928, 14, 200, false, 24);
            Button bExp = Tema.Btn(b, "Exportar", 1138, 10, 90, null, 32);

            gMo = Ui.Grilla(new[] { "Fecha|9", "Tipo|10", "Bodega|12", "Código|6", "Producto|16", "Lote|7", "Vence|6",
                "Cantidad|5", "Costo|5", "Empresa cargo|11", "Paciente|12", "Receta / documento|10", "Usuario|4", "Observaciones|12" });
            Montar(tp, b, gMo);

            foreach (Control c in new Control[] { dMoD, dMoH }) ((DateTimePicker)c).ValueChanged += delegate { PintarMovimientos(); };
            cMoBod.SelectedIndexChanged += delegate { PintarMovimientos(); };
            cMoTipo.SelectedIndexChanged += delegate { PintarMovimientos(); };
            tMoB.TextChanged += delegate { PintarMovimientos(); };
            bExp.Click += delegate { Exportar(gMo, "Movimientos_farmacia"); };
        }

        /// <summary>
        /// Lists stored movements newest first for the chosen dates, storeroom and type, applies
        /// the text search, and sums Farmacia.CostoMov over the rows shown.
        /// </summary>
        void PintarMovimientos()
        {
            string bod = BodCombo(cMoBod), tipo = Convert.ToString(cMoTipo.SelectedItem), b = Txt.Norm(tMoB.Text);
            gMo.Rows.Clear();
            double costo = 0;
            // Only the date parts are compared, so both ends are inclusive: a range ending on the
            // 31st includes movements at 23:59 that day.
            foreach (Registro m in Farmacia.T("FarMovimientos").Filas.Values
                .Where(x => x.Fecha("FECHA").Date >= dMoD.Value.Date && x.Fecha("FECHA").Date <= dMoH.Value.Date
                    && (bod == null || x["BODEGA"] == bod) && (tipo == "TODOS" || x["TIPO"] == tipo))
                .OrderByDescending(x => x.Fecha("FECHA")).ThenByDescending(x => x.Clave))
            {
                Registro p = Farmacia.Producto(m["PRODUCTO"]);
                // The search covers product code and name, patient, ID number, lot, prescription
                // and document.
                if (b != "" && !Txt.Norm(m["PRODUCTO"] + " " + (p != null ? p["NOMBRE"] : "") + " " + m["PACIENTE"] + " " + m["CEDULA"] + " " + m["LOTE"]
                    + " " + m["RECETA"] + " " + m["DOCUMENTO"]).Contains(b)) continue;
                int i = gMo.Rows.Add(m.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm"), m["TIPO"], Farmacia.NombreBodega(m["BODEGA"]),
                    m["PRODUCTO"], p != null ? Farmacia.Descripcion(p) : "", m["LOTE"], Seg.F(m.Fecha("VENCIMIENTO")),
                    m.Num("CANTIDAD").ToString("0.##"), (Math.Abs(m.Num("CANTIDAD")) * m.Num("COSTO_UNITARIO")).ToString("0.00"),
                    m["EMPRESA_CARGO"], m["PACIENTE"], m["RECETA"] != "" ? m["RECETA"] : m["DOCUMENTO"], m["USUARIO"], m["OBSERVACIONES"]);
                gMo.Rows[i].Tag = m;
                // The quantity cell is red for negative quantities and green otherwise, zero
                // included.
                gMo.Rows[i].Cells[7].Style.ForeColor = m.Num("CANTIDAD") < 0 ? Tema.Rojo : Tema.Verde;
                // The status total sums Farmacia.CostoMov per shown row rather than the cost
                // column displayed.
                costo += Farmacia.CostoMov(m);
                // Listing stops at 5000 rows. Because rows run newest first, these are the latest
                // 5000 matches, and the status line asks the user to narrow the dates.
                if (gMo.Rows.Count >= 5000) break;
            }
            lblEstado.Text = gMo.Rows.Count + " movimiento(s)" + (gMo.Rows.Count >= 5000 ? " (se muestran los 5000 más recientes; acote las fechas)" : "")
                + "  ·  consumo imputado en la lista: " + costo.ToString("0.00") + " USD";
        }

        // ================= Recetas =================

        DataGridView gRe;
        DateTimePicker dReD, dReH;
        TextBox tReB;

        void PaginaRecetas()
        {
            Panel b; var tp = Pagina("Recetas", out b, 54);
            Tema.Lbl(b, "Desde:", 10, 16, 46);
            dReD = new DateTimePicker { Left = 58, Top = 14, Width = 110, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) }; b.Controls.Add(dReD);
            Tema.Lbl(b, "Hasta:", 176, 16, 44);
            dReH = new DateTimePicker { Left = 222, Top = 14, Width = 110, Format = DateTimePickerFormat.Short }; b.Controls.Add(dReH);
            Tema.Lbl(b, "Buscar:", 342, 16, 52);
            tReB = Tema.Txt(b, 394, 14, 220, false, 24);
            Button bNue = Tema.Btn(b, "+ Receta sin consulta", 626, 10, 170, Tema.Verde, 32);
            Button bVer = Tema.Btn(b, "Ver / imprimir", 802, 10, 120, Tema.Azul, 32);
            Button bAnu = Tema.Btn(b, "Anular", 928, 10, 80, null, 32);
            Button bExp = Tema.Btn(b, "Expediente", 1014, 10, 100, null, 32);
            Button bExc = Tema.Btn(b, "Exportar", 1120, 10, 90, null, 32);

            gRe = Ui.Grilla(new[] { "Fecha|9", "Receta|13", "Cédula|7", "Paciente|17", "Empresa|12", "Médico|5",
                "Diagnóstico|16", "Medicamentos|20", "Costo|5", "Estado|7" });
            Montar(tp, b, gRe);

            foreach (Control c in new Control[] { dReD, dReH }) ((DateTimePicker)c).ValueChanged += delegate { PintarRecetas(); };
            tReB.TextChanged += delegate { PintarRecetas(); };
            bNue.Click += delegate { RecetaSuelta(); };
            // Opening a PDF changes no data, so Accion is told not to reload. The path returned by
            // Farmacia.RecetaPdf is opened with Ui.Abrir.
            bVer.Click += delegate { Registro r = Sel(gRe); if (r == null) return; Accion(delegate { Cursor = Cursors.WaitCursor; string a = Farmacia.RecetaPdf(r); Cursor = Cursors.Default; Ui.Abrir(a); }, false); };
            gRe.CellDoubleClick += delegate { Registro r = Sel(gRe); if (r != null) Accion(delegate { Ui.Abrir(Farmacia.RecetaPdf(r)); }, false); };
            bAnu.Click += delegate
            {
                Registro r = Sel(gRe); if (r == null) return;
                if (r["ESTADO"] == "ANULADA") { Tema.Error(this, "La receta ya está anulada."); return; }
                // Cancelling returns null and stops here; an empty reason is accepted.
                string motivo = FormTexto.Pedir(this, "Anular receta", "Anular la receta " + r.Clave + " de " + r["PACIENTE"] + ".\nLo despachado vuelve al stock (DEVOLUCIÓN).\n\nMotivo:", "");
                if (motivo == null) return;
                // AnularReceta runs inside Accion, so every page reloads afterwards.
                Accion(delegate { Farmacia.AnularReceta(r, motivo); });
            };
            // Opens the patient file for the selected prescription's ID number.
            bExp.Click += delegate { Registro r = Sel(gRe); if (r != null) FormExpediente.Abrir(this, r["CEDULA"]); };
            bExc.Click += delegate { Exportar(gRe, "Recetas"); };
        }

        /// <summary>Receta sin pasar por la consulta médica: se busca al paciente
        /// y se abre el formulario de receta.</summary>
        void RecetaSuelta()
        {
            // The chosen ID number is read while the search form is still alive, before using
            // disposes it. Cancelling returns without opening anything.
            string ced;
            using (var f = new FormBuscar(""))
                if (f.ShowDialog(this) != DialogResult.OK) return;
                else ced = f.CedulaElegida;
            // A patient that Srv.Paciente cannot find stops the flow with an error.
            Paciente pac = Srv.Paciente(ced);
            if (pac == null) { Tema.Error(this, "No se encontró al colaborador."); return; }
            Accion(delegate { using (var f = new FormReceta(pac, "DM", null, "", true, "", "")) f.ShowDialog(this); });
        }

        /// <summary>
        /// Lists prescriptions in the date range, newest first, each with its items joined in line
        /// order. The status line totals the cost of those not cancelled.
        /// </summary>
        void PintarRecetas()
        {
            string b = Txt.Norm(tReB.Text);
            gRe.Rows.Clear();
            double tot = 0;
            // Items are grouped once by RECETA and sorted by N, rather than scanning all items for
            // each prescription.
            var itemsPor = Farmacia.T("FarRecetaItems").Filas.Values.GroupBy(i => i["RECETA"]).ToDictionary(g => g.Key, g => g.OrderBy(i => i.Num("N")).ToList());
            foreach (Registro r in Farmacia.T("FarRecetas").Filas.Values
                .Where(x => x.Fecha("FECHA").Date >= dReD.Value.Date && x.Fecha("FECHA").Date <= dReH.Value.Date)
                .OrderByDescending(x => x.Fecha("FECHA")))
            {
                // A prescription with no items gets an empty list and an empty medication text.
                itemsPor.TryGetValue(r.Clave, out List<Registro> its);
                its = its ?? new List<Registro>();
                // Example: two items give "Paracetamol x10; Ibuprofeno x6".
                string med = string.Join("; ", its.Select(it => it["NOMBRE"] + " x" + it.Num("CANTIDAD").ToString("0.##")));
                // The search also covers the medication text built above.
                if (b != "" && !Txt.Norm(r.Clave + " " + r["CEDULA"] + " " + r["PACIENTE"] + " " + r["EMPRESA"] + " " + r["DIAGNOSTICO"] + " " + med).Contains(b)) continue;
                int i = gRe.Rows.Add(r.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm"), r.Clave, r["CEDULA"], r["PACIENTE"], r["EMPRESA"],
                    r["MEDICO"], (r["CIE10"] != "" ? r["CIE10"] + " " : "") + r["DIAGNOSTICO"], med, r.Num("COSTO_TOTAL").ToString("0.00"), r["ESTADO"]);
                gRe.Rows[i].Tag = r;
                // Cancelled prescriptions are greyed out and left out of the cost total.
                if (r["ESTADO"] == "ANULADA") gRe.Rows[i].DefaultCellStyle.ForeColor = Tema.Gris;
                else tot += r.Num("COSTO_TOTAL");
            }
            lblEstado.Text = gRe.Rows.Count + " receta(s)  ·  costo despachado " + tot.ToString("0.00") + " USD";
        }

        // ================= Equipos =================

        DataGridView gEq;
        TextBox tEqB;

        void PaginaEquipos()
        {
            Panel b; var tp = Pagina("Equipos médicos", out b, 54);
            Tema.Lbl(b, "Buscar:", 10, 16, 52);
            tEqB = Tema.Txt(b, 64, 14, 240, false, 24);
            Button bNue = Tema.Btn(b, "+ Nuevo equipo", 316, 10, 140, Tema.Verde, 32);
            Button bEdi = Tema.Btn(b, "Editar", 462, 10, 90, null, 32);
            Button bEve = Tema.Btn(b, "Registrar mantenimiento / calibración / traslado", 558, 10, 340, Tema.Azul, 32);
            Button bHV = Tema.Btn(b, "Hoja de vida", 904, 10, 120, null, 32);
            Button bExp = Tema.Btn(b, "Exportar", 1030, 10, 90, null, 32);

            gEq = Ui.Grilla(new[] { "Código|6", "Equipo|15", "Tipo|10", "Marca / modelo|12", "Serie|9", "Ubicación|14",
                "Empresa|11", "Estado|9", "Próx. mantenimiento|8", "Próx. calibración|8", "Alerta|14" });
            Montar(tp, b, gEq);

            tEqB.TextChanged += delegate { PintarEquipos(); };
            bNue.Click += delegate { EditarEquipo(null); };
            bEdi.Click += delegate { EditarEquipo(Sel(gEq)); };
            gEq.CellDoubleClick += delegate { EditarEquipo(Sel(gEq)); };
            bEve.Click += delegate { EventoEquipo(Sel(gEq)); };
            bHV.Click += delegate { HojaDeVida(Sel(gEq)); };
            bExp.Click += delegate { Exportar(gEq, "Equipos_medicos"); };
        }

        /// <summary>
        /// Lists equipment with withdrawn items last, then by type and name, applies the search,
        /// and colours rows by state and alert.
        /// </summary>
        void PintarEquipos()
        {
            string b = Txt.Norm(tEqB.Text);
            gEq.Rows.Clear();
            foreach (Registro e in Farmacia.Equipos.OrderBy(x => x["ESTADO"] == "DE BAJA" ? 1 : 0).ThenBy(x => x["TIPO"]).ThenBy(x => x["NOMBRE"]))
            {
                // The search also matches the storeroom's display name, not just its key.
                if (b != "" && !Txt.Norm(e.Clave + " " + e["NOMBRE"] + " " + e["TIPO"] + " " + e["MARCA"] + " " + e["MODELO"]
                    + " " + e["SERIE"] + " " + Farmacia.NombreBodega(e["BODEGA"])).Contains(b)) continue;
                string alerta = Farmacia.AlertaEquipo(e);
                int i = gEq.Rows.Add(e.Clave, e["NOMBRE"], e["TIPO"], (e["MARCA"] + " " + e["MODELO"]).Trim(), e["SERIE"],
                    Farmacia.NombreBodega(e["BODEGA"]), e["EMPRESA"], e["ESTADO"], Seg.F(e.Fecha("PROXIMO_MANTENIMIENTO")),
                    Seg.F(e.Fecha("PROXIMA_CALIBRACION")), alerta);
                gEq.Rows[i].Tag = e;
                // Withdrawn equipment is always grey, whatever its alert. Otherwise an alert is
                // red when its text contains "vencid" or "fuera", and amber for any other alert.
                if (e["ESTADO"] == "DE BAJA") gEq.Rows[i].DefaultCellStyle.ForeColor = Tema.Gris;
                else if (alerta.Contains("vencid") || alerta.Contains("fuera")) gEq.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
                else if (alerta != "") gEq.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(180, 95, 0);
            }
            lblEstado.Text = gEq.Rows.Count + " equipo(s)";
        }

        /// <summary>Lista de bodegas activas con la representación «código · nombre» que usan
        /// los combos de los formularios; recuperar la clave es quitar lo que sigue del separador.</summary>
        object[] OpcionesBodega()
        {
            return Farmacia.BodegasActivas().Select(b => (object)(b.Clave + "  ·  " + b["NOMBRE"])).ToArray();
        }

        /// <summary>
        /// Returns the text before the first "  ·  ". A string without the separator comes back
        /// whole, and null becomes an empty string.
        /// </summary>
        static string ClaveDeOpcion(object o)
        {
            string s = Convert.ToString(o);
            return s.Split(new[] { "  ·  " }, StringSplitOptions.None)[0];
        }

        /// <summary>
        /// Opens the equipment form for a new or existing item, then saves it; a new item also gets
        /// its first history entry.
        /// </summary>
        void EditarEquipo(Registro r)
        {
            var campos = new List<Campo> {
                new Campo("NOMBRE", "Nombre del equipo", "T", null, true),
                new Campo("TIPO", "Tipo", "CE", Farmacia.TiposEquipo, true),
                new Campo("MARCA", "Marca", "T"),
                new Campo("MODELO", "Modelo", "T"),
                new Campo("SERIE", "Número de serie", "T", null, true),
                new Campo("BODEGA", "Ubicación (bodega o botiquín)", "C", OpcionesBodega(), true),
                new Campo("ESTADO", "Estado", "C", Farmacia.EstadosEquipo, true),
                new Campo("FECHA_ADQUISICION", "Fecha de adquisición", "F"),
                new Campo("PROVEEDOR", "Proveedor", "T"),
                new Campo("COSTO", "Costo (USD)", "N"),
                new Campo("PROXIMO_MANTENIMIENTO", "Próximo mantenimiento", "F"),
                new Campo("PROXIMA_CALIBRACION", "Próxima calibración", "F"),
                new Campo("RESPONSABLE", "Responsable", "T"),
                new Campo("OBSERVACIONES", "Observaciones", "M") };
            // For an existing item, a copy is prepared with BODEGA turned into the "key  ·  name"
            // option so the combo can show it. If that storeroom no longer exists, the raw key is
            // left in place.
            Registro re = null;
            if (r != null) { re = r.Copia(); Registro bod = Farmacia.Bodega(r["BODEGA"]); if (bod != null) re.Set("BODEGA", bod.Clave + "  ·  " + bod["NOMBRE"]); }
            using (var f = new FormCampos(r == null ? "Nuevo equipo médico" : "Equipo " + r.Clave, campos, re, 2))
            {
                // Rejects another item, the edited one excluded, with the same normalised serial
                // and type. The same serial with a different type is allowed.
                f.Validar = delegate(Dictionary<string, object> v)
                {
                    return Farmacia.Equipos.Any(e => (r == null || e.Clave != r.Clave)
                        && Txt.Norm(e["SERIE"]) == Txt.Norm(Convert.ToString(v["SERIE"])) && Txt.Norm(e["TIPO"]) == Txt.Norm(Convert.ToString(v["TIPO"])))
                        ? "Ya hay un equipo de ese tipo con esa serie." : null;
                };
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Accion(delegate
                {
                    // Synced before writing so edits start from the latest stored row.
                    Db.Sincronizar("FarEquipos");
                    bool nuevo = r == null;
                    Registro e;
                    if (nuevo) e = Farmacia.T("FarEquipos").Nuevo(Farmacia.SiguienteEquipo());
                    else e = Farmacia.T("FarEquipos").Filas.TryGetValue(r.Clave, out var pe) ? pe.Copia() : r.Copia();
                    // The chosen option is turned back into a bare storeroom key before the values
                    // are applied.
                    f.Valores["BODEGA"] = ClaveDeOpcion(f.Valores["BODEGA"]);
                    f.Volcar(e);
                    Registro bod = Farmacia.Bodega(e["BODEGA"]);
                    // The equipment inherits the storeroom's company whenever that storeroom has
                    // one. Otherwise it keeps its earlier EMPRESA, since the form has no company
                    // field.
                    if (bod != null && bod["EMPRESA"] != "") e.Set("EMPRESA", bod["EMPRESA"]);
                    Db.Guardar(e);
                    // Only new equipment gets an INGRESO history entry. It is dated today, uses
                    // the saved storeroom, supplier and cost, and has no next date
                    // (DateTime.MinValue).
                    if (nuevo) Farmacia.EventoEquipo(e, "INGRESO", DateTime.Today, "Ingreso del equipo al inventario",
                        e["BODEGA"], e["PROVEEDOR"], e.Num("COSTO"), DateTime.MinValue, null);
                });
            }
        }

        /// <summary>Registra en la hoja de vida un mantenimiento, una calibración o un traslado.
        /// Es el modo de mantener al día la próxima fecha de cada revisión.</summary>
        void EventoEquipo(Registro e)
        {
            if (e == null) { Tema.Error(this, "Elija un equipo."); return; }
            var campos = new List<Campo> {
                new Campo("TIPO", "Tipo de registro", "C", Farmacia.TiposEventoEquipo, true),
                new Campo("FECHA", "Fecha", "F", null, true),
                new Campo("PROXIMA", "Próxima fecha (mantenimiento o calibración)", "F"),
                new Campo("ESTADO", "Estado del equipo después", "C", new object[] { "" }.Concat(Farmacia.EstadosEquipo).ToArray()),
                new Campo("DESTINO", "Nueva ubicación (solo traslado)", "C", new object[] { "" }.Concat(OpcionesBodega()).ToArray()),
                new Campo("PROVEEDOR", "Proveedor / técnico", "T"),
                new Campo("COSTO", "Costo (USD)", "N"),
                new Campo("DETALLE", "Detalle del trabajo realizado", "M") };
            using (var f = new FormCampos("Hoja de vida · " + e["NOMBRE"] + " · serie " + e["SERIE"], campos, null, 2))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                var v = f.Valores;
                Accion(delegate
                {
                    // Optional inputs are normalised before the call. No destination gives "", no
                    // cost gives 0, no next date gives DateTime.MinValue, and a blank state gives
                    // "". FECHA is a required field, so the cast expects a date there.
                    Farmacia.EventoEquipo(e, Convert.ToString(v["TIPO"]), (DateTime)v["FECHA"], Convert.ToString(v["DETALLE"]),
                        Convert.ToString(v["DESTINO"]) != "" ? ClaveDeOpcion(v["DESTINO"]) : "",
                        Convert.ToString(v["PROVEEDOR"]), v["COSTO"] != null ? Convert.ToDouble(v["COSTO"]) : 0,
                        v["PROXIMA"] != null ? (DateTime)v["PROXIMA"] : DateTime.MinValue, Convert.ToString(v["ESTADO"]));
                });
            }
        }

        void HojaDeVida(Registro e)
        {
            if (e == null) { Tema.Error(this, "Elija un equipo."); return; }
            var ventana = new Form();
            Ui.Ventana(ventana, "Hoja de vida · " + e["NOMBRE"], 1000, 520);
            var g = Ui.Grilla(new[] { "Fecha|10", "Tipo|12", "Detalle|36", "Ubicación|16", "Proveedor|12", "Costo|7", "Próxima|9", "Usuario|5" });
            ventana.Controls.Add(g);
            ventana.Controls.Add(Ui.Cabecera(ventana, e["NOMBRE"] + " · " + e["TIPO"] + " · serie " + e["SERIE"] + " · " + e["ESTADO"]));
            // History rows for this equipment key, newest first, with equal dates ordered by key,
            // descending.
            foreach (Registro h in Farmacia.T("FarEquipoHistorial").Filas.Values.Where(x => x["EQUIPO"] == e.Clave)
                .OrderByDescending(x => x.Fecha("FECHA")).ThenByDescending(x => x.Clave))
                g.Rows.Add(Seg.F(h.Fecha("FECHA")), h["TIPO"], h["DETALLE"], Farmacia.NombreBodega(h["BODEGA_DESTINO"]),
                    h["PROVEEDOR"], h.Num("COSTO") > 0 ? h.Num("COSTO").ToString("0.00") : "", Seg.F(h.Fecha("PROXIMA_FECHA")), h["USUARIO"]);
            ventana.ShowDialog(this); ventana.Dispose();
        }

        // ================= Consumo por empresa =================

        DataGridView gCo;
        ComboBox cCoAnio, cCoOri;
        Label lblCo;

        void PaginaConsumo()
        {
            Panel b; var tp = Pagina("Consumo y presupuesto por empresa", out b, 54);
            Tema.Lbl(b, "Año:", 10, 16, 36);
            cCoAnio = Tema.Combo(b, 46, 14, 80, null, true);
            // Offers the current year and the four before it, five entries in all; index 0, the
            // current year, is selected.
            for (int a = DateTime.Today.Year; a >= DateTime.Today.Year - 4; a--) cCoAnio.Items.Add(a.ToString());
            cCoAnio.SelectedIndex = 0;
            Tema.Lbl(b, "Origen:", 140, 16, 50);
            cCoOri = Tema.Combo(b, 192, 14, 150, new object[] { "TODOS", "COMPRA", "IESS", "DONACIÓN" }, true);
            cCoOri.SelectedIndex = 0;
            Button bPre = Tema.Btn(b, "Presupuesto de la empresa...", 356, 10, 220, Tema.Azul, 32);
            Button bDet = Tema.Btn(b, "Detalle por producto", 582, 10, 170, null, 32);
            Button bExp = Tema.Btn(b, "Exportar", 758, 10, 90, null, 32);
            lblCo = Tema.Lbl(b, "Consumo = recetas despachadas + consumos de botiquín − devoluciones, al costo unitario de cada movimiento (USD).", 860, 16, 560);
            lblCo.ForeColor = Tema.Gris; lblCo.Font = Tema.Sub;

            // The column layout is 0 company, 1–12 months, 13 total, 14 IESS share, 15 budget, 16
            // % executed and 17 balance. PintarConsumo relies on these positions.
            var colsCo = new List<string> { "Empresa|22" };
            foreach (string a in new[] { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" }) colsCo.Add(a + "|5");
            colsCo.AddRange(new[] { "Total|7", "De ellos IESS|6", "Presupuesto|7", "% ejecutado|6", "Saldo|7" });
            gCo = Ui.Grilla(colsCo.ToArray());
            Montar(tp, b, gCo);

            cCoAnio.SelectedIndexChanged += delegate { PintarConsumo(); };
            cCoOri.SelectedIndexChanged += delegate { PintarConsumo(); };
            bPre.Click += delegate { EditarPresupuesto(); };
            bDet.Click += delegate { DetalleConsumo(); };
            bExp.Click += delegate { Exportar(gCo, "Consumo_farmacia_" + cCoAnio.Text); };
        }

        /// <summary>Movimientos que componen el consumo: recetas y consumos de botiquín, menos devoluciones.</summary>
        IEnumerable<Registro> MovsConsumo(int anio, string origen)
        {
            return Farmacia.T("FarMovimientos").Filas.Values.Where(m =>
                Farmacia.EsConsumo(m) && m.Fecha("FECHA").Year == anio
                && (origen == "TODOS" || OrigenDe(m) == origen));
        }

        static string OrigenDe(Registro m)
        {
            Registro p = Farmacia.Producto(m["PRODUCTO"]);
            return p == null ? "" : (Farmacia.EsIess(p) ? "IESS" : (Txt.Norm(p["ORIGEN"]) == "DONACION" ? "DONACIÓN" : "COMPRA"));
        }

        static string EmpresaDe(Registro m)
        {
            // Movements without a charged company are gathered under one placeholder row.
            return m["EMPRESA_CARGO"] != "" ? m["EMPRESA_CARGO"] : "(sin empresa)";
        }

        void PintarConsumo()
        {
            // The year comes from the year combo text, which always holds one of the five year
            // strings filled in PaginaConsumo.
            int anio = int.Parse(cCoAnio.Text);
            string origen = cCoOri.Text;
            List<Registro> movs = MovsConsumo(anio, origen).ToList();
            // Companies are the union of those with consumption and those with a budget for the
            // year, so a budgeted company with no movements still appears with zero spending.
            List<string> empresas = movs.Select(EmpresaDe)
                .Concat(Farmacia.T("FarPresupuesto").Filas.Values.Where(p => (int)p.Num("AÑO") == anio).Select(p => p["EMPRESA"]))
                .Distinct().OrderBy(x => x).ToList();

            gCo.Rows.Clear();
            double[] mes = new double[12]; double tT = 0, tI = 0, tP = 0;
            foreach (string emp in empresas)
            {
                List<Registro> de = movs.Where(m => EmpresaDe(m) == emp).ToList();
                var fl = new List<object> { emp };
                double total = 0;
                for (int m = 1; m <= 12; m++)
                {
                    // Each month sums Farmacia.CostoMov for that company's movements in the month.
                    // The same value feeds the company total and the running month total of the
                    // TOTAL row.
                    double v = de.Where(x => x.Fecha("FECHA").Month == m).Sum(m2 => Farmacia.CostoMov(m2));
                    mes[m - 1] += v; total += v;
                    fl.Add(v != 0 ? v.ToString("0.00") : "");
                }
                // The IESS share is summed separately from the same movements; it does not change
                // the total.
                double iess = de.Where(m => OrigenDe(m) == "IESS").Sum(m => Farmacia.CostoMov(m));
                double pre = Farmacia.Presupuesto(anio, emp);
                fl.Add(total.ToString("0.00"));
                fl.Add(iess != 0 ? iess.ToString("0.00") : "");
                fl.Add(pre > 0 ? pre.ToString("0.00") : "");
                // Example: 450 spent against a budget of 1000 gives "45.0 %" and a balance of 550.
                // Without a budget, the three budget cells stay blank.
                fl.Add(pre > 0 ? (total / pre * 100).ToString("0.0") + " %" : "");
                fl.Add(pre > 0 ? (pre - total).ToString("0.00") : "");
                int i = gCo.Rows.Add(fl.ToArray());
                gCo.Rows[i].Tag = emp;
                // Cell 16, the % executed column, turns red when spending exceeds a positive
                // budget.
                if (pre > 0 && total > pre) gCo.Rows[i].Cells[16].Style.ForeColor = Tema.Rojo;
                tT += total; tI += iess; tP += pre;
            }
            // The TOTAL row gets no Tag, so the budget and detail buttons treat it as no company
            // selected.
            var tot = new List<object> { "TOTAL" };
            tot.AddRange(mes.Select(v => (object)(v != 0 ? v.ToString("0.00") : "")));
            tot.AddRange(new object[] { tT.ToString("0.00"), tI != 0 ? tI.ToString("0.00") : "",
                tP > 0 ? tP.ToString("0.00") : "", tP > 0 ? (tT / tP * 100).ToString("0.0") + " %" : "",
                tP > 0 ? (tP - tT).ToString("0.00") : "" });
            int ti = gCo.Rows.Add(tot.ToArray());
            gCo.Rows[ti].DefaultCellStyle.Font = Tema.Negrita; gCo.Rows[ti].DefaultCellStyle.BackColor = Tema.Celeste;
            lblEstado.Text = "Año " + anio + " · consumo " + tT.ToString("0.00") + " USD" + (tP > 0 ? " de " + tP.ToString("0.00") + " presupuestados" : "")
                + " · los medicamentos del IESS tienen costo cero y no suman al presupuesto";
        }

        /// <summary>
        /// Opens the budget form for the selected year, prefilled with the selected company and its
        /// current budget when one exists.
        /// </summary>
        void EditarPresupuesto()
        {
            string emp = gCo.CurrentRow == null ? null : gCo.CurrentRow.Tag as string;
            int anio = int.Parse(cCoAnio.Text);
            var campos = new List<Campo> {
                new Campo("EMPRESA", "Empresa", "C", Cat.Empresas.Select(e => Cat.G(e, 0)).Where(x => x.ToString() != "").ToArray(), true),
                new Campo("MONTO", "Presupuesto anual " + anio + " (USD)", "N", null, true),
                new Campo("OBSERVACIONES", "Observaciones", "M") };
            Registro re = null;
            // Budgets are keyed "year|company". When none exists, a new record with key "x" is
            // built only to prefill the company in the form.
            if (emp != null && Farmacia.T("FarPresupuesto").Filas.TryGetValue(anio + "|" + emp, out var pr)) re = pr;
            else if (emp != null) { re = Farmacia.T("FarPresupuesto").Nuevo("x"); re.Set("EMPRESA", emp); }
            using (var f = new FormCampos("Presupuesto de farmacia " + anio, campos, re, 1))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Accion(delegate
                {
                    // The company, amount and notes come from the form, and the year from the year
                    // combo.
                    Farmacia.GuardarPresupuesto(anio, Convert.ToString(f.Valores["EMPRESA"]), Convert.ToDouble(f.Valores["MONTO"]), Convert.ToString(f.Valores["OBSERVACIONES"]));
                });
            }
        }

        /// <summary>
        /// Opens a per-product breakdown of the year's consumption for the selected company, or for
        /// all companies when none is selected or the TOTAL row is.
        /// </summary>
        void DetalleConsumo()
        {
            string emp = gCo.CurrentRow == null ? null : gCo.CurrentRow.Tag as string;
            int anio = int.Parse(cCoAnio.Text);
            List<Registro> movs = MovsConsumo(anio, cCoOri.Text).Where(m => emp == null || EmpresaDe(m) == emp).ToList();
            var ventana = new Form();
            Ui.Ventana(ventana, "Consumo por producto", 1000, 600);
            var g = Ui.Grilla(new[] { "Código|8", "Producto|34", "Origen|8", "Cantidad|9", "Unidad|8", "Costo|9", "Recetas|7", "Botiquines|8", "% del total|8" });
            var est = Ui.Estado();
            ventana.Controls.Add(g); ventana.Controls.Add(est);
            ventana.Controls.Add(Ui.Cabecera(ventana, "Consumo " + anio + " · " + (emp ?? "todas las empresas") + " · " + cCoOri.Text));
            double total = movs.Sum(m => Farmacia.CostoMov(m));
            // Quantity sums the negated CANTIDAD, so outgoing movements count as positive and
            // returns reduce the total. R counts distinct prescriptions, B counts CONSUMO-type
            // movements, and O is the origin of the group's first movement.
            foreach (var x in movs.GroupBy(m => m["PRODUCTO"]).Select(x => new
            {
                P = x.Key, C = x.Sum(m => -m.Num("CANTIDAD")), V = x.Sum(m => Farmacia.CostoMov(m)),
                R = x.Where(m => m["RECETA"] != "").Select(m => m["RECETA"]).Distinct().Count(),
                B = x.Count(m => m["TIPO"] == "CONSUMO"), O = OrigenDe(x.First())
            }).OrderByDescending(x => x.V))
            {
                Registro p = Farmacia.Producto(x.P);
                g.Rows.Add(x.P, p != null ? Farmacia.Descripcion(p) : "", x.O, x.C.ToString("0.##"), p != null ? p["UNIDAD"] : "",
                    x.V.ToString("0.00"), x.R, x.B, total != 0 ? (x.V / total * 100).ToString("0.0") + " %" : "");
            }
            est.Text = g.Rows.Count + " producto(s) · total " + total.ToString("0.00") + " USD";
            ventana.ShowDialog(this); ventana.Dispose();
        }

        // ================= Exportar =================

        void Exportar(DataGridView g, string nombre)
        {
            // Export errors are shown in a message instead of ending the window.
            try { Seg.ExportarCsv(g, nombre); }
            catch (Exception x) { Tema.Error(this, x.Message); }
        }
    }
}
