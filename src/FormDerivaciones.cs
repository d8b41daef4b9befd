/*
 * Lists referrals of patients to outside hospitals, lets staff filter and search them, and starts
 * the follow-up actions: editing or scheduling, emails to Statistics or Human Talent, and a
 * WhatsApp notice to the patient. Refrescar syncs the shared tables and then calls Pintar. Pintar
 * rebuilds the grid from Seg.Derivaciones, applying the state, date and text filters, and stores
 * each Registro in its row's Tag. Sel reads the selected row back from that Tag. Actions on the
 * selected row go through Accion, which turns any exception into an error dialog and repaints
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormDerivaciones : Form
    {
        DataGridView grid;
        ComboBox cmbEstado;
        CheckBox chkFecha;
        DateTimePicker dDesde, dHasta;
        TextBox txtBuscar;
        Label lblEstado;

        public FormDerivaciones()
        {
            Ui.Ventana(this, "Derivaciones y citas externas", 1240, 720);

            var barra = new Panel{Dock=DockStyle.Top,Height=92,BackColor=Color.White};
            var bNueva = Tema.Btn(barra, "+  Nueva derivación", 14, 12, 160, Tema.Verde);
            var bAgendar = Tema.Btn(barra, "Editar / agendar", 182, 12, 140);
            var bMail = Tema.Btn(barra, "Solicitar a Estadística", 330, 12, 180, Tema.Azul);
            var bTalento = Tema.Btn(barra, "Aviso a Talento Humano", 518, 12, 180);
            var bWa = Tema.Btn(barra, "WhatsApp al paciente", 706, 12, 170, Color.FromArgb(18, 140, 126));
            var bHosp = Tema.Btn(barra, "Hospitales...", 884, 12, 120);
            var bRef = Tema.Btn(barra, "Actualizar", 1012, 12, 100);

            Tema.Lbl(barra, "Estado:", 14, 56, 52, false);
            cmbEstado = Tema.Combo(barra, 68, 54, 130, new object[] { "TODOS" }.Concat(Seg.Estados), true);
            cmbEstado.SelectedIndex = 0;
            chkFecha = new CheckBox{ Text = "Solicitadas desde:", Left = 214, Top = 56, Width = 136 };
            barra.Controls.Add(chkFecha);
            dDesde = new DateTimePicker{ Left = 350, Top = 54, Width = 110, Format = DateTimePickerFormat.Short,
                Value = DateTime.Today.AddMonths(-1) };
            barra.Controls.Add(dDesde);
            Tema.Lbl(barra, "hasta:", 466, 56, 42, false);
            dHasta = new DateTimePicker{ Left = 510, Top = 54, Width = 110, Format = DateTimePickerFormat.Short };
            barra.Controls.Add(dHasta);
            Tema.Lbl(barra, "Buscar:", 636, 56, 52, false);
            txtBuscar = Tema.Txt(barra, 690, 54, 260, false, 24);

            grid = Ui.Grilla(new[] { "Solicitud|8", "Cédula|8", "Paciente|17", "Motivo|10", "Especialidad|12",
                "Diagnóstico|13", "Hospital|14", "Fecha cita|8", "Hora|5", "Horario|9", "Horas|5", "Estado|10",
                "WhatsApp|8" }, false);
            lblEstado = Ui.Estado();

            Controls.Add(grid);
            Controls.Add(lblEstado);
            // WinForms docks controls from the last one added back to the first, so the header is
            // placed at the top edge first and the toolbar goes just below it.
            Controls.Add(barra);
            Controls.Add(Ui.Cabecera(this, "Derivaciones y citas externas"));

            bNueva.Click += (s, e) => Editar(null);
            // Scheduling needs a selected row, while bNueva passes null to Editar to create a new
            // referral.
            bAgendar.Click += (s, e) => { var d = Sel(); if (d == null) Tema.Error(this, "Seleccione una derivación."); else Editar(d); };
            // RowIndex -1 is the header row, so double-clicking the header opens nothing.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(Sel()); };
            bMail.Click += (s, e) => Accion(d => Seg.CorreoEstadistica(d));
            bTalento.Click += (s, e) => Accion(d =>
            {
                // Human Talent is only notified once an appointment date exists. The exception
                // reaches the user as the message shown by Accion.
                if (!Seg.HayFecha(d.Fecha("FECHA_CITA")))
                    throw new Exception("La derivación todavía no tiene fecha de cita.");
                Seg.CorreoTalentoHumano(d);
            });
            bWa.Click += (s, e) => Accion(d => WhatsApp(this, d));
            bHosp.Click += (s, e) => { using (var f = new FormHospitales()) f.ShowDialog(this); };
            bRef.Click += (s, e) => Refrescar();
            cmbEstado.SelectedIndexChanged += (s, e) => Pintar();
            chkFecha.CheckedChanged += (s, e) => Pintar();
            // Moving a date picker only refilters while the date filter is on, because otherwise
            // the dates have no effect on the list.
            dDesde.ValueChanged += (s, e) => { if (chkFecha.Checked) Pintar(); };
            dHasta.ValueChanged += (s, e) => { if (chkFecha.Checked) Pintar(); };
            txtBuscar.TextChanged += (s, e) => Pintar();

            grid.CellFormatting += (s, e) =>
            {
                // Column 11 is "Estado" (counting from 0). Only that column is coloured by state,
                // and any value other than the three named ones is shown in grey.
                if (e.RowIndex < 0 || e.ColumnIndex != 11) return;
                string est = Convert.ToString(e.Value);
                e.CellStyle.Font = Tema.Negrita;
                e.CellStyle.ForeColor = est == "PENDIENTE" ? Color.FromArgb(156, 87, 0)
                                      : est == "AGENDADO" ? Tema.Azul
                                      : est == "REALIZADA" ? Tema.Verde : Tema.Gris;
            };
            // Loading runs on Shown rather than in the constructor, so the window is already
            // visible while the sync runs, and a failure appears in lblEstado.
            Shown += (s, e) => Refrescar();
        }

        // ------------------------------------------------------------- WhatsApp

        // Abre WhatsApp con el mensaje ya armado y, si la enfermera confirma que lo envió,
        // deja la derivación como NOTIFICACION_WA = ENVIADO.
        public static void WhatsApp(IWin32Window w, Registro d)
        {
            // The message needs an appointment date. Without one, nothing is opened.
            if (!Seg.HayFecha(d.Fecha("FECHA_CITA")))
                throw new Exception("La derivación todavía no tiene fecha de cita.");
            Ui.Abrir(Seg.EnlaceWhatsApp(d));
            if (Tema.Pregunta(w, "Se abrió WhatsApp con el mensaje listo. Revíselo y presione Enviar." +
                "\n\n¿Se envió el mensaje? (se marcará como ENVIADO)"))
            {
                // The table is synced again after the user confirms, and the fresh row for d.Clave
                // is copied if it exists. This way only NOTIFICACION_WA changes on current data
                // instead of the possibly older d. If the key is no longer there, a copy of d is
                // saved instead.
                Db.Sincronizar("Derivaciones");
                Registro a;
                var nueva = Db.T("Derivaciones").Filas.TryGetValue(d.Clave, out a) ? a.Copia() : d.Copia();
                nueva.Set("NOTIFICACION_WA", "ENVIADO");
                Db.Guardar(nueva, false);
            }
        }

        void Accion(Action<Registro> a)
        {
            var d = Sel();
            if (d == null) { Tema.Error(this, "Seleccione una derivación."); return; }
            // Pintar runs only on success and redraws from local data without syncing. If the
            // action throws, the grid is left as it was.
            try { a(d); Pintar(); }
            catch (Exception ex) { Tema.Error(this, ex.Message); }
        }

        /// <summary>
        /// The result is null when no row is selected or when the Tag is not a Registro.
        /// </summary>
        Registro Sel() { return grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as Registro : null; }

        void Editar(Registro d)
        {
            // The list is resynced only when the dialog returns OK, so cancelling costs no round
            // trip.
            using (var f = new FormDerivacion(d))
                if (f.ShowDialog(this) == DialogResult.OK) Refrescar();
        }

        void Refrescar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // If this sync fails, the grid keeps its previous rows and only the status line
                // turns red. The finally block restores the cursor in both cases.
                Db.Sincronizar("Derivaciones", "Hospitales", "Nomina");
                Pintar();
            }
            catch (Exception ex)
            {
                lblEstado.ForeColor = Tema.Rojo;
                lblEstado.Text = "Sin conexión con la base compartida: " + ex.Message;
            }
            finally { Cursor = Cursors.Default; }
        }

        void Pintar()
        {
            // The key of the current selection is saved so the same referral is selected again
            // after the rows are rebuilt.
            var anterior = Sel() != null ? Sel().Clave : null;
            string est = cmbEstado.SelectedItem as string;
            string bus = Txt.Norm(txtBuscar.Text);
            var lista = Seg.Derivaciones.Where(d =>
                (est == "TODOS" || Txt.Norm(d["ESTADO"]) == Txt.Norm(est)) &&
                (!chkFecha.Checked || (d.Fecha("FECHA_SOLICITUD").Date >= dDesde.Value.Date &&
                                       d.Fecha("FECHA_SOLICITUD").Date <= dHasta.Value.Date)) &&
                (bus == "" || Txt.Cedula(d["CEDULA"]).Contains(bus) || Txt.Norm(d["NOMBRE_COMPLETO"]).Contains(bus) ||
                    Txt.Norm(d["ESPECIALIDAD"]).Contains(bus) || Txt.Norm(d["HOSPITAL_ASIGNADO"]).Contains(bus)))
                // las que todavía faltan por agendar van primero, después las agendadas
                .OrderBy(d => Txt.Norm(d["ESTADO"]) == "PENDIENTE" ? 0 :
                              Txt.Norm(d["ESTADO"]) == "AGENDADO" ? 1 : 2)
                .ThenByDescending(d => d.Fecha("FECHA_SOLICITUD")).ToList();

            grid.Rows.Clear();
            foreach (var d in lista)
            {
                // Hours are shown only when they are positive, formatted with at most two
                // decimals: 2.5 shows as "2.5", 3 as "3" and 0 as blank.
                double horas = Seg.HorasDerivacion(d);
                int i = grid.Rows.Add(Seg.F(d.Fecha("FECHA_SOLICITUD")), Txt.Cedula(d["CEDULA"]),
                    d["NOMBRE_COMPLETO"], d["MOTIVO_SALIDA"], d["ESPECIALIDAD"], d["DIAGNOSTICO"],
                    d["HOSPITAL_ASIGNADO"], Seg.F(d.Fecha("FECHA_CITA")), d["HORA_CITA"],
                    d["HORA_SALIDA"] != "" ? d["HORA_SALIDA"] + " - " + d["HORA_RETORNO"] : "",
                    horas > 0 ? horas.ToString("0.##") : "", Txt.Norm(d["ESTADO"]), d["NOTIFICACION_WA"]);
                grid.Rows[i].Tag = d;
                if (d.Clave == anterior) grid.Rows[i].Selected = true;
            }
            // The counters use every referral, not the filtered list. "Próximas" counts scheduled
            // appointments dated today or later.
            var todas = Seg.Derivaciones.ToList();
            lblEstado.ForeColor = Tema.Gris;
            lblEstado.Text = lista.Count + " derivación(es) en la lista  ·  " +
                todas.Count(d => Txt.Norm(d["ESTADO"]) == "PENDIENTE") + " pendientes de agendar  ·  " +
                todas.Count(d => Txt.Norm(d["ESTADO"]) == "AGENDADO" && d.Fecha("FECHA_CITA").Date >= DateTime.Today) + " citas próximas";
        }
    }
}
