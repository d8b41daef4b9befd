using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // ---------------------------------------------------------------- Calendario
    /// <summary>
    /// Calendario de días no laborables de Ecuador: feriados nacionales,
    /// jornadas de descanso decretadas (puentes) y feriados locales.
    /// </summary>
    public static class Feriados
    {
        /// <summary>
        /// Each catalogue row holds a date, then AGREGAR or QUITAR, then a description. The date
        /// may be dd/MM/yyyy, yyyy-MM-dd or d/M/yyyy.
        /// </summary>
        public const string AJUSTES = "FERIADOS_AJUSTES"; // fecha;QUITAR/AGREGAR;descripción

        /// <summary>
        /// Dates use the yyyy-MM-dd form that FechaDe accepts. DelAnio uses a row only when its
        /// year matches the year being built.
        /// </summary>
        static readonly string[][] Decretados = {
            new[] {"2026-01-02", "Puente de Año Nuevo (Decreto Ejecutivo 249)"},
            new[] {"2026-04-30", "Jornada de descanso por el Día del Trabajo (Decreto Ejecutivo 354)"},
            new[] {"2026-11-20", "Jornada de descanso (Decreto Ejecutivo 507)"},
        };

        static HashSet<DateTime> cache;
        static DateTime cacheHora = DateTime.MinValue;

        /// <summary>Domingo de Pascua (algoritmo gregoriano).</summary>
        public static DateTime Pascua(int y)
        {
            // Integer-only computation of the Gregorian Easter date. For 2024: a=10, b=20, h=4,
            // k=5, l=0, so (4+5+114)=123, giving month 123/31=3 and day 123%31+1=31, that is 31
            // March 2024.
            int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4, f = (b + 8) / 25;
            int g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30, i = c / 4, j = c % 4;
            int k = (32 + 2 * e + 2 * i - h - j) % 7, l = (a + 11 * h + 22 * k) / 451;
            int mes = (h + k - 7 * l + 114) / 31, dia = ((h + k - 7 * l + 114) % 31) + 1;
            return new DateTime(y, mes, dia);
        }

        /// <summary>Fecha a la que se traslada un feriado fijo según el día de la semana en que cae.</summary>
        public static DateTime Trasladar(DateTime f)
        {
            // Tuesday moves back to Monday. Wednesday and Thursday move forward to Friday.
            // Saturday moves back to Friday and Sunday forward to Monday. Monday and Friday stay
            // put. For example, Sunday 24 May 2026 becomes Monday 25 May.
            switch (f.DayOfWeek)
            {
                case DayOfWeek.Tuesday: return f.AddDays(-1);
                case DayOfWeek.Wednesday: return f.AddDays(2);
                case DayOfWeek.Thursday: return f.AddDays(1);
                case DayOfWeek.Saturday: return f.AddDays(-1);
                case DayOfWeek.Sunday: return f.AddDays(1);
                default: return f;
            }
        }

        /// <summary>Feriado local del cantón (config FERIADO_LOCAL = «dd/mm|nombre») como {fecha, nombre}; {«», «ninguno»} si no hay.</summary>
        public static string[] Local()
        {
            // Any exception while reading the config is treated as no local holiday.
            string v = ""; try { v = Db.LeerConfig("FERIADO_LOCAL"); } catch { }
            if (v == "") return new[] { "", "ninguno" };
            string[] partes = v.Split('|');
            // A value without a pipe keeps the whole text as the date and uses a default name.
            return new[] { partes[0].Trim(), partes.Length > 1 ? partes[1].Trim() : "Feriado local" };
        }

        /// <summary>
        /// Used to write the original date's weekday and month names in Spanish.
        /// </summary>
        static readonly CultureInfo Es = new CultureInfo("es-EC");

        /// <summary>Un día no laborable; «Fecha» es la del calendario (ya trasladada si corresponde).</summary>
        public class Dia
        {
            public DateTime Fecha;            // fecha efectiva
            public string Nombre = "";
            /// <summary>
            /// QUITADO is never set by DelAnio. Only the form builds such rows, from QUITAR
            /// adjustments, so they can be restored.
            /// </summary>
            public string Origen = "";        // LEY | DECRETO | LOCAL | AGREGADO | QUITADO
            public string Original = "";      // si se trasladó: la fecha original
        }

        // Si el feriado se traslada, la fecha original queda registrada.
        static void Fijo(List<Dia> l, int y, int mes, int dia, string nombre, bool trasladable, string origen = "LEY")
        {
            DateTime f = new DateTime(y, mes, dia);
            // Original stays empty unless the date actually moved. For example, Friday 1 May 2026
            // is unchanged, so no original is shown.
            DateTime eff = trasladable ? Trasladar(f) : f;
            l.Add(new Dia { Fecha = eff, Nombre = nombre, Origen = origen,
                            Original = eff != f ? f.ToString("dddd d 'de' MMMM", Es) : "" });
        }

        /// <summary>Feriados de ley de un año, con sus traslados por fin de semana.</summary>
        public static List<Dia> DeLey(int y)
        {
            var l = new List<Dia>();

            Fijo(l, y, 1, 1, "Año Nuevo", false);

            // Carnival Monday and Tuesday fall 48 and 47 days before Easter, and Good Friday 2
            // days before. These dates are never moved.
            DateTime p = Pascua(y);                                          // móviles, no se trasladan
            l.Add(new Dia { Fecha = p.AddDays(-48), Nombre = "Carnaval", Origen = "LEY" });
            l.Add(new Dia { Fecha = p.AddDays(-47), Nombre = "Carnaval", Origen = "LEY" });
            l.Add(new Dia { Fecha = p.AddDays(-2), Nombre = "Viernes Santo", Origen = "LEY" });

            Fijo(l, y, 5, 1, "Día del Trabajo", true);
            Fijo(l, y, 5, 24, "Batalla de Pichincha", true);
            Fijo(l, y, 8, 10, "Primer Grito de Independencia", true);
            Fijo(l, y, 10, 9, "Independencia de Guayaquil", true);

            DateTime d2 = new DateTime(y, 11, 2);                            // Día de los Difuntos
            DateTime dif, ind;
            // All Souls' Day (2 Nov) and Cuenca's independence (3 Nov) are moved as a pair.
            // Tuesday gives Monday and Tuesday. Wednesday gives Thursday and Friday. Friday gives
            // Thursday and Friday. Saturday gives Friday and Monday. Sunday gives Monday and
            // Tuesday. Monday and Thursday keep 2 and 3 Nov.
            switch (d2.DayOfWeek)
            {
                case DayOfWeek.Tuesday:  dif = d2.AddDays(-1); ind = d2; break;
                case DayOfWeek.Wednesday:dif = d2.AddDays(1);  ind = d2.AddDays(2); break;
                case DayOfWeek.Friday:   dif = d2.AddDays(-1); ind = d2; break;
                case DayOfWeek.Saturday: dif = d2.AddDays(-1); ind = d2.AddDays(2); break;
                case DayOfWeek.Sunday:   dif = d2.AddDays(1);  ind = d2.AddDays(2); break;
                default:                 dif = d2;             ind = d2.AddDays(1); break;
            }
            l.Add(new Dia { Fecha = dif, Nombre = "Día de los Difuntos", Origen = "LEY",
                            Original = dif != d2 ? d2.ToString("dddd d 'de' MMMM", Es) : "" });
            // Cuenca's original is compared against 3 Nov, not 2 Nov. For example, a Friday 2 Nov
            // puts Cuenca on the 2nd, so the original shown is Saturday 3 Nov.
            l.Add(new Dia { Fecha = ind, Nombre = "Independencia de Cuenca", Origen = "LEY",
                            Original = ind != d2.AddDays(1) ? d2.AddDays(1).ToString("dddd d 'de' MMMM", Es) : "" });

            Fijo(l, y, 12, 25, "Navidad", false);

            // Local
            var lo = Local(); var p0 = lo[0].Split('/');
            int ld, lm;
            // Accepts only day/month with a valid month and a day that exists in that year. So
            // 29/02 is added only in leap years, and an empty config gives one part and is
            // skipped.
            if (p0.Length == 2 && int.TryParse(p0[0], out ld) && int.TryParse(p0[1], out lm)
                && lm >= 1 && lm <= 12 && ld >= 1 && ld <= DateTime.DaysInMonth(y, lm))
                Fijo(l, y, lm, ld, lo[1], true, "LOCAL");
            return l;
        }

        public static List<string[]> Ajustes()
        {
            // A failed read gives an empty list, so the calendar falls back to law and decree
            // dates.
            try { return Db.LeerCatalogo(AJUSTES); } catch { return new List<string[]>(); }
        }

        static DateTime FechaDe(string s)
        {
            DateTime d;
            // Unparseable or null input yields DateTime.MinValue, whose year 1 never matches a
            // requested year. Such rows are ignored.
            return DateTime.TryParseExact((s ?? "").Trim(), new[] { "dd/MM/yyyy", "yyyy-MM-dd", "d/M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d.Date : DateTime.MinValue;
        }

        /// <summary>Feriados de un año: ley + decretos + ajustes (agregados y quitados).</summary>
        public static List<Dia> DelAnio(int y)
        {
            // Order matters. Law dates go first, then decrees, then AGREGAR rows, because on a
            // shared date the dedup below keeps the first entry added.
            var l = DeLey(y);
            foreach (var d in Decretados)
            {
                DateTime f = FechaDe(d[0]);
                if (f.Year == y) l.Add(new Dia { Fecha = f, Nombre = d[1], Origen = "DECRETO" });
            }
            var aj = Ajustes();
            foreach (var r in aj)
            {
                DateTime f = FechaDe(Cat.G(r, 0));
                if (f.Year == y && Cat.G(r, 1).ToUpperInvariant() == "AGREGAR")
                    l.Add(new Dia { Fecha = f, Nombre = Cat.G(r, 2), Origen = "AGREGADO" });
            }
            // A QUITAR date removes every entry on that date, whether law, decree or added. Its
            // own year is not checked, but it only matches dates of the year being built.
            var quitar = new HashSet<DateTime>(aj.Where(r => Cat.G(r, 1).ToUpperInvariant() == "QUITAR").Select(r => FechaDe(Cat.G(r, 0))));
            // GroupBy keeps groups in first-seen order, so First() keeps the earliest-added entry
            // for a duplicated date. The result is then sorted by date.
            return l.Where(x => !quitar.Contains(x.Fecha))
                    .GroupBy(x => x.Fecha).Select(g => g.First())
                    .OrderBy(x => x.Fecha).ToList();
        }

        /// <summary>Conjunto de fechas no laborables (con caché de 5 minutos).</summary>
        public static HashSet<DateTime> Todos()
        {
            // The set is reused for under five minutes after it was built, unless Refrescar
            // cleared it.
            if (cache != null && (DateTime.Now - cacheHora).TotalMinutes < 5) return cache;
            var s = new HashSet<DateTime>();
            // Covers 2015 through two years after the current one. Dates outside that range are
            // never in the set.
            for (int y = 2015; y <= DateTime.Today.Year + 2; y++)
                foreach (Dia d in DelAnio(y)) s.Add(d.Fecha);
            cache = s; cacheHora = DateTime.Now;
            return s;
        }

        public static void Refrescar() { cache = null; }

        /// <summary>Guarda (o quita, cuando accion == "") un ajuste de una fecha concreta.</summary>
        public static void GuardarAjuste(DateTime f, string accion, string descripcion)
        {
            // Drops every existing adjustment for that date first, so saving through here leaves
            // at most one row per date. An empty accion therefore restores the calendar's default
            // for that day.
            var aj = Ajustes().Where(r => FechaDe(Cat.G(r, 0)) != f.Date).ToList();
            // Written as dd/MM/yyyy, the only format Pintar parses when listing removed days.
            if (accion != "") aj.Add(new[] { f.ToString("dd/MM/yyyy"), accion, descripcion ?? "" });
            using (var cn = Db.Abrir()) Db.GuardarCatalogo(cn, AJUSTES, aj);
            Refrescar();
        }
    }

    // --------------------------------------------------------------- Formulario
    public class FormFeriados : Form
    {
        ComboBox cAnio;
        DataGridView g;
        Label lLoc;

        /// <summary>
        /// False when no user is logged in. The add, remove and local-holiday handlers check it,
        /// but recalculation does not.
        /// </summary>
        bool Admin { get { return Sesion.Usuario != null && Usuarios.EsAdmin(Sesion.Usuario); } }

        public FormFeriados()
        {
            Ui.Ventana(this, "Feriados (días no laborables)", 980, 640);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4) };
            cAnio = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Margin = new Padding(2, 7, 8, 2) };
            // Offers two years back and four ahead. Setting SelectedItem here runs before the
            // change handler is attached, so the first fill happens on Shown.
            for (int y = DateTime.Today.Year - 2; y <= DateTime.Today.Year + 4; y++) cAnio.Items.Add(y.ToString());
            cAnio.SelectedItem = DateTime.Today.Year.ToString();
            var bAgregar = Tema.Btn(this, "+ Agregar día (decreto / puente)", 0, 0, 230, Tema.Verde);
            var bQuitar = Tema.Btn(this, "Quitar / restaurar el seleccionado", 0, 0, 240);
            var bLocal = Tema.Btn(this, "Feriado local...", 0, 0, 130);
            var bRecalc = Tema.Btn(this, "Recalcular días hábiles de los eventos", 0, 0, 260, Tema.Azul);
            top.Controls.AddRange(new Control[] { new Label { Text = "Año:", AutoSize = true, Margin = new Padding(6, 10, 2, 2) }, cAnio, bAgregar, bQuitar, bLocal, bRecalc });
            foreach (Button b in new[] { bAgregar, bQuitar, bLocal, bRecalc }) b.Margin = new Padding(3, 4, 3, 4);

            g = Ui.Grilla(new[] { "Fecha|14", "Día|12", "Feriado|40", "Origen|12", "Fecha original (si se trasladó)|22" }, false);
            lLoc = Ui.Estado();

            Controls.Add(g);
            Controls.Add(lLoc);
            Controls.Add(top);
            Controls.Add(Ui.Cabecera(this, "Feriados de Ecuador: se calculan solos cada año según la ley y sus traslados"));

            g.CellFormatting += (s, e) =>
            {
                // Column 3 is Origen. Header cells (row -1) and other columns are left alone.
                if (e.RowIndex < 0 || e.ColumnIndex != 3) return;
                string o = Convert.ToString(e.Value);
                e.CellStyle.ForeColor = o == "QUITADO" ? Tema.Gris : o == "LEY" ? Tema.Azul : Color.FromArgb(0, 128, 128);
                e.CellStyle.Font = Tema.Negrita;
            };
            cAnio.SelectedIndexChanged += (s, e) => Pintar();

            bAgregar.Click += (s, e) =>
            {
                if (!Admin) { Tema.Error(this, "Solo el administrador de CALNEVEX puede cambiar los feriados."); return; }
                string v = FormTexto.Pedir(this, "Agregar día no laborable", "Fecha (dd/mm/aaaa) del día decretado (puente, jornada suspendida no recuperable):", "");
                if (string.IsNullOrWhiteSpace(v)) return;
                DateTime fe;
                if (!DateTime.TryParseExact(v.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out fe))
                { Tema.Error(this, "Escriba la fecha como dd/mm/aaaa."); return; }
                string des = FormTexto.Pedir(this, "Agregar día no laborable", "Motivo (p. ej. «Puente decreto ejecutivo N.º …»):", "Día de descanso decretado");
                try { Feriados.GuardarAjuste(fe, "AGREGAR", des); cAnio.SelectedItem = fe.Year.ToString(); Pintar(); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bQuitar.Click += (s, e) =>
            {
                if (!Admin) { Tema.Error(this, "Solo el administrador de CALNEVEX puede cambiar los feriados."); return; }
                // Acts only on rows filled by Pintar, whose Tag carries the Dia.
                if (g.CurrentRow == null || !(g.CurrentRow.Tag is Feriados.Dia)) return;
                Feriados.Dia d = (Feriados.Dia)g.CurrentRow.Tag;
                try
                {
                    // A removed day is restored by deleting its adjustment without asking. An
                    // added day is deleted after confirmation. Any other origin gets a QUITAR row
                    // that keeps its name for the removed-days list.
                    if (d.Origen == "QUITADO") Feriados.GuardarAjuste(d.Fecha, "", "");
                    else if (d.Origen == "AGREGADO")
                    { if (Tema.Pregunta(this, "¿Quitar el día agregado del " + Seg.F(d.Fecha) + "?")) Feriados.GuardarAjuste(d.Fecha, "", ""); }
                    else if (Tema.Pregunta(this, "¿Marcar el " + Seg.F(d.Fecha) + " (" + d.Nombre + ") como día laborable?\n\nÚselo solo si el Gobierno cambió ese feriado."))
                        Feriados.GuardarAjuste(d.Fecha, "QUITAR", d.Nombre);
                    Pintar();
                }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bLocal.Click += (s, e) =>
            {
                if (!Admin) { Tema.Error(this, "Solo el administrador de CALNEVEX puede cambiar los feriados."); return; }
                var actual = Feriados.Local();
                string v = FormTexto.Pedir(this, "Feriado local", "Feriado del cantón como «dd/mm|nombre» (por ejemplo 25/07|Fundación de Guayaquil):",
                    actual[0] != "" ? actual[0] + "|" + actual[1] : "");
                if (string.IsNullOrWhiteSpace(v)) return;
                // The text is stored as typed, without format checks. DeLey silently skips a date
                // that does not parse.
                try { Db.GuardarConfig("FERIADO_LOCAL", v.Trim()); Feriados.Refrescar(); Pintar(); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bRecalc.Click += (s, e) =>
            {
                if (!Tema.Pregunta(this, "Se recalculan los días y horas hábiles perdidos y las jornadas para el IG de todos los eventos con reposo, con los feriados actuales. ¿Continuar?")) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    Db.Sincronizar("Eventos", "EventoSeguimientos");
                    Feriados.Refrescar();
                    int n = 0;
                    // The list is copied before the loop. Only events with rest days are checked.
                    foreach (Registro r in Sst.TE.Filas.Values.Where(x => x.Num("Días Reposo") > 0).ToList())
                    {
                        Registro c = r.Copia();
                        double antes = c.Num("DÍAS HÁBILES PERDIDOS");
                        Sst.Recalcular(c);
                        // Recalculates on a copy and saves only when lost working days change by
                        // more than 0.001, so unchanged events are not rewritten. n counts the
                        // saves.
                        if (Math.Abs(c.Num("DÍAS HÁBILES PERDIDOS") - antes) > 0.001) { Db.Guardar(c, false); n++; }
                    }
                    Cursor = Cursors.Default;
                    Tema.Info(this, n + " evento(s) actualizado(s).");
                }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, ex.Message); }
            };
            Shown += (s, e) => Pintar();
        }

        void Pintar()
        {
            int y;
            // Leaves the grid unchanged if the combo text is not a year.
            if (!int.TryParse(cAnio.Text, out y)) return;
            g.Rows.Clear();
            var es = new CultureInfo("es-EC");
            var l = Feriados.DelAnio(y);
            // También los quitados (para poder restaurarlos)
            var quitados = new List<Feriados.Dia>();
            foreach (var r in Feriados.Ajustes().Where(r => Cat.G(r, 1).ToUpperInvariant() == "QUITAR"))
            {
                // A failed parse leaves default(DateTime), year 1, which the year check excludes.
                DateTime f; DateTime.TryParseExact(Cat.G(r, 0), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out f);
                if (f.Year == y) quitados.Add(new Feriados.Dia { Fecha = f, Nombre = Cat.G(r, 2), Origen = "QUITADO" });
            }
            // Removed days are not in DelAnio's result, so they are merged in here and sorted with
            // the rest, letting the remove button restore them.
            foreach (Feriados.Dia d in l.Concat(quitados).OrderBy(x => x.Fecha))
            {
                int i = g.Rows.Add(d.Fecha.ToString("dd/MM/yyyy"), es.TextInfo.ToTitleCase(d.Fecha.ToString("dddd", es)), d.Nombre, d.Origen, d.Original);
                g.Rows[i].Tag = d;
            }
            // Resumen anual
            int habiles = Enumerable.Range(0, new DateTime(y, 12, 31).DayOfYear)
                .Select(k => new DateTime(y, 1, 1).AddDays(k))
                .Count(x => x.DayOfWeek != DayOfWeek.Saturday && x.DayOfWeek != DayOfWeek.Sunday
                            && !l.Any(f => f.Fecha == x));
            var lo = Feriados.Local();
            lLoc.ForeColor = Tema.Gris;
            lLoc.Text = l.Count + " día(s) no laborables en " + y + " · " + habiles +
                        " días hábiles (lunes a viernes) · feriado local: " + lo[1] + " (" + lo[0] + ")";
        }
    }
}
