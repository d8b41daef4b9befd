/*
 * Shows a worker's rest periods from clinical consultations and external certificates, and lets
 * the user link one to this event or remove that link. Pintar syncs the source tables, rebuilds
 * the grid from ReposoEvento.DelTrabajador and stores each Reposo in its row's Tag, which Sel
 * reads back. Linking first works out which of the rest days the event does not already count,
 * asks whether to add them, then calls ReposoEvento.Enlazar. Unlinking calls ReposoEvento.Quitar
 * with restar set, so the days it had added are also removed. Both actions repaint afterwards, and
 * the first paint happens on Shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormReposoEvento : Form
    {
        /// <summary>
        /// Event as passed in; the link handler prefers the freshly synced copy from Sst.TE when
        /// that copy exists.
        /// </summary>
        readonly Registro ev;
        DataGridView g;
        System.Collections.Generic.List<ReposoEvento.Reposo> lista;

        public FormReposoEvento(Registro evento)
        {
            ev = evento;
            Ui.Ventana(this, "Descansos médicos del evento " + ev.Clave, 1180, 600);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4) };
            Button enlazar = Tema.Btn(this, "Enlazar al evento", 0, 0, 160, Tema.Verde, 32);
            Button quitar = Tema.Btn(this, "Quitar enlace", 0, 0, 130, null, 32);
            Label ayuda = new Label
            {
                AutoSize = false, Width = 760, Height = 40, ForeColor = Tema.Gris, Margin = new Padding(10, 6, 2, 2),
                Text = "Reposos de las consultas y certificados externos del trabajador. Al enlazar, si esos días no están ya en el evento, se suman como seguimiento (días perdidos, IG, accidentabilidad)."
            };
            bar.Controls.AddRange(new Control[] { enlazar, quitar, ayuda });
            enlazar.Margin = quitar.Margin = new Padding(3, 4, 3, 4);

            // Column 5 ("Enlazado a") holds the key of the linked event, and the CellFormatting
            // handler colours it.
            g = Ui.Grilla(new[] { "Origen|11", "Desde|8", "Hasta|8", "Días|5", "Detalle|44", "Enlazado a|10", "Días en el evento|10" }, false);
            Controls.Add(g);
            Controls.Add(bar);
            Controls.Add(Ui.Cabecera(this, ev["Trabajador"] + " · " + ev.Clave + " · " + ev["Tipo de Evento"] + " del " + Seg.F(ev.Fecha("Fecha del evento"))));

            g.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e)
            {
                // Only data cells in column 5 are styled: green when linked to this event, orange
                // when linked to another event, grey when unlinked.
                if (e.RowIndex < 0 || e.ColumnIndex != 5) return;
                string enlazado = Convert.ToString(e.Value);
                e.CellStyle.Font = Tema.Negrita;
                e.CellStyle.ForeColor = enlazado == ev.Clave ? Tema.Verde : (enlazado != "" ? Color.FromArgb(180, 95, 0) : Tema.Gris);
            };
            enlazar.Click += delegate
            {
                ReposoEvento.Reposo r = Sel(); if (r == null) return;
                if (r.Evento == ev.Clave) { Tema.Info(this, "Ya está enlazado a este evento."); return; }

                // Preguntar solo por lo que falta EN ESTE EVENTO: los días que
                // ya están contados no se vuelven a contar.
                Db.Sincronizar("Eventos", "EventoSeguimientos");
                // If the key is not found after syncing, the event passed to the form is used
                // instead.
                Registro evt; if (!Sst.TE.Filas.TryGetValue(ev.Clave, out evt)) evt = ev;
                var nuevos = ReposoEvento.DiasNoContados(evt, r.Inicio, r.Fin);
                bool yaEsta = Seg.HayFecha(r.Inicio) && nuevos.Count == 0;
                // Partial when only some days are missing. For example, a rest from the 1st to the
                // 5th with 3 uncounted days gives 3 < 5, so the question offers to add just those
                // 3.
                bool parcial = !yaEsta && Seg.HayFecha(r.Inicio) && nuevos.Count < (r.Fin.Date - r.Inicio.Date).Days + 1;
                // No question is asked when every day is already counted or the rest has zero
                // days. In that case contar is false and Enlazar only records the link.
                bool contar = !yaEsta && r.Dias > 0 && Tema.Pregunta(this, "Reposo del " + Seg.F(r.Inicio) + " al " + Seg.F(r.Fin) + " (" + r.Dias.ToString("0") + " días)."
                    + "\n\n" + (parcial ? nuevos.Count + " de esos días NO están todavía en el evento (el resto ya estaba). ¿Sumar esos " + nuevos.Count + " días" : "Esos días NO están todavía en el evento. ¿Sumarlos")
                    + " al evento como seguimiento (cuentan en días perdidos e IG)?\n\nSí = sumar · No = solo enlazar");
                // Enlazar throws when the rest is already linked to another event. The message is
                // shown, and the grid is still repainted.
                try { Tema.Info(this, ReposoEvento.Enlazar(r, evt, contar)); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
                Pintar();
            };
            quitar.Click += delegate
            {
                // Rows that are not linked to any event are ignored.
                ReposoEvento.Reposo r = Sel(); if (r == null || r.Evento == "") return;
                if (!Tema.Pregunta(this, "¿Quitar el enlace de este reposo con el evento " + r.Evento + "?" + (r.Seguimiento != "" ? "\n\nLos " + r.Dias.ToString("0") + " día(s) que se sumaron al enlazarlo (seguimiento " + r.Seguimiento + ") también se quitan del evento." : ""))) return;
                try { ReposoEvento.Quitar(r.Clave, true, "desenlazado"); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
                Pintar();
            };
            Shown += delegate { Pintar(); };
        }

        ReposoEvento.Reposo Sel()
        {
            return g.CurrentRow == null ? null : g.CurrentRow.Tag as ReposoEvento.Reposo;
        }

        void Pintar()
        {
            // Sync failures are swallowed, so the list is built from whatever data is already
            // loaded.
            try { Db.Sincronizar("Historial", "CertificadosExternos", "ReposoEvento"); } catch { }
            lista = ReposoEvento.DelTrabajador(ev["Cédula"]);
            g.Rows.Clear();
            foreach (ReposoEvento.Reposo r in lista)
            {
                // The last column shows "sumados (key)" when a follow-up was created, "ya estaban"
                // when the link was counted without one, and "no sumados" otherwise.
                int i = g.Rows.Add(r.Tipo == ReposoEvento.CONSULTA ? "Consulta" : "Cert. externo", Seg.F(r.Inicio), Seg.F(r.Fin),
                    r.Dias.ToString("0"), r.Detalle, r.Evento, r.Evento == "" ? "" : (r.Contado ? (r.Seguimiento != "" ? "sumados (" + r.Seguimiento + ")" : "ya estaban") : "no sumados"));
                g.Rows[i].Tag = r;
                // Rows whose start date is more than 120 days from the event date, before or after
                // it, are greyed out.
                if (Seg.HayFecha(r.Inicio) && Math.Abs((r.Inicio - ev.Fecha("Fecha del evento")).TotalDays) > 120) g.Rows[i].DefaultCellStyle.ForeColor = Tema.Gris;
            }
            if (lista.Count == 0) Tema.Info(this, "El trabajador no tiene reposos registrados en consultas ni certificados externos.");
        }
    }
}
