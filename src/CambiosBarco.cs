using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Calnevex
{
    // ============================================================================================
    //  Cambios de barco por nómina de Talento Humano.
    //  Cuando el SMO registra un embarque en un barco distinto del que tiene el trabajador en la
    //  hoja de nómina, se le pregunta si el cambio es definitivo (queda en esta tabla para avisar a
    //  Talento Humano) o temporal (un préstamo: el barco asignado no cambia).
    // ============================================================================================
    public static class CambiosBarco
    {
        public const string TABLA = "CambiosBarco";
        public const string PENDIENTE = "PENDIENTE EN NÓMINA";
        public const string ACTUALIZADO = "ACTUALIZADO EN NÓMINA";
        public const string REVERTIDO = "REVERTIDO POR NÓMINA";
        public const int DiasProteccion = 30;

        public static Tabla T { get { return Db.T(TABLA); } }
        public static IEnumerable<Registro> Todos { get { return T.Filas.Values; } }

        public static string Asignado(string ced, List<string> barcos)
        {
            Registro x = Srv.FilaNomina(ced);
            return x != null && Txt.Norm(x["ESTADO"]) != "INACTIVO" ? Tripulacion.BarcoDe(x["DEPARTAMENTO"], barcos) : "";
        }
        static string Nombre(string ced) { Registro x = Srv.FilaNomina(ced); return x == null ? ced : x["NOMBRE COMPLETO"]; }
        // Si el barco que le asigna la nómina de CALNEVEX a una cédula en una fecha difiere del que tiene en la hoja de nómina,
        // se pregunta si es un cambio DEFINITIVO (queda registrado para avisar a Talento Humano) o TEMPORAL (un préstamo:
        // el barco asignado no cambia). Devuelve las cédulas marcadas como definitivas, o null si se cancela.
        public static HashSet<string> Preguntar(IWin32Window w, IEnumerable<Tripulacion.Linea> lineas)
        {
            List<string> barcos = Tripulacion.Barcos();
            var marcadas = new HashSet<string>();
            // Only boardings with a ship are checked. Asignado returns "" for a cédula with no
            // payroll row or with ESTADO INACTIVO, and those lines are never asked about.
            var h = lineas.Where(l => l.Movimiento == "EMBARQUE" && l.Barco != "").Select(l => new { L = l, A = Asignado(l.Cedula, barcos) }).Where(x => x.A != "" && Txt.Norm(x.A) != Txt.Norm(x.L.Barco)).ToList();
            if (h.Count == 0) return marcadas;
            // The dialog lists at most 15 workers. With 18 it shows 15 and "… y 3 más".
            string det = string.Join("\n", h.Take(15).Select(x => "•  " + Nombre(x.L.Cedula) + ": asignado a " + x.A + "  →  embarca en " + x.L.Barco));
            if (h.Count > 15) det += "\n… y " + (h.Count - 15) + " más";
            var r = MessageBox.Show(w, (h.Count == 1 ? "Embarca en un barco distinto del asignado en la nómina:" : h.Count + " tripulantes embarcan en un barco distinto del asignado en la nómina:") + "\n\n" + det +
                "\n\n¿Es un cambio DEFINITIVO de barco o TEMPORAL (préstamo para este viaje)?\n\nSí  =  DEFINITIVO: pasa a ese barco. Se actualiza la nómina de CALNEVEX y queda en la lista «Cambios de barco para Talento Humano».\nNo  =  TEMPORAL: solo este viaje. El barco asignado no cambia; en el panel sale como prestado.\nCancelar  =  no guardar.",
                "CALNEVEX - Cambio de barco", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Null means cancel, so nothing should be saved. An empty set means save with no
            // definitive changes, so callers must tell the two apart.
            if (r == DialogResult.Cancel) return null;
            // The single answer applies to every listed worker, and there is no choice per person.
            if (r == DialogResult.Yes) foreach (var x in h) marcadas.Add(x.L.Cedula);
            return marcadas;
        }
        // Si el trabajador ya está asignado al barco nuevo, no se apunta nada.
        public static void Aplicar(string ced, string barcoNuevo, string claveMov)
        {
            Db.Sincronizar("Nomina", TABLA);
            Registro r = Srv.FilaNomina(ced); if (r == null) return;
            List<string> barcos = Tripulacion.Barcos();
            string dep = r["DEPARTAMENTO"];
            // This compares the exact ship text returned by BarcoDe. If it already equals
            // barcoNuevo, no payroll edit and no change record are made.
            if (Tripulacion.BarcoDe(dep, barcos) == barcoNuevo) return;

            // Como se escribe en la hoja: se reutiliza la escritura que ya usan el resto de los barcos (la que
            // aparece con más frecuencia no vacía del barco nuevo); si es nueva, el texto del propio barco.
            string nuevo = (from x in Db.T("Nomina").Filas.Values where Tripulacion.BarcoDe(x["DEPARTAMENTO"], barcos) == barcoNuevo
                            group x by x["DEPARTAMENTO"].Trim() into g orderby g.Count() descending select g.Key).FirstOrDefault() ?? barcoNuevo;

            // The payroll row is edited on a copy and then saved, and the department is stored in
            // upper case.
            Registro s = r.Copia(); s.Set("DEPARTAMENTO", nuevo.ToUpperInvariant());
            Db.Guardar(s, false);

            // The key has one-second resolution, so it is unique per cédula per second.
            Registro c = T.Nuevo("CB-" + DateTime.Now.ToString("yyMMdd-HHmmss") + "-" + Txt.Cedula(ced));
            c.Set("CEDULA", Txt.Cedula(ced)); c.Set("TRABAJADOR", r["NOMBRE COMPLETO"]); c.Set("EMPRESA", r["NOMBRE_EMPRESA"]);
            // DE keeps the department text as it was before the change, and A keeps the text
            // written to payroll. Conflictos compares the file against both.
            c.Set("FECHA", DateTime.Now); c.Set("DE", dep); c.Set("A", nuevo.ToUpperInvariant()); c.Set("MOVIMIENTO", claveMov ?? "");
            // The session user's initials are used when there is a session, and Db.Usuario
            // otherwise.
            c.Set("USUARIO", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario); c.Set("ESTADO", PENDIENTE);
            Db.Guardar(c, false);
        }
        /// <summary>
        /// Oldest first, by FECHA.
        /// </summary>
        public static List<Registro> Pendientes() { return Todos.Where(r => r["ESTADO"] == PENDIENTE).OrderBy(r => r.Fecha("FECHA")).ToList(); }

        // Cédulas a las que se les mantiene el barco nuevo al importar la nómina (Sí) — no se les revierte aunque el archivo siga trayendo el anterior.
        static readonly HashSet<string> mantener = new HashSet<string>();
        /// <summary>
        /// Filled by Conflictos and written out by DespuesDeImportarNomina.
        /// </summary>
        static List<Registro> confirmar = new List<Registro>();
        /// <summary>
        /// Filled by Decidir when the file's ship is accepted, and written out by
        /// DespuesDeImportarNomina.
        /// </summary>
        static List<Registro> revertir = new List<Registro>();

        public static bool Mantener(string ced) { return mantener.Contains(Txt.Cedula(ced)); }

        // Antes de importar la nómina, pregunta qué hacer con los tripulantes para los que el archivo trae el barco anterior
        // a un cambio reciente registrado en CALNEVEX. Devuelve false si se cancela la importación.
        public static bool RevisarNomina(IWin32Window w, ImportNomina.Hoja h, Dictionary<string, int> mapa, DateTime fechaArchivo)
        {
            List<Registro> c = Conflictos(h, mapa, fechaArchivo);
            if (c.Count == 0) return true;
            // Only the first 20 conflicts are listed. With 23 the dialog adds "… y 3 más".
            string det = string.Join("\n", c.Take(20).Select(x => "•  " + x["TRABAJADOR"] + ": en CALNEVEX pasó a " + x["A"] + " el " + Seg.F(x.Fecha("FECHA")) + "; el archivo trae " + x["DE"]));
            if (c.Count > 20) det += "\n… y " + (c.Count - 20) + " más";
            var r = MessageBox.Show(w,
                "El archivo de nómina (" + fechaArchivo.ToString("dd/MM/yyyy HH:mm") + ") trae el barco ANTERIOR de " + c.Count + " tripulante(s) con un cambio de barco reciente registrado en CALNEVEX:\n\n" + det +
                "\n\nSí  =  mantener el barco de CALNEVEX (Talento Humano aún no lo actualiza).\nNo  =  aceptar el barco del archivo de Talento Humano (el cambio queda como revertido).\nCancelar  =  no importar.",
                "CALNEVEX - Cambios de barco", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (r == DialogResult.Cancel) return false;
            // Decidir must run before the import reads the file, so that Mantener already answers
            // for these cédulas.
            Decidir(c, r == DialogResult.Yes);
            return true;
        }
        // Aplica las respuestas (Sí/No) a los conflictos, para que el archivo ya muestre el barco correcto durante la importación.
        public static void Decidir(List<Registro> conflictos, bool mantenerCalnevex)
        {
            // One answer covers every conflict. Sí keeps CALNEVEX's ship for all listed cédulas, which
            // the import checks through Mantener.
            if (mantenerCalnevex) { foreach (var r in conflictos) mantener.Add(Txt.Cedula(r["CEDULA"])); }
            else revertir.AddRange(conflictos);
        }
        // Cambios pendientes para los que el archivo trae el barco anterior, si el cambio es posterior al archivo o reciente;
        // los que el archivo ya trae con el barco nuevo quedan para confirmar.
        public static List<Registro> Conflictos(ImportNomina.Hoja h, Dictionary<string, int> mapa, DateTime fechaArchivo)
        {
            // Conflictos starts a new import round. It clears the static state that Decidir fills
            // and DespuesDeImportarNomina consumes. The expected order is Conflictos, then Decidir
            // (through RevisarNomina), then the import, then DespuesDeImportarNomina. Calling
            // Conflictos again in between discards the earlier decisions.
            mantener.Clear();
            confirmar = new List<Registro>(); revertir = new List<Registro>();
            var lista = new List<Registro>();
            // If the file has no DEPARTAMENTO or CEDULA column, there are no conflicts and nothing
            // to confirm. The state has already been cleared by this point, so a later
            // DespuesDeImportarNomina marks nothing.
            if (!mapa.TryGetValue("DEPARTAMENTO", out int iDep) || iDep < 0 || !mapa.TryGetValue("CEDULA", out int iC) || iC < 0) return lista;
            // A failed sync is ignored, and the check runs against the records already loaded.
            try { Db.Sincronizar(TABLA); } catch { }
            // Only the latest pending change per cédula is compared with the file. Older pending
            // entries for the same worker are never confirmed or reverted here.
            var pend = Todos.Where(r => r["ESTADO"] == PENDIENTE).GroupBy(r => Txt.Cedula(r["CEDULA"])).ToDictionary(g => g.Key, g => g.OrderBy(r => r.Fecha("FECHA")).Last());
            if (pend.Count == 0) return lista;
            List<string> barcos = Tripulacion.Barcos();
            // Two departments match if their normalized text is equal or if both map to the same
            // ship. The non-empty check stops two departments that map to no ship from counting as
            // the same place.
            Func<string, string, bool> mismaUbicacion = (dep, x) => Txt.Norm(dep) == Txt.Norm(x) || (Tripulacion.BarcoDe(dep, barcos) != "" && Tripulacion.BarcoDe(dep, barcos) == Tripulacion.BarcoDe(x, barcos));
            for (int f = h.FilaEncabezado + 1; f < h.Filas.Count; f++)
            {
                var c = h.Filas[f]; string ced = ImportNomina.CedulaValida(iC < c.Length ? c[iC] : ""); if (ced == "") continue;
                Registro p;
                if (!pend.TryGetValue(ced, out p)) continue;
                string dep = iDep < c.Length ? c[iDep].Trim() : ""; if (dep == "") continue;
                // When the file already shows the new ship, the change is confirmed whatever its
                // date.
                if (mismaUbicacion(dep, p["A"])) confirmar.Add(p);
                else if (mismaUbicacion(dep, p["DE"]) && (p.Fecha("FECHA") > fechaArchivo || (DateTime.Now - p.Fecha("FECHA")).TotalDays < DiasProteccion)) lista.Add(p);
            }
            return lista;
        }
        // Tras importar la nómina, el cambio queda confirmado (la nómina ya trae el barco nuevo) o revertido (se aceptó el barco del archivo),
        // y deja de aparecer como pendiente en la lista de «Cambios de barco para Talento Humano».
        public static void DespuesDeImportarNomina()
        {
            foreach (var c in confirmar) Marcar(c, ACTUALIZADO, "La nómina de Talento Humano ya trae el barco nuevo");
            foreach (var c in revertir) Marcar(c, REVERTIDO, "Se aceptó el barco del archivo de nómina");
            mantener.Clear(); confirmar = new List<Registro>(); revertir = new List<Registro>();
        }
        /// <summary>
        /// The record is saved as a copy with the new ESTADO and FECHA_ESTADO, so it no longer
        /// counts as pending.
        /// </summary>
        public static void Marcar(Registro c, string estado, string obs)
        {
            Registro r = c.Copia(); r.Set("ESTADO", estado); r.Set("FECHA_ESTADO", DateTime.Now);
            // Each status change adds a new note after any existing ones, separated by " | " and
            // tagged with who made it.
            r.Set("OBSERVACION", (r["OBSERVACION"] != "" ? r["OBSERVACION"] + " | " : "") + obs + " (" + (Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario) + ")");
            Db.Guardar(r, false);
        }

        // ---------------- Correos ----------------
        static string Td(string s) { return "<td style='border:1px solid #bbb;padding:3px 6px'>" + Correo.Html(s) + "</td>"; }
        static string Th(string s) { return "<th style='border:1px solid #bbb;padding:3px 6px;background:#DDEBF7;text-align:left'>" + Correo.Html(s) + "</th>"; }
        /// <summary>
        /// Every header and cell is HTML-encoded through Correo.Html. Rows are written as given, so
        /// a row with fewer cells than the header stays short.
        /// </summary>
        public static string TablaHtml(string[] cab, IEnumerable<string[]> filas)
        {
            var sb = new StringBuilder("<table style='border-collapse:collapse;font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;font-size:10pt'><tr>");
            foreach (var c in cab) sb.Append(Th(c));
            sb.Append("</tr>");
            foreach (var f in filas) { sb.Append("<tr>"); foreach (var c in f) sb.Append(Td(c)); sb.Append("</tr>"); }
            return sb.Append("</table>").ToString();
        }
        // Un correo por empresa con la tabla de los cambios; los cambios quedan marcados como enviados.
        public static int CorreoTalentoHumano(IWin32Window w, List<Registro> cambios)
        {
            int n = 0;
            // Changes are grouped by EMPRESA. An empty company still gets its own mail, just
            // without the company name in the text.
            foreach (var g in cambios.GroupBy(c => c["EMPRESA"]))
            {
                var cab = new[] { "Trabajador", "Cédula", "Barco anterior", "Barco nuevo", "Fecha del cambio" };
                string cuerpo = "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimados,<br><br>Para actualizar en la nómina, el Servicio Médico Ocupacional registró los siguientes <b>cambios definitivos de barco</b>" + (g.Key != "" ? " de <b>" + Correo.Html(g.Key) + "</b>" : "") + ":</p>" +
                    TablaHtml(cab, g.Select(c => new[] { c["TRABAJADOR"], c["CEDULA"], c["DE"], c["A"], Seg.F(c.Fecha("FECHA")) })) +
                    "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Saludos cordiales.</p>";
                Correo.Mostrar(Cat.CorreosPorRol(g.Key, Envios.RolesTTHH), "", "Cambios de barco de tripulantes para actualizar en nómina - " + DateTime.Today.ToString("dd/MM/yyyy"), cuerpo, null);
                // ENVIADO is set on every change in the group as soon as the mail is shown,
                // whether or not it is actually sent.
                foreach (var c in g) { Registro r = c.Copia(); r.Set("ENVIADO", DateTime.Now); Db.Guardar(r, false); }
                n++;
            }
            // Returns the number of mails, one per company, not the number of changes.
            return n;
        }
        // Estado de la selección: la tabla en el cuerpo y, si se pide, un PDF como adjunto.
        public static void CorreoEstado(IWin32Window w, List<Tripulacion.Fila> filas, string para, string cc, string asunto, bool pdf)
        {
            var att = new List<string>();
            // The PDF path is only added when one is asked for. Otherwise the attachment list is
            // empty, not null.
            if (pdf) att.Add(Tripulacion.InformePdf(filas, "selección de " + filas.Count + " tripulante(s)"));
            var cab = new[] { "Trabajador", "Cédula", "Barco asignado", "Barco actual", "Estado", "Desde", "FEMO", "Cert. pendiente", "Baja médica", "Reintegro", "Accidente abierto", "Restricción" };
            // Diagnoses and restriction details are left out of the mail. Only yes/no marks and
            // dates are shown.
            string cuerpo = "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimados,<br><br>Se envía el estado de <b>" + filas.Count + " tripulante(s)</b> al " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + ":</p>" +
                TablaHtml(cab, filas.Select(f => new[] { f.Nombre, f.Cedula, f.BarcoNomina, f.Barco + (f.Prestado ? " (préstamo)" : ""), f.Estado, Seg.F(f.Desde), f.Femo + (Seg.HayFecha(f.FemoVence) ? " (vence " + Seg.F(f.FemoVence) + ")" : ""), f.CertPendiente, f.Baja == "" ? "" : f.Baja + " hasta " + Seg.F(f.BajaHasta), Seg.F(f.Reintegro), f.Accidente != "" ? "SÍ" : "", f.HayRestriccion ? "SÍ" + (Seg.HayFecha(f.RestriccionHasta) ? " (hasta " + Seg.F(f.RestriccionHasta) + ")" : "") : "" })) +
                "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;font-size:9pt;color:#555'>Por confidencialidad no se incluyen diagnósticos ni el detalle de las restricciones; para su alcance consulte al servicio médico.</p><p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Saludos cordiales.</p>";
            Correo.Mostrar(para, cc, asunto, cuerpo, att);
        }
    }
}
