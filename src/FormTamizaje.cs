/*
 * Captures or edits one screening or questionnaire result, either for a single worker looked up by
 * ID number or as a group aggregate with counts per risk level. The constructor builds only the
 * controls for the chosen mode, so tC, tPun and cNiv exist only when agregado is false, and cEmp,
 * tGrupo, tEval, tAl, tMe and tBa exist only when it is true; every later branch checks the same
 * flag before touching them. When a record is passed in, its values are loaded into the controls.
 * Guardar validates, re-syncs the "Tamizajes" table, writes onto a copy of the stored row (or a
 * new "TAM-" keyed row) and closes with OK only on success.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Sesión de tamizaje o aplicación grupal de cuestionario: resultado por trabajador o resultado agregado por grupo.
    public class FormTamizaje : Form
    {
        private readonly string tipo;
        private readonly bool agregado;
        /// <summary>
        /// Record being edited; null means Guardar creates a new row instead of updating one.
        /// </summary>
        private Registro r;
        private TextBox tC, tAnio, tPun, tEval, tAl, tMe, tBa, tGrupo, tObs;
        private ComboBox cIns, cNiv, cEmp;
        private DateTimePicker dF;
        private Label lN;

        public FormTamizaje(string tipo, Registro reg, bool agregado, int anio, string empresa)
        {
            this.tipo = tipo;
            this.agregado = agregado;
            r = reg;
            Tema.Form(this, (agregado ? "Resultado agregado · " : "Evaluación por trabajador · ") + RegistrosMdt.TituloTipo(tipo), 640, agregado ? 420 : 380);
            // Running top coordinate: each form row adds 38 pixels, and the final form height is
            // derived from it.
            int y = 16;
            Tema.Lbl(this, "Instrumento:", 16, y + 2, 110, true);
            cIns = Tema.Combo(this, 130, y, 490, RegistrosMdt.Instrumentos(tipo), false); y += 38;
            Tema.Lbl(this, "Año:", 16, y + 2, 110, true);
            tAnio = Tema.Txt(this, 130, y, 70); tAnio.Text = anio.ToString();
            Tema.Lbl(this, "Fecha:", 220, y + 2, 60, true);
            dF = new DateTimePicker { Left = 284, Top = y, Width = 130, Format = DateTimePickerFormat.Short }; Controls.Add(dF);
            y += 38;

            if (!agregado)
            {
                Tema.Lbl(this, "Cédula:", 16, y + 2, 110, true);
                tC = Tema.Txt(this, 130, y, 140);
                Button bB = Tema.Btn(this, "Buscar...", 280, y - 2, 90, null, 30);
                lN = Tema.Lbl(this, "", 380, y + 2, 240); lN.ForeColor = Tema.Azul; y += 38;
                // The chosen ID number is written into tC, which fires its TextChanged handler and
                // fills the name label.
                bB.Click += (s, e) => { using (FormBuscar f = new FormBuscar("")) if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) tC.Text = f.CedulaElegida; };
                // Every keystroke looks the ID up in the payroll; the label stays blank until an
                // exact match is found.
                tC.TextChanged += (s, e) => { Paciente p = Srv.Paciente(tC.Text); lN.Text = p != null ? p.Nombre : ""; };
                Tema.Lbl(this, "Puntaje:", 16, y + 2, 110, true);
                tPun = Tema.Txt(this, 130, y, 80);
                Tema.Lbl(this, "Nivel de riesgo:", 230, y + 2, 120, true);
                // The leading empty item lets the user leave the risk level unset.
                cNiv = Tema.Combo(this, 354, y, 120, new object[] { "" }.Concat(RegistrosMdt.Niveles), true); y += 38;
                // Picks a suggested level from the instrument and score. An empty suggestion
                // leaves the current choice untouched, and changing the instrument alone does not
                // re-suggest.
                tPun.TextChanged += (s, e) => { string n = RegistrosMdt.NivelSugerido(cIns.Text, Tema.Num(tPun)); if (n != "") cNiv.SelectedItem = n; };
            }
            else
            {
                Tema.Lbl(this, "Empresa:", 16, y + 2, 110, true);
                cEmp = Tema.Combo(this, 130, y, 300, Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x.ToString() != ""), true); y += 38;
                Tema.Lbl(this, "Grupo / área:", 16, y + 2, 110, true);
                tGrupo = Tema.Txt(this, 130, y, 490); y += 38;
                Tema.Lbl(this, "Evaluados:", 16, y + 2, 110, true);
                tEval = Tema.Txt(this, 130, y, 70);
                Tema.Lbl(this, "Riesgo alto:", 220, y + 2, 90, true);
                tAl = Tema.Txt(this, 312, y, 60);
                Tema.Lbl(this, "medio:", 384, y + 2, 50, true);
                tMe = Tema.Txt(this, 436, y, 60);
                Tema.Lbl(this, "bajo:", 506, y + 2, 40, true);
                tBa = Tema.Txt(this, 548, y, 60); y += 38;
                // "TODAS" means no company filter, so nothing is preselected and the next line
                // falls back to the first company.
                Ui.Seleccionar(cEmp, empresa == "TODAS" ? "" : empresa);
                if (cEmp.SelectedIndex < 0 && cEmp.Items.Count > 0) cEmp.SelectedIndex = 0;
            }
            Tema.Lbl(this, "Observaciones:", 16, y + 2, 200, true);
            tObs = Tema.Txt(this, 16, y + 26, 604, true, 70); y += 110;
            Button bGr = Tema.Btn(this, "Guardar", 510, y, 110, Tema.Verde, 34);
            Button bCa = Tema.Btn(this, "Cancelar", 390, y, 110, null, 34);
            // Height follows y: per worker, y runs 16, 54, 92, 130, 168 and then 278 after the
            // notes box, giving 328; the aggregate mode ends at 316, giving 366.
            ClientSize = new Size(640, y + 50);
            bCa.Click += (s, e) => Close(); bGr.Click += (s, e) => Guardar();

            // Default instrument, replaced below when an existing record is loaded.
            cIns.SelectedIndex = 0;
            if (reg != null)
            {
                // The year is stored as a number and truncated to an int for display.
                cIns.Text = reg["INSTRUMENTO"]; tAnio.Text = ((int)reg.Num("AÑO")).ToString();
                if (Seg.HayFecha(reg.Fecha("FECHA"))) dF.Value = reg.Fecha("FECHA");
                tObs.Text = reg["OBSERVACIONES"];
                if (!agregado)
                {
                    // Order matters: setting the score fires the level suggestion, and the stored
                    // NIVEL is applied afterwards so it wins. A score of 0 or less shows as blank.
                    tC.Text = reg["CEDULA"]; tPun.Text = reg.Num("PUNTAJE") > 0 ? reg.Num("PUNTAJE").ToString("0.#") : ""; cNiv.SelectedItem = reg["NIVEL"];
                }
                else
                {
                    Ui.Seleccionar(cEmp, reg["EMPRESA"]); tGrupo.Text = reg["COLABORADOR"]; tEval.Text = reg.Num("EVALUADOS").ToString("0");
                    tAl.Text = reg.Num("RIESGO_ALTO").ToString("0"); tMe.Text = reg.Num("RIESGO_MEDIO").ToString("0"); tBa.Text = reg.Num("RIESGO_BAJO").ToString("0");
                }
            }
        }

        private void Guardar()
        {
            int a;
            // Accepts only whole years from 2000 to 2100.
            if (!int.TryParse(tAnio.Text.Trim(), out a) || a < 2000 || a > 2100) { Tema.Error(this, "Escriba un año válido."); return; }
            if (cIns.Text.Trim() == "") { Tema.Error(this, "Escriba el instrumento aplicado."); return; }
            Paciente p = null;
            if (!agregado)
            {
                p = Srv.Paciente(tC.Text);
                if (p == null) { Tema.Error(this, "La cédula no está en la nómina."); return; }
            }
            else
            {
                if (Tema.Num(tEval) <= 0) { Tema.Error(this, "Escriba cuántas personas se evaluaron."); return; }
                // The levels may add up to fewer than the people evaluated (20 evaluated with
                // 5+8+4=17 passes) but never to more (5+8+10=23 fails).
                if (Tema.Num(tAl) + Tema.Num(tMe) + Tema.Num(tBa) > Tema.Num(tEval)) { Tema.Error(this, "Alto + medio + bajo no puede ser mayor que los evaluados."); return; }
            }
            try
            {
                // Syncs first so the row copied below reflects the latest stored data.
                Db.Sincronizar("Tamizajes");
                Registro n;
                // Edits a copy of the current row with the same key, falling back to a copy of r
                // if the table no longer holds it, so the in-memory row stays untouched until the
                // save succeeds.
                Registro x = r != null ? (RegistrosMdt.TT.Filas.TryGetValue(r.Clave, out n) ? n.Copia() : r.Copia())
                    : RegistrosMdt.TT.Nuevo(Farmacia.NuevaClave("TAM-"));
                x.Set("TIPO", tipo);
                x.Set("INSTRUMENTO", cIns.Text.Trim());
                x.Set("AÑO", (double)a);
                x.Set("FECHA", dF.Value.Date);
                x.Set("OBSERVACIONES", tObs.Text.Trim());
                // Uses the session user's initials when someone is logged in, otherwise
                // Db.Usuario.
                x.Set("REGISTRADO_POR", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
                if (!agregado)
                {
                    x.Set("CEDULA", p.Cedula); x.Set("COLABORADOR", p.Nombre); x.Set("EMPRESA", p.Empresa); x.Set("AREA", p.Area);
                    // An empty score is saved as null, not 0, which the loader then shows as
                    // blank.
                    x.Set("PUNTAJE", tPun.Text.Trim() == "" ? null : (object)Tema.Num(tPun)); x.Set("NIVEL", Convert.ToString(cNiv.SelectedItem));
                    // AGREGADO distinguishes per-worker rows ("") from group rows ("SI") that
                    // share the same table.
                    x.Set("AGREGADO", "");
                }
                else
                {
                    x.Set("AGREGADO", "SI");
                    // The group or area name is stored in the COLABORADOR column, which the
                    // constructor reads back into tGrupo.
                    x.Set("EMPRESA", cEmp.Text); x.Set("COLABORADOR", tGrupo.Text.Trim());
                    x.Set("EVALUADOS", Tema.Num(tEval)); x.Set("RIESGO_ALTO", Tema.Num(tAl)); x.Set("RIESGO_MEDIO", Tema.Num(tMe)); x.Set("RIESGO_BAJO", Tema.Num(tBa));
                }
                Db.Guardar(x, false);
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }
}
