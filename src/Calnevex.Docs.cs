/*
 * Produces the printable PDFs of the occupational medical service: an exit order, a rest
 * certificate and work indications. Each public builder fills a DocFormato with sections,
 * label/value rows, paragraphs, signature pairs and a QR summary, then returns whatever Guardar
 * returns for the given path. Paciente and DatosOrden carry the values those builders print, and
 * Ruta supplies a dated output path under the documents folder. The private helpers draw directly
 * on a Pdf using fixed A4 coordinates.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Calnevex {
    /// <summary>Datos del beneficiario que salen en los documentos (llenado por colaborador, cónyuge o hijo).</summary>
    public class Paciente {
        /// <summary>
        /// Every field starts as an empty string, so builders can concatenate and compare with ""
        /// without null checks.
        /// </summary>
        public string Cedula = "", Nombre = "", Puesto = "", Area = "", Empresa = "", Sexo = "", Telefono = "", Correo = "";
        /// <summary>
        /// Zero means the age is unknown; CertificadoReposo then falls back to the record's EDAD
        /// value.
        /// </summary>
        public int Edad;
    }

    /// <summary>Motivo/salida que pueden ir en una orden de salida (y en la tabla de ausencias).</summary>
    public class DatosOrden {
        public string Numero = "", Motivo = "", Detalle = "";
        /// <summary>
        /// Left at DateTime.MinValue, either date prints as blank.
        /// </summary>
        public DateTime Desde, Hasta;         // fecha de salida / fecha de regreso
        /// <summary>
        /// A value between 0 and 1 is shown as hours on an 8-hour day; zero prints nothing.
        /// </summary>
        public double Dias;                    // equivalente: días (o fracción) de permiso
        public bool EsReposo;                 // orden de salida por reposo médico
        /// <summary>
        /// Defaults to the moment the object is created, not to when the order is printed.
        /// </summary>
        public DateTime HoraSalida = DateTime.Now;   // hora exacta de salida de la instalación
    }

    /// <summary>Documentos que se imprimen/guardan en PDF: cada uno en su carpeta
    /// con la fecha de hoy adentro.</summary>
    public static class Docs {
        static readonly System.Drawing.Color Celeste = System.Drawing.Color.FromArgb(221, 235, 247);
        /// <summary>
        /// Side margin in points; with the 595.28 pt A4 width, content runs from 50 to 545.28.
        /// </summary>
        const float M = 50f;

        /// <summary>Nombre de la empresa para la cabecera. Si está vacío, una sola línea
        /// genérica.</summary>
        static string Encabezado(string empresa) =>
            string.IsNullOrWhiteSpace(empresa) ? "SERVICIO MÉDICO OCUPACIONAL" : "SERVICIO MÉDICO OCUPACIONAL - " + empresa.ToUpperInvariant();

        /// <summary>
        /// Centres the header texts at x = 297.64 and returns 145, the y where body content starts.
        /// </summary>
        static float Cabecera(Pdf p, string empresa, string titulo) {
            p.Imagen(Cat.Logo(empresa), M, 30, 150f, 46f);
            p.TextoCentro(595.28f / 2f, 92, Encabezado(empresa), 10.5f, true);
            p.TextoCentro(595.28f / 2f, 112, titulo, 15f, true);
            return 145;
        }
        /// <summary>
        /// Draws a 495.28 pt wide bar spanning the margins, with the title 3 pt lower, and returns
        /// the y for the next row 20 pt further down.
        /// </summary>
        static float Seccion(Pdf p, float y, string titulo) {
            p.Rect(M, y, 595.28f - 100f, 16f, Celeste);
            p.Texto(54, y + 3, titulo, 9.5f, true);
            return y + 20;
        }
        /// <summary>
        /// Labels go at x 54 and values at x 190, with an optional second pair at 350 and 450. A
        /// rule is drawn 13 pt under the text, and rows step by 16 pt.
        /// </summary>
        static float Fila(Pdf p, float y, string etq, string val, string etq2 = null, string val2 = null) {
            p.Texto(54, y, etq, 9.5f, true);
            p.Texto(190, y, val ?? "", 9.5f, false);
            if (etq2 != null) { p.Texto(350, y, etq2, 9.5f, true); p.Texto(450, y, val2 ?? "", 9.5f, false); }
            p.Linea(M, y + 13, 595.28f - M, y + 13, 0.4f, 0.8f);
            return y + 16;
        }
        static void Firma(Pdf p, float x, float y, float ancho, string l1, string l2, bool negrita = true) {
            p.Linea(x, y, x + ancho, y, 0.6f, 0f);
            p.TextoCentro(x + ancho / 2, y + 5, l1 ?? "", 9.5f, negrita);
            if (!string.IsNullOrEmpty(l2)) p.TextoCentro(x + ancho / 2, y + 18, l2, 9f, false);
        }

        /// <summary>Ruta del PDF en la carpeta de documentos: <c>{sub}\{yyyy-MM-dd}\{archivo}.pdf</c>.</summary>
        public static string Ruta(string sub, string archivo) {
            // The result has the form CarpetaDocs\sub\yyyy-MM-dd\name.pdf. Creating a folder that
            // already exists does nothing, so repeated calls on the same day share one folder.
            string carpeta = Path.Combine(Cfg.CarpetaDocs, sub, DateTime.Today.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(carpeta);
            return Path.Combine(carpeta, Txt.ArchivoSeguro(archivo) + ".pdf");
        }

        /// <summary>Orden de salida del Servicio Médico Ocupacional, con las firmas en blanco
        /// y un código QR con los datos de la orden.</summary>
        public static string OrdenSalida(Paciente pa, DatosOrden o, Persona med, string ruta) {
            var d = new DocFormato("ORDEN_SALIDA", o.EsReposo ? "Orden de salida por reposo médico" : "Orden de salida", pa.Empresa, pa.Cedula);
            d.Seccion("Datos de la orden");
            d.Fila("N.º de orden:", o.Numero, "Hora de emisión:", DateTime.Now.ToString("hh:mm tt"));
            d.Espacio(6);
            d.Seccion("Datos del colaborador");
            d.Fila("Colaborador:", pa.Nombre, "Cédula:", pa.Cedula);
            d.Fila("Empresa:", pa.Empresa, "Área / Departamento:", pa.Area);
            d.Fila("Puesto de trabajo:", pa.Puesto);
            d.Espacio(6);
            d.Seccion("Motivo de la salida");
            d.Fila("Motivo:", (o.Motivo ?? "").ToUpperInvariant());
            // Unset dates (MinValue) leave the cells empty instead of printing year 1.
            d.Fila("Desde:", o.Desde > DateTime.MinValue ? o.Desde.ToString("dd/MM/yyyy") : "", "Hasta:", o.Hasta > DateTime.MinValue ? o.Hasta.ToString("dd/MM/yyyy") : "");

            // Fracción de día: se muestra en horas (jornada de 8 h) con la hora de regreso.
            bool horas = o.Dias > 0 && o.Dias < 1;
            // Trace: with Dias 0.5 and HoraSalida 08:00, the row reads "4 (regresa a las 12:00
            // PM)". Dias 2 prints "2", and Dias 0 prints an empty value.
            d.Fila(horas ? "Horas de permiso:" : (o.EsReposo ? "Días de reposo:" : "Días:"),
                   horas ? ((o.Dias * 8).ToString("0.##") + " (regresa a las " + o.HoraSalida.AddHours(o.Dias * 8).ToString("hh:mm tt") + ")")
                         : (o.Dias > 0 ? o.Dias.ToString() : ""),
                   "Hora de salida:", o.HoraSalida.ToString("hh:mm tt"));
            d.Espacio(8);
            string texto = o.EsReposo
                ? "Se autoriza la salida del colaborador de las instalaciones de la empresa por prescripción de reposo médico emitida por el Servicio Médico Ocupacional. El colaborador deberá presentar esta orden en garita y a su jefe inmediato. El certificado médico de reposo se adjunta y se remite a Talento Humano para el registro del ausentismo."
                : "Se autoriza la salida del colaborador de las instalaciones de la empresa por el siguiente motivo: " + (o.Motivo ?? "").ToLowerInvariant() + ". El colaborador deberá presentar esta orden en garita y a su jefe inmediato.";
            d.Parrafo(texto, 10);
            // The Detalle section appears only when text remains after trimming.
            if (!string.IsNullOrWhiteSpace(o.Detalle)) { d.Seccion("Detalle"); d.Parrafo(o.Detalle.Trim(), 10); }

            d.FirmasPar(DocFormato.Medico(med), new[] { pa.Nombre, $"C.I. {pa.Cedula}  ·  Firma del colaborador" }, 60f);
            d.FirmasPar(new[] { "Recibido en garita", "Nombre, firma y hora" },
                        new[] { "Jefe inmediato / Talento Humano", "Nombre y firma" }, M);

            // Trace: Desde and Hasta set with Dias 0.25 gives "Desde d1 hasta d2 (2 hora(s))", and
            // Dias 3 gives "(3 día(s))". If only Hasta is set, the text begins with " hasta".
            string periodo = (o.Desde > DateTime.MinValue ? "Desde " + o.Desde.ToString("dd/MM/yyyy") : "")
                + (o.Hasta > DateTime.MinValue ? " hasta " + o.Hasta.ToString("dd/MM/yyyy") : "")
                + (o.Dias > 0 ? " (" + (o.Dias < 1 ? (o.Dias * 8).ToString("0.##") + " hora(s)" : o.Dias + " día(s)") + ")" : "");
            // The QR repeats the key order data; with a null doctor, the name after "Dr(a)." is
            // blank.
            d.CodigoQr("ORDEN_SALIDA", o.Numero, pa.Nombre, new[] {
                "N.º orden: " + o.Numero, "Colaborador: " + pa.Nombre, "CI: " + pa.Cedula,
                "Motivo: " + (o.Motivo ?? "").ToUpperInvariant(), periodo,
                "Hora de salida: " + o.HoraSalida.ToString("hh:mm tt"),
                "Emitido: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · Dr(a). " + (med != null ? med.Nombre : "")});
            return d.Guardar(ruta);
        }

        /// <summary>Certificado médico de reposo.</summary>
        public static string CertificadoReposo(Paciente pa, Registro h, Persona med, string ruta) {
            var d = new DocFormato("CERT_REPOSO", "Certificado médico de reposo", pa.Empresa, pa.Cedula);
            d.Seccion("Datos del paciente");
            d.Fila("Paciente:", pa.Nombre, "Cédula de identidad:", pa.Cedula);
            // Uses pa.Edad when it is positive, otherwise the record's EDAD value, otherwise
            // nothing.
            d.Fila("Edad:", pa.Edad > 0 ? pa.Edad + " años" : (h["EDAD"] != "" ? h["EDAD"] + " años" : ""),
                   "Teléfono:", pa.Telefono != "" ? pa.Telefono : "No registrado");
            d.Fila("Actividad laboral:", pa.Puesto, "Empresa:", pa.Empresa);
            d.Fila("Tipo de contingencia:", h["TIPO REPOSO"]);
            d.Espacio(10);
            // The cast truncates the value, so 2.9 days prints as 2.
            int dias = (int)h.Num("DÍAS REPOSO");
            DateTime desde = h.Fecha("INICIO REPOSO"), hasta = h.Fecha("FIN REPOSO");
            string cie = h["CÓDIGO CIE-10"], dx = h["DIAGNÓSTICO / DESCRIPCIÓN"];
            d.Parrafo("Certifico que se realizó consulta en el centro médico de la empresa " + pa.Empresa + ", con diagnóstico CIE-10:", 10.5f);
            // The CIE-10 prefix is left out when the code is empty or equals "No encontrado", so
            // only the description prints.
            d.Parrafo((cie != "" && cie != "No encontrado" ? "CIE 10 (" + cie + ") " : "") + dx, 10.5f, true);
            d.Espacio(4);
            // Hourly rest: with 2.5 hours the text reads "2.5 (…)". The words come from
            // Math.Round(2.5), which rounds to even, giving 2.
            if (TiposPermiso.PorHoras(h)) {
                double horas = TiposPermiso.Horas(h);
                var hora = Seg.Hora(h["HORA REPOSO"]);
                d.Parrafo("Se recomienda reposo médico de " + horas.ToString("0.##") + $" ({Txt.NumeroALetras((int)Math.Round(horas))}) hora(s)"
                    + (desde > DateTime.MinValue ? " el " + desde.ToString("dd/MM/yyyy") : "") + ".", 10.5f, true);
                // The time range prints only when HORA REPOSO yields a non-zero time, for example
                // 09:00 plus 2.5 h gives 11:30.
                if (hora != TimeSpan.Zero) d.Parrafo("Desde las " + Seg.HoraTxt(hora) + " hasta las " + Seg.HoraTxt(hora.Add(TimeSpan.FromHours(horas))) + ".", 10.5f);
            } else {
                d.Parrafo($"Se recomienda reposo médico {dias} ({Txt.NumeroALetras(dias)}) días.", 10.5f, true);
                if (desde > DateTime.MinValue) d.Parrafo("Desde: " + desde.ToString("dd/MM/yyyy") + " (" + Txt.FechaEnLetras(desde) + ")", 10.5f);
                if (hasta > DateTime.MinValue) d.Parrafo("Hasta: " + hasta.ToString("dd/MM/yyyy") + " (" + Txt.FechaEnLetras(hasta) + ")", 10.5f);
            }
            d.Espacio(8);
            d.Parrafo("Particular que certifico para los fines pertinentes.", 10.5f);
            d.FirmaMedicoCentro(med, 70f);
            // For hourly rest the QR line omits the " al" end date, because only a single day
            // applies.
            d.CodigoQr("CERT_REPOSO", h.Clave, pa.Nombre, new[] {
                "Paciente: " + pa.Nombre, "CI: " + pa.Cedula,
                "Reposo: " + TiposPermiso.Duracion(h) + ", " + (desde > DateTime.MinValue ? desde.ToString("dd/MM/yyyy") : "") + (TiposPermiso.PorHoras(h) ? "" : " al " + (hasta > DateTime.MinValue ? hasta.ToString("dd/MM/yyyy") : "")),
                "Contingencia: " + h["TIPO REPOSO"], "Dx: " + (cie != "" && cie != "No encontrado" ? cie + " " : "") + dx,
                "Emitido: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · Dr(a). " + (med != null ? med.Nombre : "")});
            return d.Guardar(ruta);
        }

        /// <summary>Indicaciones médicas / restricciones laborales: el médico las emite y el
        /// colaborador las firma.</summary>
        public static string Indicaciones(Paciente pa, Registro h, Persona med, string ruta) {
            var d = new DocFormato("INDICACIONES", "Indicaciones médicas", pa.Empresa, pa.Cedula);
            d.Seccion("Datos del colaborador");
            d.Fila("Nombre:", pa.Nombre, "Cédula:", pa.Cedula);
            d.Fila("Empresa:", pa.Empresa, "Hora:", DateTime.Now.ToString("hh:mm tt"));
            d.Fila("Área / Puesto:", pa.Area + " / " + pa.Puesto);
            d.Espacio(6);
            d.Seccion("Detalle de indicaciones / restricciones laborales");
            d.Parrafo(h["INDICACIONES MÉDICAS"], 10f);
            DateTime vigencia = h.Fecha("DURACIÓN INDICACIÓN");
            d.Espacio(4);
            // When DURACIÓN INDICACIÓN does not parse as a date, its raw text is printed instead.
            d.Fila("Vigencia hasta:", vigencia > DateTime.MinValue ? vigencia.ToString("dd/MM/yyyy") + " (" + Txt.FechaEnLetras(vigencia) + ")" : h["DURACIÓN INDICACIÓN"]);
            d.Espacio(6);
            d.Parrafo("El colaborador declara haber recibido y comprendido las indicaciones y se compromete a cumplirlas; el jefe inmediato debe facilitar su cumplimiento.", 9f);
            d.FirmasPar(DocFormato.Medico(med),
                        new[] { pa.Nombre, $"C.I. {pa.Cedula}  ·  Firma del colaborador" }, 60f);
            d.CodigoQr("INDICACIONES", h.Clave, pa.Nombre, new[] {
                "Colaborador: " + pa.Nombre, "CI: " + pa.Cedula,
                "Vigentes hasta: " + (vigencia > DateTime.MinValue ? vigencia.ToString("dd/MM/yyyy") : h["DURACIÓN INDICACIÓN"]),
                "Indicaciones: " + h["INDICACIONES MÉDICAS"],
                "Emitido: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · Dr(a). " + (med != null ? med.Nombre : "")});
            return d.Guardar(ruta);
        }
    }
}
