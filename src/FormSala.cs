/*
 * Shows the waiting room of the shared database as a grid, filtered by a date range, a dependency
 * and a search text, and launches every clinical, reporting and administration dialog from buttons
 * and menus. Refrescar pulls selected tables through Db.Sincronizar, then Pintar asks Srv.Sala for
 * the rows and stores each ItemSala in its row's Tag. Seleccion reads that Tag back, and Atender,
 * EditarTriaje, AnularConsulta and the context menu all act on it. Changing a filter only
 * repaints, while a 20-second timer, the Actualizar button and most closed dialogs refresh again,
 * so the grid follows changes made on other computers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Sala de espera leída de la base compartida. «Cerrar sesión» cierra la ventana con DialogResult.Retry.</summary>
    public class FormSala : Form
    {
        /// <summary>
        /// Each data row carries its ItemSala in Tag, and Seleccion, Pintar and the actions rely on
        /// that link between the row and the visit.
        /// </summary>
        DataGridView grid;
        DateTimePicker dDesde, dHasta;
        ComboBox cmbDep;
        TextBox txtBuscar;
        Label lblEstado, lblUsuario;
        LinkLabel lblAgenda, lblIess;
        Timer timer;
        Button bAgendar, bTriaje, bAtender, bOrden;
        /// <summary>
        /// Holds the list from the last Pintar, replaced whole each time; Refrescar counts it for
        /// the status line, so the counts match what the grid shows.
        /// </summary>
        List<ItemSala> items = new List<ItemSala>();

        public FormSala()
        {
            // In test mode the title also names the system folder, so a test copy can be told
            // apart from the real base.
            Text = "CALNEVEX - Sala de espera" + (Cfg.EsPrueba ? " [PRUEBA: " + Cfg.CarpetaSistema + "]" : "");
            // Any failure while reading the licence is swallowed, so the form still opens and the
            // title simply lacks the demo text.
            try
            {
                Licencia.Estado lic = Licencia.Actual();
                if (lic.Demo) Text += "   ·   " + Licencia.Texto(lic);
            }
            catch { }
            Font = Tema.Normal; BackColor = Tema.Fondo;
            Width = 1220; Height = 760; StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(1000, 560);

            // --- Cabecera ---
            var cab = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Tema.Azul };
            cab.Controls.Add(new Label
            {
                Text = "CALNEVEX · Sala de espera" + (Cfg.EsPrueba ? "   ·   MODO PRUEBA (copia de la base)" : ""), ForeColor = Cfg.EsPrueba ? Color.Gold : Color.White,
                Font = new Font("Segoe UI Semibold", 16F), Left = 16, Top = 12, AutoSize = true
            });
            lblUsuario = new Label { ForeColor = Color.White, Font = Tema.Normal, AutoSize = false, Width = 520, Height = 40,
                TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // The user label is placed by hand 540 pixels left of the header's right edge; with
            // its width of 520 this leaves a 20-pixel margin. The Resize handler repeats the
            // calculation once docking gives the header its real width, for example Left = 680 at
            // a width of 1220.
            lblUsuario.Left = cab.Width - 540; lblUsuario.Top = 9;
            cab.Resize += (s, e) => lblUsuario.Left = cab.Width - 540;
            cab.Controls.Add(lblUsuario);

            // --- Acciones y filtros ---
            var barra = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White };
            bAgendar = Tema.Btn(barra, "+  Agendar", 16, 12, 120, Tema.Verde, 34);
            bTriaje = Tema.Btn(barra, "Editar triaje", 144, 12, 120, null, 34);
            bAtender = Tema.Btn(barra, "Atender", 272, 12, 120, Tema.Azul, 34);
            bOrden = Tema.Btn(barra, "Orden de salida", 400, 12, 140, Tema.Rojo, 34);
            var bRef = Tema.Btn(barra, "Actualizar", 548, 12, 100, null, 34);
            var bHerr = Tema.Btn(barra, "Herramientas ▾", 656, 12, 130, null, 34);
            var bPre = Tema.Btn(barra, "+  Pre-chequeo", 794, 12, 130, Color.FromArgb(91, 155, 213), 34);
            var bEnv = Tema.Btn(barra, "Enviar aptitudes", 932, 12, 140, Color.FromArgb(91, 155, 213), 34);
            var bExp = Tema.Btn(barra, "Expediente", 1080, 12, 110, Color.FromArgb(112, 48, 160), 34);

            Tema.Lbl(barra, "Desde:", 16, 56, 48);
            dDesde = new DateTimePicker { Left = 66, Top = 54, Width = 120, Format = DateTimePickerFormat.Short }; barra.Controls.Add(dDesde);
            Tema.Lbl(barra, "Hasta:", 198, 56, 46);
            dHasta = new DateTimePicker { Left = 246, Top = 54, Width = 120, Format = DateTimePickerFormat.Short }; barra.Controls.Add(dHasta);
            Tema.Lbl(barra, "Dependencia:", 376, 56, 92);
            // The three entries must match the values tested against Sesion.Modulo further down,
            // or the initial selection finds no item.
            cmbDep = Tema.Combo(barra, 470, 54, 100, new object[] { "TODOS", "DM", "IESS" }, true);
            Tema.Lbl(barra, "Buscar:", 584, 56, 52);
            txtBuscar = Tema.Txt(barra, 638, 54, 170);
            var bHoy = Tema.Btn(barra, "Hoy", 816, 52, 56, null, 28);
            var bSeg = Tema.Btn(barra, "Seguimiento y reportes ▾", 880, 52, 196, Tema.Azul, 28);
            var bFar = Tema.Btn(barra, "Farmacia", 1082, 52, 108, Color.FromArgb(0, 128, 128), 28);
            // Opens the pharmacy dialog with 0, the same argument as the pharmacy entry of the
            // follow-up menu.
            bFar.Click += (s, e) => { using (var f = new FormFarmacia(0)) f.ShowDialog(this); };

            // --- Grilla ---
            grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeight = 32, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Tema.Celeste;
            grid.ColumnHeadersDefaultCellStyle.Font = Tema.Negrita;
            grid.RowTemplate.Height = 28;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(189, 215, 238);
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            // Each entry is "header|weight", split on '|' with the weight parsed as FillWeight.
            // The weights add up to 101, so Colaborador (26) takes about a quarter of the width.
            // The order must stay the same as the values added in Pintar, and Colorear finds
            // Estado by its index 7.
            foreach (var col in new[] { "Fecha|9", "Hora|6", "Cédula|10", "Colaborador|26", "Tipo de atención|13", "Dependencia|8", "Médico|20", "Estado|9" })
            {
                var n = col.Split('|');
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = n[0], FillWeight = int.Parse(n[1]), SortMode = DataGridViewColumnSortMode.NotSortable });
            }

            // --- Barra de estado y aviso ---
            lblEstado = new Label { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.White, ForeColor = Tema.Gris, Padding = new Padding(12, 5, 0, 0) };
            // Stays hidden until AvisoAgenda finds appointments pending today or overdue.
            lblAgenda = new LinkLabel
            {
                Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(255, 242, 204), Font = Tema.Negrita,
                Padding = new Padding(14, 5, 0, 0), Visible = false, LinkBehavior = LinkBehavior.HoverUnderline
            };
            // Refreshes without the payroll after the agenda closes, so appointments changed there
            // show at once.
            lblAgenda.LinkClicked += (s, e) => { using (var f = new FormAgenda(0)) f.ShowDialog(this); Refrescar(false); };
            lblIess = new LinkLabel
            {
                Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(252, 228, 214), Font = Tema.Negrita,
                Padding = new Padding(14, 5, 0, 0), Visible = false, LinkBehavior = LinkBehavior.HoverUnderline
            };
            lblIess.LinkClicked += (s, e) => { using (var f = new FormAccidentes()) f.ShowDialog(this); Refrescar(false); };

            // WinForms docks the controls from the last added to the first. The header therefore
            // sits on top, then the action bar, then the agenda and IESS notices, with the status
            // bar at the bottom and the grid filling what is left.
            Controls.Add(grid); Controls.Add(lblEstado); Controls.Add(lblIess); Controls.Add(lblAgenda); Controls.Add(barra); Controls.Add(cab);

            cmbDep.SelectedItem = Sesion.Modulo == "DM" ? "DM" : Sesion.Modulo == "IESS" ? "IESS" : "TODOS";
            lblUsuario.Text = (Sesion.Usuario != null ? Sesion.Usuario.Nombre : "") + "\n" + Sesion.NombreModulo;
            // Only disables the button. Atender checks the same permission again, because the
            // double-click and the context menu can reach it too.
            bAtender.Enabled = Sesion.PuedeAtender;

            bAgendar.Click += (s, e) => { using (var f = new FormCita(null)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false); } };
            bTriaje.Click += (s, e) => EditarTriaje();
            bAtender.Click += (s, e) => Atender();
            bOrden.Click += (s, e) => { using (var f = new FormOrden()) f.ShowDialog(this); };
            bRef.Click += (s, e) => Refrescar(true);
            bPre.Click += (s, e) => { using (var f = new FormPreChequeo(null, false)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false); } };
            bEnv.Click += (s, e) => { using (var f = new FormEnvio()) f.ShowDialog(this); };
            // Setting both dates can raise ValueChanged twice, so the grid may be painted twice in
            // a row.
            bHoy.Click += (s, e) => { dDesde.Value = DateTime.Today; dHasta.Value = DateTime.Today; };
            // Filter changes call only Pintar, not Db.Sincronizar. They redraw with the data from
            // the last synchronisation.
            dDesde.ValueChanged += (s, e) => Pintar();
            dHasta.ValueChanged += (s, e) => Pintar();
            cmbDep.SelectedIndexChanged += (s, e) => Pintar();
            txtBuscar.TextChanged += (s, e) => Pintar();
            // RowIndex is -1 on the header row, which is ignored. Users who may attend open the
            // visit; everyone else gets the triage editor.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { if (Sesion.PuedeAtender) Atender(); else EditarTriaje(); } };
            grid.CellFormatting += Colorear;
            bExp.Click += (s, e) =>
            {
                // With a selected row and a Yes, that patient's record opens. With no selection,
                // or after No, the patient search opens instead. The sala is refreshed in every
                // case.
                var it = Seleccion();
                if (it != null && Tema.Pregunta(this, "¿Abrir el expediente de " + it.Nombre + "?\n\n(Pulse No para buscar a otro paciente.)"))
                    FormExpediente.Abrir(this, it.Cedula);
                else
                    FormExpediente.Buscar(this);
                Refrescar(false);
            };

            // --- Menú contextual de la sala ---
            var ctx = new ContextMenuStrip();
            // Does nothing when no row is selected, as do the other entries that depend on a
            // selection.
            ctx.Items.Add("Ver expediente del paciente", null, (s, e) => { var it = Seleccion(); if (it != null) { FormExpediente.Abrir(this, it.Cedula); Refrescar(false); } });
            ctx.Items.Add("Agendar próxima cita...", null, (s, e) =>
            {
                var it = Seleccion(); if (it == null) return;
                // Proposes the next appointment for a week from today, marked MANUAL, for the
                // selected patient.
                using (var f = new FormAgendarCita(it.Cedula, it.Nombre, DateTime.Today.AddDays(7), "", "", "MANUAL", "", null))
                    if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false);
            });
            ctx.Items.Add(new ToolStripSeparator());
            ctx.Items.Add("Atender", null, (s, e) => Atender());
            ctx.Items.Add("Editar triaje", null, (s, e) => EditarTriaje());
            ctx.Items.Add(new ToolStripSeparator());
            // Anular una consulta (paciente equivocado, consulta duplicada)
            ctx.Items.Add("Anular consulta (paciente equivocado o duplicada)...", null, (s, e) => AnularConsulta());
            grid.ContextMenuStrip = ctx;
            // Selects the row under the right click before the context menu shows, so Seleccion
            // returns the row the user clicked rather than the one selected before.
            grid.CellMouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0) { grid.ClearSelection(); grid.Rows[e.RowIndex].Selected = true; }
            };

            // The administrator-only entries stay visible for everyone; each one checks EsAdmin
            // when clicked and shows an error otherwise.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Administración (personal, correos, plantillas, matriz...)", null, (s, e) =>
            {
                if (!EsAdmin()) { Tema.Error(this, "Solo " + Usuarios.NombreAdmin() + " (administrador de CALNEVEX) puede entrar a Administración."); return; }
                using (var f = new FormAdministracion()) f.ShowDialog(this);
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Cambiar mi PIN", null, (s, e) => CambiarPin());
            menu.Items.Add("Mi correo de recuperación del PIN", null, (s, e) => MiCorreo());
            menu.Items.Add("Ayuda: guía de inicio (PDF)", null, (s, e) => Guia.Abrir(this));
            menu.Items.Add("Ayuda: buscar actualizaciones (versión " + Actualizaciones.TextoVersion + ")...", null, (s, e) => Actualizaciones.BuscarAhora(this));
            menu.Items.Add("Licencia y activación...", null, (s, e) => { using (var f = new FormLicencia(Licencia.Actual(), false)) f.ShowDialog(this); });
            menu.Items.Add("Canal de actualizaciones...", null, (s, e) =>
            {
                if (!EsAdmin()) { Tema.Error(this, "Solo el administrador de CALNEVEX puede cambiar el canal."); return; }
                Actualizaciones.ConfigurarCanal(this);
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Módulos opcionales (tripulación y barcos)...", null, (s, e) =>
            {
                if (!EsAdmin()) { Tema.Error(this, "Solo el administrador de CALNEVEX puede cambiar los módulos."); return; }
                Modulos.Configurar(this);
            });
            menu.Items.Add("Clave de la base para otra computadora...", null, (s, e) =>
            {
                if (!EsAdmin()) { Tema.Error(this, "Solo el administrador de CALNEVEX puede ver la clave de la base."); return; }
                ClaveBase.Mostrar(this);
            });
            menu.Items.Add("Importar nómina desde Excel (Talento Humano)...", null, (s, e) => ImportarNomina());
            menu.Items.Add("Importar catálogos desde CALNEVEX.xlsm...", null, (s, e) => Importar());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Hacer copia de seguridad de la base ahora", null, (s, e) => RespaldarAhora());
            menu.Items.Add("Abrir carpeta de copias de seguridad", null, (s, e) =>
            {
                // Creates the backup folder if it is missing so Explorer has something to open;
                // any error is ignored.
                try { System.IO.Directory.CreateDirectory(Respaldo.Carpeta); System.Diagnostics.Process.Start("explorer.exe", "\"" + Respaldo.Carpeta + "\""); } catch { }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Feriados (días no laborables)...", null, (s, e) => { using (var f = new FormFeriados()) f.ShowDialog(this); });
            menu.Items.Add("Verificar documento (código QR)...", null, (s, e) => { using (var f = new FormVerificar()) f.ShowDialog(this); });
            menu.Items.Add("Abrir carpeta de documentos", null, (s, e) =>
            {
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Cfg.CarpetaDocs + "\""); } catch { }
            });
            // Closes the form with DialogResult.Retry.
            menu.Items.Add("Cerrar sesión", null, (s, e) => { DialogResult = DialogResult.Retry; Close(); });
            bHerr.Click += (s, e) => menu.Show(bHerr, new Point(0, bHerr.Height));

            // Un apagado de Windows o el cierre desde el Administrador de tareas no cuenta como corte de trabajo
            FormClosing += (s, e) => { if (e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.TaskManagerClosing) ReporteDescansos.AlCerrar(this); };

            var mSeg = new ContextMenuStrip();
            mSeg.Items.Add("Agenda / próximas citas", null, (s, e) => { using (var f = new FormAgenda(0)) f.ShowDialog(this); Refrescar(false); });
            mSeg.Items.Add("Expediente del paciente...", null, (s, e) => { FormExpediente.Buscar(this); Refrescar(false); });
            mSeg.Items.Add("Farmacia, botiquines y equipos médicos", null, (s, e) => { using (var f = new FormFarmacia(0)) f.ShowDialog(this); });
            mSeg.Items.Add("Consumo de farmacia por empresa y presupuesto", null, (s, e) => { using (var f = new FormFarmacia(7)) f.ShowDialog(this); });
            mSeg.Items.Add(new ToolStripSeparator());
            mSeg.Items.Add("Derivaciones y citas externas", null, (s, e) => { using (var f = new FormDerivaciones()) f.ShowDialog(this); });
            mSeg.Items.Add("Control de presión arterial (R03.0)", null, (s, e) => { using (var f = new FormHta()) f.ShowDialog(this); });
            mSeg.Items.Add("Vigilancia de exámenes periódicos", null, (s, e) => { using (var f = new FormVigilancia()) f.ShowDialog(this); Refrescar(false); });
            // This entry is added only if the crew module is on when the form is built, so
            // switching modules later does not change this menu while the form stays open.
            if (Modulos.Tripulacion) mSeg.Items.Add("Tripulación: embarcados y desembarcados", null, (s, e) => { using (var f = new FormTripulacion()) f.ShowDialog(this); Refrescar(false); });
            mSeg.Items.Add("Accidentes, incidentes y enfermedades laborales (SST)", null, (s, e) => { using (var f = new FormAccidentes()) f.ShowDialog(this); });
            // Tries to synchronise the events table first; a failure is ignored and the dialog
            // opens with the data already loaded. The next entry works the same way.
            mSeg.Items.Add("Citas IESS y externas de accidentados", null, (s, e) => { try { Db.Sincronizar("Eventos"); } catch { } using (var f = new FormCitasSst()) f.ShowDialog(this); });
            mSeg.Items.Add("Reporte de accidentabilidad", null, (s, e) => { try { Db.Sincronizar("Eventos"); } catch { } using (var f = new FormReporteAccidentabilidad(null, null)) f.ShowDialog(this); });
            mSeg.Items.Add("Plan anual de salud ocupacional (cronograma y verificables)", null, (s, e) => { using (var f = new FormPat()) f.ShowDialog(this); });
            mSeg.Items.Add("Panel de indicadores e informes (ausentismo, accidentabilidad, vigilancia, gestión)", null, (s, e) => { using (var f = new FormIndicadores()) f.ShowDialog(this); });
            mSeg.Items.Add("Pruebas de detección de drogas y alcohol", null, (s, e) => { using (var f = new FormPruebas()) f.ShowDialog(this); });
            mSeg.Items.Add("Certificados médicos externos (IESS, MSP, privados)", null, (s, e) => { using (var f = new FormCertificadosExternos()) f.ShowDialog(this); });
            mSeg.Items.Add("Reporte de descansos a Talento Humano: enviar ahora / ver anteriores", null, (s, e) => { using (var f = new FormReporteDescansos()) f.ShowDialog(this); });
            // PermisosEspeciales.Invalidar runs before Refrescar, which calls
            // PermisosEspeciales.VencenHoy for the status line.
            mSeg.Items.Add("Permisos de ingreso (medicamentos, break) y dietas", null, (s, e) => { using (var f = new FormPermisosEspeciales()) f.ShowDialog(this); PermisosEspeciales.Invalidar(); Refrescar(false); });
            mSeg.Items.Add("Reposos, restricciones y altas (seguimiento de casos)", null, (s, e) => { using (var f = new FormCasos(0)) f.ShowDialog(this); });
            mSeg.Items.Add("Grupo de atención prioritaria", null, (s, e) => { using (var f = new FormPrioritario()) f.ShowDialog(this); });
            mSeg.Items.Add("Vigilancia de la salud por programas", null, (s, e) => { using (var f = new FormVigilanciaSalud()) f.ShowDialog(this); });
            // Fichas que no nacen de una cita de la sala
            mSeg.Items.Add("Ficha de brigadista / trabajos especiales (sin cita)", null, (s, e) => FichaBrigadistaSinCita());
            mSeg.Items.Add(new ToolStripSeparator());
            mSeg.Items.Add("Ausentismo (reposos)", null, (s, e) => { using (var f = new FormReportes(0)) f.ShowDialog(this); });
            mSeg.Items.Add("Citas externas (horas de ausentismo)", null, (s, e) => { using (var f = new FormReportes(1)) f.ShowDialog(this); });
            mSeg.Items.Add("Indicaciones y reubicaciones", null, (s, e) => { using (var f = new FormReportes(2)) f.ShowDialog(this); });
            mSeg.Items.Add("Resumen del período", null, (s, e) => { using (var f = new FormReportes(3)) f.ShowDialog(this); });
            bSeg.Click += (s, e) => mSeg.Show(bSeg, new Point(0, bSeg.Height));

            // --- Refresco automático ---
            timer = new Timer { Interval = 20000 };
            timer.Tick += (s, e) => Refrescar(false);
            // The first refresh, with the payroll, waits until the form is shown, and only then
            // does the timer start.
            Shown += (s, e) => { Refrescar(true); timer.Start(); Actualizaciones.AlMostrarSala(this); };
            // Stops and disposes the timer so no tick calls Refrescar on a closed form.
            FormClosed += (s, e) => { timer.Stop(); timer.Dispose(); };
        }

        /// <summary>nomina=false: solo lo que cambia seguido (turnos y agenda), sin bajar la nómina a cada rato.
        /// Lo de la nómina se baja aquí y con «Actualizar».</summary>
        void Refrescar(bool nomina)
        {
            // Any exception from the synchronisation, the painting or the notices is turned into a
            // red status message. The next timer tick tries again.
            try
            {
                // The cursor goes back to normal in finally, on success and on failure.
                Cursor = Cursors.WaitCursor;
                // A full refresh also brings Nomina and OrdenesSalida; the periodic refresh brings
                // only the three tables that change often.
                Db.Sincronizar(nomina
                    ? new[] { "Historial", "PreChequeo", "Nomina", "OrdenesSalida", "Agenda" }
                    : new[] { "Historial", "PreChequeo", "Agenda" });
                // Pintar runs after the synchronisation so the grid is built from the freshly
                // pulled tables.
                Pintar();
                AvisoAgenda();
                // Outside a full refresh, the IESS check runs only in minutes that are multiples
                // of five. With 20-second ticks, a minute such as 10:05 can see up to three checks
                // (at :00, :20 and :40), and the other minutes none.
                if (nomina || DateTime.Now.Minute % 5 == 0) AvisoIess();
                lblEstado.ForeColor = Tema.Gris;
                // Items in state AGENDADO count as waiting; the total counts every row returned by
                // the filter.
                lblEstado.Text = "Actualizado " + DateTime.Now.ToString("HH:mm:ss") + "  ·  " + items.Count(i => i.Estado == "AGENDADO") + " en espera, " + items.Count + " en total  ·  se actualiza solo cada 20 segundos";
                // Permisos de ingreso que vencen hoy
                int vencen = PermisosEspeciales.VencenHoy();
                // Picks singular or plural for the permit warning, for example "1 permiso vence
                // hoy" against "3 permisos vencen hoy".
                if (vencen > 0) lblEstado.Text += "  ·  " + vencen + (vencen == 1 ? " permiso vence hoy" : " permisos vencen hoy");
            }
            catch (Exception ex)
            {
                lblEstado.ForeColor = Tema.Rojo;
                // The exception message is shown to the user inside the status text.
                lblEstado.Text = "Sin conexión con la base compartida (" + ex.Message + "). Se reintentará.";
            }
            finally { Cursor = Cursors.Default; }
        }

        void AvisoAgenda()
        {
            // Adds today's pending appointments to the overdue ones; when the sum is zero the
            // notice hides and nothing else is set.
            int hoy = Agenda.PendientesDelDia(DateTime.Today).Count, vencidas = Agenda.Vencidas();
            lblAgenda.Visible = hoy + vencidas > 0;
            if (!lblAgenda.Visible) return;
            // For example, 2 for today and 1 overdue gives "Hay 2 cita(s) agendada(s) para hoy y 1
            // vencida(s) sin atender.   Ver la agenda".
            lblAgenda.Text = (hoy > 0 ? "Hay " + hoy + " cita(s) agendada(s) para hoy" : "No hay citas agendadas para hoy")
                + (vencidas > 0 ? " y " + vencidas + " vencida(s) sin atender" : "") + ".   Ver la agenda";
            // The link covers the last 13 characters, exactly "Ver la agenda". Changing that
            // closing text means changing both 13s.
            lblAgenda.LinkArea = new LinkArea(lblAgenda.Text.Length - 13, 13);
        }

        /// <summary>Aviso: accidentes del personal que deben reportarse al IESS.</summary>
        void AvisoIess()
        {
            try
            {
                // Pulls the events tables itself, since Refrescar does not include them.
                Db.Sincronizar("Eventos", "EventoIess");
                var pend = ReporteIess.PendientesRecientes(60);
                lblIess.Visible = pend.Count > 0;
                if (pend.Count == 0) return;
                // Counts the overdue ones, then takes the first one that is not overdue as an
                // example. If all are overdue, FirstOrDefault returns a pair with a null Key and
                // no example is added.
                int vencidos = pend.Count(x => x.Value.Vencido);
                var ejemplo = pend.FirstOrDefault(x => !x.Value.Vencido);
                // For example, 3 pending with 1 overdue gives "3 accidente(s) sin aviso al IESS: 1
                // con el plazo vencido; <worker> — <text>.   Ver accidentes". The "Reportar al
                // IESS: " prefix is removed from the text.
                lblIess.Text = pend.Count + " accidente(s) sin aviso al IESS"
                    + (vencidos > 0 ? ": " + vencidos + " con el plazo vencido" : "")
                    + (ejemplo.Key != null ? (vencidos > 0 ? "; " : ": ") + ejemplo.Key["Trabajador"] + " — " + ejemplo.Value.Texto.Replace("Reportar al IESS: ", "") : "")
                    + ".   Ver accidentes";
                // 14 is the length of the closing "Ver accidentes", the only part that is
                // clickable.
                lblIess.LinkArea = new LinkArea(lblIess.Text.Length - 14, 14);
            }
            catch { lblIess.Visible = false; }
        }

        void Pintar()
        {
            // Remembers the Codigo of the selected visit before the rows are cleared, so the same
            // visit can be selected again after the repaint.
            string cod = Seleccion() != null ? Seleccion().Codigo : null;
            // Replaces items with the result for the current filters; the dependency is passed as
            // the selected string.
            items = Srv.Sala(dDesde.Value, dHasta.Value, cmbDep.SelectedItem as string, txtBuscar.Text);
            grid.Rows.Clear();
            foreach (ItemSala it in items)
            {
                // Dates equal to DateTime.MinValue are shown as an empty cell. The values follow
                // the column order set in the constructor.
                int n = grid.Rows.Add(it.Fecha > DateTime.MinValue ? it.Fecha.ToString("dd/MM/yyyy") : "", it.Hora, it.Cedula,
                    it.Nombre, it.Tipo, it.Dependencia, it.Medico, it.Estado);
                grid.Rows[n].Tag = it;
                // Selection is restored by matching Codigo.
                if (it.Codigo == cod) grid.Rows[n].Selected = true;
            }
        }

        void Colorear(object s, DataGridViewCellFormattingEventArgs e)
        {
            // Only the Estado cells (column 7) of data rows are styled. All of them become bold:
            // AGENDADO in a dark amber, ATENDIDO in green, anything else in black.
            if (e.RowIndex < 0 || e.ColumnIndex != 7) return;
            string est = Convert.ToString(e.Value);
            e.CellStyle.Font = Tema.Negrita;
            e.CellStyle.ForeColor = est == "AGENDADO" ? Color.FromArgb(156, 87, 0) : est == "ATENDIDO" ? Tema.Verde : Color.Black;
        }

        ItemSala Seleccion()
        {
            // Returns null when the grid does not exist yet, when no row is selected, or when the
            // Tag is not an ItemSala.
            return grid != null && grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as ItemSala : null;
        }

        void EditarTriaje()
        {
            ItemSala it = Seleccion();
            if (it == null) { Tema.Error(this, "Seleccione un paciente de la sala."); return; }
            // Pre-check items open FormPreChequeo with false here; Atender opens the same form
            // with true. Other items go to FormCita with their record.
            if (it.EsPreChequeo) { using (var f = new FormPreChequeo(it.Reg, false)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false); return; }
            using (var f = new FormCita(it.Reg)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false);
        }

        void Atender()
        {
            ItemSala it = Seleccion();
            if (it == null) { Tema.Error(this, "Seleccione un paciente de la sala."); return; }
            // Checked again because the context menu and the double-click reach this method
            // regardless of the button state.
            if (!Sesion.PuedeAtender) { Tema.Error(this, "Solo un médico en el módulo Dispensario o IESS puede atender."); return; }
            if (it.EsPreChequeo) { using (var f = new FormPreChequeo(it.Reg, true)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false); return; }
            // EncuestasMdt is called before any routing, so it runs for every kind of visit except
            // pre-checks.
            EncuestasMdt.AvisoAlAtender(this, it.Cedula);

            // Embarque / desembarque: ficha propia
            if (Modulos.Tripulacion && Embarques.EsEmbarque(it.Tipo))
            {
                Db.Sincronizar("Historial");
                if (!Db.T("Historial").Filas.TryGetValue(it.Codigo, out Registro cit)) { Tema.Error(this, "La cita ya no existe en la base."); Refrescar(false); return; }
                using (var f = new FormEmbarque(cit)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false);
                return;
            }

            if (Brigadista.TipoDeAtencion(it.Tipo) != null)
            {
                // A Brigadistas table with fewer than 50 columns is treated as missing the form's
                // columns; the user is sent to the catalogue import.
                if (Db.T("Brigadistas").Columnas.Length < 50)
                {
                    Tema.Error(this, "Faltan las columnas de la ficha de brigadistas en la base. Use Herramientas > Importar catálogos desde CALNEVEX.xlsm.");
                    return;
                }
                Db.Sincronizar("Historial");
                if (!Db.T("Historial").Filas.TryGetValue(it.Codigo, out Registro citB)) { Tema.Error(this, "La cita ya no existe en la base."); Refrescar(false); return; }
                Cursor = Cursors.WaitCursor;
                Brigadista bri;
                // try/finally only restores the cursor; an exception from Brigadista.Para still
                // leaves the method.
                try { bri = Brigadista.Para(it.Cedula, citB, Sesion.Usuario); } finally { Cursor = Cursors.Default; }
                using (var f = new FormBrigadista(bri)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false);
                return;
            }

            // Trabajos especiales FEMO: ficha propia, no la consulta general
            if (Srv.EsFemo(it.Tipo))
            {
                // The same kind of schema check as above, with a threshold of 100 columns on the
                // Fichas table.
                if (Db.T("Fichas").Columnas.Length < 100)
                {
                    Tema.Error(this, "Faltan las columnas de la ficha en la base. Use Herramientas > Importar catálogos desde CALNEVEX.xlsm.");
                    return;
                }
                Db.Sincronizar("Historial");
                if (!Db.T("Historial").Filas.TryGetValue(it.Codigo, out Registro cit)) { Tema.Error(this, "La cita ya no existe en la base."); Refrescar(false); return; }
                Cursor = Cursors.WaitCursor;
                Ficha fic;
                // The cursor is restored whether or not Ficha.ParaCita throws.
                try { fic = Ficha.ParaCita(cit, Sesion.Usuario); } finally { Cursor = Cursors.Default; }
                using (var f = new FormFicha(fic)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false);
                return;
            }

            // General consultation: the visit is reloaded from Historial so FormConsulta gets the
            // current record rather than the one painted in the grid.
            Db.Sincronizar("Historial");
            if (!Db.T("Historial").Filas.TryGetValue(it.Codigo, out Registro c)) { Tema.Error(this, "La cita ya no existe en la base."); Refrescar(false); return; }
            using (var f = new FormConsulta(c)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false);
        }

        /// <summary>Ficha de brigadista o trabajos especiales sin cita de la sala: busca al paciente y abre su ficha.</summary>
        void FichaBrigadistaSinCita()
        {
            // Requires the same attending permission as Atender, and the same 50-column check on
            // Brigadistas.
            if (!Sesion.PuedeAtender) { Tema.Error(this, "Solo un médico en el módulo Dispensario o IESS puede llenar la ficha."); return; }
            if (Db.T("Brigadistas").Columnas.Length < 50)
            {
                Tema.Error(this, "Faltan las columnas de la ficha de brigadistas en la base. Use Herramientas > Importar catálogos desde CALNEVEX.xlsm.");
                return;
            }
            using (var f = new FormBuscar(""))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Cursor = Cursors.WaitCursor;
                Brigadista bri;
                // Passes null for the visit because there is none. The dialog's result is not
                // checked and the sala is not refreshed afterwards.
                try { bri = Brigadista.Para(f.CedulaElegida, null, Sesion.Usuario); } finally { Cursor = Cursors.Default; }
                using (var fc = new FormBrigadista(bri)) fc.ShowDialog(this);
            }
        }

        /// <summary>Debe ser el administrador de CALNEVEX.</summary>
        static bool EsAdmin()
        {
            // Passes the session user, which may be null.
            return Usuarios.EsAdmin(Sesion.Usuario);
        }

        /// <summary>Anular una consulta equivocada (paciente mal registrado, consulta duplicada).
        /// La deja ANULADA: sale de la sala y de los reportes. Devuelve al
        /// inventario lo que su receta había descontado. No se borra: el rastro queda.</summary>
        void AnularConsulta()
        {
            ItemSala it = Seleccion();
            // Rows without Reg are refused before any lookup.
            if (it == null || it.Reg == null) { Tema.Error(this, "Elija una consulta de la lista."); return; }
            // A failed synchronisation is ignored and the lookup uses the last loaded data.
            try { Db.Sincronizar("Historial"); } catch { }
            // Looks up the row's Codigo in Historial; a row not found there is refused as not
            // being a consultation.
            if (!Db.T("Historial").Filas.TryGetValue(it.Codigo, out Registro cita))
            { Tema.Error(this, "Esa fila no es una consulta (o ya no existe)."); return; }
            if (Anulaciones.Anulada(cita)) { Tema.Error(this, "La consulta ya está anulada."); return; }

            Persona quien = Sesion.Usuario;
            // Only the doctor who attended the visit or the CALNEVEX administrator may void it. The
            // PIN is still asked for after this check.
            if (!Anulaciones.PuedeAnular(cita, quien))
            { Tema.Error(this, "Solo puede anular esta consulta el médico que la atendió (" + Cat.NombreDe(cita["MÉDICO"]) + ") o " + Usuarios.NombreAdmin() + " (administrador)."); return; }

            string motivo = FormTexto.Pedir(this, "Anular consulta",
                "Va a anular la consulta de " + cita["COLABORADOR"] + " del " + Seg.F(cita.Fecha("FECHA")) + " (" + cita["TIPO DE ATENCIÓN"] + ").\n"
                + "No se borra: queda como ANULADA, sale de la sala y de los reportes, y si tenía receta los medicamentos vuelven a farmacia.\n\n"
                + "Motivo (obligatorio):", "");
            // A null, empty or whitespace-only reason cancels without any message.
            if (string.IsNullOrWhiteSpace(motivo)) return;
            // A null PIN means the PIN dialog was cancelled.
            string pinAnular = FormPin.Pedir(this, "Confirme con su PIN (" + quien.Nombre + "):");
            if (pinAnular == null) return;
            // Hashes the typed PIN with the user's initials and compares it with the stored value;
            // a mismatch stops the voiding.
            if (Cat.HashPin(quien.Iniciales, pinAnular) != Cat.PinGuardado(quien.Iniciales))
            { Tema.Error(this, "PIN incorrecto. La consulta no se anuló."); return; }

            try
            {
                Cursor = Cursors.WaitCursor;
                // The reason is stored trimmed. The returned text lists what was also done, and is
                // shown only when it is not empty.
                string dev = Anulaciones.Anular(cita, motivo.Trim());
                Cursor = Cursors.Default;
                Tema.Info(this, "Consulta anulada." + (dev != "" ? "\n\nTambién:\n" + dev : ""));
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo anular: " + ex.Message); }
            Refrescar(false);
        }

        /// <summary>Carga la nómina del mes desde un Excel exportado por Talento Humano.</summary>
        void ImportarNomina()
        {
            if (!EsAdmin()) { Tema.Error(this, "Solo el administrador de CALNEVEX puede cargar la nómina."); return; }
            using (var f = new FormImportarNomina())
                if (f.ShowDialog(this) == DialogResult.OK) Refrescar(true);
        }

        /// <summary>Guarda una copia de la base ahora mismo.</summary>
        void RespaldarAhora()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Shows the path returned by Respaldo.Hacer; the cursor is restored on both paths.
                string copia = Respaldo.Hacer("manual");
                Cursor = Cursors.Default;
                Tema.Info(this, "Copia de seguridad creada:\n" + copia);
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo hacer la copia: " + ex.Message); }
        }

        void MiCorreo()
        {
            Persona quien = Sesion.Usuario; if (quien == null) return;
            string nuevo = FormTexto.Pedir(this, "Correo de recuperación",
                "Si olvida su PIN, CALNEVEX le enviará un código a este correo:", Usuarios.CorreoRecuperacion(quien.Iniciales));
            // A null result means the dialog was cancelled. An empty string is accepted and
            // removes the address; any other text must pass Usuarios.CorreoValido.
            if (nuevo == null) return;
            if (nuevo != "" && !Usuarios.CorreoValido(nuevo)) { Tema.Error(this, "El correo no es válido."); return; }
            try
            {
                Usuarios.GuardarCorreoRecuperacion(quien.Iniciales, nuevo);
                Tema.Info(this, nuevo == "" ? "Correo de recuperación quitado." : "Correo de recuperación guardado.");
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }

        void CambiarPin()
        {
            Persona quien = Sesion.Usuario; if (quien == null) return;
            string actual = FormPin.Pedir(this, "PIN actual:");
            if (actual == null) return;
            // The current PIN must match the stored hash before a new one is asked for.
            if (Cat.HashPin(quien.Iniciales, actual) != Cat.PinGuardado(quien.Iniciales)) { Tema.Error(this, "PIN actual incorrecto."); return; }
            string nuevo = FormPin.Pedir(this, "Nuevo PIN (4 a 6 dígitos):");
            if (nuevo == null) return;
            // Rejects PINs shorter than four characters or containing any character that is not a
            // digit.
            if (nuevo.Length < 4 || !nuevo.All(char.IsDigit)) { Tema.Error(this, "El PIN debe tener de 4 a 6 dígitos."); return; }
            // Cancelling the confirmation returns null, which never equals the new PIN, so it ends
            // in the mismatch error.
            if (FormPin.Pedir(this, "Confirme el nuevo PIN:") != nuevo) { Tema.Error(this, "Los PIN no coinciden."); return; }
            Cat.GuardarPin(quien.Iniciales, nuevo); Tema.Info(this, "PIN actualizado.");
        }

        void Importar()
        {
            // Needs a doctor, not the administrator as the other imports do, and stops when no one
            // is logged in.
            if (Sesion.Usuario == null || !Sesion.Usuario.EsMedico) { Tema.Error(this, "Solo un médico puede importar catálogos."); return; }
            using (var dlg = new OpenFileDialog { Filter = "CALNEVEX.xlsm|*.xlsm", Title = "Seleccione CALNEVEX.xlsm" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The user must confirm, because the import overwrites catalogues edited in
                // Administración.
                if (!Tema.Pregunta(this, "Se reemplazarán los catálogos de CALNEVEX (personal, correos, plantillas, matriz de riesgos, empresas y listas) por los de ese archivo.\nLos cambios hechos en Herramientas > Administración se perderán.\n\n¿Continuar?")) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    string resumen = Cat.Importar(dlg.FileName);
                    // After the import, in this order: the loaded tables are cleared, the database
                    // is initialised and the catalogues are reloaded. Only then does the full
                    // refresh run, so the grid is rebuilt from the imported data.
                    Db.Tablas.Clear(); Db.Inicializar(); Cat.Cargar();
                    Refrescar(true);
                    Tema.Info(this, "Catálogos importados:\n\n" + resumen);
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo importar: " + ex.Message); }
                finally { Cursor = Cursors.Default; }
            }
        }
    }
}
