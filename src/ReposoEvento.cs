using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // ------------------------------------------------------------------
    //  REPOSOS DE LAS CONSULTAS Y DE CERTIFICADOS EXTERNOS, ENLAZADOS A UN EVENTO
    //
    //  Un accidente lo atienden muchas veces de golpe: hoy por consulta, mañana
    //  por el IGSS y la semana que viene de control. Cada consulta y cada
    //  certificado llevan su reposo y su diagnóstico, y el seguimiento del
    //  evento solo registraba «Días reposo otorgado» a mano: los días perdidos
    //  quedaban cortos, la IG también, y no había cómo saber a qué evento se
    //  refería un reposo dado en una consulta del mes pasado.
    //
    //  Esta tabla liga CADA reposo a un evento y, al enlazarlo, suma sus días al
    //  evento como un seguimiento (Sst.GuardarSeguimiento).
    //
    //  Las tablas de origen —Historial y CertificadosExternos— no se tocan en
    //  absoluto: el reposo sigue ahí, igual que la consulta o el certificado.
    // ------------------------------------------------------------------
    public static class ReposoEvento
    {
        public const string TABLA = "ReposoEvento";
        public const string CONSULTA = "CONSULTA";
        public const string EXTERNO = "CERTIFICADO EXTERNO";

        public static Tabla T { get { return Db.T(TABLA); } }

        public static Registro De(string clave)
        {
            Registro r;
            // A null key returns null instead of reaching the dictionary lookup.
            return clave != null && T.Filas.TryGetValue(clave, out r) ? r : null;
        }

        /// <summary>Evento al que está enlazado el reposo, o "" si no está.</summary>
        public static string EventoDe(string clave)
        {
            Registro r = De(clave);
            return r == null ? "" : r["ID_EVENTO"];
        }

        public class Reposo
        {
            public string Tipo, Clave, Detalle;
            public DateTime Inicio, Fin;
            public double Dias;
            public bool Contado;
            // lo que ya exista enlazado
            public string Evento = "", Seguimiento = "";
        }

        /// <summary>
        /// Reposos con días del trabajador: las consultas clínicas no anuladas y
        /// los certificados de otras instituciones. Si ya están enlazados, se
        /// añaden su evento, su seguimiento y si sus días se habían sumado.
        /// </summary>
        public static List<Reposo> DelTrabajador(string cedula)
        {
            var r = new List<Reposo>();
            string ced = Txt.Cedula(cedula);

            // Consultations count only when marked with a leave and not annulled; the ID number is
            // normalised on both sides before comparing.
            foreach (var h in Db.T("Historial").Filas.Values.Where(delegate(Registro x) { return Txt.Cedula(x["CÉDULA"]) == ced && Txt.Norm(x["¿REPOSO?"]) == "SI" && !Anulaciones.Anulada(x); }))
            {
                r.Add(new Reposo
                {
                    Tipo = CONSULTA, Clave = h.Clave,
                    Inicio = h.Fecha("INICIO REPOSO"), Fin = h.Fecha("FIN REPOSO"), Dias = h.Num("DÍAS REPOSO"),
                    Detalle = "Consulta del " + Seg.F(h.Fecha("FECHA")) + " · " + h["TIPO REPOSO"] + " · " + (h["CÓDIGO CIE-10"] != "No encontrado" ? h["CÓDIGO CIE-10"] + " " : "") + h["DIAGNÓSTICO / DESCRIPCIÓN"]
                });
            }
            foreach (var c in CertExternos.Vigentes.Where(delegate(Registro x) { return Txt.Cedula(x["CEDULA"]) == ced; }))
            {
                r.Add(new Reposo
                {
                    Tipo = EXTERNO, Clave = c.Clave,
                    Inicio = c.Fecha("FECHA_INICIO"), Fin = c.Fecha("FECHA_FIN"), Dias = c.Num("DIAS"),
                    Detalle = "Certificado " + c["EMISOR"] + (c["INSTITUCION"] != "" ? " · " + c["INSTITUCION"] : "") + " · " + c["CONTINGENCIA"] + " · " + (c["CIE10"] + " " + c["DIAGNOSTICO"]).Trim()
                });
            }

            // Link data is filled in afterwards from this table, keyed by the consultation or
            // certificate key.
            foreach (Reposo x in r)
            {
                Registro l = De(x.Clave);
                if (l == null) continue;
                x.Evento = l["ID_EVENTO"];
                x.Seguimiento = l["SEGUIMIENTO"];
                x.Contado = Farmacia.Si(l["CONTADO"]);
            }
            // Newest leaves first; rows without a start date sort last.
            return r.OrderByDescending(delegate(Reposo x) { return x.Inicio; }).ToList();
        }

        /// <summary>
        /// Días con su fecha de los que [ini..fin] siguen sin estar en el
        /// seguimiento: sobre ellos —y solo sobre ellos— se calcularán y cargarán
        /// los días perdidos. Sumar el rango entero duplicaba el reposo cuando un
        /// certificado venía enlazado a varias consultas o este a dos (el IGSS,
        /// sin consulta), y esos días contaban dos veces en IG y accidentabilidad.
        /// </summary>
        public static List<DateTime> DiasNoContados(Registro ev, DateTime ini, DateTime fin)
        {
            var r = new List<DateTime>();
            // Without a start date there is nothing to check, so the list is empty.
            if (!Seg.HayFecha(ini)) return r;
            // A missing or inverted end date is treated as a one-day leave.
            if (!Seg.HayFecha(fin) || fin < ini) fin = ini;
            HashSet<DateTime> n = Sst.DiasCubiertos(ev, null);
            // Days already covered by the event's leaves and follow-ups are skipped; only the gaps
            // are returned.
            for (DateTime d = ini.Date; d <= fin.Date; d = d.AddDays(1))
                if (!n.Contains(d)) r.Add(d);
            return r;
        }

        /// <summary>
        /// ¿Todos los días del reposo ya están cubiertos por el evento, de reposos
        /// y seguimientos? En ese caso esos días no deben sumarse otra vez.
        /// </summary>
        public static bool YaContado(Registro ev, DateTime ini, DateTime fin)
        {
            // A leave with no start date is never considered already counted.
            return Seg.HayFecha(ini) && DiasNoContados(ev, ini, fin).Count == 0;
        }

        /// <summary>
        /// Enlaza un reposo con un evento y, si nadie lo ha contado todavía, suma
        /// sus días como seguimiento —fecha, estado, días con reposo y fin— para
        /// que el informe del evento ya salga con los días perdidos completos.
        /// </summary>
        public static string Enlazar(Reposo rep, Registro ev, bool contar)
        {
            Db.Sincronizar(TABLA, "Eventos", "EventoSeguimientos");

            Registro prev = De(rep.Clave);
            // A leave may belong to one event only; relinking to the same event is allowed and
            // updates the existing row.
            if (prev != null && prev["ID_EVENTO"] != "" && prev["ID_EVENTO"] != ev.Clave)
                throw new Exception("Ese reposo ya está enlazado al evento " + prev["ID_EVENTO"] + ". Quítelo de ese evento primero.");

            string seg = "";
            string nota;

            // Si todos sus días ya están en el evento, su reposo no tiene nada
            // que sumar: solo se registra el enlace.
            List<DateTime> nuevos = DiasNoContados(ev, rep.Inicio, rep.Fin);
            bool yaEsta = Seg.HayFecha(rep.Inicio) && nuevos.Count == 0;

            if (contar && !yaEsta && rep.Dias > 0)
            {
                // Si solo faltan algunos días del reposo, se suman SOLO esos, en
                // la fecha en que comienzan.
                bool parcial = Seg.HayFecha(rep.Inicio) && nuevos.Count < (rep.Fin.Date - rep.Inicio.Date).Days + 1;
                DateTime desde = parcial ? nuevos.Min() : rep.Inicio;
                // A full leave keeps its recorded day count, which can differ from the calendar
                // span; a partial one counts only the free days.
                double dias = parcial ? (double)nuevos.Count : rep.Dias;

                string estado = ev["Estado del Evento"] == "" ? "En Seguimiento" : ev["Estado del Evento"];
                // The follow-up date falls back to today without a start; the return date is the
                // day after the end.
                seg = Sst.GuardarSeguimiento(ev.Clave, Seg.HayFecha(desde) ? desde : DateTime.Today, estado, "",
                    desde, dias, Seg.HayFecha(rep.Fin) ? rep.Fin.AddDays(1) : DateTime.MinValue,
                    "", "Reposo enlazado (" + rep.Tipo.ToLowerInvariant() + " " + rep.Clave + "): " + rep.Detalle, "");
                // Rebuilding cases is best effort; a failure there does not undo the link or the
                // follow-up just saved.
                try { Db.Sincronizar("Casos"); Sst.CasosDesdeEventos(); } catch { }
                nota = "Enlazado. " + (parcial
                    ? "Parte de esos días ya estaba en el evento; se sumaron los " + dias.ToString("0") + " día(s) que faltaban"
                    : "Los " + dias.ToString("0") + " día(s) se sumaron al evento") + " (seguimiento " + seg + ").";
            }
            else
                nota = yaEsta ? "Enlazado. Esos días ya estaban registrados en el evento: no se sumaron otra vez." : "Enlazado sin sumar días al evento.";

            // An existing link row is copied and overwritten; relinking keeps its follow-up key
            // when no new follow-up was made.
            if (seg == "" && prev != null) seg = prev["SEGUIMIENTO"];
            Registro n = prev != null ? prev.Copia() : T.Nuevo(rep.Clave);
            n.Set("TIPO_ORIGEN", rep.Tipo);
            n.Set("ID_EVENTO", ev.Clave);
            n.Set("CEDULA", Txt.Cedula(ev["Cédula"]));
            n.Set("INICIO", Seg.HayFecha(rep.Inicio) ? (object)rep.Inicio.Date : null);
            n.Set("FIN", Seg.HayFecha(rep.Fin) ? (object)rep.Fin.Date : null);
            n.Set("DIAS", rep.Dias);
            n.Set("SEGUIMIENTO", seg);
            // Marked counted when days were added now or were already in the event.
            n.Set("CONTADO", seg != "" || yaEsta ? "SI" : "NO");
            n.Set("FECHA", DateTime.Now);
            n.Set("USUARIO", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
            Db.Guardar(n, false);
            return nota;
        }

        /// <summary>Deshace el enlace; si se pide, también resta los días sumados.</summary>
        public static void Quitar(string clave, bool restar, string motivo)
        {
            Db.Sincronizar(TABLA);
            Registro r = De(clave);
            if (r == null) return;

            // Days are removed only when a follow-up was created for this link; links that added
            // nothing remove nothing.
            if (restar && r["SEGUIMIENTO"] != "") Sst.AjustarSeguimiento(r["SEGUIMIENTO"], DateTime.MinValue, 0, "Reposo " + clave + " " + motivo + ": se quitan sus días del evento");
            // The second argument is true here, unlike the saves of new or changed rows.
            Db.Guardar(r, true);
        }

        /// <summary>
        /// Si se anula una consulta o se quita un certificado, su reposo enlazado
        /// deja de contarse; además sus propios días sumados se deshacen del evento.
        /// </summary>
        public static void AlAnular(string clave)
        {
            try
            {
                Db.Sincronizar(TABLA);
                // Errors are swallowed so annulling the source record never fails because of the
                // link.
                if (De(clave) != null) Quitar(clave, true, "anulado");
            }
            catch { }
        }

        /// <summary>
        /// Tras corregir las fechas o los días del reposo de origen, reajusta su
        /// seguimiento (se quita el registro anterior y se carga con los nuevos días).
        /// </summary>
        public static void AlCambiar(string clave, DateTime ini, DateTime fin, double dias)
        {
            try
            {
                Db.Sincronizar(TABLA);
                Registro r = De(clave);
                if (r == null) return;
                // Nothing to do when dates and days are unchanged, with a small tolerance for the
                // day count.
                if (r.Fecha("INICIO").Date == ini.Date && r.Fecha("FIN").Date == fin.Date && Math.Abs(r.Num("DIAS") - dias) < 0.01) return;

                Registro n = r.Copia();
                n.Set("INICIO", ini.Date);
                n.Set("FIN", fin.Date);
                n.Set("DIAS", dias);

                if (r["SEGUIMIENTO"] != "")
                {
                    Db.Sincronizar("Eventos", "EventoSeguimientos");
                    // The old follow-up is cleared first, so its own days no longer block the
                    // recount.
                    Sst.AjustarSeguimiento(r["SEGUIMIENTO"], DateTime.MinValue, 0, "");

                    // se reconstruye con los días que siguen sin estar en otro lado
                    Registro ev; if (Sst.TE.Filas.TryGetValue(r["ID_EVENTO"], out ev))
                    {
                        List<DateTime> libres = DiasNoContados(ev, ini, fin);
                        if (libres.Count > 0)
                            Sst.AjustarSeguimiento(r["SEGUIMIENTO"], libres.Min(), libres.Count == (fin.Date - ini.Date).Days + 1 ? dias : libres.Count, "Reposo " + clave + " corregido");
                    }
                }
                Db.Guardar(n, false);
            }
            catch { }
        }
    }
}
