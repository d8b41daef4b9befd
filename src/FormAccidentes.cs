/*
 * Shows the SST events held in Sst.TE in a filterable grid, with a header of buttons that open
 * dialogs to create, edit, follow up, schedule appointments or record rest periods for the
 * selected event. Refrescar syncs the shared tables, rebuilds the year list and then calls Pintar.
 * Pintar filters and sorts the events in memory, fills the grid with each row's Registro stored in
 * its Tag, and updates the appointment, days-without-accidents and status labels. Filter changes
 * call only Pintar, so the event tables are not resynced. Sel is the common way to read the chosen
 * event.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Módulo SST — accidentes, incidentes y enfermedades laborales: lista de eventos con filtros,
    /// seguimientos, citas, descansos médicos, indicadores y estado del reporte al IESS.
    /// </summary>
    public class FormAccidentes : Form
    {
        /// <summary>
        /// Rows carry their Registro in Tag, and CellFormatting picks columns by index (5, 10, 13),
        /// so those indexes depend on the column order given to Ui.Grilla.
        /// </summary>
        private DataGridView grid;
        private ComboBox cmbAnio;
        private ComboBox cmbEstado;
        private ComboBox cmbEmp;
        private ComboBox cmbTipo;
        private TextBox txtBuscar;
        private Label lblDias;
        private Label lblEstado;
        private Label lblCitas;

        public FormAccidentes()
        {
            Ui.Ventana(this, "Accidentes, incidentes y enfermedades laborales", 1280, 740);

            var cab = new Panel { Dock = DockStyle.Top, Height = 134, BackColor = Color.White };
            var btCitas = Tema.Btn(cab, "Citas IESS y externas del evento", 14, 96, 240, Color.FromArgb(0, 128, 128), 32);
            btCitas.Click += (s, e) =>
            {
                var r = Sel();
                if (r == null) { Tema.Error(this, "Elija un evento."); return; }
                using (var f = new FormCitasEvento(r)) f.ShowDialog(this);
                Refrescar();
            };
            var btTodas = Tema.Btn(cab, "Todas las citas de accidentados", 260, 96, 230, null, 32);
            btTodas.Click += (s, e) => { using (var f = new FormCitasSst()) f.ShowDialog(this); Refrescar(); };
            var btDescansos = Tema.Btn(cab, "Descansos médicos enlazados", 496, 96, 210, null, 32);
            btDescansos.Click += (s, e) =>
            {
                var r = Sel();
                if (r == null) { Tema.Error(this, "Elija un evento."); return; }
                using (var f = new FormReposoEvento(r)) f.ShowDialog(this);
                Refrescar();
            };
            // Filled by Pintar with the count of IESS appointments in the coming week and the
            // count of appointments that have no note.
            lblCitas = new Label { Left = 716, Top = 102, Width = 540, Height = 22, Font = Tema.Negrita, ForeColor = Tema.Azul };
            cab.Controls.Add(lblCitas);
            var btNuevo = Tema.Btn(cab, "+ Nuevo evento", 14, 10, 130, Tema.Rojo, 34);
            var btVer = Tema.Btn(cab, "Ver / editar", 150, 10, 100, null, 34);
            var btSeg = Tema.Btn(cab, "Registrar seguimiento", 256, 10, 170, Tema.Azul, 34);
            var btHist = Tema.Btn(cab, "Historial del caso", 432, 10, 132, null, 34);
            var btHoras = Tema.Btn(cab, "Horas trabajadas", 570, 10, 130, null, 34);
            var btInd = Tema.Btn(cab, "Indicadores (IF, IG, TR)", 706, 10, 168, Tema.Verde, 34);
            var btRep = Tema.Btn(cab, "Reporte de accidentabilidad", 880, 10, 186, Tema.Azul, 34);
            btRep.Click += (s, e) => { using (var f = new FormReporteAccidentabilidad(cmbAnio.SelectedItem as string, cmbEmp.SelectedItem as string)) f.ShowDialog(this); };
            var btExportar = Tema.Btn(cab, "Exportar", 1170, 56, 92, null, 28);

            lblDias = new Label
            {
                Left = 1072, Top = 6, Width = 190, Height = 46, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 11F), ForeColor = Tema.Verde, BackColor = Color.FromArgb(232, 245, 233)
            };
            cab.Controls.Add(lblDias);

            Tema.Lbl(cab, "Año:", 14, 62, 36);
            cmbAnio = Tema.Combo(cab, 52, 60, 80, null, true);
            Tema.Lbl(cab, "Estado:", 146, 62, 52);
            cmbEstado = Tema.Combo(cab, 200, 60, 170, new object[] { "ABIERTOS", "TODOS" }.Concat(Sst.ListaO("Estado", Sst.EstadosDef)), true);
            cmbEstado.SelectedIndex = 1;
            Tema.Lbl(cab, "Empresa:", 384, 62, 62);
            cmbEmp = Tema.Combo(cab, 448, 60, 220, new object[] { "TODAS" }.Concat(
                Cat.Empresas.Select(e => (object)Cat.G(e, 0)).Where(e => e.ToString() != "")), true);
            cmbEmp.SelectedIndex = 0;
            Tema.Lbl(cab, "Tipo:", 682, 62, 40);
            cmbTipo = Tema.Combo(cab, 724, 60, 190, new object[] { "TODOS" }.Concat(Sst.ListaO("Tipo", Sst.TiposDef)), true);
            cmbTipo.SelectedIndex = 0;
            Tema.Lbl(cab, "Buscar:", 928, 62, 52);
            txtBuscar = Tema.Txt(cab, 982, 60, 180, false, 24);

            // The values Pintar adds to each row follow this same column order, and column 13
            // receives the IESS report text.
            grid = Ui.Grilla(new[] { "Código|8", "Fecha|7", "Trabajador|16", "Empresa|10", "Departamento|10",
                "Tipo|11", "Mecanismo|11", "Parte afectada|10", "Diagnóstico|14",
                "Días|4", "Estado|10", "Próx. control|7", "Próx. cita IESS|8", "Reporte IESS|20" });

            Controls.Add(grid);
            lblEstado = Ui.Estado();
            Controls.Add(lblEstado);
            Controls.Add(cab);
            // Controls added later are docked first, so this header, added last, sits above cab
            // when both dock to the top.
            Controls.Add(Ui.Cabecera(this, "Accidentes, incidentes y enfermedades laborales (SST)"));

            grid.CellFormatting += (s, e) =>
            {
                // A negative RowIndex is the header row, which gets no styling.
                if (e.RowIndex < 0) return;
                if (e.ColumnIndex == 10) // Estado
                {
                    var v = Convert.ToString(e.Value);
                    e.CellStyle.Font = Tema.Negrita;
                    // "Cerrado..." becomes grey and exactly "Abierto" becomes red. Any other
                    // state, such as an intermediate phase, becomes amber.
                    e.CellStyle.ForeColor = v.StartsWith("Cerrado") ? Tema.Gris : v == "Abierto" ? Tema.Rojo : Color.FromArgb(156, 87, 0);
                }
                if (e.ColumnIndex == 5 && Convert.ToString(e.Value) == "Accidente de Trabajo") e.CellStyle.ForeColor = Tema.Rojo;
                // El semáforo de avisos al IESS: lo que está vencido o por vencer no puede pasar desapercibido.
                if (e.ColumnIndex == 13)
                {
                    var v = Convert.ToString(e.Value);
                    // Pintar rewrites the "Reportar al IESS: " prefix to "Avisar: ", which is why
                    // this branch matches "Avisar". Overdue and due-today texts are tested first,
                    // so red wins over amber.
                    if (v.Contains("vencido") || v.Contains("vence HOY")) { e.CellStyle.ForeColor = Tema.Rojo; e.CellStyle.Font = Tema.Negrita; }
                    else if (v.StartsWith("Avisar")) { e.CellStyle.ForeColor = Color.FromArgb(156, 87, 0); e.CellStyle.Font = Tema.Negrita; }
                }
            };

            // FormEvento(null, null) opens an empty form for a new event. The grid reloads only
            // when the dialog returns OK.
            btNuevo.Click += (s, e) => { using (var f = new FormEvento(null, null)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(); } };
            btVer.Click += (s, e) => { var r = Sel(); if (r != null) using (var f = new FormEvento(r, null)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(); } };
            // The RowIndex check keeps a double-click on the header from opening the selected row.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex < 0) return; var r = Sel(); if (r != null) using (var f = new FormEvento(r, null)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(); } };
            btSeg.Click += (s, e) =>
            {
                var r = Sel();
                if (r == null) return;
                // A closed case needs explicit confirmation before a follow-up can be added. The
                // state text is shown in the question.
                if (Sst.Cerrado(r) && !Tema.Pregunta(this, "El caso está cerrado (" + r["Estado del Evento"] + "). ¿Registrar un seguimiento de todas formas?")) return;
                using (var f = new FormSeguimientoEvento(r)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(); }
            };
            btHist.Click += (s, e) => Historial();
            btHoras.Click += (s, e) => { using (var f = new FormHorasSst()) f.ShowDialog(this); };
            btInd.Click += (s, e) => { using (var f = new FormIndicadoresSst(cmbAnio.SelectedItem as string, cmbEmp.SelectedItem as string)) f.ShowDialog(this); };
            // Export errors are shown in a message box instead of escaping from the click handler.
            btExportar.Click += (s, e) => { try { Seg.ExportarCsv(grid, "Accidentes"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            // Assigning cmbAnio.SelectedItem inside Refrescar also fires this handler, so Pintar
            // can run before Refrescar makes its own call.
            foreach (var c in new[] { cmbAnio, cmbEstado, cmbEmp, cmbTipo }) c.SelectedIndexChanged += (s, e) => Pintar();
            txtBuscar.TextChanged += (s, e) => Pintar();
            Shown += (s, e) =>
            {
                Refrescar();
                // Runs after the first refresh, and only when the "Tipo" list is empty, to offer
                // loading the lists from the Excel file.
                if (Sst.Lista("Tipo").Count == 0) CargarListas(); // las listas reales del Excel: si faltan, se ofrecen ya
            };
        }

        /// <summary>
        /// Pide el Excel y carga las listas del módulo de accidentes.
        /// </summary>
        private void CargarListas()
        {
            // If the user declines, nothing is imported, and the offer comes back the next time
            // the window is shown.
            if (!Tema.Pregunta(this, "Todavía no están cargadas las listas del módulo de accidentes (mecanismo, parte afectada, causa externa, feriados, incapacidades).\n\n¿Desea cargarlas ahora desde el Excel CALNEVEX (el que ya tiene el módulo de accidentes)?")) return;
            using (var o = new OpenFileDialog { Filter = "CALNEVEX|*.xlsm", Title = "Seleccione el Excel CALNEVEX con el módulo de accidentes" })
            {
                if (o.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // The returned row count is only reported. Sst.RecargarListas refreshes the
                    // lists in memory, but the combos already built here keep their old items.
                    int n = Cat.ImportarListasSst(o.FileName);
                    Sst.RecargarListas();
                    Cursor = Cursors.Default;
                    Tema.Info(this, "Listas cargadas (" + n + " filas). Vuelva a abrir esta ventana para verlas en los formularios.");
                }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudieron cargar las listas: " + ex.Message); }
            }
        }

        /// <summary>
        /// Takes the first selected row and reads its Registro from Tag. It shows the error itself,
        /// so callers can simply return on null.
        /// </summary>
        private Registro Sel() { var r = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as Registro : null; if (r == null) Tema.Error(this, "Seleccione un evento de la lista."); return r; }

        private void Refrescar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Failure here, such as no connection, skips the rest and reports in lblEstado,
                // leaving the grid as it was.
                Db.Sincronizar("Eventos", "EventoSeguimientos", "SstHoras", "Nomina");
                var anio = cmbAnio.SelectedItem as string;
                // Example: events dated in 2022 and 2024 with today in 2025 give "2025", "2024",
                // "2022". The current year is always added, and events without a valid date
                // (Seg.HayFecha) are ignored.
                var anios = Sst.TE.Filas.Values.Select(e => e.Fecha("Fecha del evento")).Where(Seg.HayFecha).Select(f => f.Year).Concat(new[] { DateTime.Today.Year }).Distinct().OrderByDescending(x => x).Select(x => x.ToString()).ToList();
                cmbAnio.Items.Clear(); cmbAnio.Items.Add("TODOS");
                foreach (var a in anios) cmbAnio.Items.Add(a);
                cmbAnio.SelectedItem = anio != null && cmbAnio.Items.Contains(anio) ? anio : DateTime.Today.Year.ToString();
                Pintar();
            }
            catch (Exception ex) { lblEstado.ForeColor = Tema.Rojo; lblEstado.Text = "Sin conexión con la base compartida: " + ex.Message; }
            finally { Cursor = Cursors.Default; }
        }

        private void Pintar()
        {
            var anio = cmbAnio.SelectedItem as string ?? "TODOS";
            var est = cmbEstado.SelectedItem as string;
            var emp = cmbEmp.SelectedItem as string;
            var tipo = cmbTipo.SelectedItem as string;
            // Search text is normalized with Txt.Norm. Names, department and diagnosis are
            // normalized the same way, the cédula goes through Txt.Cedula, and Clave is compared
            // as it is.
            var t = Txt.Norm(txtBuscar.Text);
            // Every filter must match. Results are sorted newest event date first, and ties go by
            // Clave descending.
            var lista = Sst.TE.Filas.Values
                .Where(e =>
                    (anio == "TODOS" || e.Fecha("Fecha del evento").Year.ToString() == anio) &&
                    (est == "TODOS" || (est == "ABIERTOS" ? !Sst.Cerrado(e) : e["Estado del Evento"] == est)) &&
                    (emp == "TODAS" || Txt.MismaEmpresa(e["Empresa"], emp)) &&
                    (tipo == "TODOS" || e["Tipo de Evento"] == tipo) &&
                    (t == "" || e.Clave.Contains(t) || Txt.Cedula(e["Cédula"]).Contains(t) || Txt.Norm(e["Trabajador"]).Contains(t) || Txt.Norm(e["Departamento"]).Contains(t) || Txt.Norm(e["Diagnóstico"]).Contains(t)))
                .OrderByDescending(e => e.Fecha("Fecha del evento")).ThenByDescending(e => e.Clave).ToList();

            // Appointment and IESS data are synced best-effort. On failure, ProximaCita and
            // ReporteIess use whatever is already loaded.
            try { Db.Sincronizar("CitasAccidente", "EventoIess"); } catch { }
            grid.Rows.Clear();
            foreach (var r in lista)
            {
                // Días is left blank when the rest days are zero or less, so only real rest
                // periods show a number.
                int i = grid.Rows.Add(r.Clave, Seg.F(r.Fecha("Fecha del evento")), r["Trabajador"], r["Empresa"], r["Departamento"],
                    r["Tipo de Evento"], r["Mecanismo"], r["Parte Afectada"], r["Diagnóstico"],
                    r.Num("Días Reposo") > 0 ? ((double)r.Num("Días Reposo")).ToString() : "",
                    r["Estado del Evento"], Seg.F(r.Fecha("Fecha Control")), ProximaCita(r),
                    ReporteIess.Estado(r, DateTime.Today).Replace("Reportar al IESS: ", "Avisar: "));
                // This Tag is what Sel reads back, so every row must get it.
                grid.Rows[i].Tag = r;
            }

            // Centro de avisos SST: las citas IESS de los próximos 7 días.
            try
            {
                // Counts PROGRAMADA or REPROGRAMADA appointments from today through today+7
                // inclusive. Example: today on the 10th counts dates 10 to 17.
                int hoy = CitasSst.Todas.Count(c => (c["ESTADO"] == "PROGRAMADA" || c["ESTADO"] == "REPROGRAMADA") && c.Fecha("FECHA_CITA").Date >= DateTime.Today && c.Fecha("FECHA_CITA").Date <= DateTime.Today.AddDays(7));
                // Appointments without a note are counted over every appointment, not just this
                // week or the filtered events.
                int sin = CitasSst.Todas.Count(CitasSst.SinNota);
                lblCitas.Text = (hoy > 0 ? hoy + " cita(s) IESS en los próximos 7 días" : "Sin citas IESS en los próximos 7 días") + (sin > 0 ? "   ·   " + sin + " sin registrar lo que le dijeron" : "");
                // Turns red whenever any appointment lacks a note, even if none falls this week.
                lblCitas.ForeColor = sin > 0 ? Tema.Rojo : Tema.Azul;
            }
            catch { /* sin conexión — el resto de la ventana sigue funcionando */ }
            // Marcador del día: tiempo sin accidentes. Rojo si lleva menos de 30 días.
            int dias = Sst.DiasSinAccidentes();
            // A negative value from Sst.DiasSinAccidentes means no accident is registered.
            // Example: 12 shows red and 45 shows green, because red applies only from 0 to 29.
            lblDias.Text = dias < 0 ? "Sin accidentes registrados" : dias + " días\nsin accidentes";
            lblDias.ForeColor = dias >= 0 && dias < 30 ? Tema.Rojo : Tema.Verde;

            lblEstado.ForeColor = Tema.Gris;
            // The counts use the filtered list. The hint to load the matrix appears only when the
            // whole event table is empty, not when the filters hide everything.
            lblEstado.Text = lista.Count + " evento(s)  ·  " + lista.Count(e => e["Tipo de Evento"] == "Accidente de Trabajo") + " accidentes de trabajo, " +
                lista.Count(e => e["Tipo de Evento"] == "Accidente In Itinere") + " in itinere, " +
                lista.Count(e => e["Tipo de Evento"] == "Incidente") + " incidentes, " +
                lista.Count(e => e["Tipo de Evento"] == "Enfermedad Profesional") + " enfermedades  ·  " +
                lista.Count(e => !Sst.Cerrado(e)) + " abiertos" + (Sst.TE.Filas.Count == 0 ? "  ·  La base todavía no tiene eventos: ejecute CALNEVEX_agregar_accidentes.ps1 para cargar la matriz." : "");
        }

        /// <summary>Todo el recorrido del evento y sus seguimientos en un cuadro.</summary>
        private void Historial()
        {
            var r = Sel(); if (r == null) return;
            // Follow-ups belong to the event when their ID_Evento equals its Clave. They are
            // listed oldest first, and ties go by Clave.
            var seg = Sst.TS.Filas.Values.Where(s => s["ID_Evento"] == r.Clave).OrderBy(s => s.Fecha("Fecha Seguimiento")).ThenBy(s => s.Clave).ToList();
            var sb = r.Clave + "  ·  " + r["Trabajador"] + "  ·  " + r["Tipo de Evento"] +
                "\nEvento: " + Seg.F(r.Fecha("Fecha del evento")) + " " + r["Hora del evento"] + "  ·  " + r["Mecanismo"] + "  ·  " + r["Parte Afectada"] +
                "\nDiagnóstico: " + r["Diagnóstico"] +
                "\nReposo total: " + r.Num("Días Reposo") + " día(s)  ·  días hábiles perdidos: " + r.Num("DÍAS HÁBILES PERDIDOS") + "  ·  jornadas para IG: " + r.Num("JORNADAS PARA IG") +
                "\nEstado: " + r["Estado del Evento"] + "  ·  reporte IESS: " + r["Reportado Autoridad"] + "  ·  " + r["INCAPACIDAD PERMANENTE"] +
                "\nIESS: " + ReporteIess.Estado(r, DateTime.Today) +
                "\n\nSEGUIMIENTOS (" + seg.Count + "):";
            // Rest details, next control and observations are added only when present, so empty
            // fields leave no stray separators.
            foreach (var s in seg) sb += "\n• " + Seg.F(s.Fecha("Fecha Seguimiento")) + "  " + s["Fase / Estado"] +
                (s.Num("Dias de reposo") > 0 ? "  ·  reposo " + s.Num("Dias de reposo") + " d (" + s["Inicio de descanso"] + " a " + s["Fin de descanso"] + ")" : "") +
                (s["Próximo Control"] != "" ? "  ·  control " + s["Próximo Control"] : "") +
                (s["Observaciones"] != "" ? "\n    " + s["Observaciones"] : "");
            Tema.Info(this, sb);
        }

        /// <summary>Próxima cita del evento; si no hay y alguna cita no tiene nota, lo avisa.</summary>
        private static string ProximaCita(Registro e)
        {
            // Returns the next appointment date. If there is none, it returns "falta nota" when
            // any of the event's appointments lacks a note. An exception gives an empty string so
            // that one event cannot stop the grid from filling.
            try { var p = CitasSst.Proxima(e.Clave); return p != null ? Seg.F(p.Fecha("FECHA_CITA")) : (CitasSst.DeEvento(e.Clave).Any(CitasSst.SinNota) ? "falta nota" : ""); } catch { return ""; }
        }
    }
}
