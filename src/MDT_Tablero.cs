/*
 * Three Windows Forms dialogs edit MDT indicator data by company and year. FormHistoricosMdt lists
 * the IndicadoresMdt.TH rows for the chosen company and deletes or exports them. Its Agregar opens
 * FormValorMdt, which saves one numerator/denominator pair through IndicadoresMdt.GuardarHist
 * after synchronizing IndicadoresHistoricos. FormVincularPat lists the plan activities of one year
 * and lets the user pick indicator codes for each. It writes back only the activities whose code
 * list changed. Both grids keep each row's Registro in Tag, and deleting or saving reads the
 * record from there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Valor manual de un indicador, escrito a mano. Se guarda en la tabla
    // IndicadoresHistoricos con la fuente MANUAL o HISTÓRICO REPORTADO, para
    // que quede claro que es un número tecleado y no calculado.
    public class FormValorMdt : Form
    {
        /// <summary>
        /// r supplies the definition (r.D) and any computed numerator and denominator. anio,
        /// empresa and r.D.Codigo identify the stored row that is read and written.
        /// </summary>
        public FormValorMdt(IndicadoresMdt.Res r, int anio, string empresa)
        {
            Tema.Form(this, "Valor manual " + r.D.Codigo + " (" + anio + ")", 620, 330);
            Label cabecera = Tema.Lbl(this, r.D.N + ". " + r.D.Actividad, 16, 10, 590);
            cabecera.Height = 54;
            cabecera.Font = Tema.Negrita;
            Label formula = Tema.Lbl(this, r.D.Formula, 16, 64, 590);
            formula.Height = 36;
            formula.ForeColor = Tema.Gris;

            Tema.Lbl(this, "Numerador:", 16, 110, 100, true);
            TextBox tN = Tema.Txt(this, 120, 108, 100, false, 24);
            Tema.Lbl(this, "Denominador:", 240, 110, 100, true);
            TextBox tD = Tema.Txt(this, 344, 108, 100, false, 24);
            Label lP = Tema.Lbl(this, "", 460, 110, 140, true);
            lP.ForeColor = Tema.Azul;

            CheckBox chk = new CheckBox();
            chk.Text = "Es el valor oficial ya reportado en el portal del MDT (histórico)";
            chk.Left = 16; chk.Top = 146; chk.Width = 590;
            Controls.Add(chk);

            Tema.Lbl(this, "Documento / trámite y observaciones:", 16, 176, 400, true);
            TextBox tO = Tema.Txt(this, 16, 200, 588, true, 60);

            Label calc = Tema.Lbl(this, r.Calculado
                ? "CALNEVEX calcula: " + IndicadoresMdt.Num(r.CalcNum) + " / " + IndicadoresMdt.Num(r.CalcDen)
                : "CALNEVEX no tiene datos para calcularlo.", 16, 270, 360);
            calc.ForeColor = Tema.Gris;

            Button bG = Tema.Btn(this, "Guardar", 494, 280, 110, Tema.Verde, 34);
            Button bC = Tema.Btn(this, "Cancelar", 374, 280, 110, null, 34);

            // Accepts a comma or a dot as the decimal mark and parses with the invariant culture,
            // so "3,5" becomes 3.5. Any text that does not parse gives -1, so it fails the same n
            // >= 0 test as a typed negative number.
            Func<TextBox, double> V = delegate(TextBox t)
            {
                double v;
                return double.TryParse(t.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v) ? v : -1;
            };
            // Live preview of the percentage. For example, n = 3 and d = 4 shows "75.00 %". It
            // stays blank when either box is invalid or the denominator is 0.
            EventHandler ch = delegate
            {
                double n = V(tN);
                double d = V(tD);
                lP.Text = (n >= 0 && d > 0)
                    ? (100.0 * n / d).ToString("0.00") + " %"
                    : "";
            };
            // These handlers are attached before the boxes are prefilled below. Setting Text there
            // raises TextChanged, so the preview already shows when the dialog opens.
            tN.TextChanged += ch;
            tD.TextChanged += ch;

            // A stored value takes precedence over the computed one. The checkbox is set again
            // from the stored FUENTE, so reopening a reported value keeps its source.
            Registro previo = IndicadoresMdt.Hist(empresa, anio, r.D.Codigo);
            if (previo != null)
            {
                tN.Text = IndicadoresMdt.Num(previo.Num("NUMERADOR"));
                tD.Text = IndicadoresMdt.Num(previo.Num("DENOMINADOR"));
                chk.Checked = (previo["FUENTE"] == "HISTÓRICO REPORTADO");
                // DOCUMENTO and OBSERVACIONES are merged into one box. On save the whole box goes
                // in as the observations, and the document argument is passed empty.
                tO.Text = (previo["DOCUMENTO"] + " " + previo["OBSERVACIONES"]).Trim();
            }
            else if (r.Calculado)
            {
                tN.Text = IndicadoresMdt.Num(r.CalcNum);
                tD.Text = IndicadoresMdt.Num(r.CalcDen);
            }
            bC.Click += delegate { Close(); };
            bG.Click += delegate
            {
                double n = V(tN);
                double d = V(tD);
                // A numerator of 0 is allowed. A denominator of 0, a negative value or unparseable
                // text blocks the save and leaves the dialog open.
                if (n < 0 || d <= 0)
                {
                    Tema.Error(this, "Escriba el numerador (0 o más) y el denominador (mayor que 0; el portal no acepta 0, se usó 0,10).");
                    return;
                }
                try
                {
                    // The table is synchronized just before the write. A failure in either call
                    // falls into the catch and keeps the dialog open with the entered values.
                    Db.Sincronizar(new string[] { "IndicadoresHistoricos" });
                    IndicadoresMdt.GuardarHist(empresa, anio, r.D.Codigo, n, d,
                        chk.Checked ? "HISTÓRICO REPORTADO" : "MANUAL",
                        "", tO.Text.Trim());
                    // The caller repaints its grid only when this dialog returns OK.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex)
                {
                    Tema.Error(this, "No se pudo guardar: " + ex.Message);
                }
            };
        }
    }

    // Vincula cada actividad del PAT a los indicadores del MDT a los que
    // sustenta. Para las actividades sin vínculo se muestra una sugerencia:
    // el usuario la acepta o la corrige.
    public class FormVincularPat : Form
    {
        /// <summary>
        /// The grid's column order is relied on by index. Column 5 holds the chosen codes as a
        /// comma-joined list, and column 6 holds the suggestion.
        /// </summary>
        private DataGridView g;
        private readonly int anio;
        private readonly string empresa;

        public FormVincularPat(int anio, string empresa)
        {
            this.anio = anio;
            this.empresa = empresa;
            Ui.Ventana(this, "Vincular actividades del plan anual a los indicadores del MDT",
                1200, 700);

            FlowLayoutPanel barra = new FlowLayoutPanel();
            barra.Dock = DockStyle.Top;
            barra.AutoSize = true;
            barra.BackColor = Color.White;
            barra.Padding = new Padding(6, 6, 6, 4);
            Button bSug = Tema.Btn(this, "Aceptar sugerencias", 0, 0, 170, Tema.Azul, 32);
            Button bG = Tema.Btn(this, "Guardar", 0, 0, 100, Tema.Verde, 32);
            Label lp = new Label();
            lp.AutoSize = true;
            lp.Margin = new Padding(10, 10, 2, 2);
            lp.ForeColor = Tema.Gris;
            lp.Text = "Plan " + anio + (empresa != "TODAS" ? " de " + empresa : "") +
                ". Elija el indicador de cada actividad; «sugerido» = propuesta por el programa y el tema.";
            barra.Controls.AddRange(new Control[] { bSug, bG, lp });
            bSug.Margin = bG.Margin = new Padding(3, 4, 3, 4);

            g = Ui.Grilla(new string[] { "ID|6", "Programa|16", "Tipo|11",
                "Actividad o tema|30", "Estado|8", "Puntos MDT (doble clic para elegir)|22",
                "Sugerido|7" }, false);
            Controls.Add(g);
            Controls.Add(barra);
            Controls.Add(Ui.Cabecera(this, "Cada actividad puede sustentar uno o varios puntos del MDT: realizadas sobre planificadas, o asistentes únicos sobre el total"));

            // Clicks on the header row (index -1) are ignored. The picker starts from the cell's
            // current codes, and its Valor replaces the cell only on OK.
            g.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0) return;
                DataGridViewRow r = g.Rows[e.RowIndex];
                using (FormPuntosMdt f = new FormPuntosMdt(Convert.ToString(r.Cells[5].Value), anio))
                    if (f.ShowDialog(this) == DialogResult.OK)
                        r.Cells[5].Value = f.Valor;
            };
            // Copies a suggestion only into rows that have no codes yet, leaving existing choices
            // untouched. Nothing is stored until Guardar runs.
            bSug.Click += delegate
            {
                foreach (DataGridViewRow r in g.Rows)
                {
                    string sug = Convert.ToString(r.Cells[6].Value);
                    if (Convert.ToString(r.Cells[5].Value) == "" && sug != "")
                        r.Cells[5].Value = sug;
                }
            };
            bG.Click += delegate { Guardar(); };
            // Loading waits until the form is shown. Pintar is also called again after each
            // successful save.
            Shown += delegate { Pintar(); };
        }

        /// <summary>
        /// Errors from syncing the plan or seeding the requirements are swallowed, so the grid
        /// still draws from whatever is already loaded.
        /// </summary>
        private void Pintar()
        {
            try { Pat.Sincronizar(); } catch { }
            g.Rows.Clear();
            try { RequisitosMdt.Sembrar(); } catch { }
            // Keeps the activities of the chosen year, or of every company when empresa is
            // "TODAS". Rows are sorted by program and then by ID_TAREA as text, so "10" sorts
            // before "9".
            foreach (Registro a in Pat.Actividades
                .Where(delegate(Registro x) { return (int)x.Num("AÑO") == anio && (empresa == "TODAS" || Txt.MismaEmpresa(x["EMPRESA"], empresa)); })
                .OrderBy(delegate(Registro x) { return x["PROGRAMA"]; })
                .ThenBy(delegate(Registro x) { return x["ID_TAREA"]; }))
            {
                string cods = string.Join(",", RequisitosMdt.Codigos(a["INDICADOR_MDT"]).ToArray());
                // A suggestion is computed only for activities that have no linked codes.
                string sug = cods == "" ? IndicadoresMdt.Sugerir(a) : "";
                int i = g.Rows.Add(a["ID_TAREA"], a["PROGRAMA"], a["TIPO_ACTIVIDAD"],
                    a["ACTIVIDAD"], Pat.EstadoVisible(a), cods, sug);
                // Guardar reads this record back to compare the stored codes with the edited cell.
                g.Rows[i].Tag = a;
                if (sug != "")
                {
                    // The tooltip shows the requirement text in force for the year, or the bare
                    // code when no requirement is found.
                    Registro req = RequisitosMdt.Vigente(sug, anio);
                    g.Rows[i].Cells[6].ToolTipText = req != null ? req["TEXTO"] : sug;
                    g.Rows[i].Cells[6].Style.ForeColor = Tema.Azul;
                }
            }
        }

        private void Guardar()
        {
            // Commits a cell that is still being edited, so its typed value is read below.
            g.EndEdit();
            List<Registro> cambios = new List<Registro>();
            foreach (DataGridViewRow r in g.Rows)
            {
                Registro rg = r.Tag as Registro;
                if (rg == null) continue;
                string cods = string.Join(",",
                    RequisitosMdt.Codigos(Convert.ToString(r.Cells[5].Value)).ToArray());
                // Both the cell and the stored field pass through RequisitosMdt.Codigos and the
                // same join. A row counts as changed only when the two resulting lists differ.
                if (cods != string.Join(",", RequisitosMdt.Codigos(rg["INDICADOR_MDT"]).ToArray()))
                {
                    Registro c; 
                    // Starts from the record currently held in Pat.TA under this key, falling back
                    // to the row's own record. Either way the change is made on a copy.
                    c = Pat.TA.Filas.TryGetValue(rg.Clave, out c) ? c.Copia() : rg.Copia();
                    c.Set("INDICADOR_MDT", cods);
                    // The annotation records the new list, or "(ninguno)" when every code was
                    // removed.
                    Pat.Anotar(c, "Indicador MDT: " + (cods == "" ? "(ninguno)" : cods));
                    cambios.Add(c);
                }
            }
            if (cambios.Count == 0)
            {
                Tema.Info(this, "No hay cambios.");
                return;
            }
            try
            {
                // All changed activities are saved in one call. Pintar then reloads the rows, so
                // the Tag records reflect what was saved.
                Db.GuardarVarios(Pat.TA, cambios);
                Tema.Info(this, cambios.Count + " actividad(es) vinculada(s).");
                Pintar();
            }
            catch (Exception ex)
            {
                Tema.Error(this, "No se pudo guardar: " + ex.Message);
            }
        }
    }

    // Lo que se escribe a mano por empresa y año: los valores oficiales ya
    // reportados al MDT, los valores manuales y los parámetros (total de
    // trabajadores, días laborales). Quedan en la tabla IndicadoresHistoricos,
    // con la fuente marcada, para no confundirlos con lo calculado.
    public class FormHistoricosMdt : Form
    {
        private DataGridView g;
        private ComboBox cEmp;

        public FormHistoricosMdt(string empresa)
        {
            Ui.Ventana(this, "Indicadores MDT: valores históricos y manuales",
                1100, 680);
            FlowLayoutPanel f = new FlowLayoutPanel();
            f.Dock = DockStyle.Top;
            f.AutoSize = true;
            f.BackColor = Color.White;
            f.Padding = new Padding(6, 6, 6, 4);
            cEmp = new ComboBox();
            cEmp.DropDownStyle = ComboBoxStyle.DropDownList;
            cEmp.Width = 230;
            cEmp.Margin = new Padding(2, 7, 8, 2);
            // "TODAS" is item 0. The line after Seleccionar falls back to it when the requested
            // company is not in the list.
            cEmp.Items.Add("TODAS");
            foreach (string e in Cat.Empresas.Select(delegate(string[] x) { return Cat.G(x, 0); })
                .Where(delegate(string x) { return x != ""; }))
                cEmp.Items.Add(e);
            Ui.Seleccionar(cEmp, empresa ?? "TODAS");
            if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;
            Button bA = Tema.Btn(this, "+ Agregar", 0, 0, 100, Tema.Verde, 32);
            Button bE = Tema.Btn(this, "Eliminar", 0, 0, 90, null, 32);
            Button bX = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            f.Controls.AddRange(new Control[] {
                new Label { Text = "Empresa:", AutoSize = true,
                    Margin = new Padding(6, 10, 2, 2) }, cEmp, bA, bE, bX });
            foreach (Button b in new Button[] { bA, bE, bX }) b.Margin = new Padding(3, 4, 3, 4);
            g = Ui.Grilla(new string[] { "Empresa|14", "Año|5", "Código|6",
                "Indicador|30", "Numerador|8", "Denominador|8", "%|6", "Fuente|12",
                "Documento / observaciones|20" }, false);
            Controls.Add(g);
            Controls.Add(f);
            Controls.Add(Ui.Cabecera(this, "Valores oficiales ya reportados al MDT, valores escritos a mano y parámetros por empresa y año"));
            // This handler is attached after the initial selection, so that selection does not
            // paint before Shown.
            cEmp.SelectedIndexChanged += delegate { Pintar(); };

            bA.Click += delegate { Agregar(); };
            bE.Click += delegate
            {
                // Works on the record stored in the current row's Tag. Nothing happens without a
                // row or without confirmation.
                Registro r = g.CurrentRow != null ? g.CurrentRow.Tag as Registro : null;
                if (r == null || !Tema.Pregunta(this,
                    "¿Eliminar " + r["CODIGO"] + " del " + r["AÑO"] + "?")) return;
                try { Db.Guardar(r, true); Pintar(); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bX.Click += delegate
            {
                try { Seg.ExportarCsv(g, "Indicadores_MDT_historicos"); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            Shown += delegate
            {
                // A sync failure is ignored, and the grid paints from the rows already in memory.
                try { Db.Sincronizar(new string[] { "IndicadoresHistoricos" }); } catch { }
                Pintar();
            };
        }

        /// <summary>
        /// Sorts by year descending, then by the code prefix before '-', then by the numeric
        /// suffix, so VS-2 comes before VS-10. Codes without a numeric suffix, such as
        /// TRABAJADORES, sort with 0.
        /// </summary>
        private void Pintar()
        {
            g.Rows.Clear();
            foreach (Registro r in IndicadoresMdt.TH.Filas.Values
                .Where(delegate(Registro x) { return cEmp.Text == "TODAS" || Txt.MismaEmpresa(x["EMPRESA"], cEmp.Text); })
                .OrderByDescending(delegate(Registro x) { return x.Num("AÑO"); })
                .ThenBy(delegate(Registro x) { return x["CODIGO"].Split(new char[] { '-' })[0]; })
                .ThenBy(delegate(Registro x) { int n; return int.TryParse(x["CODIGO"].Split(new char[] { '-' }).Last(), out n) ? n : 0; }))
            {
                IndicadoresMdt.Def d = IndicadoresMdt.DefDe(r["CODIGO"]);
                // PARÁMETRO rows get a fixed label chosen by code and leave the denominator and
                // percentage blank.
                bool par = (r["FUENTE"] == "PARÁMETRO");
                int i = g.Rows.Add(r["EMPRESA"], r["AÑO"], r["CODIGO"],
                    d != null ? d.N + ". " + IndicadoresMdt.Corto(d.Actividad, 80)
                        : (par ? (r["CODIGO"] == "TRABAJADORES" ? "Total de trabajadores del año" : "Días laborales del año") : r["CODIGO"]),
                    IndicadoresMdt.Num(r.Num("NUMERADOR")),
                    par ? "" : IndicadoresMdt.Num(r.Num("DENOMINADOR")),
                    (!par && r.Num("DENOMINADOR") > 0)
                        ? (100.0 * r.Num("NUMERADOR") / r.Num("DENOMINADOR")).ToString("0.00")
                        : "",
                    r["FUENTE"], (r["DOCUMENTO"] + " " + r["OBSERVACIONES"]).Trim());
                g.Rows[i].Tag = r;
            }
        }

        /// <summary>
        /// The default year is last year. Cancelling either prompt or entering a non-numeric year
        /// stops silently.
        /// </summary>
        private void Agregar()
        {
            string a = FormTexto.Pedir(this, "Valor histórico", "Año de gestión:",
                (DateTime.Today.Year - 1).ToString());
            int anio;
            if (a == null || !int.TryParse(a.Trim(), out anio)) return;
            string cod = FormTexto.Pedir(this, "Valor histórico",
                "Código del indicador (VS-1 ... VS-12, VSN-1 ... VSN-8, AD-1 ... AD-14, PS-1 ... PS-12):", "VS-1");
            if (cod == null) return;
            // The code is trimmed and upper-cased before lookup, so " vs-1" is accepted.
            IndicadoresMdt.Def d = IndicadoresMdt.DefDe(cod.Trim().ToUpperInvariant());
            if (d == null) { Tema.Error(this, "Código no reconocido."); return; }
            // With "TODAS" selected, the value is saved under the first company in the catalog.
            string emp = cEmp.Text == "TODAS" ? Cat.Empresas.Select(delegate(string[] x) { return Cat.G(x, 0); }).FirstOrDefault() : cEmp.Text;
            using (FormValorMdt f = new FormValorMdt(new IndicadoresMdt.Res { D = d }, anio, emp))
                if (f.ShowDialog(this) == DialogResult.OK) Pintar();
        }
    }
}
