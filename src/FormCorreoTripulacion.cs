/*
 * Dialog that collects To, CC, subject and a PDF-attachment option, then hands the given crew rows
 * to CambiosBarco.CorreoEstado to prepare the email. The To field is prefilled from
 * Cat.CorreosPorRol for the first non-empty company among the rows. Every address in To and CC is
 * checked before anything is sent on, and DialogResult becomes OK only when preparation succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Pantalla que prepara en Outlook el correo con el estado médico de los
    // tripulantes indicados.
    public class FormCorreoTripulacion : Form
    {
        public FormCorreoTripulacion(List<Tripulacion.Fila> filas)
        {
            Tema.Form(this, "Enviar estado de tripulantes por correo", 640, 330);
            // If every Empresa is empty, FirstOrDefault gives null and the ?? turns it into an
            // empty string.
            string mt = filas.Select(f => f.Empresa).FirstOrDefault(x => x != "") ?? "";

            // At most six names are shown. With eight rows the text reads "8 tripulante(s): "
            // followed by six names and an ellipsis.
            var lblSel = Tema.Lbl(this, filas.Count + " tripulante(s): " +
                string.Join(", ", filas.Take(6).Select(f => f.Nombre)) + (filas.Count > 6 ? "…" : ""), 16, 12, 600);
            lblSel.Height = 40;
            lblSel.AutoEllipsis = true;

            Tema.Lbl(this, "Para:", 16, 62, 70, true);
            var tPara = Tema.Txt(this, 90, 60, 520);
            tPara.Text = Cat.CorreosPorRol(mt, new[] { "*FLOTA*" });
            Tema.Lbl(this, "CC:", 16, 96, 70, true);
            var tCc = Tema.Txt(this, 90, 94, 520);
            Tema.Lbl(this, "Asunto:", 16, 130, 70, true);
            var tAs = Tema.Txt(this, 90, 128, 520);
            tAs.Text = "Estado médico de tripulantes - " + DateTime.Today.ToString("dd/MM/yyyy");
            var chk = new CheckBox { Text = "Adjuntar el PDF con el formato único", Left = 90, Top = 164, Width = 400, Checked = true };
            Controls.Add(chk);
            var lblN = Tema.Lbl(this, "Se abre el correo en Outlook para revisarlo antes de enviarlo. No lleva diagnósticos. Correos por rol: Administración › Correos (*FLOTA*).", 16, 196, 600);
            lblN.Height = 40;
            lblN.ForeColor = Tema.Gris;
            lblN.Font = Tema.Sub;

            var b = Tema.Btn(this, "Preparar correo", 470, 244, 140, Tema.Verde, 32);
            var bC = Tema.Btn(this, "Cancelar", 350, 244, 110, null, 32);
            bC.Click += (s, e) => Close();
            b.Click += (s, e) =>
            {
                // To and CC are merged only for validation: commas become semicolons, the text is
                // split and trimmed, and blank entries such as those left by a trailing ";" are
                // dropped.
                var lista = (tPara.Text + ";" + tCc.Text).Replace(',', ';').Split(';').Select(x => x.Trim()).Where(x => x != "");
                var malos = lista.Where(x => !Envios.CorreoValido(x)).ToList();
                if (malos.Count > 0) { Tema.Error(this, "Correo no válido: " + string.Join(", ", malos)); return; }
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // The trimmed original text goes to CorreoEstado, commas included, not the
                    // split list used for checking.
                    CambiosBarco.CorreoEstado(this, filas, tPara.Text.Trim(), tCc.Text.Trim(), tAs.Text.Trim(), chk.Checked);
                    Cursor = Cursors.Default;
                    // The OK result is set before Close so the caller can tell a prepared email
                    // from a cancel.
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo preparar el correo: " + ex.Message); }
            };
        }
    }
}
