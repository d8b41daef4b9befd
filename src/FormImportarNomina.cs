/*
 * A Windows Forms dialog that loads a staff roster from an Excel workbook and lets the user map
 * each roster field to a spreadsheet column before importing. Choosing a file fills the sheet
 * list, and choosing a sheet reads it into the shared field hoja. That read also rebuilds the
 * mapping grid, with one row per entry in ImportNomina.Campos, each preset from
 * ImportNomina.Proponer. Importar turns the grid into a field-to-column map and checks the
 * required fields. It then runs ImportNomina.Importar twice: first with true to get counts for a
 * confirmation prompt, then with false once the user agrees. Ejemplo and Importar do nothing until
 * a sheet has loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormImportarNomina : Form
    {
        /// <summary>
        /// Item 0 of cmbEmpresa; leaving it selected makes Importar pass an empty company, so each
        /// row's company must come from a mapped column.
        /// </summary>
        private const string DeColumna = "(tomarla de la columna Empresa del archivo)";
        /// <summary>
        /// Item 0 of the grid's combo column; Columna turns it into -1, meaning the field is
        /// skipped.
        /// </summary>
        private const string NoImportar = "(no importar)";

        private TextBox txtArchivo;
        private ComboBox cmbHoja;
        private ComboBox cmbEmpresa;
        private CheckBox chkInactivar;
        private DataGridView grid;
        private Label lblInfo;
        private Button bImportar;
        /// <summary>
        /// Last sheet read by CargarHoja; stays null until a read succeeds, and the sample and
        /// import steps check for that.
        /// </summary>
        private ImportNomina.Hoja hoja;

        public FormImportarNomina()
        {
            Tema.Form(this, "Importar nómina desde Excel", 860, 640);
            Tema.Lbl(this, "Archivo:", 16, 18, 70, true);
            txtArchivo = Tema.Txt(this, 90, 16, 620, false, 24);
            txtArchivo.ReadOnly = true;
            Button bElegir = Tema.Btn(this, "Elegir...", 720, 14, 120, null, 28);

            Tema.Lbl(this, "Hoja:", 16, 54, 70, true);
            cmbHoja = Tema.Combo(this, 90, 52, 300, null, true);
            Tema.Lbl(this, "Empresa:", 410, 54, 70, true);
            // DeColumna is always first, followed by the first field of each Cat.Empresas entry
            // with empty names dropped, so SelectedIndex 0 always means the company comes from the
            // file.
            cmbEmpresa = Tema.Combo(this, 484, 52, 356,
                new object[] { DeColumna }.Concat(Cat.Empresas.Select(e => (object)Cat.G(e, 0))
                    .Where(e => e.ToString() != "")), true);
            cmbEmpresa.SelectedIndex = 0;

            chkInactivar = new CheckBox { Text = "Marcar como INACTIVOS a los colaboradores de esta empresa que ya no vienen en el archivo", Left = 16, Top = 88, Width = 820, Checked = true };
            Controls.Add(chkInactivar);

            var info = Tema.Lbl(this, "Columnas: CALNEVEX propone a qué columna del archivo corresponde cada dato. Revise y corrija si hace falta.", 16, 116, 820, false);
            info.ForeColor = Tema.Gris;

            grid = new DataGridView
            {
                Left = 16, Top = 142, Width = 824, Height = 370,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false, EditMode = DataGridViewEditMode.EditOnEnter
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Tema.Celeste;
            grid.ColumnHeadersDefaultCellStyle.Font = Tema.Negrita;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Dato en CALNEVEX", ReadOnly = true, FillWeight = 26 });
            grid.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "Columna del archivo", FillWeight = 40, FlatStyle = FlatStyle.Flat });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ejemplo (primera fila)", ReadOnly = true, FillWeight = 34 });
            Controls.Add(grid);

            lblInfo = Tema.Lbl(this, "Elija el archivo de la nómina (Excel).", 16, 522, 824, false);
            lblInfo.Height = 54;
            lblInfo.ForeColor = Tema.Gris;

            bImportar = Tema.Btn(this, "Importar nómina", 690, 590, 150, Tema.Verde, 30);
            bImportar.Enabled = false;
            Button bCerrar = Tema.Btn(this, "Cerrar", 570, 590, 110, null, 30);
            bElegir.Click += delegate { Elegir(); };
            cmbHoja.SelectedIndexChanged += delegate { CargarHoja(); };
            // Only a change of column choice (column 1) refreshes the sample shown in column 2 of
            // that row.
            grid.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == 1) Ejemplo(e.RowIndex);
            };
            // Committing the edit as soon as the cell is dirty makes a combo pick raise
            // CellValueChanged at once, instead of waiting until the cell loses focus.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Stops the grid from throwing when a combo cell holds a value that is not in its item
            // list.
            grid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            bImportar.Click += delegate { Importar(); };
            bCerrar.Click += delegate { Close(); };
        }

        private void Elegir()
        {
            using (OpenFileDialog ofd = new OpenFileDialog { Filter = "Excel|*.xlsx;*.xlsm;*.xls;*.xlsb", Title = "Nómina de Talento Humano" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                Abrir(ofd.FileName);
            }
        }

        /// <summary>
        /// Public, so a caller can open a path directly. Selecting sheet 0 raises
        /// SelectedIndexChanged, which runs CargarHoja. A workbook with no sheets leaves the grid
        /// as it was.
        /// </summary>
        public void Abrir(string archivo)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                txtArchivo.Text = archivo;
                cmbHoja.Items.Clear();
                foreach (string h in ImportNomina.Hojas(archivo)) cmbHoja.Items.Add(h);
                if (cmbHoja.Items.Count > 0) cmbHoja.SelectedIndex = 0;
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo abrir el archivo: " + ex.Message + "\n\nSi está abierto en Excel, ciérrelo e intente de nuevo."); }
            finally { Cursor = Cursors.Default; }
        }

        private void CargarHoja()
        {
            if (cmbHoja.SelectedItem == null) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                hoja = ImportNomina.Leer(txtArchivo.Text, cmbHoja.SelectedItem.ToString());
                var combo = (DataGridViewComboBoxColumn)grid.Columns[1];
                combo.Items.Clear();
                combo.Items.Add(NoImportar);
                // letras[k] is the label for sheet column k, and the same label sits at combo item
                // k+1 because NoImportar holds item 0. Columna undoes that offset.
                var letras = new List<string>();
                for (int i = 0; i < hoja.Encabezados.Length; i++)
                {
                    // Each label is the column letter from Cat.ColLetra plus the header text, so
                    // two columns with the same header still get different labels.
                    string etiqueta = (Cat.ColLetra(i + 1) + ": " + hoja.Encabezados[i]).Trim();
                    letras.Add(etiqueta);
                    combo.Items.Add(etiqueta);
                }
                var propuesta = ImportNomina.Proponer(hoja.Encabezados);
                grid.Rows.Clear();
                foreach (var campo in ImportNomina.Campos)
                {
                    // campo[0] is the field key and campo[1] is the caption. A negative proposal
                    // selects NoImportar. The key is stored in the row Tag so that Mapa can
                    // rebuild the map by key.
                    int fila = grid.Rows.Add(campo[1], propuesta[campo[0]] >= 0 ? letras[propuesta[campo[0]]] : NoImportar, "");
                    grid.Rows[fila].Tag = campo[0];
                    Ejemplo(fila);
                }
                // Counts the rows below the header row; for example, 120 rows with the header at
                // index 2 gives 120 - 2 - 1 = 117.
                int filasDatos = hoja.Filas.Count - hoja.FilaEncabezado - 1;
                bool okCedula = propuesta["CEDULA"] >= 0;
                bool okEmpresa = propuesta["NOMBRE_EMPRESA"] >= 0;
                // Only runs when no company column was proposed and the user left DeColumna. The
                // company picked is the first one whose Txt.ClaveEmpresa first word appears in the
                // upper-cased file name or sheet name.
                if (!okEmpresa && cmbEmpresa.SelectedIndex == 0)
                {
                    // Si no viene la columna de empresa, se intenta deducir del archivo.
                    string emp = Cat.Empresas.Select(e => Cat.G(e, 0))
                        .FirstOrDefault(e => e != "" && (Path.GetFileName(txtArchivo.Text).ToUpperInvariant().Contains(Txt.ClaveEmpresa(e).Split(' ')[0])
                                                      || cmbHoja.Text.ToUpperInvariant().Contains(Txt.ClaveEmpresa(e).Split(' ')[0])));
                    if (emp != null) cmbEmpresa.SelectedItem = emp;
                }
                // A missing cédula column only turns the message red; the import button is still
                // enabled, and Importar checks this again.
                lblInfo.ForeColor = okCedula ? Tema.Gris : Tema.Rojo;
                lblInfo.Text = (okCedula ? "" : "No se encontró la columna de cédula: elíjala en la tabla.\n")
                    + filasDatos + " fila(s) de datos debajo de los encabezados (fila " + (hoja.FilaEncabezado + 1) + " del Excel)."
                    + (okEmpresa ? "" : "  El archivo no trae columna de empresa: elija la empresa arriba.");
                bImportar.Enabled = true;
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo leer la hoja: " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// The sample comes from the first data row with any non-empty cell. A column past that
        /// row's length, or one set to not import, shows an empty sample.
        /// </summary>
        private void Ejemplo(int fila)
        {
            if (hoja == null) return;
            int col = Columna(fila);
            var muestra = hoja.Filas.Skip(hoja.FilaEncabezado + 1).FirstOrDefault(x => x.Any(c => c != ""));
            grid.Rows[fila].Cells[2].Value = col >= 0 && muestra != null && col < muestra.Length ? muestra[col] : "";
        }

        /// <summary>Índice de columna elegido en la fila (-1 si no se importa).</summary>
        private int Columna(int fila)
        {
            // An unset cell converts to an empty string and counts as not imported.
            string val = Convert.ToString(grid.Rows[fila].Cells[1].Value);
            if (val == "" || val == NoImportar) return -1;
            var items = ((DataGridViewComboBoxColumn)grid.Columns[1]).Items.Cast<object>().Select(o => o.ToString()).ToList();
            // Subtracting one undoes the NoImportar offset: a label at item 2 gives column 1. A
            // value missing from the list gives -2, which is still negative.
            return items.IndexOf(val) - 1;
        }

        private Dictionary<string, int> Mapa()
        {
            var m = new Dictionary<string, int>();
            // Keys come from the row Tags set in CargarHoja; each value is a column index, or
            // negative to skip that field.
            for (int i = 0; i < grid.Rows.Count; i++) m[(string)grid.Rows[i].Tag] = Columna(i);
            return m;
        }

        private void Importar()
        {
            if (hoja == null) return;
            var mapa = Mapa();
            // The cédula is mandatory. The name can come from a full-name column or from either
            // surname column.
            if (mapa["CEDULA"] < 0) { Tema.Error(this, "Indique la columna de la cédula."); return; }
            if (mapa["NOMBRE COMPLETO"] < 0 && mapa["APELLIDO_1"] < 0 && mapa["APELLIDOS"] < 0)
            { Tema.Error(this, "Indique la columna del nombre (completo o apellidos y nombres)."); return; }
            // An empty company tells ImportNomina.Importar to read the company per row, so a
            // company column is then required.
            string empresa = cmbEmpresa.SelectedIndex > 0 ? cmbEmpresa.SelectedItem.ToString() : "";
            if (empresa == "" && mapa["NOMBRE_EMPRESA"] < 0)
            { Tema.Error(this, "El archivo no trae la empresa: elíjala en la lista Empresa."); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                // Syncs the roster data before the review step, which compares the sheet against
                // it together with the file's last-write time. If RevisarNomina returns false, the
                // import ends without a message.
                Db.Sincronizar("Nomina");
                Cursor = Cursors.Default;
                if (!CambiosBarco.RevisarNomina(this, hoja, mapa, File.GetLastWriteTime(txtArchivo.Text))) return;
                Cursor = Cursors.WaitCursor;
                // This first call, made with true, only supplies the counts and warnings for the
                // confirmation prompt. The second call, made with false, runs after the user
                // answers yes.
                ImportNomina.Resultado prueba = ImportNomina.Importar(hoja, mapa, empresa, chkInactivar.Checked, true);
                Cursor = Cursors.Default;
                string resumen =
                      "Nuevos: " + prueba.Nuevos
                    + "\nActualizados: " + prueba.Actualizados
                    + "\nSin cambios: " + prueba.SinCambios
                    + (chkInactivar.Checked ? "\nPasan a INACTIVO (ya no están en el archivo): " + prueba.Inactivados : "")
                    + "\nFilas omitidas: " + prueba.Omitidos
                    + (prueba.Avisos.Count > 0 ? "\n\n" + string.Join("\n", prueba.Avisos.Take(8)) : "");
                if (!Tema.Pregunta(this, "Se va a cargar la nómina" + (empresa != "" ? " de " + empresa : "") + ":\n\n" + resumen + "\n\nAntes se hace una copia de seguridad de la base. ¿Continuar?")) return;
                Cursor = Cursors.WaitCursor;
                ImportNomina.Resultado r = ImportNomina.Importar(hoja, mapa, empresa, chkInactivar.Checked, false);
                // Errors from the post-import step are ignored so that a finished import still
                // reports success.
                try { CambiosBarco.DespuesDeImportarNomina(); } catch { }
                Cursor = Cursors.Default;
                Tema.Info(this, "Nómina cargada.\n\nNuevos: " + r.Nuevos + "   Actualizados: " + r.Actualizados + "   Inactivados: " + r.Inactivados + "   Omitidos: " + r.Omitidos
                    + (r.Respaldo != null ? "\n\nCopia de seguridad previa: " + Path.GetFileName(r.Respaldo) : "")
                    + "\n\nLas demás computadoras verán la nómina nueva en la próxima actualización (al pulsar Actualizar o al volver a abrir CALNEVEX).");
                // Setting OK before closing tells the caller that the roster was loaded.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo importar: " + ex.Message); }
        }
    }
}
