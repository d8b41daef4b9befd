/*
 * Builds two formatted medical documents, a detailed report for a recorded event and an
 * embarkation or disembarkation certificate, and returns the path each one is saved to. Each
 * method creates a DocFormato and fills it top to bottom with sections, rows and paragraphs. It
 * then adds signatures, a QR code carrying summary lines, and saves through Docs.Ruta. The event
 * report reads fields by column name from a Registro, looks up age in the payroll and collects
 * follow-ups from Sst.TS.Filas. The certificate takes caller text plus an optional triage record
 * for vital signs.
 */
using System;
using System.Linq;

namespace Calnevex
{
    /// <summary>Generadores de documentos.</summary>
    public static class Informes
    {
        /// <summary>Edad del trabajador según la nómina.</summary>
        static string Edad(string ced)
        {
            // With no payroll row the age is 0, and a result of 0 or less returns an empty string,
            // so the cell is left blank instead of showing "0 años".
            var n = Srv.FilaNomina(ced);
            int e = n != null ? Srv.Edad(n.Fecha("FECHA_NACIMIENTO"), DateTime.Today) : 0;
            return e > 0 ? e + " años" : "";
        }

        /// <summary>Informe detallado del caso/evento. Devuelve la ruta del documento.</summary>
        public static string Accidente(Registro e, Persona medico)
        {
            // The cédula is normalized once and reused for the age lookup, the rows, the
            // signatures, the QR payload and the file name.
            string ced = Txt.Cedula(e["Cédula"]);
            // An empty event type falls back to the generic "accidente / incidente" title.
            var d = new DocFormato("INFORME_ACCIDENTE", "Informe de " + (e["Tipo de Evento"] != "" ? e["Tipo de Evento"] : "accidente / incidente"), e["Empresa"], ced);

            d.Seccion("A. Datos del reporte");
            d.Fila("N.º de evento:", e.Clave, "Fecha de registro:", Seg.F(e.Fecha("Fecha Registro")));
            d.Fila("Registrado por:", e["Registrado Por"], "Estado del caso:", e["Estado del Evento"]);
            d.Espacio(6);

            d.Seccion("B. Datos del trabajador");
            d.Fila("Nombre:", e["Trabajador"], "Cédula:", ced);
            d.Fila("Edad:", Edad(ced), "Sexo:", e["Sexo"]);
            d.Fila("Empresa:", e["Empresa"], "Departamento:", e["Departamento"]);
            d.Fila("Puesto de trabajo:", e["Puesto de Trabajo"]);
            d.Espacio(6);

            d.Seccion("C. Datos del evento");
            // Each part after the date is added only when its field is present; an hour of 08:30
            // and a day of LUNES give the date, two spaces, "08:30 (LUNES)".
            d.Fila("Tipo de evento:", e["Tipo de Evento"], "Fecha y hora:", Seg.F(e.Fecha("Fecha del evento")) + (e["Hora del evento"] != "" ? "  " + e["Hora del evento"] : "") + (e["DÍA_SEMANA"] != "" ? " (" + e["DÍA_SEMANA"] + ")" : ""));
            d.Fila("Lugar / área:", e["Lugar / Área del suceso"]);
            d.Fila("Mecanismo:", e["Mecanismo"], "Parte afectada:", e["Parte Afectada"]);
            d.Fila("Causa externa CIE-10:", e["CAUSA EXTERNA CIE-10."]);
            d.Espacio(6);

            d.Seccion("D. Relato del caso");
            // Empty narrative fields print a dash so the section is not left blank.
            d.Parrafo(e["Descripción del incidente"] != "" ? e["Descripción del incidente"] : "—");
            d.Seccion("E. Examen físico / hallazgos");
            d.Parrafo(e["Examen Físico"] != "" ? e["Examen Físico"] : "—");
            d.Seccion("F. Diagnóstico");
            // Only the diagnosis paragraph passes the extra size and flag arguments.
            d.Parrafo(e["Diagnóstico"] != "" ? e["Diagnóstico"] : "—", 9.5f, true);
            d.Seccion("G. Procedimientos e indicaciones");
            // The procedures line is skipped entirely when empty, with no dash placeholder.
            if (e["Procedimientos Realizados"] != "") d.Parrafo("Procedimientos: " + e["Procedimientos Realizados"]);
            d.Parrafo(e["Indicaciones Médicas"] != "" ? e["Indicaciones Médicas"] : "—");
            d.Fila("Traslado en ambulancia:", e["Traslado en Ambulancia"], "Referido a:", e["Referido a Unidad Mayor Complejidad"]);
            d.Espacio(6);

            d.Seccion("H. Ausentismo y reporte");
            // Any value whose normalized form starts with "S" counts as yes; anything else,
            // including empty, is no.
            bool aus = Txt.Norm(e["Genera Ausentismo"]).StartsWith("S");
            // Without absence the days cell is "0" whatever is stored; the "0.##" format turns 2.5
            // into "2.5" and 3 into "3".
            d.Fila("Genera ausentismo:", aus ? "SÍ" : "NO", "Días de reposo:", aus ? e.Num("Días Reposo").ToString("0.##") : "0");
            // When an end date exists, the following day is appended as the return date, so an end
            // on the 10th shows a return on the 11th.
            if (aus) d.Fila("Desde:", Seg.F(e.Fecha("INICIO DESCANSO")), "Hasta / reintegro:", Seg.F(e.Fecha("FIN DESCANSO")) + (Seg.HayFecha(e.Fecha("FIN DESCANSO")) ? "  /  " + Seg.F(e.Fecha("FIN DESCANSO").AddDays(1)) : ""));
            if (aus) d.Fila("Días hábiles perdidos:", e.Num("DÍAS HÁBILES PERDIDOS").ToString("0.##"), "Jornadas para IG:", e.Num("JORNADAS PARA IG").ToString("0.##"));
            d.Fila("Reporte al IESS:", e["Reportado Autoridad"], "Próximo control:", Seg.F(e.Fecha("Fecha Control")));
            d.Fila("Incapacidad permanente:", e["INCAPACIDAD PERMANENTE"] != "" ? e["INCAPACIDAD PERMANENTE"] : "Sin incapacidad permanente");

            // Seguimientos del caso, del más antiguo al más reciente
            var seg = Sst.TS.Filas.Values.Where(s => s["ID_Evento"] == e.Clave).OrderBy(s => s.Fecha("Fecha Seguimiento")).ThenBy(s => s.Clave).ToList();
            if (seg.Count > 0)
            {
                d.Espacio(6);
                d.Seccion("I. Seguimiento del caso");
                // Each follow-up becomes one bullet. The rest part appears only when its days are
                // above zero. Line breaks in the observations become spaces so they do not split
                // the bullet.
                foreach (var s in seg)
                    d.Parrafo("• " + Seg.F(s.Fecha("Fecha Seguimiento")) + " - " + s["Fase / Estado"]
                        + (s.Num("Dias de reposo") > 0 ? " - reposo " + s.Num("Dias de reposo").ToString("0.##") + " día(s) del " + s["Inicio de descanso"] + " al " + s["Fin de descanso"] : "")
                        + (s["Próximo Control"] != "" ? " - control " + s["Próximo Control"] : "")
                        + (s["Observaciones"] != "" ? ": " + s["Observaciones"].Replace("\r", " ").Replace("\n", " ") : ""), 9);
            }

            d.Espacio(6);
            d.Seccion("Declaración del trabajador");
            d.Parrafo("El/la trabajador(a) leyó el relato y las circunstancias aquí transcritas, declara que corresponden a lo que informó al servicio médico y firma en constancia.", 9);

            // The signatures come after the worker's declaration so they sign beneath it.
            d.Firmas(medico, e["Trabajador"], ced);
            // The rest line of the QR follows the same absence flag as section H. The emission
            // time is taken at generation time.
            d.CodigoQr("INFORME_ACCIDENTE", e.Clave, e["Trabajador"], new[]
            {
                "N.º evento: " + e.Clave, "Trabajador: " + e["Trabajador"], "CI: " + ced,
                "Evento: " + e["Tipo de Evento"] + " del " + Seg.F(e.Fecha("Fecha del evento")),
                aus ? "Reposo: " + e.Num("Días Reposo").ToString("0.##") + " día(s), " + Seg.F(e.Fecha("INICIO DESCANSO")) + " al " + Seg.F(e.Fecha("FIN DESCANSO")) : "Sin reposo",
                "Emitido: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · Dr(a). " + (medico != null ? medico.Nombre : "")
            });
            // The file name uses only the cédula and the event key, with no time part.
            return d.Guardar(Docs.Ruta("Accidentes", ced + "_" + e.Clave + "_Informe"));
        }

