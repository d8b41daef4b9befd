/*
 * Lists screening records of one type for the chosen year and company, and lets the user add,
 * edit, delete, export and import them. Each grid row keeps its Registro in Tag, so Editar and
 * delete act on the stored record rather than on the cell text. Changing the year, the company or
 * the search text repaints the whole grid, and every successful change also repaints. Before the
 * first paint, RegistrosMdt.Sincronizar runs once. Importar locates score and level columns,
 * matches each row to a person, and saves all new records in one batch after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace Calnevex
{
    /// <summary>Tamizajes de consumo de sustancias psicoactivas y evaluaciones psicosociales:
    /// evaluados por año y empresa, con nivel de riesgo.</summary>
    public class FormTamizajes : Form
    {
        /// <summary>
        /// Chooses the records loaded and the wording used; "CONSUMO" selects the drug-prevention
        /// header and export prefix, and any other value selects the psychosocial ones.
        /// </summary>
        private readonly string tipo;
        private DataGridView g;
        private ComboBox cAnio, cEmp;
        private TextBox tB;
        private Label lbl;

        public FormTamizajes(string tipo, int anio, string empresa)
        {
            this.tipo = tipo;
            Ui.Ventana(this, RegistrosMdt.TituloTipo(tipo), 1180, 680);
            var fl = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4) };
            Func<string, Label> Lb = t => new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            cAnio = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70, Margin = new Padding(2, 7, 8, 2) };
            // Offers next year down to five years back, seven entries; for example, in 2025 the
            // list runs from 2026 to 2020.
            for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 5; y--) cAnio.Items.Add(y.ToString());
            Ui.Seleccionar(cAnio, anio.ToString());
            cEmp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Margin = new Padding(2, 7, 8, 2) };
            cEmp.Items.Add("TODAS");
            // Company names come from column 0 of Cat.Empresas, blanks skipped, after the fixed
            // "TODAS" entry.
            foreach (var d in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != "")) cEmp.Items.Add(d);
            // A null company falls back to "TODAS", and if nothing ended up selected the first
            // item, "TODAS", is forced so cEmp.Text is never empty.
            Ui.Seleccionar(cEmp, empresa ?? "TODAS"); if (cEmp.SelectedIndex < 0) cEmp.SelectedIndex = 0;
            tB = new TextBox { Width = 150, Margin = new Padding(2, 7, 8, 2) };
            var bnew = Tema.Btn(this, "+ Por trabajador", 0, 0, 140, Tema.Verde, 32);
            var bagr = Tema.Btn(this, "+ Resultado agregado", 0, 0, 170, Tema.Verde, 32);
            var bimp = Tema.Btn(this, "Importar Excel...", 0, 0, 140, Tema.Azul, 32);
            var bedit = Tema.Btn(this, "Editar", 0, 0, 80, null, 32);
            var bdel = Tema.Btn(this, "Eliminar", 0, 0, 90, null, 32);
            var bexp = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            fl.Controls.AddRange(new Control[] { Lb("Año:"), cAnio, Lb("Empresa:"), cEmp, Lb("Buscar:"), tB, bnew, bagr, bimp, bedit, bdel, bexp });
            foreach (var b in new[] { bnew, bagr, bimp, bedit, bdel, bexp }) b.Margin = new Padding(3, 4, 3, 4);
            g = Ui.Grilla(new[] { "Fecha|8", "Cédula|9", "Colaborador / grupo|24", "Empresa|13", "Área|12", "Instrumento|18", "Puntaje|6", "Nivel|6", "Evaluados|6", "Alto / medio / bajo|9", "Observaciones|12" }, false);
            lbl = Ui.Estado();
            Controls.Add(g); Controls.Add(lbl); Controls.Add(fl);
            Controls.Add(Ui.Cabecera(this, RegistrosMdt.TituloTipo(tipo) + (tipo == "CONSUMO" ? ": programa de prevención de drogas, actividad 3" : ": programa psicosocial, actividad 3")));
            cAnio.SelectedIndexChanged += (s, e) => Pintar();
            cEmp.SelectedIndexChanged += (s, e) => Pintar();
            // Repaints on every keystroke, so each character typed reloads and refilters the
            // records.
            tB.TextChanged += (s, e) => Pintar();
            // The false flag opens the per-worker form, and the current year and company are
            // passed as defaults; only an OK result repaints.
            bnew.Click += (s, e) => { using (var f = new FormTamizaje(tipo, null, false, Anio(), cEmp.Text)) { if (f.ShowDialog(this) == DialogResult.OK) Pintar(); } };
            // The true flag opens the same form in aggregated-result mode.
            bagr.Click += (s, e) => { using (var f = new FormTamizaje(tipo, null, true, Anio(), cEmp.Text)) { if (f.ShowDialog(this) == DialogResult.OK) Pintar(); } };
            bedit.Click += (s, e) => Editar();
            g.CellDoubleClick += (s, e) => Editar();
            // Nothing happens without a selected row and a confirmation; on failure the error is
            // shown and the grid is left as it was.
            bdel.Click += (s, e) => { var r = Sel(); if (r != null && Tema.Pregunta(this, "¿Eliminar el registro seleccionado?")) { try { Db.Guardar(r, true); Pintar(); } catch (Exception ex) { Tema.Error(this, ex.Message); } } };
            bexp.Click += (s, e) => { try { Seg.ExportarCsv(g, (tipo == "CONSUMO" ? "Tamizaje_consumo_" : "Evaluacion_psicosocial_") + cAnio.Text); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            bimp.Click += (s, e) => Importar();
            // A failed sync is reported but Pintar still runs, showing whatever is stored.
            Shown += (s, e) => { try { RegistrosMdt.Sincronizar(); } catch (Exception ex) { Tema.Error(this, ex.Message); } Pintar(); };
        }

        /// <summary>
        /// Falls back to the current year if the combo text is not a number.
        /// </summary>
        private int Anio() { int a; return int.TryParse(cAnio.Text, out a) ? a : DateTime.Today.Year; }

        private Registro Sel()
        {
            // Returns null when there is no current row or its Tag is not a Registro, which every
            // caller treats as "nothing to do".
            if (g.CurrentRow == null) return null;
            return g.CurrentRow.Tag as Registro;
        }

        private void Editar()
        {
            var r = Sel(); if (r == null) return;
            // Reads AGREGADO from the record so the edit form reopens in the same mode the record
            // was created in.
            using (var f = new FormTamizaje(tipo, r, Farmacia.Si(r["AGREGADO"]), Anio(), cEmp.Text))
                if (f.ShowDialog(this) == DialogResult.OK) Pintar();
        }

        private void Pintar()
        {
            // The query goes through Txt.Norm, like the row text below, so both sides compare in
            // the same normalized form.
            int a = Anio(); string e = cEmp.Text; string q = Txt.Norm(tB.Text);
            g.Rows.Clear();
            // Newest date first, ties ordered by collaborator name.
            foreach (var r in RegistrosMdt.Tamizajes(tipo, a, e).OrderByDescending(x => x.Fecha("FECHA")).ThenBy(x => x["COLABORADOR"]))
            {
                // Matches against cédula, name, area and instrument joined with spaces; an empty
                // query keeps every row.
                if (q != "" && !Txt.Norm(r["CEDULA"] + " " + r["COLABORADOR"] + " " + r["AREA"] + " " + r["INSTRUMENTO"]).Contains(q)) continue;
                bool ag = Farmacia.Si(r["AGREGADO"]);
                // Puntaje shows only when above zero, with at most one decimal (8 gives "8", 7.5
                // gives "7.5"); individual rows count as 1 evaluated, while aggregated rows show
                // their count and an "alto / medio / bajo" split.
                int i = g.Rows.Add(Seg.F(r.Fecha("FECHA")), r["CEDULA"], ag ? "Resultado agregado" + (r["COLABORADOR"] != "" ? ": " + r["COLABORADOR"] : "") : r["COLABORADOR"],
                    r["EMPRESA"], r["AREA"], r["INSTRUMENTO"], r.Num("PUNTAJE") > 0 ? r.Num("PUNTAJE").ToString("0.#") : "", r["NIVEL"],
                    ag ? r.Num("EVALUADOS").ToString("0") : "1", ag ? r.Num("RIESGO_ALTO").ToString("0") + " / " + r.Num("RIESGO_MEDIO").ToString("0") + " / " + r.Num("RIESGO_BAJO").ToString("0") : "", r["OBSERVACIONES"]);
                g.Rows[i].Tag = r;
                // Column 7 is Nivel; high-risk levels are painted red.
                if (r["NIVEL"] == "ALTO") g.Rows[i].Cells[7].Style.ForeColor = Tema.Rojo;
            }
            // Status totals come from RegistrosMdt.Evaluados, not from the visible rows, so the
            // search box does not change them.
            var ev = RegistrosMdt.Evaluados(tipo, a, e);
            int tot = IndicadoresMdt.TotalTrabajadores(a, e);
            lbl.Text = "Evaluados en " + a + ": " + ev.Total + " (" + ev.Individuales + " por trabajador + " + ev.Agregados + " en resultados agregados) de " + tot + " trabajadores (" + Pat.Pct(ev.Total, tot) + ") · riesgo alto " + ev.Alto + ", medio " + ev.Medio + ", bajo " + ev.Bajo;
        }

        private void Importar()
        {
            using (var d = new OpenFileDialog { Title = "Resultados por trabajador", Filter = "Excel o CSV|*.xlsx;*.xlsm;*.xls;*.csv" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Proposes the first instrument for this type; a blank answer cancels the import.
                string inst = FormTexto.Pedir(this, "Importar resultados", "Instrumento aplicado:", RegistrosMdt.Instrumentos(tipo)[0]);
                if (string.IsNullOrWhiteSpace(inst)) return;
                List<string[]> cel;
                // The finally block restores the cursor even when reading fails.
                try { this.Cursor = Cursors.WaitCursor; cel = RegistrosMdt.LeerArchivo(d.FileName); }
                catch (Exception ex) { Tema.Error(this, "No se pudo leer el archivo: " + ex.Message); return; }
                finally { this.Cursor = Cursors.Default; }
                // Minus one means the column was not found.
                int cP = -1, cN = -1;
                foreach (var f in cel.Take(15))
                    for (int i = 0; i < f.Length; i++) { var n = Txt.Norm(f[i]); if (cP < 0 && (n.Contains("PUNTAJE") || n.Contains("PUNTUACION") || n == "TOTAL")) cP = i; if (cN < 0 && (n.Contains("NIVEL") || n.Contains("RIESGO"))) cN = i; }
                // vistos keeps each cédula once, and every record gets the year selected in the
                // form.
                var nuevos = new List<Registro>(); int sinR = 0; var vistos = new HashSet<string>(); int an = Anio();
                foreach (var f in cel)
                {
                    var res = RegistrosMdt.Personas(new[] { f });
                    // Rows with no recognized person are skipped; they are counted as unrecognized
                    // only when Personas reported something it could not find.
                    if (res.Encontradas.Count == 0) { if (res.NoEncontradas.Count > 0) sinR++; continue; }
                    // Only the first person found in a row is used, and a later row for the same
                    // cédula is dropped, so the first occurrence wins.
                    string ced = res.Encontradas[0]; if (!vistos.Add(ced)) continue;
                    // Decimal commas are converted before the invariant parse, so "14,5" becomes
                    // 14.5; text that does not parse leaves 0.
                    double pun = 0; if (cP >= 0 && cP < f.Length) double.TryParse((f[cP] ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pun);
                    string niv = cN >= 0 && cN < f.Length ? Txt.Norm(f[cN]) : "";
                    // ALTO is tested first, so "MEDIO ALTO" maps to ALTO and MODERADO maps to
                    // MEDIO; any other text takes the level suggested from the instrument and
                    // score.
                    niv = niv.Contains("ALTO") ? "ALTO" : niv.Contains("MEDIO") || niv.Contains("MODERADO") ? "MEDIO" : niv.Contains("BAJO") ? "BAJO" : RegistrosMdt.NivelSugerido(inst, pun);
                    var nuevo = RegistrosMdt.TT.Nuevo(Farmacia.NuevaClave("TAM-")); var pac = Srv.Paciente(ced);
                    nuevo.Set("TIPO", tipo); nuevo.Set("INSTRUMENTO", inst.Trim()); nuevo.Set("AÑO", (double)an); nuevo.Set("FECHA", DateTime.Today); nuevo.Set("CEDULA", ced);
                    // When the person is not found, name, company and area stay unset.
                    if (pac != null) { nuevo.Set("COLABORADOR", pac.Nombre); nuevo.Set("EMPRESA", pac.Empresa); nuevo.Set("AREA", pac.Area); }
                    // The score is stored only when positive, matching how the grid shows it.
                    if (pun > 0) nuevo.Set("PUNTAJE", pun);
                    nuevo.Set("NIVEL", niv); nuevo.Set("AGREGADO", ""); nuevo.Set("OBSERVACIONES", "Importado de " + System.IO.Path.GetFileName(d.FileName));
                    nuevo.Set("REGISTRADO_POR", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
                    nuevos.Add(nuevo);
                }
                if (nuevos.Count == 0) { Tema.Error(this, "No se reconoció ninguna persona de la nómina en el archivo."); return; }
                // Nothing is saved until the user confirms; the prompt warns when neither column
                // was found.
                if (!Tema.Pregunta(this, "Se importarán " + nuevos.Count + " evaluación(es) del " + an + (sinR > 0 ? " (" + sinR + " fila(s) sin reconocer)" : "") + (cP < 0 && cN < 0 ? ".\nNo se encontraron columnas de puntaje ni de nivel: quedan sin nivel." : ".") + "\n¿Continuar?")) return;
                // All new records go through a single save call, and the grid repaints only if it
                // succeeds.
                try { Db.GuardarVarios(RegistrosMdt.TT, nuevos); Pintar(); } catch (Exception ex) { Tema.Error(this, ex.Message); }
            }
        }
    }
}
