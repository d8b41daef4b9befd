/*
 * Builds the outgoing messages of the occupational medical service and hands them to Outlook,
 * WhatsApp or a generated PDF. Recipient lists come from Cat lookups by role or by area, merged
 * with Cat.Unir. The builders AlPaciente, NotificacionTTHH and OrdenAGarita each return a
 * CorreoSalida, and Mostrar opens those as Outlook drafts in order. NotificarDescanso chains the
 * steps: it loads the patient, renders the notification PDF with NotificacionDescanso, formats the
 * period with Periodo and shows one mail to the boss and HR. Neither the HR mail body nor the
 * notification PDF built here has a diagnosis field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Un correo que se prepara: destinatarios, asunto, cuerpo y adjuntos.</summary>
    public class CorreoSalida
    {
        /// <summary>
        /// Mostrar appends this phrase after "para el envío" in its error messages, so it must read
        /// as a destination phrase.
        /// </summary>
        public string Etiqueta = "";                // para mensajes al usuario: "al paciente", "a TTHH", "a garita"
        /// <summary>
        /// Para and CC hold whole recipient strings; Mostrar calls Trim on both, so they must stay
        /// non-null, which the "" initializers ensure.
        /// </summary>
        public string Para = "";
        public string CC = "";
        public string Asunto = "";
        public string Cuerpo = "";
        /// <summary>
        /// File paths handed straight to Correo.Mostrar; the builders check existence only for the
        /// lists they filter with File.Exists.
        /// </summary>
        public List<string> Adjuntos = new List<string>();
    }

    /// <summary>
    /// Prepara los correos de cada destinatario (paciente, Talento Humano y jefe,
    /// garita) y los muestra en Outlook. Todo va en UN SOLO correo por destinatario.
    /// La notificación a Talento Humano y al jefe no lleva el diagnóstico.
    /// </summary>
    public static class Envios
    {
        // ------------------------------------------------------------------
        // DESTINATARIOS — por puesto y por empresa
        // ------------------------------------------------------------------

        public static readonly string[] RolesTTHH = { "*TALENTO HUMANO*", "*NOMINA*", "*TRABAJADOR*SOCIAL*" };

        /// <summary>
        /// Matches any of the three RolesTTHH patterns within the patient's company; Jefe instead
        /// resolves by company and area.
        /// </summary>
        public static string TTHH(Paciente p)       { return Cat.CorreosPorRol(p.Empresa, RolesTTHH); }
        public static string Jefe(Paciente p)       { return Cat.CorreoDeArea(p.Empresa, p.Area); }
        public static string Dispensario(Paciente p)
        {
            // An empty string means no address was found, which is why the fallback compares
            // against "" rather than null.
            string d = Cat.CorreosPorRol(p.Empresa, "*DISPENSARIO*");
            // si la empresa no tiene dispensario propio, el de más arriba (todas las empresas)
            return d != "" ? d : Cat.CorreosPorRol("", "*DISPENSARIO*");
        }
        public static string Garita(Paciente p)     { return Cat.CorreosPorRol(p.Empresa, "*GARITA*"); }

        /// <summary>
        /// Short name for the HR subject: "PEREZ LOPEZ JUAN CARLOS" (4+ words) gives w[2]+w[0] =
        /// "JUAN PEREZ"; "PEREZ LOPEZ JUAN" (2–3 words) gives last+first = "JUAN PEREZ"; one word
        /// or none returns Nombre unchanged, possibly null.
        /// </summary>
        public static string Corto(Paciente pa)
        {
            var w = (pa.Nombre ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return w.Length >= 4 ? w[2] + " " + w[0]
                 : w.Length >= 2 ? w[w.Length - 1] + " " + w[0] : pa.Nombre;
        }

        public static bool CorreoValido(string c)
        {
            return !string.IsNullOrWhiteSpace(c)
                && System.Text.RegularExpressions.Regex.IsMatch(c.Trim(), @"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$");
        }

        // ------------------------------------------------------------------
        // cuerpos
        // ------------------------------------------------------------------

        private static string P(string html)
        { return "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>" + html + "</p>"; }
        /// <summary>
        /// Both cells are inserted as raw HTML; callers escape values with Correo.Html, except the
        /// cedula and the fixed labels.
        /// </summary>
        private static string Fila(string a, string b)
        { return "<tr><td style='background-color:#DDEBF7;'><b>" + a + "</b></td><td>" + b + "</td></tr>"; }

        /// <summary>Los documentos van al paciente. </summary>
        public static CorreoSalida AlPaciente(Paciente pa, IEnumerable<string> pdfs, bool reposo)
        {
            // An invalid or missing patient address leaves Para and CC both empty, so Mostrar
            // reports the problem instead of opening a draft without a recipient.
            var c = new CorreoSalida { Etiqueta = "al paciente", Para = CorreoValido(pa.Correo) ? pa.Correo.Trim() : "",
                                       Asunto = "Sus documentos médicos - Servicio Médico Ocupacional" };
            // Paths that do not exist are dropped silently; pdfs itself must not be null.
            c.Adjuntos.AddRange(pdfs.Where(File.Exists));
            c.Cuerpo = P("Estimado(a) <b>" + Correo.Html(pa.Nombre) + "</b>:<br><br>"
              + "Le enviamos los documentos de su atención en el Servicio Médico Ocupacional"
              + (reposo ? ", incluido su <b>certificado médico de reposo</b>" : "") + ".<br><br>"
              + "Estos documentos contienen información de su salud y son <b>solo para usted</b>. A Talento Humano y a su "
              + "jefe inmediato se les comunicó únicamente lo necesario (fechas del descanso, sin diagnóstico).<br><br>"
              + "Saludos,<br><b>Servicio Médico Ocupacional</b>");
            return c;
        }

        /// <summary>Lo de TTHH y el jefe: la notificación del permiso. Sin diagnóstico.</summary>
        public static CorreoSalida NotificacionTTHH(Paciente pa, string pdfNotif, IEnumerable<string> extras,
                                                    string tipo, string periodo)
        {
            // The boss and HR go together in Para and the dispensary in CC; the subject uses the
            // short name and the cedula.
            var c = new CorreoSalida
            {
                Etiqueta = "a Talento Humano y al jefe",
                Para = Cat.Unir(Jefe(pa), TTHH(pa)),
                CC = Dispensario(pa),
                Asunto = "Notificación de descanso médico - " + Corto(pa) + " - CI " + pa.Cedula
            };
            // The notification PDF is added without an existence check, unlike the extras below.
            if (pdfNotif != null) c.Adjuntos.Add(pdfNotif);
            if (extras != null) c.Adjuntos.AddRange(extras.Where(File.Exists));

            // The closing sentence mentions workplace indications only when extras has at least
            // one item; the HTML table carries only identity, permit type and period.
            c.Cuerpo = P("Estimados,<br><br>Se notifica la emisión de <span style='background-color: yellow;'>"
                + "<b>DESCANSO MÉDICO</b></span> al colaborador:")
              + "<table border='1' cellpadding='4' style='border-collapse:collapse;font-family:Calibri,Arial;font-size:10pt;'>"
              + Fila("Colaborador", Correo.Html(pa.Nombre)) + Fila("Cédula", pa.Cedula)
              + Fila("Empresa / Área", Correo.Html(pa.Empresa + " / " + pa.Area))
              + Fila("Tipo de permiso", "<b>" + Correo.Html(tipo) + "</b>")
              + Fila("Período", Correo.Html(periodo))
              + "</table>"
              + P("Se adjunta la notificación (con código QR de verificación)"
                  + (extras != null && extras.Any() ? " y las indicaciones / restricciones para el puesto" : "")
                  + ". Por confidencialidad (Ley Orgánica de Protección de Datos Personales) no se incluye el "
                  + "diagnóstico: el certificado médico lo conserva el colaborador.<br><br>Saludos,<br><b>Servicio Médico Ocupacional</b>");
            return c;
        }

        /// <summary>Lo de garita.</summary>
        public static CorreoSalida OrdenAGarita(Paciente pa, string pdfOrden, DatosOrden o, Persona med)
        {
            // For a rest order, the copy passed to Srv.CuerpoOrden replaces Motivo with the fixed
            // label "DESCANSO MÉDICO" and blanks Detalle, so the free-text detail stays out of the
            // gatehouse mail; other orders pass both through.
            return new CorreoSalida
            {
                Etiqueta = "a garita (orden de salida)",
                Para = Garita(pa),
                CC = Cat.Unir(TTHH(pa), Dispensario(pa)),
                Asunto = "Orden de salida - " + pa.Nombre + " - " + (o.EsReposo ? "DESCANSO MÉDICO" : (o.Motivo ?? "").ToUpperInvariant()),
                Cuerpo = Srv.CuerpoOrden(pa, new DatosOrden { Numero = o.Numero,
                            Motivo = o.EsReposo ? "DESCANSO MÉDICO" : o.Motivo,
                            Detalle = o.EsReposo ? "" : o.Detalle,
                            Desde = o.Desde, Hasta = o.Hasta, Dias = o.Dias,
                            HoraSalida = o.HoraSalida, EsReposo = o.EsReposo }, med),
                Adjuntos = new List<string> { pdfOrden }
            };
        }

        // ------------------------------------------------------------------
        // mostrar en Outlook
        // ------------------------------------------------------------------

        /// <summary>Muestra en Outlook cada correo que tenga destinatarios (sin enviar nada solo).</summary>
        public static void Mostrar(IWin32Window owner, IEnumerable<CorreoSalida> correos)
        {
            // Mails are shown in the order given; each opens as a draft for the user to send.
            foreach (var c in correos)
            {
                // A mail with no recipients is reported and skipped, and the loop moves on to the
                // next one.
                if (c.Para.Trim() == "" && c.CC.Trim() == "")
                { Tema.Error(owner, "No hay correos configurados para el envío " + c.Etiqueta + ".\nAgréguelos en "
                    + "Administración > Correos. El documento quedó guardado en la carpeta del paciente."); continue; }
                // A failure here stops the loop with break, so later mails in the list are not
                // opened.
                try { Correo.Mostrar(c.Para, c.CC, c.Asunto, c.Cuerpo, c.Adjuntos); }
                catch (Exception ex)
                { Tema.Error(owner, "No se pudo abrir Outlook para el envío " + c.Etiqueta + ": " + ex.Message); break; }
            }
        }

        /// <summary>Abre WhatsApp con el mensaje, y la carpeta con los documentos para adjuntarlos.</summary>
        public static void WhatsAppPaciente(IWin32Window owner, Paciente pa, IList<string> pdfs, bool reposo)
        {
            // Only digits are kept, then a leading 0 becomes the 593 prefix: "099 123 4567" →
            // "0991234567" → "593991234567".
            string num = new string((pa.Telefono ?? "").Where(char.IsDigit).ToArray());
            if (num.StartsWith("0")) num = "593" + num.Substring(1);          // celular Ecuador
            // The length check runs after prefixing; anything under 9 digits is rejected before
            // WhatsApp opens.
            if (num.Length < 9) { Tema.Error(owner, "El paciente no tiene un teléfono válido registrado. "
                + "Escríbalo en la consulta (Teléfono del paciente)."); return; }

            // The asterisks make the header bold in WhatsApp; the reposo wording adds "y otros
            // documentos" only when more than one PDF is passed.
            string msg = "*SERVICIO MÉDICO OCUPACIONAL" + (pa.Empresa != "" ? " - " + pa.Empresa.ToUpperInvariant() : "") + "*\n\n"
                       + "Hola " + pa.Nombre + ", le enviamos los documentos de su atención"
                       + (reposo ? " (certificado médico de reposo" + (pdfs.Count > 1 ? " y otros documentos)" : ")") : "")
                       + ". Son información de su salud y son solo para usted.";
            try
            {
                // The text is escaped with Uri.EscapeDataString so newlines and accents survive in
                // the wa.me query string.
                System.Diagnostics.Process.Start("https://wa.me/" + num + "?text=" + Uri.EscapeDataString(msg));
                // Only the folder of the first PDF is opened, with that file selected; PDFs are
                // never attached automatically.
                if (pdfs.Count > 0 && File.Exists(pdfs[0]))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + pdfs[0] + "\"");
                Tema.Info(owner, "Se abrió WhatsApp con el mensaje y la carpeta con los documentos.\n"
                                 + "Arrastre los PDF al chat del paciente para adjuntarlos.");
            }
            catch (Exception ex) { Tema.Error(owner, "No se pudo abrir WhatsApp: " + ex.Message); }
        }

        /// <summary>¿Este documento es del papeleo que va a empresa / personal?</summary>
        public static bool ParaEmpresa(string archivo)
        {
            // The name is passed through Txt.Norm and its spaces are turned into underscores, then
            // checked by substring, so "OS-" or "APTITUD" anywhere in the name counts.
            string n = Txt.Norm(Path.GetFileNameWithoutExtension(archivo ?? "")).Replace(" ", "_");
            string[] partes = { "ORDENSALIDA", "ORDEN_SALIDA", "OS-", "NOTIFICACIONDESCANSO",
                                "NOTIFICACION_DESCANSO", "INDICACIONES", "COPIA_TTHH", "APTITUD" };
            return partes.Any(x => n.Contains(x));
        }

        // ------------------------------------------------------------------
        // la notificación del descanso médico — sin diagnóstico, con QR
        // ------------------------------------------------------------------

        /// <summary>
        /// Lo que reciben Talento Humano y el jefe cuando hay un descanso médico.
        /// Esta notificación NO lleva el diagnóstico
        /// (Ley Orgánica de Protección de Datos Personales); verifica con código QR.
        /// </summary>
        public static string NotificacionDescanso(Paciente pa, string tipo, DateTime ini, DateTime fin, double dias,
                                                  TimeSpan horaSalida, string origen, string referencia,
                                                  string claveDoc, Persona med, string carpeta)
        {
            var t = TiposPermiso.De(tipo);
            // A permit counts as hours when its unit is HORAS or when it lasts a fraction of a
            // day, for example 0.5 days.
            bool porHoras = t.Unidad == "HORAS" || (dias > 0 && dias < 1);

            var doc = new DocFormato("NOTIF_DESCANSO", "Notificación de descanso médico", pa.Empresa, pa.Cedula);
            doc.Seccion("Datos del colaborador");
            doc.Fila("Colaborador:", pa.Nombre + "      C.I.: " + pa.Cedula, null, null);
            doc.Fila("Empresa:", pa.Empresa, "Área:", pa.Area);
            doc.Fila("Puesto:", pa.Puesto, null, null);
            doc.Espacio(4f);

            doc.Seccion("Descanso médico");
            doc.Fila("Tipo de permiso:", tipo, null, null);
            doc.Fila("Grupo:", t.Grupo, "Pago:", t.Paga);

            string periodoTxt;
            if (porHoras)
            {
                // Days are converted at 8 hours each: 0.5 days gives 4 hours, and with a 14:00
                // departure the range runs to 18:00.
                double h = Math.Round(dias * 8d, 2);
                periodoTxt = h.ToString("0.##") + " hora(s) el " + Seg.F(ini)
                           + (horaSalida != TimeSpan.Zero ? ", de " + Seg.HoraTxt(horaSalida) + " a " + Seg.HoraTxt(horaSalida.Add(TimeSpan.FromHours(h))) : "");
                doc.Fila("Fecha:", Seg.F(ini), "Horas:", h.ToString("0.##")
                      + (horaSalida != TimeSpan.Zero ? " (" + Seg.HoraTxt(horaSalida) + " a " + Seg.HoraTxt(horaSalida.Add(TimeSpan.FromHours(h))) + ")" : ""));
            }
            else
            {
                // The text built here goes only into the QR lines; the page rows are written
                // separately below.
                periodoTxt = dias.ToString("0.##") + " día(s), del " + Seg.F(ini) + " al " + Seg.F(fin);
                doc.Fila("Desde:", Seg.F(ini), "Hasta:", Seg.F(fin));
                // Days in words use Math.Round, which rounds halves to even, so 2.5 days are
                // written as "dos"-style text for 2, while the number keeps "2.5".
                doc.Fila("Días:", dias.ToString("0.##") + " (" + Txt.NumeroALetras((int)Math.Round(dias)) + ")",
                         "Se reintegra:", Seg.HayFecha(fin) ? Seg.F(fin.AddDays(1)) : "");
            }
            // Origen and referencia come from the caller and are printed as given.
            doc.Fila("Emitido por:", origen, "Referencia:", referencia);
            doc.Espacio(6f);
            // El diagnóstico no va: TTHH no lo necesita para su trámite y no debe conocerlo (Ley de Protección de Datos).
            doc.Parrafo("Por confidencialidad (Ley Orgánica de Protección de Datos Personales y normativa de salud), "
                + "esta notificación no incluye el diagnóstico. El certificado médico con el diagnóstico lo conserva el "
                + "colaborador y se archiva en su historia clínica ocupacional. La autenticidad de esta notificación puede "
                + "verificarse con el código QR" + (referencia != "" ? " (referencia: " + referencia + ")" : "") + ".", 8.5f, false);

            doc.FirmaMedicoCentro(med, 50f);
            // The QR lines repeat identity, type, period and reference, plus the emission time
            // taken when the PDF is built, and the doctor when one is given.
            doc.CodigoQr("NOTIF_DESCANSO", claveDoc, pa.Nombre,
                new[] { "Colaborador: " + pa.Nombre, "CI: " + pa.Cedula, "Tipo: " + tipo, "Período: " + periodoTxt,
                        "Referencia: " + referencia, "Emitido: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm")
                        + (med != null ? " · Dr(a). " + med.Nombre : "") });
            // The file name joins the cedula with the sanitized claveDoc inside carpeta; Guardar's
            // return value is the path that callers attach.
            return doc.Guardar(Docs.Ruta(carpeta, pa.Cedula + "_" + Txt.ArchivoSeguro(claveDoc) + "_NotificacionDescanso"));
        }

        /// <summary>
        /// Follows the same hours-or-days rule and 8-hour day as NotificacionDescanso, but puts the
        /// hour range in parentheses; both must change together or the mail and the PDF will
        /// disagree.
        /// </summary>
        public static string Periodo(string tipo, DateTime ini, DateTime fin, double dias, TimeSpan horaSalida)
        {
            var t = TiposPermiso.De(tipo);
            if (t.Unidad == "HORAS" || (dias > 0 && dias < 1))
            {
                double h = Math.Round(dias * 8d, 2);
                return h.ToString("0.##") + " hora(s) el " + Seg.F(ini)
                     + (horaSalida != TimeSpan.Zero ? " (" + Seg.HoraTxt(horaSalida) + " a " + Seg.HoraTxt(horaSalida.Add(TimeSpan.FromHours(h))) + ")" : "");
            }
            return dias.ToString("0.##") + " día(s), del " + Seg.F(ini) + " al " + Seg.F(fin);
        }

        /// <summary>Emite la notificación del descanso médico y la muestra para el jefe y TTHH.</summary>
        public static void NotificarDescanso(IWin32Window owner, string cedula, string nombre, string tipo,
                                             DateTime ini, DateTime fin, double dias, string origen, string referencia, string claveDoc)
        {
            try
            {
                // A cedula with no stored patient still gets a notice, using a minimal Paciente
                // built from the normalized cedula and the given name.
                var pa = Srv.Paciente(cedula) ?? new Paciente { Cedula = Txt.Cedula(cedula), Nombre = nombre };
                // Checked before any PDF is generated, so a record without a start date or with
                // zero or negative days produces nothing.
                if (!Seg.HayFecha(ini) || dias <= 0) { Tema.Error(owner, "Este registro no tiene fechas o días de descanso."); return; }
                // No departure hour is passed, so an hourly permit shows hours without a time
                // range; the signing doctor is the logged-in user and the file goes under
                // "Notificaciones".
                string pdf = NotificacionDescanso(pa, tipo, ini, fin, dias, TimeSpan.Zero, origen, referencia, claveDoc,
                                                  Sesion.Usuario, "Notificaciones");
                // Only the HR and boss mail is shown; exceptions from PDF creation or lookups land
                // in the catch below.
                Mostrar(owner, new[] { NotificacionTTHH(pa, pdf, null, tipo, Periodo(tipo, ini, fin, dias, TimeSpan.Zero)) });
            }
            catch (Exception ex) { Tema.Error(owner, "No se pudo preparar la notificación: " + ex.Message); }
        }
    }
}
