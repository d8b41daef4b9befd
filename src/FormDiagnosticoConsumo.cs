/*
 * Shows a yearly alcohol, tobacco and drug-use diagnosis for a chosen year and company, and lets
 * the user import new diagnoses from a spreadsheet. Every refresh goes through Pintar, which calls
 * DiagnosticoConsumo.Calcular once and refills all five grids. Pintar runs after a sync when the
 * window is first shown, on any year or company change, and after survey mode, batch removal or an
 * import. Importar follows a fixed order: read the file, map its columns, ask about anonymity when
 * IDs are present, prepare and confirm, then save the mapping and the data. The Medico check
 * decides both which tabs exist and whether the per-person grids are filled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Diagnóstico de consumo de alcohol, tabaco y otras drogas (matriz del programa de drogas del
    // MDT, basada en AUDIT y ASSIST; indicador AD-3): resultados agregados en pantalla y detalle
    // por persona / cruce con pruebas D/A solo para el médico (el confidencial)
    public class FormDiagnosticoConsumo : Form
    {
        /// <summary>
        /// True only for a logged-in medical user; with no user in Sesion it is false, so the
        /// restricted view is the default.
        /// </summary>
        private bool Medico
        {
            get { return Sesion.Usuario != null && Sesion.Usuario.EsMedico; }
        }
        ComboBox cAnio, cEmp;
        /// <summary>
        /// Grids in tab order: aggregate results, results by area, per-person detail, cross-check
        /// with tests, and import history.
        /// </summary>
        DataGridView gRes, gArea, gDet, gCruce, gImp;
        Label lbl;
        /// <summary>
        /// Kept as fields so the constructor can remove these two confidential tabs for non-medical
        /// users.
        /// </summary>
        TabPage pDet, pCruce;

        public FormDiagnosticoConsumo(int anio, string empresa)
        {
            Ui.Ventana(this, "Diagnóstico de consumo de alcohol, tabaco y otras drogas", 1300, 760);
            WindowState = FormWindowState.Maximized;
            FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4) };
            Func<string, Label> L = t => new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            cAnio = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70, Margin = new Padding(2, 7, 8, 2) };
            // Years are listed newest first, down to 2019 inclusive.
            for (int a = DateTime.Today.Year; a >= 2019; a--) cAnio.Items.Add(a.ToString());
            Ui.Seleccionar(cAnio, anio.ToString());
            cEmp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Margin = new Padding(2, 7, 8, 2) };
            // Company names come from the first field of each Cat.Empresas entry; empty names are
            // skipped, and "TODAS" is appended last as the all-companies option.
            foreach (string e in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != "")) cEmp.Items.Add(e);
            cEmp.Items.Add("TODAS");
            // A null company or "TODAS" selects the all-companies entry.
            Ui.Seleccionar(cEmp, empresa != null && empresa != "TODAS" ? empresa : "TODAS");
            // If nothing ended up selected, the first company is used, so Pintar's null check does
            // not leave the screen blank.
            if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;
            Button bIm = Tema.Btn(this, "Importar Excel...", 0, 0, 140, Tema.Verde, 32);
            Button bPor = Tema.Btn(this, "Modo encuesta", 0, 0, 130, Tema.Azul, 32);
            Button bAviso = Tema.Btn(this, "Aviso de pendientes...", 0, 0, 170, null, 32);
            Button bPdf = Tema.Btn(this, "Informe PDF", 0, 0, 110, null, 32);
            p.Controls.AddRange(new Control[] { L("Año:"), cAnio, L("Empresa:"), cEmp, bIm, bPor, bAviso, bPdf });
            foreach (Button b in new[] { bIm, bPor, bAviso, bPdf }) b.Margin = new Padding(3, 4, 3, 4);
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            // Each call adds its page to tabs immediately, so the tab order follows the order of
            // these calls.
            Func<string, TabPage> tab = t => { TabPage pg = new TabPage(t) { BackColor = Color.White }; tabs.TabPages.Add(pg); return pg; };
            gRes = Ui.Grilla(new[] { "Indicador|50", "Personas|15", "%|15" });
            tab("Resultados").Controls.Add(gRes);
            gArea = Ui.Grilla(new[] { "Área|34", "Evaluados|10", "Sin consumo|10", "Bajo|9", "Medio|9", "Alto|9", "Muy alto|9" });
            tab("Por área").Controls.Add(gArea);
            pDet = tab("Detalle por persona (solo médico)");
            gDet = Ui.Grilla(new[] { "Cédula|9", "Colaborador|20", "Área|12", "Fecha|8", "Instrumento|10", "Puntaje|6", "Principal droga|14", "Frecuencia|12", "Reconoce|6", "Tratamiento|12", "Nivel|8" });
            pDet.Controls.Add(gDet);
            pCruce = tab("Cruce con pruebas D/A (solo médico)");
            gCruce = Ui.Grilla(new[] { "Cédula|9", "Colaborador|20", "Pruebas positivas del año|28", "Diagnóstico|25", "Observación|18" });
            pCruce.Controls.Add(gCruce);
            TabPage pImp = tab("Importaciones");
            gImp = Ui.Grilla(new[] { "Fecha|11", "Año|5", "Empresa|14", "Archivo original|28", "Leídas|6", "Importadas|7", "Detalle|24", "Usuario|5" });
            pImp.Controls.Add(gImp);
            // Removes the import whose row is selected in gImp, using the record that Pintar
            // stores in the row Tag.
            Button bq = Tema.Btn(pImp, "Quitar importación seleccionada", 0, 0, 230, null, 30);
            bq.Dock = DockStyle.Bottom;
            // Changes the z-order, which decides how the bottom-docked button and the grid share
            // the tab page.
            gImp.BringToFront();
            // el detalle por persona y el cruce con pruebas D/A solo para el médico
            if (!Medico) { tabs.TabPages.Remove(pDet); tabs.TabPages.Remove(pCruce); }
            lbl = Ui.Estado();
            // Docking is laid out from the last added control outward, so the header and filter
            // panel take the top edge before the tabs fill what is left.
            Controls.Add(tabs); Controls.Add(lbl); Controls.Add(p); Controls.Add(Ui.Cabecera(this, "Diagnóstico de consumo (programa de drogas, actividad 3): resultados agregados; el detalle por persona es confidencial"));
            cAnio.SelectedIndexChanged += (s, e) => Pintar();
            cEmp.SelectedIndexChanged += (s, e) => Pintar();
            bIm.Click += (s, e) => Importar();
            // Repaints after survey mode so that anything entered there shows up.
            bPor.Click += (s, e) => { EncuestasMdt.AbrirConsumo(this, null); Pintar(); };
            bAviso.Click += (s, e) => EncuestasMdt.ConfigurarAviso(this, "CONSUMO", Anio());
            // The cursor is reset on both the success and the error path before any dialog is
            // shown.
            bPdf.Click += (s, e) => { try { Cursor = Cursors.WaitCursor; string r = DiagnosticoConsumo.InformePdf(Anio(), cEmp.Text); Cursor = Cursors.Default; Ui.Abrir(r); } catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, ex.Message); } };
            // The user must confirm, and QuitarLote returns the count that is reported; a failure
            // is shown and leaves the grids as they are.
            bq.Click += (s, e) => { Registro lote = gImp.CurrentRow != null ? gImp.CurrentRow.Tag as Registro : null; if (lote == null) return; if (!Tema.Pregunta(this, "¿Quitar la importación del " + lote["FECHA"] + "?\n\nEl archivo archivado se conserva.")) return; try { Tema.Info(this, Psicosocial.QuitarLote(lote) + " diagnósticos quitados."); Pintar(); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            Shown += (s, e) =>
            {
                // A sync error is reported but does not stop the first paint.
                try { DiagnosticoConsumo.Sincronizar(); } catch (Exception ex) { Tema.Error(this, ex.Message); }
                Pintar();
            };
        }
        int Anio()
        {
            // Falls back to the current year when the combo text does not parse.
            return int.TryParse(cAnio.Text, out int a) ? a : DateTime.Today.Year;
        }
        // porcentaje sobre N (redondeado a décimas); "—" si no hay personas
        static string P(int a, int n)
        {
            // For example P(3, 8) gives "37.5 %", formatted with the current culture's decimal
            // separator; n = 0 returns a dash instead of dividing by zero.
            return n > 0 ? (100.0 * a / n).ToString("0.0") + " %" : "—";
        }
        void Pintar()
        {
            // Without a selected company there is nothing to compute, so the grids keep their
            // contents.
            if (cEmp.SelectedItem == null) return;
            int anio = Anio();
            string emp = cEmp.Text;
            // One computation feeds both the results tab and the area tab; r.Areas holds one Res
            // per area.
            DiagnosticoConsumo.Res r = DiagnosticoConsumo.Calcular(anio, emp);
            gRes.Rows.Clear();
            gArea.Rows.Clear();
            gDet.Rows.Clear();
            gCruce.Rows.Clear();
            // All grids are cleared first so that no rows from the previous year or company
            // remain.
            gImp.Rows.Clear();
            // The coverage row is always shown, even when the breakdown is hidden, and its
            // percentage is taken over workers rather than over people evaluated.
            gRes.Rows.Add("Personas evaluadas / trabajadores (indicador AD-3)", r.N + " / " + r.Trabajadores, P(r.N, r.Trabajadores));
            // When Visible is false the level, substance, factor and area breakdowns are all
            // withheld.
            if (r.Visible)
            {
                foreach (string n in DiagnosticoConsumo.Niveles)
                {
                    // Rows follow the order of Niveles, and the two highest levels are drawn in
                    // red.
                    int i = gRes.Rows.Add("Nivel de riesgo: " + n.ToLowerInvariant(), r.PorNivel[n], P(r.PorNivel[n], r.N));
                    if (n == "ALTO" || n == "MUY ALTO") gRes.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
                }
                foreach (KeyValuePair<string, int> x in r.PorSustancia.OrderByDescending(y => y.Value))
                    gRes.Rows.Add("Consume: " + x.Key, x.Value, P(x.Value, r.N));
                gRes.Rows.Add("Reconoce tener un problema de consumo", r.Reconoce, P(r.Reconoce, r.N));
                gRes.Rows.Add("Desea recibir tratamiento", r.DeseaTratamiento, P(r.DeseaTratamiento, r.N));
                // Only the eight most frequent factors are listed.
                foreach (KeyValuePair<string, int> x in r.PorFactor.OrderByDescending(y => y.Value).Take(8))
                    gRes.Rows.Add("Factor: " + x.Key, x.Value, P(x.Value, r.N));
                foreach (KeyValuePair<string, DiagnosticoConsumo.Res> a in r.Areas)
                {
                    // An area whose own result is not visible shows only its count, with dashes in
                    // every level column.
                    if (!a.Value.Visible) { gArea.Rows.Add(a.Key, a.Value.N, "—", "—", "—", "—", "—"); continue; }
                    DiagnosticoConsumo.Res t = a.Value;
                    gArea.Rows.Add(a.Key, t.N, P(t.PorNivel["SIN CONSUMO"], t.N), P(t.PorNivel["BAJO"], t.N), P(t.PorNivel["MEDIO"], t.N), P(t.PorNivel["ALTO"], t.N), P(t.PorNivel["MUY ALTO"], t.N));
                }
            }
            else if (r.N > 0) gRes.Rows.Add("Menos de " + 5 + " diagnósticos: por confidencialidad no se muestran resultados", "", "");
            // Only visible years are listed, and each counts MEDIO plus ALTO plus MUY ALTO; for
            // example 2 + 1 + 0 out of 12 evaluated gives 3 and "25.0 %".
            foreach (KeyValuePair<int, DiagnosticoConsumo.Res> x in DiagnosticoConsumo.Evolucion(anio, 5, emp).Where(z => z.Value.Visible).ToList())
                gRes.Rows.Add("Evolución " + x.Key + ": riesgo medio o mayor (" + x.Value.N + " evaluados)", x.Value.PorNivel["MEDIO"] + x.Value.PorNivel["ALTO"] + x.Value.PorNivel["MUY ALTO"], P(x.Value.PorNivel["MEDIO"] + x.Value.PorNivel["ALTO"] + x.Value.PorNivel["MUY ALTO"], x.Value.N));
            // detalle por persona y cruce con pruebas D/A: solo el médico (los diagnósticos importados en 2020 llevan cédula)
            if (Medico)
            {
                // Rows stored without an ID are anonymous, so they are left out of the per-person
                // detail.
                List<Registro> dx = DiagnosticoConsumo.Filas(anio, emp).Where(x => x["CEDULA"] != "").ToList();
                if (dx.Count == 0)
                    gDet.Rows.Add("", "Los diagnósticos de " + anio + " son anónimos: no hay detalle por persona (vea los resultados agregados).", "", "", "", "", "", "", "", "", "");
                // Sorted by the position of NIVEL in Niveles, from last to first, so the highest
                // level leads; an unknown level has index -1 and goes last. Ties are ordered by
                // area.
                foreach (Registro d in dx.OrderByDescending(x => Array.IndexOf(DiagnosticoConsumo.Niveles, x["NIVEL"])).ThenBy(x => x["AREA"]))
                {
                    // The name stays blank when no patient is found for the ID.
                    Paciente pac = Srv.Paciente(d["CEDULA"]);
                    // A score of zero or less is shown blank rather than as 0.
                    int i = gDet.Rows.Add(d["CEDULA"], pac != null ? pac.Nombre : "", d["AREA"], Seg.F(d.Fecha("FECHA")), d["INSTRUMENTO"], d.Num("PUNTAJE") > 0 ? d.Num("PUNTAJE").ToString("0") : "", d["DROGA_PRINCIPAL"], d["FRECUENCIA"], d["RECONOCE"], d["TRATAMIENTO"], d["NIVEL"]);
                    if (d["NIVEL"] == "ALTO" || d["NIVEL"] == "MUY ALTO") gDet.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
                }
                if (dx.Count == 0)
                    gCruce.Rows.Add("", "Sin diagnósticos identificados en " + anio + ": el cruce con las pruebas D/A solo es posible con registros de años anteriores guardados con cédula.", "", "", "");
                else
                    foreach (string[] c in DiagnosticoConsumo.Cruce(anio, emp))
                    {
                        // Each array fills the five columns in order; a non-empty observation
                        // (c[4]) turns the row red.
                        int i = gCruce.Rows.Add(c);
                        if (c[4] != "") gCruce.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
                    }
            }
            // historial de importaciones (gImp ya se limpió al inicio de Pintar)
            foreach (Registro lote in Psicosocial.TI.Filas.Values.Where(x => x["TIPO"] == "CONSUMO").OrderByDescending(x => x.Fecha("FECHA")))
            {
                int i = gImp.Rows.Add(lote["FECHA"], lote["AÑO"], lote["EMPRESA"], System.IO.Path.GetFileName(lote["ORIGINAL"]), lote.Num("FILAS"), lote.Num("IMPORTADAS"), lote["DETALLE"], lote["USUARIO"]);
                // The removal button reads the batch record back from this Tag.
                gImp.Rows[i].Tag = lote;
            }
            // The visibility threshold of 5 shown here is only text; whether results are visible
            // comes from Res.Visible.
            lbl.Text = r.N + " diagnósticos en " + anio + " · solo se muestran agregados de " + 5 + " personas o más" + (Medico ? " · el detalle por persona y el cruce con pruebas solo los ve el médico" : "");
        }
        void Importar()
        {
            // Imports are stored per company, so the all-companies option is rejected.
            if (cEmp.Text == "TODAS") { Tema.Error(this, "Elija la empresa."); return; }
            using (OpenFileDialog o = new OpenFileDialog { Title = "Diagnóstico de consumo (matriz del MDT, respuestas de formulario o AUDIT / ASSIST)", Filter = "Excel o CSV|*.xlsx;*.xlsm;*.xls;*.csv" })
            {
                if (o.ShowDialog(this) != DialogResult.OK) return;
                DiagnosticoConsumo.Lectura l;
                // Syncs before reading, and the cursor is reset before the error dialog.
                try { Cursor = Cursors.WaitCursor; DiagnosticoConsumo.Sincronizar(); l = DiagnosticoConsumo.Leer(o.FileName); }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo leer el archivo: " + ex.Message); return; }
                Cursor = Cursors.Default;
                // With no recognized sheet, no mapping dialog is opened.
                if (l.Hojas.Count == 0) { Tema.Error(this, "No se encontró una hoja con los datos del diagnóstico (encabezado con cédula, droga, frecuencia, AUDIT o puntaje)."); return; }
                using (FormMapeoConsumo fm = new FormMapeoConsumo(l, Anio()))
                {
                    if (fm.ShowDialog(this) != DialogResult.OK) return;
                    // Anonymous storage is the default and is asked about only when the mapping
                    // includes an ID column.
                    bool anonimo = true;
                    // con cédula -> preguntar si se guarda de forma anónima (recomendado, norma MDT 2022) o identificada
                    if (DiagnosticoConsumo.Identifica(fm.Mapeo))
                        anonimo = MessageBox.Show(this, "El archivo trae la cédula de cada persona." + "\n\n¿Guardar de forma ANÓNIMA? (recomendado, norma MDT 2022)" + "\n\nSí = se guarda sin cédula ni año de nacimiento (solo empresa, área, puesto, sexo y rango de edad); las cédulas solo marcan quién participó, sin enlace con las respuestas." + "\nNo = se conserva identificado (por ejemplo, el diagnóstico de 2020): el detalle por persona y el cruce con las pruebas D/A solo los ve un usuario médico.", "CALNEVEX", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
                    // Preparar produces the counts listed in the summary; nothing is written until
                    // the user confirms below.
                    DiagnosticoConsumo.Resultado res = DiagnosticoConsumo.Preparar(l, fm.Mapeo, cEmp.Text, Anio(), fm.Instrumento, anonimo);
                    // A previous import of the same file only adds a warning and does not block
                    // this one.
                    Registro dup = Psicosocial.YaImportado(o.FileName, "CONSUMO", Anio());
                    string msg = "Hojas con datos: " + string.Join(", ", l.Hojas.Select(h => h.Nombre))
                        + "\nDiagnósticos válidos: " + res.Validas + " de " + res.Leidas
                        + (res.SinCedula > 0 ? "\nSin cédula (anónimos): " + res.SinCedula : "")
                        + (res.FueraNomina > 0 ? "\nCédulas que no están en la nómina: " + res.FueraNomina : "")
                        + (res.Duplicadas > 0 ? "\nCédulas repetidas (se toma la primera): " + res.Duplicadas : "")
                        + (res.Avisos.Count > 0 ? "\n\n" + string.Join("\n", res.Avisos) : "")
                        + (dup != null ? "\n\nATENCIÓN: este archivo ya se importó el " + dup["FECHA"] + "." : "")
                        + "\n\nSe guardarán como " + cEmp.Text + ", año " + Anio() + " (un diagnóstico por cédula y año: si ya existía, se reemplaza) y se archivará una copia en Documentos\\Tamizajes. ¿Continuar?";
                    // Declining here saves neither the mapping nor the data.
                    if (!Tema.Pregunta(this, msg)) return;
                    try
                    {
                        Cursor = Cursors.WaitCursor;
                        // The column mapping is saved first, before the data.
                        DiagnosticoConsumo.GuardarMapeo(fm.Mapeo);
                        // The detail text records the storage mode, the sheet names, and whether
                        // the source file held identified data.
                        string ruta = DiagnosticoConsumo.Guardar(res, o.FileName, cEmp.Text, Anio(), (anonimo ? "ANÓNIMO" : "IDENTIFICADO") + " · hojas: " + string.Join(", ", l.Hojas.Select(h => h.Nombre)) + (DiagnosticoConsumo.Identifica(fm.Mapeo) ? " · el archivo original contiene datos identificados" : ""));
                        Cursor = Cursors.Default;
                        Tema.Info(this, res.Validas + " diagnósticos importados" + (anonimo ? " de forma anónima" : " identificados") + (res.Cedulas.Count > 0 ? " (" + res.Cedulas.Count + " marcas de participación)" : "") + ".\nCopia archivada en:\n" + ruta + (DiagnosticoConsumo.Identifica(fm.Mapeo) ? "\n\nATENCIÓN: la copia archivada es el archivo original y CONTIENE DATOS IDENTIFICADOS (cédulas). Guárdela con acceso restringido." : ""));
                    }
                    catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo importar: " + ex.Message); }
                    // Repaints after both success and failure, but not after the earlier returns,
                    // where nothing changed.
                    Pintar();
                }
            }
        }
    }
}
