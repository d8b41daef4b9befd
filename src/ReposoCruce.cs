using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // ------------------------------------------------------------------
    //  Varios descansos de un mismo trabajador NO pueden ocupar los mismos
    //  días
    //
    //    Lo pide SST: si a un colaborador le viene un reposo nuevo y el día
    //    —o parte de él— ya está cubierto por un reposo que tenía, los días
    //    no se pueden acumular. Hasta hoy el reposo nuevo solo exigía que la
    //    fecha de inicio no estuviera repetida, así que un segundo reposo que
    //    comenzara un día después entraba feliz aunque se cruzara con el
    //    anterior: esos días quedaban contados dos veces en los días perdidos.
    //
    //    Cuentan como descansos ya ocupados:
    //      · las consultas clínicas con "¿REPOSO?" = SI (no anuladas),
    //      · los certificados médicos de otras instituciones vigentes, y
    //      · los reposos de las citas de accidente no canceladas
    //    Por días enteros. Por horas solo ocupan ese día.
    // ------------------------------------------------------------------
    public static class ReposoCruce
    {
        public class Ocupado
        {
            public string Origen;      // "consulta del ..." / "certificado externo <emisor> <institución>"
            public string Clave;
            public DateTime Ini, Fin;  // días cubiertos, ambos inclusive
            public bool Horas;
            public double CantHoras;
        }

        /// <summary>Todos los descansos ya ocupados por el trabajador.</summary>
        public static List<Ocupado> Ocupados(string cedula, string excluirClave)
        {
            string ced = Txt.Cedula(cedula);
            var r = new List<Ocupado>();

            // Refreshes the three source tables so leaves saved elsewhere since the last load are
            // counted.
            Db.Sincronizar("Historial", "CertificadosExternos", "CitasAccidente");

            // 1) Consultas clínicas con reposo
            foreach (var h in Db.T("Historial").Filas.Values)
            {
                // The leave being edited is skipped so it never collides with its own earlier
                // version.
                if (h.Clave == excluirClave) continue;
                if (Txt.Norm(h["¿REPOSO?"]) != "SI") continue;
                if (Anulaciones.Anulada(h)) continue;
                if (Txt.Cedula(h["CÉDULA"]) != ced) continue;

                // A consultation without a leave start date takes the consultation date; without
                // an end date the leave covers only its start day.
                DateTime ini = Seg.HayFecha(h.Fecha("INICIO REPOSO")) ? h.Fecha("INICIO REPOSO") : h.Fecha("FECHA");
                DateTime fin = Seg.HayFecha(h.Fecha("FIN REPOSO")) ? h.Fecha("FIN REPOSO") : ini;
                // Hourly leaves occupy only their start day, whatever end date was recorded.
                bool porHoras = TiposPermiso.PorHoras(h);

                r.Add(new Ocupado
                {
                    Origen = "consulta del " + Seg.F(h.Fecha("FECHA")) + " (" + h["TIPO REPOSO"] + ")",
                    Clave = h.Clave,
                    Ini = ini.Date,
                    Fin = porHoras ? ini.Date : fin.Date,
                    Horas = porHoras,
                    CantHoras = porHoras ? TiposPermiso.Horas(h) : 0
                });
            }

            // 2) Certificados de otras instituciones
            foreach (var c in CertExternos.Vigentes)
            {
                if (c.Clave == excluirClave) continue;
                if (Txt.Cedula(c["CEDULA"]) != ced) continue;
                r.Add(new Ocupado
                {
                    Origen = "certificado externo " + c["EMISOR"] + " " + c["INSTITUCION"],
                    Clave = c.Clave,
                    Ini = c.Fecha("FECHA_INICIO").Date,
                    Fin = c.Fecha("FECHA_FIN").Date
                });
            }

            // 3) Reposos de eventos de accidente cargados por CITAS_SST.
            //    A una de estas personas normalmente le viene OTRO reposo por
            //    consultas o certificados sobre la MISMA lesión y los mismos
            //    días: si no se cuentan aquí, esos días se ocuparían otra vez
            //    y saldrían dos veces en los días perdidos.
            foreach (var s in CitasSst.T.Filas.Values)
            {
                // Read before the exclusion check; a row with zero or negative days occupies
                // nothing and is skipped.
                double dias = s.Num("DIAS_REPOSO");
                if (s.Clave == excluirClave) continue;
                if (dias <= 0) continue;
                if (s["ESTADO"] == "CANCELADA") continue;
                if (Txt.Cedula(s["CEDULA"]) != ced) continue;
                // Without a leave start, the appointment date is used; the end comes from
                // Sst.FinReposo over that many days.
                DateTime ini = Seg.HayFecha(s.Fecha("INICIO_REPOSO")) ? s.Fecha("INICIO_REPOSO") : s.Fecha("FECHA_CITA");
                r.Add(new Ocupado
                {
                    Origen = "cita " + s["INSTITUCION"] + " del " + Seg.F(s.Fecha("FECHA_CITA")),
                    Clave = s.Clave,
                    Ini = ini.Date,
                    Fin = Sst.FinReposo(ini, dias)
                });
            }

            return r;
        }

        /// <summary>
        /// Si el reposo que se va a guardar se cruza con otro, avisa y pide
        /// cambiar las fechas.
        /// <param name="ini">Fecha de inicio. Cuando se rompe la cadena de días
        /// se la adelanta para seguir, y por eso se la devuelve con [ref].</param>
        /// </summary>
        public static bool Validar(IWin32Window w, string cedula, ref DateTime ini, DateTime fin, bool porHoras, string excluirClave)
        {
            // Times are dropped so every comparison is by whole calendar days.
            ini = ini.Date;
            // An hourly leave is treated as a single day, its start.
            fin = porHoras ? ini : fin.Date;
            List<Ocupado> ocupados = Ocupados(cedula, excluirClave);

            // ---- Si todos los descansos que se cruzan empiezan antes que el
            //    nuevo y terminan antes de su fin, se ofrece registrarlo a
            //    continuación del último y se vuelve a comprobar desde ahí.
            while (true)
            {
                DateTime desde = ini;
                // Inclusive overlap test: an existing leave ending on the new start day still
                // collides.
                List<Ocupado> cruzan = ocupados.Where(o => o.Ini <= fin && o.Fin >= desde).OrderBy(o => o.Ini).ToList();
                if (cruzan.Count == 0) return true;

                Ocupado primero = cruzan[0];
                string lista = string.Join("\n", cruzan.Select(o => "•  " + Seg.F(o.Ini) + (o.Fin != o.Ini ? " al " + Seg.F(o.Fin) : "")
                                                   + (o.Horas ? " (" + o.CantHoras.ToString("0.##") + " h)" : "") + " — " + o.Origen));
                string aviso = "Este colaborador ya tiene un descanso en esos días:\n\n" + lista
                             + "\n\nDos descansos no pueden ocupar el mismo día.";

                // Latest end among the overlapping leaves; the offered new start is the day after
                // it.
                DateTime fceil = cruzan.Max(o => o.Fin);
                // Only offered when every overlap started on or before the current start and ends
                // before the requested end, so shifting leaves at least one free day. Example:
                // existing 3rd to 5th, new 4th to 10th gives an offer of 6th to 10th, 5 days.
                bool sigueDespues = !porHoras && cruzan.All(o => o.Ini <= desde) && fceil < fin;

                if (!sigueDespues)
                {
                    // When the existing leaves already reach the end and the first starts no
                    // later, the new leave adds nothing, so the message asks to edit the existing
                    // one.
                    Tema.Error(w, aviso + "\n\n"
                        + (fceil >= fin && primero.Ini <= ini
                            ? "Esos días ya están cubiertos. Si hay que alargar o cambiar el descanso, corrija el que ya existe."
                            : "Cambie las fechas para que no se crucen, o anule o corrija el descanso que ya existe."));
                    return false;
                }

                DateTime gi = fceil.AddDays(1);
                if (!Tema.Pregunta(w, aviso + "\n\n¿Registrar este descanso desde el " + Seg.F(gi) + " hasta el " + Seg.F(fin) + " (" + ((fin - gi).Days + 1) + " día(s)), a continuación del anterior?\n\nSi el descanso nuevo reemplaza al anterior, responda No y anule o corrija el anterior primero."))
                    return false;

                // The loop re-checks from the shifted start, because a later leave may overlap the
                // remaining range; each pass moves the start forward, so it ends.
                ini = gi;
            }
        }
    }
}
