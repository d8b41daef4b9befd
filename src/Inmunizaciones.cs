/*
 * Records vaccine doses given to employees and measures them against vaccination campaigns, each
 * kept as rows of one of two tables reached through Db.T. Registrar either updates or adds a dose
 * row, filling name, company and area from the patient lookup. Avisos builds reminder strings for
 * one person from open campaigns they have no dose in and from follow-up doses that are due.
 * Indicador totals a year's doses and non-cancelled campaigns into a Resumen. A dose belongs to a
 * campaign when its CAMPANA field holds that campaign's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnevex
{
    /// <summary>
    /// Entrega de vacunas a la nómina (cumplimiento del plan de vacunación).
    /// </summary>
    public static class Inmunizaciones
    {
        public const string DOSIS = "Inmunizaciones";
        public const string CAMPANAS = "InmunizacionCampanas";
        public const string PLANIFICADA = "PLANIFICADA";
        public const string EN_CURSO = "EN CURSO";
        public const string CERRADA = "CERRADA";
        public static readonly string[] Vacunas = { "INFLUENZA", "HEPATITIS B", "TÉTANOS - DIFTERIA (dT)", "FIEBRE AMARILLA",
            "COVID-19", "HEPATITIS A", "NEUMOCOCO", "SARAMPIÓN - RUBÉOLA (SR)", "FIEBRE TIFOIDEA", "VPH", "OTRA" };
        public static readonly string[] NumDosis = { "ÚNICA", "1.ª DOSIS", "2.ª DOSIS", "3.ª DOSIS", "REFUERZO", "ANUAL" };
        public static Tabla TD { get { return Db.T(DOSIS); } }
        public static Tabla TC { get { return Db.T(CAMPANAS); } }
        /// <summary>
        /// Refreshes both tables together with "Nomina"; Avisos refreshes only the first two.
        /// </summary>
        public static void Sincronizar() { Db.Sincronizar(new[] { DOSIS, CAMPANAS, "Nomina" }); }

        /// <summary>
        /// Initials of the session user, or Db.Usuario when no one is logged in; the value is
        /// stamped into REGISTRADO_POR.
        /// </summary>
        static string Ini()
        { return Sesion.Usuario == null ? Db.Usuario : Sesion.Usuario.Iniciales; }

        public static IEnumerable<Registro> DosisDe(int anio, string empresa)
        { return TD.Filas.Values.Where(r => r.Fecha("FECHA").Year == anio && InformesGestion.DeEmpresa(r["CEDULA"], r["EMPRESA"], empresa)); }

        /// <summary>
        /// A campaign passes any company filter when the filter is "TODAS" or when its own EMPRESA
        /// is blank or "TODAS"; otherwise Txt.MismaEmpresa decides. The year is compared against
        /// AÑO truncated to an integer.
        /// </summary>
        public static IEnumerable<Registro> CampanasDe(int anio, string empresa)
        { return TC.Filas.Values.Where(c => (int)c.Num("AÑO") == anio
            && (empresa == "TODAS" || c["EMPRESA"] == "" || c["EMPRESA"] == "TODAS" || Txt.MismaEmpresa(c["EMPRESA"], empresa))); }

        public static List<Registro> DosisDeCampana(Registro c)
        {
            List<Registro> lista = TD.Filas.Values.Where(d => d["CAMPANA"] == c.Clave).ToList();
            return lista;
        }

        /// <summary>Aplica una dosis; si ya existía la misma de esa campaña/día la actualiza en vez de duplicar.</summary>
        public static Registro Registrar(string ced, string vacuna, string dosis, DateTime fecha, string lote, string campana,
            DateTime proxima, string obs)
        {
            ced = Txt.Cedula(ced);
            // The same dose means the same normalized cedula, vaccine and dose label, plus the
            // same campaign when one is given, or else the same calendar day. For example, a
            // second call on the same day with no campaign rewrites the earlier row instead of
            // adding another.
            Registro p0 = TD.Filas.Values.FirstOrDefault(d => Txt.Cedula(d["CEDULA"]) == ced && d["VACUNA"] == vacuna
                && d["DOSIS"] == dosis && (campana != "" ? d["CAMPANA"] == campana : d.Fecha("FECHA").Date == fecha.Date));
            // A matched row is edited as a copy and written back by Db.Guardar; a new row gets a
            // key with the "VAC-" prefix.
            Registro r = p0 == null ? TD.Nuevo(Farmacia.NuevaClave("VAC-")) : p0.Copia();
            Paciente p = Srv.Paciente(ced);
            r.Set("CEDULA", ced);
            // When the patient lookup returns null, the name, company and area already in the row
            // are left as they were.
            r.Set("COLABORADOR", p == null ? r["COLABORADOR"] : p.Nombre);
            r.Set("EMPRESA", p == null ? r["EMPRESA"] : p.Empresa);
            r.Set("AREA", p == null ? r["AREA"] : p.Area);
            r.Set("VACUNA", vacuna); r.Set("DOSIS", dosis);
            r.Set("FECHA", fecha.Date); r.Set("LOTE", lote ?? ""); r.Set("CAMPANA", campana ?? "");
            // An unusable next date is stored as null, so Avisos raises no follow-up reminder for
            // this dose.
            r.Set("PROXIMA_DOSIS", Seg.HayFecha(proxima) ? proxima.Date : (object)null);
            r.Set("OBSERVACIONES", obs ?? "");
            r.Set("REGISTRADO_POR", Ini());
            Db.Guardar(r, false);
            return r;
        }

        /// <summary>Avisos para la consulta: campaña abierta en la que aún no le han vacunado y próximas dosis vencidas/próximas.</summary>
        public static List<string> Avisos(string ced)
        {
            List<string> a = new List<string>();
            try
            {
                // Syncs first so reminders reflect the latest rows; any exception below is
                // swallowed and the warnings gathered so far are returned.
                Db.Sincronizar(new string[] { DOSIS, CAMPANAS });
                ced = Txt.Cedula(ced);
                DateTime hoy = DateTime.Today;
                List<Registro> mias = TD.Filas.Values.Where(d => Txt.Cedula(d["CEDULA"]) == ced).ToList();
                Paciente p = Srv.Paciente(ced);
                // With no patient record, nothing is reported, not even due doses.
                if (p == null) return a;
                foreach (Registro c in TC.Filas.Values.Where(c => c["ESTADO"] != CERRADA
                    && (c["EMPRESA"] == "" || c["EMPRESA"] == "TODAS" || Txt.MismaEmpresa(c["EMPRESA"], p.Empresa))))
                {
                    DateTime desde = c.Fecha("FECHA_INICIO"), hasta = c.Fecha("FECHA_FIN");
                    // A campaign is listed from 7 days before its start until its end date, and is
                    // skipped when it has no start date. For example, if today is the 10th, a
                    // start on the 16th is shown and a start on the 18th is not. With no end date
                    // it stays open.
                    if (!Seg.HayFecha(desde) || desde.Date > hoy.AddDays(7)) continue;
                    if (Seg.HayFecha(hasta) && hasta.Date < hoy) continue;
                    // The campaign counts as done for this person once any of their doses carries
                    // its key.
                    if (!mias.Any(d => d["CAMPANA"] == c.Clave))
                        a.Add("VACUNA PENDIENTE: " + c["VACUNA"] + (c["DOSIS"] != "" ? " (" + c["DOSIS"].ToLowerInvariant() + ")" : "")
                            + " · campaña «" + c["NOMBRE"] + "»" + (Seg.HayFecha(hasta) ? " hasta el " + Seg.F(hasta) : ""));
                }
                foreach (IGrouping<string, Registro> g in mias.GroupBy(d => d["VACUNA"]))
                {
                    // For each vaccine, only the latest dose's PROXIMA_DOSIS matters; a reminder
                    // is raised when that date is past or within 15 days.
                    Registro ult = g.OrderByDescending(d => d.Fecha("FECHA")).First();
                    DateTime px = ult.Fecha("PROXIMA_DOSIS");
                    if (!Seg.HayFecha(px)) continue;
                    if (px.Date > hoy.AddDays(15)) continue;
                    // The reminder is dropped if another dose of the same vaccine is dated on or
                    // after 15 days before the due date. For example, with a due date of 1 March,
                    // another dose on 20 February silences it.
                    if (!g.Any(d => { DateTime f = d.Fecha("FECHA"); return f.Date >= px.Date.AddDays(-15) && !ReferenceEquals(d, ult); }))
                        a.Add("PRÓXIMA DOSIS de " + g.Key + (px.Date < hoy ? ": vencida desde el " : ": ") + Seg.F(px));
                }
            }
            catch { }
            return a;
        }

        /// <summary>Indicador anual: dosis aplicadas y campañas cumplidas frente a lo planificado.</summary>
        public static Resumen Indicador(int anio, string empresa)
        {
            Resumen r = new Resumen();
            // Campaigns in state "CANCELADA" are left out of every count below.
            List<Registro> cs = CampanasDe(anio, empresa).Where(c => c["ESTADO"] != "CANCELADA").ToList();
            List<Registro> ds = DosisDe(anio, empresa).ToList();
            r.Aplicadas = ds.Count;
            r.Campanas = cs.Count;
            foreach (Registro c in cs)
            {
                int aplicadas = ds.Count(d => d["CAMPANA"] == c.Clave);
                // META is truncated to an integer; a goal of zero or less adds nothing to
                // Planificadas and produces a "sin meta" entry instead.
                int meta = (int)c.Num("META");
                r.Planificadas += meta > 0 ? meta : 0;
                // A campaign counts as carried out once it has at least one dose or is closed,
                // even if it is under its goal.
                if (aplicadas > 0 || c["ESTADO"] == CERRADA) r.CampanasRealizadas++;
                // For example, a goal of 50 with 30 linked doses adds "30 de 50 dosis aplicadas".
                if (meta > 0 && aplicadas < meta)
                    r.Faltan.Add("Campaña «" + c["NOMBRE"] + "» (" + c["VACUNA"] + "): " + aplicadas + " de " + meta + " dosis aplicadas");
                if (meta <= 0) r.Faltan.Add("Campaña «" + c["NOMBRE"] + "» sin meta de dosis: escríbala en Inmunizaciones > Campañas");
            }
            // Doses with an empty CAMPANA still count in Aplicadas and are also reported
            // separately in Detalle.
            int sueltas = ds.Count(d => d["CAMPANA"] == "");
            r.Detalle = cs.Count + " campaña(s) · " + r.Aplicadas + " dosis aplicadas" + (sueltas > 0 ? " (" + sueltas + " fuera de campaña)" : "");
            if (cs.Count == 0) r.Faltan.Add("No hay campañas de vacunación planificadas en " + anio + " (Inmunizaciones > Campañas)");
            return r;
        }

        /// <summary>
        /// Result of Indicador: Aplicadas counts every dose of the year, Planificadas sums the
        /// positive goals, and Faltan holds readable shortfall messages.
        /// </summary>
        public class Resumen
        {
            public int Aplicadas, Planificadas, Campanas, CampanasRealizadas;
            public string Detalle = "";
            public List<string> Faltan = new List<string>();
        }
    }
}
