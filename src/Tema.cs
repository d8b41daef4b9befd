/*
 * Holds the shared colours and fonts and the helpers that build and style WinForms controls. Form
 * gives every dialog the same frame and hooks AjustarAPantalla to Load, which fits an oversized
 * form to the screen by scaling it or making it scrollable. The builders Lbl, Txt, Combo, Btn and
 * Grupo each create a control at absolute coordinates, add it to the given parent and return it.
 * Num, the message boxes and Pregunta give one place for number parsing and user prompts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Estilo y helpers de interfaz.
    public static class Tema
    {
        public static readonly Color Azul = Color.FromArgb(31, 56, 100);
        public static readonly Color Verde = Color.FromArgb(0, 120, 60);
        public static readonly Color Rojo = Color.FromArgb(192, 0, 0);
        public static readonly Color Fondo = Color.FromArgb(244, 246, 249);
        public static readonly Color Gris = Color.FromArgb(110, 110, 110);
        public static readonly Color Celeste = Color.FromArgb(221, 235, 247);
        /// <summary>
        /// These Font instances are shared by every control that uses them, and FuenteNormal relies
        /// on that identity.
        /// </summary>
        public static readonly Font Normal = new Font("Segoe UI", 9.75f);
        public static readonly Font Negrita = new Font("Segoe UI Semibold", 9.75f);
        public static readonly Font Titulo = new Font("Segoe UI Semibold", 14f);
        public static readonly Font Sub = new Font("Segoe UI", 9f);

        public static void Form(Form f, string titulo, int w, int h)
        {
            f.Text = "CALNEVEX - " + titulo;
            f.Font = Normal;
            f.BackColor = Fondo;
            f.ClientSize = new Size(w, h);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowIcon = false;
            // The fit runs on Load, once the form's controls exist and its size is known.
            f.Load += (s, e) => AjustarAPantalla(f);
        }

        // Si el formulario no cabe en el área de trabajo de la pantalla: cuando un
        // control lo llena, se deja redimensionable y las pestañas con scroll; si
        // basta con encoger hasta el 80 %, se escala todo junto; si no, el
        // formulario queda redimensionable y con barra de scroll.
        public static void AjustarAPantalla(Form f)
        {
            try
            {
                // The screen is the one under the mouse pointer, not necessarily the one the form
                // opens on.
                Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                int w = Math.Min(f.Width, area.Width);
                int h = Math.Min(f.Height, area.Height);
                // A form that already fits is left untouched.
                if (w == f.Width && h == f.Height) return;

                // Any direct child docked Fill selects this branch, not only tab controls.
                bool conPestanas = f.Controls.Cast<Control>().Any(c => c.Dock == DockStyle.Fill);
                if (conPestanas)
                {
                    foreach (var p in Descendientes(f).OfType<TabPage>())
                        p.AutoScroll = true;
                    f.FormBorderStyle = FormBorderStyle.Sizable;
                }
                else
                {
                    // Example: a 1000×800 form on a 1200×700 area gives w=1000, h=700 and factor
                    // min(1.0, 0.875)=0.875, so it is scaled. With a 600-pixel-high area the
                    // factor is 0.75 and the form becomes scrollable instead.
                    float factor = Math.Min((float)w / f.Width, (float)h / f.Height);
                    if (factor >= 0.80f)
                    {
                        // Fonts are shrunk along with positions and sizes so that text still fits
                        // the scaled controls.
                        foreach (Control c in Descendientes(f).ToList())
                            c.Font = new Font(c.Font.FontFamily, c.Font.Size * factor, c.Font.Style);
                        f.Font = new Font(f.Font.FontFamily, f.Font.Size * factor, f.Font.Style);
                        f.Scale(new SizeF(factor, factor));
                        // The size is clipped again after scaling in case rounding left the form
                        // slightly larger than the area.
                        w = Math.Min(f.Width, area.Width);
                        h = Math.Min(f.Height, area.Height);
                    }
                    else
                    {
                        // The minimum is the unshrunk client size, so scrolling can still reach
                        // content beyond the smaller window.
                        f.AutoScrollMinSize = f.ClientSize;
                        f.AutoScroll = true;
                        f.FormBorderStyle = FormBorderStyle.Sizable;
                    }
                }

                f.MaximizeBox = true;
                f.Size = new Size(w, h);
                // The form is centred in the working area, overriding the CenterParent start
                // position.
                f.Location = new Point(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2);
            }
            catch { }
        }

        /// <summary>
        /// Depth-first walk: each control is yielded before its own children.
        /// </summary>
        static IEnumerable<Control> Descendientes(Control p)
        {
            foreach (Control c in p.Controls) { yield return c; foreach (var d in Descendientes(c)) yield return d; }
        }

        public static Label Lbl(Control p, string t, int x, int y, int w = 120, bool negrita = false)
        {
            // The label sits 3 px below y, with a fixed 20 px height, and long text is cut with an
            // ellipsis.
            var l = new Label { Text = t, Left = x, Top = y + 3, Width = w, Height = 20, Font = negrita ? Negrita : Normal, AutoEllipsis = true };
            p.Controls.Add(l); return l;
        }
        public static TextBox Txt(Control p, int x, int y, int w, bool multi = false, int h = 24)
        {
            // The h parameter applies only to multiline boxes; single-line boxes are always 24 px
            // high.
            var t = new TextBox { Left = x, Top = y, Width = w, Multiline = multi, Height = multi ? h : 24 };
            if (multi) t.ScrollBars = ScrollBars.Vertical;
            p.Controls.Add(t); return t;
        }
        public static ComboBox Combo(Control p, int x, int y, int w, IEnumerable<object> items, bool soloLista = true)
        {
            // With soloLista the user can only pick listed items; otherwise free text is allowed.
            var c = new ComboBox { Left = x, Top = y, Width = w, DropDownStyle = soloLista ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown };
            if (items != null) foreach (var i in items) c.Items.Add(i);
            p.Controls.Add(c); return c;
        }
        public static Button Btn(Control p, string t, int x, int y, int w, Color? color = null, int h = 30)
        {
            var b = new Button { Text = t, Left = x, Top = y, Width = w, Height = h, Font = Negrita, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            // A colour gives a borderless button with white text; without one the button is white
            // with a silver border.
            if (color != null) { b.BackColor = color.Value; b.ForeColor = Color.White; b.FlatAppearance.BorderSize = 0; }
            else { b.BackColor = Color.White; b.FlatAppearance.BorderColor = Color.Silver; }
            p.Controls.Add(b); return b;
        }
        public static GroupBox Grupo(Control p, string t, int x, int y, int w, int h)
        {
            var g = new GroupBox { Text = t, Left = x, Top = y, Width = w, Height = h, Font = Negrita, BackColor = Color.White };
            p.Controls.Add(g); return g;
        }
        // Deja en letra normal los controles de un grupo, salvo los que ya están en negrita.
        public static void FuenteNormal(Control g)
        {
            foreach (Control c in g.Controls)
                if (!(c is Label l && l.Font == Negrita)) c.Font = c.Font == Negrita ? Negrita : Normal;
        }
        /// <summary>
        /// Errors use the warning icon and the same "CALNEVEX" caption as the other prompts.
        /// </summary>
        public static void Error(IWin32Window w, string msg) { MessageBox.Show(w, msg, "CALNEVEX", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        public static void Info(IWin32Window w, string msg) { MessageBox.Show(w, msg, "CALNEVEX", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        public static bool Pregunta(IWin32Window w, string msg)
        {
            // Only Yes returns true; No and closing the box return false.
            return MessageBox.Show(w, msg, "CALNEVEX", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
        public static double Num(TextBox t)
        {
            double v;
            // A comma is read as the decimal point: "1,5" becomes "1.5" and parses as 1.5 in the
            // invariant culture.
            string s = (t.Text ?? "").Trim().Replace(',', '.');
            // Empty or unparsable text gives 0, so callers cannot tell it from a real zero.
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
