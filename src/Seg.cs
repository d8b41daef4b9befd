/*
 * Implements the follow-up features of an occupational medical service over tables reached through
 * Db.T: external referrals with their absence hours, notification emails and WhatsApp link;
 * blood-pressure readings with per-shift summaries and a PDF report; yearly validity of periodic
 * exams from each worker's latest occupational form; and period reports. Most methods read rows as
 * Registro values addressed by column name, compare cedulas through Txt.Cedula and text through
 * Txt.Norm, and treat any date no later than one year after DateTime.MinValue as absent. Hour text
 * goes through Hora into HorasDerivacion, which feeds both the Talento Humano email and the period
 * summary. Vigilancia picks one latest form per cedula and passes every worker through Calcular,
 * producing the same FilaVig rows that OrdenExamenes takes. The reports share EnRango and Coincide
 * for filtering, and ExportarCsv writes whichever grid displays them.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Calnevex
{
    /// <summary>Lógica de los seguimientos: derivaciones externas, control de presión arterial,
    /// vigencia de exámenes periódicos, órdenes de exámenes y reportes.</summary>
    public static class Seg
    {
        /// <summary>
        /// Invariant culture for hour parsing, so "tt" and the time patterns behave the same on any
        /// machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly string[] Motivos =
            { "LABORATORIO EXTERNO", "INTERCONSULTA MÉDICA", "IMAGENOLOGÍA", "TERAPIA FÍSICA" };
        /// <summary>
        /// Referral states; PendienteDe and CitasExternas compare the ESTADO column against
        /// "PENDIENTE" and "CANCELADA" from this set.
        /// </summary>
        public static readonly string[] Estados =
            { "PENDIENTE", "AGENDADO", "REALIZADA", "CANCELADA" };
        public static readonly string[] Operadoras = { "CLARO", "MOVISTAR", "CNT", "TUENTI" };
        public static readonly string[] Especialidades =
        {
            "ALERGOLOGÍA E INMUNOLOGÍA", "CARDIOLOGÍA", "CIRUGÍA GENERAL",
            "CIRUGÍA PLÁSTICA Y RECONSTRUCTIVA", "DERMATOLOGÍA", "ENDOCRINOLOGÍA",
            "FISIOTERAPIA Y REHABILITACIÓN", "GASTROENTEROLOGÍA", "GINECOLOGÍA Y OBSTETRICIA",
            "HEMATOLOGÍA", "IMAGENOLOGÍA / RADIOLOGÍA", "INFECTOLOGÍA", "LABORATORIO CLÍNICO",
            "MEDICINA FAMILIAR", "MEDICINA GENERAL", "MEDICINA INTERNA",
            "MEDICINA OCUPACIONAL / DEL TRABAJO", "NEFROLOGÍA", "NEUMOLOGÍA", "NEUROCIRUGÍA",
            "NEUROLOGÍA", "NUTRICIÓN Y DIETÉTICA", "ODONTOLOGÍA", "OFTALMOLOGÍA",
            "ONCOLOGÍA MÉDICA", "OTORRINOLARINGOLOGÍA", "PEDIATRÍA", "PSICOLOGÍA", "PSIQUIATRÍA",
            "REUMATOLOGÍA", "TRAUMATOLOGÍA Y ORTOPEDIA", "UROLOGÍA", "NINGUNA / OTROS"
        };
        public static readonly string[] ExamenesPeriodicos =
        {
            "Test de drogas en orina", "Biometría", "Glucosa", "Ácido úrico", "Creatinina", "Urea",
            "Triglicéridos", "Colesterol", "TGO", "TGP", "EMO", "Coproparasitario", "VIH", "VDRL",
            "Espirometría", "Audiometría", "Optometría", "Electrocardiograma",
            "RX lumbar y sacra AP y lateral", "RX tórax AP y lateral"
        };

        // Duración de la vigencia del periódico (días) y umbral de alerta.
        public const int DiasVigencia = 365, DiasAlerta = 120;

        // ------------------------------------------------------------ Derivaciones

        public static TimeSpan Hora(string s)
        {
            s = (s ?? "").Trim();
            if (s == "") return TimeSpan.Zero;
            DateTime d;
            foreach (string f in new[] { "H:mm", "HH:mm", "h:mm tt", "hh:mm tt", "H:mm:ss", "h:mm:ss tt" })
                if (DateTime.TryParseExact(s.ToUpperInvariant().Replace(".", ""), f, Inv,
                                           DateTimeStyles.None, out d)) return d.TimeOfDay;
            if (DateTime.TryParse(s, Inv, DateTimeStyles.NoCurrentDateDefault, out d)) return d.TimeOfDay;
            return TimeSpan.Zero;
        }
        public static string HoraTxt(TimeSpan t)
        {
            // Zero prints as empty, mirroring Hora; any other span is added to a fixed day only to
            // reuse DateTime's "HH:mm" formatting, e.g. 13:05.
            return t == TimeSpan.Zero ? "" : new DateTime(2000, 1, 1).Add(t).ToString("HH:mm");
        }
        /// <summary>
        /// Dates not later than one year past DateTime.MinValue print as empty; HayFecha uses the
        /// same cutoff so both agree on what counts as a missing date.
        /// </summary>
        public static string F(DateTime d) { return d > DateTime.MinValue.AddYears(1) ? d.ToString("dd/MM/yyyy") : ""; }
        public static bool HayFecha(DateTime d) { return d > DateTime.MinValue.AddYears(1); }

        /// <summary>Horas de ausentismo de una derivación: si hay hora de salida y de retorno,
        /// se calculan a partir de ellas; si no, se usa el campo "HORAS_AUSENTISMO".</summary>
        public static double HorasDerivacion(Registro d)
        {
            // Computed hours win only when departure is set and return is strictly later:
            // departure 08:00 and return 11:45 give 3.75. A missing, unparseable or earlier return
            // falls back to the stored HORAS_AUSENTISMO number.
            TimeSpan sal = Hora(d["HORA_SALIDA"]), ret = Hora(d["HORA_RETORNO"]);
            if (sal > TimeSpan.Zero && ret > sal)
                return Math.Round((ret - sal).TotalHours, 2);
            return d.Num("HORAS_AUSENTISMO");
        }

        /// <summary>
        /// Live view over the rows of the Derivaciones table; every query below re-enumerates it,
        /// so results reflect the table at call time.
        /// </summary>
        public static IEnumerable<Registro> Derivaciones { get { return Db.T("Derivaciones").Filas.Values; } }

        /// <summary>Última derivación de un paciente (por cédula).</summary>
        public static Registro UltimaDerivacion(string cedula)
        {
            // Both sides go through Txt.Cedula so differently written cedulas compare equal. The
            // newest FECHA_SOLICITUD wins and Version breaks ties; null when the patient has no
            // referral.
            cedula = Txt.Cedula(cedula);
            return Derivaciones.Where(d => Txt.Cedula(d["CEDULA"]) == cedula)
                               .OrderByDescending(d => d.Fecha("FECHA_SOLICITUD")).ThenByDescending(d => d.Version).FirstOrDefault();
        }

        /// <summary>¿Hay una derivación pendiente de la misma especialidad para este paciente?
        /// Se usa para no duplicar: en vez de crear una nueva, se "hereda" el trámite existente.</summary>
        public static Registro PendienteDe(string cedula, string especialidad, string excluirClave)
        {
            // excluirClave removes one row by its key, so a caller saving an existing referral can
            // keep that row from matching itself. Among matches the highest Version is returned;
            // null if none is pending for that specialty.
            cedula = Txt.Cedula(cedula);
            return Derivaciones.Where(d => d.Clave != excluirClave &&
                                           Txt.Cedula(d["CEDULA"]) == cedula &&
                                           Txt.Norm(d["ESTADO"]) == "PENDIENTE" &&
                                           Txt.Norm(d["ESPECIALIDAD"]) == Txt.Norm(especialidad))
                               .OrderByDescending(d => d.Version).FirstOrDefault();
        }

        /// <summary>Recupera los datos del hospital por su nombre.</summary>
        public static string[] Hospital(string nombre)
        {
            // Blank names return null. The trimmed name is first tried as a direct key of the
            // Hospitales table; only on a miss does it scan every row comparing the HOSPITAL
            // column after Txt.Norm. The result is always name, address and map in that order.
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            Registro r;
            if (Db.T("Hospitales").Filas.TryGetValue(nombre.Trim(), out r))
                return new[] { r["HOSPITAL"], r["DIRECCION"], r["MAPA"] };
            r = Db.T("Hospitales").Filas.Values
                  .FirstOrDefault(x => Txt.Norm(x["HOSPITAL"]) == Txt.Norm(nombre));
            return r == null ? null : new[] { r["HOSPITAL"], r["DIRECCION"], r["MAPA"] };
        }

        /// <summary>Averigua la empresa de un trabajador.</summary>
        private static string EmpresaDe(string cedula)
        {
            // Empty string when no patient is found, so callers can test for "" instead of null.
            Paciente p = Srv.Paciente(cedula);
            return p == null ? "" : p.Empresa;
        }

        // ------------------------------------------------------------ Correos de la derivación

        /// <summary>Celda de la tabla del correo: el texto se codifica para HTML.</summary>
        private static string Celda(string v, bool centro = false)
        {
            // Every value goes through Correo.Html before being placed in the cell, so names or
            // diagnoses containing markup characters do not break the table. centro only adds an
            // inline center alignment.
            return "<td" + (centro ? " style='text-align:center;'" : "") + ">" + Correo.Html(v) + "</td>";
        }

        /// <summary>Correo a Estadística Médica para solicitar el agendamiento de la cita.</summary>
        public static void CorreoEstadistica(Registro d)
        {
            // Recipients are resolved per company: the worker's company selects which addresses
            // carrying the ESTADISTICA role pattern receive the request. An unknown worker gives
            // an empty company.
            string empresa = EmpresaDe(d["CEDULA"]);
            string para = Cat.CorreosPorRol(empresa, new[] { "*ESTADISTICA*" });
            // The message is handed to Correo.Mostrar with an empty copy list; the body is one
            // header row and one data row built from the referral with HTML-encoded cells.
            Correo.Mostrar(para, "", "SOLICITUD DE " + d["MOTIVO_SALIDA"] + " - " + d["NOMBRE_COMPLETO"],
                "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimados,<br><br>" +
                "Por medio de la presente, solicito agendamiento para el siguiente paciente:</p>" +
                "<table border='1' cellpadding='5' style='border-collapse:collapse;font-family:Arial,sans-serif;font-size:12px;width:100%;text-align:center;'>" +
                "<tr style='background-color:#DDEBF7;font-weight:bold;'>" +
                "<th>FECHA</th><th>CEDULA</th><th>NOMBRES Y APELLIDOS</th><th>FECHA DE NACIMIENTO</th>" +
                "<th>DIAGNOSTICO</th><th>ESPECIALIDAD</th><th>DIRECCION</th><th>TELEFONO</th>" +
                "<th>OPERADORA</th><th>CORREO</th></tr>" +
                "<tr>" +
                Celda(F(d.Fecha("FECHA_SOLICITUD"))) + Celda(Txt.Cedula(d["CEDULA"])) +
                Celda(d["NOMBRE_COMPLETO"]) + Celda(F(d.Fecha("FECHA_NACIMIENTO"))) +
                Celda(d["DIAGNOSTICO"]) + Celda(d["ESPECIALIDAD"]) + Celda(d["DIRECCION"]) +
                Celda(d["TELEFONO"]) + Celda(d["OPERADORA"]) + Celda(d["CORREO"]) +
                "</tr></table>" +
                "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>" +
                "Quedo atento a la confirmaci&oacute;n.<br><br>Atentamente,<br>" +
                "<b>Servicio M&eacute;dico Ocupacional</b></p>", null);
        }

        /// <summary>Correo a Talento Humano informando cita y horario, para registrarlo en el control
        /// de asistencia de la empresa y tomar las previsiones operativas correspondientes.</summary>
        public static void CorreoTalentoHumano(Registro d)
        {
            // When no patient record exists, a Paciente built from the referral's own cedula and
            // name is used so the message can still be assembled; its company, area and post are
            // whatever that object holds by default.
            Paciente p = Srv.Paciente(d["CEDULA"]) ?? new Paciente { Cedula = Txt.Cedula(d["CEDULA"]), Nombre = d["NOMBRE_COMPLETO"] };
            // Several role patterns are passed at once, so the To list gathers human resources,
            // social work and payroll addresses of the worker's company.
            string para = Cat.CorreosPorRol(p.Empresa, new[] { "*JEFE DE TALENTO HUMANO*", "*TALENTO HUMANO*", "*TRABAJADOR*SOCIAL*", "*NOMINA*" });
            // Jefatura del departamento o área del puesto
            string cc = Cat.CorreoDeArea(p.Empresa, p.Area);

            // The company name appears in the opening sentence only when known. The absence column
            // shows HorasDerivacion with "0.##", so 3.75 prints "3.75" and 4 prints "4".
            Correo.Mostrar(para, cc,
                "NOTIFICACIÓN DE AUSENTISMO MÉDICO: " + d["NOMBRE_COMPLETO"],
                "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimado equipo,<br><br>" +
                "Se comunica el agendamiento de cita m&eacute;dica externa para el siguiente colaborador" + (p.Empresa != "" ? " de <b>" + Correo.Html(p.Empresa) + "</b>" : "") + ":</p>" +
                "<table border='1' cellpadding='5' style='border-collapse:collapse;font-family:Arial;font-size:11px;width:100%;'>" +
                "<tr style='background-color:#E2EFDA;text-align:center;font-weight:bold;'>" +
                "<td>CEDULA</td><td>NOMBRES</td><td>PUESTO</td><td>AREA/DEPARTAMENTO</td>" +
                "<td>ESPECIALIDAD</td><td>HOSPITAL</td><td>FECHA CITA</td><td>HORARIO</td><td>AUSENTISMO (H)</td></tr><tr>" +
                Celda(p.Cedula) + Celda(d["NOMBRE_COMPLETO"]) + Celda(p.Puesto) + Celda(p.Area) +
                Celda(d["ESPECIALIDAD"]) + Celda(d["HOSPITAL_ASIGNADO"]) + Celda(F(d.Fecha("FECHA_CITA")), true) +
                Celda(d["HORA_SALIDA"] + " - " + d["HORA_RETORNO"], true) +
                "<td style='text-align:center;font-weight:bold;'>" + HorasDerivacion(d).ToString("0.##") + " h</td>" +
                "</tr></table>" +
                "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>" +
                "Favor registrar en el control de asistencia correspondiente y tomar las previsiones operativas del caso.<br><br>Atentamente,<br>" +
                "<b>Servicio M&eacute;dico Ocupacional</b></p>", null);
        }

        /// <summary>Enlace de WhatsApp con el mensaje prellenado de la cita agendada.</summary>
        public static string EnlaceWhatsApp(Registro d)
        {
            // Keeps only digits, then swaps a leading 0 for the 593 prefix: "099-123-4567" becomes
            // "0991234567" and then "593991234567". Fewer than 9 digits after that throws, so
            // callers must handle the exception.
            string numero = new string((d["TELEFONO"] ?? "").Where(char.IsDigit).ToArray());
            if (numero.StartsWith("0")) numero = "593" + numero.Substring(1);
            if (numero.Length < 9) throw new Exception("El paciente no tiene un número de teléfono válido.");

            string empresa = EmpresaDe(d["CEDULA"]);
            string n = "\n";
            // Asterisks are WhatsApp's bold markers; lines are joined with "\n" and the whole text
            // is percent-encoded below so it survives as a single query parameter.
            string texto =
                "*EL DISPENSARIO MEDICO" + (empresa != "" ? " DE " + empresa.ToUpperInvariant() : "") + " TE INFORMA:*" + n + n +
                "Hola " + d["NOMBRE_COMPLETO"] + ", se ha agendado tu cita medica gestionada por el Servicio Médico. Los detalles son:" + n + n +
                "*PACIENTE:* " + d["NOMBRE_COMPLETO"] + n +
                "*CEDULA:* " + Txt.Cedula(d["CEDULA"]) + n +
                "*HOSPITAL:* " + d["HOSPITAL_ASIGNADO"] + n +
                "*DIRECCION:* " + d["DIRECCION_HOSPITAL"] + n +
                "*LINK DE MAPA:* " + d["LINK_MAPA"] + n +
                "*ESPECIALIDAD:* " + d["ESPECIALIDAD"] + n +
                "*MOTIVO:* " + d["MOTIVO_SALIDA"] + n +
                "*FECHA DE CITA:* " + F(d.Fecha("FECHA_CITA")) + n +
                "*HORA DE CITA:* " + d["HORA_CITA"] + n + n +
                "Por favor, asiste 30 minutos antes y recuerda llevar tu documento de identidad original." + n + n +
                "*NOTA IMPORTANTE:* Le recomendamos consultar con el Servicio Medico un dia antes de su cita para verificar que su agendamiento no haya sido aplazado o reprogramado por el prestador de salud.";
            // Uri.EscapeDataString encodes spaces, accents, line breaks and asterisks, producing a
            // wa.me link that opens a chat with the text prefilled.
            return "https://wa.me/" + numero + "?text=" + Uri.EscapeDataString(texto);
        }

        // ************************************************************ Seguimiento de HTA

        /// <summary>Toma de presión arterial de un paciente, desde 'HtaSeguimiento'.</summary>
        public class Toma
        {
            /// <summary>
            /// One reading taken from a HtaSeguimiento row; R keeps the source row so callers can
            /// reach it later.
            /// </summary>
            public Registro R;
            public DateTime Fecha;
            public TimeSpan Hora;
            public string Turno = "";
            public double Sys, Dias, Fc;
            public string Obs = "";
        }

        public static List<Toma> Tomas(string cedula)
        {
            // Fecha is truncated to its date, so readings on the same day are ordered purely by
            // the parsed Hora; unparseable hours become zero and sort first within their day.
            cedula = Txt.Cedula(cedula);
            return Db.T("HtaSeguimiento").Filas.Values
                     .Where(r => Txt.Cedula(r["ID_Paciente"]) == cedula)
                     .Select(r => new Toma
                     {
                         R = r, Fecha = r.Fecha("Fecha").Date, Hora = Hora(r["Hora"]),
                         Turno = r["Turno"],
                         Sys = r.Num("SYS"), Dias = r.Num("DIAS"), Fc = r.Num("FC"), Obs = r["Observaciones"]
                     })
                     .OrderBy(t => t.Fecha).ThenBy(t => t.Hora).ToList();
        }

        /// <summary>Resumen de una lista de tomas: promedios generales, por turno y máximos.</summary>
        public class Resumen
        {
            /// <summary>
            /// All averages and maxima stay zero when there are no readings; N, Nam and Npm tell
            /// whether a value is real.
            /// </summary>
            public int N;
            public double Sys, Dias, Fc;
            public double SysAm, DiasAm, SysPm, DiasPm;
            public double MaxSys, MaxDias;
            public int Altas;           // tomas con SYS>=140 o DIAS>=90
            public int Nam, Npm;        // cantidad en cada turno
        }

        public static Resumen Resumir(List<Toma> t)
        {
            // Returning early on an empty list keeps Average and Max from throwing on an empty
            // sequence.
            Resumen r = new Resumen { N = t.Count };
            if (t.Count == 0) return r;
            r.Sys = t.Average(x => x.Sys);
            r.Dias = t.Average(x => x.Dias);
            // Heart-rate average ignores readings with FC of zero or less, matching GuardarToma,
            // which only stores FC when positive.
            var conFc = t.Where(x => x.Fc > 0).ToList();
            r.Fc = conFc.Count > 0 ? conFc.Average(x => x.Fc) : 0;
            // Shifts come from the stored Turno text, not the hour; a reading with any other Turno
            // counts in the overall figures but in neither shift.
            var am = t.Where(x => Txt.Norm(x.Turno) == "AM").ToList();
            var pm = t.Where(x => Txt.Norm(x.Turno) == "PM").ToList();
            r.Nam = am.Count; r.Npm = pm.Count;
            if (am.Count > 0) { r.SysAm = am.Average(x => x.Sys); r.DiasAm = am.Average(x => x.Dias); }
            if (pm.Count > 0) { r.SysPm = pm.Average(x => x.Sys); r.DiasPm = pm.Average(x => x.Dias); }
            r.MaxSys = t.Max(x => x.Sys); r.MaxDias = t.Max(x => x.Dias);
            // A reading is high if either value reaches the limit. Readings 130/85 AM and 150/95
            // PM give averages 140/90, AM 130/85, PM 150/95, maxima 150/95 and Altas 1.
            r.Altas = t.Count(x => x.Sys >= 140 || x.Dias >= 90);
            return r;
        }

        /// <summary>Guarda una toma nueva. El turno se decide por la hora: antes del
        /// mediodía es AM, el resto PM. Devuelve el registro guardado.</summary>
        public static Registro GuardarToma(string cedula, DateTime fecha, TimeSpan hora,
                                           double sys, double dias, double fc, string obs)
        {
            // The new row gets a key generated with the "HTA-" prefix before any column is set.
            Registro r = Db.T("HtaSeguimiento").Nuevo(Db.NuevaClave("HTA-"));
            r.Set("ID_Paciente", Txt.Cedula(cedula));
            r.Set("Fecha", fecha.Date);
            r.Set("Hora", hora);
            // Shift boundary is the hour component: 11:59 is AM and 12:00 is PM.
            r.Set("Turno", hora.Hours < 12 ? "AM" : "PM");
            r.Set("SYS", sys); r.Set("DIAS", dias);
            if (fc > 0) r.Set("FC", fc);
            r.Set("Observaciones", obs ?? "");
            Db.Guardar(r, false);
            return r;
        }

        /// <summary>Reporte de evolución de HTA con los promedios por turno, exportable a PDF.</summary>
        public static string ReporteHta(Registro pac, List<Toma> tomas)
        {
            // pac is the patient's HTA row (ID_Paciente, Nombres, Edad, initial readings); the
            // Paciente lookup only supplies company and area, with a fallback built from that row
            // when not found.
            Paciente pa = Srv.Paciente(pac["ID_Paciente"])
                ?? new Paciente { Cedula = Txt.Cedula(pac["ID_Paciente"]), Nombre = pac["Nombres"] };
            Resumen r = Resumir(tomas);

            var doc = new DocFormato("CONTROL_PRESION", "Control de presión arterial (R03.0)", pa.Empresa, pa.Cedula);
            doc.Seccion("Datos del paciente");
            doc.Fila("Nombre:", pac["Nombres"], "Cédula:", pa.Cedula);
            doc.Fila("Edad / Sexo:", pac["Edad"] + " años / " + pac["Sexo"], "IMC:", pac["IMC"] + " (" + pac["Peso"] + " kg, " + pac["Talla"] + " cm)");
            if (pa.Empresa != "" || pa.Area != "") doc.Fila("Empresa / Área:", pa.Empresa + " / " + pa.Area, null, null);
            doc.Fila("Antecedentes:", pac["APP"], null, null);
            doc.Fila("Medicación:", pac["Medicacion"], null, null);
            doc.Fila("Toma inicial izq.:", pac["DPI_Sys_Izq"] + "/" + pac["DPI_Dias_Izq"] + " mmHg",
                     "Toma inicial der.:", pac["DPI_Sys_Der"] + "/" + pac["DPI_Dias_Der"] + " mmHg");
            doc.Espacio(6);

            doc.Seccion("Resumen de tomas");
            // Period uses the first and last readings, which relies on the list being date-sorted
            // as Tomas returns it.
            doc.Fila("Número de tomas:", r.N.ToString(),
                     "Período:", tomas.Count > 0 ? F(tomas.First().Fecha) + " - " + F(tomas.Last().Fecha) : "");
            doc.Fila("Promedio general:", r.N > 0 ? r.Sys.ToString("0") + "/" + r.Dias.ToString("0") + " mmHg" : "",
                     "FC promedio:", r.Fc > 0 ? r.Fc.ToString("0") + " lpm" : "");
            doc.Fila("Promedio AM:", r.Nam > 0 ? r.SysAm.ToString("0") + "/" + r.DiasAm.ToString("0") + " (" + r.Nam + ")" : "-",
                     "Promedio PM:", r.Npm > 0 ? r.SysPm.ToString("0") + "/" + r.DiasPm.ToString("0") + " (" + r.Npm + ")" : "-");
            doc.Fila("Máxima:", r.N > 0 ? r.MaxSys.ToString("0") + "/" + r.MaxDias.ToString("0") : "",
                     "Tomas >= 140/90:", r.N > 0 ? r.Altas + " de " + r.N : "");
            doc.Espacio(6);

            doc.Seccion("Detalle de tomas");
            // Column x positions are offsets from the 42-point left margin; the row lines run from
            // x0 to 595.28 − x0, giving equal margins on both sides.
            var p = doc.P; float x0 = 42f;
            float[] cols = { x0 + 4, x0 + 80, x0 + 130, x0 + 180, x0 + 236, x0 + 300, x0 + 340 };
            string[] ht = { "Fecha", "Hora", "Turno", "Sistólica", "Diastólica", "FC", "Observaciones" };
            // Prints the header at the current Y and advances 15 points; it is called again after
            // every page continuation so each page of the table starts with headers.
            System.Action cab = () => {
                for (int i = 0; i < ht.Length; i++) p.Texto(cols[i], doc.Y, ht[i], 9, true);
                doc.Y += 15f;
            };
            cab();
            foreach (Toma t in tomas)
            {
                // Each row needs 14 points; when Cabe reports no room, Asegurar(9999) is called
                // before repeating the section title and header, so the continued table starts on
                // fresh space.
                if (!doc.Cabe(14f)) { doc.Asegurar(9999f); doc.Seccion("Detalle de tomas (continuación)"); cab(); }
                float y = doc.Y;
                // Same 140/90 rule as Resumir.Altas; high values are drawn bold.
                bool alta = t.Sys >= 140 || t.Dias >= 90;
                p.Texto(cols[0], y, F(t.Fecha));
                p.Texto(cols[1], y, HoraTxt(t.Hora));
                p.Texto(cols[2], y, t.Turno);
                p.Texto(cols[3], y, t.Sys.ToString("0"), 9, alta);
                p.Texto(cols[4], y, t.Dias.ToString("0"), 9, alta);
                p.Texto(cols[5], y, t.Fc > 0 ? t.Fc.ToString("0") : "");
                string obs = t.Obs ?? "";
                // Observations get 595.28 − 42 − 382 = 171.28 points. Longer text is shortened one
                // character at a time until it plus "..." fits, never below three characters, then
                // the ellipsis is appended.
                if (Pdf.Ancho(obs, 9) > 595.28f - x0 - cols[6])
                { while (obs.Length > 3 && Pdf.Ancho(obs + "...", 9) > 595.28f - x0 - cols[6]) obs = obs.Substring(0, obs.Length - 1); obs += "..."; }
                p.Texto(cols[6], y, obs);
                p.Linea(x0, y + 12f, 595.28f - x0, y + 12f, 0.3f, 0.85f);
                doc.Y += 14f;
            }
            doc.FirmasPar(null, DocFormato.Medico(Sesion.Usuario), 50f);
            // The time of day in the file name keeps repeated reports for the same cedula from
            // sharing a name.
            return doc.Guardar(Docs.Ruta("ControlPresion", pa.Cedula + "_ControlPresion_" + DateTime.Now.ToString("HHmmss")));
        }

        // ************************************************************ Exámenes periódicos vencidos

        /// <summary>Vigencia del examen periódico de un colaborador, en base a la fecha de atención
        /// de la última ficha ocupacional que le corresponde.</summary>
        public class FilaVig
        {
            /// <summary>
            /// Examenes is the exam date on the form, Femo its attention date, Vence the computed
            /// expiry and Dias the days left until it (negative once expired).
            /// </summary>
            public string Cedula = "", Nombre = "", Depto = "", Puesto = "", Empresa = "";
            public DateTime Examenes, Femo, Vence;
            public int Dias;
            public string Estado = "";     // CADUCADA, ALERTA, VIGENTE o SIN REGISTRO
            public string Aptitud = "";
            public string Obs = "";
            /// <summary>Orden de presentación: caducadas primero, luego alertas, sin registro y vigentes.</summary>
            public int Orden { get { return Estado == "CADUCADA" ? 0 : Estado == "ALERTA" ? 1 : Estado == "SIN REGISTRO" ? 2 : 3; } }
        }

        /// <summary>Trabajadores activos del padrón con la vigencia según su última ficha (por fecha);
        /// opcionalmente también los evaluados que no están en el padrón. Se ignoran las cédulas
        /// formadas solo por ceros.</summary>
        public static List<FilaVig> Vigilancia(bool incluirFueraDeNomina = false)
        {
            // La "última ficha" de cada evaluado.
            var ultima = new Dictionary<string, Registro>();
            // Builds the latest form per evaluee. The cedula falls back to the file number column
            // when empty; forms without a cedula or attention date are skipped. Only a strictly
            // later date replaces the stored form, so on equal dates the first one enumerated
            // stays.
            foreach (Registro f in Db.T("Fichas").Filas.Values)
            {
                string ced = Txt.Cedula(f["datos_cedula"]);
                if (ced == "") ced = Txt.Cedula(f["datos_numero_archivo"]);
                DateTime fecha = f.Fecha("motivo_fecha_atencion");
                if (ced == "" || !HayFecha(fecha)) continue;
                Registro prev;
                if (!ultima.TryGetValue(ced, out prev) || fecha > prev.Fecha("motivo_fecha_atencion"))
                    ultima[ced] = f;
            }

            var filas = new List<FilaVig>();
            var enNomina = new HashSet<string>();
            DateTime hoy = DateTime.Today;

            foreach (Registro empl in Db.T("Nomina").Filas.Values)
            {
                // Rows marked INACTIVO are skipped; any other ESTADO, including empty, counts as
                // active.
                if (Txt.Norm(empl["ESTADO"]) == "INACTIVO") continue;
                string ced = Txt.Cedula(empl["CEDULA"]);
                // Trim('0') leaves nothing for cedulas made only of zeros, so those rows are
                // skipped along with empty ones.
                if (ced == "" || ced.Trim('0') == "") continue;
                var f = new FilaVig
                {
                    Cedula = ced, Nombre = empl["NOMBRE COMPLETO"],
                    Depto = empl["DEPARTAMENTO"], Puesto = empl["PUESTO_TRABAJO"],
                    Empresa = empl["NOMBRE_EMPRESA"]
                };
                Registro u;
                // u stays null when the worker has no form, which Calcular turns into "SIN
                // REGISTRO".
                ultima.TryGetValue(ced, out u);
                filas.Add(Calcular(f, u, hoy));
                // Remembered so the out-of-payroll pass below does not list the same cedula twice.
                enNomina.Add(ced);
            }

            // Evaluados que ya no están en el padrón (solo si se pide, con la empresa de su última ficha)
            if (incluirFueraDeNomina)
            {
                foreach (KeyValuePair<string, Registro> kv in ultima)
                {
                    Registro f = kv.Value;
                    if (enNomina.Contains(kv.Key)) continue;
                    // Evaluees whose latest form is marked as a retirement evaluation are left out
                    // of the out-of-payroll list.
                    if (Txt.Norm(f["motivo_tipo_evaluacion_retiro"]) == "X") continue;
                    if (kv.Key.Trim('0') == "") continue;
                    var file = new FilaVig
                    {
                        Cedula = kv.Key,
                        Nombre = Txt.Norm(f["datos_primer_apellido"] + " " + f["datos_segundo_apellido"] + " " + f["datos_primer_nombre"] + " " + f["datos_segundo_nombre"]),
                        Depto = "(fuera de nómina)", Puesto = f["motivo_puesto_trabajo"],
                        Empresa = f["datos_institucion"]
                    };
                    filas.Add(Calcular(file, f, hoy));
                }
            }

            // Within each state the fewest remaining days come first, so the most overdue expired
            // rows lead; rows without a record all have Dias 0 and fall back to name order.
            return filas.OrderBy(v => v.Orden).ThenBy(v => v.Dias).ThenBy(v => v.Nombre).ToList();
        }

        /// <summary>Calcula la aptitud y la vigencia de un evaluado a partir de su última ficha.</summary>
        public static FilaVig CalcularVigencia(FilaVig v, Registro ultimaFicha, DateTime hoy)
        {
            // Public entry to Calcular so callers can evaluate a single worker against a form of
            // their choice and a reference day.
            return Calcular(v, ultimaFicha, hoy);
        }

        /// <summary>
        /// Fills v in place and returns the same object. With no form, only dates already present
        /// on v are used.
        /// </summary>
        private static FilaVig Calcular(FilaVig v, Registro f, DateTime hoy)
        {
            if (f != null)
            {
                v.Femo = f.Fecha("motivo_fecha_atencion");
                v.Examenes = f.Fecha("examenes_fecha_row1");
                // Checks run in a fixed order and each match overwrites the previous one, so if
                // several boxes are marked, NO APTO wins over limitations, observation and APTO.
                if (Txt.Norm(f["aptitud_apto"]) == "X") v.Aptitud = "APTO";
                if (Txt.Norm(f["aptitud_apto_observacion"]) == "X") v.Aptitud = "APTO EN OBSERVACIÓN";
                if (Txt.Norm(f["aptitud_apto_limitaciones"]) == "X") v.Aptitud = "APTO CON LIMITACIONES";
                if (Txt.Norm(f["aptitud_no_apto"]) == "X") v.Aptitud = "NO APTO";
                // Observation and limitation are joined with " / " only when both are present;
                // otherwise whichever exists is used alone.
                string o1 = f["aptitud_observacion"].Trim(), o2 = f["aptitud_limitacion"].Trim();
                v.Obs = o1 != "" && o2 != "" ? o1 + " / " + o2 : o1 + o2;
            }
            // Vigencia = fecha de exámenes (o de atención) + 365 días
            DateTime fv = HayFecha(v.Examenes) ? v.Examenes : v.Femo;
            if (HayFecha(fv))
            {
                // Exams done 300 days before hoy expire in 65 days, which is at most DiasAlerta
                // (120) and gives ALERTA; exams 400 days old give −35 and CADUCADA.
                v.Vence = fv.Date.AddDays(DiasVigencia);
                v.Dias = (int)(v.Vence - hoy).TotalDays;
                v.Estado = v.Dias < 0 ? "CADUCADA" : v.Dias <= DiasAlerta ? "ALERTA" : "VIGENTE";
            }
            else v.Estado = "SIN REGISTRO";
            return v;
        }

        /// <summary>Genera el formato "Orden de exámenes" para uno o varios trabajadores.</summary>
        public static string OrdenExamenes(List<FilaVig> filas, List<string> examenes, string tipo)
        {
            // The signing doctor is read from the session once and used on every page.
            Persona u = Sesion.Usuario;
            DocFormato doc = null;
            for (int n = 0; n < filas.Count; n++)
            {
                FilaVig t = filas[n];
                // The first worker creates the document; each further worker starts a new page
                // through PaginaPara with their own company and cedula, so all orders end up in
                // one file.
                if (doc == null) doc = new DocFormato("ORDEN_EXAMENES", "Orden de exámenes ocupacionales", t.Empresa, t.Cedula);
                else doc.PaginaPara(t.Empresa, t.Cedula);
                doc.Seccion("Datos del colaborador");
                doc.Fila("Nombre:", t.Nombre, "Cédula:", t.Cedula);
                // Department is omitted when empty or parenthesised, as for workers outside the
                // payroll.
                doc.Fila("Empresa / Área:", t.Empresa + (t.Depto.StartsWith("(") || t.Depto == "" ? "" : " / " + t.Depto), null, null);
                doc.Fila("Puesto:", t.Puesto, "Tipo de evaluación:", tipo);
                doc.Espacio(6);
                doc.Seccion("Exámenes solicitados");
                doc.Casillas(examenes);
                doc.Seccion("Indicaciones para el colaborador");
                doc.Parrafo("Acudir en ayunas de 8 horas para los exámenes de sangre; llevar la primera orina de la mañana y la muestra de heces en frasco estéril; presentar la cédula de identidad original.", 9.5f);
                doc.FirmasPar(null, DocFormato.Medico(u), 60f);
            }
            // A single worker's file is named by cedula; several workers get a count and the time
            // of day in the name.
            string nombre = filas.Count == 1 ? filas[0].Cedula + "_OrdenExamenes" : "OrdenExamenes_" + filas.Count + "_colaboradores_" + DateTime.Now.ToString("HHmmss");
            return doc.Guardar(Docs.Ruta("OrdenesExamenes", nombre));
        }

        // ************************************************************ Reportes

        private static bool EnRango(DateTime f, DateTime d, DateTime h) { return HayFecha(f) && f.Date >= d.Date && f.Date <= h.Date; }

        /// <summary>
        /// Inclusive on both ends and compared by date only; rows without a date never match.
        /// </summary>
        private static bool Coincide(Registro h, string dep, string texto)
        {
            if (!string.IsNullOrEmpty(dep) && dep != "TODOS" && Txt.Norm(h["IESS / DM"]) != dep) return false;
            string t = Txt.Norm(texto);
            return t == "" || Txt.Cedula(h["CÉDULA"]).Contains(t) || Txt.Norm(h["COLABORADOR"]).Contains(t) || Txt.Norm(h["ÁREA"]).Contains(t);
        }

        /// <summary>Reposos médicos del período.</summary>
        public static List<Registro> Reposos(DateTime d, DateTime h, string dep, string texto)
        {
            // Only rows flagged SI for rest and not annulled, newest first.
            return Db.T("Historial").Filas.Values
                .Where(r => Txt.Norm(r["¿REPOSO?"]) == "SI" && !Anulaciones.Anulada(r) && EnRango(r.Fecha("FECHA"), d, h) && Coincide(r, dep, texto))
                .OrderByDescending(r => r.Fecha("FECHA")).ToList();
        }

        /// <summary>Indicaciones laborales con su fecha de término y estado.</summary>
        public class FilaInd
        {
            /// <summary>
            /// Vence is the end date of the indication and Dias the days left until it from today.
            /// </summary>
            public Registro R;
            public DateTime Vence;
            public int Dias;
            public string Estado;
        }

        public static List<FilaInd> Indicaciones(DateTime d, DateTime h, string dep, string texto, bool soloVigentes)
        {
            DateTime hoy = DateTime.Today;
            var lista = new List<FilaInd>();
            foreach (Registro r in Db.T("Historial").Filas.Values)
            {
                // Only non-annulled rows flagged SI for relocation/indication that pass the
                // dependency and text filter are considered.
                if (Txt.Norm(r["¿REUBICACIÓN / INDICACIÓN?"]) != "SI") continue;
                if (Anulaciones.Anulada(r)) continue;
                if (!Coincide(r, dep, texto)) continue;
                DateTime fr = r.Fecha("FECHA");
                // With soloVigentes the period is ignored and every indication still running is
                // listed, whatever its date.
                if (!soloVigentes && !EnRango(fr, d, h)) continue;
                DateTime fin = r.Fecha("DURACIÓN INDICACIÓN");
                if (!HayFecha(fin))
                {
                    // Si no es una fecha, se admite un número de días contados desde la fecha del registro.
                    double dias = r.Num("DURACIÓN INDICACIÓN");
                    fin = dias > 0 && dias < 3650 && HayFecha(fr) ? fr.AddDays(dias) : (HayFecha(fr) ? fr : hoy);
                }
                var fi = new FilaInd { R = r, Vence = fin.Date, Dias = (int)(fin.Date - hoy).TotalDays };
                // Five days or fewer remaining counts as about to expire; the list shows those
                // first, then valid ones, then expired ones, each by end date.
                fi.Estado = fi.Dias < 0 ? "VENCIDO" : fi.Dias <= 5 ? "POR VENCER" : "VIGENTE";
                if (soloVigentes && fi.Estado == "VENCIDO") continue;
                lista.Add(fi);
            }
            return lista.OrderBy(x => x.Estado == "POR VENCER" ? 0 : x.Estado == "VIGENTE" ? 1 : 2).ThenBy(x => x.Vence).ToList();
        }

        /// <summary>Citas externas (Derivaciones) de un período.</summary>
        public static List<Registro> CitasExternas(DateTime d, DateTime h, string texto)
        {
            string t = Txt.Norm(texto);
            // Any state other than PENDIENTE or CANCELADA is listed, so scheduled and completed
            // appointments both count; the text matches cedula or patient name.
            return Derivaciones.Where(x => EnRango(x.Fecha("FECHA_CITA"), d, h) &&
                                           Txt.Norm(x["ESTADO"]) != "PENDIENTE" && Txt.Norm(x["ESTADO"]) != "CANCELADA" &&
                                           (t == "" || Txt.Cedula(x["CEDULA"]).Contains(t) || Txt.Norm(x["NOMBRE_COMPLETO"]).Contains(t)))
                               .OrderByDescending(x => x.Fecha("FECHA_CITA")).ToList();
        }

        /// <summary>Resumen de gestión de un período: atenciones, diagnósticos, ausentismo e indicaciones.
        /// Devuelve filas (título, vacía) o (etiqueta, valor) para presentarlas en la cuadrícula.</summary>
        public static List<string[]> ResumenPeriodo(DateTime d, DateTime h, string dep)
        {
            // Every figure below is built from these non-annulled period rows filtered by
            // dependency, unless a line reads another table.
            var filas = new List<string[]>();
            List<Registro> atenciones = Db.T("Historial").Filas.Values
                .Where(r => EnRango(r.Fecha("FECHA"), d, h) && Coincide(r, dep, "") && !Anulaciones.Anulada(r)).ToList();

            // Section rows carry the title in the first cell; item rows leave it empty and put
            // label and value in the next two cells.
            System.Action<string> Sec = s => filas.Add(new[] { s, "", "" });
            System.Action<string, object> I = (a, b) => filas.Add(new[] { "", a, Convert.ToString(b) });
            // Lists the largest groups first, at most max of them; an empty key is shown as "(sin
            // dato)".
            System.Action<string, IEnumerable<IGrouping<string, Registro>>, int> Grupo = (titulo, g, max) =>
            {
                Sec(titulo);
                foreach (var x in g.OrderByDescending(v => v.Count()).Take(max)) I(x.Key == "" ? "(sin dato)" : x.Key, x.Count());
            };

            Sec("ATENCIONES (" + F(d) + " al " + F(h) + (dep != "TODOS" ? ", " + dep : "") + ")");
            I("Total registradas", atenciones.Count);
            I("Atendidas", atenciones.Count(r => Txt.Norm(r["STATUS"]) == "ATENDIDO"));
            I("Pendientes / agendadas", atenciones.Count(r => Txt.Norm(r["STATUS"]) == "AGENDADO"));
            I("Pacientes distintos", atenciones.Select(r => Txt.Cedula(r["CÉDULA"])).Distinct().Count());
            Grupo("POR DEPENDENCIA", atenciones.GroupBy(r => Txt.Norm(r["IESS / DM"])), 10);
            Grupo("POR TIPO DE ATENCIÓN", atenciones.GroupBy(r => Txt.Norm(r["TIPO DE ATENCIÓN"])), 15);
            Grupo("POR MÉDICO", atenciones.GroupBy(r => Cat.NombreDe(r["MÉDICO"])), 15);
            Grupo("POR PATOLOGÍA", atenciones.Where(r => r["PATOLOGÍA"] != "").GroupBy(r => Txt.Norm(r["PATOLOGÍA"])), 15);
            Grupo("DIAGNÓSTICOS MÁS FRECUENTES (CIE-10)", atenciones.Where(r => r["CÓDIGO CIE-10"] != "")
                  .GroupBy(r => r["CÓDIGO CIE-10"].Trim().ToUpperInvariant() + "  " + r["DIAGNÓSTICO / DESCRIPCIÓN"].Trim()), 10);
            Grupo("POR ÁREA", atenciones.GroupBy(r => Txt.Norm(r["ÁREA"])), 15);

            // Ausentismo laboral: reposos médicos
            List<Registro> reposos = atenciones.Where(r => Txt.Norm(r["¿REPOSO?"]) == "SI").ToList();
            Sec("AUSENTISMO");
            I("Reposos médicos emitidos", reposos.Count);
            I("Días de reposo", reposos.Sum(r => r.Num("DÍAS REPOSO")));
            // Hours of incapacity assume 8 hours per rest day: 3 rest days give 24 hours.
            I("Horas de incapacidad (días x 8)", reposos.Sum(r => r.Num("DÍAS REPOSO")) * 8);

            // Certificados médicos externos que el trabajador presenta, separados
            // entre ausentismo laboral y común.
            try
            {
                // The four tables are synchronised before reading. Any exception inside this block
                // skips the remaining ausentismo lines, keeping the ones already added, and the
                // report continues.
                Db.Sincronizar("ReposoEvento", "CertificadosExternos", "CitasAccidente", "EventoSeguimientos");
                List<Registro> certExternos = dep == "TODOS" ? CertExternos.EnPeriodo(d, h, "") : new List<Registro>();

                // Reposos dados en citas ligadas a un seguimiento de accidente / incidente /
                // enfermedad laboral.
                List<Registro> citasLab = dep == "TODOS" ? CitasSst.Todas.Where(c => c["SEGUIMIENTO"] != "" && c.Num("DIAS_REPOSO") > 0 && EnRango(c.Fecha("INICIO_REPOSO"), d, h)).ToList() : new List<Registro>();
                // Days for rests given in linked appointments are taken from the linked follow-up
                // record's "Dias de reposo", not from the appointment's own DIAS_REPOSO; a missing
                // follow-up adds 0.
                double diasCitasLab = citasLab.Sum(c => Sst.TS.Filas.TryGetValue(c["SEGUIMIENTO"], out Registro tsc) ? tsc.Num("Dias de reposo") : 0);
                // A rest is work-related when ReposoEvento links its key to an event; the rest is
                // common absence.
                List<Registro> labSst = reposos.Where(r => ReposoEvento.EventoDe(r.Clave) != "").ToList();
                List<Registro> laboralExt = certExternos.Where(r => ReposoEvento.EventoDe(r.Clave) != "").ToList();

                I("Certificados médicos externos (vigentes)",
                  certExternos.Count + " · " + certExternos.Sum(r => r.Num("DIAS")) + " día(s)");
                I("Ausentismo LABORAL (enlazado a accidente / incidente / enfermedad laboral)",
                  (labSst.Count + laboralExt.Count + citasLab.Count) + " reposo(s) · " +
                  (labSst.Sum(r => r.Num("DÍAS REPOSO")) + laboralExt.Sum(r => r.Num("DIAS")) + diasCitasLab) + " día(s)" +
                  (citasLab.Count > 0 ? " (incluye " + citasLab.Count + " reposo(s) dados en citas del IESS)" : ""));
                // Common absence is the remainder of internal rests plus external certificates
                // after removing the linked ones; appointment rests are counted only as
                // work-related.
                I("Ausentismo COMÚN (no laboral)",
                  (reposos.Count - labSst.Count + certExternos.Count - laboralExt.Count) + " reposo(s) · " +
                  (reposos.Sum(r => r.Num("DÍAS REPOSO")) - labSst.Sum(r => r.Num("DÍAS REPOSO")) +
                   certExternos.Sum(r => r.Num("DIAS")) - laboralExt.Sum(r => r.Num("DIAS"))) + " día(s)");
            }
            catch { }

            // Citas externas del período y horas de ausentismo acumuladas por ellas.
            List<Registro> citasExt = CitasExternas(d, h, "");
            I("Citas externas agendadas", citasExt.Count);
            // Sum of HorasDerivacion over the period's appointments, independent of the dependency
            // filter.
            I("Horas por citas externas", citasExt.Sum(x => HorasDerivacion(x)).ToString("0.##"));

            Sec("OTROS");
            I("Indicaciones / reubicaciones emitidas", atenciones.Count(r => Txt.Norm(r["¿REUBICACIÓN / INDICACIÓN?"]) == "SI"));
            I("Órdenes de salida", Db.T("OrdenesSalida").Filas.Values.Count(r => EnRango(r.Fecha("FECHA"), d, h)));
            I("Derivaciones solicitadas", Derivaciones.Count(x => EnRango(x.Fecha("FECHA_SOLICITUD"), d, h)));

            // Fichas ocupacionales del período, por tipo de evaluación
            List<Registro> fichas = Db.T("Fichas").Filas.Values.Where(f => EnRango(f.Fecha("motivo_fecha_atencion"), d, h)).ToList();
            I("Fichas ocupacionales", fichas.Count);
            // Each type reads the form column "motivo_tipo_evaluacion_" plus its name and counts
            // forms marked X.
            string[] tipos = { "ingreso", "periodico", "reintegro", "retiro" };
            foreach (string tp in tipos)
                I("   " + tp.Substring(0, 1).ToUpperInvariant() + tp.Substring(1).Replace("periodico", "periódico"),
                  fichas.Count(f => Txt.Norm(f["motivo_tipo_evaluacion_" + tp]) == "X"));

            // Pre-chequeos de aspirantes (incluye los no aptos)
            I("Pre-chequeos de aspirantes", Db.T("PreChequeo").Filas.Values.Count(r => EnRango(r.Fecha("FECHA"), d, h)) + Db.T("NoAptos").Filas.Values.Count(r => EnRango(r.Fecha("FECHA"), d, h)));

            return filas;
        }

        /// <summary>Exporta la vista actual a CSV (abre en Excel) en la carpeta de documentos.</summary>
        public static string ExportarCsv(DataGridView g, string nombre)
        {
            var sb = new StringBuilder();
            // Only visible columns are exported, in the order the user currently sees them.
            var cols = g.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
            // Semicolon-separated: line breaks become spaces, and values containing ";" or a quote
            // are quoted with inner quotes doubled, so a"b;c becomes "a""b;c".
            Func<object, string> q = o =>
            {
                string t = Convert.ToString(o) ?? ""; t = t.Replace("\r", " ").Replace("\n", " ");
                return t.Contains(";") || t.Contains("\"") ? "\"" + t.Replace("\"", "\"\"") + "\"" : t;
            };
            sb.AppendLine(string.Join(";", cols.Select(c => q(c.HeaderText))));
            foreach (DataGridViewRow r in g.Rows) sb.AppendLine(string.Join(";", cols.Select(c => q(r.Cells[c.Index].Value))));

            // Reports go into a folder per day; the time of day in the file name keeps repeated
            // exports apart.
            string carpeta = Path.Combine(Cfg.CarpetaDocs, "Reportes", DateTime.Today.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(carpeta);
            string ruta = Path.Combine(carpeta, Txt.ArchivoSeguro(nombre) + "_" + DateTime.Now.ToString("HHmmss") + ".csv");
            // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs detect UTF-8
            // and show accents correctly.
            File.WriteAllText(ruta, sb.ToString(), new UTF8Encoding(true));
            // Opens the file with its default program; a failure to open is ignored and the path
            // is still returned.
            try { Process.Start(ruta); } catch { }
            return ruta;
        }
    }
}
