/*
 * Provides two Windows Forms screens for appointments that the IESS or other institutions gave to
 * injured workers: an editor for one appointment and a filtered list of all of them. The list
 * reads CitasSst.Todas and keeps each shown Registro in its row's Tag. From a row, the list opens
 * either the event's appointments window or the editor, looking the event up in Sst.TE.Filas. The
 * editor fills its controls from the record, or from defaults when none is given. On save it syncs
 * CitasAccidente, copies the freshest stored row, writes the fields onto the copy and hands it to
 * CitasSst.Guardar, and the list repaints when the editor returns OK.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace Calnevex
{
    // ======================================================================
    // CITA IESS / EXTERNA DEL TRABAJADOR ACCIDENTADO
    //   Registra la cita que le dan —al IESS o a las externas— y lo que le
    //   dijeron: quién atendió, para qué, diagnóstico, indicaciones y
    //   restricciones de trabajo, reposo dado y próxima cita.
    //
    //   Si en esa cita le dieron reposo, puede registrarse como seguimiento
    //   del evento (días perdidos) y notificarse a Talento Humano y al jefe.
    // ======================================================================
    public class FormCitaSst : Form
    {
        /// <summary>
        /// ev is the accident event the appointment belongs to; it feeds the header and, for a new
        /// appointment, the worker's ID. reg is the stored appointment being edited, or null for a
        /// new one, and that null chooses the new or edit path throughout.
        /// </summary>
        readonly Registro ev, reg;
        /// <summary>
        /// Full path picked in the attach dialog; it stays null unless a file is chosen, so saving
        /// replaces ARCHIVO only when something was attached in this session.
        /// </summary>
        string archivo;

        DateTimePicker dF = null, dIniRep = null, dProx = null;
        TextBox tHora = null, tLugar = null, tMed = null, tMot = null, tNota = null,
                tInd = null, tDias = null, tPHora = null;
        ComboBox cInst = null, cEsp = null, cTipo = null, cEst = null, cPEsp = null;
        CheckBox chkRep = null, chkCtrl = null;
        Label lArch = null;

        public FormCitaSst(Registro evento, Registro c)
        {
            ev = evento; reg = c;
            Tema.Form(this, c == null ? "Nueva cita IESS / externa"
                : "Cita del " + Seg.F(c.Fecha("FECHA_CITA")), 860, 690);

            Tema.Lbl(this, ev["Trabajador"] + "  ·  " + ev.Clave + "  ·  " + ev["Diagnóstico"], 16, 10, 820, true).ForeColor = Tema.Azul;

            Tema.Lbl(this, "Fecha de la cita:", 16, 44, 120, true);
            dF = new DateTimePicker { Left = 140, Top = 42, Width = 120, Format = DateTimePickerFormat.Short };
            Controls.Add(dF);
            Tema.Lbl(this, "Hora:", 276, 44, 40, true);
            tHora = Tema.Txt(this, 318, 42, 70, false, 24);
            Tema.Lbl(this, "Estado:", 404, 44, 56, true);
            cEst = Tema.Combo(this, 462, 42, 180, CitasSst.Estados, true);

            Tema.Lbl(this, "Institución:", 16, 80, 120, true);
            cInst = Tema.Combo(this, 140, 78, 380, CitasSst.Instituciones, false);
            Tema.Lbl(this, "Lugar / unidad:", 536, 80, 110, true);
            tLugar = Tema.Txt(this, 648, 78, 194, false, 24);
            tLugar.CharacterCasing = CharacterCasing.Upper;

            Tema.Lbl(this, "Especialidad:", 16, 116, 120, true);
            cEsp = Tema.Combo(this, 140, 114, 300, CitasSst.Especialidades, false);
            Tema.Lbl(this, "Tipo:", 456, 116, 40, true);
            cTipo = Tema.Combo(this, 498, 114, 344, CitasSst.Tipos, false);

            Tema.Lbl(this, "Médico que atendió:", 16, 152, 140, true);
            tMed = Tema.Txt(this, 160, 150, 300, false, 24);
            tMed.CharacterCasing = CharacterCasing.Upper;
            Tema.Lbl(this, "Motivo:", 476, 152, 56, true);
            tMot = Tema.Txt(this, 534, 150, 308, false, 24);

            Tema.Lbl(this, "Lo que le dijeron en la cita (diagnóstico, conducta, exámenes pedidos, evolución):", 16, 188, 820, true);
            tNota = Tema.Txt(this, 16, 212, 826, true, 110);

            Tema.Lbl(this, "Indicaciones / restricciones dadas:", 16, 330, 400, true);
            tInd = Tema.Txt(this, 16, 354, 826, true, 56);

            Tema.Lbl(this, "Reposo dado (días):", 16, 422, 140, true);
            tDias = Tema.Txt(this, 160, 420, 60, false, 24);
            Tema.Lbl(this, "desde:", 232, 422, 50, true);
            dIniRep = new DateTimePicker { Left = 284, Top = 420, Width = 120, Format = DateTimePickerFormat.Short };
            Controls.Add(dIniRep);
            chkRep = new CheckBox { Text = "Registrarlo como seguimiento del evento (días perdidos)", Left = 420, Top = 422,
                Width = 420, Checked = true };
            Controls.Add(chkRep);

            var g = Tema.Grupo(this, "Próxima cita que le dieron", 16, 456, 826, 70);
            // The picker's checkbox marks whether a next appointment exists; it starts unchecked
            // and 14 days ahead, and Guardar reads Checked to store or clear all three
            // next-appointment fields together.
            dProx = new DateTimePicker { Left = 14, Top = 28, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false,
                Value = DateTime.Today.AddDays(14) };
            g.Controls.Add(dProx); dProx.Font = Tema.Normal;
            var l2 = Tema.Lbl(g, "Hora:", 156, 30, 40, false); l2.Font = Tema.Normal;
            tPHora = Tema.Txt(g, 198, 28, 70, false, 24); tPHora.Font = Tema.Normal;
            var l3 = Tema.Lbl(g, "Especialidad:", 284, 30, 90, false); l3.Font = Tema.Normal;
            // An empty first item lets the next appointment's specialty be left blank.
            cPEsp = Tema.Combo(g, 376, 28, 300, new[] { "" }.Concat(CitasSst.Especialidades), false); cPEsp.Font = Tema.Normal;
            var est = Tema.Lbl(g, "se agenda sola", 690, 30, 130, false); est.Font = Tema.Sub; est.ForeColor = Tema.Gris;

            var bA = Tema.Btn(this, "Adjuntar documento (certificado, informe)...", 16, 538, 320, null, 30);
            lArch = Tema.Lbl(this, "", 344, 544, 498, false); lArch.ForeColor = Tema.Gris;
            chkCtrl = new CheckBox { Text = "Agendar control en el dispensario al día siguiente de la cita", Left = 16, Top = 576, Width = 600 };
            Controls.Add(chkCtrl);

            var bSave = Tema.Btn(this, "Guardar", 722, 640, 120, Tema.Verde, 34);
            var bCan = Tema.Btn(this, "Cancelar", 602, 640, 110, null, 34);

            // Suggestions come from each combo's own items, but typed text not in the list still
            // gets saved because Guardar reads Text for these four combos.
            foreach (var cb in new[] { cInst, cEsp, cTipo, cPEsp }) { cb.AutoCompleteMode = AutoCompleteMode.SuggestAppend; cb.AutoCompleteSource = AutoCompleteSource.ListItems; }

            bA.Click += (s, e) =>
            {
                var o = new OpenFileDialog { Title = "Documento de la cita", Filter = "Documentos e imágenes|*.pdf;*.jpg;*.jpeg;*.png|Todos|*.*" };
                // Only the file name is shown; the full path is kept for CitasSst.Adjuntar at save
                // time.
                try { if (o.ShowDialog(this) == DialogResult.OK) { archivo = o.FileName; lArch.Text = System.IO.Path.GetFileName(archivo); } }
                finally { if (o != null) ((IDisposable)o).Dispose(); }
            };
            // Si en una cita nueva escribe lo que le dijeron y la cita ya venció, la cita pasó.
            tNota.TextChanged += (s, e) =>
            {
                // Applies only to new appointments and only from PROGRAMADA, so another state the
                // user picked is not overwritten.
                if (reg == null && tNota.Text.Trim() != "" && Convert.ToString(cEst.SelectedItem) == "PROGRAMADA" && dF.Value.Date <= DateTime.Today)
                    cEst.SelectedItem = "ASISTIÓ";
            };
            // Mientras no se escriban días de reposo, el reposo empieza con la fecha de la cita
            dF.ValueChanged += (s, e) => { if (tDias.Text.Trim() == "") dIniRep.Value = dF.Value; };
            bCan.Click += (s, e) => Close();
            bSave.Click += (s, e) => Guardar();

            if (c != null)
            {
                // Stored dates are copied only when Seg.HayFecha accepts them; otherwise the
                // picker keeps its current value.
                if (Seg.HayFecha(c.Fecha("FECHA_CITA"))) dF.Value = c.Fecha("FECHA_CITA");
                tHora.Text = c["HORA"];
                cEst.SelectedItem = c["ESTADO"];
                cInst.Text = c["INSTITUCION"];
                tLugar.Text = c["LUGAR"];
                cEsp.Text = c["ESPECIALIDAD"];
                cTipo.Text = c["TIPO"];
                tMed.Text = c["MEDICO"];
                tMot.Text = c["MOTIVO"];
                // Stored text uses bare \n breaks, and the multiline TextBox needs \r\n to show
                // them as separate lines.
                tNota.Text = c["NOTA"].Replace("\n", "\r\n");
                tInd.Text = c["INDICACIONES"].Replace("\n", "\r\n");
                // Zero or missing rest days show as an empty box, which also lets the dF handler
                // keep moving the rest start with the appointment date.
                tDias.Text = c.Num("DIAS_REPOSO") > 0 ? c.Num("DIAS_REPOSO").ToString("0") : "";
                if (Seg.HayFecha(c.Fecha("INICIO_REPOSO"))) dIniRep.Value = c.Fecha("INICIO_REPOSO");
                if (Seg.HayFecha(c.Fecha("PROXIMA_CITA")))
                {
                    dProx.Value = c.Fecha("PROXIMA_CITA"); dProx.Checked = true;
                }
                tPHora.Text = c["PROXIMA_HORA"];
                cPEsp.Text = c["PROXIMA_ESPECIALIDAD"];
                lArch.Text = c["ARCHIVO"] != "" ? System.IO.Path.GetFileName(c["ARCHIVO"]) : "";
                // Once the rest is linked to a follow-up, the box is unchecked and disabled, so
                // Guardar passes false for the follow-up flag.
                if (c["SEGUIMIENTO"] != "")
                {
                    chkRep.Checked = false; chkRep.Enabled = false;
                    chkRep.Text = "Registrado en " + c["SEGUIMIENTO"] + " (si corrige días o fecha, se corrige)";
                }
                try
                {
                    // A pending agenda entry from ACCIDENTE whose ORIGEN_CLAVE is this
                    // appointment's key means a control is already scheduled, so the box is
                    // locked. Any failure reading the agenda is ignored and leaves the box
                    // editable.
                    if (Agenda.Todas.Any(x => x["ORIGEN"] == "ACCIDENTE" && x["ORIGEN_CLAVE"] == c.Clave && x["ESTADO"] == "PENDIENTE"))
                    {
                        chkCtrl.Checked = true; chkCtrl.Enabled = false;
                        chkCtrl.Text = "Control en el dispensario ya agendado";
                    }
                }
                catch { }
                // An appointment that CitasSst.SinNota flags, which the list shows as FALTA NOTA,
                // opens preset to ASISTIÓ.
                if (CitasSst.SinNota(c)) cEst.SelectedItem = "ASISTIÓ";
            }
            else
            {
                // New appointments default to PROGRAMADA, the first institution, type Control, and
                // today for both the appointment and the rest start.
                cEst.SelectedItem = "PROGRAMADA";
                cInst.SelectedIndex = 0;
                cTipo.Text = "Control";
                dF.Value = DateTime.Today;
                dIniRep.Value = DateTime.Today;
            }
        }

        /// <summary>
        /// Validates the form and fits the rest period against overlapping ones. It then writes
        /// every field onto a fresh copy of the stored row and saves it through CitasSst.Guardar.
        /// Any exception after validation is shown, and the form stays open.
        /// </summary>
        void Guardar()
        {
            if (cInst.Text.Trim() == "") { Tema.Error(this, "Escriba la institución."); return; }
            string est = Convert.ToString(cEst.SelectedItem);
            if (est == "ASISTIÓ" && tNota.Text.Trim() == "" &&
                !Tema.Pregunta(this, "Marcó que asistió pero no escribió lo que le dijeron. ¿Guardar así?")) return;
            // Only a checked next-appointment date is validated, and the same day as this
            // appointment is rejected too.
            if (dProx.Checked && dProx.Value.Date <= dF.Value.Date) { Tema.Error(this, "La próxima cita debe ser posterior a esta cita."); return; }

            double d = Tema.Num(tDias);
            // Rest given on a cancelled appointment, or zero days, skips the overlap check.
            if (d > 0 && est != "CANCELADA")
            {
                DateTime ini = dIniRep.Value.Date, fin = Sst.FinReposo(ini, d);
                // Validar gets the worker's ID from the stored appointment, or the event's cédula
                // for a new one. It passes this appointment's own key when editing and may move
                // ini by ref; false aborts the save.
                if (!ReposoCruce.Validar(this, reg != null ? reg["CEDULA"] : Txt.Cedula(ev["Cédula"]), ref ini, fin, false, reg != null ? reg.Clave : null)) return;
                // When the start moved, the end stays fixed and the days are recounted
                // inclusively: with fin on day 10 and ini moved from day 1 to day 4, tDias becomes
                // 6 + 1 = 7.
                if (ini != dIniRep.Value.Date)
                {
                    dIniRep.Value = ini;
                    tDias.Text = ((fin - ini).Days + 1).ToString();
                }
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                // Syncing first makes the edit start from the latest stored row rather than the
                // one the form was opened with.
                Db.Sincronizar("CitasAccidente");
                Registro c;
                if (reg == null) c = CitasSst.Nueva(ev);
                else
                {
                    Registro fres;
                    // Edits go onto a copy; if the row is no longer in the table, the opened
                    // record is copied instead.
                    c = CitasSst.T.Filas.TryGetValue(reg.Clave, out fres) ? fres.Copia() : reg.Copia();
                }
                c.Set("FECHA_CITA", dF.Value.Date);
                c.Set("HORA", tHora.Text.Trim());
                c.Set("ESTADO", est);
                c.Set("INSTITUCION", cInst.Text.Trim());
                c.Set("LUGAR", tLugar.Text.Trim());
                c.Set("ESPECIALIDAD", cEsp.Text.Trim());
                c.Set("TIPO", cTipo.Text.Trim());
                c.Set("MEDICO", tMed.Text.Trim());
                c.Set("MOTIVO", tMot.Text.Trim());
                c.Set("NOTA", tNota.Text.Trim());
                c.Set("INDICACIONES", tInd.Text.Trim());
                double dias = Tema.Num(tDias);
                // Zero days clear both rest fields, so a start date is never kept without days.
                c.Set("DIAS_REPOSO", dias > 0 ? (object)dias : null);
                c.Set("INICIO_REPOSO", dias > 0 ? (object)dIniRep.Value.Date : null);
                c.Set("PROXIMA_CITA", dProx.Checked ? (object)dProx.Value.Date : null);
                c.Set("PROXIMA_HORA", dProx.Checked ? tPHora.Text.Trim() : "");
                c.Set("PROXIMA_ESPECIALIDAD", dProx.Checked ? cPEsp.Text.Trim() : "");
                if (archivo != null) c.Set("ARCHIVO", CitasSst.Adjuntar(c, archivo));
                // The follow-up flag is false whenever the checkbox was disabled for an existing
                // follow-up. Any extra actions CitasSst.Guardar reports come back as text for the
                // confirmation message.
                string info = CitasSst.Guardar(c, chkRep.Enabled && chkRep.Checked, chkCtrl.Checked);
                Cursor = Cursors.Default;
                Tema.Info(this, "Cita guardada." + (info != "" ? "\n\nAdemás:\n" + info : ""));
                // Notification is offered only when rest days exist and are new or changed, judged
                // against reg as opened: the appointment is new, the days differ by more than
                // 0.01, or the start date differs.
                bool cambioRep = dias > 0 && (reg == null ||
                    Math.Abs(reg.Num("DIAS_REPOSO") - dias) > 0.01 || reg.Fecha("INICIO_REPOSO").Date != dIniRep.Value.Date);
                // The end is recomputed from the possibly adjusted start with Sst.FinReposo, the
                // same way Validar's range was built.
                if (cambioRep && Tema.Pregunta(this, "Le dieron " + dias.ToString("0") + " día(s) de reposo en esta cita.\n\n¿Notificar ahora a Talento Humano y al jefe (sin diagnóstico)?"))
                    Envios.NotificarDescanso(this, c["CEDULA"], c["TRABAJADOR"], "ACCIDENTE LABORAL / DESDE DIA 2  HASTA ALTA / PAGO 25%",
                        dIniRep.Value.Date, Sst.FinReposo(dIniRep.Value.Date, dias), dias,
                        "Cita " + c["INSTITUCION"] + (c["ESPECIALIDAD"] != "" ? " · " + c["ESPECIALIDAD"] : ""),
                        "evento " + c["ID_EVENTO"], c.Clave);
                // OK tells the calling list to repaint.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }

    // ======================================================================
    // LISTA DE CITAS
    // ======================================================================
    public class FormCitasSst : Form
    {
        DataGridView g;
        ComboBox cVer;
        TextBox tB;
        Label lbl;

        public FormCitasSst()
        {
            Ui.Ventana(this, "Citas IESS y externas de accidentados", 1240, 700);
            var tool = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4) };
            cVer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Margin = new Padding(2, 7, 8, 2) };
            cVer.Items.AddRange(new object[] { "Próximas (desde hoy)", "Esta semana", "Pasadas sin registrar lo que le dijeron", "Todas" });
            cVer.SelectedIndex = 0;
            tB = new TextBox { Width = 200, Margin = new Padding(2, 7, 8, 2) };
            var bA = Tema.Btn(this, "Abrir citas del evento", 0, 0, 180, Tema.Azul, 32);
            var b = Tema.Btn(this, "Registrar lo que le dijeron", 0, 0, 200, Tema.Verde, 32);
            var bE = Tema.Btn(this, "Exportar", 0, 0, 90, null, 32);
            tool.Controls.AddRange(new Control[] {
                new Label { Text = "Ver:", AutoSize = true, Margin = new Padding(6, 10, 2, 2) }, cVer,
                new Label { Text = "Buscar:", AutoSize = true, Margin = new Padding(6, 10, 2, 2) }, tB, bA, b, bE });
            foreach (var x in new[] { bA, b, bE }) x.Margin = new Padding(3, 4, 3, 4);
            // Column order matters: CellFormatting colours index 7, the Estado column.
            g = Ui.Grilla(new[] { "Fecha|8", "Hora|5", "Trabajador|17", "Evento|9", "Institución|15", "Especialidad|13", "Tipo|9", "Estado|9", "Lo que le dijeron|22" }, false);
            lbl = Ui.Estado();
            Controls.Add(g); Controls.Add(lbl); Controls.Add(tool); Controls.Add(Ui.Cabecera(this, "Citas que el IESS u otras instituciones dieron a los trabajadores accidentados"));

            cVer.SelectedIndexChanged += (s, e) => Pintar();
            tB.TextChanged += (s, e) => Pintar();
            Action abrir = () =>
            {
                // The current row's Tag holds its appointment record; with no current row the
                // button does nothing.
                var r = g.CurrentRow != null ? g.CurrentRow.Tag as Registro : null;
                if (r == null) return;
                Registro evento;
                if (!Sst.TE.Filas.TryGetValue(r["ID_EVENTO"], out evento)) { Tema.Error(this, "No se encuentra el evento " + r["ID_EVENTO"]); return; }
                // The list repaints after the event's appointments window closes, whatever its
                // result.
                using (var f = new FormCitasEvento(evento)) f.ShowDialog(this);
                Pintar();
            };
            bA.Click += (s, e) => abrir();
            b.Click += (s, e) =>
            {
                var r = g.CurrentRow != null ? g.CurrentRow.Tag as Registro : null;
                if (r == null) return;
                Registro evento;
                if (!Sst.TE.Filas.TryGetValue(r["ID_EVENTO"], out evento)) return;
                using (var f = new FormCitaSst(evento, r)) { if (f.ShowDialog(this) == DialogResult.OK) Pintar(); }
            };
            // Double-clicking any cell acts like the note button on the current row.
            g.CellDoubleClick += (s, e) => b.PerformClick();
            bE.Click += (s, e) => { try { Seg.ExportarCsv(g, "Citas_IESS_accidentados"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            g.CellFormatting += (s, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == 7)
                {
                    string v = Convert.ToString(e.Value);
                    e.CellStyle.Font = Tema.Negrita;
                    // FALTA NOTA, which Pintar puts in place of the state, shows red, ASISTIÓ
                    // green, and every other state blue.
                    e.CellStyle.ForeColor = v == "FALTA NOTA" ? Tema.Rojo : v == "ASISTIÓ" ? Tema.Verde : Tema.Azul;
                }
            };
            // Both tables are synced when the window first appears; sync errors are ignored, and
            // the list draws from whatever is loaded.
            Shown += (s, e) => { try { Db.Sincronizar("CitasAccidente", "Eventos"); } catch { } Pintar(); };
        }

        /// <summary>
        /// Rebuilds the grid from CitasSst.Todas using the cVer view and the search box, then
        /// updates the status line.
        /// </summary>
        void Pintar()
        {
            int v = cVer.SelectedIndex;
            string q = Txt.Norm(tB.Text);
            g.Rows.Clear();
            // fin is the next Monday: (DayOfWeek + 6) % 7 counts days since Monday. On a Wednesday
            // (3) that gives 2 and fin is today + 5; on a Sunday it gives 6 and fin is tomorrow.
            // This week therefore runs from today through Sunday.
            DateTime fin = DateTime.Today.AddDays(7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
            // View 3 sorts newest first by negating the ticks; the other views sort oldest first.
            foreach (var c in CitasSst.Todas.Where(c =>
            {
                // View 0 keeps only still-scheduled states from today on, while view 1 keeps any
                // state for the rest of the week.
                if (v == 0) return (c["ESTADO"] == "PROGRAMADA" || c["ESTADO"] == "REPROGRAMADA") && c.Fecha("FECHA_CITA").Date >= DateTime.Today;
                if (v == 1) return c.Fecha("FECHA_CITA").Date >= DateTime.Today && c.Fecha("FECHA_CITA").Date < fin;
                if (v == 2) return CitasSst.SinNota(c);
                return true;
            }).OrderBy(x => v == 3 ? -x.Fecha("FECHA_CITA").Ticks : x.Fecha("FECHA_CITA").Ticks))
            {
                // The search matches normalized text across ID, worker, event, specialty and
                // institution, after the view filter.
                if (q != "" && !Txt.Norm(c["CEDULA"] + " " + c["TRABAJADOR"] + " " + c["ID_EVENTO"] + " " + c["ESPECIALIDAD"] + " " + c["INSTITUCION"]).Contains(q)) continue;
                int i = g.Rows.Add(new object[] { Seg.F(c.Fecha("FECHA_CITA")), c["HORA"], c["TRABAJADOR"], c["ID_EVENTO"],
                    c["INSTITUCION"], c["ESPECIALIDAD"], c["TIPO"], CitasSst.SinNota(c) ? "FALTA NOTA" : c["ESTADO"],
                    c["NOTA"].Replace("\r", " ").Replace("\n", " ") });
                g.Rows[i].Tag = c;
            }
            // The missing-note count covers every appointment, not only the shown rows, so it
            // stays visible in any view or search.
            int falta = CitasSst.Todas.Count(CitasSst.SinNota);
            lbl.Text = g.Rows.Count + " cita(s)" + (falta > 0 ? " · " + falta + " cita(s) ya pasaron sin registrar lo que le dijeron" : "") + " · doble clic para registrar la nota";
        }
    }
}
