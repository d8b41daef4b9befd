/*
 * Captures a job applicant's identity, eight vital signs and an observation, and in dictamen mode
 * also an aptitude verdict, return date and rejection reason. The constructor lays out the
 * controls and, when given a record, fills them through Llenar; weight and height edits refresh
 * the BMI label as the user types. Guardar validates the input, syncs the PreChequeo and NoAptos
 * tables and builds the row to save. It then branches: NO APTO also creates a NoAptos record,
 * other verdicts set ESTADO and FECHA, and plain mode just saves. Success returns DialogResult.OK
 * and closes, while any exception shows an error and leaves the form open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Pre-chequeo del aspirante: signos vitales y, si es dictamen, la aptitud.</summary>
    public class FormPreChequeo : Form
    {
        /// <summary>
        /// Null means a new applicant; otherwise its Clave is used in Guardar to find the current
        /// stored row.
        /// </summary>
        readonly Registro reg;
        /// <summary>
        /// cmbApt, dRet and tMotivo are only created when this is true, so any code touching them
        /// must check it first.
        /// </summary>
        readonly bool dictamen;
        TextBox tCed, tAp1, tAp2, tNo1, tNo2, tPuesto, tObs, tMotivo;
        TextBox tFc, tFr, tTas, tTad, tT, tSat, tPeso, tTalla;
        ComboBox cmbApt;
        DateTimePicker dRet;
        Label lblImc;

        public FormPreChequeo(Registro existente, bool modoDictamen)
        {
            reg = existente; dictamen = modoDictamen;
            Text = modoDictamen ? "Dictamen de pre-chequeo" : (existente == null ? "Nuevo pre-chequeo de aspirante" : "Editar pre-chequeo");
            // The taller dictamen layout leaves room for the aptitude, return-date and reason
            // rows.
            Tema.Form(this, Text, 680, modoDictamen ? 560 : 440);

            Tema.Lbl(this, "Cédula:", 20, 18, 100, true); tCed = Tema.Txt(this, 130, 16, 150); tCed.MaxLength = 13;
            Tema.Lbl(this, "Primer apellido:", 20, 52, 110); tAp1 = Tema.Txt(this, 130, 50, 190);
            Tema.Lbl(this, "Segundo apellido:", 340, 52, 116); tAp2 = Tema.Txt(this, 460, 50, 190);
            Tema.Lbl(this, "Primer nombre:", 20, 86, 110); tNo1 = Tema.Txt(this, 130, 84, 190);
            Tema.Lbl(this, "Segundo nombre:", 340, 86, 116); tNo2 = Tema.Txt(this, 460, 84, 190);
            Tema.Lbl(this, "Puesto al que aplica:", 20, 120, 130); tPuesto = Tema.Txt(this, 150, 118, 500);

            // Signos vitales.
            GroupBox vitales = Tema.Grupo(this, "Signos vitales", 20, 152, 630, 140);
            // The order of these labels must match the cajas index assignments below.
            string[] etiq = { "FC", "FR", "TAS", "TAD", "T° (°C)", "Sat O2 %", "Peso (kg)", "Talla (cm)" };
            TextBox[] cajas = new TextBox[8];
            for (int i = 0; i < 8; i++)
            {
                // Lays the eight boxes out as four columns by two rows, e.g. i = 5 gives col 14 +
                // 1*152 = 166 and fila 24 + 54 = 78.
                int col = 14 + (i % 4) * 152, fila = 24 + (i / 4) * 54;
                Label l = Tema.Lbl(vitales, etiq[i], col, fila, 130);
                l.Font = Tema.Normal;
                cajas[i] = Tema.Txt(vitales, col, fila + 22, 120);
                cajas[i].Font = Tema.Normal;
            }
            tFc = cajas[0]; tFr = cajas[1]; tTas = cajas[2]; tTad = cajas[3];
            tT = cajas[4]; tSat = cajas[5]; tPeso = cajas[6]; tTalla = cajas[7];

            lblImc = new Label { Left = 20, Top = 298, Width = 300, Height = 22, Font = Tema.Negrita };
            Controls.Add(lblImc);
            tPeso.TextChanged += (s, e) => Imc();
            tTalla.TextChanged += (s, e) => Imc();

            Tema.Lbl(this, "Observación:", 20, 326, 100, true);
            tObs = Tema.Txt(this, 130, 324, 520, true, 40);

            // Button row; it moves down to 504 when the dictamen rows are shown.
            int yB = 384;
            if (dictamen)
            {
                Tema.Lbl(this, "Aptitud:", 20, 378, 100, true);
                cmbApt = Tema.Combo(this, 130, 376, 160, new object[] { "APTO", "NO APTO", "APLAZADO" }, true);
                Tema.Lbl(this, "Fecha de retorno:", 310, 378, 120);
                // The unchecked checkbox lets the return date stay empty; Guardar saves null
                // unless it is checked.
                dRet = new DateTimePicker { Left = 432, Top = 376, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
                Controls.Add(dRet);
                Tema.Lbl(this, "Motivo del rechazo:", 20, 414, 130, true);
                tMotivo = Tema.Txt(this, 150, 412, 500, true, 50);
                Tema.Lbl(this, "NO APTO exige el motivo. APLAZADO exige fecha de retorno y observación.", 20, 470, 620).ForeColor = Tema.Gris;
                yB = 504;
            }

            Button guardar = Tema.Btn(this, dictamen ? "Guardar dictamen" : "Guardar y enviar a sala", 450, yB, 200, Tema.Verde, 30);
            Button can = Tema.Btn(this, "Cancelar", 330, yB, 110, null, 30);
            guardar.Click += (s, e) => Guardar();
            can.Click += (s, e) => Close();

            // Runs after the TextChanged handlers are attached, so loading PESO and TALLA also
            // fills the BMI label.
            if (reg != null) Llenar();
        }

        void Imc()
        {
            // BMI = kg / m², with height entered in cm; e.g. 70 kg and 175 cm give 70 / 3.0625 =
            // 22.857, shown as "22.86". A non-positive weight or a height of 50 cm or less blanks
            // the label.
            double p = Tema.Num(tPeso), m = Tema.Num(tTalla) / 100.0;
            lblImc.Text = (p > 0 && m > 0.5) ? "IMC: " + (p / Math.Pow(m, 2)).ToString("0.00") : "";
        }

        void Llenar()
        {
            // The ID is locked when editing a record.
            tCed.Text = Txt.Cedula(reg["CÉDULA"]); tCed.ReadOnly = true;
            tAp1.Text = reg["APELLIDO_1"]; tAp2.Text = reg["APELLIDO_2"]; tNo1.Text = reg["NOMBRE_1"]; tNo2.Text = reg["NOMBRE_2"];
            tPuesto.Text = reg["PUESTO_APLICA"];
            tFc.Text = reg["FC"]; tFr.Text = reg["FR"]; tTas.Text = reg["TAS"]; tTad.Text = reg["TAD"];
            tT.Text = reg["T°"]; tSat.Text = reg["SATURACIÓN"]; tPeso.Text = reg["PESO"]; tTalla.Text = reg["TALLA"];
            tObs.Text = reg["OBSERVACIONES"];
            if (dictamen)
            {
                // A date not above DateTime.MinValue is treated as absent and leaves the picker
                // unchecked.
                DateTime r = reg.Fecha("FECHA_RETORNO");
                if (r > DateTime.MinValue) { dRet.Value = r; dRet.Checked = true; }
            }
        }

        void Guardar()
        {
            string cedula = Txt.Cedula(tCed.Text);
            // Txt.Cedula normalizes the ID first, and an empty result is rejected.
            if (cedula == "" || tAp1.Text.Trim() == "" || tNo1.Text.Trim() == "") { Tema.Error(this, "Cédula, primer apellido y primer nombre son obligatorios."); return; }

            // Convert.ToString turns a missing selection into "", which the check below rejects.
            string apt = dictamen ? Convert.ToString(cmbApt.SelectedItem) : "";
            if (dictamen)
            {
                if (apt == "") { Tema.Error(this, "Seleccione la aptitud."); return; }
                if (apt == "NO APTO" && tMotivo.Text.Trim() == "") { Tema.Error(this, "Para NO APTO debe escribir el motivo del rechazo."); return; }
                if (apt == "APLAZADO" && (!dRet.Checked || tObs.Text.Trim() == "")) { Tema.Error(this, "Para APLAZADO debe indicar la fecha de retorno y la observación."); return; }
            }

            try
            {
                // Both tables are refreshed before reading, since a NO APTO verdict writes to
                // NoAptos too.
                Db.Sincronizar("PreChequeo", "NoAptos");
                Tabla t = Db.T("PreChequeo");
                Registro r;
                // A new applicant gets a PRE- key, today's date and ESTADO AGENDADO. When editing,
                // the form works on a copy of the row now stored under the same key, or of the
                // passed record if that key is gone.
                if (reg == null) { r = t.Nuevo(Db.NuevaClave("PRE-")); r.Set("FECHA", DateTime.Today); r.Set("ESTADO", "AGENDADO"); }
                else r = t.Filas.TryGetValue(reg.Clave, out Registro actual) ? actual.Copia() : reg.Copia();

                // Joins the non-blank name parts, surname first, in uppercase; e.g. "Pérez", "",
                // "Ana", "" gives "PÉREZ ANA".
                string nombre = String.Join(" ", new[] { tAp1.Text, tAp2.Text, tNo1.Text, tNo2.Text }.Where(x => x.Trim() != "")).ToUpperInvariant();
                r.Set("CÉDULA", cedula);
                r.Set("APELLIDO_1", tAp1.Text.Trim().ToUpperInvariant());
                r.Set("APELLIDO_2", tAp2.Text.Trim().ToUpperInvariant());
                r.Set("NOMBRE_1", tNo1.Text.Trim().ToUpperInvariant());
                r.Set("NOMBRE_2", tNo2.Text.Trim().ToUpperInvariant());
                r.Set("COLABORADOR", nombre);
                r.Set("PUESTO_APLICA", tPuesto.Text.Trim().ToUpperInvariant());
                r.Set("FC", Tema.Num(tFc)); r.Set("FR", Tema.Num(tFr)); r.Set("TAS", Tema.Num(tTas)); r.Set("TAD", Tema.Num(tTad));
                r.Set("T°", Tema.Num(tT)); r.Set("SATURACIÓN", Tema.Num(tSat)); r.Set("PESO", Tema.Num(tPeso)); r.Set("TALLA", Tema.Num(tTalla));
                double p = Tema.Num(tPeso), m = Tema.Num(tTalla) / 100.0;
                // Same formula and guard as Imc, but stored as a number rounded to two decimals,
                // or "" when the guard fails.
                r.Set("IMC", (p > 0 && m > 0.5) ? (object)Math.Round(p / Math.Pow(m, 2), 2) : "");
                r.Set("OBSERVACIONES", tObs.Text.Trim());

                if (dictamen)
                {
                    r.Set("FECHA_RETORNO", dRet.Checked ? (object)dRet.Value.Date : null);
                    if (apt == "NO APTO")
                    {
                        Registro na = Db.T("NoAptos").Nuevo(Db.NuevaClave("NA-"));
                        // Copies raw values by column name, skipping any column that is missing
                        // from either table or lies beyond this row's Raw array.
                        foreach (string c in new[] { "CÉDULA", "APELLIDO_1", "APELLIDO_2", "NOMBRE_1", "NOMBRE_2", "COLABORADOR", "PUESTO_APLICA", "FC", "FR", "TAS", "TAD", "T°", "SATURACIÓN", "PESO", "TALLA", "IMC" })
                        {
                            int i = r.T.Idx(c);
                            if (i >= 0 && i < r.Raw.Length && na.T.Idx(c) >= 0) na.Raw[na.T.Idx(c)] = r.Raw[i];
                        }
                        na.Set("FECHA", DateTime.Today);
                        na.Set("ESTADO", "NO APTO");
                        na.Set("MOTIVO_RECHAZO", tMotivo.Text.Trim().ToUpperInvariant());
                        na.Set("OBSERVACIONES", tObs.Text.Trim());
                        // The NoAptos record is saved before the pre-check row, which keeps its
                        // existing ESTADO here.
                        Db.Guardar(na);
                        Db.Guardar(r, true);
                        Tema.Info(this, "Dictamen NO APTO guardado. El aspirante pasó a la lista de no aptos.");
                    }
                    else
                    {
                        // APTO and APLAZADO become the row's ESTADO, and FECHA is reset to the day
                        // of the verdict.
                        r.Set("ESTADO", apt);
                        r.Set("FECHA", DateTime.Today);
                        Db.Guardar(r);
                        Tema.Info(this, "Dictamen " + apt + " guardado.");
                    }
                }
                else
                {
                    Db.Guardar(r);
                    // The confirmation appears only for new applicants; edits save silently.
                    if (reg == null) Tema.Info(this, "Aspirante enviado a la sala de espera.");
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }
}
