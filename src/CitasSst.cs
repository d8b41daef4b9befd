/*
 * Records a worker's appointments outside the dispensary for one accident event and turns what
 * each appointment produced into follow-up work, shown in a per-event window. The static CitasSst
 * class reads and writes rows of the CitasAccidente table. Its Guardar stores an appointment, then
 * updates or creates the next appointment linked through CITA_ANTERIOR, records any leave as a
 * follow-up on the event, and books a dispensary check-up, in that order. FormCitasEvento lists
 * one event's appointments, opens FormCitaSst to edit them and repaints when that dialog returns
 * OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Calnevex;

namespace Calnevex
{
    // =====================================================================
    // CITAS DE ATENCIÓN DEL ACCIDENTADO (fuera del dispensario)
    // Cada cita del IESS / clínica / médico de la empresa:
    //  · quién la dio (institución, lugar)
    //  · especialidad y tipo (consulta, terapia, examen, cirugía, comisión de valuación)
    //  · fecha, hora, RESULTADO (asistió / no asistió / reprogramada), médico que atendió
    //  · el documento adjunto
    //  · el reposo que SÍ dio → el sistema lo registra como seguimiento del evento
    //  · la próxima cita → se agenda
    // El formulario pide los datos; el sistema hace el trámite.
    // =====================================================================

    public static class CitasSst
    {
        /// <summary>
        /// Table name shared by T, the sync calls in Guardar and Pintar.
        /// </summary>
        public const string TABLA = "CitasAccidente";

        /// <summary>
        /// Status values are stored and compared as these exact strings, accents included, so
        /// ESTADO comparisons across the file depend on them.
        /// </summary>
        public const string PROGRAMADA = "PROGRAMADA";
        public const string ASISTIO = "ASISTIÓ";
        public const string NO_ASISTIO = "NO ASISTIÓ";
        public const string REPROGRAMADA = "REPROGRAMADA";
        public const string CANCELADA = "CANCELADA";
        public static readonly string[] Estados =
            { PROGRAMADA, ASISTIO, NO_ASISTIO, REPROGRAMADA, CANCELADA };

        /// <summary>
        /// Index 0 is the default institution that Nueva gives every new appointment.
        /// </summary>
        public static readonly string[] Instituciones =
            { "IESS - Seguro General de Riesgos del Trabajo", "IESS - Hospital", "IESS - Centro de especialidades",
              "IESS - Comisión de valuación de incapacidades", "MSP - Hospital / centro de salud",
              "Clínica / médico privado", "Otra" };

        public static readonly string[] Especialidades =
            { "Medicina del trabajo (Riesgos del Trabajo)", "Traumatología", "Fisiatría / rehabilitación",
              "Terapia física", "Cirugía", "Neurología", "Oftalmología", "Otorrinolaringología",
              "Dermatología", "Psicología", "Imagen (RX, eco, resonancia)", "Laboratorio",
              "Medicina general", "Otra" };

        /// <summary>
        /// "Control" in this list is the same literal that Guardar gives to the next appointment it
        /// creates.
        /// </summary>
        public static readonly string[] Tipos = { "Valoración inicial", "Control", "Terapia / rehabilitación",
            "Examen / imagen", "Procedimiento / cirugía", "Comisión de valuación de incapacidad", "Alta", "Otro" };

        /// <summary>
        /// Re-evaluated on every access, returning Db.T for this table's name.
        /// </summary>
        public static Tabla T { get { return Db.T(TABLA); } }

        public static IEnumerable<Registro> Todas { get { return T.Filas.Values; } }

        /// <summary>
        /// Sorted by FECHA_CITA, with ties broken by HORA compared as text; the history report and
        /// the grid both use this order.
        /// </summary>
        public static List<Registro> DeEvento(string ev)
        {
            return Todas.Where(c => c["ID_EVENTO"] == ev)
                .OrderBy(c => c.Fecha("FECHA_CITA")).ThenBy(c => c["HORA"]).ToList();
        }

        /// <summary>
        /// Only PROGRAMADA or REPROGRAMADA appointments dated today or later count; returns null
        /// when none qualify, and the window title then shows no next date.
        /// </summary>
        public static Registro Proxima(string ev)
        {
            return DeEvento(ev).Where(c => (c["ESTADO"] == PROGRAMADA || c["ESTADO"] == REPROGRAMADA)
                && c.Fecha("FECHA_CITA").Date >= DateTime.Today).OrderBy(c => c.Fecha("FECHA_CITA")).FirstOrDefault();
        }

        // una cita PROGRAMADA que ya pasó sin que se haya registrado qué pasó
        public static bool SinNota(Registro c)
        {
            // REPROGRAMADA counts too, and the date must be strictly before today, so an
            // appointment dated today is not yet flagged.
            return (c["ESTADO"] == PROGRAMADA || c["ESTADO"] == REPROGRAMADA)
                   && Seg.HayFecha(c.Fecha("FECHA_CITA")) && c.Fecha("FECHA_CITA").Date < DateTime.Today;
        }

        static string Ini()
        {
            // Falls back to Db.Usuario when no session user is set.
            return Sesion.Usuario == null ? Db.Usuario : Sesion.Usuario.Iniciales;
        }

        /// <summary>
        /// Builds the row in memory without saving it; Guardar saves the one it creates only after
        /// filling date, hour and link.
        /// </summary>
        public static Registro Nueva(Registro ev)
        {
            Registro c = T.Nuevo(Farmacia.NuevaClave("CIT-"));
            c.Set("ID_EVENTO", ev.Clave);
            c.Set("CEDULA", Txt.Cedula(ev["Cédula"]));
            c.Set("TRABAJADOR", ev["Trabajador"]);
            c.Set("ESTADO", PROGRAMADA);
            c.Set("INSTITUCION", Instituciones[0]);
            c.Set("REGISTRADO_POR", Ini()); c.Set("FECHA_REGISTRO", DateTime.Now);
            return c;
        }

        public static string Adjuntar(Registro c, string archivo)
        {
            // Same folder the form's "Carpeta del evento" button opens, since Nueva sets ID_EVENTO
            // to the event key.
            string carp = Path.Combine(Cfg.CarpetaDocs, "Accidentes", Txt.ArchivoSeguro(c["ID_EVENTO"]));
            Directory.CreateDirectory(carp);
            // The file name is cedula_yyyyMMdd_key plus the source extension in lower case, e.g.
            // "scan.PDF" becomes ".pdf".
            string dest = Path.Combine(carp,
                Txt.ArchivoSeguro(c["CEDULA"] + "_" + c.Fecha("FECHA_CITA").ToString("yyyyMMdd") + "_" + c.Clave)
                + Path.GetExtension(archivo).ToLowerInvariant());
            // Overwrites an earlier file of the same name; the returned path is not written into
            // the row here.
            File.Copy(archivo, dest, true);
            return dest;
        }

        // guarda la cita; si trae reposo genera el seguimiento y la próxima cita
        // agendada en el dispensario. Devuelve el resumen del trámite.
        public static string Guardar(Registro c, bool registrarReposo, bool agendarControl)
        {
            // Runs before previo is read and before any lookup below.
            Db.Sincronizar(TABLA, "Eventos", "EventoSeguimientos", "Agenda");
            var resumen = new List<string>();
            Registro previo;
            // Captured before Db.Guardar(c) so the leave correction further down can compare
            // against the values held before this edit; stays null for a new appointment.
            T.Filas.TryGetValue(c.Clave, out previo);
            Db.Guardar(c, false);

            // ---------- LA PRÓXIMA CITA ----------
            // se busca la que esta cita dejó indicada (CITA_ANTERIOR = esta cita),
            // en vez de tomar cualquier cita posterior del evento: si no, al registrar
            // la valoración inicial el sistema agarra una cita vieja y termina
            // reprogramándola o cancelándola
            DateTime proxFecha = c.Fecha("PROXIMA_CITA");
            Registro ligada = Todas.FirstOrDefault(x => x["CITA_ANTERIOR"] == c.Clave);

            // A linked appointment already marked ASISTIÓ, NO ASISTIÓ or CANCELADA is left alone,
            // and since ligada is not null no new one is created either.
            if (ligada != null && (ligada["ESTADO"] == PROGRAMADA || ligada["ESTADO"] == REPROGRAMADA))
            {
                // Changes are made on a copy and saved, not on the row held in the table.
                Registro w = ligada.Copia();
                if (!Seg.HayFecha(proxFecha))
                {
                    // Clearing PROXIMA_CITA cancels the linked appointment and appends the reason
                    // to its existing note.
                    w.Set("ESTADO", CANCELADA);
                    w.Set("NOTA", (w["NOTA"] + " (cancelada: se quitó la próxima cita de la cita del "
                        + Seg.F(c.Fecha("FECHA_CITA")) + ")").Trim());
                    Db.Guardar(w, false);
                    resumen.Add("se canceló la próxima cita del " + Seg.F(ligada.Fecha("FECHA_CITA")));
                }
                else if (ligada.Fecha("FECHA_CITA").Date != proxFecha.Date
                         || ligada["HORA"] != c["PROXIMA_HORA"]
                         || (c["PROXIMA_ESPECIALIDAD"] != "" && ligada["ESPECIALIDAD"] != c["PROXIMA_ESPECIALIDAD"]))
                {
                    w.Set("FECHA_CITA", proxFecha.Date);
                    w.Set("HORA", c["PROXIMA_HORA"]);
                    if (c["PROXIMA_ESPECIALIDAD"] != "") w.Set("ESPECIALIDAD", c["PROXIMA_ESPECIALIDAD"]);
                    Db.Guardar(w, false);
                    resumen.Add("próxima cita corregida al " + Seg.F(proxFecha));
                }
            }
            // Created only when no linked appointment exists and the event key is found in
            // Sst.TE.Filas.
            if (Seg.HayFecha(proxFecha) && ligada == null && Sst.TE.Filas.ContainsKey(c["ID_EVENTO"]))
            {
                Registro ev = Sst.TE.Filas[c["ID_EVENTO"]];
                Registro n = Nueva(ev);
                n.Set("FECHA_CITA", proxFecha.Date);
                n.Set("HORA", c["PROXIMA_HORA"]);
                n.Set("INSTITUCION", c["INSTITUCION"]); n.Set("LUGAR", c["LUGAR"]);
                // Falls back to this appointment's own specialty when no next specialty was given.
                n.Set("ESPECIALIDAD", c["PROXIMA_ESPECIALIDAD"] != "" ? c["PROXIMA_ESPECIALIDAD"] : c["ESPECIALIDAD"]);
                n.Set("TIPO", "Control");
                n.Set("MOTIVO", "Indicada en la cita del " + Seg.F(c.Fecha("FECHA_CITA")));
                n.Set("CITA_ANTERIOR", c.Clave);
                Db.Guardar(n, false);
                resumen.Add("próxima cita del " + Seg.F(proxFecha) + " agendada");
            }

            // ---------- EL REPOSO DADO EN ESTA CITA ----------
            // Sólo se registran los días que todavía no estaban en el evento
            // (ReposoEvento.DiasNoContados), para no contarlos dos veces.
            // Si la cita corrige los días de un seguimiento ya existente, se corrige
            // sólo ese seguimiento (no se crea otro).
            DateTime inicioCita = Seg.HayFecha(c.Fecha("INICIO_REPOSO"))
                ? c.Fecha("INICIO_REPOSO") : c.Fecha("FECHA_CITA");
            double diasCita = c.Num("DIAS_REPOSO");
            Registro evRep; Sst.TE.Filas.TryGetValue(c["ID_EVENTO"], out evRep);

            // Correction path: needs a follow-up already linked and a stored earlier version whose
            // days differ by more than 0.01 or whose leave start date changed; it does not depend
            // on registrarReposo.
            if (evRep != null && c["SEGUIMIENTO"] != "" && previo != null
                && (Math.Abs(previo.Num("DIAS_REPOSO") - diasCita) > 0.01
                    || previo.Fecha("INICIO_REPOSO").Date != c.Fecha("INICIO_REPOSO").Date))
            {
                // se corrige el seguimiento que ya se creó para esta cita
                Sst.AjustarSeguimiento(c["SEGUIMIENTO"], DateTime.MinValue, 0, "");
                Db.Sincronizar("Eventos", "EventoSeguimientos");
                Sst.TE.Filas.TryGetValue(c["ID_EVENTO"], out evRep);
                // With zero days the list is empty, so the follow-up keeps inicioCita and 0 days.
                List<DateTime> diasNC2 = diasCita > 0
                    ? ReposoEvento.DiasNoContados(evRep, inicioCita, Sst.FinReposo(inicioCita, diasCita)) : new List<DateTime>();
                // When every day is uncounted the fractional value is kept, otherwise the whole
                // count: 2.5 days gives Ceiling 3; 3 uncounted days store 2.5, 2 uncounted store 2
                // starting at the earliest one.
                Sst.AjustarSeguimiento(c["SEGUIMIENTO"],
                    diasNC2.Count > 0 ? diasNC2.Min() : inicioCita,
                    diasNC2.Count == (int)Math.Ceiling(diasCita) ? diasCita : diasNC2.Count,
                    "Reposo corregido en la cita del " + Seg.F(c.Fecha("FECHA_CITA")));
                resumen.Add("reposo corregido en el seguimiento " + c["SEGUIMIENTO"] + " (" + (diasNC2.Count == (int)Math.Ceiling(diasCita) ? diasCita : diasNC2.Count).ToString("0") + " día(s))");
            }
            else if (registrarReposo && diasCita > 0 && c["SEGUIMIENTO"] == "" && evRep != null)
            {
                var diasNC = ReposoEvento.DiasNoContados(evRep, inicioCita, Sst.FinReposo(inicioCita, diasCita));
                // When every leave day is already in the event, only a message is added and no
                // follow-up is created.
                if (diasNC.Count == 0)
                    resumen.Add("esos " + diasCita.ToString("0") + " día(s) de reposo ya estaban en el evento (no se sumaron otra vez)");
                else
                {
                    // Partial example: 5 days with 2 already counted gives 3 uncounted, so 3 days
                    // are recorded from the earliest uncounted date.
                    bool esParcial = diasNC.Count < (int)Math.Ceiling(diasCita);
                    double diasAreg = esParcial ? diasNC.Count : diasCita;
                    DateTime inicioSeg = esParcial ? diasNC.Min() : inicioCita;
                    // Return date is the next appointment if set, otherwise the day after the
                    // leave end that Sst.FinReposo gives.
                    DateTime retorno = Seg.HayFecha(proxFecha) ? proxFecha : Sst.FinReposo(inicioCita, diasCita).AddDays(1);
                    string clave = Sst.GuardarSeguimiento(evRep.Clave, c.Fecha("FECHA_CITA"), "En Seguimiento",
                        evRep["Reportado Autoridad"], inicioSeg, diasAreg, retorno, "",
                        "Reposo dado en cita " + c["INSTITUCION"] + (c["ESPECIALIDAD"] != "" ? " · " + c["ESPECIALIDAD"] : "") + ": " + c["NOTA"], "");
                    // Storing the follow-up key blocks this branch on later saves and lets the
                    // correction branch find the same follow-up.
                    Registro w = c.Copia(); w.Set("SEGUIMIENTO", clave); Db.Guardar(w, false);
                    // Failures here are swallowed, so the summary still reports the leave as
                    // registered.
                    try { Db.Sincronizar("Casos"); Sst.CasosDesdeEventos(); } catch { }
                    resumen.Add("reposo de " + diasAreg.ToString("0") + " día(s) registrado en el seguimiento " + clave
                        + (esParcial ? " (el resto de días ya estaba en el evento)" : ""));
                }
            }

            // ---------- LA PRÓXIMA CITA EN EL DISPENSARIO ----------
            if (agendarControl && Seg.HayFecha(c.Fecha("FECHA_CITA"))
                && !Agenda.Todas.Any(x => x["ORIGEN"] == "ACCIDENTE" && x["ORIGEN_CLAVE"] == c.Clave && x["ESTADO"] == "PENDIENTE"))
            {
                try
                {
                    // Uses the first catalog type whose normalized text contains ACCIDENTE, else
                    // one containing CONSULTA, else an empty type.
                    string tipo = Cat.Tipos.FirstOrDefault(t => Txt.Norm(t).Contains("ACCIDENTE"));
                    if (tipo == null) tipo = Cat.Tipos.FirstOrDefault(t => Txt.Norm(t).Contains("CONSULTA")) ?? "";
                    // The check-up is the day after the appointment, moved to Monday when that
                    // falls on Sunday; Saturday is kept.
                    DateTime dc = c.Fecha("FECHA_CITA").Date.AddDays(1); if (dc.DayOfWeek == DayOfWeek.Sunday) dc = dc.AddDays(1);
                    Agenda.Guardar(null, c["CEDULA"], c["TRABAJADOR"], dc, "", tipo,
                        "Control tras cita " + c["ESPECIALIDAD"] + " (" + c["INSTITUCION"] + ") · evento " + c["ID_EVENTO"], "ACCIDENTE", c.Clave, "");
                    // Added only when Agenda.Guardar returns normally; any exception skips the
                    // booking and its summary line.
                    resumen.Add("control en el dispensario agendado el " + dc.ToString("dd/MM/yyyy"));
                }
                catch { }
            }
            // One bullet per action taken, joined by newlines; returns an empty string when
            // nothing beyond the save happened.
            return string.Join("\n", resumen.Select(x => "• " + x));
        }
    }

    // =====================================================================
    // CITAS DEL ACCIDENTADO (en un evento)
    // =====================================================================
    public class FormCitasEvento : Form
    {
        /// <summary>
        /// The event whose appointments are shown; fixed for the window's lifetime and used for
        /// every query and path.
        /// </summary>
        readonly Registro ev;
        /// <summary>
        /// Each row's Tag holds its Registro, which Sel, the formatter and the buttons read back.
        /// </summary>
        DataGridView g;
        /// <summary>
        /// Read-only text of the selected appointment, rebuilt by Detalle.
        /// </summary>
        TextBox tDet;

        public FormCitasEvento(Registro evento)
        {
            ev = evento;
            Ui.Ventana(this, "Citas IESS y externas · " + ev.Clave, 1180, 700);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White,
                Padding = new Padding(6, 6, 6, 4) };
            Button nueva = Tema.Btn(this, "+ Nueva cita", 0, 0, 130, Tema.Verde, 32);
            Button editar = Tema.Btn(this, "Registrar lo que le dijeron / editar", 0, 0, 260, Tema.Azul, 32);
            Button pdf = Tema.Btn(this, "Ver documento", 0, 0, 120, null, 32);
            Button carpeta = Tema.Btn(this, "Carpeta del evento", 0, 0, 150, null, 32);
            Button imprimir = Tema.Btn(this, "Imprimir historial", 0, 0, 140, null, 32);
            bar.Controls.AddRange(new Control[] { nueva, editar, pdf, carpeta, imprimir });
            foreach (Control c in bar.Controls) c.Margin = new Padding(3, 4, 3, 4);

            g = Ui.Grilla(new[] { "Fecha|8", "Hora|5", "Institución|17", "Especialidad|13", "Tipo|10",
                "Estado|9", "Lo que le dijeron|26", "Reposo|6", "Próxima|8" }, false);
            tDet = new TextBox { Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = Tema.Normal };
            Controls.Add(g); Controls.Add(tDet); Controls.Add(bar);
            Controls.Add(Ui.Cabecera(this, ev["Trabajador"] + " · " + ev["Tipo de Evento"] + " del "
                + Seg.F(ev.Fecha("Fecha del evento")) + " · " + ev["Diagnóstico"]));

            // Only the status column, index 5 ("Estado"), is restyled; header cells and rows
            // without a Registro tag are skipped.
            g.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e) {
                if (e.RowIndex < 0) return;
                Registro c = g.Rows[e.RowIndex].Tag as Registro; if (c == null) return;
                if (e.ColumnIndex == 5)
                {
                    e.CellStyle.Font = Tema.Negrita;
                    // Overdue without a note is red, ASISTIÓ green, PROGRAMADA blue, everything
                    // else gray, including a REPROGRAMADA that is not yet overdue.
                    e.CellStyle.ForeColor = CitasSst.SinNota(c) ? Tema.Rojo
                        : c["ESTADO"] == CitasSst.ASISTIO ? Tema.Verde
                        : c["ESTADO"] == CitasSst.PROGRAMADA ? Tema.Azul : Tema.Gris;
                }
            };
            g.SelectionChanged += delegate { Detalle(); };
            nueva.Click += delegate { Editar(null); };
            editar.Click += delegate { Editar(Sel()); };
            g.CellDoubleClick += delegate { Editar(Sel()); };
            pdf.Click += delegate {
                Registro c = Sel(); if (c == null) return;
                // Opens the file only when ARCHIVO is set and the file still exists on disk.
                if (c["ARCHIVO"] != "" && File.Exists(c["ARCHIVO"])) Ui.Abrir(c["ARCHIVO"]);
                else Tema.Error(this, "Esta cita no tiene documento adjunto.");
            };
            carpeta.Click += delegate {
                string carp = Path.Combine(Cfg.CarpetaDocs, "Accidentes", Txt.ArchivoSeguro(ev.Clave));
                // Created first so the folder can be opened even before any document is attached.
                Directory.CreateDirectory(carp);
                // A failure to start Explorer is ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + carp + "\""); } catch { }
            };
            // Historial writes the report and returns its path; any exception is shown as a
            // message rather than thrown.
            imprimir.Click += delegate { try { Ui.Abrir(Historial()); } catch (Exception x) { Tema.Error(this, x.Message); } };
            // The grid is filled once the window is shown, not in the constructor.
            Shown += delegate { Pintar(); };
        }

        Registro Sel() { return g.CurrentRow == null ? null : g.CurrentRow.Tag as Registro; }

        /// <summary>
        /// A failed sync is ignored and the grid is filled from the rows held locally.
        /// </summary>
        void Pintar()
        {
            try { Db.Sincronizar(CitasSst.TABLA); } catch { }
            g.Rows.Clear();
            foreach (Registro c in CitasSst.DeEvento(ev.Clave))
            {
                // Overdue appointments show "FALTA NOTA" in place of their status; line breaks in
                // the note are flattened so each row keeps one line.
                int i = g.Rows.Add(Seg.F(c.Fecha("FECHA_CITA")), c["HORA"], c["INSTITUCION"], c["ESPECIALIDAD"],
                    c["TIPO"], CitasSst.SinNota(c) ? "FALTA NOTA" : c["ESTADO"],
                    c["NOTA"].Replace("\r", " ").Replace("\n", " "),
                    c.Num("DIAS_REPOSO") > 0 ? c.Num("DIAS_REPOSO").ToString("0") + " d" : "",
                    Seg.F(c.Fecha("PROXIMA_CITA")));
                g.Rows[i].Tag = c;
            }
            // The title shows the earliest upcoming PROGRAMADA or REPROGRAMADA appointment, or
            // nothing after the key when there is none.
            Registro prox = CitasSst.Proxima(ev.Clave);
            Text = "CALNEVEX - Citas IESS y externas · " + ev.Clave
                + (prox != null ? " · próxima: " + Seg.F(prox.Fecha("FECHA_CITA")) + " " + prox["ESPECIALIDAD"] : "");
            // Called explicitly so the detail box matches the selection after the rows are
            // rebuilt.
            Detalle();
        }

        void Detalle()
        {
            Registro c = Sel();
            // With no selection, the help text appears only when the grid is empty; otherwise the
            // box is cleared.
            if (c == null) { tDet.Text = g.Rows.Count == 0 ? "Sin citas registradas. Use «+ Nueva cita» para registrar la fecha que le dio el IESS." : ""; return; }
            // Optional parts (place, doctor, reason, instructions, leave, next appointment) are
            // appended only when filled, and bare \n is turned into \r\n for the multiline box.
            tDet.Text = Seg.F(c.Fecha("FECHA_CITA")) + " " + c["HORA"] + " · " + c["INSTITUCION"]
                + (c["LUGAR"] != "" ? " (" + c["LUGAR"] + ")" : "") + " · " + c["ESPECIALIDAD"] + " · " + c["TIPO"] + " · " + c["ESTADO"]
                + (c["MEDICO"] != "" ? "\r\nMédico que atendió: " + c["MEDICO"] : "")
                + (c["MOTIVO"] != "" ? "\r\nMotivo: " + c["MOTIVO"] : "")
                + "\r\n\r\nLo que le dijeron:\r\n" + (c["NOTA"] != "" ? c["NOTA"].Replace("\n", "\r\n") : "(sin registrar)")
                + (c["INDICACIONES"] != "" ? "\r\n\r\nIndicaciones / restricciones:\r\n" + c["INDICACIONES"].Replace("\n", "\r\n") : "")
                + (c.Num("DIAS_REPOSO") > 0
                    ? "\r\n\r\nReposo dado: " + c.Num("DIAS_REPOSO").ToString("0") + " día(s)"
                        + (c["SEGUIMIENTO"] != "" ? " · registrado en el seguimiento " + c["SEGUIMIENTO"] : " · no registrado como seguimiento")
                    : "")
                + (Seg.HayFecha(c.Fecha("PROXIMA_CITA")) ? "\r\nPróxima cita indicada: " + Seg.F(c.Fecha("PROXIMA_CITA")) + " " + c["PROXIMA_HORA"] + " " + c["PROXIMA_ESPECIALIDAD"] : "")
                + "\r\n\r\nRegistró: " + Cat.NombreDe(c["REGISTRADO_POR"]) + " · " + c.Fecha("FECHA_REGISTRO").ToString("dd/MM/yyyy HH:mm");
        }

        void Editar(Registro c)
        {
            // Passing null opens the dialog for a new appointment; the grid repaints only when it
            // returns OK.
            using (FormCitaSst f = new FormCitaSst(ev, c))
                if (f.ShowDialog(this) == DialogResult.OK) Pintar();
        }

        string Historial()
        {
            DocFormato d = new DocFormato("INFORME_ACCIDENTE", "Historial de citas externas del accidentado", ev["Empresa"], Txt.Cedula(ev["Cédula"]));
            d.Seccion("Evento");
            d.Fila("Trabajador:", ev["Trabajador"], "Cédula:", Txt.Cedula(ev["Cédula"]));
            d.Fila("Evento:", ev.Clave + " · " + ev["Tipo de Evento"], "Fecha:", Seg.F(ev.Fecha("Fecha del evento")));
            d.Fila("Diagnóstico:", ev["Diagnóstico"], null, null);
            d.Fila("Reporte al IESS:", ev["Reportado Autoridad"], "Estado:", ev["Estado del Evento"]);
            // One section per appointment in DeEvento order, with optional lines omitted when
            // empty.
            foreach (Registro c in CitasSst.DeEvento(ev.Clave))
            {
                d.Espacio(4f);
                d.Seccion(Seg.F(c.Fecha("FECHA_CITA")) + " " + c["HORA"] + " · " + c["ESPECIALIDAD"] + " · " + c["ESTADO"]);
                d.Fila("Institución:", c["INSTITUCION"] + (c["LUGAR"] != "" ? " · " + c["LUGAR"] : ""), "Tipo:", c["TIPO"]);
                if (c["MEDICO"] != "") d.Fila("Médico:", c["MEDICO"], null, null);
                d.Parrafo("Lo que le dijeron: " + (c["NOTA"] != "" ? c["NOTA"] : "(sin registrar)"), 9.5f, false);
                if (c["INDICACIONES"] != "") d.Parrafo("Indicaciones: " + c["INDICACIONES"], 9.5f, false);
                if (c.Num("DIAS_REPOSO") > 0) d.Parrafo("Reposo dado: " + c.Num("DIAS_REPOSO").ToString("0") + " día(s)", 9.5f, true);
                if (Seg.HayFecha(c.Fecha("PROXIMA_CITA"))) d.Parrafo("Próxima cita: " + Seg.F(c.Fecha("PROXIMA_CITA")) + " " + c["PROXIMA_HORA"] + " " + c["PROXIMA_ESPECIALIDAD"], 9.5f, false);
            }
            // The signature comes from the current session user.
            d.FirmasPar(DocFormato.Medico(Sesion.Usuario), null, 40f);
            // The file name combines the cedula, the event key and a fixed suffix, so printing
            // again for the same event uses the same name.
            return d.Guardar(Docs.Ruta("Accidentes", Txt.Cedula(ev["Cédula"]) + "_" + ev.Clave + "_CitasExternas"));
        }
    }
}
