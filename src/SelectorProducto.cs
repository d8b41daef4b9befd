/*
 * Lets the user find a product by typing, shows the matches in a floating list, and reports the
 * choice through Actual and Elegido. Typing in Buscar triggers Filtrar, which fills the list, and
 * a click or Enter in the list runs Elegir. Enlazar creates the list; until it is called, typing
 * shows nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Buscador de producto con lista desplegable bajo el campo: te muestra al escribir
    /// los que coinciden y, si lleva stock, te avisa con cuánto está saliendo.
    /// </summary>
    public class SelectorProducto : UserControl
    {
        public TextBox Buscar;
        private ListBox lista;
        private Label info;
        private List<Registro> prods;
        private List<LoteStock> stock;
        public string Bodega;
        public event Action<Registro> Elegido;
        /// <summary>
        /// The last chosen product; editing the text afterwards does not clear it.
        /// </summary>
        public Registro Actual;

        public SelectorProducto(int ancho, List<LoteStock> stock, string bodega)
        {
            this.stock = stock;
            this.Bodega = bodega;
            Width = ancho;
            Height = 24;
            Buscar = new TextBox { Left = 0, Top = 0, Width = ancho };
            Controls.Add(Buscar);
            // The product set is read once, when the control is built.
            prods = Farmacia.ProductosActivos();
            Buscar.TextChanged += delegate { Filtrar(); };
            Buscar.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // The Down arrow moves focus into the list and selects its first match.
                if (e.KeyCode == Keys.Down && lista != null && lista.Visible && lista.Items.Count > 0)
                { lista.Focus(); lista.SelectedIndex = 0; e.Handled = true; }
            };
        }

        /// <summary>Se engancha a un formulario: la lista debe flotar por encima de todo lo demás.</summary>
        public void Enlazar(Control contenedor, int alto = 150)
        {
            // Placed from this control's Left and Top, so it lines up only when both share the
            // same container.
            lista = new ListBox { Left = Left, Top = Top + 25, Width = Width, Height = alto, Visible = false, IntegralHeight = false };
            contenedor.Controls.Add(lista);
            lista.BringToFront();
            lista.Click += delegate { Elegir(); };
            lista.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) Elegir(); };
            // The list hides when focus moves to anything other than the search box or the list
            // itself.
            lista.Leave += delegate { if (!Buscar.Focused) lista.Visible = false; };
            Buscar.Leave += delegate { if (!lista.Focused) lista.Visible = false; };
        }

        public static string Texto(Registro p, List<LoteStock> stock, string bodega)
        {
            var t = Farmacia.Etiqueta(p);
            if (stock != null)
                t += "   —   stock " + (bodega != null ? Farmacia.StockDe(stock, bodega, p.Clave) : Farmacia.StockDe(stock, null, p.Clave)).ToString("0.##") + " " + p["UNIDAD"].ToLowerInvariant();
            return t;
        }

        private class ItemLista
        {
            public Registro R;
            private string t;
            public ItemLista(Registro r, string t) { R = r; this.t = t; }
            public override string ToString() { return t; }
        }

        private void Filtrar()
        {
            // Only typing while the box has focus filters. Text set from code while focus is
            // elsewhere, as in Elegir after a choice from the list, does not reopen the list.
            if (!Buscar.Focused || lista == null) return;
            string q = Txt.Norm(Buscar.Text);
            if (q.Length < 2) { lista.Visible = false; return; }
            // Queries under two characters hide the list. Otherwise every word must appear in the
            // joined fields, so amox 500 matches a product whose text holds both words, and at
            // most 40 matches are listed.
            var pal = q.Split(' ');
            var hit = prods.Where(p =>
            {
                string sp = Txt.Norm(p.Clave + " " + p["NOMBRE"] + " " + p["PRINCIPIO_ACTIVO"] + " " + p["CONCENTRACION"] + " " + p["CODIGO_BARRAS"]);
                return pal.All(w => sp.Contains(w));
            }).Take(40).ToList();
            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (var p in hit) lista.Items.Add(new ItemLista(p, Texto(p, stock, Bodega)));
            lista.EndUpdate();
            lista.Visible = hit.Count > 0;
            lista.BringToFront();
        }

        private void Elegir()
        {
            var it = lista.SelectedItem as ItemLista;
            if (it == null) return;
            Actual = it.R;
            lista.Visible = false;
            Buscar.Text = Farmacia.Descripcion(it.R);
            // Listeners run after Actual and the text have been updated.
            if (Elegido != null) Elegido(it.R);
        }
    }
}
