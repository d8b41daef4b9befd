/*
 * Shows MDT indicators for a chosen year, company (or "TODAS") and surveillance format, taking its
 * results from IndicadoresMdt.Calcular. Calcular rebuilds the grid from those results, adding a
 * bold header row for each form and keeping each result in its row's Tag. The shared res list is
 * replaced on each run and is what the PDF, CSV and clipboard actions read. Selecting a row fills
 * the footer with the formula, detail and missing items, and double-click or "Valor manual" opens
 * an editor. Every record or parameter dialog opened from the two menus is followed by a
 * recalculation. On Shown, preparation and seeding run before the first calculation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormIndicadoresMdt : Form
    {
        ComboBox cAnio, cEmp, cForm;
        DataGridView g;
        ListBox lFal;
        Label lDet;
        Label lbl;
        /// <summary>
        /// Starts empty so the export and copy buttons do nothing until a calculation has produced
        /// results.
        /// </summary>
        List<IndicadoresMdt.Res> res = new List<IndicadoresMdt.Res>();

        public FormIndicadoresMdt(int anio, string empresa)
        {
            Ui.Ventana(this, "Indicadores del Ministerio del Trabajo", 1300, 780);
            WindowState = FormWindowState.Maximized;

            FlowLayoutPanel barra = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                BackColor = Color.White,
                Padding = new Padding(6, 6, 6, 4)
            };
            Func<string, Label> lb = t => new Label
            {
                Text = t,
                AutoSize = true,
                Margin = new Padding(6, 10, 2, 2)
            };
            Func<int, ComboBox> cb = w => new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = w,
                Margin = new Padding(2, 7, 8, 2)
            };
            cAnio = cb(70);
            // Years run from the current year down to 2020, newest first.
            for (int k = DateTime.Today.Year; k >= 2020; k--) cAnio.Items.Add(k.ToString());
            Ui.Seleccionar(cAnio, anio.ToString());
            cEmp = cb(230);
            // Entries whose value is empty are left out; "TODAS" is appended after the companies
            // as the aggregate choice.
            foreach (string e in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != ""))
                cEmp.Items.Add(e);
            cEmp.Items.Add("TODAS");
            // A null or "TODAS" company selects the aggregate entry.
            Ui.Seleccionar(cEmp, empresa != null && empresa != "TODAS" ? empresa : "TODAS");
            // If no item ended up selected, the first company is used, so Calcular's SelectedItem
            // guard does not block the first run.
            if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;
            cForm = cb(250);
            // Index 0 lets FormVig choose the format from the year; indexes 1 and 2 force a
            // format.
            cForm.Items.AddRange(new object[]
            {
                "Vigilancia según el año",
                "Vigilancia formato 2022 (12)",
                "Vigilancia formato nuevo (8)"
            });
            cForm.SelectedIndex = 0;
            Button bCalc = Tema.Btn(this, "Calcular", 0, 0, 90, Tema.Azul, 32);
            Button bPDF = Tema.Btn(this, "PDF", 0, 0, 60, Tema.Verde, 32);
            Button bCsv = Tema.Btn(this, "Excel (CSV)", 0, 0, 100);
            Button bCopy = Tema.Btn(this, "Copiar", 0, 0, 70);
            Button bMan = Tema.Btn(this, "Valor manual...", 0, 0, 130);
            Button bNone = Tema.Btn(this, "Quitar manual", 0, 0, 120);
            Button bReg = Tema.Btn(this, "Registros ▾", 0, 0, 110, Tema.Verde, 32);
            Button bCfg = Tema.Btn(this, "Parámetros ▾", 0, 0, 120);
            barra.Controls.AddRange(new Control[]
            {
                lb("Gestión:"), cAnio, lb("Empresa:"), cEmp, cForm,
                bCalc, bPDF, bCsv, bCopy, bMan, bNone, bReg, bCfg
            });
            foreach (Button p in new[] { bCalc, bPDF, bCsv, bCopy, bMan, bNone, bReg, bCfg })
                p.Margin = new Padding(3, 4, 3, 4);

            // Column indexes used below: 5 is the percentage, 6 the source and 8 the missing-item
            // count.
            g = Ui.Grilla(new[]
            {
                "Código|6", "N.º|3", "Actividad|38", "Numerador|8",
                "Denominador|9", "%|6", "Fuente|10", "Calculado CALNEVEX|10", "Falta|5"
            }, false);
            g.Columns[2].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;

            Panel pie = new Panel { Dock = DockStyle.Bottom, Height = 230, BackColor = Color.White, Padding = new Padding(8) };
            lDet = new Label
            {
                Dock = DockStyle.Top,
                Height = 92,
                Font = Tema.Normal,
                ForeColor = Tema.Azul
            };
            Label cab = new Label
            {
                Dock = DockStyle.Top,
                Height = 20,
                Text = "Qué falta para que el indicador salga completo (doble clic en una fila de la tabla para escribir el valor a mano):",
                Font = Tema.Negrita
            };
            lFal = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = Tema.Sub,
                HorizontalScrollbar = true,
                IntegralHeight = false
            };
            // Controls added later are docked first, so lDet sits at the top, the caption under it
            // and the list fills the rest; changing the order of these Add calls reorders the
            // footer.
            pie.Controls.Add(lFal);
            pie.Controls.Add(cab);
            pie.Controls.Add(lDet);
            lbl = Ui.Estado();

            // The grid is added first so that it fills whatever space the later-docked header,
            // toolbar, status label and footer leave; the splitter lets the user resize the
            // footer.
            Controls.Add(g);
            Controls.Add(new Splitter { Dock = DockStyle.Bottom, Height = 4 });
            Controls.Add(pie);
            Controls.Add(lbl);
            Controls.Add(barra);
            Controls.Add(Ui.Cabecera(this, "Indicadores del MDT: vigilancia de la salud, programa de drogas y programa psicosocial (copie los valores al portal)"));

            // Also fires while Calcular clears and adds rows, which is why Calcular calls Detalle
            // again once the grid is complete.
            g.CurrentCellChanged += (s, e) => Detalle();
            g.CellDoubleClick += (s, e) => Manual();
            g.CellFormatting += (s, e) =>
            {
                // Skips column headers and the form header rows, which carry no Res in their Tag.
                if (e.RowIndex < 0) return;
                IndicadoresMdt.Res r = g.Rows[e.RowIndex].Tag as IndicadoresMdt.Res;
                if (r == null) return;
                if (e.ColumnIndex == 6)
                    e.CellStyle.ForeColor = r.Fuente == "SIN DATOS" ? Tema.Rojo : r.Fuente == "CALNEVEX" ? Tema.Verde : Tema.Azul;
                // A percentage below 80 turns red only when the denominator is positive and the
                // indicator is not VS-5, not VSN-5*, not VS items 6 to 10 and not VSN item 5 or
                // above. For example, 75 % on VS-3 with denominator 40 is red, but the same value
                // on VS-7 is not.
                if (e.ColumnIndex == 5 && r.Den > 0 && r.Pct < 80 && r.D.Codigo != "VS-5" && !r.D.Codigo.StartsWith("VSN-5")
                    && !(r.D.Form == "VS" && r.D.N >= 6 && r.D.N <= 10) && !(r.D.Form == "VSN" && r.D.N >= 5))
                    e.CellStyle.ForeColor = Tema.Rojo;
                if (e.ColumnIndex == 8 && r.Faltan.Count > 0)
                    e.CellStyle.ForeColor = Tema.Rojo;
            };
            bCalc.Click += (s, e) => Calcular();
            // These handlers are attached after the initial selections, so building the form
            // triggers no calculation; later changes to year, company or format recalculate at
            // once.
            cAnio.SelectedIndexChanged += (s, e) => Calcular();
            cEmp.SelectedIndexChanged += (s, e) => Calcular();
            cForm.SelectedIndexChanged += (s, e) => Calcular();
            bPDF.Click += (s, e) =>
            {
                if (res.Count == 0) return;
                // Asked before the try, so declining detail still produces the table-only PDF.
                bool det = Tema.Pregunta(this, "¿Incluir en el PDF el detalle de cómo se calculó cada indicador y qué falta?\n\nSí = con detalle (para revisión interna) · No = solo la tabla (para archivar con el reporte).");
                try
                {
                    // The wait cursor is reset on both the success and the error path.
                    Cursor = Cursors.WaitCursor;
                    string f = IndicadoresMdt.InformePdf(Anio(), cEmp.Text, res, det);
                    Cursor = Cursors.Default;
                    Ui.Abrir(f);
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    Tema.Error(this, "No se pudo generar el PDF: " + ex.Message);
                }
            };
            bCsv.Click += (s, e) =>
            {
                if (res.Count == 0) return;
                try { Ui.Abrir(IndicadoresMdt.ExportarCsv(Anio(), cEmp.Text, res)); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bCopy.Click += (s, e) =>
            {
                if (res.Count == 0) return;
                System.Text.StringBuilder t = new System.Text.StringBuilder();
                // One line per indicator with tab separators, so pasting into a spreadsheet splits
                // the columns. Form header rows are not in res and are not copied.
                foreach (IndicadoresMdt.Res r in res)
                    t.AppendLine(r.D.Codigo + "\t" + IndicadoresMdt.Num(r.Num) + "\t" + IndicadoresMdt.Num(r.Den) + "\t" + IndicadoresMdt.PctTxt(r));
                try
                {
                    // A clipboard failure is swallowed, and the status label then keeps its
                    // previous text.
                    Clipboard.SetText(t.ToString());
                    lbl.Text = "Copiado: código, numerador, denominador y porcentaje de " + res.Count + " indicadores (separados por tabulador).";
                }
                catch { }
            };
            bMan.Click += (s, e) => Manual();
            bNone.Click += (s, e) =>
            {
                IndicadoresMdt.Res r = Sel();
                // Only manual or historical values can be removed; a CALNEVEX-calculated or empty
                // indicator has nothing stored to delete.
                if (r == null || (r.Fuente != "MANUAL" && r.Fuente != "HISTÓRICO REPORTADO")) return;
                if (!Tema.Pregunta(this, "¿Quitar el valor " + (r.Fuente == "MANUAL" ? "manual" : "histórico") + " de " + r.D.Codigo + " (" + Anio() + ")?\n\nQuedará el que calcula CALNEVEX.")) return;
                // After the stored value is deleted, recalculating makes the grid show the value
                // computed from the records.
                try { IndicadoresMdt.QuitarHist(cEmp.Text, Anio(), r.D.Codigo); Calcular(); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };

            // registros que alimentan los indicadores
            ContextMenuStrip mReg = new ContextMenuStrip();
            // Each entry opens a modal dialog for source records and recalculates once it closes,
            // because those records feed the indicators.
            mReg.Items.Add("Inmunizaciones (dosis y campañas)", null, (s, e) =>
            {
                using (FormInmunizaciones f = new FormInmunizaciones(Anio(), cEmp.Text)) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add("Cuestionario psicosocial del MDT: importar Excel, resultados y evolución", null, (s, e) =>
            {
                using (FormPsicosocial f = new FormPsicosocial(Anio(), cEmp.Text)) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add("Diagnóstico de consumo: importar Excel, resultados y cruce con pruebas", null, (s, e) =>
            {
                using (FormDiagnosticoConsumo f = new FormDiagnosticoConsumo(Anio(), cEmp.Text)) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add("Modo encuesta: cuestionario psicosocial (anónimo)", null, (s, e) =>
            {
                // "TODAS" is passed as null, so the survey is not bound to one company.
                EncuestasMdt.AbrirPsicosocial(this, cEmp.Text == "TODAS" ? null : cEmp.Text, null);
                Calcular();
            });
            mReg.Items.Add("Modo encuesta: diagnóstico de consumo", null, (s, e) =>
            {
                EncuestasMdt.AbrirConsumo(this, null);
                Calcular();
            });
            mReg.Items.Add("Otros tamizajes por trabajador o agregados (AUDIT, ASSIST, otros instrumentos)", null, (s, e) =>
            {
                using (FormTamizajes f = new FormTamizajes("CONSUMO", Anio(), cEmp.Text)) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add("Casos de consumo: tratamiento y reinserción", null, (s, e) =>
            {
                using (FormTratamientos f = new FormTratamientos(cEmp.Text)) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add(new ToolStripSeparator());
            mReg.Items.Add("Vincular actividades del plan anual a los indicadores", null, (s, e) =>
            {
                using (FormVincularPat f = new FormVincularPat(Anio(), cEmp.Text)) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add("Cobertura del plan anual por punto del MDT", null, (s, e) =>
            {
                using (FormCoberturaMdt f = new FormCoberturaMdt(Anio(), cEmp.Text)) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add("Plan anual (asistencia por cédula en cada actividad)", null, (s, e) =>
            {
                using (FormPat f = new FormPat()) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add("Grupo de atención prioritaria", null, (s, e) =>
            {
                using (FormPrioritario f = new FormPrioritario()) f.ShowDialog(this);
                Calcular();
            });
            mReg.Items.Add("Pruebas de drogas y alcohol", null, (s, e) =>
            {
                using (FormPruebas f = new FormPruebas()) f.ShowDialog(this);
                Calcular();
            });
            bReg.Click += (s, e) => mReg.Show(bReg, new Point(0, bReg.Height));

            // parámetros que usan los indicadores
            ContextMenuStrip mCfg = new ContextMenuStrip();
            mCfg.Items.Add("Valores históricos e ingresados a mano...", null, (s, e) =>
            {
                using (FormHistoricosMdt f = new FormHistoricosMdt(cEmp.Text)) f.ShowDialog(this);
                Calcular();
            });
            mCfg.Items.Add("Requisitos MDT (catálogo de puntos por versión)...", null, (s, e) =>
            {
                using (FormRequisitosMdt f = new FormRequisitosMdt()) f.ShowDialog(this);
                Calcular();
            });
            // Per-year, per-company parameters go through Parametro and are stored as historical
            // records. The prompt shows the general value, obtained by calling DiasLaborales with
            // year 0 and an empty company.
            mCfg.Items.Add("Días laborales de este año y empresa...", null, (s, e) =>
                Parametro("DIAS_LABORALES", "Días laborales del " + Anio() + " (" + cEmp.Text + "). Vacío = el valor general ("
                + IndicadoresMdt.DiasLaborales(0, "") + "):"));
            // The prompt shows the payroll headcount, which applies when the field is left empty.
            mCfg.Items.Add("Total de trabajadores de este año y empresa...", null, (s, e) =>
                Parametro("TRABAJADORES", "Total de trabajadores del " + Anio() + " (" + cEmp.Text + "). Vacío = se calcula de la nómina ("
                + IndicadoresMdt.Plantilla(Anio(), cEmp.Text).Count + "):"));
            // These entries go through Config and store settings that are not tied to a company or
            // year; the third argument is offered when nothing is stored yet.
            mCfg.Items.Add("Días laborales por defecto (todas las empresas)...", null, (s, e) =>
                Config("MDT_DIAS_LABORALES", "Días laborales del año por defecto (el MDT usó 220 en 2022: 80300 = 220 x 365):", "220"));
            mCfg.Items.Add("Reintegro: días de reposo que exigen ficha...", null, (s, e) =>
                Config("MDT_REINTEGRO_DIAS", "Un reposo de cuántos días o más cuenta como «baja» que exige la evaluación de reintegro:", "30"));
            mCfg.Items.Add("Formato nuevo de vigilancia desde el año...", null, (s, e) =>
                Config("MDT_FORMATO_VS_DESDE", "Año de gestión desde el que se usa el formulario nuevo de vigilancia (8 indicadores):", "2025"));
            mCfg.Items.Add("Inmunizaciones: contar por dosis o por campañas...", null, (s, e) =>
            {
                bool camp = Tema.Pregunta(this, "Indicador 12 de vigilancia (inmunizaciones):\n\nSí = campañas realizadas / campañas planificadas\nNo = dosis aplicadas / dosis planificadas (meta de las campañas)");
                try
                {
                    // Stores the mode text that selects how indicator 12 counts: campaigns or
                    // doses.
                    Db.GuardarConfig("MDT_VS12_MODO", camp ? "CAMPAÑAS" : "DOSIS");
                    Calcular();
                }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            });
            bCfg.Click += (s, e) => mCfg.Show(bCfg, new Point(0, bCfg.Height));
            Shown += (s, e) =>
            {
                try
                {
                    // Preparation and seeding run once per opening, before the first calculation.
                    // If they fail, the error is shown and Calcular still runs.
                    IndicadoresMdt.Preparar();
                    IndicadoresMdt.SembrarHistoricos();
                    RegistrosMdt.CasosDesdePruebas();
                }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
                Calcular();
            };
        }

        /// <summary>
        /// Falls back to the current year when the combo text is not a number.
        /// </summary>
        int Anio()
        {
            int n;
            return int.TryParse(cAnio.Text, out n) ? n : DateTime.Today.Year;
        }

        /// <summary>
        /// Header rows have no Res in their Tag, so selecting one yields null, which clears the
        /// detail and makes the manual actions do nothing.
        /// </summary>
        IndicadoresMdt.Res Sel()
        {
            return g.CurrentRow != null ? g.CurrentRow.Tag as IndicadoresMdt.Res : null;
        }

        string FormVig()
        {
            // For example, index 1 gives "VS", index 2 gives "VSN", and index 0 asks
            // IndicadoresMdt.FormVigilancia for the year's format.
            return cForm.SelectedIndex == 1 ? "VS" : cForm.SelectedIndex == 2 ? "VSN" : IndicadoresMdt.FormVigilancia(Anio());
        }

        public void Calcular()
        {
            // Returns quietly until both a year and a company are selected.
            if (cEmp.SelectedItem == null || cAnio.SelectedItem == null) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // The selected code is saved before the rows are cleared, so the same indicator
                // can be reselected after the rebuild.
                string mantenerCod = Sel() != null ? Sel().D.Codigo : null;
                res = IndicadoresMdt.Calcular(Anio(), cEmp.Text, FormVig(), true);
                g.Rows.Clear();
                // A header row is inserted each time a result's form differs from the previous
                // one, so a form gets a single header only when its results arrive consecutively.
                string gr = "";
                foreach (IndicadoresMdt.Res r in res)
                {
                    if (r.D.Form != gr)
                    {
                        gr = r.D.Form;
                        int gi = g.Rows.Add("", "", IndicadoresMdt.NombreForm(gr).ToUpperInvariant(), "", "", "", "", "", "");
                        g.Rows[gi].DefaultCellStyle.BackColor = Tema.Celeste;
                        g.Rows[gi].DefaultCellStyle.Font = Tema.Negrita;
                    }
                    // Indicators with no data show empty numbers and percentage instead of zeros.
                    bool hay = r.Fuente != "SIN DATOS";
                    int i = g.Rows.Add(r.D.Codigo, r.D.N, r.D.Actividad,
                        hay ? IndicadoresMdt.Num(r.Num) : "", hay ? IndicadoresMdt.Num(r.Den) : "",
                        hay ? IndicadoresMdt.PctTxt(r) : "",
                        r.Fuente == "CALNEVEX" ? "Calculado CALNEVEX" : r.Fuente == "HISTÓRICO REPORTADO" ? "Histórico reportado" : r.Fuente == "MANUAL" ? "Manual" : "Sin datos",
                        r.Calculado ? IndicadoresMdt.Num(r.CalcNum) + " / " + IndicadoresMdt.Num(r.CalcDen) : "—",
                        r.Faltan.Count > 0 ? r.Faltan.Count.ToString() : "");
                    g.Rows[i].Tag = r;
                    if (r.D.Codigo == mantenerCod) g.CurrentCell = g.Rows[i].Cells[2];
                }
                // When the previous code was not found, the cursor moves to row 1, which is
                // normally the first indicator under the initial form header.
                if (Sel() == null && g.Rows.Count > 1) g.CurrentCell = g.Rows[1].Cells[2];
                int sin = res.Count(r => r.Fuente == "SIN DATOS"), con = res.Count(r => r.Fuente == "CALNEVEX");
                lbl.ForeColor = Tema.Gris;
                lbl.Text = res.Count + " indicadores · " + con + " calculados por CALNEVEX · "
                    + res.Count(r => r.Fuente == "MANUAL") + " manuales · "
                    + res.Count(r => r.Fuente == "HISTÓRICO REPORTADO") + " históricos · " + sin + " sin datos · trabajadores " + Anio() + ": "
                    + IndicadoresMdt.TotalTrabajadores(Anio(), cEmp.Text) + " · días laborales: "
                    + IndicadoresMdt.DiasLaborales(Anio(), cEmp.Text);
                // Refreshes the footer for whichever row ended up selected.
                Detalle();
            }
            catch (Exception ex)
            {
                // Failures show in red in the status label instead of a dialog, because this
                // method also runs on every combo change.
                lbl.ForeColor = Tema.Rojo;
                lbl.Text = "No se pudieron calcular los indicadores: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        void Detalle()
        {
            IndicadoresMdt.Res r = Sel();
            lFal.Items.Clear();
            // With nothing or a header row selected, both the detail label and the missing list
            // stay empty.
            if (r == null) { lDet.Text = ""; return; }
            // First line is code and formula, then the computed detail or a prompt to enter the
            // value by hand. For manual or historical sources it states which value is reported,
            // followed by its note if there is one.
            lDet.Text = r.D.Codigo + " · " + r.D.Formula + "\n"
                + (r.Detalle != "" ? r.Detalle : "Este indicador no se calcula solo: escriba el valor con «Valor manual».")
                + (r.Fuente == "MANUAL" || r.Fuente == "HISTÓRICO REPORTADO"
                    ? "\nSe informa el valor " + (r.Fuente == "MANUAL" ? "manual" : "histórico reportado") + (r.Nota != "" ? ": " + r.Nota : "")
                    : (r.Nota != "" ? "\n" + r.Nota : ""));
            foreach (string f in r.Faltan) lFal.Items.Add(f);
            // An empty missing list means either no data at all or a result complete from records,
            // and one placeholder line tells which.
            if (r.Faltan.Count == 0)
                lFal.Items.Add(r.Fuente == "SIN DATOS" ? "(sin datos)" : "Nada: el indicador está completo con los registros de CALNEVEX.");
        }

        void Manual()
        {
            IndicadoresMdt.Res r = Sel();
            if (r == null) return;
            // Recalculates only when the editor closes with OK, so cancelling leaves the grid as
            // it was.
            using (FormValorMdt f = new FormValorMdt(r, Anio(), cEmp.Text))
                if (f.ShowDialog(this) == DialogResult.OK) Calcular();
        }

        void Parametro(string codigo, string msg)
        {
            // The prompt is prefilled with the stored numerator formatted without decimals, or
            // left empty when nothing is stored.
            Registro h = IndicadoresMdt.Hist(cEmp.Text, Anio(), codigo);
            string valor = FormTexto.Pedir(this, "Parámetro", msg, h != null ? h.Num("NUMERADOR").ToString("0") : "");
            // Null means the user cancelled the prompt.
            if (valor == null) return;
            double n;
            try
            {
                // A blank entry deletes the stored parameter, so the general or computed value
                // applies again.
                if (valor.Trim() == "") { IndicadoresMdt.QuitarHist(cEmp.Text, Anio(), codigo); }
                else
                {
                    // A comma is accepted as the decimal separator: "7,5" becomes "7.5" and parses
                    // as 7.5. Zero, negatives and text are rejected.
                    if (!double.TryParse(valor.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) || n <= 0)
                    { Tema.Error(this, "Escriba un número mayor que 0."); return; }
                    // The parameter is kept as a historical record with the value as numerator,
                    // denominator 0 and source "PARÁMETRO".
                    IndicadoresMdt.GuardarHist(cEmp.Text, Anio(), codigo, n, 0, "PARÁMETRO", "", "");
                }
                Calcular();
            }
            catch (Exception ex) { Tema.Error(this, ex.Message); }
        }

        void Config(string clave, string msg, string defecto)
        {
            string actual = "";
            // If reading fails, actual stays empty and the prompt offers the default instead.
            try { actual = Db.LeerConfig(clave); } catch { }
            string valor = FormTexto.Pedir(this, "Parámetro", msg, actual != "" ? actual : defecto);
            if (valor == null) return;
            double n;
            if (!double.TryParse(valor.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) || n <= 0)
            { Tema.Error(this, "Escriba un número mayor que 0."); return; }
            // Saved in invariant culture, so 220 is stored as "220" and 7.5 as "7.5", whatever the
            // machine's locale.
            try { Db.GuardarConfig(clave, n.ToString(System.Globalization.CultureInfo.InvariantCulture)); Calcular(); }
            catch (Exception ex) { Tema.Error(this, ex.Message); }
        }
    }
}
