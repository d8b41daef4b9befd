/*
 * Opens Outlook mail items through late-bound COM calls made with reflection, so no Outlook types
 * are needed at build time. Mostrar and Enviar both attach to a running Outlook or start one, then
 * create a mail item and set its fields by name through Llamar, Leer and Poner. Mostrar leaves a
 * draft open for the user, and in a test copy of the database it blanks the recipients and adds a
 * warning banner. Enviar sends the message straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Calnevex {

    /// <summary>Salida a Outlook por automatización (no la <c>Outlook.Application</c> compilada: así no se
    /// carga la interoperabilidad al instalar y CALNEVEX arranca sin Office).</summary>
    public static class Correo {
        public const string Estilo = "font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;";

        /// <summary>
        /// Every Outlook access goes through InvokeMember, so a wrong member name or a COM failure
        /// surfaces as an exception to the caller rather than at build time.
        /// </summary>
        static object Llamar(object o, string m, params object[] a) =>
            o.GetType().InvokeMember(m, System.Reflection.BindingFlags.InvokeMethod, null, o, a);
        static object Leer(object o, string p) =>
            o.GetType().InvokeMember(p, System.Reflection.BindingFlags.GetProperty, null, o, null);
        static void Poner(object o, string p, object v) =>
            o.GetType().InvokeMember(p, System.Reflection.BindingFlags.SetProperty, null, o, new[] { v });

        public static void Mostrar(string para, string cc, string asunto, string cuerpoHtml, IEnumerable<string> adjuntos) {
            object ol = null;
            // GetActiveObject throws when no Outlook instance is running; the empty catch leaves
            // ol null so a new instance is started below.
            try { ol = Marshal.GetActiveObject("Outlook.Application"); } catch { }
            if (ol == null)
                ol = Activator.CreateInstance(Type.GetType("Outlook.Application") ?? Type.GetTypeFromProgID("Outlook.Application") ?? throw new Exception("Outlook no está instalado en esta computadora."));

            // En una copia de la base esto no va a una persona: el correo trae la advertencia y va
            // con los destinatarios borrados, solo para probar cómo se vería.
            if (Cfg.EsPrueba) {
                // The intended recipients are HTML-encoded into the banner, so para "A" with cc
                // "B" shows as "A | CC: B" as plain text.
                cuerpoHtml = "<p style='color:#c00000'><b>PRUEBA DE CALNEVEX (copia de la base). No enviar.</b> " +
                    "Destinatarios que tendría: " + Html((para ?? "") + (string.IsNullOrEmpty(cc) ? "" : " | CC: " + cc)) + "</p>" + cuerpoHtml;
                para = ""; cc = "";
                asunto = "[PRUEBA - NO ENVIAR] " + asunto;
            }

            // Item type 0 asks Outlook for a mail item.
            object mail = Llamar(ol, "CreateItem", 0);   // olMailItem
            Poner(mail, "To", para ?? "");
            Poner(mail, "CC", cc ?? "");
            Poner(mail, "Subject", asunto);
            // Display(false) returns without waiting for the user. HTMLBody is read only after the
            // item is shown, so whatever Outlook has already placed in it, such as a signature, is
            // kept after the body.
            Llamar(mail, "Display", false);              // no modal
            string firma = Convert.ToString(Leer(mail, "HTMLBody"));
            Poner(mail, "HTMLBody", cuerpoHtml + firma);
            object adj = Leer(mail, "Attachments");
            // A null list counts as no attachments, and paths that do not exist are skipped
            // without any error.
            foreach (var f in adjuntos ?? Enumerable.Empty<string>())
                if (File.Exists(f)) Llamar(adj, "Add", f);
        }

        public static void Enviar(string para, string asunto, string cuerpoHtml) {
            object ol = null;
            try { ol = Marshal.GetActiveObject("Outlook.Application"); } catch { }
            if (ol == null)
                ol = Activator.CreateInstance(Type.GetType("Outlook.Application") ?? Type.GetTypeFromProgID("Outlook.Application") ?? throw new Exception("Outlook no está instalado en esta computadora."));
            object mail = Llamar(ol, "CreateItem", 0);
            Poner(mail, "To", para);
            Poner(mail, "Subject", asunto);
            Poner(mail, "HTMLBody", cuerpoHtml);
            Llamar(mail, "Send");
            // Send only queues the message. The send/receive request helps it leave promptly, and
            // its failure is ignored because the message is already queued.
            try { Llamar(Leer(ol, "Session"), "SendAndReceive", false); } catch { }
        }

        /// <summary>
        /// Null becomes an empty string before encoding, so callers can pass unchecked values.
        /// </summary>
        public static string Html(string s) => WebUtility.HtmlEncode(s ?? "");
    }
}
