/*
 * Lists special entry permits (medication, break) and diet records, and lets the user filter them,
 * create, edit, finish, delete, email, render to PDF, export and open attachments. The constructor
 * builds the buttons, filters and grid and wires every event. Loading waits for the Shown event,
 * which runs Cargar: it syncs the table, restores the saved garita list mode and paints the grid
 * through Pintar. Each row keeps its Registro in Tag, which Sel reads back before any action.
 * Actions that change data end with Recargar, which resyncs, invalidates the PermisosEspeciales
 * cache and repaints. The cargando flag is shared by Cargar, Pintar and the list-mode handler, so
 * setting combos in code neither repaints nor saves config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex {
    // =====================================================================
    // Permisos de ingreso de MEDICAMENTOS, de break y de DIETAS (alimentación).
    // Crear, visualizar (PDF), enviar por correo a garita (lista de medicamentos/break) o a Trabajo Social (dietas) y vencimiento.
    // =====================================================================
    public class FormPermisosEspeciales : Form {
        private DataGridView grid;
        private ComboBox cmbTipo, cmbEstado, cmbLista;
        private TextBox txtBuscar;
        private Label lblEstado;
        /// <summary>
        /// Pintar compares the selected text with these exact strings, and Cargar picks index 0, so
        /// "ACTIVOS" is the default filter.
        /// </summary>
        private static readonly string[] Filtros = { "ACTIVOS", "VENCEN HOY O MAÑANA", "VENCIDOS", "FINALIZADOS", "TODOS" };

        public FormPermisosEspeciales() {
            Ui.Ventana(this, "Permisos de ingreso y dietas", 1280, 720);
            Panel cab = Ui.Cabecera(this, "Permisos de ingreso de medicamentos, de break y personal en dieta");

            Panel filtros = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.White };
            Button bNuevo = Tema.Btn(filtros, "+  Nuevo ▾", 14, 10, 120, Tema.Verde, 34);
            Button bEditar = Tema.Btn(filtros, "Editar", 142, 10, 90, null, 34);
            Button bFin = Tema.Btn(filtros, "Finalizar hoy", 240, 10, 120, null, 34);
            Button bBorrar = Tema.Btn(filtros, "Borrar", 368, 10, 84, Tema.Rojo, 34);
            Button bCorreo = Tema.Btn(filtros, "Enviar correo", 460, 10, 120, Tema.Azul, 34);
            Button bPdf = Tema.Btn(filtros, "PDF del permiso", 588, 10, 130, null, 34);
            Button bDietas = Tema.Btn(filtros, "Enviar lista vigente de dietas", 726, 10, 230, Color.FromArgb(0, 128, 128), 34);
            Button bExportar = Tema.Btn(filtros, "Exportar", 964, 10, 90, null, 34);
            Button bVer = Tema.Btn(filtros, "Ver adjunto", 1062, 10, 100, null, 34);

            Tema.Lbl(filtros, "Tipo:", 14, 58, 40);
            List<object> tipos = new List<object> { "TODOS" };
            tipos.AddRange(PermisosEspeciales.Tipos);
            cmbTipo = Tema.Combo(filtros, 56, 56, 210, tipos.ToArray());
            Tema.Lbl(filtros, "Estado:", 280, 58, 52);
            cmbEstado = Tema.Combo(filtros, 334, 56, 180, Filtros);
            Tema.Lbl(filtros, "Buscar:", 528, 58, 52);
            txtBuscar = Tema.Txt(filtros, 582, 56, 220);
            Tema.Lbl(filtros, "Medicamentos en el correo a garita:", 820, 58, 230);
            // The index order is the contract with the handler below and with Cargar: 0 means
            // NOMBRES, 1 NOMBRES_DOSIS, 2 NINGUNO.
            cmbLista = Tema.Combo(filtros, 1052, 56, 200,
                new object[] { "Solo los nombres", "Nombres y dosis", "Sin lista" });
            new ToolTip().SetToolTip(cmbLista, "Qué va en el correo y en el PDF para garita. Por defecto solo los nombres: garita debe verificar qué ingresa, pero no necesita la dosis.");

            // The column order must match the thirteen values that Pintar passes to Rows.Add.
            grid = Ui.Grilla(new[] { "Estado|8", "Tipo|10", "Cédula|8", "Trabajador|17", "Empresa|9", "Área|10", "Motivo|13", "Detalle (medicamentos / dieta)|20", "Origen|8", "Desde|7", "Hasta|7", "Correo|8", "Registró|5" });
            // Each pair is {column index, minimum width}: Estado 104, Cédula 88, and Desde, Hasta
            // and Correo 84 each.
            foreach (int[] c in new[] { new[] { 0, 104 }, new[] { 2, 88 }, new[] { 9, 84 }, new[] { 10, 84 }, new[] { 11, 84 } }) grid.Columns[c[0]].MinimumWidth = c[1];
            lblEstado = Ui.Estado();

            // Docked controls added later are laid out first, so the header, added last, sits
            // above the filter panel.
            Controls.Add(grid);
            Controls.Add(lblEstado);
            Controls.Add(filtros);
            Controls.Add(cab);

            ContextMenuStrip mNuevo = new ContextMenuStrip();
            // There is one menu entry per type, labelled with its display name but passing the raw
            // type. The copy t gives each lambda its own value.
            foreach (string tipo in PermisosEspeciales.Tipos) {
                string t = tipo;
                mNuevo.Items.Add(PermisosEspeciales.Nombre(t), null, (s, e) => Nuevo(t));
            }

            bNuevo.Click += (s, e) => mNuevo.Show(bNuevo, new Point(0, bNuevo.Height));
            bEditar.Click += (s, e) => Editar();
            // RowIndex is -1 for the header row, so double-clicking a column header does not open
            // the editor.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(); };
            bFin.Click += (s, e) => Finalizar();
            bBorrar.Click += (s, e) => Borrar();
            bCorreo.Click += (s, e) => EnviarCorreo();
            bPdf.Click += (s, e) => GenerarPdf();
            bDietas.Click += (s, e) => ListaDietas(this);
            bExportar.Click += (s, e) => { try { Seg.ExportarCsv(grid, "Permisos_ingreso_y_dietas"); } catch (Exception ex) { Tema.Error(this, "No se pudo exportar: " + ex.Message); } };
            // An empty ARCHIVO and a path that no longer exists get the same message.
            bVer.Click += (s, e) => { Registro sel = Sel(); if (sel == null) return; if (sel["ARCHIVO"] == "" || !File.Exists(sel["ARCHIVO"])) { Tema.Info(this, "Este permiso no tiene archivo adjunto."); return; } Ui.Abrir(sel["ARCHIVO"]); };
            cmbTipo.SelectedIndexChanged += (s, e) => Pintar();
            cmbEstado.SelectedIndexChanged += (s, e) => Pintar();
            txtBuscar.TextChanged += (s, e) => Pintar();
            cmbLista.SelectedIndexChanged += (s, e) => {
                // Cargar sets SelectedIndex from the stored config; without this guard that change
                // would be written straight back.
                if (cargando) return;
                string modo = cmbLista.SelectedIndex == 1 ? "NOMBRES_DOSIS" : cmbLista.SelectedIndex == 2 ? "NINGUNO" : "NOMBRES";
                try { Db.GuardarConfig("PERMISOS_GARITA_MEDICAMENTOS", modo); } catch (Exception ex) { Tema.Error(this, "No se pudo guardar la opción: " + ex.Message); }
            };
            // Loading runs only once the window is visible, so a failure appears in lblEstado
            // instead of stopping the form from being built.
            Shown += (s, e) => Cargar();
        }

        /// <summary>
        /// While true, Pintar does nothing and list-mode changes are not saved. Cargar sets it and
        /// clears it on every path.
        /// </summary>
        private bool cargando;

        private void Cargar() {
            try {
                cargando = true;
                Db.Sincronizar(new[] { "PermisosEspeciales" });
                string modo = PermisosEspeciales.ModoLista();
                // Any stored value other than the two named modes falls back to index 0, "Solo los
                // nombres".
                cmbLista.SelectedIndex = modo == "NOMBRES_DOSIS" ? 1 : modo == "NINGUNO" ? 2 : 0;
                // The filters are set only when empty. A reload keeps the user's choice, and
                // because cargando is true these changes do not repaint.
                if (cmbTipo.SelectedIndex < 0) cmbTipo.SelectedIndex = 0;
                if (cmbEstado.SelectedIndex < 0) cmbEstado.SelectedIndex = 0;
                // Cleared before Pintar, because Pintar returns immediately while the flag is set.
                cargando = false;
                int creados = 0;
                // A failure here is swallowed, so missing mail roles never block the list. The
                // notice below is shown only after the grid is painted.
                try { creados = PermisosEspeciales.SembrarRoles(); } catch { }
                Pintar();
                if (creados > 0) Tema.Info(this, "Se agregaron " + creados + " fila(s) vacía(s) en Administración › Correos para los roles TRABAJO SOCIAL / COMEDOR que faltaban.\nComplete allí los correos para enviar las dietas.");
            } catch (Exception ex) { cargando = false; lblEstado.ForeColor = Tema.Rojo; lblEstado.Text = "No se pudo cargar: " + ex.Message; }
        }

        private void Pintar() {
            // This also makes every SelectedIndexChanged fired during Cargar a no-op.
            if (cargando) return;
            grid.Rows.Clear();
            string tipo = cmbTipo.SelectedItem != null ? cmbTipo.SelectedItem.ToString() : "TODOS";
            string estado = cmbEstado.SelectedItem != null ? cmbEstado.SelectedItem.ToString() : "ACTIVOS";
            string q = Txt.Norm(txtBuscar.Text);
            IEnumerable<Registro> lista = PermisosEspeciales.Todos.Where(r => tipo == "TODOS" || r["TIPO"] == tipo);
            if (estado == "ACTIVOS") lista = lista.Where(r => PermisosEspeciales.Estado(r) == "ACTIVO");
            else if (estado == "VENCEN HOY O MAÑANA") lista = lista.Where(PermisosEspeciales.VencePronto);
            else if (estado == "VENCIDOS") lista = lista.Where(r => PermisosEspeciales.Estado(r) == "VENCIDO");
            else if (estado == "FINALIZADOS") lista = lista.Where(r => PermisosEspeciales.Estado(r) == "FINALIZADO");
            // The search text is normalised once and matched as a substring of the cédula and the
            // normalised text fields. An empty query skips the filter.
            if (q != "") lista = lista.Where(r => Txt.Cedula(r["CEDULA"]).Contains(q) || Txt.Norm(r["TRABAJADOR"]).Contains(q) || Txt.Norm(r["AREA"]).Contains(q) || Txt.Norm(r["MOTIVO"]).Contains(q) || Txt.Norm(r["DETALLE"]).Contains(q) || Txt.Norm(r["EMPRESA"]).Contains(q));
            // Active rows come first, ordered by HASTA so the soonest to expire is on top. Other
            // rows get MaxValue minus the time from MinValue to their end date, so later endings
            // sort first. For example, an end on 10 March gives a smaller key than one on 5 March
            // and is listed above it.
            List<Registro> datos = lista.OrderBy(r => PermisosEspeciales.Estado(r) == "ACTIVO" ? 0 : 1)
                .ThenBy(r => PermisosEspeciales.Estado(r) == "ACTIVO" ? r.Fecha("HASTA") : DateTime.MaxValue - (PermisosEspeciales.Fin(r) - DateTime.MinValue)).ToList();
            Color colVence = Color.FromArgb(226, 239, 218), colPronto = Color.FromArgb(255, 230, 190), colOff = Color.FromArgb(242, 242, 242);
            foreach (Registro r in datos) {
                string est = PermisosEspeciales.Estado(r);
                // An active row that VencePronto flags is labelled VENCE HOY when HASTA is today
                // and VENCE MAÑANA otherwise. Every other row shows its plain state.
                string estOk = est == "ACTIVO" && PermisosEspeciales.VencePronto(r) ? (r.Fecha("HASTA").Date == DateTime.Today ? "VENCE HOY" : "VENCE MAÑANA") : est;
                string hasta = Seg.F(r.Fecha("HASTA")) + (est == "FINALIZADO" ? " (fin " + Seg.F(r.Fecha("FECHA_FINALIZADO")) + ")" : "");
                // "\r" is removed before "\n" becomes "; ", so "a\r\nb" turns into "a; b" with a
                // single separator. ORIGEN is tagged "(adjunto)" whenever ARCHIVO is non-empty.
                int i = grid.Rows.Add(estOk, PermisosEspeciales.Nombre(r["TIPO"]), Txt.Cedula(r["CEDULA"]), r["TRABAJADOR"], r["EMPRESA"], r["AREA"], r["MOTIVO"],
                    r["DETALLE"].Replace("\r", "").Replace("\n", "; "), r["ORIGEN"] + (r["ARCHIVO"] != "" ? " (adjunto)" : ""), Seg.F(r.Fecha("DESDE")), hasta,
                    r["CORREO_ENVIADO"] != "" ? r["CORREO_ENVIADO"] : "—", r["REGISTRADO_POR"]);
                DataGridViewRow fila = grid.Rows[i];
                // Sel reads the Registro back from this Tag.
                fila.Tag = r;
                if (est == "ACTIVO") { fila.DefaultCellStyle.BackColor = PermisosEspeciales.VencePronto(r) ? colPronto : colVence; fila.DefaultCellStyle.ForeColor = PermisosEspeciales.VencePronto(r) ? Color.FromArgb(156, 87, 0) : Color.Black; }
                else { fila.DefaultCellStyle.BackColor = colOff; fila.DefaultCellStyle.ForeColor = Tema.Gris; }
            }
            // These counts use all records, not the filtered list, so they stay the same while the
            // filters change. Only the first number reflects the filters.
            List<Registro> activos = PermisosEspeciales.Todos.Where(r => PermisosEspeciales.Estado(r) == "ACTIVO").ToList();
            lblEstado.ForeColor = Tema.Gris;
            lblEstado.Text = datos.Count + " registro(s) en la lista  ·  activos: " + activos.Count(r => r["TIPO"] == "INGRESO MEDICAMENTOS")
                + " de medicamentos, " + activos.Count(r => r["TIPO"] == "INGRESO BREAK") + " de break, " + activos.Count(r => r["TIPO"] == "DIETA") + " en dieta"
                + "  ·  vencen hoy: " + activos.Count(r => r.Fecha("HASTA").Date == DateTime.Today) + "  ·  al vencer no se envía nada: solo pasan a VENCIDO";
        }

        /// <summary>
        /// Returns null after showing a message when nothing is selected. Otherwise it prefers the
        /// table's current row with the same Clave and falls back to the Tag snapshot, so actions
        /// use the freshest data after a sync.
        /// </summary>
        private Registro Sel() {
            if (grid.CurrentRow == null || grid.CurrentRow.Tag == null) { Tema.Info(this, "Seleccione un permiso de la lista."); return null; }
            Registro r = (Registro)grid.CurrentRow.Tag;
            Registro match;
            return PermisosEspeciales.T.Filas.TryGetValue(r.Clave, out match) ? match : r;
        }

        /// <summary>
        /// Builds a blank record of the chosen type and opens the editor with the flag set to true.
        /// The list reloads however the dialog is closed.
        /// </summary>
        private void Nuevo(string tipo) { using (FormPermisoEspecial f = new FormPermisoEspecial(PermisosEspeciales.Nuevo(tipo, null), true, null)) f.ShowDialog(this); Recargar(); }

        private void Editar() {
            Registro r = Sel();
            if (r == null) return;
            // The editor gets r.Copia() rather than the row's own Registro. Recargar runs whatever
            // the dialog result.
            using (FormPermisoEspecial f = new FormPermisoEspecial(r.Copia(), false, null)) f.ShowDialog(this);
            Recargar();
        }

        /// <summary>
        /// A sync failure is ignored. The cache is still invalidated and the grid repainted from
        /// whatever data is available locally.
        /// </summary>
        private void Recargar() { try { Db.Sincronizar(new[] { "PermisosEspeciales" }); } catch {} PermisosEspeciales.Invalidar(); Pintar(); }

        private void Finalizar() {
            Registro r = Sel();
            if (r == null) return;
            // Only ACTIVO permits can be finished. VENCIDO and FINALIZADO ones are refused and
            // their state is named.
            if (PermisosEspeciales.Estado(r) != "ACTIVO") { Tema.Info(this, "Solo se finalizan los permisos activos (este está " + PermisosEspeciales.Estado(r) + ")."); return; }
            string motivo = FormTexto.Pedir(this, "Finalizar hoy", "Se cierra hoy el permiso de " + r["TRABAJADOR"] + " (" + PermisosEspeciales.Nombre(r["TIPO"]) + ", vigente hasta el " + Seg.F(r.Fecha("HASTA")) + ")." +
                "\n\nMotivo (opcional, queda en la bitácora; no va en el correo):", "");
            // Null means the prompt was cancelled. An empty reason is accepted because it is
            // optional.
            if (motivo == null) return;
            try {
                Registro fin = PermisosEspeciales.Finalizar(r, motivo);
                Recargar();
                // The notice goes to Trabajo Social / comedor for DIETA and to garita for every
                // other type. The record returned by Finalizar is used to build it.
                bool comedor = fin["TIPO"] == "DIETA";
                if (Tema.Pregunta(this, "Permiso finalizado.\n\n¿Avisar por correo a " + (comedor ? "Trabajo Social / comedor" : "garita") + " que queda sin efecto desde hoy?")) {
                    CorreoSalida c = PermisosEspeciales.CorreoFinalizado(fin);
                    // The email is marked as sent only when Abrir returns true.
                    if (PermisosEspeciales.Abrir(this, c)) { PermisosEspeciales.MarcarCorreo(fin, comedor ? "Trabajo Social (fin)" : "garita (fin)"); Recargar(); }
                }
            } catch (Exception ex) { Tema.Error(this, "No se pudo finalizar: " + ex.Message); }
        }

        private void Borrar() {
            Registro r = Sel();
            if (r == null) return;
            // The permission check runs before any prompt, so an unauthorised user never sees the
            // confirmation.
            if (!PermisosEspeciales.PuedeBorrar(r, Sesion.Usuario)) { Tema.Error(this, "Solo puede borrar este permiso quien lo registró (" + Cat.NombreDe(r["REGISTRADO_POR"]) + ") o " + Usuarios.NombreAdmin() + " (administrador)."); return; }
            if (!Tema.Pregunta(this, "¿BORRAR el permiso de " + r["TRABAJADOR"] + " (" + PermisosEspeciales.Nombre(r["TIPO"]) + ", del " + Seg.F(r.Fecha("DESDE")) + " al " + Seg.F(r.Fecha("HASTA")) + ")?" +
                "\n\nUse Borrar solo para un registro equivocado. Si el permiso terminó antes de tiempo, use «Finalizar hoy»." +
                "\nQueda constancia en la bitácora de anulaciones.")) return;
            string motivo = FormTexto.Pedir(this, "Borrar permiso", "Motivo del borrado (obligatorio, queda en la bitácora):", "");
            if (motivo == null) return;
            // The reason is trimmed and needs at least four characters. For example, "  dup  "
            // becomes "dup", which is three characters and is rejected.
            if (motivo.Trim().Length < 4) { Tema.Error(this, "Escriba el motivo del borrado."); return; }
            try { PermisosEspeciales.Borrar(r, motivo.Trim()); Recargar(); Tema.Info(this, "Permiso borrado. Queda registrado en Anulaciones con su motivo."); }
            catch (Exception ex) { Tema.Error(this, "No se pudo borrar: " + ex.Message); }
        }

        private void EnviarCorreo() {
            Registro r = Sel();
            if (r == null) return;
            // A permit that is not active can still be emailed, but only after confirmation.
            if (PermisosEspeciales.Estado(r) != "ACTIVO" && !Tema.Pregunta(this, "Este permiso está " + PermisosEspeciales.Estado(r) + ". ¿Preparar igual el correo?")) return;
            List<string> extra = new List<string>();
            // The PDF is offered only when DOCUMENTO points to an existing file, and it is
            // attached only if the user agrees.
            if (r["DOCUMENTO"] != "" && File.Exists(r["DOCUMENTO"]) && Tema.Pregunta(this, "¿Adjuntar el PDF del permiso (con QR)?")) extra.Add(r["DOCUMENTO"]);
            CorreoSalida c = PermisosEspeciales.CorreoPermiso(r, PermisosEspeciales.ModoLista(), extra);
            // The label stored by MarcarCorreo depends on the type: "Trabajo Social" for DIETA,
            // "garita" otherwise.
            if (PermisosEspeciales.Abrir(this, c)) { PermisosEspeciales.MarcarCorreo(r, r["TIPO"] == "DIETA" ? "Trabajo Social" : "garita"); Recargar(); }
        }

        private void GenerarPdf() {
            Registro r = Sel();
            if (r == null) return;
            // The cursor is restored on both the success and the error path. The grid reloads
            // before the generated file is opened.
            try { this.Cursor = Cursors.WaitCursor; string ruta = PermisosEspeciales.Pdf(r, PermisosEspeciales.ModoLista()); this.Cursor = Cursors.Default; Recargar(); Ui.Abrir(ruta); }
            catch (Exception ex) { this.Cursor = Cursors.Default; Tema.Error(this, "No se pudo generar el PDF: " + ex.Message); }
        }

        /// <summary>
        /// Static so it can be called with any owner window. It syncs the table on its own and does
        /// not depend on the state of this form.
        /// </summary>
        public static void ListaDietas(IWin32Window owner) {
            try {
                Db.Sincronizar(new[] { "PermisosEspeciales" });
                // Blank company names are dropped and duplicates are removed case-insensitively.
                // For example, "ACME" and "acme" give a single entry.
                List<string> empresas = PermisosEspeciales.Activos(null, "DIETA").Select(r => r["EMPRESA"]).Where(e => e != "").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e).ToList();
                if (empresas.Count == 0) { Tema.Info(owner, "No hay personal en dieta activo."); return; }
                string elegida = Elegir(owner, "Enviar lista vigente de dietas", "Empresa (se prepara un correo por empresa a Trabajo Social / comedor):",
                    new[] { "TODAS" }.Concat(empresas).ToArray());
                if (elegida == null) return;
                // "TODAS" expands to every company found. Each company gets its own email, and a
                // company whose list comes back with n == 0 is skipped.
                foreach (string emp in elegida == "TODAS" ? empresas : new List<string> { elegida }) {
                    int n;
                    CorreoSalida c = PermisosEspeciales.ListaDietas(emp, out n);
                    if (n > 0) PermisosEspeciales.Abrir(owner, c);
                }
            } catch (Exception ex) { Tema.Error(owner, "No se pudo preparar la lista: " + ex.Message); }
        }

        /// <summary>
        /// A small modal picker with the first option preselected. It returns the chosen text on
        /// Aceptar and null when cancelled or closed.
        /// </summary>
        private static string Elegir(IWin32Window owner, string titulo, string texto, string[] opciones) {
            using (Form f = new Form()) {
                Tema.Form(f, titulo, 460, 150);
                Label l = Tema.Lbl(f, texto, 16, 12, 430); l.Height = 36;
                ComboBox c = Tema.Combo(f, 16, 56, 428, opciones);
                c.SelectedIndex = 0;
                Button a = Tema.Btn(f, "Aceptar", 334, 104, 110, Tema.Verde, 30);
                Button b = Tema.Btn(f, "Cancelar", 214, 104, 110, null, 30);
                a.Click += delegate { f.DialogResult = DialogResult.OK; f.Close(); };
                b.Click += delegate { f.Close(); };
                return f.ShowDialog(owner) == DialogResult.OK ? c.SelectedItem.ToString() : null;
            }
        }
    }
}