        /// <summary>Recomendaciones estándar de los certificados de embarque/desembarque.</summary>
        public static readonly string RecomendacionesEmbarque =
            "Control anual.\n" +
            "Dieta baja en grasa, azúcares y carbohidratos.\n" +
            "Consumo de pescado, aguacate, frutos secos, omega 3, 6 y 9.\n" +
            "Actividad física 30 minutos al día, 5 veces a la semana, sin impacto lumbar.\n" +
            "Ejercicios de fortalecimiento lumbar.\n" +
            "Correcto manejo manual de cargas.\n" +
            "Uso de EPP.";

        /// <summary>Certificado de embarque/desembarque.</summary>
        public static string CertificadoEmbarque(Paciente pa, bool embarque, string embarcacion, string resultado, string problema,
            string impresion, string recomendaciones, Persona medico, Registro triaje)
        {
            // The embarque flag selects both the document code and the title wording.
            var d = new DocFormato(embarque ? "CERT_EMBARQUE" : "CERT_DESEMBARQUE",
                "Certificado médico de " + (embarque ? "embarque" : "desembarque"), pa.Empresa, pa.Cedula);
            d.Espacio(10);
            // An empty company, position or vessel either falls back to "la empresa" or drops its
            // clause.
            d.Parrafo("Quien suscribe la presente, en calidad de Médico de " + (pa.Empresa != "" ? pa.Empresa : "la empresa")
                + ", certifica que el/la Sr(a). " + pa.Nombre + ", con C.I. " + pa.Cedula
                + (pa.Puesto != "" ? ", puesto de trabajo " + pa.Puesto : "")
                + ", fue atendido(a) el día de hoy para el chequeo médico de " + (embarque ? "embarque" : "desembarque")
                + (embarcacion != "" ? " (" + embarcacion + ")" : "")
                + ", en el que se realiza la evaluación física general y la revisión de los exámenes de laboratorio respectivos. Como resultado declaro que se encuentra en:", 10.5f);
            d.Espacio(8);
            // The result is drawn directly on d.P at the current d.Y, outside the flow helpers.
            // That is why d.Y is advanced by hand afterwards, or the next section would overlap
            // it. A null result prints as empty.
            d.P.TextoCentro(297.64f, d.Y, (resultado ?? "").ToUpperInvariant(), 14f, true);
            d.Y += 30;
            // Vital signs appear only with a triage record and at least TAS or FC present.
            if (triaje != null)
            {
                if (triaje["TAS"] != "" || triaje["FC"] != "")
                {
                    d.Seccion("Signos vitales");
                    // Pressure is shown as TAS/TAD mmHg only when TAS is present.
                    d.Fila("Presión arterial:", triaje["TAS"] != "" ? triaje["TAS"] + "/" + triaje["TAD"] + " mmHg" : "", "Frecuencia cardiaca:", triaje["FC"]);
                    d.Fila("Temperatura:", triaje["T°"], "Saturación O2:", triaje["SATURACIÓN"] != "" ? triaje["SATURACIÓN"] + " %" : "");
                    d.Fila("Peso / talla:", (triaje["PESO"] + " kg / " + triaje["TALLA"] + " cm").Trim(' ', '/'), "IMC:", triaje["IMC"]);
                    d.Espacio(6);
                }
            }
            d.Seccion("Problema");
            // Empty problem and impression texts get default wording.
            d.Parrafo(problema != "" ? problema : "No refiere novedades de salud.", 10f);
            d.Seccion("Impresión diagnóstica");
            d.Parrafo(impresion != "" ? impresion : "Examen médico normal.", 10f);
            d.Seccion("Recomendaciones");
            // The recommendations are printed as given, with no fallback, unlike the two sections
            // above.
            d.Parrafo(recomendaciones, 10f);
            d.Espacio(10);
            d.Firmas(medico, pa.Nombre, pa.Cedula);
            // The QR key is the triage key when available, otherwise the cédula plus a
            // minute-level timestamp. With no vessel, an empty string stays in the list.
            d.CodigoQr(embarque ? "CERT_EMBARQUE" : "CERT_DESEMBARQUE", triaje != null ? triaje.Clave : pa.Cedula + "-" + DateTime.Now.ToString("yyyyMMddHHmm"), pa.Nombre,
                new[] {
                    "Colaborador: " + pa.Nombre, "CI: " + pa.Cedula,
                    embarcacion != "" ? "Embarcación: " + embarcacion : "",
                    "Resultado: " + resultado, "Emitido: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · Dr(a). " + (medico != null ? medico.Nombre : "") });
            // The name carries only the time of day to the second, so two certificates of the same
            // kind for the same patient in the same second share a name.
            return d.Guardar(Docs.Ruta("Certificados", pa.Cedula + "_" + (embarque ? "EMBARQUE" : "DESEMBARQUE") + "_" + DateTime.Now.ToString("HHmmss")));
        }
    }
}
