/*
 * Holds session state and the services behind a medical attention workflow. Sesion keeps the
 * signed-in person and the active module, and PuedeAtender combines both. Srv builds patients from
 * Nomina rows and fills gaps from the appointment's own fields. Sala merges Historial appointments
 * with PreChequeo rows into one sorted waiting-room list. Appointments are created by NuevaCita
 * through AplicarTriaje; CerrarConsulta later marks them ATENDIDO, generates PDFs according to
 * rest leave and indications, registers an exit order and prepares the outgoing emails, whose HTML
 * bodies come from the helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnevex
{
    // =====================================================================
    //  Usuario que inició sesión y módulo en el que se trabaja
    // =====================================================================
    public static class Sesion
    {
        /// <summary>
        /// Null means nobody is signed in; PuedeAtender and RegistrarOrden both check for it.
        /// </summary>
        public static Persona Usuario;

        /// <summary>AGENDAMIENTO · DM (Dispensario Médico) · IESS.</summary>
        public static string Modulo = "AGENDAMIENTO";

        /// <summary>Solo un médico en los módulos DM o IESS puede atender.</summary>
        public static bool PuedeAtender { get { return Usuario != null && Usuario.EsMedico && Modulo != "AGENDAMIENTO"; } }

        public static string NombreModulo
        {
            // "DM" gives "Dispensario Médico (C1)" and "IESS" gives "IESS (C2)"; any other value,
            // AGENDAMIENTO or an unexpected string, falls through to the nursing label.
            get { return Modulo == "DM" ? "Dispensario Médico (C1)" : (Modulo == "IESS" ? "IESS (C2)" : "Agendamiento / Enfermería"); }
        }
    }

    /// <summary>Una fila de la Sala: cita o pre-chequeo con el médico que corresponde.</summary>
    public class ItemSala
    {
        public DateTime Fecha;
        /// <summary>
        /// Stays empty for pre-check items, which have no hour column.
        /// </summary>
        public string Hora = "";
        public string Cedula = "";
        public string Nombre = "";
        public string Tipo = "";
        public string Dependencia = "";
        public string Medico = "";
        /// <summary>
        /// Holds the normalized status; Sala sorts items whose Estado is exactly "AGENDADO" ahead
        /// of all others.
        /// </summary>
        public string Estado = "";
        /// <summary>
        /// Carries the source record's Clave, while Reg keeps the record itself so callers can
        /// reach every column.
        /// </summary>
        public string Codigo = "";
        public bool EsPreChequeo;
        public Registro Reg;
    }

    // =====================================================================
    //  Servicios de la app: paciente completo, sala, cita, CONSULTA
    // =====================================================================
    public static class Srv
    {
        /// <summary>Femo = ingreso, periódico, retiro o reintegro.</summary>
        static readonly string[] TiposFemo = { "INGRESO", "PERIODICO", "RETIRO", "REINTEGRO" };
        /// <summary>
        /// The type is normalized before the lookup, so the four values must match Txt.Norm's
        /// output exactly.
        /// </summary>
        public static bool EsFemo(string tipo) { return TiposFemo.Contains(Txt.Norm(tipo)); }

        /// <summary>Fila de Nomina por cédula (con o sin puntos).</summary>
        public static Registro FilaNomina(string cedula)
        {
            // The cédula is normalized first so both the direct key lookup and the fallback
            // comparison use the same form.
            cedula = Txt.Cedula(cedula);
            Registro r;
            if (Db.T("Nomina").Filas.TryGetValue(cedula, out r)) return r;
            // When the key lookup misses, every row is scanned and its CEDULA normalized; null
            // comes back if none matches.
            return Db.T("Nomina").Filas.Values.FirstOrDefault(x => Txt.Cedula(x["CEDULA"]) == cedula);
        }

        public static int Edad(DateTime nac, DateTime al)
        {
            // Dates within a year of DateTime.MinValue count as a missing birth date, and 0
            // signals "unknown" to callers.
            if (nac <= DateTime.MinValue.AddYears(1)) return 0;
            int e = al.Year - nac.Year;
            // Subtracts one when this year's birthday is still ahead: born on the 15th of June,
            // checked on the 14th of June 24 years later, gives 24 - 1 = 23.
            if (al < nac.AddYears(e)) e--;
            return e;
        }

        /// <summary>Paciente desde Nomina; si falta el teléfono, se toma de la última derivación.</summary>
        public static Paciente Paciente(string cedula)
        {
            var n = FilaNomina(cedula);
            // Unknown cédulas give null; PacienteDeCita relies on this to build a minimal patient
            // instead.
            if (n == null) return null;
            var p = new Paciente {
                Cedula = Txt.Cedula(cedula), Nombre = n["NOMBRE COMPLETO"], Puesto = n["PUESTO_TRABAJO"],
                Area = n["DEPARTAMENTO"], Empresa = n["NOMBRE_EMPRESA"], Sexo = n["SEXO"],
                Telefono = n["TELEFONO"], Correo = n["CORREO"]
            };
            if (p.Telefono == "")
                try { var d = Seg.UltimaDerivacion(cedula); if (d != null) p.Telefono = d["TELEFONO"]; } catch { }
            p.Edad = Edad(n.Fecha("FECHA_NACIMIENTO"), DateTime.Today);
            // An age of 0 (no usable birth date, or under one year) falls back to the EDAD column,
            // truncated to int.
            if (p.Edad == 0) p.Edad = (int)n.Num("EDAD");
            return p;
        }

        /// <summary>Paciente completado con los datos que trae su cita.</summary>
        public static Paciente PacienteDeCita(Registro h)
        {
            // Never returns null: without a Nomina row the patient starts with only the cédula and
            // takes the rest from the appointment.
            var p = Paciente(h["CÉDULA"]) ?? new Paciente { Cedula = Txt.Cedula(h["CÉDULA"]) };
            // Non-empty appointment values override Nomina for name, post and area, while age and
            // sex only fill gaps.
            if (h["COLABORADOR"] != "") p.Nombre = h["COLABORADOR"];
            if (h["PUESTO"] != "") p.Puesto = h["PUESTO"];
            if (h["ÁREA"] != "") p.Area = h["ÁREA"];
            if (p.Edad == 0) p.Edad = (int)h.Num("EDAD");
            if (p.Sexo == "") p.Sexo = h["SEXO"];
            return p;
        }

        /// <summary>Último pre-chequeo de la cédula (la Versión manda).</summary>
        public static Registro PreChequeoDe(string cedula)
        {
            cedula = Txt.Cedula(cedula);
            // Among all rows of that cédula the highest Version wins; null when there are none.
            return Db.T("PreChequeo").Filas.Values.Where(r => Txt.Cedula(r["CÉDULA"]) == cedula)
                     .OrderByDescending(r => r.Version).FirstOrDefault();
        }

        /// <summary>Buscador global (cédula o nombre) sobre la Nomina activa; max resultados.</summary>
        public static List<Registro> BuscarNomina(string texto, int max = 300)
        {
            var q = Txt.Norm(texto);
            // Rows whose normalized ESTADO is INACTIVO are excluded; the filter is lazy, so
            // nothing is scanned for an empty query.
            var pool = Db.T("Nomina").Filas.Values.Where(r => Txt.Norm(r["ESTADO"]) != "INACTIVO");
            if (q == "") return new List<Registro>();
            // A query of digits and spaces is a cédula prefix search with spaces removed, so "17
            // 05" matches cédulas starting with "1705".
            if (q.Replace(" ", "").All(char.IsDigit))
                return pool.Where(r => Txt.Cedula(r["CEDULA"]).StartsWith(q.Replace(" ", ""))).Take(max).ToList();
            // Otherwise every word must appear somewhere in the normalized name, in any order;
            // empty pieces from repeated spaces match every name.
            var pal = q.Split(' ');
            return pool.Where(r => { var n = Txt.Norm(r["NOMBRE COMPLETO"]); return pal.All(p => n.Contains(p)); })
                       .OrderBy(r => r["NOMBRE COMPLETO"]).Take(max).ToList();
        }

        // ---------------- Sala ----------------

        /// <summary>Médico de turno registrado para la dependencia.</summary>
        public static string TurnoMedico(string dep)
        {
            // The key is "TURNO_" plus the normalized dependency; a failed read returns "" so the
            // Sala shows no doctor instead of failing.
            try { return Db.LeerConfig("TURNO_" + Txt.Norm(dep)); } catch { return ""; }
        }
        public static void RegistrarTurno(string dep, string medico)
        {
            // Failures are ignored, so a turn that cannot be stored leaves the previous value in
            // place.
            try { Db.GuardarConfig("TURNO_" + Txt.Norm(dep), medico); } catch { }
        }

        /// <summary>Citas e historial del rango, incluidos pre-chequeos (con el médico de turno de DM).</summary>
        public static List<ItemSala> Sala(DateTime desde, DateTime hasta, string dep, string texto)
        {
            var lista = new List<ItemSala>();
            string t = Txt.Norm(texto);
            foreach (var h in Db.T("Historial").Filas.Values)
            {
                var f = h.Fecha("FECHA");
                // The range is inclusive on both ends and compares only the date part.
                if (f.Date < desde.Date || f.Date > hasta.Date) continue;
                // Annulled appointments are skipped; pre-check rows below get no such check.
                if (Anulaciones.Anulada(h)) continue;
                // MÉDICO holds initials written by AplicarTriaje, turned back into a name through
                // Cat.NombreDe.
                lista.Add(new ItemSala {
                    Fecha = f, Hora = h["HORA"], Cedula = Txt.Cedula(h["CÉDULA"]),
                    Nombre = h["COLABORADOR"], Tipo = h["TIPO DE ATENCIÓN"], Dependencia = h["IESS / DM"],
                    Medico = Cat.NombreDe(h["MÉDICO"]), Estado = Txt.Norm(h["STATUS"]), Codigo = h.Clave, Reg = h
                });
            }
            // Pre-chequeos: AGENDADO o ATENDIDO.
            string medTurno = TurnoMedico("DM");
            // Every pre-check gets the same DM doctor on turn, read once before the loop, whatever
            // its date.
            foreach (var h in Db.T("PreChequeo").Filas.Values)
            {
                var f = h.Fecha("FECHA");
                string est = Txt.Norm(h["ESTADO"]);
                if (f.Date < desde.Date || f.Date > hasta.Date) continue;
                lista.Add(new ItemSala {
                    Fecha = f, Cedula = Txt.Cedula(h["CÉDULA"]), Nombre = h["COLABORADOR"],
                    Tipo = "PRECHEQUEO", Dependencia = "DM", Medico = medTurno,
                    Estado = est == "AGENDADO" ? "AGENDADO" : "ATENDIDO", Codigo = h.Clave, EsPreChequeo = true, Reg = h
                });
            }
            if (!string.IsNullOrEmpty(dep) && dep != "TODOS") lista = lista.Where(i => Txt.Norm(i.Dependencia) == dep).ToList();
            // The normalized text matches either a cédula substring or a normalized name
            // substring.
            if (t != "") lista = lista.Where(i => i.Cedula.Contains(t) || Txt.Norm(i.Nombre).Contains(t)).ToList();
            // Pending items come first, then date, then Hora compared as text.
            return lista.OrderBy(i => i.Estado == "AGENDADO" ? 0 : 1).ThenBy(i => i.Fecha).ThenBy(i => i.Hora).ToList();
        }

        // ---------------- Agendar ----------------

        /// <summary>Registra la cita; signos = mapa {columna: valor}.</summary>
        public static Registro NuevaCita(Paciente p, string tipo, string dep, Persona medico, Persona enfermero,
                                         Dictionary<string, object> signos)
        {
            var t = Db.T("Historial");
            // A new key with the "CITA-" prefix; date and time of day are stored in separate
            // columns.
            var reg = t.Nuevo(Db.NuevaClave("CITA-"));
            var now = DateTime.Now;
            reg.Set("FECHA", now.Date);
            reg.Set("HORA", now.TimeOfDay);
            reg.Set("CÉDULA", p.Cedula);
            reg.Set("COLABORADOR", p.Nombre);
            reg.Set("PUESTO", p.Puesto);
            reg.Set("ÁREA", p.Area);
            // An unknown age (0) leaves EDAD unset instead of writing a zero.
            if (p.Edad > 0) reg.Set("EDAD", p.Edad);
            reg.Set("SEXO", p.Sexo);
            reg.Set("STATUS", "AGENDADO");
            // Triage runs after STATUS is set, so a signos key naming an existing column
            // overwrites the value written above.
            AplicarTriaje(reg, tipo, dep, medico, enfermero, signos);
            Db.Guardar(reg, false);
            return reg;
        }

        /// <summary>Aplica tipo/dependencia/médico/signos a la cita.</summary>
        public static void AplicarTriaje(Registro r, string tipo, string dep, Persona medico, Persona enfermero,
                                         Dictionary<string, object> signos)
        {
            r.Set("TIPO DE ATENCIÓN", tipo);
            r.Set("IESS / DM", dep);
            // A missing doctor or nurse is stored as an empty string; only initials are kept.
            r.Set("MÉDICO", medico != null ? medico.Iniciales : "");
            r.Set("ENF.", enfermero != null ? enfermero.Iniciales : "");
            // signos must not be null, since the foreach would throw.
            foreach (var kv in signos) r.Set(kv.Key, kv.Value);
        }

        // ---------------- CONSULTA (cierre) ----------------

        public class ResultadoConsulta
        {
            /// <summary>
            /// Kept apart from Correos, which holds only the institutional messages.
            /// </summary>
            public CorreoSalida AlPaciente;
            public Paciente Paciente;
            public bool Reposo;
            public List<string> Pdfs = new List<string>();
            /// <summary>Correos del circuito (jefatura + TTHH/dispensario) listos para enviar.</summary>
            public List<CorreoSalida> Correos = new List<CorreoSalida>();
        }

        /// <summary>Cierra la consulta: atendida, PDFs, orden de salida y correos.</summary>
        public static ResultadoConsulta CerrarConsulta(Registro h, Persona medico)
        {
            var r = new ResultadoConsulta();
            // The appointment is saved as attended before any document is built, so a later
            // failure leaves it ATENDIDO.
            h.Set("STATUS", "ATENDIDO");
            h.Set("MÉDICO", medico.Iniciales);
            Db.Guardar(h, false);

            var pa = PacienteDeCita(h);
            // Rest leave applies only when the normalized ¿REPOSO? answer is exactly "SI".
            bool reposo = Txt.Norm(h["¿REPOSO?"]) == "SI";
            bool hayIndic = h["INDICACIONES MÉDICAS"].Trim() != "";
            // Every PDF of this consultation shares the base name cédula + "_" + appointment key.
            string nom = pa.Cedula + "_" + h.Clave;
            string pIndic = null, pRep = null, pNot = null, pOS = null;
            DatosOrden os = null;
            if (hayIndic)
            {
                pIndic = Docs.Indicaciones(pa, h, medico, Docs.Ruta("Consultas", nom + "_Indicaciones"));
                r.Pdfs.Add(pIndic);
            }
            if (reposo)
            {
                pRep = Docs.CertificadoReposo(pa, h, medico, Docs.Ruta("Consultas", nom + "_CertificadoReposo"));
                r.Pdfs.Add(pRep);
                os = new DatosOrden {
                    Numero = h.Clave, Motivo = "REPOSO MÉDICO" + (h["TIPO REPOSO"] != "" ? " - " + h["TIPO REPOSO"] : ""),
                    Desde = h.Fecha("INICIO REPOSO"), Hasta = h.Fecha("FIN REPOSO"), Dias = h.Num("DÍAS REPOSO"),
                    EsReposo = true, HoraSalida = TiposPermiso.PorHoras(h) && Seg.Hora(h["HORA REPOSO"]) != TimeSpan.Zero ? DateTime.Today.Add(Seg.Hora(h["HORA REPOSO"])) : DateTime.Now
                };
                pOS = Docs.OrdenSalida(pa, os, medico, Docs.Ruta("Consultas", nom + "_OrdenSalida"));
                r.Pdfs.Add(pOS);
                // The order number is the appointment key, so RegistrarOrden draws a fresh "OS-"
                // key unless that key already starts with "OS-".
                RegistrarOrden(pa, os, medico, pOS);
                // The notification cites the certificate number when one exists, otherwise the
                // consultation key.
                string nCert = Verificacion.NumeroDe("CERT_REPOSO", h.Clave);
                pNot = Envios.NotificacionDescanso(pa, h["TIPO REPOSO"], h.Fecha("INICIO REPOSO"), h.Fecha("FIN REPOSO"),
                    h.Num("DÍAS REPOSO"), Seg.Hora(h["HORA REPOSO"]), "Consulta del Servicio Médico Ocupacional",
                    nCert != "" ? "certificado N.º " + nCert : "consulta " + h.Clave, h.Clave, medico, "Consultas");
                r.Pdfs.Add(pNot);
            }
            r.Paciente = pa; r.Reposo = reposo;
            // correo al paciente con el certificado de reposo y las indicaciones
            r.AlPaciente = Envios.AlPaciente(pa, new[] { pRep, pIndic }.Where(x => x != null), reposo);
            // reposo → notificación a TTHH; solo indicaciones → jefe con copia al dispensario
            if (reposo) r.Correos.Add(Envios.NotificacionTTHH(pa, pNot, pIndic != null ? new[] { pIndic } : null, h["TIPO REPOSO"],
                Envios.Periodo(h["TIPO REPOSO"], h.Fecha("INICIO REPOSO"), h.Fecha("FIN REPOSO"), h.Num("DÍAS REPOSO"), Seg.Hora(h["HORA REPOSO"]))));
            else if (hayIndic) r.Correos.Add(new CorreoSalida {
                Etiqueta = "al jefe (indicaciones)", Para = Envios.Jefe(pa), CC = Envios.Dispensario(pa),
                Asunto = "Indicaciones médicas para el puesto - " + Envios.Corto(pa),
                Cuerpo = "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimados,<br><br>" +
                         "Se adjuntan las <b>indicaciones / restricciones para el puesto</b> del colaborador <b>" + Correo.Html(pa.Nombre) +
                         "</b>, CI " + pa.Cedula + ", vigentes hasta el " + h["DURACIÓN INDICACIÓN"] + ". Por confidencialidad no se incluye el diagnóstico.<br><br>Saludos,<br><b>Servicio Médico Ocupacional</b></p>",
                Adjuntos = new List<string> { pIndic }
            });
            // orden de salida a garita
            if (reposo) r.Correos.Add(Envios.OrdenAGarita(pa, pOS, os, medico));
            return r;
        }

        // ---------------- Orden de salida ----------------

        /// <summary>Registra la orden en OrdenesSalida.</summary>
        public static void RegistrarOrden(Paciente pa, DatosOrden o, Persona medico, string rutaPdf)
        {
            var t = Db.T("OrdenesSalida");
            // Numbers already starting with "OS-" are kept as keys; anything else gets a new one.
            string clave = o.Numero.StartsWith("OS-") ? o.Numero : Db.NuevaClave("OS-");
            var r = t.Nuevo(clave);
            r.Set("FECHA", DateTime.Today);
            r.Set("HORA", DateTime.Now.ToString("HH:mm"));
            r.Set("CEDULA", pa.Cedula);
            r.Set("COLABORADOR", pa.Nombre);
            r.Set("EMPRESA", pa.Empresa);
            r.Set("AREA", pa.Area);
            // A null Motivo or Detalle is stored as an empty string.
            r.Set("MOTIVO", (o.Motivo ?? "").ToUpperInvariant());
            r.Set("DETALLE", o.Detalle ?? "");
            // DateTime.MinValue and zero days mean "not set", and those cells are left untouched.
            if (o.Desde > DateTime.MinValue) r.Set("DESDE", o.Desde.Date);
            if (o.Hasta > DateTime.MinValue) r.Set("HASTA", o.Hasta.Date);
            if (o.Dias > 0) r.Set("DIAS", o.Dias);
            // Stored as 24-hour HH:mm, while CuerpoOrden shows the same time as 12-hour hh:mm tt.
            r.Set("HORA_SALIDA", o.HoraSalida.ToString("HH:mm"));
            r.Set("MEDICO", medico != null ? medico.Nombre : "");
            r.Set("ARCHIVO_PDF", rutaPdf);
            // User name, a space and the machine name; with nobody signed in the value starts with
            // a space.
            r.Set("REGISTRADO_POR", (Sesion.Usuario != null ? Sesion.Usuario.Nombre : "") + " " + System.Environment.MachineName);
            Db.Guardar(r, false);
        }

        // ---------------- Cuerpos HTML de correo ----------------

        public static string ParaOrden(Paciente p) { return Cat.Unir(new[] { Envios.Garita(p), Envios.Jefe(p) }); }
        /// <summary>
        /// Garita and the boss receive the order, while TTHH and the dispensary are copied.
        /// </summary>
        public static string CCOrden(Paciente p) { return Cat.Unir(new[] { Envios.TTHH(p), Envios.Dispensario(p) }); }

        public static string CuerpoOrden(Paciente pa, DatosOrden o, Persona med)
        {
            // Builds one row with the label in a bold shaded cell; the value is inserted as given,
            // so callers escape text with Correo.Html.
            Func<string, string, string> tr = (a, b) => "<tr><td style='background-color:#DDEBF7;'><b>" + a + "</b></td><td>" + b + "</td></tr>";
            var sb = new System.Text.StringBuilder("<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimados,<br><br>Se emite <b>ORDEN DE SALIDA</b> para el colaborador:</p>");
            sb.Append("<table border='1' cellpadding='4' style='border-collapse:collapse;font-family:Calibri,Arial;font-size:10pt;'>");
            sb.Append(tr("Colaborador", Correo.Html(pa.Nombre)) + tr("Cédula", pa.Cedula) +
                      tr("Empresa / Área", Correo.Html(pa.Empresa + " / " + pa.Area)) +
                      tr("Motivo", "<b>" + Correo.Html(o.Motivo.ToUpperInvariant()) + "</b>"));
            if (!string.IsNullOrWhiteSpace(o.Detalle)) sb.Append(tr("Detalle", Correo.Html(o.Detalle)));
            sb.Append(tr("Hora de salida", o.HoraSalida.ToString("hh:mm tt")));
            // The period row appears only when Desde is set; Hasta and the day count are appended
            // when present, giving "dd/MM/yyyy - dd/MM/yyyy (3 día(s))".
            if (o.Desde > DateTime.MinValue) sb.Append(tr("Desde / Hasta", o.Desde.ToString("dd/MM/yyyy") + (o.Hasta > DateTime.MinValue ? " - " + o.Hasta.ToString("dd/MM/yyyy") : "") + (o.Dias > 0 ? " (" + o.Dias + " día(s))" : "")));
            // A null doctor leaves the name after "Dr(a)." empty.
            sb.Append("</table><p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Se adjunta la orden de salida firmada por el médico: Dr(a). " + Correo.Html(med != null ? med.Nombre : "") + ".<br><br>Saludos,<br><b>Servicio Médico Ocupacional</b></p>");
            return sb.ToString();
        }
    }
}
