/*
 * Windows Forms screen that lists drug-in-urine and breath-alcohol tests and shows period
 * indicators for both test types beside the list. Every filter change calls Pintar, which rebuilds
 * the main grid from Pruebas.Todas and the indicator grid from Pruebas.Calcular. Each list row
 * keeps its Registro in Tag, and Sel reads it back, so the edit, PDF, consent and certificate
 * actions work on the current row. The screen repaints after a successful edit or an import, and
 * on first show it synchronizes the tables before the first paint.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Fase 23 · Pruebas de detección de drogas y alcohol</summary>
    public class FormPruebas : Form
    {
        /// <summary>
        /// g is the filtered list of tests and gInd the indicator table; Pintar clears and refills
        /// both.
        /// </summary>
        DataGridView g, gInd;
        /// <summary>
        /// The last two cRes options are not results: Pintar treats them as filters on the derived
        /// and reinserted flags.
        /// </summary>
        ComboBox cTipo, cEmp, cRes;
        DateTimePicker dD, dH;
        TextBox tB;
        Label lbl;

        public FormPruebas()
        {
            Ui.Ventana(this, "Pruebas de detección de drogas y alcohol", 1280, 760);
            WindowState = FormWindowState.Maximized;

            var f = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4), WrapContents = true };
            Func<string, Label> L = t => new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };

            cTipo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(2, 7, 8, 2) };
            cTipo.Items.AddRange(new object[] { "TODAS", "DROGAS EN ORINA", "ALCOHOL EN AIRE ESPIRADO" });
            cTipo.SelectedIndex = 0;
            // dD starts on January 1 of the current year and dH keeps the picker's default of
            // today, so the initial period is year to date.
            dD = new DateTimePicker { Width = 110, Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Today.Year, 1, 1), Margin = new Padding(2, 7, 8, 2) };
            dH = new DateTimePicker { Width = 110, Format = DateTimePickerFormat.Short, Margin = new Padding(2, 7, 8, 2) };
            cEmp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(2, 7, 8, 2) };
            cEmp.Items.Add("TODAS");
            // Only the first field of each company entry is listed, and empty ones are skipped;
            // "TODAS" stays at index 0 and means no company filter.
            foreach (string s in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != "")) cEmp.Items.Add(s);
            cEmp.SelectedIndex = 0;
            cRes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, Margin = new Padding(2, 7, 8, 2) };
            cRes.Items.AddRange(new object[] { "TODOS", "NEGATIVO", "POSITIVO", "DENEGADA", "DERIVADOS", "SIN REINSERTAR" });
            cRes.SelectedIndex = 0;
            tB = new TextBox { Width = 170, Margin = new Padding(2, 7, 8, 2) };

            // The position arguments are 0 because the flow panel places the buttons itself.
            var btNuevo = Tema.Btn(this, "+ Registrar prueba", 0, 0, 160, Tema.Verde, 32);
            var btEditar = Tema.Btn(this, "Editar", 0, 0, 80, null, 32);
            var bPdf = Tema.Btn(this, "Acta en PDF", 0, 0, 110, Tema.Azul, 32);
            var bCon = Tema.Btn(this, "Consentimiento", 0, 0, 130, Tema.Azul, 32);
            var bCer = Tema.Btn(this, "Certificado + copia TTHH", 0, 0, 190, Tema.Azul, 32);
            var btImp = Tema.Btn(this, "Importar del Excel...", 0, 0, 160, null, 32);
            var btCsv = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            var bIns = Tema.Btn(this, "Insumos que se descuentan...", 0, 0, 220, null, 32);
            f.Controls.AddRange(new Control[] { L("Prueba:"), cTipo, L("Desde:"), dD, L("Hasta:"), dH, L("Empresa:"), cEmp, L("Resultado:"), cRes, L("Buscar:"), tB,
                btNuevo, btEditar, bPdf, bCon, bCer, btImp, btCsv, bIns });
            foreach (Button b in new[] { btNuevo, btEditar, bPdf, bCon, bCer, btImp, btCsv, bIns }) b.Margin = new Padding(3, 4, 3, 4);
            // la casilla de la firma electrónica
            FirmaElectronica.Casilla(this, f, 0, 0, 240).Margin = new Padding(8, 9, 3, 4);
            bIns.Click += delegate { ConfigurarInsumos(); };
            // Column 7 of this grid is Resultado, which the CellFormatting handler below colours.
            g = Ui.Grilla(new[] { "Fecha|8", "Prueba|8", "Cédula|9", "Colaborador|20", "Puesto|10", "Área|10", "Motivo|8", "Resultado|9", "Valor / sustancias|10", "Derivado|6", "Reinsertado|7", "Observaciones|12" }, false);
            gInd = Ui.Grilla(new[] { "Indicador|56", "Drogas|22", "Alcohol|22" }, false);
            gInd.Dock = DockStyle.Right; gInd.Width = 380;   // no tapa columnas de la tabla
            lbl = Ui.Estado();
            var centro = new Panel { Dock = DockStyle.Fill };
            // Docked controls added later are laid out first, so gInd takes the right edge, the
            // splitter sits to its left, and g fills the rest.
            centro.Controls.Add(g); centro.Controls.Add(new Splitter { Dock = DockStyle.Right, Width = 4 }); centro.Controls.Add(gInd);
            // The header is added after the toolbar so that it docks above it at the very top.
            Controls.Add(centro); Controls.Add(lbl); Controls.Add(f);
            Controls.Add(Ui.Cabecera(this, "Pruebas de detección: drogas en orina y alcohol en aire espirado · indicadores del período"));

            // Each filter change repaints at once, so there is no separate search button.
            foreach (ComboBox z in new[] { cTipo, cEmp, cRes }) z.SelectedIndexChanged += delegate { Pintar(); };
            foreach (DateTimePicker dt in new[] { dD, dH }) dt.ValueChanged += delegate { Pintar(); };
            tB.TextChanged += delegate { Pintar(); };
            btNuevo.Click += delegate { Editar(null); };
            // With no current row, Sel returns null, and Editar then opens the same empty form as
            // the new-test button.
            btEditar.Click += delegate { Editar(Sel()); };
            g.CellDoubleClick += delegate { Editar(Sel()); };
            bPdf.Click += delegate
            {
                // The wait cursor is reset on both the success and the error path before the
                // generated file is opened.
                var r = Sel(); if (r == null) return;
                try { Cursor = Cursors.WaitCursor; var n = Pruebas.Acta(r); Cursor = Cursors.Default; Ui.Abrir(n); }
                catch (Exception e) { Cursor = Cursors.Default; Tema.Error(this, e.Message); }
            };
            bCon.Click += delegate
            {
                var r = Sel(); if (r == null) return;
                try { Cursor = Cursors.WaitCursor; var n = PruebasDocs.Consentimiento(r); Cursor = Cursors.Default; Ui.Abrir(n); }
                catch (Exception e) { Cursor = Cursors.Default; Tema.Error(this, e.Message); }
            };
            bCer.Click += delegate
            {
                var r = Sel(); if (r == null) return;
                try
                {
                    // Certificados can return several files, and each one is opened in turn.
                    Cursor = Cursors.WaitCursor; var ps = PruebasDocs.Certificados(r); Cursor = Cursors.Default;
                    foreach (string n in ps) Ui.Abrir(n);
                }
                catch (Exception e) { Cursor = Cursors.Default; Tema.Error(this, e.Message); }
            };
            btImp.Click += delegate { Importar(); };
            btCsv.Click += delegate
            {
                // Both grids are exported as they are currently shown, with the active filters
                // applied.
                try { Seg.ExportarCsv(g, "Pruebas_deteccion"); Seg.ExportarCsv(gInd, "Indicadores_pruebas"); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            g.CellFormatting += delegate (object s2, DataGridViewCellFormattingEventArgs e2)
            {
                // Header cells (row -1) and every column other than Resultado keep their normal
                // style.
                if (e2.RowIndex < 0 || e2.ColumnIndex != 7) return;     // Resultado
                string v = Convert.ToString(e2.Value);
                e2.CellStyle.Font = Tema.Negrita;
                // Any other value, such as DENEGADA or an empty result, is shown in orange-brown.
                e2.CellStyle.ForeColor = v == "POSITIVO" ? Tema.Rojo : v == "NEGATIVO" ? Tema.Verde : Color.FromArgb(180, 95, 0);
            };
            Shown += delegate
            {
                // A failed synchronization is reported, but the list is still painted from the
                // data already loaded.
                try { Db.Sincronizar("PruebasDeteccion", "Nomina"); } catch (Exception ex) { Tema.Error(this, ex.Message); }
                Pintar();
            };
        }

        /// <summary>
        /// Returns the Registro stored in the current row's Tag, or null when no row is selected.
        /// </summary>
        Registro Sel() { return g.CurrentRow == null ? null : g.CurrentRow.Tag as Registro; }

        /// <summary>Qué producto de farmacia se descuenta por cada prueba (kit de drogas,
        /// boquilla del alcoholímetro). Se toma igual en todas las pruebas nuevas que se registren.</summary>
        void ConfigurarInsumos()
        {
            // A failed pharmacy sync is ignored, and the choice is made from the local product
            // list.
            try { Farmacia.Sincronizar(); } catch { }
            // Each option reads "Clave  ·  description"; Cod later splits on the same separator to
            // recover the key.
            var prods = Farmacia.ProductosActivos().Select(p => p.Clave + "  ·  " + Farmacia.Descripcion(p)).ToArray();
            if (prods.Length == 0)
            {
                Tema.Error(this, "Primero cree en Farmacia → Productos el kit de prueba de drogas y la boquilla del alcoholímetro (categoría INSUMO).");
                return;
            }
            // Det turns a stored product key into the same display text, so the current setting is
            // preselected; an unknown key gives "".
            Func<string, string> Det = delegate (string c2)
            {
                var x = Farmacia.Producto(c2);
                return x == null ? "" : x.Clave + "  ·  " + Farmacia.Descripcion(x);
            };
            // The empty first option lets a test type be left without any product to deduct.
            var campos = new List<Campo>
            {
                new Campo("D", "Insumo por cada prueba de drogas en orina (kit / tira)", "C", new[] { "" }.Concat(prods).ToArray(), false),
                new Campo("A", "Insumo por cada prueba de alcohol (boquilla)", "C", new[] { "" }.Concat(prods).ToArray(), false),
                new Campo("B", "Bodega de la que se descuentan", "C", Farmacia.BodegasActivas().Select(b => b.Clave).ToArray(), true)
            };
            // A one-record in-memory table exists only to feed FormCampos with the current values;
            // it is never stored.
            var cfg = new Tabla { Nombre = "cfg", ColClave = "K", Columnas = new[] { "K", "D", "A", "B" } };
            var reg = cfg.Nuevo("cfg");
            reg.Set("D", Det(Pruebas.Insumo("DROGAS EN ORINA")));
            reg.Set("A", Det(Pruebas.Insumo("ALCOHOL EN AIRE ESPIRADO")));
            reg.Set("B", Pruebas.BodegaInsumos());
            using (var fm = new FormCampos("Insumos de farmacia que se descuentan por prueba", campos, reg, 1))
            {
                if (fm.ShowDialog(this) != DialogResult.OK) return;
                // Cod keeps the text before the separator, so "K12  ·  Kit orina" becomes "K12",
                // and an empty choice stays "".
                Func<object, string> Cod = delegate (object o) { return Convert.ToString(o).Split(new[] { "  ·  " }, StringSplitOptions.None)[0].Trim(); };
                try
                {
                    Db.GuardarConfig("PRUEBA_INSUMO_DROGAS", Cod(fm.Valores["D"]));
                    Db.GuardarConfig("PRUEBA_INSUMO_ALCOHOL", Cod(fm.Valores["A"]));
                    Db.GuardarConfig("PRUEBA_BODEGA", Cod(fm.Valores["B"]));
                    Tema.Info(this, "Guardado. Desde ahora cada prueba nueva descuenta ese insumo de farmacia.");
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
            }
        }

        void Pintar()
        {
            string tipo = cTipo.Text, emp = cEmp.Text, res = cRes.Text;
            // The search text is normalized with Txt.Norm, as is the joined ID number, name, area
            // and position it is matched against.
            string bus = Txt.Norm(tB.Text);
            g.Rows.Clear();
            // Dates are compared on their Date part, so both ends of the range include whole days;
            // the newest tests come first, then tests are sorted by name.
            foreach (Registro x in Pruebas.Todas
                .Where(x => (tipo == "TODAS" || x["TIPO"] == tipo) && x.Fecha("FECHA").Date >= dD.Value.Date && x.Fecha("FECHA").Date <= dH.Value.Date
                            && (emp == "TODAS" || Txt.MismaEmpresa(x["EMPRESA"], emp)))
                .OrderByDescending(x => x.Fecha("FECHA")).ThenBy(x => x["COLABORADOR"]))
            {
                // DERIVADOS keeps only tests whose DERIVADO flag is set.
                if (res == "DERIVADOS" && !Farmacia.Si(x["DERIVADO"])) continue;
                // SIN REINSERTAR keeps tests that were derived but not yet reinserted.
                if (res == "SIN REINSERTAR" && !(Farmacia.Si(x["DERIVADO"]) && !Farmacia.Si(x["REINSERTADO"]))) continue;
                // Real results match on the first five normalized characters, so POSITIVO matches
                // any result starting with "POSIT"; all three result options are at least five
                // characters long.
                if (res != "TODOS" && res != "DERIVADOS" && res != "SIN REINSERTAR" && !Txt.Norm(x["RESULTADO"]).StartsWith(Txt.Norm(res).Substring(0, 5))) continue;
                if (bus != "" && !Txt.Norm(x["CEDULA"] + " " + x["COLABORADOR"] + " " + x["AREA"] + " " + x["PUESTO"]).Contains(bus)) continue;
                // Alcohol rows show the reading in mg/L with three decimals, or blank if the test
                // was refused; drug rows show the substances.
                bool alc = x["TIPO"] == "ALCOHOL EN AIRE ESPIRADO";
                int i = g.Rows.Add(Seg.F(x.Fecha("FECHA")), alc ? "ALCOHOL" : "DROGAS", x["CEDULA"], x["COLABORADOR"], x["PUESTO"], x["AREA"],
                    x["MOTIVO"], x["RESULTADO"], alc ? (Pruebas.Denegada(x) ? "" : x.Num("VALOR").ToString("0.000") + " mg/L") : x["SUSTANCIAS"],
                    Farmacia.Si(x["DERIVADO"]) ? "SI" : "", Farmacia.Si(x["REINSERTADO"]) ? "SI" : "", x["OBSERVACIONES"]);
                // The Tag is what Sel and the document buttons read back.
                g.Rows[i].Tag = x;
            }
            // Indicators use only the date range and company, not the type, result or search
            // filters, so their totals can differ from the list count.
            var ip = Pruebas.Calcular("DROGAS EN ORINA", dD.Value, dH.Value, emp);
            var ia = Pruebas.Calcular("ALCOHOL EN AIRE ESPIRADO", dD.Value, dH.Value, emp);
            // Pct gives a dash when nothing was performed; for example, 3 positives out of 40
            // tests gives "7.5 %".
            Func<int, int, string> Pct = delegate (int n, int d) { return d <= 0 ? "—" : (100.0 * n / d).ToString("0.0") + " %"; };
            gInd.Rows.Clear();
            gInd.Rows.Add("Pruebas realizadas", ip.Realizadas, ia.Realizadas);
            gInd.Rows.Add("Positivas", ip.Positivas, ia.Positivas);
            gInd.Rows.Add("Negativas", ip.Negativas, ia.Negativas);
            gInd.Rows.Add("Denegadas (se negó a la prueba)", ip.Denegadas, ia.Denegadas);
            gInd.Rows.Add("Porcentaje de pruebas positivas", Pct(ip.Positivas, ip.Realizadas), Pct(ia.Positivas, ia.Realizadas));
            gInd.Rows.Add("Porcentaje de pruebas negativas", Pct(ip.Negativas, ip.Realizadas), Pct(ia.Negativas, ia.Realizadas));
            // The refusal rate is also measured against tests performed.
            gInd.Rows.Add("Porcentaje de negación de prueba de detección", Pct(ip.Denegadas, ip.Realizadas), Pct(ia.Denegadas, ia.Realizadas));
            gInd.Rows.Add("N.º de trabajadores derivados a programa", ip.Derivados, ia.Derivados);
            gInd.Rows.Add("N.º de trabajadores reinsertados al puesto", ip.Reinsertados, ia.Reinsertados);
            gInd.Rows.Add("Derivados pendientes de reinserción", ip.PendientesReinsercion, ia.PendientesReinsercion);
            // The status line counts the rows left after every filter.
            lbl.Text = g.Rows.Count + " prueba(s) en la lista · período " + Seg.F(dD.Value) + " al " + Seg.F(dH.Value) +
                (emp != "TODAS" ? " · " + emp : "") + " · doble clic para editar";
        }

        void Editar(Registro r)
        {
            // A null record opens the form for a new test.
            using (var f = new FormPrueba(r))
            {
                // Only an OK result resynchronizes and repaints; sync errors are ignored here.
                if (f.ShowDialog(this) == DialogResult.OK) { try { Db.Sincronizar("PruebasDeteccion"); } catch { } Pintar(); }
            }
        }

        void Importar()
        {
            // The dialog opens in the user's Downloads folder when it exists, otherwise in the
            // dialog's default folder.
            string dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            using (var d = new OpenFileDialog { Title = "Excel de pruebas (hojas TEST DROGAS y TEST DE ALCOHOL)", Filter = "Excel|*.xlsx;*.xlsm;*.xls",
                InitialDirectory = Directory.Exists(dl) ? dl : "" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The user must confirm the chosen file before anything is imported.
                if (!Tema.Pregunta(this, "Se importarán las hojas «TEST DROGAS» y «TEST DE ALCOHOL» de:\n" + d.FileName +
                    "\n\nLas pruebas que ya estén (misma persona, tipo y fecha) no se duplican. ¿Continuar?")) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // Pruebas.Importar returns the summary message shown to the user before the
                    // list is repainted.
                    string m = Pruebas.Importar(d.FileName);
                    Cursor = Cursors.Default;
                    Tema.Info(this, m);
                    Pintar();
                }
                catch (Exception e) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo importar: " + e.Message); }
            }
        }
    }
}
