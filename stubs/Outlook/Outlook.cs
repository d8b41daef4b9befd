// STAND-IN for Microsoft Outlook (not the real program). Compiled in only where Office is absent
// (Linux/Mono). It offers the members CALNEVEX drives by late binding: Outlook.Application with
// CreateItem(0) → a mail item (To, CC, Subject, HTMLBody, Attachments.Add, Display, Send) and
// Session.SendAndReceive. Nothing is mailed: Display keeps the message as a draft and Send as a sent
// item, each an .eml file (HTML body, attachments in base64) under
// <temp>/CALNEVEX-Outlook/Borradores or /Enviados, so a try can read what the program wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Outlook
{
    public class Application
    {
        public static string Carpeta { get { return Path.Combine(Path.GetTempPath(), "CALNEVEX-Outlook"); } }

        public object CreateItem(object tipo) { return new MailItem(); }   // 0 = olMailItem

        public NameSpace Session { get; } = new NameSpace();
    }

    public class NameSpace
    {
        public void SendAndReceive(object mostrarProgreso) { }
    }

    public class Attachments
    {
        internal readonly List<string> Rutas = new List<string>();
        internal MailItem Item;
        public int Count { get { return Rutas.Count; } }
        public object Add(object ruta) { Rutas.Add(Convert.ToString(ruta)); Item.Actualizar(); return ruta; }
    }

    public class MailItem
    {
        string to = "", cc = "", subject = "", html = "";
        string borrador;   // archivo del borrador mientras el mensaje está abierto (tras Display)

        public MailItem() { Attachments = new Attachments { Item = this }; }

        public string To { get { return to; } set { to = value ?? ""; Actualizar(); } }
        public string CC { get { return cc; } set { cc = value ?? ""; Actualizar(); } }
        public string Subject { get { return subject; } set { subject = value ?? ""; Actualizar(); } }
        // Sin firma predeterminada: el cuerpo empieza vacío.
        public string HTMLBody { get { return html; } set { html = value ?? ""; Actualizar(); } }
        public Attachments Attachments { get; }

        // La ventana del mensaje queda abierta: lo que se cambie después se ve en el borrador.
        public void Display(object modal)
        {
            if (borrador == null) borrador = Nuevo("Borradores");
            Actualizar();
        }

        public void Send()
        {
            if (borrador != null) { File.Delete(borrador); borrador = null; }
            Escribir(Nuevo("Enviados"), false);
        }

        internal void Actualizar() { if (borrador != null) Escribir(borrador, true); }

        string Nuevo(string carpeta)
        {
            string dir = Path.Combine(Application.Carpeta, carpeta);
            Directory.CreateDirectory(dir);
            string nombre = new string(subject.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').Take(60).ToArray());
            return Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + "_" + nombre + ".eml");
        }

        void Escribir(string ruta, bool borradorSinEnviar)
        {
            string limite = "=_CALNEVEX_" + Guid.NewGuid().ToString("N");
            var sb = new StringBuilder();
            sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
            sb.Append("To: ").Append(to).Append("\r\n");
            if (cc != "") sb.Append("Cc: ").Append(cc).Append("\r\n");
            sb.Append("Subject: ").Append(Encabezado(subject)).Append("\r\n");
            if (borradorSinEnviar) sb.Append("X-Unsent: 1\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(limite).Append("\"\r\n\r\n");
            sb.Append("--").Append(limite).Append("\r\n");
            sb.Append("Content-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n");
            sb.Append(html).Append("\r\n");
            foreach (string f in Attachments.Rutas)
            {
                string n = Path.GetFileName(f);
                sb.Append("--").Append(limite).Append("\r\n");
                sb.Append("Content-Type: application/octet-stream; name=\"").Append(Encabezado(n)).Append("\"\r\n");
                sb.Append("Content-Disposition: attachment; filename=\"").Append(Encabezado(n)).Append("\"\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
                sb.Append(Convert.ToBase64String(File.ReadAllBytes(f), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
            }
            sb.Append("--").Append(limite).Append("--\r\n");
            File.WriteAllText(ruta, sb.ToString(), new UTF8Encoding(false));
        }

        // Encabezado con tildes según RFC 2047.
        static string Encabezado(string s)
        {
            return s.All(ch => ch < 128) ? s : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
        }
    }
}
