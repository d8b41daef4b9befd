/*
 * Provides a Windows Forms window for editing the shared catalogs kept in the database: personnel,
 * mail recipients, indication templates, the risk matrix, professionals, companies, dropdown lists
 * and document codes. Each tab builds a grid through Grilla. CargarTodo reads every catalog into
 * its grid with Llenar, and Guardar writes one grid's rows back through Db.GuardarCatalogo and
 * then reloads Cat. On the personnel tab, columns 6–11 are not stored; PintarUsuarios fills them
 * from Usuarios, Bajas and the signature classes after every load or change. Every per-person
 * action starts from FilaPersona, and deactivation and reactivation also require the signed-in
 * administrator's PIN.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WfMessageBox = System.Windows.Forms.MessageBox;

namespace Calnevex
{
    /// <summary>
    /// Tabs are added in construction order, and the grid fields keep the grids so CargarTodo and
    /// the per-person actions can reach them after construction.
    /// </summary>
    public class FormAdministracion : Form
    {
        TabControl tabs;
        DataGridView gPer, gCor, gPla, gMat, gPro, gEmp, gLis;
        TextBox txtPlaTexto;
        ComboBox cmbLista;
        /// <summary>
        /// Set while a template's text is being loaded into txtPlaTexto, so that the resulting
        /// TextChanged does not write the text back into the grid cell as if it were an edit.
        /// </summary>
        bool cambiando;

        /// <summary>
        /// All pages must exist before CargarTodo runs, because it fills gPer, gPla, gMat and the
        /// other grids and selects the first entry of cmbLista.
        /// </summary>
        public FormAdministracion()
        {
            Ui.Ventana(this, "Administración", 1200, 760);
            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
            Controls.Add(tabs);
            Controls.Add(Ui.Cabecera(this, "Administración de CALNEVEX  ·  los cambios se guardan en la base compartida y los ven todas las computadoras"));
            // Twelve columns are shown but nCols is 6, so Guardar stores only Nombre through
            // Teléfono; PIN, recovery mail, admin, signatures and status are recomputed by
            // PintarUsuarios.
            gPer = Pagina("Personal y usuarios",
                "Personal del dispensario. Las INICIALES identifican a cada usuario y a su PIN: no las repita ni las cambie a alguien que ya tiene PIN.",
                new[] { "Nombre|26", "Cargo|16", "Iniciales|7", "Reg. MSP|9", "Correo|17", "Teléfono|9", "PIN|5", "Correo de recuperación|14", "Admin.|5", "Firma escaneada|7", "Firma .p12|9", "Estado|9" },
                "PERSONAL", 6, true);
            // Saved as three columns per row in the CORREOS catalog.
            gCor = Pagina("Correos por área",
                "Destinatarios de los correos. En «Área o rol» puede usar * como comodín: *TALENTO HUMANO*, *NOMINA*, *GARITA*, *ESTADISTICA*, *DISPENSARIO*, o el nombre del área tal como está en la nómina. Varios correos se separan con punto y coma.",
                new[] { "Empresa|22", "Área o rol|30", "Correo(s)|48" }, "CORREOS", 3, false);
            gPla = PaginaPlantillas();
            gMat = PaginaMatriz();
            // The name must match the personnel name, because the grid stores it as typed and this
            // tab does no lookup.
            gPro = Pagina("Profesionales",
                "Código médico que se imprime en la ficha ocupacional y en el certificado (si no está aquí se usa el Reg. MSP del personal).",
                new[] { "Nombre (igual que en Personal)|60", "Código médico|40" }, "PROFESIONALES", 2, false);
            gEmp = Pagina("Empresas",
                "Datos de cada empresa para la ficha (RUC, CIIU, establecimiento) y el archivo de logo (en CALNEVEX\\Logos) para el modo de logo por empresa.",
                new[] { "Nombre|24", "RUC|12", "CIIU|10", "Establecimiento / centro de trabajo|24", "Actividad|18", "Archivo de logo|12" }, "EMPRESAS", 6, false);
            // PaginaListas also sets cmbLista, which CargarTodo uses to load the first list.
            gLis = PaginaListas();
            PaginaDocumentos();
            // The rest-report tab is built by ReporteDescansos itself and only receives the tab
            // control.
            ReporteDescansos.Pagina(tabs);
            // A read failure is reported inside CargarTodo, so the window still opens with
            // whatever was loaded.
            CargarTodo();
        }

        /// <summary>
        /// Each spec is "Header|weight"; for example "Nombre|26" gives header "Nombre" with
        /// FillWeight 26. A spec without a numeric part after the pipe makes int.Parse throw.
        /// </summary>
        DataGridView Grilla(string[] cols)
        {
            var g = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true,
                RowHeadersWidth = 26, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect };
            g.ColumnHeadersDefaultCellStyle.BackColor = Tema.Celeste;
            g.ColumnHeadersDefaultCellStyle.Font = Tema.Negrita;
            g.ColumnHeadersHeight = 30;
            foreach (var c in cols)
                g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.Split('|')[0],
                    FillWeight = int.Parse(c.Split('|')[1]), SortMode = DataGridViewColumnSortMode.Automatic });
            return g;
        }

        /// <summary>Añade una pestaña con barra de búsqueda y botón «Guardar». Si personal=true
        /// muestra y protege las columnas calculadas (PIN, correo de recuperación...).</summary>
        DataGridView Pagina(string titulo, string ayuda, string[] cols, string catalogo, int nCols, bool personal)
        {
            var p = new TabPage(titulo) { BackColor = Color.White };
            var top = new Panel { Dock = DockStyle.Top, Height = 86 };
            var lbl = Tema.Lbl(top, ayuda, 10, 4, 1150, false);
            lbl.Height = 36;
            lbl.ForeColor = Tema.Gris;
            Tema.Lbl(top, "Buscar:", 10, 50, 52, false);
            var txt = Tema.Txt(top, 64, 48, 260, false, 24);
            var btn = Tema.Btn(top, "Guardar cambios", 1010, 46, 150, Tema.Verde, 30);
            var g = Grilla(cols);
            // The Fill grid is added before the Top panel; WinForms docks later-added controls
            // first, so the panel takes the top strip and the grid fills what remains.
            p.Controls.Add(g);
            p.Controls.Add(top);
            tabs.TabPages.Add(p);
            // Filters on every cell of the row, because no column index is passed.
            txt.TextChanged += delegate { Filtrar(g, txt.Text); };
            // With a null order Guardar stores columns 0 to nCols-1 in grid order.
            btn.Click += delegate { Guardar(g, catalogo, nCols, personal, null); };

            if (personal)
            {
                // columnas calculadas (se ven pero no se editan: se generan solas)
                for (int c = 6; c < 12; c++) { g.Columns[c].ReadOnly = true; g.Columns[c].DefaultCellStyle.ForeColor = Tema.Gris; }
                // The taller panel makes room for the second row of buttons placed at y=84.
                top.Height = 122;
                var btnFirma = Tema.Btn(top, "Firma escaneada...", 340, 84, 170, null, 30);
                var btnP12 = Tema.Btn(top, "Firma electrónica .p12...", 518, 84, 200, null, 30);
                var btnBaja = Tema.Btn(top, "Dar de baja...", 726, 84, 130, Tema.Rojo, 30);
                var btnReact = Tema.Btn(top, "Reactivar...", 864, 84, 110, null, 30);
                var btnHist = Tema.Btn(top, "Historial", 982, 84, 90, null, 30);
                var tip = new ToolTip();
                tip.SetToolTip(btnP12, "El .p12 solo lo registra y lo usa su dueño (con su PIN).");
                tip.SetToolTip(btnBaja, "Para quien ya no trabaja aquí: no se borra (su nombre sigue en lo antiguo), pero pierde el acceso, el .p12 y la firma escaneada.");
                btnBaja.Click += delegate { DarDeBaja(); };
                btnReact.Click += delegate { Reactivar(); };
                // An empty history string is taken to mean there are no deactivations or
                // reactivations.
                btnHist.Click += delegate { string h = Bajas.Historial(); Tema.Info(this, h == "" ? "Sin bajas ni reactivaciones registradas." : h); };
                btnFirma.Click += delegate { FirmaEscaneadaPersona(); };
                btnP12.Click += delegate { FirmaP12Persona(); };
                var btnPin2 = Tema.Btn(top, "Restablecer PIN", 340, 46, 140, null, 30);
                var btnMail = Tema.Btn(top, "Correo de recuperación", 488, 46, 180, null, 30);
                var btnAdmin = Tema.Btn(top, "Administrador sí / no", 676, 46, 170, null, 30);
                btnPin2.Click += delegate { RestablecerPin(); };
                btnMail.Click += delegate { CambiarCorreo(); };
                btnAdmin.Click += delegate { CambiarAdmin(); };
            }
            return g;
        }

        /// <summary>Pestaña de plantillas: tabla + caja donde se edita el texto largo de la plantilla
        /// seleccionada (el texto no cabe en la celda).</summary>
        DataGridView PaginaPlantillas()
        {
            // The grid holds ID, name and doctor, plus a hidden fourth column with the full text,
            // which is edited in the box below the grid.
            var p = new TabPage("Plantillas de indicaciones") { BackColor = Color.White };
            var top = new Panel { Dock = DockStyle.Top, Height = 86 };
            var lbl = Tema.Lbl(top, "Textos que se insertan en las indicaciones de la consulta. Elija una plantilla en la lista y edite su texto abajo. Médico: déjelo vacío para que la vean todos.", 10, 4, 1150, false);
            lbl.Height = 36;
            lbl.ForeColor = Tema.Gris;
            var btn = Tema.Btn(top, "Guardar cambios", 1010, 46, 150, Tema.Verde, 30);
            var g = Grilla(new[] { "ID|10", "Nombre de la plantilla|50", "Médico|40" });
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Texto", Visible = false });
            // Whole-row single selection keeps CurrentRow equal to the template being edited, so
            // the text box always maps to one row.
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            var caja = new Panel { Dock = DockStyle.Bottom, Height = 250, Padding = new Padding(10) };
            var lblTexto = new Label { Text = "Texto de la plantilla seleccionada:", Dock = DockStyle.Top, Height = 22, Font = Tema.Negrita };
            txtPlaTexto = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = Tema.Normal, AcceptsReturn = true };
            caja.Controls.Add(txtPlaTexto);
            caja.Controls.Add(lblTexto);
            p.Controls.Add(g);
            p.Controls.Add(caja);
            p.Controls.Add(top);
            tabs.TabPages.Add(p);
            // Loads the selected row's hidden text into the box. Line breaks are first collapsed
            // to LF and then every LF is expanded to CRLF, so "a\nb\r\nc" shows as three lines in
            // the multiline TextBox.
            g.SelectionChanged += delegate
            {
                cambiando = true;
                var f = g.CurrentRow;
                txtPlaTexto.Text = f != null && !f.IsNewRow ? Convert.ToString(f.Cells[3].Value).Replace("\r\n", "\n").Replace("\n", "\r\n") : "";
                // The new-row placeholder has no template behind it, so the box is cleared and
                // disabled while it is current.
                txtPlaTexto.Enabled = f != null && !f.IsNewRow;
                cambiando = false;
            };
            // Copies each keystroke into the hidden cell so Guardar, which reads only cells, picks
            // up the edited text.
            txtPlaTexto.TextChanged += delegate
            {
                if (cambiando) return;
                var f = g.CurrentRow;
                if (f != null && !f.IsNewRow) f.Cells[3].Value = txtPlaTexto.Text;
            };
            // ID automático: las filas con nombre y sin ID reciben el siguiente número libre al guardar.
            btn.Click += delegate
            {
                // A row that has a name but no ID gets the next number after the highest numeric
                // ID in the grid. Rows that already have an ID keep it.
                int max = 0, num;
                // For example, IDs "3", "7", "x" and blank give max 7, so the first named row
                // without an ID gets "8" and the next gets "9". Non-numeric IDs are ignored when
                // finding the maximum.
                foreach (DataGridViewRow fr in g.Rows)
                    if (!fr.IsNewRow && int.TryParse(Convert.ToString(fr.Cells[0].Value).Trim(), out num) && num > max) max = num;
                for (int i = 0; i < g.Rows.Count; i++)
                    if (!g.Rows[i].IsNewRow && Convert.ToString(g.Rows[i].Cells[0].Value).Trim() == ""
                        && Convert.ToString(g.Rows[i].Cells[1].Value).Trim() != "")
                        g.Rows[i].Cells[0].Value = (++max).ToString();
                // The order {0,1,3,2} writes ID, name, text, doctor, which is the catalog layout
                // that CargarTodo reads back into grid order ID, name, doctor, text.
                Guardar(g, "PLANTILLAS", 4, false, new[] { 0, 1, 3, 2 });
            };
            return g;
        }

        /// <summary>Pestaña de la matriz de riesgos: puesto de trabajo + N° de actividad + actividad
        /// + riesgo + medida (+ departamento). Se cruza con el puesto de cada persona para llenar la
        /// ficha ocupacional. La columna «Riesgo» del catálogo siempre es el CÓDIGO.</summary>
        DataGridView PaginaMatriz()
        {
            // Columns 0–5 are stored, and column 6 is a read-only label derived from the code in
            // column 3.
            var p = new TabPage("Matriz de riesgos") { BackColor = Color.White };
            var top = new Panel { Dock = DockStyle.Top, Height = 86 };
            var lbl = Tema.Lbl(top, "Riesgos y medidas preventivas por puesto de trabajo. La ficha ocupacional marca los riesgos del puesto con esta matriz. Escriba el puesto exactamente como está en la nómina.", 10, 4, 1150, false);
            lbl.Height = 36;
            lbl.ForeColor = Tema.Gris;
            Tema.Lbl(top, "Buscar puesto:", 10, 50, 100, false);
            var txt = Tema.Txt(top, 112, 48, 300, false, 24);
            var info = Tema.Lbl(top, "", 424, 50, 560, false);
            info.ForeColor = Tema.Gris;
            var btn = Tema.Btn(top, "Guardar cambios", 1010, 46, 150, Tema.Verde, 30);
            var g = Grilla(new[] { "Puesto de trabajo|22", "N° act.|5", "Actividad|20" });
            // Riesgo = CÓDIGO (se elige de la lista de códigos).
            var cbxR = new DataGridViewComboBoxColumn { HeaderText = "Código de riesgo", FillWeight = 16,
                FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton };
            // The combo offers only the first element of each FichaCampos.Riesgos entry; Llenar
            // adds any other stored code so it can still be displayed.
            foreach (var r in FichaCampos.Riesgos) cbxR.Items.Add(r[0]);
            g.Columns.Add(cbxR);
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Medida preventiva|", FillWeight = 22 });
            // This column is created directly, not through Grilla, so its header is set here
            // without the pipe.
            g.Columns[4].HeaderText = "Medida preventiva";
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Departamento", FillWeight = 10 });
            // Not saved: Guardar stores six columns, so this label is rebuilt by EtiquetaRiesgo on
            // every load and every code change.
            var colRiesgo = new DataGridViewTextBoxColumn { HeaderText = "Riesgo", FillWeight = 14, ReadOnly = true };
            g.Columns.Add(colRiesgo);
            g.Columns[6].DefaultCellStyle.ForeColor = Tema.Gris;
            // Suppresses the grid's default data-error dialog, for example for a combo value the
            // column cannot display.
            g.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            // Only a change to the risk code column refreshes that row's label.
            g.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == 3) EtiquetaRiesgo(g.Rows[e.RowIndex]);
            };
            // When ExtGrilla.EsComboSucio reports a pending combo edit, the edit is committed at
            // once, so CellValueChanged and the label update fire when a code is picked rather
            // than when the cell is left.
            g.CurrentCellDirtyStateChanged += delegate { if (ExtGrilla.EsComboSucio(g)) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            p.Controls.Add(g);
            p.Controls.Add(top);
            tabs.TabPages.Add(p);
            // The search looks only at the job column, and the counter counts visible data rows,
            // leaving out the new-row placeholder.
            txt.TextChanged += delegate { Filtrar(g, txt.Text, 0); info.Text = g.Rows.Cast<DataGridViewRow>().Count(r => r.Visible && !r.IsNewRow) + " fila(s)"; };
            // Stores job, activity number, activity, risk code, preventive measure and department.
            btn.Click += delegate { Guardar(g, "MATRIZ_RIESGOS", 6, false, null); };
            return g;
        }

        DataGridView PaginaListas()
        {
            var p = new TabPage("Listas") { BackColor = Color.White };
            var top = new Panel { Dock = DockStyle.Top, Height = 86 };
            var lbl = Tema.Lbl(top, "Opciones de las listas desplegables. Cambiar el nombre de una opción no cambia los registros que ya la usan.", 10, 4, 1150, false);
            lbl.Height = 36;
            lbl.ForeColor = Tema.Gris;
            Tema.Lbl(top, "Lista:", 10, 50, 46, false);
            // The combo shows each list's label (Listas[i][1]), and its index maps back to the
            // catalog key in Listas[i][0].
            cmbLista = Tema.Combo(top, 58, 48, 320, Listas.Select(x => (object)x[1]), true);
            var btn = Tema.Btn(top, "Guardar cambios", 1010, 46, 150, Tema.Verde, 30);
            var g = Grilla(new[] { "Opción|100" });
            p.Controls.Add(g);
            p.Controls.Add(top);
            tabs.TabPages.Add(p);
            // Switching lists reloads the grid from that list's catalog, so unsaved edits to the
            // previous list are discarded.
            cmbLista.SelectedIndexChanged += delegate { Llenar(g, Db.LeerCatalogo(Listas[cmbLista.SelectedIndex][0]), 1); };
            // Saves to the list currently selected, and does nothing while no list is selected.
            btn.Click += delegate { if (cmbLista.SelectedIndex >= 0) Guardar(g, Listas[cmbLista.SelectedIndex][0], 1, false, null); };
            return g;
        }

        TextBox txtLugar;
        DataGridView gDoc;

        void PaginaDocumentos()
        {
            // The document codes are a fixed set from CodigosDoc: rows cannot be added and the key
            // column is read-only, so only document name, code, revision and date are editable.
            var p = new TabPage("Documentos") { BackColor = Color.White };
            var top = new Panel { Dock = DockStyle.Top, Height = 86 };
            var lbl = Tema.Lbl(top, "Código, revisión y fecha de revisión que se imprimen en el encabezado y el pie de cada documento (formato único de CALNEVEX).", 10, 4, 1150, false);
            lbl.Height = 36;
            lbl.ForeColor = Tema.Gris;
            Tema.Lbl(top, "Lugar de emisión:", 10, 50, 120, false);
            txtLugar = Tema.Txt(top, 132, 48, 200, false, 24);
            txtLugar.Text = CodigosDoc.Lugar();
            Tema.Lbl(top, "Logo en los documentos:", 360, 50, 150, false);
            var cLogo = Tema.Combo(top, 512, 48, 330, new object[] { "GRUPO - logo principal (Logos\\GRUPO.png) en todo", "EMPRESA - logo de la empresa del colaborador" }, true);
            // Any mode other than "EMPRESA" is shown as the group-logo option.
            cLogo.SelectedIndex = Cat.ModoLogo == "EMPRESA" ? 1 : 0;
            var btn = Tema.Btn(top, "Guardar cambios", 1010, 46, 150, Tema.Verde, 30);
            gDoc = Grilla(new[] { "Clave|18", "Documento|42", "Código|14", "Revisión|10", "Fecha de revisión|16" });
            gDoc.AllowUserToAddRows = false;
            gDoc.Columns[0].ReadOnly = true;
            gDoc.Columns[0].DefaultCellStyle.ForeColor = Tema.Gris;
            p.Controls.Add(gDoc);
            p.Controls.Add(top);
            tabs.TabPages.Add(p);
            foreach (var doc in CodigosDoc.Todos()) gDoc.Rows.Add(doc[0], doc[1], doc[2], doc[3], doc[4]);
            btn.Click += delegate
            {
                gDoc.EndEdit();
                // All five columns are saved for every row, including rows whose values are all
                // blank.
                var filas = gDoc.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Enumerable.Range(0, 5).Select(i => Convert.ToString(r.Cells[i].Value).Trim()).ToArray()).ToList();
                try
                {
                    using (OleDbConnection cn = Db.Abrir()) Db.GuardarCatalogo(cn, "DOC_CODIGOS", filas);
                    // A blank place of issue leaves the stored value unchanged instead of clearing
                    // it.
                    if (txtLugar.Text.Trim() != "") Db.GuardarConfig("LUGAR_EMISION", txtLugar.Text.Trim());
                    // The in-memory mode is updated along with the stored setting, so documents
                    // produced in this session use the new logo mode.
                    Cat.ModoLogo = cLogo.SelectedIndex == 1 ? "EMPRESA" : "GRUPO";
                    Db.GuardarConfig("MODO_LOGO", Cat.ModoLogo);
                    Tema.Info(this, "Guardado.");
                } catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
            };
        }

        // ---------- lectura y escritura ----------

        void CargarTodo()
        {
            // A single try covers all catalogs, so an exception stops the loading of the catalogs
            // after the one that failed.
            try
            {
                Cursor = Cursors.WaitCursor;
                Llenar(gPer, Db.LeerCatalogo("PERSONAL"), 6);
                // Must follow the Llenar call for gPer, because Llenar clears the rows that
                // PintarUsuarios fills.
                PintarUsuarios();
                Llenar(gCor, Db.LeerCatalogo("CORREOS"), 3);
                var plas = Db.LeerCatalogo("PLANTILLAS");
                // Templates are loaded by hand because the grid order (ID, name, doctor, text)
                // differs from the catalog order (ID, name, text, doctor), and f[2] is read only
                // when the row has it.
                gPla.Rows.Clear();
                foreach (var f in plas.Where(x => x.Any(v => v.Trim() != "")))
                    gPla.Rows.Add(Cat.G(f, 0), Cat.G(f, 1), Cat.G(f, 3), f.Length > 2 ? f[2] : "");
                Llenar(gMat, Db.LeerCatalogo("MATRIZ_RIESGOS"), 6);
                // Llenar does not raise the label logic for loaded codes, so each row's risk label
                // is computed here.
                foreach (DataGridViewRow rm in gMat.Rows) if (!rm.IsNewRow) EtiquetaRiesgo(rm);
                Llenar(gPro, Db.LeerCatalogo("PROFESIONALES"), 2);
                Llenar(gEmp, Db.LeerCatalogo("EMPRESAS"), 6);
                // Selecting the first list loads its options into gLis through the
                // SelectedIndexChanged handler when this changes the selection.
                cmbLista.SelectedIndex = 0;
            }
            catch (Exception ex) { Tema.Error(this, "No se pudieron leer los catálogos: " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Fills the first n cells of each catalog row whose fields are not all blank; Cat.G
        /// supplies field i of the row. An empty list leaves the grid with only the new-row
        /// placeholder.
        /// </summary>
        static void Llenar(DataGridView g, List<string[]> filas, int n)
        {
            g.Rows.Clear();
            foreach (var f in filas.Where(x => x.Any(v => v.Trim() != "")))
            {
                var vals = new object[n];
                for (int i = 0; i < n; i++) vals[i] = Cat.G(f, i);
                int idx = g.Rows.Add();
                for (int i = 0; i < n; i++)
                {
                    var c = g.Rows[idx].Cells[i];
                    // A stored value missing from a combo column's items is added first, so a code
                    // no longer in the list still appears in the cell.
                    if (c is DataGridViewComboBoxCell && vals[i] != null && Convert.ToString(vals[i]) != "")
                    {
                        var cbx = (DataGridViewComboBoxColumn)g.Columns[i];
                        if (!cbx.Items.Contains(vals[i])) cbx.Items.Add(vals[i]);
                    }
                    c.Value = vals[i];
                }
            }
        }

        /// <summary>
        /// A known code shows its second and third fields joined by ": ", an unknown non-blank code
        /// shows "(código no reconocido)", and a blank code shows nothing.
        /// </summary>
        static void EtiquetaRiesgo(DataGridViewRow r)
        {
            var cod = Convert.ToString(r.Cells[3].Value);
            var ficha = FichaCampos.Riesgos.FirstOrDefault(z => z[0] == cod);
            r.Cells[6].Value = ficha != null ? ficha[1] + ": " + ficha[2] : (cod != "" ? "(código no reconocido)" : "");
        }

        /// <summary>
        /// Normalizes the search text and each cell with Txt.Norm before a substring test; an empty
        /// search shows every row. soloColumna -1 searches every cell, and any other value searches
        /// that column only.
        /// </summary>
        static void Filtrar(DataGridView g, string texto, int soloColumna = -1)
        {
            string b = Txt.Norm(texto);
            // DataGridView refuses to hide the row that holds the current cell, so the current
            // cell is cleared before any row is hidden.
            g.CurrentCell = null;
            foreach (DataGridViewRow r in g.Rows)
            {
                if (r.IsNewRow) continue;
                r.Visible = b == "" || r.Cells.Cast<DataGridViewCell>()
                    .Where(c => soloColumna < 0 || c.ColumnIndex == soloColumna)
                    .Any(c => Txt.Norm(Convert.ToString(c.Value)).Contains(b));
            }
        }

        /// <summary>
        /// Builds one string array per non-placeholder row from the columns in orden, or from
        /// 0..n-1 when orden is null, with trimmed values. Rows whose saved values are all blank
        /// are dropped, and nothing is written until the user confirms.
        /// </summary>
        void Guardar(DataGridView g, string catalogo, int n, bool personal, int[] orden = null)
        {
            // Commits an edit still open in a cell; without it the last typed value would not be
            // read.
            g.EndEdit();
            var filas = new List<string[]>();
            foreach (DataGridViewRow r in g.Rows)
            {
                if (r.IsNewRow) continue;
                var o = orden ?? Enumerable.Range(0, n).ToArray();
                var f = o.Select(i => Convert.ToString(r.Cells[i].Value).Trim()).ToArray();
                if (!f.All(v => v == "")) filas.Add(f);
            }
            if (personal)
            {
                // Personnel rules: every row needs initials, initials must be unique regardless of
                // case, and at least one cargo must contain "MEDICO" after Txt.Norm. For example,
                // "ab" and "AB" both group under "AB" and block the save.
                var faltan = filas.Where(f => f[2] == "").Select(f => f[0]).ToList();
                if (faltan.Count > 0) { Tema.Error(this, "Falta la columna Iniciales de: " + string.Join(", ", faltan)); return; }
                var dup = filas.Where(f => f[2] != "").GroupBy(f => f[2].ToUpperInvariant()).Where(x => x.Count() > 1).Select(x => x.Key).ToList();
                if (dup.Count > 0) { Tema.Error(this, "Iniciales repetidas: " + string.Join(", ", dup) + ". Cada persona debe tener iniciales distintas (identifican su PIN)."); return; }
                if (!filas.Any(f => Txt.Norm(f[1]).Contains("MEDICO"))) { Tema.Error(this, "Debe quedar al menos una persona con cargo de médico."); return; }
                // Initials are stored in upper case to match the upper-case lookups in
                // PintarUsuarios and the per-person actions.
                foreach (var f in filas) f[2] = f[2].ToUpperInvariant();
            }
            if (!Tema.Pregunta(this, "¿Guardar " + filas.Count + " fila(s) en «" + tabs.SelectedTab.Text + "»?\nLos cambios se ven en todas las computadoras al volver a abrir CALNEVEX.")) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                using (OleDbConnection cn = Db.Abrir()) Db.GuardarCatalogo(cn, catalogo, filas);
                // Reloads the shared in-memory catalogs so the rest of the program sees the saved
                // rows.
                Cat.Cargar();
                // The grid itself is not reloaded, so the computed personnel columns are refreshed
                // here for any added or renamed initials.
                if (personal) PintarUsuarios();
                Cursor = Cursors.Default;
                Tema.Info(this, "Guardado.");
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }

        // ---------- personal: usuarios, PIN, recuperación, firma ----------

        void PintarUsuarios()
        {
            // Rows are matched by upper-cased initials against the admin list and the deactivation
            // records. A row without initials has all six computed cells cleared.
            var admins = Usuarios.Admins();
            var bajas = Bajas.Leer();
            foreach (DataGridViewRow r in gPer.Rows)
            {
                if (r.IsNewRow) continue;
                string ini = Convert.ToString(r.Cells[2].Value).Trim().ToUpperInvariant();
                if (ini == "")
                {
                    r.Cells[6].Value = r.Cells[7].Value = r.Cells[8].Value = r.Cells[9].Value = r.Cells[10].Value = r.Cells[11].Value = "";
                    continue;
                }
                string[] baja;
                bool inactivo = bajas.TryGetValue(ini, out baja);
                // An inactive row shows the first space-separated part of the record's first
                // field.
                r.Cells[11].Value = inactivo ? ("INACTIVO desde " + baja[0].Split(' ')[0]) : "Activo";
                r.DefaultCellStyle.ForeColor = inactivo ? System.Drawing.Color.Gray : System.Drawing.Color.Empty;
                r.DefaultCellStyle.BackColor = inactivo ? System.Drawing.Color.FromArgb(242, 242, 242) : System.Drawing.Color.Empty;
                r.Cells[9].Value = FirmaEscaneada.Archivo(new Persona { Iniciales = ini }) != null ? "Sí" : "";
                r.Cells[10].Value = FirmaElectronica.Estado(ini);
                r.Cells[6].Value = Usuarios.TienePin(ini) ? "Sí" : "No";
                r.Cells[7].Value = Usuarios.CorreoRecuperacion(ini);
                r.Cells[8].Value = admins.Contains(ini) ? "Sí" : "";
            }
        }

        /// <summary>
        /// Every per-person action starts here; a null result means an error has already been
        /// shown, and the caller just returns.
        /// </summary>
        DataGridViewRow FilaPersona()
        {
            var r = gPer.CurrentRow;
            if (r == null || r.IsNewRow || Convert.ToString(r.Cells[2].Value).Trim() == "") { Tema.Error(this, "Seleccione una persona (con iniciales) en la tabla."); return null; }
            return r;
        }

        void RestablecerPin()
        {
            var r = FilaPersona();
            if (r == null) return;
            string nom = Convert.ToString(r.Cells[0].Value), ini = Convert.ToString(r.Cells[2].Value).Trim().ToUpperInvariant();
            // With no PIN stored there is nothing to clear, so no confirmation is asked for.
            if (!Usuarios.TienePin(ini)) { Tema.Info(this, nom + " no tiene PIN todavía: lo creará la próxima vez que inicie sesión."); return; }
            if (!Tema.Pregunta(this, "¿Borrar el PIN de " + nom + "?\n\nLa próxima vez que inicie sesión (en la app o en el Excel) deberá crear uno nuevo.")) return;
            try { Usuarios.BorrarPin(ini); PintarUsuarios(); Tema.Info(this, "PIN de " + nom + " borrado."); }
            catch (Exception ex) { Tema.Error(this, "No se pudo borrar: " + ex.Message); }
        }

        void CambiarCorreo()
        {
            var r = FilaPersona();
            if (r == null) return;
            string nom = Convert.ToString(r.Cells[0].Value), ini = Convert.ToString(r.Cells[2].Value).Trim().ToUpperInvariant();
            // Proposes the current recovery mail, or the row's Correo column when there is none. A
            // null result means cancel, and an empty string removes the recovery mail.
            var correo = FormTexto.Pedir(this, "Correo de recuperación", "Correo al que se enviará el código si " + nom + " olvida su PIN (vacío = quitar):",
                                         Usuarios.CorreoRecuperacion(ini) != "" ? Usuarios.CorreoRecuperacion(ini) : Convert.ToString(r.Cells[4].Value));
            if (correo == null) return;
            if (correo != "" && !Usuarios.CorreoValido(correo)) { Tema.Error(this, "El correo no es válido."); return; }
            try { Usuarios.GuardarCorreoRecuperacion(ini, correo); PintarUsuarios(); }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }

        /// <summary>
        /// Prefers the loaded catalog person with these initials and otherwise builds one from the
        /// grid's name and initials, as happens for a row typed but not yet saved.
        /// </summary>
        Persona PersonaDeFila(DataGridViewRow r)
        {
            string ini = Convert.ToString(r.Cells[2].Value).Trim().ToUpperInvariant();
            var p = Cat.PorIniciales(ini) ?? new Persona { Nombre = Convert.ToString(r.Cells[0].Value), Iniciales = ini };
            return p;
        }

        /// <summary>
        /// Returns true only when the session user is an administrator and re-enters their own PIN,
        /// whose hash, computed with their initials, equals the stored one. A cancelled PIN prompt
        /// returns false without a message.
        /// </summary>
        bool PinAdmin(string accion)
        {
            var admin = Sesion.Usuario;
            if (admin == null || !Usuarios.EsAdmin(admin)) { Tema.Error(this, "Solo el administrador de CALNEVEX puede " + accion + "."); return false; }
            string pin = FormPin.Pedir(this, "Para " + accion + ", escriba SU PIN de administrador (" + admin.Nombre + "):", true, 6);
            if (pin == null) return false;
            if (Cat.HashPin(admin.Iniciales, pin) != Cat.PinGuardado(admin.Iniciales)) { Tema.Error(this, "PIN incorrecto."); return false; }
            return true;
        }

        /// <summary>
        /// The order is: stop if already inactive, confirm, ask for a reason, check the admin PIN,
        /// then record the deactivation and show the message Bajas returns.
        /// </summary>
        void DarDeBaja()
        {
            var r = FilaPersona();
            if (r == null) return;
            var p = PersonaDeFila(r);
            if (Bajas.EsInactivo(p.Iniciales)) { Tema.Info(this, p.Nombre + " ya está dado de baja."); return; }
            if (!Tema.Pregunta(this, "¿Dar de baja a " + p.Nombre + " (" + p.Iniciales + ")?\n\n" +
                "• No se borra: sus consultas, fichas y documentos siguen mostrando su nombre.\n" +
                "• Se eliminan su PIN y su correo de recuperación: ya no podrá entrar.\n" +
                "• Se revoca su firma electrónica .p12 en CALNEVEX (cada computadora borra su copia al abrir CALNEVEX).\n" +
                "• Su firma escaneada se archiva y deja de salir en documentos nuevos.\n" +
                "• Los documentos ya emitidos y firmados no cambian.")) return;
            string motivo = FormTexto.Pedir(this, "Motivo de la baja", "Motivo (p. ej. «Renuncia, último día 31/10/2026»):", "");
            // A null reason means the prompt was cancelled and exits silently; a blank reason
            // exits with an error.
            if (string.IsNullOrWhiteSpace(motivo)) { if (motivo != null) Tema.Error(this, "Escriba el motivo."); return; }
            if (!PinAdmin("dar de baja")) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                string res = Bajas.DarDeBaja(p, motivo.Trim());
                Cursor = Cursors.Default;
                PintarUsuarios();
                Tema.Info(this, res);
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo dar de baja: " + ex.Message); }
        }

        /// <summary>
        /// Follows the deactivation flow without the confirmation step: check the person is
        /// inactive, ask for a reason, check the admin PIN, then reactivate.
        /// </summary>
        void Reactivar()
        {
            var r = FilaPersona();
            if (r == null) return;
            var p = PersonaDeFila(r);
            if (!Bajas.EsInactivo(p.Iniciales)) { Tema.Info(this, p.Nombre + " está activo."); return; }
            string motivo = FormTexto.Pedir(this, "Reactivar", "Motivo de la reactivación de " + p.Nombre + ":", "");
            if (string.IsNullOrWhiteSpace(motivo)) { if (motivo != null) Tema.Error(this, "Escriba el motivo."); return; }
            if (!PinAdmin("reactivar personal")) return;
            try
            {
                Bajas.Reactivar(p, motivo.Trim());
                PintarUsuarios();
                Tema.Info(this, p.Nombre + " está activo otra vez.\n\nAl iniciar sesión creará un PIN nuevo. " +
                    "Si firma electrónicamente, debe volver a registrar su .p12; la firma escaneada se carga de nuevo con «Firma escaneada...» (la anterior quedó en CALNEVEX › Archivo › Firmas_bajas).");
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo reactivar: " + ex.Message); }
        }

        void FirmaEscaneadaPersona()
        {
            var r = FilaPersona();
            if (r == null) return;
            // Refreshes the grid so the scanned-signature column reflects the chosen file.
            try { FirmaEscaneada.Elegir(this, PersonaDeFila(r)); PintarUsuarios(); }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar la firma: " + ex.Message); }
        }

        /// <summary>
        /// The .p12 owner can load, replace or remove it from their own session; anyone else can
        /// only remove an existing registration. The fields reg[1], reg[2] and reg[3] appear in the
        /// dialog as certificate, expiry and issuer.
        /// </summary>
        void FirmaP12Persona()
        {
            var r = FilaPersona();
            if (r == null) return;
            var p = PersonaDeFila(r);
            // Ownership is decided by matching the session user's initials to the selected row,
            // ignoring case.
            bool esElla = Sesion.Usuario != null && string.Equals(Sesion.Usuario.Iniciales, p.Iniciales, StringComparison.OrdinalIgnoreCase);
            string[] reg = FirmaElectronica.Registrado(p.Iniciales);
            try
            {
                if (esElla)
                {
                    // El dueño del certificado lo registra o lo quita desde su propia sesión.
                    if (reg != null)
                    {
                        var r2 = WfMessageBox.Show(this, "Su certificado registrado: " + reg[1] + " (vence " + reg[2] + ", emisor " + reg[3] + ")." +
                            (FirmaElectronica.HayCopiaLocal(p.Iniciales) ? "\nEstá listo para firmar en esta computadora." : "\nEn esta computadora aún no está cargado.") +
                            "\n\nSí = cargar o cambiar el archivo .p12 en esta computadora" +
                            "\nNo = quitar mi certificado de CALNEVEX\nCancelar = salir",
                            "CALNEVEX - Firma electrónica", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (r2 == DialogResult.Cancel) return;
                        if (r2 == DialogResult.No) { FirmaElectronica.Quitar(p.Iniciales); PintarUsuarios(); Tema.Info(this, "Certificado quitado."); return; }
                    }
                    // Reached when nothing is registered yet or when the owner answered Yes.
                    FirmaElectronica.Configurar(this, p);
                    PintarUsuarios();
                }
                else
                {
                    if (reg == null) { Tema.Info(this, "Por seguridad, el certificado .p12 solo lo puede registrar su dueño:\n" + p.Nombre + " debe iniciar sesión en CALNEVEX con su PIN y entrar aquí (o marcar «Firmar electrónicamente» al emitir un documento)."); return; }
                    if (!Tema.Pregunta(this, p.Nombre + " tiene registrado el certificado " + reg[1] + " (vence " + reg[2] + ").\n\nNadie más que su dueño puede usarlo. ¿Quitar el registro? (deberá volver a registrarlo con su sesión)")) return;
                    FirmaElectronica.Quitar(p.Iniciales);
                    PintarUsuarios();
                }
            }
            catch (Exception ex) { Tema.Error(this, ex.Message); }
        }

        /// <summary>
        /// Toggles the selected person in the admin list and writes the whole list back. Removing
        /// the only remaining admin is refused, so at least one admin is kept.
        /// </summary>
        void CambiarAdmin()
        {
            var r = FilaPersona();
            if (r == null) return;
            string nom = Convert.ToString(r.Cells[0].Value), ini = Convert.ToString(r.Cells[2].Value).Trim().ToUpperInvariant();
            var lista = Usuarios.Admins();
            if (lista.Contains(ini))
            {
                if (lista.Count == 1) { Tema.Error(this, nom + " es el único administrador. Nombre primero a otra persona."); return; }
                if (!Tema.Pregunta(this, "¿Quitar a " + nom + " como administrador?")) return;
                lista.Remove(ini);
            }
            else
            {
                if (!Tema.Pregunta(this, "¿Nombrar a " + nom + " administrador de CALNEVEX?\n\nPodrá restablecer PIN, cargar la nómina y editar estos catálogos.")) return;
                lista.Add(ini);
            }
            try { Usuarios.PonerAdmins(lista); PintarUsuarios(); }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }

        /// <summary>
        /// Pairs of catalog key and the label shown in cmbLista. Array order sets the combo index
        /// used to look up the key, and the first entry is the list loaded on open.
        /// </summary>
        static readonly string[][] Listas = new[] {
            new[] { "TIPOS", "Tipos de atención (sala de espera)" },
            new[] { "PATOLOGIAS", "Patologías (consulta)" },
            new[] { "TIPOS_REPOSO", "Tipos de reposo" },
            new[] { "MOTIVOS_SALIDA", "Motivos de la orden de salida" },
            new[] { "DEPENDENCIAS", "Dependencias (DM / IESS)" },
            new[] { "BARCOS", "Barcos de la flota (certificado de embarque y panel de tripulación)" },
            new[] { "TIPOS_DIETA", "Tipos de dieta (personal en dieta para el comedor)" },
            new[] { "PAT_PROGRAMAS", "Plan anual: programas (escriba «Nombre | PREFIJO», p. ej. «Programa de Prevención de VIH/SIDA | VIH»)" },
            new[] { "PAT_CATEGORIAS", "Plan anual: categorías de gestión" },
            new[] { "PAT_TIPOS", "Plan anual: tipos de actividad" },
            new[] { "PAT_RESPONSABLES", "Plan anual: responsables" },
            new[] { "PAT_PUBLICO", "Plan anual: público objetivo" },
        };
    }
}
