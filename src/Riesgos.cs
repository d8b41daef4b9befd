/*
 * Tracks whether work accidents were notified to the IESS within a configurable deadline.
 * `ReporteIess` reads the deadline settings, cached for five minutes, and computes the due date.
 * In business-day mode it skips weekends and the holidays from `Sst.Feriados`. It decides whether
 * an event needs a notice and whether it already has one, builds alert and status texts for the
 * events grid, and saves a row keyed by the event key. Saving can also update the event's
 * "Reportado Autoridad" column. `FormReporteIess` loads any existing row into a dialog, validates
 * the input, calls `Guardar` and exposes `Reportado` to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // ===== REPORTE AL IESS =============================================
    //
    // Todo accidente de trabajo debe avisarse al IESS dentro del plazo
    // (por defecto 10 días HÁBILES desde el accidente): fecha del aviso,
    // número de aviso/trámite y, luego, la calificación del IESS. El plazo
    // es parametrizable (IESS_PLAZO_AVISO_DIAS / IESS_PLAZO_HABILES en
    // ConfiguracionSistema). Base: C.D. 513 IESS.
    //
    public static class ReporteIess
    {
        /// <summary>Lee el plazo de aviso de ConfiguracionSistema (se relee
        /// cada 5 minutos).</summary>
        static int plazo = -1; static bool habiles = true; static DateTime plazoHora;
        /// <summary>
        /// Returns at once while the cached values are under five minutes old; the initial `plazo`
        /// of -1 forces the first read. The defaults are reset before reading, so a missing,
        /// non-numeric or non-positive setting falls back to 10. Only a normalized "NO" turns
        /// business days off.
        /// </summary>
        static void LeerPlazo()
        {
            if (plazo >= 0 && (DateTime.Now - plazoHora).TotalMinutes < 5) return;
            plazo = 10; habiles = true;
            int p;
            try
            {
                if (int.TryParse(Db.LeerConfig("IESS_PLAZO_AVISO_DIAS"), out p) && p > 0) plazo = p;
                habiles = Txt.Norm(Db.LeerConfig("IESS_PLAZO_HABILES")) != "NO";
            }
            catch { }
            // The timestamp is updated even when reading the settings threw, so the defaults are
            // kept for five minutes before the next try.
            plazoHora = DateTime.Now;
        }
        public static int PlazoDias { get { LeerPlazo(); return plazo; } }
        public static bool PlazoHabiles { get { LeerPlazo(); return habiles; } }
        public static string TextoPlazo { get { return PlazoDias + (PlazoHabiles ? " días hábiles" : " días") + " desde el accidente"; } }

        /// <summary>
        /// The leading empty entry lets the combo show no qualification.
        /// </summary>
        public static readonly string[] Calificaciones = { "", "EN TRÁMITE", "CALIFICADO COMO LABORAL", "NO CALIFICADO", NO_APLICA };

        public static Tabla T { get { return Db.T(TABLA); } }

        static string F(DateTime d) { return Seg.F(d); }

        public static Registro De(string idEvento)
        {
            Registro r;
            // A null key returns null without a lookup.
            return idEvento != null && T.Filas.TryGetValue(idEvento, out r) ? r : null;
        }

        static bool Laborable(DateTime d, HashSet<DateTime> fer)
        {
            return d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday && !fer.Contains(d.Date);
        }

        /// <summary>Fecha límite del aviso: el accidente + plazo (hábiles por defecto).</summary>
        public static DateTime Vence(DateTime fechaEvento)
        {
            // In calendar mode the days are simply added. In business mode counting starts the day
            // after the accident and counts only working days. Example: an accident on a Friday
            // with 10 business days and no holidays is due on the Friday two weeks later, 14
            // calendar days on. Since the deadline is at least 1, the business-mode result always
            // falls on a working day.
            if (!PlazoHabiles) return fechaEvento.Date.AddDays(PlazoDias);
            HashSet<DateTime> fer = Sst.Feriados();
            DateTime d = fechaEvento.Date; int n = 0;
            while (n < PlazoDias) { d = d.AddDays(1); if (Laborable(d, fer)) n++; }
            return d;
        }

        static int Quedan(DateTime hoy, DateTime vence)
        {
            // Counts working days after today up to and including the due date; today itself never
            // counts, so on the due date the result is 0. Example: today Wednesday, due Friday, no
            // holidays gives 2.
            if (!PlazoHabiles) return (vence.Date - hoy.Date).Days;
            HashSet<DateTime> fer = Sst.Feriados();
            int n = 0;
            for (DateTime d = hoy.Date.AddDays(1); d <= vence.Date; d = d.AddDays(1))
                if (Laborable(d, fer)) n++;
            return n;
        }

        /// <summary>Requiere aviso el evento cuyo tipo empieza con “ACCIDENTE”,
        /// salvo que el evento o su calificación estén como “No aplica”.</summary>
        public static bool RequiereAviso(Registro ev)
        {
            // Only event types whose normalized text starts with "ACCIDENTE" qualify. "No aplica",
            // set either on the event column or as the IESS qualification, excludes the event.
            if (!Txt.Norm(ev["Tipo de Evento"]).StartsWith("ACCIDENTE")) return false;
            Registro r = De(ev.Clave);
            return Txt.Norm(ev["Reportado Autoridad"]) != NO_APLICA && (r == null || Txt.Norm(r["CALIFICACION"]) != NO_APLICA);
        }

        /// <summary>¿Está reportado el evento? Columna del evento + fila del IESS.</summary>
        public static bool Reportado(Registro ev)
        {
            Registro r = De(ev.Clave);
            // A "SI" in the event column, an IESS row with a notice date, or a notice number
            // counts as reported; a qualification alone does not.
            return Txt.Norm(ev["Reportado Autoridad"]) == "SI" || (r != null && (Seg.HayFecha(r.Fecha("FECHA_AVISO")) || r["NUMERO_AVISO"].Trim() != ""));
        }

        public class Alerta
        {
            public DateTime Vence;
            public int Dias;            // vencido: días desde el vencimiento; si no, días que quedan
            public bool Vencido;
            public string Texto;
        }

        /// <summary>Evento sujeto al reporte, sin aviso al IESS y ya con el
        /// accidente; null si no corresponde reportarlo. Vencido si hoy es
        /// posterior a la fecha límite.</summary>
        public static Alerta Pendiente(Registro ev, DateTime hoy)
        {
            // Returns no alert for events without the required date, as well as for events that
            // need no notice or are already reported.
            if (!RequiereAviso(ev) || Reportado(ev) || !Seg.HayFecha(ev.Fecha("Fecha del evento"))) return null;
            Alerta a = new Alerta { Vence = Vence(ev.Fecha("Fecha del evento")) };
            // Today being the due date is not overdue; only later days are.
            a.Vencido = hoy.Date > a.Vence;
            // Overdue days are calendar days even in business-day mode. Example: due Monday and
            // checked on Wednesday gives "vencido hace 2 días".
            if (a.Vencido) { a.Dias = (hoy.Date - a.Vence).Days; a.Texto = "Reportar al IESS: vencido hace " + a.Dias + (a.Dias == 1 ? " día" : " días") + " (venció el " + F(a.Vence) + ")"; }
            else { a.Dias = Quedan(hoy, a.Vence); string u = PlazoHabiles ? (a.Dias == 1 ? " día hábil" : " días hábiles") : (a.Dias == 1 ? " día" : " días"); a.Texto = a.Dias == 0 ? "Reportar al IESS: vence HOY" : "Reportar al IESS: quedan " + a.Dias + u + " (hasta el " + F(a.Vence) + ")"; }
            return a;
        }

        /// <summary>Texto del aviso al IESS para la grilla de Eventos.</summary>
        public static string Estado(Registro ev, DateTime hoy)
        {
            // A pending alert takes precedence over any stored IESS data.
            Alerta p = Pendiente(ev, hoy);
            if (p != null) return p.Texto;
            Registro r = De(ev.Clave);
            List<string> partes = new List<string>();
            if (r != null)
            {
                if (r["NUMERO_AVISO"].Trim() != "" || Seg.HayFecha(r.Fecha("FECHA_AVISO"))) partes.Add("Aviso" + (r["NUMERO_AVISO"].Trim() != "" ? " N.º " + r["NUMERO_AVISO"].Trim() : "") + (Seg.HayFecha(r.Fecha("FECHA_AVISO")) ? " del " + F(r.Fecha("FECHA_AVISO")) : ""));
                if (r["CALIFICACION"] != "") partes.Add(r["CALIFICACION"].ToLowerInvariant() + (Seg.HayFecha(r.Fecha("FECHA_CALIFICACION")) ? " el " + F(r.Fecha("FECHA_CALIFICACION")) : ""));
            }
            if (partes.Count == 0)
            {
                // With no IESS notice or qualification stored, the text falls back to the event's
                // own column. A blank or "-" reads as unregistered for accidents and as empty for
                // other types.
                string normal = ev["Reportado Autoridad"].Trim();
                if (normal == "" || normal == "-")
                    return Txt.Norm(ev["Tipo de Evento"]).StartsWith("ACCIDENTE") ? "Reporte IESS sin registrar" : "";
                string n = Txt.Norm(normal);
                // Known values map to fixed phrases; any other value is returned as typed,
                // trimmed.
                return n == "SI" ? "Reportado (sin número de aviso)" : n == NO_APLICA ? "No aplica" : n == "NO" ? "No reportado" : n == "PENDIENTE" ? "Reporte pendiente" : normal;
            }
            return string.Join(", ", partes.ToArray());
        }

        /// <summary>Guarda el reporte IESS y actualiza la columna
        /// “Reportado Autoridad” del evento.</summary>
        public static void Guardar(Registro ev, DateTime fechaAviso, string numero, string calificacion, DateTime fechaCalif, string obs)
        {
            // Syncs both tables first, so `De` and `Sst.TE` read current rows before the copy is
            // made.
            Db.Sincronizar(TABLA, "Eventos");
            Registro anterior = De(ev.Clave);
            // Edits a copy of the existing row, or a new row under the event key, and then saves
            // it.
            Registro r = anterior != null ? anterior.Copia() : T.Nuevo(ev.Clave);
            // Dates without a value are stored as null instead of a placeholder date.
            r.Set("FECHA_AVISO", Seg.HayFecha(fechaAviso) ? (object)fechaAviso.Date : null);
            r.Set("NUMERO_AVISO", (numero ?? "").Trim());
            r.Set("CALIFICACION", calificacion ?? "");
            r.Set("FECHA_CALIFICACION", Seg.HayFecha(fechaCalif) ? (object)fechaCalif.Date : null);
            r.Set("OBSERVACION", (obs ?? "").Trim());
            r.Set("USUARIO", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
            r.Set("FECHA_REGISTRO", DateTime.Now);
            Db.Guardar(r, false);

            Registro e;
            // A notice date or number marks the event "SI" unless it already is. Only when neither
            // is given does a "NO APLICA" qualification set the column to "NO APLICA". No other
            // value is written, so later clearing the notice does not undo an earlier "SI".
            if ((Seg.HayFecha(fechaAviso) || (numero ?? "").Trim() != "") && Sst.TE.Filas.TryGetValue(ev.Clave, out e) && Txt.Norm(e["Reportado Autoridad"]) != "SI")
            {
                Registro c = e.Copia(); c.Set("Reportado Autoridad", "SI"); Db.Guardar(c, false);
            }
            else if (calificacion == NO_APLICA && Sst.TE.Filas.TryGetValue(ev.Clave, out e) && Txt.Norm(e["Reportado Autoridad"]) != NO_APLICA)
            {
                Registro c = e.Copia(); c.Set("Reportado Autoridad", NO_APLICA); Db.Guardar(c, false);
            }
        }

        /// <summary>Pendientes de reportar, de los últimos <paramref name="dias"/>
        /// días, más vencidos primero (para las alertas).</summary>
        public static List<KeyValuePair<Registro, Alerta>> PendientesRecientes(int dias)
        {
            DateTime hoy = DateTime.Today;
            List<KeyValuePair<Registro, Alerta>> lista = new List<KeyValuePair<Registro, Alerta>>();
            foreach (Registro e in Sst.TE.Filas.Values)
            {
                // Skips events dated before today minus `dias`; `Pendiente` drops events that have
                // no date.
                if (e.Fecha("Fecha del evento").Date < hoy.AddDays(-dias)) continue;
                Alerta p = Pendiente(e, hoy);
                if (p != null) lista.Add(new KeyValuePair<Registro, Alerta>(e, p));
            }
            // Sorting by due date puts overdue events first and the nearest deadlines next.
            return lista.OrderBy(x => x.Value.Vence).ToList();
        }
        public const string TABLA = "EventoIess";
        public const string EN_TRAMITE = "EN TRÁMITE", CALIFICADO = "CALIFICADO COMO LABORAL", NO_CALIFICADO = "NO CALIFICADO", NO_APLICA = "NO APLICA";
    }

    /// <summary>Diálogo para registrar el reporte de un evento médico al IESS.</summary>
    public class FormReporteIess : Form
    {
        readonly Registro ev;
        DateTimePicker dAviso, dCalif;
        TextBox tNum, tObs;
        ComboBox cCal;
        public bool Reportado { get; private set; }

        public FormReporteIess(Registro evento)
        {
            ev = evento;
            Tema.Form(this, "Reporte al IESS - " + ev.Clave, 620, 400);

            Label cab = Tema.Lbl(this, ev.Clave + "  ·  " + ev["Trabajador"] + "  ·  " + ev["Tipo de Evento"] + " del " + Seg.F(ev.Fecha("Fecha del evento")), 16, 12, 580, true);
            cab.Height = 22;
            Label plazo = Tema.Lbl(this, ReporteIess.RequiereAviso(ev)
                    ? "Plazo del aviso (C.D. 513): " + ReporteIess.TextoPlazo + " → hasta el " + Seg.F(ReporteIess.Vence(ev.Fecha("Fecha del evento"))) + "."
                    : "Este tipo de evento no genera alerta de plazo.", 16, 38, 580);
            plazo.ForeColor = Tema.Gris;

            Tema.Lbl(this, "Fecha del aviso al IESS:", 16, 76, 170);
            // The checkbox stands for "has a date": unchecked values are passed as
            // `DateTime.MinValue` on save, which `Guardar` stores as null.
            dAviso = new DateTimePicker { Left = 190, Top = 74, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            Controls.Add(dAviso);

            Tema.Lbl(this, "N.º de aviso / trámite:", 16, 112, 170);
            tNum = Tema.Txt(this, 190, 110, 220);

            Tema.Lbl(this, "Calificación del IESS:", 16, 148, 170);
            cCal = Tema.Combo(this, 190, 146, 260, ReporteIess.Calificaciones, true);

            Tema.Lbl(this, "Fecha de calificación:", 16, 184, 170);
            dCalif = new DateTimePicker { Left = 190, Top = 182, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            Controls.Add(dCalif);

            Tema.Lbl(this, "Observación:", 16, 220, 170);
            tObs = Tema.Txt(this, 190, 218, 400, true, 70);

            Button guardar = Tema.Btn(this, "Guardar", 470, 312, 120, Tema.Verde), cancelar = Tema.Btn(this, "Cancelar", 340, 312, 120);
            cancelar.Click += (s, e) => Close();
            guardar.Click += (s, e) => Guardar();

            // Prefills the controls from the stored IESS row; dates are loaded only when present,
            // so their boxes stay unchecked otherwise.
            Registro r = ReporteIess.De(ev.Clave);
            if (r != null)
            {
                if (Seg.HayFecha(r.Fecha("FECHA_AVISO"))) { dAviso.Value = r.Fecha("FECHA_AVISO"); dAviso.Checked = true; }
                tNum.Text = r["NUMERO_AVISO"];
                Ui.Seleccionar(cCal, r["CALIFICACION"]);
                tObs.Text = r["OBSERVACION"];
                if (Seg.HayFecha(r.Fecha("FECHA_CALIFICACION"))) { dCalif.Value = r.Fecha("FECHA_CALIFICACION"); dCalif.Checked = true; }
            }
        }

        void Guardar()
        {
            string cal = Convert.ToString(cCal.SelectedItem ?? "");
            // A qualification date requires a final result: an empty or "EN TRÁMITE" choice is
            // rejected, while the other entries, including "NO APLICA", are accepted.
            if (dCalif.Checked && (cal == "" || cal == ReporteIess.EN_TRAMITE)) { Tema.Error(this, "Con fecha de calificación, elija el resultado (calificado como laboral o no calificado)."); return; }
            // Compares only the date parts, so a notice on the day of the event is allowed.
            if (dAviso.Checked && dAviso.Value.Date < ev.Fecha("Fecha del evento").Date) { Tema.Error(this, "La fecha del aviso no puede ser anterior al evento."); return; }
            try
            {
                ReporteIess.Guardar(ev, dAviso.Checked ? dAviso.Value : DateTime.MinValue, tNum.Text, cal, dCalif.Checked ? dCalif.Value : DateTime.MinValue, tObs.Text);
                // Matches the row condition in `ReporteIess.Reportado`: a checked notice date or a
                // non-blank number.
                Reportado = dAviso.Checked || tNum.Text.Trim() != "";
                // OK is set and the form closed only after a successful save; on an exception the
                // dialog stays open for correction.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }

}
