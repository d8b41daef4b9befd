/*
 * Creates or edits a consumption treatment case in a dialog. The constructor builds the controls
 * with the Tema helpers and, when a record is passed, fills them from it. Origin, monitorings and
 * log entries stored with " | " separators are shown one per line. Choosing a state ticks the
 * matching date pickers. Guardar checks the cédula, syncs RegistrosMdt and edits a copy of the
 * latest stored row, or a new row keyed with the TRAT- prefix. It then logs the change, saves with
 * Db.Guardar and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calnevex
{
    // Caso de consumo problemático, con su bitácora y sus monitoreos.
    public class FormTratamiento : Form
    {
        /// <summary>
        /// Null when creating a case. Guardar uses this to choose between a new row and a copy of
        /// the existing one.
        /// </summary>
        private Registro r;
        private TextBox tC, tInst, tObs;
        private Label lN, lBit;
        private ComboBox cEst;
        /// <summary>
        /// dDer always holds a value. The other three pickers have a checkbox, and an unchecked one
        /// is saved as null.
        /// </summary>
        private DateTimePicker dDer, dIni, dFin, dRei;

        public FormTratamiento(Registro reg)
        {
            r = reg;
            Tema.Form(this, reg == null ? "Nuevo caso de consumo" : "Caso de consumo · " + reg["COLABORADOR"], 660, 520);
            Tema.Lbl(this, "Cédula:", 16, 18, 120);
            tC = Tema.Txt(this, 140, 16, 140);
            var bBuscar = Tema.Btn(this, "Buscar...", 290, 14, 90);
            lN = Tema.Lbl(this, "", 390, 18, 250, false); lN.ForeColor = Tema.Azul;
            Tema.Lbl(this, "Derivado el:", 16, 56, 120);   dDer = Fecha(140, 54, true);
            Tema.Lbl(this, "Institución:", 300, 56, 90);   tInst = Tema.Txt(this, 394, 54, 246);
            Tema.Lbl(this, "Estado:", 16, 94, 120);        cEst = Tema.Combo(this, 140, 92, 220, RegistrosMdt.EstadosTrat);
            Tema.Lbl(this, "Inicio tratamiento:", 16, 132, 124); dIni = Fecha(140, 130, false);
            Tema.Lbl(this, "Fin tratamiento:", 300, 132, 120);   dFin = Fecha(424, 130, false);
            Tema.Lbl(this, "Reinserción laboral:", 16, 170, 124); dRei = Fecha(140, 168, false);
            Tema.Lbl(this, "Observaciones:", 16, 206, 200);
            tObs = Tema.Txt(this, 16, 230, 624, true, 80);
            Tema.Lbl(this, "Bitácora y monitoreos:", 16, 320, 200);
            lBit = new Label { Left = 16, Top = 344, Width = 624, Height = 110,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Font = Tema.Sub, AutoEllipsis = true };
            Controls.Add(lBit);
            var bGuardar = Tema.Btn(this, "Guardar", 530, 470, 110, Tema.Verde, 34);
            var bCancelar = Tema.Btn(this, "Cancelar", 410, 470, 110, null, 34);
            bCancelar.Click += (s, e) => Close();
            bGuardar.Click += (s, e) => Guardar();
            // The search is skipped while the cédula is read-only.
            bBuscar.Click += (s, e) => { if (tC.ReadOnly) return; using (var f = new FormBuscar("")) if (f.ShowDialog(this) == DialogResult.OK) tC.Text = f.CedulaElegida; };
            // Runs on every keystroke. The name label stays blank while the text matches no
            // patient.
            tC.TextChanged += (s, e) => { var p = Srv.Paciente(tC.Text); lN.Text = p != null ? p.Nombre : ""; };
            cEst.SelectedIndexChanged += (s, e) =>
            {
                // Each rule fills only a date that is still unchecked, so a date the user already
                // set is kept. For example, choosing REINSERTADO ticks both the reinsertion and
                // end dates with today.
                if (cEst.Text == "REINSERTADO" && !dRei.Checked) { dRei.Value = DateTime.Today; dRei.Checked = true; }
                if ((cEst.Text == "CULMINÓ TRATAMIENTO" || cEst.Text == "REINSERTADO") && !dFin.Checked) { dFin.Value = DateTime.Today; dFin.Checked = true; }
                if (cEst.Text == "EN TRATAMIENTO" && !dIni.Checked) { dIni.Value = DateTime.Today; dIni.Checked = true; }
            };
            if (reg != null)
            {
                // A record with a non-empty PRUEBA keeps its cédula locked.
                tC.Text = reg["CEDULA"]; tC.ReadOnly = reg["PRUEBA"] != "";
                tInst.Text = reg["INSTITUCION"];
                Ui.Seleccionar(cEst, reg["ESTADO"]);
                tObs.Text = reg["OBSERVACIONES"];
                Poner(dDer, reg.Fecha("FECHA_DERIVACION")); Poner(dIni, reg.Fecha("FECHA_INICIO"));
                Poner(dFin, reg.Fecha("FECHA_FIN")); Poner(dRei, reg.Fecha("FECHA_REINSERCION"));
                // An empty ORIGEN or MONITOREOS is left out entirely rather than shown under an
                // empty heading.
                lBit.Text = (reg["ORIGEN"] != "" ? "Origen: " + reg["ORIGEN"] + "\n" : "")
                    + (reg["MONITOREOS"] != "" ? "Monitoreos: " + reg["MONITOREOS"].Replace(" | ", "\n") + "\n" : "")
                    + reg["BITACORA"].Replace(" | ", "\n");
            }
            else cEst.SelectedIndex = 0;
        }

        /// <summary>
        /// marcado true gives a picker with no checkbox that always counts as set. False gives a
        /// picker that starts unchecked.
        /// </summary>
        private DateTimePicker Fecha(int x, int y, bool marcado)
        {
            var d = new DateTimePicker
            {
                Left = x,
                Top = y,
                Width = 130,
                Format = DateTimePickerFormat.Short,
                ShowCheckBox = !marcado
            };
            if (!marcado) d.Checked = false;   // con casilla, el valor sin marcar no se guarda
            Controls.Add(d);
            return d;
        }

        /// <summary>
        /// When Seg.HayFecha rejects the date, the picker stays unchecked, so saving writes the
        /// field back as null.
        /// </summary>
        private static void Poner(DateTimePicker d, DateTime f) { if (!Seg.HayFecha(f)) return; d.Value = f; d.Checked = true; }

        private void Guardar()
        {
            var p = Srv.Paciente(tC.Text);
            if (p == null) { Tema.Error(this, "La cédula no está en la nómina."); return; }
            // Checked again here because the user can untick the date after the state rule filled
            // it.
            if (cEst.Text == "REINSERTADO" && !dRei.Checked)
            { Tema.Error(this, "Escriba la fecha de reinserción."); return; }
            try
            {
                // Syncing first means the edit starts from the latest stored row. If r's key is no
                // longer in TR.Filas, the form's own record is copied instead. Working on a copy
                // leaves r unchanged if the save throws.
                RegistrosMdt.Sincronizar();
                Registro actual;
                Registro v = r != null ? (RegistrosMdt.TR.Filas.TryGetValue(r.Clave, out actual) ? actual.Copia() : r.Copia())
                    : RegistrosMdt.TR.Nuevo(Farmacia.NuevaClave("TRAT-"));
                // Captured before ESTADO is overwritten, so the log entry can tell a state change
                // from a plain data edit.
                var ant = v["ESTADO"];
                v.Set("CEDULA", p.Cedula); v.Set("COLABORADOR", p.Nombre); v.Set("EMPRESA", p.Empresa); v.Set("AREA", p.Area);
                if (r == null) v.Set("ORIGEN", "REGISTRO MANUAL");
                v.Set("FECHA_DERIVACION", dDer.Value.Date);
                v.Set("INSTITUCION", tInst.Text.Trim());
                v.Set("ESTADO", cEst.Text);
                v.Set("FECHA_INICIO", dIni.Checked ? (object)dIni.Value.Date : null);
                v.Set("FECHA_FIN",    dFin.Checked ? (object)dFin.Value.Date : null);
                v.Set("FECHA_REINSERCION", dRei.Checked ? (object)dRei.Value.Date : null);
                v.Set("OBSERVACIONES", tObs.Text.Trim());
                // A new case logs "Caso registrado (state)". An edit logs "Estado: state" when the
                // state changed, otherwise "Datos actualizados".
                RegistrosMdt.AnotarTrat(v, r == null ? "Caso registrado (" + cEst.Text + ")" : (ant != cEst.Text ? "Estado: " + cEst.Text : "Datos actualizados"));
                Db.Guardar(v, false);
                // Runs only after Db.Guardar has returned without throwing.
                RegistrosMdt.MarcarPrueba(v);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception e) { Tema.Error(this, "No se pudo guardar: " + e.Message); }
        }
    }
}
