/*
 * Builds the priority-group list by merging stored GrupoPrioritario rows with suggestions, and
 * saves edited rows. Lista first takes stored rows, then adds suggestions from each worker's
 * latest digital record and from payroll ages. A suggestion is skipped when its cedula|condition
 * key is already in the list or anywhere in the table. Guardar syncs the table, edits a copy of
 * the current row or a new GP- row, fills worker data from the patient lookup and persists it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Trabajadoras del grupo prioritario: embarazo, lactancia, discapacidad, etc.</summary>
    public static class Prioritario
    {
        /// <summary>
        /// These literals match the condition names used by the suggestion rules below, so a
        /// suggestion and a stored row compare as equal.
        /// </summary>
        public static readonly string[] Condiciones = { "EMBARAZO", "LACTANCIA", "DISCAPACIDAD", "ENFERMEDAD CATASTRÓFICA", "ADULTO MAYOR", "ENFERMEDAD CRÓNICA", "OTRA CONDICIÓN" };
        static Tabla T { get { return Db.T("GrupoPrioritario"); } }

        public class Fila
        {
            public string Cedula = "", Nombre = "", Empresa = "", Area = "", Puesto = "";
            public string Condicion = "", Detalle = "", Estado = "", Origen = "";
            public DateTime Inicio, Fin, Proxima;
            public int Edad;
            public Registro R;
        }

        /// <summary>Mezcla lo capturado a mano con lo sugerido por la ficha digital y por la nómina.</summary>
        public static List<Fila> Lista(bool incluirCerrados)
        {
            var l = new List<Fila>();
            // Without incluirCerrados, CERRADO rows are dropped; a row with no payroll match is
            // still kept, with Edad 0.
            foreach (var x in T.Filas.Values.Where(x => incluirCerrados || x["ESTADO"] != "CERRADO"))
            {
                var n = Srv.FilaNomina(x["CEDULA"]);
                // Inactive workers are hidden only in the open-only view.
                if (n != null && Txt.Norm(n["ESTADO"]) == "INACTIVO" && !incluirCerrados) continue;   // ya no está en planilla
                l.Add(new Fila { R = x, Cedula = Txt.Cedula(x["CEDULA"]), Nombre = x["COLABORADOR"],
                    Empresa = x["EMPRESA"], Area = x["AREA"], Puesto = x["PUESTO"], Condicion = x["CONDICION"], Detalle = x["DETALLE"],
                    Estado = x["ESTADO"], Origen = x["ORIGEN"], Inicio = x.Fecha("FECHA_INICIO"), Fin = x.Fecha("FECHA_FIN"),
                    Proxima = x.Fecha("PROXIMA_VALORACION"), Edad = n != null ? Srv.Edad(n.Fecha("FECHA_NACIMIENTO"), DateTime.Today) : 0 });
            }

            // 1) Sugerencias desde las fichas digitales (marcas de embarazo, lactancia, discapacidad o enfermedad catastrófica):
            //    se toma la versión más reciente de cada trabajadora.
            var yaCon = new HashSet<string>(l.Select(f => f.Cedula + "|" + f.Condicion));
            // Each pair is a Fichas column and the condition it suggests; a column counts only
            // when its normalized value is "X".
            var pares = new[] { new[] { "datos_ap_embarazada", "EMBARAZO" }, new[] { "datos_ap_lactancia", "LACTANCIA" }, new[] { "datos_ap_discapacidad", "DISCAPACIDAD" }, new[] { "datos_ap_catastrofica", "ENFERMEDAD CATASTRÓFICA" } };
            // Groups by normalized cédula and ignores records without one.
            foreach (var grp in Db.T("Fichas").Filas.Values.GroupBy(f => Txt.Cedula(f["datos_cedula"])).Where(g => g.Key != ""))
            {
                // Only the most recent record by attention date is read, so a mark cleared in a
                // later record suggests nothing.
                var f = grp.OrderByDescending(x => x.Fecha("motivo_fecha_atencion")).First();
                var n = Srv.FilaNomina(f["datos_cedula"]);
                // Unlike stored rows, suggestions need an active payroll row, since Sugerida takes
                // every field from it.
                if (n == null || Txt.Norm(n["ESTADO"]) == "INACTIVO") continue;
                foreach (var m in pares)
                {
                    if (Txt.Norm(f[m[0]]) != "X") continue;
                    if (yaCon.Contains(Txt.Cedula(f["datos_cedula"]) + "|" + m[1])) continue;
                    // Searches the whole table, closed rows included, so a condition once recorded
                    // and later closed is not suggested again.
                    if (T.Filas.Values.Any(x => Txt.Cedula(x["CEDULA"]) == Txt.Cedula(f["datos_cedula"]) && x["CONDICION"] == m[1])) continue;
                    l.Add(Sugerida(n, m[1], "Marcado en la ficha " + f["motivo_fecha_atencion"], "FICHA")); yaCon.Add(Txt.Cedula(f["datos_cedula"]) + "|" + m[1]);
                }
            }
            // 2) De 65 años o más en planilla.
            foreach (var n in Db.T("Nomina").Filas.Values.Where(x => Txt.Norm(x["ESTADO"]) != "INACTIVO"))
            {
                // The limit is inclusive: 65 is suggested, 64 is not.
                int edad = Srv.Edad(n.Fecha("FECHA_NACIMIENTO"), DateTime.Today);
                if (edad >= 65 && !yaCon.Contains(Txt.Cedula(n["CEDULA"]) + "|ADULTO MAYOR") &&
                    !T.Filas.Values.Any(x => Txt.Cedula(x["CEDULA"]) == Txt.Cedula(n["CEDULA"]) && x["CONDICION"] == "ADULTO MAYOR"))
                    l.Add(Sugerida(n, "ADULTO MAYOR", edad + " años según la nómina", "NOMINA"));
            }
            // Stored rows map to 1 and suggestions to 0, so descending order puts stored rows
            // first and SUGERIDO rows last, each part sorted by condition, then name.
            return l.OrderByDescending(f => f.Estado == "SUGERIDO" ? 0 : 1).ThenBy(f => f.Condicion).ThenBy(f => f.Nombre).ToList();
        }
        /// <summary>
        /// Suggested rows have no Registro and default dates, which marks them as not yet saved.
        /// </summary>
        static Fila Sugerida(Registro n, string cond, string detalle, string origen) { return new Fila { Cedula = Txt.Cedula(n["CEDULA"]), Nombre = n["NOMBRE COMPLETO"], Empresa = n["NOMBRE_EMPRESA"], Area = n["DEPARTAMENTO"], Puesto = n["PUESTO_TRABAJO"], Condicion = cond, Detalle = detalle, Estado = "SUGERIDO", Origen = origen, Edad = Srv.Edad(n.Fecha("FECHA_NACIMIENTO"), DateTime.Today) }; }

        public static Registro Guardar(Registro existente, string ced, string cond, string detalle, DateTime inicio, DateTime fin, string porcentaje, string carnet, string medidas, DateTime proxima, string estado, string obs, string origen)
        {
            // Syncing first makes the copy below start from the latest stored version rather than
            // a stale one.
            Db.Sincronizar("GrupoPrioritario");
            Registro n;
            // Prefers the table's current row for that key and falls back to the passed record.
            if (existente != null) n = T.Filas.TryGetValue(existente.Clave, out var c) ? c.Copia() : existente.Copia();
            else n = T.Nuevo(Db.NuevaClave("GP-"));
            var al = Srv.Paciente(ced);
            n.Set("CEDULA", Txt.Cedula(ced));
            // If the patient is not found, name and workplace keep their previous values, or stay
            // empty on a new row.
            if (al != null) { n.Set("COLABORADOR", al.Nombre); n.Set("EMPRESA", al.Empresa); n.Set("AREA", al.Area); n.Set("PUESTO", al.Puesto); }
            n.Set("CONDICION", cond); n.Set("DETALLE", detalle);
            // Dates that Seg.HayFecha rejects are stored as an empty string; valid ones lose their
            // time part.
            n.Set("FECHA_INICIO", Seg.HayFecha(inicio) ? (object)inicio.Date : ""); n.Set("FECHA_FIN", Seg.HayFecha(fin) ? (object)fin.Date : "");
            n.Set("PORCENTAJE", porcentaje); n.Set("CARNET", carnet); n.Set("MEDIDAS", medidas);
            n.Set("PROXIMA_VALORACION", Seg.HayFecha(proxima) ? (object)proxima.Date : "");
            n.Set("ESTADO", estado); n.Set("OBSERVACIONES", obs);
            // ORIGEN is only filled when empty, so editing keeps the first origin.
            if (n["ORIGEN"] == "") n.Set("ORIGEN", origen);
            // Stores the session user's name, or an empty name, followed by the date as
            // dd/MM/yyyy.
            n.Set("MODIFICADO_POR", (Sesion.Usuario != null ? Sesion.Usuario.Nombre : "") + " " + DateTime.Now.ToString("dd/MM/yyyy"));
            Db.Guardar(n, false);
            return n;
        }
    }
}
