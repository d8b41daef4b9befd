using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calnevex {
/// <summary>Ficha médica ocupacional - el expediente del paciente para una atención.</summary>
public class Ficha {
    /// <summary>Recomendaciones preventivas base (medidas generales + preventivas laborales)
    /// que vienen en las fichas de atención nuevas, antes de los antecedentes del historial laboral.</summary>
    public const string RecomendacionesBase =
        "Medidas generales: Adoptar un patrón dietético basado en alimentos integrales y mínimamente procesados, "
        + "realizar al menos 150 minutos de actividad física aeróbica de intensidad moderada por semana, "
        + "garantizar un descanso nocturno de 7 a 9 horas, mantener una hidratación adecuada, incorporar prácticas "
        + "regulares de manejo del estrés, evitar el consumo de tabaco y limitar la ingesta de alcohol."
        + "\r\n\r\n"
        + "Medidas preventivas laborales: Uso de EPP, Gestión del Tiempo y Carga Laboral, "
        + "Rotación de personal o actividad en tareas repetitivas o de alta exigencia, Higiene postural y cuidado de espalda, "
        + "Cumplimiento de Procedimientos Seguros, Reporte de Condiciones Inseguras.";
    /// <summary>Filas disponibles de la historia laboral (la plantilla termina en _row10).</summary>
    public const int FilasHistLab = 10;

    // Campos que la ficha no debe sobreescribir (vienen de la nómina o rigen el retiro)
    static readonly string[] Protegidos = { "datos_cedula", "datos_primer_apellido", "datos_segundo_apellido",
        "datos_primer_nombre", "datos_segundo_nombre", "datos_edad", "motivo_puesto_trabajo", "datos_institucion",
        "datos_fecha_nacimiento", "id_consulta" };

    /// <summary>Columnas de la historia laboral por fila (la fila se completa al final: _row1.._row10).</summary>
    public static readonly string[] ColsHistLab = { "centro_trabajo", "actividades", "trabajo_anterior",
        "trabajo_actual", "tiempo_trabajo", "incidente", "accidente", "enf_profesional", "calif_iess_si",
        "calif_iess_no", "fecha_calif", "especificar_calif", "observaciones" };

    static string HL(string col, int fila) { return "hist_lab_" + col + "_row" + fila; }

    public Dictionary<string, object> V = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Medidas = new Dictionary<string, string>();
    public string Tipo = "";
    public string Origen = "";

    public string S(string k) {
        object v;
        if (!V.TryGetValue(k, out v) || v == null) return "";
        if (v is DateTime) return ((DateTime)v).ToString("dd/MM/yyyy");
        return Convert.ToString(v);
    }

    public bool X(string k) { return S(k).Trim().ToUpperInvariant() == "X"; }

    public DateTime F(string k) {
        object v;
        if (!V.TryGetValue(k, out v) || v == null) return DateTime.MinValue;
        if (v is DateTime) return (DateTime)v;
        return Codec.TextoAFecha(Convert.ToString(v));
    }

    // ----------------------- construir a partir de la cita ------------------------
    /// <summary>Arma la ficha para la cita: trae los antecedentes si el paciente tuvo otra atención,
    /// o sus datos demográficos si es el primer examen. Siempre toma los signos y el tipo de la cita de hoy.</summary>
    public Registro Cita;
    public bool TieneAnterior;
    public DateTime ProximaValoracion;

    public static Ficha ParaCita(Registro cita, Persona medico) {
        Db.Sincronizar(new[] { "Fichas", "Nomina", "PreChequeo", "NoAptos" });
        var f = new Ficha { Cita = cita, Tipo = Txt.Norm(cita["TIPO DE ATENCIÓN"]) };
        var ced = Txt.Cedula(cita["CÉDULA"]);

        // The latest record for this ID number is taken by visit date, and on a tie by the highest
        // version, so a same-day correction wins over the row it replaced.
        var previa = Db.T("Fichas").Filas.Values.Where(r => Txt.Cedula(r["datos_cedula"]) == ced)
            .OrderByDescending(r => r.Fecha("motivo_fecha_atencion")).ThenByDescending(r => r.Version)
            .FirstOrDefault();
        if (previa != null) {
            f.TieneAnterior = true;
            f.Origen = "Antecedentes cargados de la ficha del " + previa["motivo_fecha_atencion"] + " (" + previa.Clave + ").";
            foreach (var col in previa.T.Columnas) {
                // Protected fields are never inherited from the previous record: identity, age and
                // job position are always refilled below from payroll, pre-screening or the
                // appointment.
                if (Protegidos.Contains(col, StringComparer.OrdinalIgnoreCase)) continue;
                // Reason, fitness, professional and discharge fields, and the worker signature,
                // belong to a single visit and must not carry over into a new record.
                if (col.StartsWith("motivo_") || col.StartsWith("aptitud_") || col.StartsWith("prof_")
                    || col.StartsWith("retiro_") || col == "firma_trabajador") continue;
                int i = previa.T.Idx(col);
                if (i < 0 || i >= previa.Raw.Length || previa.Raw[i] == "") continue;
                string raw = previa.Raw[i];
                // Raw cells whose first character is 'd' are read back as dates through the row's
                // date parser; every other non-empty cell goes through Codec.Texto. Empty cells
                // are skipped, so an inherited field keeps no blank value.
                f.V[col] = raw[0] == 'd' ? (object)previa.Fecha(col) : Codec.Texto(raw);
            }
        }

        // ---- datos del paciente: nómina > pre-chequeo > agenda ----
        var n = Srv.FilaNomina(ced);
        f.V["datos_cedula"] = ced;
        if (n != null) {
            f.V["datos_primer_apellido"] = n["APELLIDO_1"];
            f.V["datos_segundo_apellido"] = n["APELLIDO_2"];
            f.V["datos_primer_nombre"] = n["NOMBRE_1"];
            f.V["datos_segundo_nombre"] = n["NOMBRE_2"];
            // Nómina con el bloque de apellidos/nombres incompleto (a mano o por importación):
            // partimos "NOMBRE COMPLETO" para no dejar la ficha sin el paciente.
            if (f.S("datos_primer_apellido") == "") PartirNombre(f, n["NOMBRE COMPLETO"]);
            if (n["datos_numero_archivo"] != "") f.V["datos_numero_archivo"] = n["datos_numero_archivo"];
            f.V["motivo_puesto_trabajo"] = n["PUESTO_TRABAJO"];
            f.V["datos_institucion"] = n["NOMBRE_EMPRESA"];
            var ing = n.Fecha("FECHA_INGRESO");
            if (ing > DateTime.MinValue) f.V["motivo_fecha_ingreso"] = ing;
            var fn = n.Fecha("FECHA_NACIMIENTO");
            if (fn > DateTime.MinValue) {
                f.V["datos_fecha_nacimiento_año"] = (double)fn.Year;
                f.V["datos_fecha_nacimiento_mes"] = (double)fn.Month;
                f.V["datos_fecha_nacimiento_dia"] = (double)fn.Day;
                f.V["datos_edad"] = (double)Srv.Edad(fn, DateTime.Today);
            }
            string sx = Txt.Norm(n["SEXO"]);
            f.V["datos_sexo_hombre"] = (sx == "HOMBRE" || sx == "MASCULINO") ? "X" : "";
            f.V["datos_sexo_mujer"] = (sx == "MUJER" || sx == "FEMENINO") ? "X" : "";
            if (f.Origen == "") f.Origen = "Paciente sin evaluación previa. Datos demográficos importados desde la nómina.";
        } else {
            // Aspirante del pre-chequeo (aún no entra a la nómina): precargamos lo que ya sabemos
            var pc = Srv.PreChequeoDe(ced);
            if (pc != null) {
                f.V["datos_primer_apellido"] = pc["APELLIDO_1"];
                f.V["datos_segundo_apellido"] = pc["APELLIDO_2"];
                f.V["datos_primer_nombre"] = pc["NOMBRE_1"];
                f.V["datos_segundo_nombre"] = pc["NOMBRE_2"];
                f.V["motivo_puesto_trabajo"] = pc["PUESTO_APLICA"];
                f.Origen = "Aspirante del pre-chequeo. Complete los datos demográficos.";
            } else {
                // La agenda trae el nombre completo como lo escribió recepción: lo partimos para
                // no dejar la ficha sin el paciente.
                PartirNombre(f, cita["COLABORADOR"]);
                f.Origen = "No está en la nómina ni en el pre-chequeo: complete los datos demográficos.";
            }
        }

        // Empresa (RUC, CIIU, establecimiento)
        Empresa(f);
        // Signos vitales de ESTA cita (cada cita los toma de nuevo)
        f.V["sv_temperatura"] = cita["T°"];
        f.V["sv_frecuencia_cardiaca"] = cita["FC"];
        f.V["sv_frecuencia_respiratoria"] = cita["FR"];
        f.V["sv_saturacion_o2"] = cita["SATURACIÓN"];
        f.V["sv_peso_kg"] = cita["PESO"];
        f.V["sv_talla_cm"] = cita["TALLA"];
        f.V["sv_imc"] = cita["IMC"];
        // Blood pressure is set only when systolic is present and not "0", so an unmeasured visit
        // does not show "0/".
        if (cita["TAS"] != "" && cita["TAS"] != "0")
            f.V["sv_presion_arterial"] = cita["TAS"] + "/" + cita["TAD"];
        f.V["motivo_fecha_atencion"] = DateTime.Today;

        // Tipo de evaluación: marcar SOLO el de esta atención (quita cualquier marca previa)
        foreach (var k in new[] { "ingreso", "periodico", "retiro", "reintegro" })
            f.V["motivo_tipo_evaluacion_" + k] = "";
        // Discharge and return dates are removed before the switch, so an inherited value never
        // survives into a different type of evaluation.
        foreach (var d in new[] { "motivo_fecha_salida", "motivo_fecha_reintegro" }) f.V.Remove(d);
        switch (f.Tipo) {
            // An inherited or payroll hire date is kept. Today's date is used only when there is
            // none.
            case "INGRESO":  f.V["motivo_tipo_evaluacion_ingreso"] = "X"; if (f.F("motivo_fecha_ingreso") == DateTime.MinValue) f.V["motivo_fecha_ingreso"] = DateTime.Today; break;
            case "PERIODICO": f.V["motivo_tipo_evaluacion_periodico"] = "X"; break;
            case "RETIRO":   f.V["motivo_tipo_evaluacion_retiro"] = "X"; f.V["motivo_fecha_salida"] = DateTime.Today; break;
            case "REINTEGRO": f.V["motivo_tipo_evaluacion_reintegro"] = "X"; f.V["motivo_fecha_reintegro"] = DateTime.Today; break;
        }
        // Riesgos del puesto marcados en la matriz; si no hay antecedentes heredados, recomendación base
        CargarRiesgosPuesto(f, f.S("motivo_puesto_trabajo"), limpiarSiNoHay: !f.TieneAnterior);
        if (!f.TieneAnterior)
            f.V["recom_descripcion"] = Ficha.RecomendacionesBase;

        // Historial laboral: eventos SST (accidentes/incidentes/siniestros) que el módulo de
        // Seguridad registró para este paciente.
        if (f.Tipo != "INGRESO")
            try { Ficha.AgregarEventosSst(f); }
            catch (Exception ex) { f.Origen += " No se pudieron traer los eventos SST: " + ex.Message; }

        if (medico != null) {
            f.V["prof_nombres_apellidos"] = medico.Nombre;
            f.V["prof_codigo_medico"] = Cat.CodigoProfesional(medico);
        }
        return f;
    }

    // ----------------------- eventos SST -> historia laboral ------------------------
    /// <summary>Agrega los eventos SST del trabajador a la historia laboral de la ficha.
    /// No sobreescribe filas que el médico ya llenó. Devuelve cuántos eventos agregó.</summary>
    public static int AgregarEventosSst(Ficha f) {
        Db.Sincronizar(new[] { "Eventos", "EventoSeguimientos", "EventoIess" });
        string ced = Txt.Cedula(f.S("datos_cedula")), emp = f.S("datos_institucion");
        var ingreso = f.F("motivo_fecha_ingreso");

        // An event counts when its ID number matches, its company is blank or matches the
        // record's, and its date, if both dates exist, is on or after the hire date. Events from
        // an earlier job at another employer are left out.
        var evs = Db.T("Eventos").Filas.Values.Where(e =>
                Txt.Cedula(e["Cédula"]) == ced
                && (e["Empresa"] == "" || emp == "" || Txt.MismaEmpresa(e["Empresa"], emp))
                && (!Seg.HayFecha(ingreso) || !Seg.HayFecha(e.Fecha("Fecha del evento")) || e.Fecha("Fecha del evento").Date >= ingreso.Date))
            .OrderBy(e => e.Fecha("Fecha del evento")).ToList();
        if (evs.Count == 0) return 0;

        int agregados = 0, sinEspacio = 0;
        foreach (var e in evs) {
            var fechaEv = e.Fecha("Fecha del evento");
            string tipo = Txt.Norm(e["Tipo de Evento"]);
            // Anything that is neither an incident nor an occupational illness is filed as an
            // accident, including types that are not recognised.
            string clase = tipo.StartsWith("INCIDENTE") ? "incidente" : (tipo.Contains("ENFERMEDAD") ? "enf_profesional" : "accidente");

            // ¿ya está en la ficha? por id de evento o por la fecha + tipo de ese evento
            bool ya = false;
            int primera = 0;
            // A single pass does two things: it finds the first completely empty row (rows 1..10)
            // and it checks whether this event is already written in some row.
            for (int i = 1; i <= FilasHistLab; i++) {
                var celdas = ColsHistLab.Select(c => f.S(HL(c, i))).ToList();
                if (celdas.All(t => t.Trim() == "")) { if (primera == 0) primera = i; continue; }
                // A row is a duplicate if any cell contains the event key, or if its observations
                // hold the event date and the same class box is ticked. This matches rows typed by
                // hand without the key.
                if (celdas.Any(t => t.IndexOf(e.Clave, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (Seg.HayFecha(fechaEv) && f.S(HL("observaciones", i)).Contains(fechaEv.ToString("dd/MM/yyyy")) && f.X(HL(clase, i)))) {
                    ya = true; break;
                }
            }
            if (ya) continue;
            // With all ten rows taken, the event is only counted. The message at the end asks for
            // it to be added by hand.
            if (primera == 0) { sinEspacio++; continue; }

            // ---- llenar la fila ----
            int fila = primera;
            f.V[HL("centro_trabajo", fila)] = e["Empresa"] != "" ? e["Empresa"] : emp;
            f.V[HL("actividades", fila)] = e["Puesto de Trabajo"] != "" ? e["Puesto de Trabajo"] : f.S("motivo_puesto_trabajo");
            f.V[HL("trabajo_actual", fila)] = "X";          // el accidente fue durante su trabajo actual
            f.V[HL(clase, fila)] = "X";

            // ¿se reportó a la autoridad? último valor conocido entre la ficha y sus seguimientos
            var segs = Db.T("EventoSeguimientos").Filas.Values.Where(s => s["ID_Evento"] == e.Clave).OrderBy(s => s.Fecha("Fecha Seguimiento")).ToList();
            string repSeg = Txt.Norm(e["Reportado Autoridad"]);
            // The event's own "reported to authority" value wins. If it is blank or "-", the
            // latest follow-up with a real value is used instead.
            if (repSeg == "" || repSeg == "-") {
                var ult = segs.LastOrDefault(s => s["Reportado Autoridad"] != "" && s["Reportado Autoridad"] != "-");
                if (ult != null) repSeg = Txt.Norm(ult["Reportado Autoridad"]);
            }
            string incap = e["INCAPACIDAD PERMANENTE"];
            if (incap == "" || Txt.Norm(incap).StartsWith("SIN")) incap = "";
            var rep = ReporteIess.De(e.Clave);
            string califIess = rep != null ? rep["CALIFICACION"] : "";
            string avisoN = rep != null ? rep["NUMERO_AVISO"].Trim() : "";
            var fAviso = rep != null ? rep.Fecha("FECHA_AVISO") : DateTime.MinValue;
            var fCalif = rep != null ? rep.Fecha("FECHA_CALIFICACION") : DateTime.MinValue;
            if (califIess == "CALIFICADO COMO LABORAL") f.V[HL("calif_iess_si", fila)] = "X";
            else if (califIess == "NO CALIFICADO" || califIess == "NO APLICA" || (califIess == "" && (repSeg == "NO" || repSeg == "NO APLICA")))
                f.V[HL("calif_iess_no", fila)] = "X";
            if (Seg.HayFecha(fCalif)) f.V[HL("fecha_calif", fila)] = fCalif.ToString("dd/MM/yyyy");
            var partes = new List<string>();
            if (avisoN != "" || Seg.HayFecha(fAviso))
                partes.Add("Aviso" + (avisoN != "" ? " N.º " + avisoN : "") + (Seg.HayFecha(fAviso) ? " del " + fAviso.ToString("dd/MM/yyyy") : ""));
            else if (repSeg == "SI") partes.Add("Reportado al IESS");
            if (califIess == "CALIFICADO COMO LABORAL" || califIess == "NO CALIFICADO")
                partes.Add((califIess == "CALIFICADO COMO LABORAL" ? "calificado" : "no calificado") + (Seg.HayFecha(fCalif) ? " el " + fCalif.ToString("dd/MM/yyyy") : ""));
            else if (califIess == "EN TRÁMITE" || (califIess == "" && repSeg == "SI")) partes.Add("calificación en trámite");
            else if (califIess == "NO APLICA" || repSeg == "NO APLICA") partes.Add("no aplica");
            else if (repSeg == "PENDIENTE") partes.Add("reporte IESS pendiente");
            if (incap != "") partes.Add(incap);
            // The event key is always added last. The duplicate check above depends on finding it
            // again on the next load.
            partes.Add(e.Clave);
            f.V[HL("especificar_calif", fila)] = string.Join(", ", partes);
            // observaciones: fecha y síntesis del evento
            var obs = new List<string>();
            if (Seg.HayFecha(fechaEv)) obs.Add(fechaEv.ToString("dd/MM/yyyy"));
            if (tipo.Contains("ITINERE")) obs.Add("in itinere");
            string detalle = string.Join(" - ", new[]{ e["Parte Afectada"], e["Diagnóstico"] }.Where(x => x.Trim() != "" && x.Trim() != "-"));
            // Part affected and diagnosis are cut to 90 characters plus "..." so the observations
            // cell stays short.
            if (detalle.Length > 90) detalle = detalle.Substring(0, 90) + "...";
            if (detalle != "") obs.Add(detalle);
            if (e.Num("Días Reposo") > 0) obs.Add(e.Num("Días Reposo").ToString("0.#") + " d reposo");
            if (e["Estado del Evento"] != "") obs.Add(e["Estado del Evento"]);
            f.V[HL("observaciones", fila)] = string.Join("; ", obs);
            agregados++;
        }
        if (agregados > 0) f.Origen += " Se agregaron " + agregados + (agregados == 1 ? " evento SST" : " eventos SST") + " a la historia laboral.";
        if (sinEspacio > 0) f.Origen += " ATENCIÓN: no hay filas libres en la historia laboral para " + sinEspacio + (sinEspacio == 1 ? " evento SST" : " eventos SST") + "; agréguelos a mano.";
        return agregados;
    }

    /// <summary>Separa "APELLIDO 1 APELLIDO 2 NOMBRE 1 NOMBRE 2" en sus cuatro campos.</summary>
    internal static void PartirNombre(Ficha f, string completo) {
        var p = (completo ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length >= 1) f.V["datos_primer_apellido"] = p[0];
        if (p.Length >= 2) f.V["datos_segundo_apellido"] = p[1];
        if (p.Length >= 3) f.V["datos_primer_nombre"] = p[2];
        // From the fourth word on, everything goes into the second given name, so "A B C D E"
        // gives a second name of "D E". Fields for missing words are left as they were.
        if (p.Length >= 4) f.V["datos_segundo_nombre"] = string.Join(" ", p.Skip(3));
    }

    /// <summary>RUC, CIIU y establecimiento de la empresa cliente según el catálogo.</summary>
    public static void Empresa(Ficha f) {
        var e = Cat.Empresa(f.S("datos_institucion"));
        if (e == null) return;
        f.V["datos_ruc"] = Cat.G(e, 1);
        f.V["datos_ciiu"] = Cat.G(e, 2);
        f.V["datos_establecimiento"] = Cat.G(e, 3);
    }

    /// <summary>Marca los riesgos del puesto en las casillas 1..7 de la ficha y
    /// deja precargadas sus medidas de control.</summary>
    public static int CargarRiesgosPuesto(Ficha f, string puesto, bool limpiarSiNoHay) {
        var filas = Cat.MatrizRiesgos.Where(r => Txt.Norm(Cat.G(r, 0)) == Txt.Norm(puesto)).ToList();
        // With no matrix rows and limpiarSiNoHay false, the inherited marks and control measures
        // are kept as they are. Otherwise the grid is always cleared first.
        if (filas.Count == 0 && !limpiarSiNoHay) return 0;

        // Las casillas son un cuadro fijo 1..7: no se acumulan entre puestos ni entre atenciones.
        foreach (var riesgo in FichaCampos.Riesgos)
            for (int c = 1; c <= 7; c++) f.V[riesgo[0] + "_act" + c] = "";
        for (int c = 1; c <= 7; c++) f.V["riesgo_actividad_" + c] = "";
        f.Medidas.Clear();
        f.V["riesgo_puesto_trabajo"] = puesto;

        int marcados = 0;
        foreach (var fila in filas) {
            int casilla;
            // La casilla viene como "3" o "3.": solo vale el dígito.
            if (!int.TryParse(Cat.G(fila, 1).Split('.')[0], out casilla) || casilla < 1 || casilla > 7) continue;

            // Un texto por casilla: el de la primera actividad que la ocupa.
            if (f.S("riesgo_actividad_" + casilla) == "") f.V["riesgo_actividad_" + casilla] = Cat.G(fila, 2);

            string cod = Cat.G(fila, 3);
            // The activity text is recorded before this check, so an unknown risk code still fills
            // in the activity label for its position.
            if (!FichaCampos.Riesgos.Any(x => x[0] == cod)) continue;
            f.V[cod + "_act" + casilla] = "X";
            marcados++;
            // The same risk code seen again in a later row replaces the earlier control measure.
            if (Cat.G(fila, 4) != "") f.Medidas[cod] = Cat.G(fila, 4);
        }
        return marcados;
    }

    // --------------------------- aptitud -------------------------------------
    public string Aptitud() {
        // Checks run from most to least restrictive, so if several boxes are ticked the strictest
        // result is returned.
        if (X("aptitud_no_apto")) return "NO APTO";
        if (X("aptitud_apto_limitaciones")) return "APTO CON LIMITACIONES";
        if (X("aptitud_apto_observacion")) return "APTO EN OBSERVACIÓN";
        if (X("aptitud_apto")) return "APTO";
        return "";
    }

    // ----------------------------- guardar -------------------------------------
    public string Id() { return Txt.Cedula(S("datos_cedula")) + "-" + F("motivo_fecha_atencion").ToString("yyyyMMdd") + "-" + Tipo; }

    public class Resultado { public string Id, Mensaje = "", PdfFicha, PdfCertificado, ErrorPdf; }

    public Resultado Guardar(Persona medico) {
        var r = new Resultado { Id = Id() };
        Db.Sincronizar(new[] { "Fichas", "Nomina", "PreChequeo", "NoAptos", "Historial" });
        var T = Db.T("Fichas");
        // A table with fewer than 100 columns is taken to lack the record layout; saving stops
        // before anything is written.
        if (T.Columnas.Length < 100) throw new Exception("La base no tiene las columnas de la ficha. Use Herramientas > Importar catálogos desde CALNEVEX.xlsm.");

        Registro fila;
        // An existing row is copied rather than edited in place, so the cached table only changes
        // through Db.Guardar.
        if (!T.Filas.TryGetValue(r.Id, out fila)) fila = T.Nuevo(r.Id); else fila = fila.Copia();
        // The whole row is blanked first, except id_consulta, so a field the doctor cleared in V
        // does not keep the value stored by an earlier save of the same Id.
        for (int i = 0; i < fila.Raw.Length; i++) if (T.Columnas[i] != "id_consulta") fila.Raw[i] = "";   // reescritura total
        foreach (var p in V) if (T.Idx(p.Key) >= 0) fila.Set(p.Key, Normalizar(p.Value));
        fila.Set("id_consulta", r.Id);                                     // el id manda sobre la clave

        Db.Guardar(fila, false);

        string ced = Txt.Cedula(S("datos_cedula"));
        string apt = Aptitud();

        // ----- dictamen de ingreso: NO APTO -----
        // Al aspirante no se le abre un paciente: va a la lista de rechazados y sale del pre-chequeo,
        // para que no asome en la agenda de otros médicos.
        bool ingresoNoApto = Tipo == "INGRESO" && apt == "NO APTO";
        // A NOT FIT result at intake goes to the rejected list and never creates a payroll row.
        // Every other result updates payroll.
        if (ingresoNoApto) {
            var no = Db.T("NoAptos").Nuevo(Db.NuevaClave("NA-"));
            no.Set("FECHA", F("motivo_fecha_atencion"));
            no.Set("CÉDULA", ced);
            no.Set("APELLIDO_1", S("datos_primer_apellido")); no.Set("APELLIDO_2", S("datos_segundo_apellido"));
            no.Set("NOMBRE_1", S("datos_primer_nombre")); no.Set("NOMBRE_2", S("datos_segundo_nombre"));
            no.Set("COLABORADOR", Nombre());
            no.Set("PUESTO_APLICA", S("motivo_puesto_trabajo"));
            no.Set("TAS", S("sv_presion_arterial")); no.Set("PESO", S("sv_peso_kg"));
            no.Set("TALLA", S("sv_talla_cm")); no.Set("IMC", S("sv_imc"));
            no.Set("ESTADO", "NO APTO");
            no.Set("MOTIVO_RECHAZO", "Dictamen de No Aptitud en evaluación de ingreso - " + (medico != null ? medico.Nombre : ""));
            no.Set("OBSERVACIONES", (S("diag_cie10_dx1") + " " + S("diag_desc_dx1")).Trim() + " | Empresa: " + S("datos_institucion"));
            Db.Guardar(no, false);
            QuitarPreChequeo(ced);
            r.Mensaje = "Dictamen NO APTO: el aspirante se registró en la lista de no aptos y no se agregó a la nómina.";
        } else {
            // A fit intake candidate is removed from pre-screening here, and ActualizarNomina then
            // adds them to payroll.
            if (Tipo == "INGRESO") QuitarPreChequeo(ced);
            ActualizarNomina(ced);
        }

        // ----- cita -----
        if (Cita != null) {
            Registro cur;
            // The stored appointment row is preferred over the in-memory copy, so changes saved
            // since the record was opened are kept.
            var x = Db.T("Historial").Filas.TryGetValue(Cita.Clave, out cur) ? cur.Copia() : Cita.Copia();
            x.Set("STATUS", "ATENDIDO");
            x.Set("PATOLOGÍA", "OCUPACIONAL");
            x.Set("CÓDIGO CIE-10", "Z10.0");
            x.Set("DIAGNÓSTICO / DESCRIPCIÓN", "Examen De Salud Ocupacional");
            if (medico != null) x.Set("MÉDICO", medico.Iniciales);
            Db.Guardar(x, false);
        }
        // ----- caso clínico que abre seguimiento / referido -----
        try { Casos.DesdeFicha(r.Id, ced, F("motivo_fecha_atencion"), apt,
            S("aptitud_observacion"), S("aptitud_limitacion"), ProximaValoracion, S("prof_nombres_apellidos")); } catch { }

        // ----- PDF automático -----
        var fecha = F("motivo_fecha_atencion");
        r.PdfFicha = System.IO.Path.Combine(Cfg.CarpetaDocs, "Fichas", fecha.ToString("yyyy-MM-dd"),
                        Txt.ArchivoSeguro(ced + "_" + Tipo + "_Ficha") + ".pdf");
        r.PdfCertificado = System.IO.Path.Combine(Cfg.CarpetaDocs, "Certificados", fecha.ToString("yyyy-MM-dd"),
                        Txt.ArchivoSeguro(ced + "_" + Tipo) + ".pdf");
        // documento verificable: el certificado lleva su código de verificación
        var swPdf = System.Diagnostics.Stopwatch.StartNew();
        DocQr docQr = null;
        // If issuing the verification code fails, the certificate is still produced without it.
        try { docQr = Verificacion.Emitir("CERT_APTITUD", r.Id, ced, Nombre(),
            new[] { "CERTIFICADO DE APTITUD MÉDICA OCUPACIONAL", "Evaluación: " + Tipo, "Colaborador: " + Nombre(), "CI: " + ced, "Aptitud: " + apt, "Fecha de evaluación: " + fecha.ToString("dd/MM/yyyy"), "Médico: " + S("prof_nombres_apellidos") }); } catch { docQr = null; }
        try {
            ExcelFicha.Generar(T.Columnas, V, Medidas, S("datos_institucion"), r.PdfFicha, r.PdfCertificado, docQr);
            // El PDF quedó listo: registramos su código de verificación recién con el PDF final
            if (docQr != null) Verificacion.Archivo(docQr, r.PdfCertificado);
            r.Mensaje += (r.Mensaje != "" ? " " : "") + "(PDF en " + swPdf.Elapsed.TotalSeconds.ToString("0.0") + " s)";
        } catch (Exception ex) { r.ErrorPdf = ex.Message; r.PdfFicha = r.PdfCertificado = null; }

        return r;
    }

    // Los números llegan como texto desde la ficha: los guardamos como números para que el
    // resto del sistema sepa calcular. Lo que empieza con cero (teléfono, cédula, códigos) sigue como texto.
    internal static object Normalizar(object v) {
        // Dates, numbers and other non-string values are stored as they are.
        if (!(v is string)) return v;
        string s = ((string)v).Trim();
        double d;
        // Values of 12 or more characters, values starting with "0" and values containing "/" stay
        // as text. "72,5" becomes 72.5, but "0987" and "12/05" are not converted.
        if (s.Length > 0 && s.Length < 12 && !s.StartsWith("0") && double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) && !s.Contains("/"))
            return d;
        return s;
    }

    public string Nombre() {
        return string.Join(" ", new[] { S("datos_primer_apellido"), S("datos_segundo_apellido"), S("datos_primer_nombre"), S("datos_segundo_nombre") }
            .Where(x => x.Trim() != "")).ToUpperInvariant();
    }

    // ----------------------------- side effects -------------------------------------
    void QuitarPreChequeo(string ced) {
        var pc = Db.T("PreChequeo");
        // Every pre-screening row with this ID number is removed, including duplicates. The list
        // is taken first because deleting changes the table while it is being read.
        foreach (var dup in pc.Filas.Values.Where(x => Txt.Cedula(x["CÉDULA"]) == ced).ToList()) Db.Guardar(dup.Copia(), true);
    }

    void ActualizarNomina(string ced) {
        var T = Db.T("Nomina");
        var existente = Srv.FilaNomina(ced);
        var e = existente != null ? existente.Copia() : T.Nuevo(ced);
        e.Set("NOMBRE COMPLETO", Nombre());
        e.Set("APELLIDO_1", S("datos_primer_apellido").ToUpperInvariant());
        e.Set("APELLIDO_2", S("datos_segundo_apellido").ToUpperInvariant());
        e.Set("NOMBRE_1", S("datos_primer_nombre").ToUpperInvariant());
        e.Set("NOMBRE_2", S("datos_segundo_nombre").ToUpperInvariant());
        int a, m, d;
        if (int.TryParse(S("datos_fecha_nacimiento_año"), out a) && int.TryParse(S("datos_fecha_nacimiento_mes"), out m) && int.TryParse(S("datos_fecha_nacimiento_dia"), out d)) {
            // Date parts that form an invalid date, such as 31/02, throw. The exception is caught
            // so the birth date and age stay as they were.
            try { var fn = new DateTime(a, m, d); e.Set("FECHA_NACIMIENTO", fn); e.Set("EDAD", (double)Srv.Edad(fn, DateTime.Today)); } catch { }
        }
        if (X("datos_sexo_hombre")) e.Set("SEXO", "Hombre"); else if (X("datos_sexo_mujer")) e.Set("SEXO", "Mujer");
        e.Set("PUESTO_TRABAJO", S("motivo_puesto_trabajo").ToUpperInvariant());
        e.Set("NOMBRE_EMPRESA", S("datos_institucion").ToUpperInvariant());
        if (S("datos_numero_archivo") != "") e.Set("datos_numero_archivo", S("datos_numero_archivo"));
        if (F("motivo_fecha_ingreso") > DateTime.MinValue) e.Set("FECHA_INGRESO", F("motivo_fecha_ingreso"));
        // The department is filled only for a new payroll row, so a department set by hand on an
        // existing worker is never overwritten.
        if (existente == null) {
            var cat = Cat.MatrizRiesgos.FirstOrDefault(x => Txt.Norm(Cat.G(x, 0)) == Txt.Norm(S("motivo_puesto_trabajo")));
            e.Set("DEPARTAMENTO", (cat != null && Cat.G(cat, 5) != "") ? Cat.G(cat, 5).ToUpperInvariant() : "SIN MATRIZ DE RIESGOS");
        }
        // Discharge deactivates the worker and sets the exit date. Intake reactivates them and
        // clears the exit date. Other types keep the current status and default to ACTIVO only
        // when it is empty.
        if (Tipo == "RETIRO") { e.Set("ESTADO", "INACTIVO"); e.Set("FECHA_SALIDA", F("motivo_fecha_atencion")); }
        else if (Tipo == "INGRESO") { e.Set("ESTADO", "ACTIVO"); e.Set("FECHA_SALIDA", null); }
        else if (e["ESTADO"] == "") e.Set("ESTADO", "ACTIVO");
        Db.Guardar(e, false);
    }
}
}
