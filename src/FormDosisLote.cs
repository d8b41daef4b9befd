/*
 * Two vaccination dialogs that write through Inmunizaciones. FormDosisLote turns a pasted list
 * into payroll cédulas with RegistrosMdt.Personas. It then calls Inmunizaciones.Registrar once per
 * recognised person, each with the same vaccine, dose, date, batch and optional campaign key.
 * FormCampana creates or edits one campaign row in Inmunizaciones.TC, and the rows not marked
 * CERRADA are the ones FormDosisLote offers as campaigns. Both call Inmunizaciones.Sincronizar
 * before writing, and both tell the caller that something was saved by returning DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Diálogo de registro de dosis en lote: pegar una columna de cédulas o nombres y
    /// registrar la misma vacuna/dosis para todos, opcionalmente vinculada a una campaña.</summary>
    public class FormDosisLote : Form
    {
        TextBox tLista, tLote; ComboBox cCamp, cVac, cDos; DateTimePicker dF; Label lRes;
        /// <summary>
        /// Set only after a batch has been registered; the FormClosing handler turns it into
        /// DialogResult.OK, so a dialog closed without registering anything keeps its default
        /// result.
        /// </summary>
        bool guardado;

        public FormDosisLote(Registro campana, int anio, string empresa)
        {
            Tema.Form(this, "Registrar dosis en lote", 700, 560);
            Tema.Lbl(this, "Campaña:", 16, 18, 90);
            // Index 0 is the no-campaign entry, which Camp reads as null, so the preselection loop
            // below starts at 1.
            cCamp = Tema.Combo(this, 110, 16, 570, new object[] { "(sin campaña)" });
            // Only campaigns whose ESTADO is not CERRADA are listed, latest start date first; each
            // item pairs the shown text with its row, and DisplayMember shows the text.
            foreach (var c in Inmunizaciones.TC.Filas.Values.Where(c => c["ESTADO"] != "CERRADA")
                                                      .OrderByDescending(c => c.Fecha("FECHA_INICIO")))
                cCamp.Items.Add(new KeyValuePair<string, Registro>(c["NOMBRE"] + " · " + c["VACUNA"], c));
            cCamp.DisplayMember = "Key";
            cCamp.SelectedIndex = 0;
            Tema.Lbl(this, "Vacuna:", 16, 56, 90);
            cVac = Tema.Combo(this, 110, 54, 260, Inmunizaciones.Vacunas, false);
            Tema.Lbl(this, "Dosis:", 390, 56, 60);
            cDos = Tema.Combo(this, 450, 54, 140, Inmunizaciones.NumDosis, false);
            Tema.Lbl(this, "Fecha:", 16, 94, 90);
            dF = new DateTimePicker { Left = 110, Top = 92, Width = 130, Format = DateTimePickerFormat.Short };
            Controls.Add(dF);
            Tema.Lbl(this, "Lote:", 260, 94, 50);
            tLote = Tema.Txt(this, 310, 92, 280);
            var lb = Tema.Lbl(this, "Cédulas o nombres completos, uno por línea (puede pegar la columna del registro de vacunación):", 16, 130, 660, false);
            lb.ForeColor = Tema.Gris;
            tLista = Tema.Txt(this, 16, 154, 664, true, 300);
            lRes = Tema.Lbl(this, "", 16, 462, 664, false);
            lRes.Height = 40;
            lRes.ForeColor = Tema.Azul;
            var bOk = Tema.Btn(this, "Registrar", 570, 510, 110, Tema.Verde);
            Tema.Btn(this, "Cerrar", 450, 510, 110).Click += (s, e) => Close();
            bOk.Click += (s, e) => Registrar();
            FormClosing += (s, e) => { if (guardado) DialogResult = DialogResult.OK; };
            // Choosing a campaign copies its vaccine and dose into the two combos, which stay
            // editable; going back to (sin campaña) leaves them as they were, because Camp returns
            // null.
            cCamp.SelectedIndexChanged += (s, e) => {
                var c0 = Camp(); if (c0 != null) { cVac.Text = c0["VACUNA"]; cDos.Text = c0["DOSIS"]; }
            };
            // Runs after the handler is attached, so a campaign handed in also fills vaccine and
            // dose; a campaign not in the list, such as a closed one, leaves the selection on
            // index 0.
            if (campana != null)
                for (int i = 1; i < cCamp.Items.Count; i++)
                    if (((KeyValuePair<string, Registro>)cCamp.Items[i]).Value.Clave == campana.Clave) cCamp.SelectedIndex = i;
        }

        /// <summary>
        /// Null for the first entry and also for no selection (SelectedIndex -1); otherwise the row
        /// stored in the chosen pair.
        /// </summary>
        Registro Camp() { return cCamp.SelectedIndex <= 0 ? null : ((KeyValuePair<string, Registro>)cCamp.SelectedItem).Value; }

        /// <summary>
        /// Validates, then registers the whole list in one pass: vaccine and dose are trimmed and
        /// upper-cased, the date loses its time part, and every row gets the campaign key (or an
        /// empty string) and the note Registro en lote.
        /// </summary>
        void Registrar()
        {
            if (cVac.Text.Trim() == "" || cDos.Text.Trim() == "") { Tema.Error(this, "Escriba la vacuna y la dosis."); return; }
            // Personas splits the pasted lines into recognised cédulas (Encontradas) and entries
            // it could not match (NoEncontradas); only the first group is registered.
            var r = RegistrosMdt.Personas(tLista.Lines);
            if (r.Encontradas.Count == 0) { Tema.Error(this, "No se reconoció ninguna persona de la nómina en la lista."); return; }
            // Any exception stops the loop and shows its message; the cursor is reset on both the
            // success and the error path.
            try
            {
                Cursor = Cursors.WaitCursor;
                // Synchronised once before the loop rather than once per person.
                Inmunizaciones.Sincronizar();
                var camp = Camp();
                foreach (string ced in r.Encontradas)
                    Inmunizaciones.Registrar(ced, cVac.Text.Trim().ToUpperInvariant(),
                                             cDos.Text.Trim().ToUpperInvariant(), dF.Value.Date,
                                             tLote.Text.Trim(), camp != null ? camp.Clave : "",
                                             DateTime.MinValue, "Registro en lote");
                Cursor = Cursors.Default;
                // The count covers all unrecognised entries, but at most eight are listed; for
                // example, 12 found and 10 unknown shows 12 dosis registradas followed by No se
                // reconocieron 10 and the first eight of them.
                lRes.Text = r.Encontradas.Count + " dosis registradas." +
                    (r.NoEncontradas.Count > 0 ? " No se reconocieron " + r.NoEncontradas.Count + ": " + string.Join(", ", r.NoEncontradas.Take(8)) : "");
                // The dialog stays open after a successful batch so the result text can be read.
                // The flag makes the dialog return OK on close, telling the caller that something was saved.
                guardado = true;
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo registrar: " + ex.Message); }
        }
    }

    /// <summary>
    /// Creates a campaign when handed null and otherwise edits that row; anio and empresa only seed
    /// the fields of a new campaign, because an edit overwrites them with the stored values.
    /// </summary>
    public class FormCampana : Form
    {
        /// <summary>
        /// The row being edited, or null for a new campaign; Guardar looks it up again in the table
        /// by its key before writing.
        /// </summary>
        Registro r;
        TextBox tNom, tMeta, tPub, tObs; ComboBox cEmp, cVac, cDos, cEst;
        DateTimePicker dI, dF; TextBox tAnio;

        public FormCampana(Registro reg, int anio, string empresa)
        {
            r = reg;
            Tema.Form(this, reg == null ? "Planificar campaña de vacunación" : "Campaña de vacunación", 640, 430);
            Tema.Lbl(this, "Nombre:", 16, 18, 110);
            tNom = Tema.Txt(this, 130, 16, 490);
            Tema.Lbl(this, "Año:", 16, 56, 110);
            tAnio = Tema.Txt(this, 130, 54, 70);
            tAnio.Text = anio.ToString();
            Tema.Lbl(this, "Empresa:", 220, 56, 70);
            // TODAS means every company and is stored as an empty EMPRESA; the other entries are
            // the first column of each catalog company, with blanks skipped.
            cEmp = Tema.Combo(this, 294, 54, 326, new object[] { "TODAS" }
                .Concat(Cat.Empresas.Select(x => (object)Cat.G(x, 0)).Where(x => x.ToString() != "")));
            Tema.Lbl(this, "Vacuna:", 16, 94, 110);
            cVac = Tema.Combo(this, 130, 92, 260, Inmunizaciones.Vacunas, false);
            Tema.Lbl(this, "Dosis:", 404, 94, 60);
            cDos = Tema.Combo(this, 464, 92, 156, Inmunizaciones.NumDosis, false);
            Tema.Lbl(this, "Desde:", 16, 132, 110);
            dI = new DateTimePicker { Left = 130, Top = 130, Width = 130, Format = DateTimePickerFormat.Short };
            Controls.Add(dI);
            Tema.Lbl(this, "Hasta:", 280, 132, 60);
            dF = new DateTimePicker { Left = 340, Top = 130, Width = 130, Format = DateTimePickerFormat.Short };
            Controls.Add(dF);
            Tema.Lbl(this, "Meta (dosis):", 16, 170, 110);
            tMeta = Tema.Txt(this, 130, 168, 80);
            // Fills the goal with the count of workers for the chosen company, using TODAS when
            // the combo text is empty.
            var bMeta = Tema.Btn(this, "= trabajadores activos", 220, 166, 180, default(Color?), 30);
            Tema.Lbl(this, "Estado:", 420, 170, 60);
            cEst = Tema.Combo(this, 480, 168, 140, new object[] { "PLANIFICADA", "EN CURSO", "CERRADA", "CANCELADA" });
            Tema.Lbl(this, "Público:", 16, 208, 110);
            tPub = Tema.Txt(this, 130, 206, 490);
            Tema.Lbl(this, "Observaciones:", 16, 244, 200);
            tObs = Tema.Txt(this, 16, 268, 604, true, 90);
            var bOk = Tema.Btn(this, "Guardar", 510, 376, 110, Tema.Verde);
            Tema.Btn(this, "Cancelar", 390, 376, 110).Click += (s, e) => Close();
            bOk.Click += (s, e) => Guardar();
            bMeta.Click += (s, e) => tMeta.Text = InformesGestion.Trabajadores(cEmp.Text == "" ? "TODAS" : cEmp.Text).ToString();
            if (reg != null)
            {
                // AÑO and META are read as numbers; a META of 0 or less is shown as an empty box.
                tNom.Text = reg["NOMBRE"]; tAnio.Text = ((int)reg.Num("AÑO")).ToString();
                Ui.Seleccionar(cEmp, reg["EMPRESA"] == "" ? "TODAS" : reg["EMPRESA"]);
                cVac.Text = reg["VACUNA"]; cDos.Text = reg["DOSIS"];
                // Dates are copied only when the row has one, so missing dates leave the pickers
                // on their defaults.
                if (Seg.HayFecha(reg.Fecha("FECHA_INICIO"))) dI.Value = reg.Fecha("FECHA_INICIO");
                if (Seg.HayFecha(reg.Fecha("FECHA_FIN"))) dF.Value = reg.Fecha("FECHA_FIN");
                tMeta.Text = reg.Num("META") > 0 ? reg.Num("META").ToString("0") : "";
                Ui.Seleccionar(cEst, reg["ESTADO"]);
                tPub.Text = reg["PUBLICO"]; tObs.Text = reg["OBSERVACIONES"];
            }
            else
            {
                // A new campaign starts as PLANIFICADA, ending 30 days from today, aimed at the
                // whole company.
                Ui.Seleccionar(cEmp, empresa ?? "TODAS");
                cEst.SelectedIndex = 0; dF.Value = DateTime.Today.AddDays(30); tPub.Text = "Toda la empresa";
            }
            // If neither the stored nor the given company matched an entry, TODAS is selected so
            // the combo never stays blank.
            if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;
        }

        void Guardar()
        {
            int anio;
            // The year must parse and lie between 2000 and 2100 inclusive; the name and vaccine
            // are required, the dose is not, and the end date may equal the start but not come
            // before it.
            if (!int.TryParse(tAnio.Text.Trim(), out anio) || anio < 2000 || anio > 2100) { Tema.Error(this, "Escriba un año válido."); return; }
            if (tNom.Text.Trim() == "" || cVac.Text.Trim() == "") { Tema.Error(this, "Escriba el nombre de la campaña y la vacuna."); return; }
            if (dF.Value.Date < dI.Value.Date) { Tema.Error(this, "«Hasta» no puede ser anterior a «Desde»."); return; }
            try
            {
                Inmunizaciones.Sincronizar();
                Registro h;
                // An edit writes over a copy of the current table row with the same key, which is
                // read after Sincronizar, and falls back to a copy of the row handed in; a new
                // campaign gets a fresh CAMP- key.
                Registro c = r != null ? (Inmunizaciones.TC.Filas.TryGetValue(r.Clave, out h) ? h.Copia() : r.Copia())
                                       : Inmunizaciones.TC.Nuevo(Farmacia.NuevaClave("CAMP-"));
                c.Set("AÑO", (double)anio);
                c.Set("EMPRESA", cEmp.Text == "TODAS" ? "" : cEmp.Text);
                c.Set("VACUNA", cVac.Text.Trim().ToUpperInvariant());
                c.Set("DOSIS", cDos.Text.Trim().ToUpperInvariant());
                c.Set("NOMBRE", tNom.Text.Trim());
                c.Set("FECHA_INICIO", dI.Value.Date); c.Set("FECHA_FIN", dF.Value.Date);
                // An empty goal is stored as null, not as 0.
                c.Set("META", tMeta.Text.Trim() == "" ? (object)null : Tema.Num(tMeta));
                c.Set("PUBLICO", tPub.Text.Trim()); c.Set("ESTADO", cEst.Text);
                c.Set("OBSERVACIONES", tObs.Text.Trim());
                Db.Guardar(c, false);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }
}
