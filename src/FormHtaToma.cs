/*
 * Records one blood pressure reading for a patient row. The date defaults to today and the time to
 * the current clock. On save, the time, systolic, diastolic and optional heart rate are checked in
 * that order, then passed with the patient key to Seg.GuardarToma. Each failed check shows an
 * error, focuses its box and leaves the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Registro de una toma de presión arterial de un paciente del protocolo R03.0
    /// (Seg.GuardarToma; el turno AM/PM sale de la hora).</summary>
    public class FormHtaToma : Form
    {
        /// <summary>
        /// The patient row; only its Nombres (for the heading) and Clave (for the save) are read.
        /// </summary>
        readonly Registro pac;
        DateTimePicker dF;
        TextBox tHora, tSys, tDias, tFc, tObs;

        public FormHtaToma(Registro paciente)
        {
            pac = paciente;
            Tema.Form(this, "Registrar toma de presión", 460, 330);
            Label ln = Tema.Lbl(this, paciente["Nombres"] + "  ·  CI " + paciente.Clave, 20, 14, 420, true);
            ln.ForeColor = Tema.Azul;

            Tema.Lbl(this, "Fecha:", 20, 50, 100, true);
            // Only the date is taken from the picker; the time comes from tHora.
            dF = new DateTimePicker { Left = 130, Top = 48, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            Controls.Add(dF);
            Tema.Lbl(this, "Hora (hh:mm):", 20, 84, 100, true);
            tHora = Tema.Txt(this, 130, 82, 70); tHora.Text = DateTime.Now.ToString("HH:mm");
            Tema.Lbl(this, "Sistólica:", 20, 118, 100, true); tSys = Tema.Txt(this, 130, 116, 70);
            Tema.Lbl(this, "Diastólica:", 220, 118, 90, true); tDias = Tema.Txt(this, 314, 116, 70);
            Tema.Lbl(this, "mmHg", 390, 118, 50).ForeColor = Tema.Gris;
            Tema.Lbl(this, "FC (lpm):", 20, 152, 100); tFc = Tema.Txt(this, 130, 150, 70);
            Tema.Lbl(this, "Opcional", 210, 152, 100).ForeColor = Tema.Gris;
            Tema.Lbl(this, "Observaciones:", 20, 186, 110); tObs = Tema.Txt(this, 130, 184, 310, true, 60);

            Button bg = Tema.Btn(this, "Guardar toma", 310, 282, 130, Tema.Verde);
            Button bc = Tema.Btn(this, "Cancelar", 190, 282, 110);
            bg.Click += (s, e) => Guardar();
            bc.Click += (s, e) => Close();
            // Focus goes to the systolic box, since date and time usually keep their defaults.
            Shown += (s, e) => tSys.Focus();
        }

        void Guardar()
        {
            // TimeSpan.TryParse also accepts day forms such as "7" (7 days) or "1.02:00" (26
            // hours); the TotalHours check rejects them. "14:30" passes as 14 h 30 min.
            if (!TimeSpan.TryParse(tHora.Text.Trim(), out TimeSpan hora) || hora < TimeSpan.Zero || hora.TotalHours >= 24) { Tema.Error(this, "Hora inválida (hh:mm)."); tHora.Focus(); return; }
            double sys = Tema.Num(tSys), dias = Tema.Num(tDias), fc = Tema.Num(tFc);
            // Values outside what a cuff can read are typing errors (for example 1200 for 120).
            if (sys < 50 || sys > 300) { Tema.Error(this, "Escriba una presión sistólica válida (50 a 300 mmHg)."); tSys.Focus(); return; }
            if (dias < 20 || dias > 200) { Tema.Error(this, "Escriba una presión diastólica válida (20 a 200 mmHg)."); tDias.Focus(); return; }
            // Equal values are rejected too, for example 120/120.
            if (dias >= sys) { Tema.Error(this, "La diastólica debe ser menor que la sistólica."); tDias.Focus(); return; }
            // An empty heart rate is allowed: GuardarToma leaves FC blank when it is 0.
            if (tFc.Text.Trim() != "" && (fc < 20 || fc > 250)) { Tema.Error(this, "Escriba una frecuencia cardíaca válida (20 a 250 lpm) o déjela vacía."); tFc.Focus(); return; }
            try
            {
                // dF.Value.Date drops any time part of the picker, so hora alone sets the time of
                // the reading.
                Seg.GuardarToma(pac.Clave, dF.Value.Date, hora, sys, dias, fc, tObs.Text.Trim());
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar la toma: " + ex.Message); }
        }
    }
}
