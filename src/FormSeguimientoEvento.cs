/*
 * Records one follow-up step for a health event and saves it through Sst.GuardarSeguimiento. The
 * step holds a date, a phase, an IESS report, an optional new rest period, the next check-up,
 * sequelae, permanent incapacity and notes. Typing the rest days or changing their start date
 * recomputes the end date shown beside them and moves the next check-up to the day after that end.
 * After saving, a phase starting with "Cerrado" registers a discharge valuation on the linked case
 * if that case is open. Any other phase reruns Sst.CasosDesdeEventos. Failures in that case step
 * are swallowed, so the saved follow-up stands.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Seguimiento de un evento de salud: reposos sucesivos, control médico y cierre.</summary>
    public class FormSeguimientoEvento : Form
    {
        public FormSeguimientoEvento(Registro ev)
        {
            Tema.Form(this, "Seguimiento - " + ev.Clave, 680, 520);
            var lbl = Tema.Lbl(this, ev.Clave + "  ·  " + ev["Trabajador"] + "  ·  " + ev["Tipo de Evento"] + " del " + Seg.F(ev.Fecha("Fecha del evento")), 16, 12, 640, true);
            lbl.Height = 22;
            Tema.Lbl(this, "Estado actual: " + ev["Estado del Evento"] + "  ·  reposo acumulado: " + ev.Num("Días Reposo") + " día(s)  ·  control: " + Seg.F(ev.Fecha("Fecha Control")), 16, 38, 640).ForeColor = Tema.Gris;

            // fila 1: fecha del seguimiento + fase/estado
            Tema.Lbl(this, "Fecha:", 16, 74, 140, true);
            var dF = new DateTimePicker { Left = 160, Top = 72, Width = 120, Format = DateTimePickerFormat.Short };
            Controls.Add(dF);
            Tema.Lbl(this, "Fase / estado:", 300, 74, 100, true);
            var cF = Tema.Combo(this, 404, 72, 250, Sst.ListaO("Estado", Sst.EstadosDef), true);
            // An event still "Abierto" is preselected as "En Seguimiento". Any other state is
            // preselected unchanged.
            Ui.Seleccionar(cF, ev["Estado del Evento"] == "Abierto" ? "En Seguimiento" : ev["Estado del Evento"]);

            Tema.Lbl(this, "Reporte IESS:", 16, 110, 140, true);
            // The leading empty item allows saving with no IESS report chosen.
            var cR = Tema.Combo(this, 160, 108, 180, new[] { "" }.Concat(Sst.ListaO("Reporte IESS", Sst.ReporteDef)), true);

            // reposo vigente
            Tema.Lbl(this, "Nuevo reposo (días):", 16, 146, 140, true);
            var tD = Tema.Txt(this, 160, 144, 60);
            Tema.Lbl(this, "Desde:", 236, 146, 50, true);
            // A new rest period starts the day after the current FIN DESCANSO when there is one,
            // otherwise today. For example, a rest ending on the 10th proposes the 11th.
            var dI = new DateTimePicker { Left = 290, Top = 144, Width = 120, Format = DateTimePickerFormat.Short, Value = Seg.HayFecha(ev.Fecha("FIN DESCANSO")) ? ev.Fecha("FIN DESCANSO").AddDays(1) : DateTime.Today };
            Controls.Add(dI);
            var lFin = Tema.Lbl(this, "", 420, 146, 240, true);

            // próximo control
            Tema.Lbl(this, "Próximo control:", 16, 182, 140, true);
            // This starts unchecked. While it stays unchecked, the save passes DateTime.MinValue
            // instead of a check-up date.
            var dP = new DateTimePicker { Left = 160, Top = 180, Width = 120, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Value = DateTime.Today.AddDays(7) };
            Controls.Add(dP);

            Tema.Lbl(this, "Secuelas:", 16, 218, 140, true);
            var tS = Tema.Txt(this, 160, 216, 494);

            Tema.Lbl(this, "Incapacidad perm.:", 16, 254, 160, true);
            var cI = Tema.Combo(this, 180, 252, 474, new[] { "" }.Concat(Sst.Lista("Naturaleza")));

            Tema.Lbl(this, "Observaciones:", 16, 290, 140, true);
            var tO = Tema.Txt(this, 16, 314, 638, true, 110);

            var b = Tema.Btn(this, "Guardar seguimiento", 494, 470, 160, Tema.Verde, 30);
            var c = Tema.Btn(this, "Cancelar", 374, 470, 110, null, 30);

            // fin de la nueva licencia según días y fecha de inicio
            Action fin = () =>
            {
                var d = Tema.Num(tD);
                // With zero, negative or unreadable days, the end label is cleared and the
                // check-up picker is left as it was.
                lFin.Text = d > 0 ? "Hasta el " + Sst.FinReposo(dI.Value, d).ToString("dd/MM/yyyy") : "";
                // A positive rest sets the next check-up to the day after the rest ends and ticks
                // its checkbox, so that date is saved too.
                if (d > 0) { dP.Value = Sst.FinReposo(dI.Value, d).AddDays(1); dP.Checked = true; }
            };
            tD.TextChanged += (s, e) => fin();
            dI.ValueChanged += (s, e) => fin();

            b.Click += (s, e) =>
            {
                // The phase is checked before anything is written, because the save and the
                // closing logic below both read it.
                if (cF.SelectedItem == null) { Tema.Error(this, "Elija la fase o estado."); return; }
                try
                {
                    var dias = Tema.Num(tD);
                    // When no rest days are entered, DateTime.MinValue is passed as the rest
                    // start, together with the zero day count.
                    var clave = Sst.GuardarSeguimiento(ev.Clave, dF.Value, cF.SelectedItem.ToString(), cR.Text,
                        dias > 0 ? dI.Value : DateTime.MinValue, dias, dP.Checked ? dP.Value : DateTime.MinValue,
                        tS.Text.Trim(), tO.Text.Trim(), cI.Text.Trim());
                    // al cerrar como alta, la fecha se toma del propio seguimiento
                    if (cF.SelectedItem.ToString().StartsWith("Cerrado"))
                    {
                        try
                        {
                            Db.Sincronizar("Casos");
                            Registro cs;
                            // The case key is "CASO-ACC-" plus the event key. A missing case, or
                            // one not in state "ABIERTO", is left untouched.
                            if (Db.T("Casos").Filas.TryGetValue("CASO-ACC-" + ev.Clave, out cs) && cs["ESTADO"] == "ABIERTO")
                                Casos.RegistrarValoracion(cs, dF.Value,
                                    cF.SelectedItem.ToString().Contains("Incapacidad") ? "ALTA - CON RESTRICCIONES PERMANENTES" : "ALTA - REINTEGRO NORMAL",
                                    DateTime.MinValue, "Cierre del evento " + ev.Clave);
                        }
                        catch { /* el seguimiento del evento no depende del caso */ }
                    }
                    else
                    {
                        // al reabrir, el caso vuelve a abrirse para que la valoración siga
                        try { Db.Sincronizar("Casos"); Sst.CasosDesdeEventos(); } catch { }
                    }
                    // The key shown is the one returned by GuardarSeguimiento for the new
                    // follow-up, not the event key.
                    Tema.Info(this, "Seguimiento " + clave + " registrado.");
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
            };
            // Cancel closes without a dialog result, so nothing is saved.
            c.Click += (s, e) => Close();
        }
    }
}
