/*
 * Builds a fixed-layout dialog that registers a rest or restriction case by hand and saves it as
 * one new row of the Casos table. The cédula box drives a payroll lookup. Its result, held in the
 * local pac variable, is what Guardar copies into the row. The name search only fills that box and
 * lets the box's TextChanged handler do the lookup. Changing the end date recomputes the next
 * valuation date, and the form closes with OK only after the row is stored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Caso registrado a mano: reposo o restricción, con sus fechas,
    /// su valoración y su diagnóstico.</summary>
    public class FormCasoNuevo : Form
    {
        public FormCasoNuevo()
        {
            Tema.Form(this, "Caso manual de reposo o restricción", 640, 420);

            Tema.Lbl(this, "Cédula:", 16, 18, 90, true);
            var tC = Tema.Txt(this, 110, 16, 150, false, 24);
            var bBus = Tema.Btn(this, "Buscar por nombre...", 270, 14, 170, null, 28);
            var lN = Tema.Lbl(this, "", 16, 50, 600, false); lN.Font = Tema.Negrita; lN.ForeColor = Tema.Azul;

            Tema.Lbl(this, "Tipo:", 16, 84, 90, true);
            var cT = Tema.Combo(this, 110, 82, 200, new object[] { "REPOSO", "RESTRICCION" }, true); cT.SelectedIndex = 1;
            Tema.Lbl(this, "Desde:", 16, 120, 90, true);
            var dI = new DateTimePicker { Left = 110, Top = 118, Width = 130, Format = DateTimePickerFormat.Short }; Controls.Add(dI);
            Tema.Lbl(this, "Hasta:", 260, 120, 50, true);
            // Hasta and the valuation date both start 15 days out, which matches the RESTRICCION
            // rule for the preselected type.
            var dH = new DateTimePicker { Left = 314, Top = 118, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(15) }; Controls.Add(dH);

            Tema.Lbl(this, "Próxima valoración:", 16, 156, 140, true);
            var dV = new DateTimePicker { Left = 160, Top = 154, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(15) };
            Controls.Add(dV);

            Tema.Lbl(this, "Detalle (restricción, reposo, reubicación):", 16, 192, 400, true);
            var tD = Tema.Txt(this, 16, 216, 604, true, 70);
            Tema.Lbl(this, "Diagnóstico:", 16, 296, 90, true);
            var tX = Tema.Txt(this, 110, 294, 510, false, 24);

            var bOk = Tema.Btn(this, "Guardar", 500, 372, 120, Tema.Verde, 30);
            var bCan = Tema.Btn(this, "Cancelar", 380, 372, 110, null, 30);

            Paciente pac = null;
            tC.TextChanged += delegate {
                // The payroll lookup runs only when the trimmed text is exactly 10 characters; any
                // other length clears pac, so a partial cédula can never be saved.
                var c = tC.Text.Trim(); pac = c.Length == 10 ? Srv.Paciente(c) : null;
                lN.Text = pac != null ? pac.Nombre + "  ·  " + pac.Area + "  ·  " + pac.Empresa :
                          (c.Length == 10 ? "No está en la nómina" : "");
            };
            bBus.Click += delegate {
                // Assigning the box raises its TextChanged handler, which performs the lookup and
                // fills the name label.
                using (var f = new FormBuscar("")) if (f.ShowDialog(this) == DialogResult.OK) tC.Text = f.CedulaElegida;
            };
            // For REPOSO the next valuation is the day after the rest ends, so an end on the 10th
            // gives the 11th; for RESTRICCION it is the end date itself. Only changes to Hasta
            // trigger this, so switching the type afterwards leaves the valuation date as it was.
            dH.ValueChanged += delegate { dV.Value = cT.Text == "REPOSO" ? dH.Value.AddDays(1) : dH.Value; };

            bOk.Click += delegate {
                // The detail is required; the diagnosis may be left blank.
                if (pac == null) { Tema.Error(this, "Ingrese una cédula de la nómina."); return; }
                if (tD.Text.Trim() == "") { Tema.Error(this, "Escriba el detalle."); return; }
                // Any exception from the sync or the save is shown and the dialog stays open with
                // its input, so the user can retry.
                try
                {
                    Db.Sincronizar("Casos");
                    var r = Db.T("Casos").Nuevo(Db.NuevaClave("CASO-M-"));
                    r.Set("CEDULA", pac.Cedula); r.Set("COLABORADOR", pac.Nombre); r.Set("EMPRESA", pac.Empresa);
                    r.Set("AREA", pac.Area); r.Set("PUESTO", pac.Puesto);
                    r.Set("TIPO", cT.Text); r.Set("ORIGEN", "MANUAL"); r.Set("ESTADO", "ABIERTO");
                    // Only the date part is stored, dropping the picker's time of day.
                    r.Set("FECHA_INICIO", dI.Value.Date); r.Set("FECHA_FIN", dH.Value.Date); r.Set("PROXIMA_VALORACION", dV.Value.Date);
                    r.Set("DETALLE", tD.Text.Trim().ToUpperInvariant()); r.Set("DIAGNOSTICO", tX.Text.Trim().ToUpperInvariant());
                    r.Set("MEDICO", Sesion.Usuario != null ? Sesion.Usuario.Nombre : "");
                    // The log entry starts with the current time and the user's initials, or no
                    // initials when no user is signed in.
                    r.Set("BITACORA", DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " " +
                         (Sesion.Usuario != null ? Sesion.Usuario.Iniciales : "") + ": caso registrado a mano");
                    Db.Guardar(r, false);
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
            };
            bCan.Click += delegate { Close(); };
        }
    }
}
