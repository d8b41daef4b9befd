/*
 * Shows the shared appointment agenda in a grid and lets the user create, reschedule, send to the
 * waiting room, mark as attended, cancel or export appointments. Refrescar syncs the Agenda,
 * Nomina, Casos and Historial tables and then calls Pintar. Pintar filters Agenda.Todas by the
 * selected filter and the search text, sorts the rows and rebuilds the grid. Each grid row keeps
 * its Registro in Tag, so Sel, the formatting handlers and the action buttons work on the record
 * rather than on cell text. EstadoMostrado, ColorEstado, PasarASala and Cancelar are public
 * statics and take no grid state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormAgenda : Form
    {
        /// <summary>
        /// Pintar relies on the order of this array: index 0 is today, 1 this week, 2 overdue, 3
        /// the next 30 days, 4 all pending and 5 everything.
        /// </summary>
        static readonly string[] Filtros = new string[] { "Hoy", "Esta semana", "Vencidas (pendientes de días anteriores)", "Próximos 30 días", "Todas las pendientes", "Todas (incluye atendidas y canceladas)" };

        DataGridView grid;
        ComboBox cmbFiltro;
        TextBox txtBuscar;
        Label lblEstado;

        public FormAgenda(int filtro = 0)
        {
            Ui.Ventana(this, "Agenda / próximas citas", 1260, 720);

            // ------ barra de acciones ------
            Panel barra = new Panel { Dock = DockStyle.Top, Height = 94, BackColor = Color.White };
            Button bNueva = Tema.Btn(barra, "+ Nueva cita", 14, 10, 120, Tema.Verde);
            Button bSala = Tema.Btn(barra, "Pasar a sala", 142, 10, 130, Tema.Azul);
            Button bEdit = Tema.Btn(barra, "Cambiar fecha / datos", 280, 10, 180);
            Button bOk = Tema.Btn(barra, "Marcar atendida", 468, 10, 140);
            Button bNo = Tema.Btn(barra, "Cancelar cita", 616, 10, 120);
            Button bExp = Tema.Btn(barra, "Expediente", 744, 10, 110);
            Button bCasos = Tema.Btn(barra, "Agendar valoraciones de casos...", 862, 10, 250);
            Button bExp2 = Tema.Btn(barra, "Exportar", 1120, 10, 100);
            Tema.Lbl(barra, "Mostrar:", 14, 58, 60, false);
            cmbFiltro = Tema.Combo(barra, 76, 56, 320, Filtros.Cast<object>());
            Tema.Lbl(barra, "Buscar:", 414, 58, 52, false);
            txtBuscar = Tema.Txt(barra, 468, 56, 280, false, 24);
            Button bReload = Tema.Btn(barra, "Actualizar", 760, 54, 100, null, 28);

            // ------ tabla ------
            grid = Ui.Grilla(new string[] { "Fecha|8", "Hora|5", "Cédula|8", "Colaborador|18", "Área|10", "Tipo de atención|12", "Motivo|16", "Origen|7", "Estado|9", "Observaciones|16" });
            // Column 8 is "Estado", which Pintar fills with EstadoMostrado rather than the stored
            // status.
            grid.CellFormatting += ColorEstado(8);
            grid.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e)
            {
                // The date cell of a pending appointment dated before today turns red. This
                // happens even under filters that show only pending rows, where the status column
                // already reads VENCIDA.
                if (e.RowIndex >= 0 && e.ColumnIndex == 0)
                {
                    Registro ag = grid.Rows[e.RowIndex].Tag as Registro;
                    if (ag != null && ag["ESTADO"] == "PENDIENTE" && ag.Fecha("FECHA").Date < DateTime.Today) e.CellStyle.ForeColor = Tema.Rojo;
                }
            };
            lblEstado = Ui.Estado();
            Controls.Add(grid);
            Controls.Add(lblEstado);
            Controls.Add(barra);
            Controls.Add(Ui.Cabecera(this, "Agenda de próximas citas: controles, valoraciones y citas programadas"));

            // ------ eventos ------
            bNueva.Click += delegate(object s, EventArgs e)
            {
                using (FormBuscar f = new FormBuscar(""))
                {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    // A new appointment for the chosen employee defaults to one week from today,
                    // with origin "MANUAL".
                    using (FormAgendarCita dlg = new FormAgendarCita(f.CedulaElegida, "", DateTime.Today.AddDays(7), "", "", "MANUAL", "", null)) { if (dlg.ShowDialog(this) == DialogResult.OK) Refrescar(); }
                }
            };
            bSala.Click += delegate(object s, EventArgs e) { Registro ag = Sel(); if (ag != null && PasarASala(this, ag)) Refrescar(); };
            bEdit.Click += delegate(object s, EventArgs e)
            {
                Registro ag = Sel();
                if (ag == null) return;
                using (FormAgendarCita dlg = new FormAgendarCita(ag)) { if (dlg.ShowDialog(this) == DialogResult.OK) Refrescar(); }
            };
            bOk.Click += delegate(object s, EventArgs e)
            {
                Registro ag = Sel();
                if (ag == null) return;
                // Only pending appointments can be marked attended, so an attended or cancelled
                // one is never overwritten.
                if (ag["ESTADO"] != "PENDIENTE") { Tema.Error(this, "La cita ya está " + ag["ESTADO"] + "."); return; }
                string nota = FormTexto.Pedir(this, "Marcar atendida", "Nota (opcional), por ejemplo dónde se atendió:", "");
                // A null result from the prompt stops without changing anything. An empty note is
                // still accepted.
                if (nota == null) return;
                try { Agenda.CambiarEstado(ag, "ATENDIDA", nota); Refrescar(); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bNo.Click += delegate(object s, EventArgs e) { Registro ag = Sel(); if (ag != null && Cancelar(this, ag)) Refrescar(); };
            // The grid refreshes after the record dialog returns, whatever was done there.
            bExp.Click += delegate(object s, EventArgs e) { Registro ag = Sel(); if (ag == null) return; FormExpediente.Abrir(this, ag["CEDULA"]); Refrescar(); };
            bCasos.Click += delegate(object s, EventArgs e) { DesdeCasos(); };
            bExp2.Click += delegate(object s, EventArgs e) { try { Seg.ExportarCsv(grid, "Agenda"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            bReload.Click += delegate(object s, EventArgs e) { Refrescar(); };
            grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) bEdit.PerformClick(); };
            cmbFiltro.SelectedIndexChanged += delegate(object s, EventArgs e) { Pintar(); };
            txtBuscar.TextChanged += delegate(object s, EventArgs e) { Pintar(); };

            // Clamps the constructor argument into the filter range, so 9 becomes 5 and -2 becomes
            // 0. The data itself is only synced when the form is first shown.
            cmbFiltro.SelectedIndex = Math.Max(0, Math.Min(Filtros.Length - 1, filtro));
            Shown += delegate(object s, EventArgs e) { Refrescar(); };
        }

        // ------------------------------------------------------------------ estado VENCIDA calculado al mostrar
        public static string EstadoMostrado(Registro a)
        {
            // An attended appointment with a waiting-room reference shows as "ATENDIDA (en sala)",
            // and ColorEstado still colours it green through StartsWith.
            if (a["ESTADO"] == "ATENDIDA" && a["CITA_SALA"] != "") return "ATENDIDA (en sala)";
            // VENCIDA is only a display state and is never stored. It applies only to pending
            // records that have a date earlier than today.
            if (a["ESTADO"] == "PENDIENTE" && Seg.HayFecha(a.Fecha("FECHA")) && a.Fecha("FECHA").Date < DateTime.Today) return "VENCIDA";
            return a["ESTADO"];
        }

        // ------------------------------------------------------------------ colores de estado
        public static DataGridViewCellFormattingEventHandler ColorEstado(int col)
        {
            return delegate(object s, DataGridViewCellFormattingEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex != col) return;
                string v = Convert.ToString(e.Value);
                e.CellStyle.Font = Tema.Negrita;
                // Overdue is red, pending is brown, anything starting with ATENDIDA is green, and
                // every other value, such as CANCELADA, is grey.
                e.CellStyle.ForeColor = v == "VENCIDA" ? Tema.Rojo : v == "PENDIENTE" ? Color.FromArgb(156, 87, 0) : v.StartsWith("ATENDIDA") ? Tema.Verde : Tema.Gris;
            };
        }

        // ------------------------------------------------------------------ pasar la cita a la sala de espera
        public static bool PasarASala(IWin32Window owner, Registro a)
        {
            // Cancelled appointments and ones already linked to a waiting-room entry are refused,
            // so the same appointment is not sent to the room twice.
            if (a["ESTADO"] == "CANCELADA") { Tema.Error(owner, "La cita está cancelada."); return false; }
            if (a["CITA_SALA"] != "") { Tema.Error(owner, "Esta cita ya pasó a la sala (" + a["CITA_SALA"] + ")."); return false; }
            // An appointment dated on another day, earlier or later, needs the user's confirmation
            // before the patient is placed in the room today.
            if (a.Fecha("FECHA").Date != DateTime.Today && !Tema.Pregunta(owner, "La cita estaba agendada para el " + Seg.F(a.Fecha("FECHA")) + ". ¿Pasar al paciente a la sala hoy?")) return false;
            using (FormPasarSala f = new FormPasarSala(a))
            {
                if (f.ShowDialog(owner) == DialogResult.OK)
                {
                    // The message reads the attention type from f.Creada, the record the dialog
                    // produced, because it can differ from the appointment's type.
                    Tema.Info(owner, a["COLABORADOR"] + " quedó en la sala de espera (" + f.Creada["TIPO DE ATENCIÓN"] + ").\nEnfermería puede completar los signos con \"Editar triaje\".");
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------ cancelar con motivo
        public static bool Cancelar(IWin32Window owner, Registro a)
        {
            // Only pending appointments can be cancelled. A null reason aborts, while an empty
            // reason is still saved.
            if (a["ESTADO"] != "PENDIENTE") { Tema.Error(owner, "Solo se cancelan citas pendientes."); return false; }
            string motivo = FormTexto.Pedir(owner, "Cancelar cita", "Motivo de la cancelación:", "");
            if (motivo == null) return false;
            try { Agenda.CambiarEstado(a, "CANCELADA", motivo); return true; }
            catch (Exception ex) { Tema.Error(owner, ex.Message); return false; }
        }

        Registro Sel()
        {
            // Only the first selected row is used. The method reports the missing selection
            // itself, so callers just return on null.
            Registro a = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as Registro : null;
            if (a == null) Tema.Error(this, "Seleccione una cita de la lista.");
            return a;
        }

        void Refrescar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // If the sync throws, Pintar is skipped, so the grid keeps its last rows and the
                // label shows the connection error in red.
                Db.Sincronizar("Agenda", "Nomina", "Casos", "Historial");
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
            DateTime hoy = DateTime.Today;
            int f = cmbFiltro.SelectedIndex;
            string q = Txt.Norm(txtBuscar.Text);
            // Goes back to the Monday of the current week: Sunday (0) gives (0+6)%7 = 6 days back,
            // and Wednesday (3) gives 9%7 = 2 days back.
            DateTime lunes = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
            IEnumerable<Registro> filas = Agenda.Todas;
            // Every filter except 5 keeps only pending rows. The "today" filter also keeps today's
            // attended or cancelled appointments.
            if (f != 5) filas = filas.Where(delegate(Registro a) { return a["ESTADO"] == "PENDIENTE" || (f == 0 && a.Fecha("FECHA").Date == hoy); });
            if (f == 0) filas = filas.Where(delegate(Registro a) { return a.Fecha("FECHA").Date == hoy; });
            else if (f == 1) filas = filas.Where(delegate(Registro a) { return a.Fecha("FECHA").Date >= lunes && a.Fecha("FECHA").Date < lunes.AddDays(7); });
            else if (f == 2) filas = filas.Where(delegate(Registro a) { return a.Fecha("FECHA").Date < hoy; });
            else if (f == 3) filas = filas.Where(delegate(Registro a) { return a.Fecha("FECHA").Date >= hoy && a.Fecha("FECHA").Date <= hoy.AddDays(30); });
            // The search text is normalised once, and each field goes through the same helper
            // before the substring test. The ID number is compared in its Txt.Cedula form, the
            // same form shown in the grid.
            if (q != "") filas = filas.Where(delegate(Registro a) { return Txt.Cedula(a["CEDULA"]).Contains(q) || Txt.Norm(a["COLABORADOR"]).Contains(q) || Txt.Norm(a["MOTIVO"]).Contains(q) || Txt.Norm(a["TIPO_ATENCION"]).Contains(q); });
            // Rows sort by date, then by parsed time, then by employee name, so appointments on
            // the same day appear in time order.
            List<Registro> lista = filas.OrderBy(delegate(Registro a) { return a.Fecha("FECHA"); }).ThenBy(delegate(Registro a) { return Seg.Hora(a["HORA"]); }).ThenBy(delegate(Registro a) { return a["COLABORADOR"]; }).ToList();
            grid.Rows.Clear();
            foreach (Registro a in lista)
            {
                // The values are added in the same order as the ten column headers. The Estado
                // column gets the computed display state.
                int i = grid.Rows.Add(Seg.F(a.Fecha("FECHA")), a["HORA"], Txt.Cedula(a["CEDULA"]), a["COLABORADOR"], a["AREA"], a["TIPO_ATENCION"], a["MOTIVO"], a["ORIGEN"], EstadoMostrado(a), a["OBSERVACIONES"]);
                grid.Rows[i].Tag = a;
            }
            lblEstado.ForeColor = Tema.Gris;
            // The pending-today and overdue counts come from Agenda itself and do not depend on
            // the current filter or search.
            lblEstado.Text = lista.Count + " cita(s)  ·  hoy pendientes: " + Agenda.PendientesDelDia(hoy).Count + "  ·  vencidas sin atender: " + Agenda.Vencidas() + "  ·  doble clic para cambiar la fecha";
        }

        // ------------------------------------------------------------------ agendar las próximas valoraciones de los casos abiertos
        void DesdeCasos()
        {
            List<Registro> falta = null;
            // Casos and Agenda are synced first, so the suggestions compare open cases against the
            // current agenda.
            try { Db.Sincronizar("Casos", "Agenda"); falta = Agenda.SugerenciasDeCasos(); }
            catch (Exception ex) { Tema.Error(this, ex.Message); return; }
            if (falta.Count == 0) { Tema.Info(this, "Todas las próximas valoraciones de los casos abiertos ya están en la agenda."); return; }
            // At most 12 cases are listed in the prompt. With 15, the list ends with "... y 3
            // más".
            string lista = string.Join("\n", falta.Take(12).Select(delegate(Registro c) { return Seg.F(c.Fecha("PROXIMA_VALORACION")) + "  " + c["COLABORADOR"] + " (" + c["TIPO"] + ")"; }));
            if (falta.Count > 12) lista += "\n... y " + (falta.Count - 12) + " más";
            if (!Tema.Pregunta(this, "Hay " + falta.Count + " caso(s) abiertos con próxima valoración que no están en la agenda:\n\n" + lista + "\n\n¿Agendarlos todos como citas pendientes?")) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                int n = 0;
                foreach (Registro c in falta)
                {
                    // Each appointment is saved with origin "CASO" and the case key, and with a
                    // reason built from the case. REPOSO cases get "reintegro", others get
                    // "restricción", followed by ": diagnosis" when a diagnosis is present.
                    Agenda.Guardar(null, c["CEDULA"], c["COLABORADOR"], c.Fecha("PROXIMA_VALORACION"), "", Agenda.TipoSugerido(c), "Valoración de " + (c["TIPO"] == "REPOSO" ? "reintegro" : "restricción") + (c["DIAGNOSTICO"] != "" ? ": " + c["DIAGNOSTICO"] : ""), "CASO", c.Clave, "");
                    n++;
                }
                Cursor = Cursors.Default;
                Tema.Info(this, n + " cita(s) agendadas.");
                // Switching to "Todas las pendientes" runs Pintar through the combo event, and
                // Refrescar then reloads the data with the new appointments.
                cmbFiltro.SelectedIndex = 4;
                Refrescar();
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudieron agendar: " + ex.Message); }
        }
    }
}
