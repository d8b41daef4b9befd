/*
 * Lays out a window that takes a document's QR text, or its number and verification code, runs
 * Verificacion.Verificar on it, and shows the outcome as a coloured verdict, a detail line and the
 * stored record data. The last result is kept in a field so the button that opens the issued PDF
 * can reach the record's stored file path. A check runs when the Verificar button is pressed, or
 * by itself once typing pauses and the text contains a document number.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormVerificar : Form
    {
        TextBox tIn, tDatos;
        Label lRes, lDet;
        Button bPdf;
        /// <summary>
        /// Last verification result, null until the first check; the PDF button handler reads
        /// whichever result Verificar stored most recently.
        /// </summary>
        Verificacion.Resultado ultimo;

        public FormVerificar()
        {
            Tema.Form(this, "Verificar documento (código QR)", 760, 560);
            var l = Tema.Lbl(this, "Escanee el código QR del documento con el lector (o pegue el texto que muestra la cámara del celular), o escriba el número CALNEVEX-… y el código de verificación:", 16, 10, 730, false);
            l.Height = 40;
            tIn = Tema.Txt(this, 16, 54, 728, true, 110); tIn.AcceptsReturn = true;
            Button b = Tema.Btn(this, "Verificar", 624, 172, 120, Tema.Verde, 32);
            Button c = Tema.Btn(this, "Limpiar", 500, 172, 110, null, 32);

            lRes = new Label { Left = 16, Top = 214, Width = 728, Height = 40, Font = new Font("Segoe UI Semibold", 15f), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lRes);
            lDet = new Label { Left = 16, Top = 258, Width = 728, Height = 70, ForeColor = Tema.Gris };
            Controls.Add(lDet);

            Tema.Lbl(this, "Datos registrados al emitir el documento:", 16, 330, 400, true);
            tDatos = Tema.Txt(this, 16, 354, 728, true, 150); tDatos.ReadOnly = true; tDatos.BackColor = Color.White;

            bPdf = Tema.Btn(this, "Abrir el documento emitido", 16, 514, 220, Tema.Azul, 34); bPdf.Visible = false;
            Button d = Tema.Btn(this, "Cerrar", 634, 514, 110, null, 34);

            b.Click += delegate { Verificar(); };
            // Resets the output labels, the data box and the PDF button as well as the input, so
            // no earlier verdict stays on screen.
            c.Click += delegate { tIn.Clear(); lRes.Text = ""; lDet.Text = ""; tDatos.Clear(); bPdf.Visible = false; tIn.Focus(); };
            d.Click += delegate { Close(); };
            // The path is checked on disk again at click time, because showing the button only
            // required the stored path to be non-empty.
            bPdf.Click += delegate { if (ultimo != null && ultimo.R != null && System.IO.File.Exists(ultimo.R["ARCHIVO"])) Ui.Abrir(ultimo.R["ARCHIVO"]); else Tema.Error(this, "No se encuentra el PDF original."); };
            // un lector de QR escribe el código de golpe: se verifica tras una pausa
            var t = new Timer { Interval = 700 };
            // Waits until the text contains "CALNEVEX-", so ordinary typing without a number never
            // triggers a check on its own.
            t.Tick += delegate { t.Stop(); if (tIn.Text.Contains("CALNEVEX-")) Verificar(); };
            // Every text change restarts the 700 ms timer, so a burst of scanner keystrokes yields
            // a single check 700 ms after the last character arrives.
            tIn.TextChanged += delegate { t.Stop(); t.Start(); };
            Shown += delegate { tIn.Focus(); };
        }

        void Verificar()
        {
            try
            {
                ultimo = Verificacion.Verificar(tIn.Text);
                lRes.Text = (ultimo.Valido ? "✔  " : "✖  ") + ultimo.Titulo;
                lRes.BackColor = ultimo.Valido ? Color.FromArgb(226, 239, 218) : Color.FromArgb(252, 228, 214);
                lRes.ForeColor = ultimo.Valido ? Tema.Verde : Tema.Rojo;
                lDet.Text = ultimo.Detalle;
                // A multi-line TextBox breaks lines only on CRLF, so the stored LF-separated
                // summary is converted before display.
                tDatos.Text = ultimo.R != null
                    ? "N.º " + ultimo.R.Clave + "   ·   " + ultimo.R["TIPO"] + "   ·   Estado: " + ultimo.R["ESTADO"] + "\r\n" + ultimo.R["RESUMEN"].Replace("\n", "\r\n")
                    : "";
                bPdf.Visible = ultimo.R != null && ultimo.R["ARCHIVO"] != "";
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo verificar: " + ex.Message); }
        }
    }
}
