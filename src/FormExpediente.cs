/*
 * Shows one worker's whole clinical file, keyed by the normalized cédula, in a modal window: a
 * header with alerts, an action bar, and one tab per kind of record (consultations, diagnoses,
 * occupational forms, SST events, cases, blood pressure, referrals, appointments, documents). The
 * data loads only when the window is first shown, through Cargar, which syncs the tables, reloads
 * the patient and repaints every tab; buttons that change appointments or documents call Cargar or
 * PintarDocumentos again afterwards. Each row's Tag holds its source object, which Sel and DocsSel
 * read back for the action buttons. Documents can be regenerated, printed, signed, opened or sent
 * by e-mail or WhatsApp, and the recipients change which files may be sent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Expediente del paciente: consultas, diagnósticos acumulados, fichas ocupacionales, eventos/seguimientos SST,
    /// casos, presión arterial, derivaciones, citas y documentos del trabajador.
    /// </summary>
    public class FormExpediente : Form
    {
        /// <summary>
        /// Normalized cédula set once in the constructor; every query, document name and e-mail in
        /// the form uses this value.
        /// </summary>
        readonly string ced;
        /// <summary>
        /// Patient loaded by Cargar; it stays null until the first load runs on Shown, which is why
        /// Agendar checks it before reading the name.
        /// </summary>
        Paciente pac;

        Label lblNombre, lblDatos, lblEstado;
        FlowLayoutPanel pnlAlertas;
        TabControl tabs;
        DataGridView gCon, gDx, gFic, gSst, gDoc, gCas, gAge, gHta, gDer;
        TextBox txtDetalle, txtResumen;
        Label lblHta;

        public FormExpediente(string cedula)
        {
            ced = Txt.Cedula(cedula);
            Ui.Ventana(this, "Expediente del paciente", 1280, 820);
            WindowState = FormWindowState.Normal;   // abre a su tamaño en vez de tapar toda la pantalla

            // The header stacks the name and the data line at fixed offsets, and the alerts strip
            // docks to its bottom so long alert lists wrap and scroll inside its 84 px.
            var hdr = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.White, Padding = new Padding(16, 8, 16, 6) };
            lblNombre = new Label { Left = 16, Top = 8, Width = 1200, Height = 28, Font = new Font("Segoe UI Semibold", 14), ForeColor = Tema.Azul, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            lblDatos = new Label { Left = 16, Top = 38, Width = 1200, Height = 22, ForeColor = Tema.Gris, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            pnlAlertas = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 84, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true };
            hdr.Controls.AddRange(new Control[] { lblNombre, lblDatos, pnlAlertas });

            var acc = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Tema.Fondo };
            var bAgendar = Tema.Btn(acc, "Agendar próxima cita", 14, 8, 190, Tema.Verde, 34);
            var bPasarSala = Tema.Btn(acc, "Pasar a sala ahora", 212, 8, 160, Tema.Azul, 34);
            var bCarpeta = Tema.Btn(acc, "Abrir carpeta de documentos", 380, 8, 220, null, 34);
            var bActualizar = Tema.Btn(acc, "Actualizar", 608, 8, 100, null, 34);
            var bCerrar = Tema.Btn(acc, "Cerrar", 716, 8, 90, null, 34);

            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 5) };
            // Each column spec is a header text and a number separated by '|'; the column order
            // here fixes the indices that the CellFormatting handler below tests (7 = Reposo, 9 =
            // Estado).
            gCon = Ui.Grilla(new[] { "Fecha|7", "Hora|5", "Tipo de atención|12", "Dep.|4", "Médico|12", "CIE-10|6", "Diagnóstico|20", "Reposo|13", "Indicaciones hasta|8", "Estado|7" }, false);
            gDx = Ui.Grilla(new[] { "CIE-10|8", "Diagnóstico|40", "Veces|6", "Primera vez|10", "Última vez|10", "Dónde se registró|22" }, false);
            gFic = Ui.Grilla(new[] { "Fecha|8", "Ficha|14", "Tipo|14", "Aptitud|14", "Observación / limitación|34", "Profesional|16" }, false);
            gSst = Ui.Grilla(new[] { "Fecha|8", "Registro|9", "ID|10", "Tipo / fase|14", "Diagnóstico / observaciones|30", "Parte afectada|10", "Días reposo|6", "Próximo control|8", "Estado|12" }, false);
            gCas = Ui.Grilla(new[] { "Tipo|8", "Origen|7", "Detalle|28", "Diagnóstico|16", "Desde|7", "Hasta|7", "Próxima valoración|8", "Situación|13", "Alta|7", "Resultado|12" }, false);
            gHta = Ui.Grilla(new[] { "Fecha|10", "Hora|8", "Turno|6", "Sistólica|8", "Diastólica|8", "FC|6", "Observaciones|40" }, false);
            gDer = Ui.Grilla(new[] { "Solicitud|8", "Motivo|12", "Especialidad|14", "Diagnóstico|20", "Fecha cita|8", "Hora|6", "Hospital|16", "Estado|9" }, false);
            gAge = Ui.Grilla(new[] { "Fecha|8", "Hora|5", "Tipo de atención|13", "Motivo|20", "Origen|8", "Estado|9", "Observaciones|28", "Cita en sala|12" }, false);
            // gDoc is the only grid created with true as the second argument; the document buttons
            // act on several selected rows.
            gDoc = Ui.Grilla(new[] { "Fecha|10", "Carpeta|10", "Documento|50", "Tamaño|7" }, true);

            // detalle + regeneración de documentos de la consulta seleccionada
            var pnlDet = new Panel { Dock = DockStyle.Bottom, Height = 150, BackColor = Color.White };
            // The multiline read-only box shows the selected consultation in full, and the
            // right-hand panel holds the buttons that rebuild that consultation's documents.
            txtDetalle = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
            var pnlReg = new Panel { Dock = DockStyle.Right, Width = 470, BackColor = Color.White };
            // The Fill text box is added before the Right panel so the panel keeps its 470 px and
            // the text takes what is left.
            pnlDet.Controls.Add(txtDetalle);
            pnlDet.Controls.Add(pnlReg);
            pnlReg.Controls.Add(new Label { Text = "Volver a generar con el formato único:", Left = 12, Top = 8, Width = 300, Height = 20, Font = Tema.Negrita });
            var bRegCert = Tema.Btn(pnlReg, "Certificado de reposo", 12, 32, 220, null, 30);
            var bRegInd = Tema.Btn(pnlReg, "Indicaciones médicas", 12, 68, 220, null, 30);
            var bRegOrden = Tema.Btn(pnlReg, "Orden de salida por reposo", 12, 104, 220, null, 30);
            var bAgendarCons = Tema.Btn(pnlReg, "Agendar control de esta consulta", 240, 32, 220, Tema.Verde, 30);

            // resumen ejecutivo (todo el historial + alertas en un solo vistazo)
            txtResumen = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = new Font("Segoe UI", 9.5F) };
            // Added first, so the summary tab is index 0; every later tab index depends on this
            // order.
            var tResumen = new TabPage("Resumen") { BackColor = Color.White, Tag = "Resumen" };
            tResumen.Controls.Add(txtResumen);
            tabs.TabPages.Add(tResumen);

            // Tab order from here on is Consultas, Diagnósticos, Fichas, SST, Casos, Presión,
            // Derivaciones, Próximas citas, Documentos; Agendar relies on the appointments tab
            // being second to last.
            Pestaña("Consultas", gCon, pnlDet);
            Pestaña("Diagnósticos", gDx);
            Pestaña("Fichas ocupacionales y brigadista", gFic);
            Pestaña("Accidentes SST", gSst);

            // casos / seguimiento del paciente (con acción de agendar la interconsulta desde aquí)
            var pnlCas = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.White };
            var bCasAgendar = Tema.Btn(pnlCas, "Agendar la valoración de este caso", 8, 8, 270, Tema.Verde, 30);
            Pestaña("Casos y seguimiento", gCas, pnlCas);

            var pnlHta = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.White };
            lblHta = new Label { Left = 8, Top = 14, Width = 900, Height = 22, Font = Tema.Negrita };
            pnlHta.Controls.Add(lblHta);
            var bRepHta = Tema.Btn(pnlHta, "Reporte PDF", 920, 8, 140, null, 30);
            Pestaña("Presión arterial", gHta, pnlHta);

            Pestaña("Derivaciones", gDer);

            var pnlAge = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.White };
            var bAgAg = Tema.Btn(pnlAge, "+ Agendar", 8, 8, 120, Tema.Verde, 30);
            var bAgSala = Tema.Btn(pnlAge, "Pasar a sala", 136, 8, 130, Tema.Azul, 30);
            var bAgEdit = Tema.Btn(pnlAge, "Cambiar fecha / datos", 274, 8, 180, null, 30);
            var bAgCanc = Tema.Btn(pnlAge, "Cancelar cita", 462, 8, 130, null, 30);
            Pestaña("Próximas citas", gAge, pnlAge);
            // A double click on a data row acts as the edit button; the header row has index -1
            // and is ignored.
            gAge.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) bAgEdit.PerformClick(); };

            var pnlDoc = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.White };
            var bDocAbrir = Tema.Btn(pnlDoc, "Abrir", 8, 8, 100, Tema.Azul, 30);
            var bImprimir = Tema.Btn(pnlDoc, "Imprimir", 116, 8, 110, null, 30);
            var bEnviar = Tema.Btn(pnlDoc, "Enviar por correo...", 234, 8, 170, Tema.Verde, 30);
            var bDocMostrar = Tema.Btn(pnlDoc, "Mostrar en la carpeta", 412, 8, 170, null, 30);
            var bFirmar = Tema.Btn(pnlDoc, "Firmar con .p12", 590, 8, 140, Tema.Azul, 30);
            // Signing acts only on the first selected document, in grid order, and then repaints
            // the list.
            bFirmar.Click += (s, e) =>
            {
                var f = DocsSel().FirstOrDefault();
                if (f == null) { Tema.Error(this, "Seleccione un documento."); return; }
                FirmaElectronica.FirmarDocumento(this, f.FullName);
                PintarDocumentos();
            };
            var lblDocInfo = new Label { Text = "Puede elegir varios con Ctrl o Shift. El correo se abre en Outlook para revisarlo antes de enviarlo.", Left = 740, Top = 14, Width = 640, Height = 20, ForeColor = Tema.Gris, Font = Tema.Sub };
            pnlDoc.Controls.Add(lblDocInfo);
            Pestaña("Documentos", gDoc, pnlDoc);

            lblEstado = Ui.Estado();

            // Fill control added first and the top bars after it, so the header bars dock at the
            // top in stacked order and the tab control takes the remaining space; changing the
            // order changes the stacking.
            Controls.Add(tabs);
            Controls.Add(lblEstado);
            Controls.Add(acc);
            Controls.Add(hdr);
            Controls.Add(Ui.Cabecera(this, "Expediente del paciente: consultas, diagnósticos, fichas, seguimiento, citas y documentos"));

            bCerrar.Click += (s, e) => Close();
            bActualizar.Click += (s, e) => Cargar();
            // The folder path is quoted so paths with spaces reach Explorer as a single argument;
            // a failed launch is swallowed without a message.
            bCarpeta.Click += (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Cfg.CarpetaDocs + "\""); } catch { } };
            // The general "schedule" button has no motive, origin key or type, and uses the date
            // from SugerirFecha.
            bAgendar.Click += (s, e) => Agendar(SugerirFecha(), "", "MANUAL", "", "");
            bPasarSala.Click += (s, e) => PasarASalaDirecto();
            // The detail box follows the consultation selection, including the selection changes
            // caused by repainting the grid.
            gCon.SelectionChanged += (s, e) => Detalle();
            // The numbers match the codes documented on Regenerar: 0 certificate, 1 indications, 2
            // exit order.
            bRegCert.Click += (s, e) => Regenerar(0);
            bRegInd.Click += (s, e) => Regenerar(1);
            bRegOrden.Click += (s, e) => Regenerar(2);
            bAgendarCons.Click += (s, e) =>
            {
                var c = Sel<Registro>(gCon);
                if (c == null) return;
                // control lógico después de un reposo: el día en que termina (o termina la indicación)
                DateTime sug = c.Fecha("DURACIÓN INDICACIÓN");
                // With no indication date, the control falls on the day after the rest ends; for
                // example, a rest ending on the 10th suggests the 11th.
                if (!Seg.HayFecha(sug) && Seg.HayFecha(c.Fecha("FIN REPOSO"))) sug = c.Fecha("FIN REPOSO").AddDays(1);
                // A suggested date earlier than today is discarded in favour of SugerirFecha; the
                // appointment carries the consultation key as its origin so it can be traced back.
                Agendar(Seg.HayFecha(sug) && sug >= DateTime.Today ? sug : SugerirFecha(), "Control: " + c["DIAGNÓSTICO / DESCRIPCIÓN"], "CONSULTA", c.Clave, "");
            };
            bCasAgendar.Click += (s, e) =>
            {
                var fila = Sel<Casos.Fila>(gCas);
                if (fila == null) return;
                // The case's next-assessment date is used when set; otherwise the general
                // suggestion.
                DateTime sug = fila.R.Fecha("PROXIMA_VALORACION");
                // The motive reads "reintegro" for REPOSO cases and "restricción" for any other
                // type, and the appointment type comes from Agenda.TipoSugerido for that case.
                Agendar(Seg.HayFecha(sug) ? sug : SugerirFecha(), "Valoración de " + (fila.R["TIPO"] == "REPOSO" ? "reintegro" : "restricción") + ": " + fila.R["DIAGNOSTICO"], "CASO", fila.R.Clave, Agenda.TipoSugerido(fila.R));
            };
            bRepHta.Click += (s, e) =>
            {
                // datos del paciente en el control de hipertensos, no en la nómina
                var hp = Db.T("HtaPacientes").Filas.Values.FirstOrDefault(x => Txt.Cedula(x["ID_Paciente"]) == ced);
                if (hp == null) { Tema.Error(this, "El paciente no está en el control de presión arterial."); return; }
                // The wait cursor is restored before opening the PDF and again in the catch, so
                // neither path leaves it stuck; the document list is repainted so the new report
                // appears.
                try { Cursor = Cursors.WaitCursor; string app = Seg.ReporteHta(hp, Seg.Tomas(ced)); Cursor = Cursors.Default; Ui.Abrir(app); PintarDocumentos(); }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo generar el reporte: " + ex.Message); }
            };
            bAgAg.Click += (s, e) => Agendar(SugerirFecha(), "", "MANUAL", "", "");
            // PasarASala and Cancelar return whether they acted, and the file is reloaded only
            // then.
            bAgSala.Click += (s, e) => { var c = Sel<Registro>(gAge); if (c != null && FormAgenda.PasarASala(this, c)) Cargar(); };
            // Editing opens the appointment form on the existing record and reloads only when the
            // dialog returns OK.
            bAgEdit.Click += (s, e) => { var c = Sel<Registro>(gAge); if (c == null) return; using (var fm = new FormAgendarCita(c)) { if (fm.ShowDialog(this) == DialogResult.OK) Cargar(); } };
            bAgCanc.Click += (s, e) => { var c = Sel<Registro>(gAge); if (c != null && FormAgenda.Cancelar(this, c)) Cargar(); };
            bImprimir.Click += (s, e) => Imprimir();
            bEnviar.Click += (s, e) => EnviarCorreo();
            // Every selected document is opened, in grid order.
            bDocAbrir.Click += (s, e) => { foreach (var d in DocsSel()) Ui.Abrir(d.FullName); };
            gDoc.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) bDocAbrir.PerformClick(); };
            // "/select," makes Explorer open the containing folder with the file highlighted; only
            // the first selected file is used.
            bDocMostrar.Click += (s, e) => { var d = DocsSel().FirstOrDefault(); if (d != null) { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + d.FullName + "\""); } catch { } } };
            gCon.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                // A non-empty Reposo column (index 7) is drawn in bold red so consultations with
                // rest stand out.
                if (e.ColumnIndex == 7 && Convert.ToString(e.Value) != "") { e.CellStyle.ForeColor = Tema.Rojo; e.CellStyle.Font = Tema.Negrita; }   // reposos marcados
                if (e.ColumnIndex == 9)   // estado de la consulta (cierre)
                {
                    e.CellStyle.Font = Tema.Negrita;
                    // ATENDIDO is shown in green and any other status in dark orange.
                    e.CellStyle.ForeColor = Convert.ToString(e.Value) == "ATENDIDO" ? Tema.Verde : Color.FromArgb(156, 87, 0);
                }
            };
            // Column 5 of the appointments grid is Estado, which is what the shared colouring
            // handler receives.
            gAge.CellFormatting += FormAgenda.ColorEstado(5);
            // Loading waits until the window is visible so the wait cursor and any error in the
            // status bar are seen.
            Shown += (s, e) => Cargar();
        }

        /// <summary>
        /// Builds a tab holding the grid and an optional bottom panel; the tab Tag repeats the
        /// title.
        /// </summary>
        void Pestaña(string titulo, DataGridView g, Panel abajo = null)
        {
            var tp = new TabPage(titulo) { BackColor = Color.White, Tag = titulo };
            tp.Controls.Add(g);
            if (abajo != null) tp.Controls.Add(abajo);
            tabs.TabPages.Add(tp);
        }

        /// <summary>Fila seleccionada (cualquiera, no solo la consulta).</summary>
        T Sel<T>(DataGridView g) where T : class
        {
            // Returns the Tag of the first selected row cast to T; an empty selection or a Tag of
            // another type both give null and show the same message, so callers just return on
            // null.
            T t = g.SelectedRows.Count > 0 ? g.SelectedRows[0].Tag as T : null;
            if (t == null) Tema.Error(this, "Seleccione una fila de la lista.");
            return t;
        }

        /// <summary>
        /// Shorthand so every date in the form is formatted the same way as in Seg.
        /// </summary>
        static string F(DateTime d) { return Seg.F(d); }

        void Cargar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Tables are synced before any read so all tabs show the same snapshot.
                Db.Sincronizar(Expediente.Tablas);
                pac = Expediente.Paciente(ced);
                lblNombre.Text = pac.Nombre;
                // The payroll row is only read here to flag workers who are inactive or missing
                // from it.
                Registro nomina = Srv.FilaNomina(ced);   // solo lectura: que se vea si ya no está activo
                // Age and sex are omitted when empty or zero; an empty phone shows "no
                // registrado". A payroll row with ESTADO INACTIVO adds "INACTIVO EN NÓMINA", a
                // missing row adds "NO ESTÁ EN LA NÓMINA", and an active row adds nothing.
                lblDatos.Text = "CI " + ced + (pac.Edad > 0 ? "   ·   " + pac.Edad + " años" : "") + (pac.Sexo != "" ? "   ·   " + pac.Sexo : "") + "   ·   " + pac.Empresa + "   ·   " + pac.Area + "   ·   " + pac.Puesto
                           + "   ·   Tel. " + (pac.Telefono != "" ? pac.Telefono : "no registrado")
                           + (nomina != null && Txt.Norm(nomina["ESTADO"]) == "INACTIVO" ? "   ·   INACTIVO EN NÓMINA" : nomina == null ? "   ·   NO ESTÁ EN LA NÓMINA" : "");

                // Alerts come first because they use the current state; each Pintar method then
                // clears and refills only its own grid.
                Alertas(Expediente.EstadoActual(ced));
                PintarConsultas();
                PintarDiagnosticos();
                PintarFichas();
                PintarSst();
                PintarCasos();
                PintarHta();
                PintarDerivaciones();
                PintarAgenda();
                PintarDocumentos();
                // The summary has its own try so a failure there shows in its box without aborting
                // the rest of the load.
                try { txtResumen.Text = ResumenTrabajador.Calcular(ced, DateTime.Today, true).Texto(); }
                catch (Exception ex) { txtResumen.Text = "No se pudo calcular el resumen: " + ex.Message; }
                lblEstado.ForeColor = Tema.Gris;
                // Counts are read from the grids just painted, so they match what is displayed.
                lblEstado.Text = "Actualizado " + DateTime.Now.ToString("HH:mm:ss") + "  ·  " + gCon.Rows.Count + " atenciones, " + gFic.Rows.Count + " fichas, " + gDoc.Rows.Count + " documentos";
            }
            catch (Exception ex)
            {
                // On failure the grids painted before the exception keep their new content and the
                // rest keep their previous content; only the status bar reports the error.
                lblEstado.ForeColor = Tema.Rojo;
                lblEstado.Text = "No se pudo cargar el expediente: " + ex.Message;
            }
            finally { Cursor = Cursors.Default; }
        }

        void Alerta(string texto, Color fondo, Color letra)
        {
            // Labels auto-size up to 1200 px wide and wrap beyond that, and the flow panel places
            // them left to right.
            pnlAlertas.Controls.Add(new Label { Text = texto, AutoSize = true, MaximumSize = new Size(1200, 0), BackColor = fondo, ForeColor = letra, Font = Tema.Negrita, Padding = new Padding(6, 2, 6, 2), Margin = new Padding(4, 2, 4, 2) });
        }

        void Alertas(Expediente.Estado e)
        {
            // Cleared first so each reload replaces the alerts instead of appending duplicates.
            pnlAlertas.Controls.Clear();
            // Colour convention: orange for rest, yellow for restrictions and warnings, light blue
            // for information, green for valid or positive items.
            Color amarillo = Color.FromArgb(255, 242, 204), naranja = Color.FromArgb(252, 228, 214), verde = Color.FromArgb(226, 239, 218), azul = Tema.Celeste, oscuroNaranja = Color.FromArgb(156, 87, 0);
            if (Seg.HayFecha(e.ReposoHasta))
                Alerta("EN REPOSO hasta el " + F(e.ReposoHasta) + (e.ReposoDx != "" ? " — " + e.ReposoDx : "") + "  (reintegro " + F(e.ReposoHasta.AddDays(1)) + ")", naranja, Tema.Rojo);
            foreach (var r in e.Restricciones) Alerta("RESTRICCIÓN VIGENTE: " + r, amarillo, oscuroNaranja);
            foreach (var p in e.Prioritario) Alerta("ATENCIÓN PRIORITARIA: " + p, azul, Tema.Azul);
            // The crew notice is added only when that module is enabled and returns text.
            if (Modulos.Tripulacion) { string tri = Tripulacion.TextoExpediente(ced); if (tri != null) Alerta(tri, azul, Tema.Azul); }
            foreach (var iz in Inmunizaciones.Avisos(ced)) Alerta(iz, amarillo, oscuroNaranja);
            foreach (var pe in PermisosEspeciales.Avisos(ced)) Alerta(pe, verde, Tema.Verde);
            // The survey module adds its own controls straight into the alerts panel.
            EncuestasMdt.Avisos(pnlAlertas, ced, this);
            // The blood pressure text gets only its first letter upper-cased; the empty check
            // guards the [0] index.
            if (e.Hta != "") Alerta(e.Hta[0].ToString().ToUpperInvariant() + e.Hta.Substring(1), azul, Tema.Azul);
            // FEMO: vigencia de la última ficha
            if (e.Femo != null)
            {
                // SIN REGISTRO gets its own message because there is no form date or expiry to
                // show.
                if (e.Femo.Estado == "SIN REGISTRO")
                    Alerta("FEMO: sin ficha ocupacional registrada", amarillo, oscuroNaranja);
                else
                {
                    // A positive count shows days left and a negative one is flipped; Dias = -12
                    // reads "vencida hace 12 días".
                    string dias = e.Femo.Dias >= 0 ? " (faltan " + e.Femo.Dias + " días)" : " (vencida hace " + (-e.Femo.Dias) + " días)";
                    string txt = "FEMO " + e.Femo.Estado + ": última ficha " + F(e.Femo.Femo) + (e.Femo.Aptitud != "" ? " (" + e.Femo.Aptitud + ")" : "") + ", vence " + F(e.Femo.Vence) + dias;
                    // VIGENTE is green, ALERTA yellow, and any other status orange with red text.
                    Color c = e.Femo.Estado == "VIGENTE" ? verde : e.Femo.Estado == "ALERTA" ? amarillo : naranja;
                    Color t = e.Femo.Estado == "VIGENTE" ? Tema.Verde : e.Femo.Estado == "ALERTA" ? oscuroNaranja : Tema.Rojo;
                    Alerta(txt, c, t);
                }
            }
            // Exactly one appointment alert is always added: the next appointment when there is
            // one, otherwise a grey "no appointments" notice.
            if (e.ProximaCita != null)
                Alerta("PRÓXIMA CITA: " + F(e.ProximaCita.Fecha("FECHA")) + " " + e.ProximaCita["HORA"] + " — " + e.ProximaCita["TIPO_ATENCION"] + (e.ProximaCita["MOTIVO"] != "" ? " · " + e.ProximaCita["MOTIVO"] : ""), verde, Tema.Verde);
            else
                Alerta("Sin próximas citas agendadas", Color.FromArgb(242, 242, 242), Tema.Gris);
        }

        void PintarConsultas()
        {
            gCon.Rows.Clear();
            foreach (var a in Expediente.Consultas(ced))
            {
                string rep;
                // Rest text: blank when there is no rest; "N d (start - end)" for rest by days;
                // hours for rest by hours, formatted "0.##" so 3.0 shows "3 h" and 2.5 shows "2.5
                // h".
                if (Txt.Norm(a["¿REPOSO?"]) != "SI") rep = "";
                else if (!TiposPermiso.PorHoras(a)) rep = a.Num("DÍAS REPOSO") + " d (" + a["INICIO REPOSO"] + " - " + a["FIN REPOSO"] + ")";
                else { double h = TiposPermiso.Horas(a); rep = (h.ToString("0.##") + " h (" + a["INICIO REPOSO"] + ")"); }
                // The indication column shows its end only when the indication flag is SI.
                string ind = Txt.Norm(a["¿REUBICACIÓN / INDICACIÓN?"]) == "SI" ? a["DURACIÓN INDICACIÓN"] : "";
                // The literal "No encontrado" in the CIE-10 field is shown as blank.
                string cie = a["CÓDIGO CIE-10"] == "No encontrado" ? "" : a["CÓDIGO CIE-10"];
                int i = gCon.Rows.Add(F(a.Fecha("FECHA")), a["HORA"], a["TIPO DE ATENCIÓN"], a["IESS / DM"], Cat.NombreDe(a["MÉDICO"]), cie, a["DIAGNÓSTICO / DESCRIPCIÓN"], rep, ind, Txt.Norm(a["STATUS"]));
                // The row keeps the whole record so Detalle, Regenerar and the control button can
                // read every field.
                gCon.Rows[i].Tag = a;
            }
            // Refreshes the detail box for whatever row is selected after the grid is rebuilt.
            Detalle();
        }

        void Detalle()
        {
            var a = gCon.SelectedRows.Count > 0 ? gCon.SelectedRows[0].Tag as Registro : null;
            if (a == null) { txtDetalle.Text = ""; return; }
            string nl = Environment.NewLine;
            // Drops carriage returns and turns each bare line feed into the platform newline so
            // the multiline TextBox breaks lines correctly; null becomes empty.
            Func<string, string> t = s => (s ?? "").Replace("\r", "").Replace("\n", nl);
            // The text is assembled line by line; the description, rest and indication blocks
            // appear only when their field is filled or their flag is SI.
            txtDetalle.Text = a["FECHA"] + " " + a["HORA"] + "  ·  " + a["TIPO DE ATENCIÓN"] + " (" + a["IESS / DM"] + ")  ·  " + Cat.NombreDe(a["MÉDICO"]) + "  ·  " + a.Clave + nl
                            + "Signos: T° " + a["T°"] + "  TA " + a["TAS"] + "/" + a["TAD"] + "  FC " + a["FC"] + "  FR " + a["FR"] + "  Sat " + a["SATURACIÓN"] + "%  Peso " + a["PESO"] + "  Talla " + a["TALLA"] + "  IMC " + a["IMC"] + nl
                            + "Patología: " + a["PATOLOGÍA"] + "   Diagnóstico: " + a["CÓDIGO CIE-10"] + " " + a["DIAGNÓSTICO / DESCRIPCIÓN"] + nl
                            + (a["OBSERVACIONES MÉDICAS"] != "" ? "Descripción: " + t(a["OBSERVACIONES MÉDICAS"]) + nl : "")
                            + (Txt.Norm(a["¿REPOSO?"]) == "SI" ? "Reposo: " + a["TIPO REPOSO"] + ", " + TiposPermiso.Duracion(a) + (TiposPermiso.PorHoras(a) ? ", el " + a["INICIO REPOSO"] : ", del " + a["INICIO REPOSO"] + " al " + a["FIN REPOSO"]) + nl : "")
                            + (Txt.Norm(a["¿REUBICACIÓN / INDICACIÓN?"]) == "SI" ? "Indicaciones (hasta " + a["DURACIÓN INDICACIÓN"] + "):" + nl + t(a["INDICACIONES MÉDICAS"]) : "");
        }

        void PintarDiagnosticos()
        {
            gDx.Rows.Clear();
            foreach (var d in Expediente.Diagnosticos(ced))
                gDx.Rows.Add(d.Cie, d.Desc, d.Veces, d.Primera != DateTime.MaxValue ? F(d.Primera) : "", F(d.Ultima), d.Fuentes);
        }

        void PintarFichas()
        {
            gFic.Rows.Clear();
            foreach (var r in Expediente.Fichas(ced))
            {
                // Observation and limitation are joined with " / " only when both exist; otherwise
                // concatenation yields whichever one is non-empty.
                string obs = r["aptitud_observacion"].Trim(), lim = r["aptitud_limitacion"].Trim();
                gFic.Rows.Add(F(r.Fecha("motivo_fecha_atencion")), "FEMO (ocupacional)", Expediente.TipoFicha(r), Expediente.AptitudFicha(r),
                              (obs != "" && lim != "") ? obs + " / " + lim : obs + lim, r["prof_nombres_apellidos"]);
            }
            // Brigade forms are listed in the same grid and tagged with their own source label.
            foreach (var r in Expediente.Brigadistas(ced))
                gFic.Rows.Add(F(r.Fecha("motivo_fecha_atencion")), "Brigadista / especiales", Expediente.TipoBrigadista(r), Expediente.AptitudBrigadista(r), r["brigada_recom_extra"], r["prof_nombres_apellidos"]);
            // The merged rows are sorted descending by the text of the date column; these rows
            // carry no Tag.
            gFic.Sort(gFic.Columns[0], System.ComponentModel.ListSortDirection.Descending);
        }

        void PintarSst()
        {
            gSst.Rows.Clear();
            foreach (var e in Expediente.Eventos(ced))
            {
                // An event row shows the diagnosis, or the incident description when the diagnosis
                // is empty.
                gSst.Rows.Add(F(e.Fecha("Fecha del evento")), "EVENTO", e["ID_Evento"], e["Tipo de Evento"], e["Diagnóstico"] != "" ? e["Diagnóstico"] : e["Descripción del incidente"], e["Parte Afectada"], e["Días Reposo"], F(e.Fecha("Fecha Control")), e["Estado del Evento"]);
                // Each event is followed directly by its follow-ups, marked with an indented
                // "seguimiento" label so they read as children of the event above.
                foreach (var s in Expediente.SeguimientosEvento(e["ID_Evento"]))
                    gSst.Rows.Add(F(s.Fecha("Fecha Seguimiento")), "  seguimiento", s["ID_Seguimiento"], s["Fase / Estado"], s["Observaciones"], s["Secuelas"], s["Dias de reposo"], F(s.Fecha("Próximo Control")), "");
            }
        }

        void PintarCasos()
        {
            gCas.Rows.Clear();
            foreach (var f in Casos.Lista(null, false, ced))
            {
                var c = f.R;
                int i = gCas.Rows.Add(c["TIPO"], c["ORIGEN"], c["DETALLE"], c["DIAGNOSTICO"], F(c.Fecha("FECHA_INICIO")), F(c.Fecha("FECHA_FIN")), F(c.Fecha("PROXIMA_VALORACION")), f.Situacion, F(c.Fecha("FECHA_ALTA")), c["RESULTADO"]);
                // The Tag holds the Casos.Fila wrapper, not the bare record, because the
                // scheduling button reads both R and the computed situation.
                gCas.Rows[i].Tag = f;
            }
        }

        void PintarHta()
        {
            gHta.Rows.Clear();
            var tomas = Seg.Tomas(ced);
            // Rows are shown in the reverse of the order Seg.Tomas returns them; the summary below
            // uses the original list.
            foreach (var t in System.Linq.Enumerable.Reverse(tomas))
                gHta.Rows.Add(F(t.Fecha), Seg.HoraTxt(t.Hora), t.Turno, t.Sys.ToString("0"), t.Dias.ToString("0"), t.Fc > 0 ? t.Fc.ToString("0") : "", t.Obs);
            Seg.Resumen res = Seg.Resumir(tomas);
            // With no readings the label gives a fixed message instead of averages; otherwise it
            // shows count, mean, maximum and the number of readings at or above 140/90.
            lblHta.Text = res.N == 0
                ? "Sin tomas de presión registradas en el protocolo."
                : res.N + " tomas · promedio " + res.Sys.ToString("0") + "/" + res.Dias.ToString("0") + " mmHg · máxima " + res.MaxSys.ToString("0") + "/" + res.MaxDias.ToString("0") + " · " + res.Altas + " tomas >= 140/90";
        }

        void PintarDerivaciones()
        {
            gDer.Rows.Clear();
            foreach (var l in Expediente.Derivaciones(ced))
                gDer.Rows.Add(F(l.Fecha("FECHA_SOLICITUD")), l["MOTIVO_SALIDA"], l["ESPECIALIDAD"], l["DIAGNOSTICO"], F(l.Fecha("FECHA_CITA")), l["HORA_CITA"], l["HOSPITAL_ASIGNADO"], l["ESTADO"]);
        }

        void PintarAgenda()
        {
            gAge.Rows.Clear();
            foreach (var c in Agenda.DePaciente(ced))
            {
                int i = gAge.Rows.Add(F(c.Fecha("FECHA")), c["HORA"], c["TIPO_ATENCION"], c["MOTIVO"], c["ORIGEN"], FormAgenda.EstadoMostrado(c), c["OBSERVACIONES"], c["CITA_SALA"]);
                // The Tag lets the pass-to-room, edit and cancel buttons act on the chosen
                // appointment.
                gAge.Rows[i].Tag = c;
            }
        }

        void PintarDocumentos()
        {
            gDoc.Rows.Clear();
            List<FileInfo> archivos;
            // If the folder cannot be read, the error goes to the status bar and the grid stays
            // empty.
            try { archivos = Expediente.Documentos(ced); }
            catch (Exception ex) { lblEstado.Text = "No se pudo leer la carpeta de documentos: " + ex.Message; return; }
            foreach (var f in archivos)
            {
                // Size is shown in whole kilobytes; 3072 bytes shows "3 KB" and files under 512
                // bytes show "0 KB".
                int i = gDoc.Rows.Add(f.LastWriteTime.ToString("dd/MM/yyyy HH:mm"), Expediente.Categoria(f), Expediente.NombreLegible(f, ced), (f.Length / 1024.0).ToString("0") + " KB");
                gDoc.Rows[i].Tag = f;
            }
        }

        /// <summary>Documentos seleccionados en la grilla; aviso si no hay ninguno.</summary>
        List<FileInfo> DocsSel()
        {
            // Rows are ordered by grid index because SelectedRows follows selection order; rows
            // whose Tag is not a FileInfo are skipped.
            var lista = gDoc.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => r.Tag as FileInfo).Where(f => f != null).ToList();
            if (lista.Count == 0) Tema.Error(this, "Seleccione uno o más documentos de la lista.");
            return lista;
        }

        void Imprimir()
        {
            var sel = DocsSel();
            if (sel.Count == 0) return;
            // Confirmation is asked only when more than one file would go to the printer at once.
            if (sel.Count > 1 && !Tema.Pregunta(this, "Se enviarán " + sel.Count + " documentos a la impresora predeterminada. ¿Continuar?")) return;
            foreach (var f in sel)
            {
                try
                {
                    // The shell "print" verb sends the file to the default printer through the
                    // handler registered for its file type.
                    var psi = new System.Diagnostics.ProcessStartInfo(f.FullName) { Verb = "print", UseShellExecute = true, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    // A file that cannot be printed directly is opened instead, and the loop
                    // continues with the remaining files.
                    Tema.Error(this, "Windows no pudo imprimir directamente " + f.Name + " (" + ex.Message + ").\nSe abrirá el documento: imprímalo desde el visor con Ctrl+P.");
                    Ui.Abrir(f.FullName);
                }
            }
        }

        void EnviarCorreo()
        {
            var sel = DocsSel();
            if (sel.Count == 0) return;
            // The name is treated as surnames first; splitting drops repeated spaces.
            var partes = pac.Nombre.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);   // Apellidos Nombres
            // Greeting name: with four or more words the third word and the first ("A B C D" gives
            // "C A"); with two or three, the last and the first ("A B C" gives "C A"); with one,
            // the full name.
            string titulo = partes.Length >= 4 ? partes[2] + " " + partes[0] : partes.Length >= 2 ? partes[partes.Length - 1] + " " + partes[0] : pac.Nombre;
            // Singular or plural wording depends on how many files are attached; every name
            // inserted into the HTML passes through Correo.Html.
            string cuerpo = "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimados,<br><br>Se adjunta" + (sel.Count > 1 ? "n los siguientes documentos" : " el siguiente documento")
                + " del colaborador <b>" + Correo.Html(pac.Nombre) + "</b>, CI " + ced + (pac.Empresa != "" ? ", de <b>" + Correo.Html(pac.Empresa) + "</b>" : "") + ":</p><ul style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>"
                + string.Join("", sel.Select(f => "<li>" + Correo.Html(Expediente.NombreLegible(f, ced)) + " (" + f.LastWriteTime.ToString("dd/MM/yyyy") + ")</li>")) + "</ul>"
                + "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Saludos,<br><b>Servicio Médico Ocupacional</b></p>";
            // Yes sends to the patient and No to HR and the supervisor; the question shows the
            // registered address or says there is none.
            bool alPaciente = Tema.Pregunta(this, "¿A quién se envían?\n\nSí = al PACIENTE (" + (pac.Correo != "" ? pac.Correo : "sin correo registrado") + ")\nNo = a Talento Humano y al jefe (solo documentos sin diagnóstico)");
            // Without a valid address, the patient route hands the files to WhatsApp and skips
            // e-mail entirely.
            if (alPaciente && !Envios.CorreoValido(pac.Correo))
            {
                // sin correo válido → por WhatsApp al paciente
                Tema.Info(this, "El paciente no tiene correo registrado en la nómina. Se abre WhatsApp para enviárselos.");
                Envios.WhatsAppPaciente(this, pac, sel.Select(f => f.FullName).ToList(), false);
                return;
            }
            if (!alPaciente)
            {
                // Talento Humano y el jefe solo reciben documentos SIN diagnóstico (privacidad)
                var conDx = sel.Where(f => !Envios.ParaEmpresa(f.Name)).ToList();
                if (conDx.Count > 0) Tema.Info(this, "Por privacidad, estos documentos no se envían a la empresa (tienen información clínica):\n\n" + string.Join("\n", conDx.Select(f => Expediente.NombreLegible(f, ced))) + "\n\nPara Talento Humano use la «Notificación de descanso médico» (sin diagnóstico).");
                sel = sel.Where(f => Envios.ParaEmpresa(f.Name)).ToList();
                if (sel.Count == 0) return;
                // The company body is rebuilt from the filtered list, without the employer line
                // and with a note that no diagnosis is included.
                cuerpo = "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimados,<br><br>Se adjunta" + (sel.Count > 1 ? "n los siguientes documentos" : " el siguiente documento") + " del colaborador <b>" + Correo.Html(pac.Nombre) + "</b>, CI " + ced + ":</p>"
                       + "<ul style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>" + string.Join("", sel.Select(f => "<li>" + Correo.Html(Expediente.NombreLegible(f, ced)) + " (" + f.LastWriteTime.ToString("dd/MM/yyyy") + ")</li>")) + "</ul>"
                       + "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Por confidencialidad no se incluye el diagnóstico.<br><br>Saludos,<br><b>Servicio Médico Ocupacional</b></p>";
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                // The patient body is the general one with "Estimados," replaced by a greeting
                // using the patient's name.
                if (alPaciente)
                    Correo.Mostrar(pac.Correo, "", "Sus documentos médicos - Servicio Médico Ocupacional",
                        cuerpo.Replace("Estimados,", "Estimado(a) " + Correo.Html(pac.Nombre) + ","), sel.Select(f => f.FullName));
                else
                {
                    // Supervisor and HR addresses are merged into one recipient field, and the
                    // dispensary address goes as the second address argument.
                    var destino = Cat.Unir(Envios.Jefe(pac), Envios.TTHH(pac));
                    Correo.Mostrar(destino, Envios.Dispensario(pac),
                        "Documentos - " + titulo + " - CI " + ced, cuerpo, sel.Select(f => f.FullName));
                }
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo abrir Outlook: " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>0 = certificado de reposo, 1 = indicaciones, 2 = orden de salida por reposo. Solo el médico genera documentos oficiales.</summary>
        void Regenerar(int cual)
        {
            // Only the selected consultation is used, and the session user must be a doctor before
            // anything is written.
            var c = Sel<Registro>(gCon);
            if (c == null) return;
            if (Sesion.Usuario == null || !Sesion.Usuario.EsMedico) { Tema.Error(this, "Solo un médico puede volver a generar los documentos."); return; }
            // Indications also need non-blank text, not only the SI flag.
            bool tieneReposo = Txt.Norm(c["¿REPOSO?"]) == "SI", tieneInd = Txt.Norm(c["¿REUBICACIÓN / INDICACIÓN?"]) == "SI" && c["INDICACIONES MÉDICAS"].Trim() != "";
            // The certificate and the exit order both require a consultation with rest.
            if ((cual == 0 || cual == 2) && !tieneReposo) { Tema.Error(this, "Esa consulta no tiene reposo."); return; }
            if (cual == 1 && !tieneInd) { Tema.Error(this, "Esa consulta no tiene indicaciones."); return; }
            // The consultation's doctor is looked up from the MÉDICO field; when no match is
            // found, the current user signs instead.
            Persona medico = Cat.PorIniciales(c["MÉDICO"]) ?? Sesion.Usuario;
            Paciente p = Srv.PacienteDeCita(c);
            // File names start with cédula_consultationKey, so each document regenerated for the
            // same consultation gets the same base name plus its suffix.
            string clave = p.Cedula + "_" + c.Clave;
            try
            {
                Cursor = Cursors.WaitCursor;
                string app;
                if (cual == 0) app = Docs.CertificadoReposo(p, c, medico, Docs.Ruta("Consultas", clave + "_CertificadoReposo"));
                else if (cual == 1) app = Docs.Indicaciones(p, c, medico, Docs.Ruta("Consultas", clave + "_Indicaciones"));
                else
                {
                    // orden de salida con los datos del reposo registrado (hora del reposo en la fecha de la consulta)
                    var hSalida = Seg.Hora(c["HORA REPOSO"]);
                    // The exit time combines the consultation date (today if it has none) with the
                    // rest hour; the dates, days and motive are copied from the rest fields.
                    var orden = new DatosOrden { Numero = c.Clave, Motivo = "REPOSO MÉDICO" + (c["TIPO REPOSO"] != "" ? " - " + c["TIPO REPOSO"] : ""), Desde = c.Fecha("INICIO REPOSO"), Hasta = c.Fecha("FIN REPOSO"), Dias = c.Num("DÍAS REPOSO"), EsReposo = true, HoraSalida = (Seg.HayFecha(c.Fecha("FECHA")) ? c.Fecha("FECHA").Date : DateTime.Today) + hSalida };
                    app = Docs.OrdenSalida(p, orden, medico, Docs.Ruta("Consultas", clave + "_OrdenSalida"));
                }
                Cursor = Cursors.Default;
                // The document list is repainted before asking to open the file, so the new file
                // is already listed whatever the answer.
                PintarDocumentos();
                if (Tema.Pregunta(this, "Documento generado de nuevo con el formato único:\n\n" + app + "\n\n¿Abrirlo ahora?\n(También queda en la pestaña Documentos para imprimirlo o enviarlo.)")) Ui.Abrir(app);
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo generar el documento: " + ex.Message); }
        }

        DateTime SugerirFecha()
        {
            // Takes the earliest next-assessment date, today or later, among this patient's open
            // cases; DefaultIfEmpty avoids Min throwing when no case matches.
            var mejor = Casos.Todos.Where(c => Txt.Cedula(c["CEDULA"]) == ced && c["ESTADO"] == "ABIERTO" && c.Fecha("PROXIMA_VALORACION").Date >= DateTime.Today)
                                   .Select(c => c.Fecha("PROXIMA_VALORACION")).DefaultIfEmpty(DateTime.MinValue).Min();
            // If that gives no usable date, the suggestion is one week from today.
            return Seg.HayFecha(mejor) ? mejor : DateTime.Today.AddDays(7);
        }

        void Agendar(DateTime fecha, string motivo, string origen, string origenClave, string tipo)
        {
            // The schedule form is opened with the patient, date, type, motive and origin; an
            // empty name is passed when the patient has not loaded yet.
            using (var fm = new FormAgendarCita(ced, pac != null ? pac.Nombre : "", fecha, tipo, motivo, origen, origenClave, null))
            {
                if (fm.ShowDialog(this) == DialogResult.OK)
                {
                    Cargar();
                    // After saving, the file is reloaded and the appointments tab is selected:
                    // with ten tabs, Count - 2 = 8, which is "Próximas citas".
                    tabs.SelectedIndex = tabs.TabPages.Count - 2;
                }
            }
        }

        void PasarASalaDirecto()
        {
            // The waiting-room form is preloaded with this cédula, and the file is reloaded only
            // when the patient was actually placed in the room.
            using (var fm = new FormCita(null))
            {
                fm.Precargar(ced, "");
                if (fm.ShowDialog(this) == DialogResult.OK)
                {
                    Tema.Info(this, "El paciente quedó en la sala de espera.");
                    Cargar();
                }
            }
        }

        public static void Abrir(IWin32Window owner, string cedula)
        {
            // sin cédula no hay expediente que abrir
            if (Txt.Cedula(cedula) == "") return;
            // Opens modally and disposes the window when it closes.
            using (var f = new FormExpediente(cedula)) { f.ShowDialog(owner); }
        }

        public static void Buscar(IWin32Window owner)
        {
            using (var f = new FormBuscar(""))
            {
                // The file opens only when the search dialog returns OK, using the chosen cédula;
                // Abrir ignores an empty one.
                if (f.ShowDialog(owner) == DialogResult.OK) Abrir(owner, f.CedulaElegida);
            }
        }
    }
}
