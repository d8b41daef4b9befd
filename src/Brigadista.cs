/*
 * Builds and saves a brigade member's health record, held in the case-insensitive dictionary V.
 * Para fills V from several sources: history fields from the person's latest brigade or
 * occupational record, and identity and job data from the payroll row, or from the appointment's
 * name when there is no payroll row. It also adds company codes, the appointment's vital signs,
 * today's date and the physician. Guardar writes V to the Brigadistas table under the key from Id
 * and sends a corrected file number or department back to payroll. It then marks the appointment
 * attended and generates the record PDF, plus a certificate with a verification QR for special
 * work. S, X and F read V as text, checkbox and date, and Tipo, Id and Guardar all depend on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Datos de la ficha de brigadista del colaborador. Se rellenan desde la nómina, que es la fuente de verdad.</summary>
    public class Brigadista
    {
        /// <summary>
        /// Checkbox type labels; TE is also the value TipoDeAtencion returns for special work.
        /// </summary>
        public const string PA = "PRIMEROS AUXILIOS", EM = "EMERGENCIAS", TE = "TRABAJOS ESPECIALES";
        /// <summary>
        /// Column names of the three type checkboxes, read by Tipo in the order TE, EM, PA.
        /// </summary>
        public const string CampoPA = "brigada_tipo_primeros_auxilios", CampoEM = "brigada_tipo_emergencias", CampoTE = "motivo_trabajos_especiales";

        /// <summary>
        /// Values may be strings, DateTime or double; Guardar saves only keys that match a column
        /// of the Brigadistas table.
        /// </summary>
        public Dictionary<string, object> V = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Appointment row this record answers; when set, Guardar marks it ATENDIDO in Historial.
        /// </summary>
        public Registro Cita;
        /// <summary>
        /// Message telling the user where the data came from; empty until Para sets it.
        /// </summary>
        public string Origen = "";

        // Antecedentes que se copian de la última ficha del colaborador.
        static readonly string[] Antecedentes = { "ant_clinicos_desc", "ant_quirurgicos_desc", "ant_alergicos_desc",
                                                  "datos_grupo_sanguineo", "datos_numero_archivo" };

        /// <summary>
        /// Missing or null keys give ""; a DateTime is formatted as dd/MM/yyyy, so
        /// S("motivo_fecha_atencion") after Para gives today as text.
        /// </summary>
        public string S(string k) { object v; return V.TryGetValue(k, out v) && v != null ? (v is DateTime ? ((DateTime)v).ToString("dd/MM/yyyy") : Convert.ToString(v)) : ""; }
        /// <summary>
        /// A box counts as checked only if its trimmed, upper-cased text is exactly "X", so " x "
        /// is true and "SI" is false.
        /// </summary>
        public bool X(string k) { return S(k).Trim().ToUpperInvariant() == "X"; }
        /// <summary>
        /// Missing or null keys give DateTime.MinValue; text values are parsed with
        /// Codec.TextoAFecha.
        /// </summary>
        public DateTime F(string k) { object v; return V.TryGetValue(k, out v) && v != null ? (v is DateTime ? (DateTime)v : Codec.TextoAFecha(Convert.ToString(v))) : DateTime.MinValue; }

        /// <summary>Por el valor de "TIPO DE ATENCIÓN" del Historial. Devuelve "" para brigadistas y null si no aplica.</summary>
        public static string TipoDeAtencion(string tipoSala)
        {
            // Special work is tested first, so a value containing both "BRIGADA" and "ALTURA"
            // gives TE, not "".
            var t = Txt.Norm(tipoSala);
            if (t.Contains(TE) || t.Contains("ALTURA")) return TE;
            if (t.Contains("BRIGADISTA") || t.Contains("BRIGADA")) return "";
            return null;
        }

        /// <summary>Según la casilla marcada; trabajos especiales tiene prioridad.</summary>
        public string Tipo
        {
            // When several boxes are checked, TE wins over EM, which wins over PA; with none
            // checked the type is "", which then also ends Id.
            get { return X(CampoTE) ? TE : X(CampoEM) ? EM : X(CampoPA) ? PA : ""; }
        }

        /// <summary>
        /// Checked in order, so a record with both "no apto" and "apto" checked reports NO APTO.
        /// </summary>
        public string Aptitud()
        {
            if (X("brigada_no_apto")) return "NO APTO";
            if (X("brigada_apto_limitaciones")) return "APTO CON LIMITACIONES";
            if (X("brigada_apto")) return "APTO";
            return "";
        }

        /// <summary>
        /// The key is cedula, visit date as yyyyMMdd, and type joined by dashes; a missing date
        /// yields "00010101". Changing the checked type changes the key, so Guardar then writes a
        /// separate row.
        /// </summary>
        public string Id() { return Txt.Cedula(S("datos_cedula")) + "-" + F("motivo_fecha_atencion").ToString("yyyyMMdd") + "-" + Tipo; }
        /// <summary>
        /// Order is surnames then names, with blank parts dropped before joining and upper-casing.
        /// </summary>
        public string Nombre() { return string.Join(" ", new[] { S("datos_primer_apellido"), S("datos_segundo_apellido"),
                                                   S("datos_primer_nombre"), S("datos_segundo_nombre") }.Where(x => x.Trim() != "")).ToUpperInvariant(); }

        // ---- Rellenado desde la nómina (fuente de verdad) --------------------------------------
        public static Brigadista Para(string cedula, Registro cita, Persona medico)
        {
            // Runs before the lookups below read the Brigadistas, Fichas and Nomina tables.
            Db.Sincronizar("Brigadistas", "Fichas", "Nomina");
            var ced = Txt.Cedula(cedula);
            var b = new Brigadista { Cita = cita };

            // Primero los antecedentes de su última ficha de brigadista; si no, los de su última ficha ocupacional.
            var brig = Db.T("Brigadistas").Filas.Values
                .Where(r => Txt.Cedula(r["datos_cedula"]) == ced || Txt.Cedula(r["datos_historia_clinica"]) == ced)
                .OrderByDescending(r => r.Fecha("motivo_fecha_atencion")).ThenByDescending(r => r.Version).FirstOrDefault();
            // Latest occupational record by visit date, with ties broken by Version; unlike the
            // brigade lookup, it matches only datos_cedula.
            var ocup = Db.T("Fichas").Filas.Values.Where(r => Txt.Cedula(r["datos_cedula"]) == ced)
                .OrderByDescending(r => r.Fecha("motivo_fecha_atencion")).ThenByDescending(r => r.Version).FirstOrDefault();

            // The occupational record is used only when no brigade record exists.
            var prev = brig ?? ocup;
            if (prev != null)
            {
                foreach (var k in Antecedentes)
                {
                    var v = prev[k];
                    // Empty values are not copied, so those keys stay absent and S returns "".
                    if (v != "") b.V[k] = v;
                }
                // Set here first; the no-payroll branch below overwrites it.
                b.Origen = brig != null ? "Antecedentes de la ficha de brigadista del " + brig["motivo_fecha_atencion"] + "."
                                        : "Antecedentes tomados de la ficha ocupacional del " + ocup["motivo_fecha_atencion"] + ".";
            }

            // Datos del colaborador: de la nómina, que es la fuente de verdad
            b.V["datos_cedula"] = ced;
            // A null row means the person is not in payroll.
            var nom = Srv.FilaNomina(ced);
            if (nom != null)
            {
                b.V["datos_primer_apellido"] = nom["APELLIDO_1"];
                b.V["datos_segundo_apellido"] = nom["APELLIDO_2"];
                b.V["datos_primer_nombre"] = nom["NOMBRE_1"];
                b.V["datos_segundo_nombre"] = nom["NOMBRE_2"];
                // If payroll has no split first surname, the full name is split instead.
                if (b.S("datos_primer_apellido") == "") Partir(b, nom["NOMBRE COMPLETO"]);
                // A non-empty payroll file number replaces the one taken from the previous record.
                if (nom["datos_numero_archivo"] != "") b.V["datos_numero_archivo"] = nom["datos_numero_archivo"];
                b.V["motivo_puesto_trabajo"] = nom["PUESTO_TRABAJO"];
                b.V["datos_departamento"] = nom["DEPARTAMENTO"];
                b.V["datos_institucion"] = nom["NOMBRE_EMPRESA"];
                var nac = nom.Fecha("FECHA_NACIMIENTO");
                // MinValue means no usable birth date, and then birth date and age are left unset.
                if (nac > DateTime.MinValue)
                {
                    b.V["datos_fecha_nacimiento"] = nac.Date;
                    b.V["datos_edad"] = (double)Srv.Edad(nac, DateTime.Today);
                }
                var sx = Txt.Norm(nom["SEXO"]);
                // Text starting with H or MASC maps to Hombre, and text starting with MUJ or FEM
                // maps to Mujer; anything else keeps the payroll text.
                b.V["datos_sexo"] = sx.StartsWith("H") || sx.StartsWith("MASC") ? "Hombre"
                                  : sx.StartsWith("MUJ") || sx.StartsWith("FEM") ? "Mujer" : nom["SEXO"];
                // Only when no previous record supplied a source message.
                if (b.Origen == "") b.Origen = "Primera ficha de brigadista: datos tomados de la nómina.";
            }
            else
            {
                // With no appointment, an empty string is split, which sets no name fields.
                Partir(b, cita != null ? cita["COLABORADOR"] : "");
                if (prev != null)
                {
                    // Non-empty values from the previous record override the names split from the
                    // appointment.
                    foreach (var k in new[] { "datos_primer_apellido", "datos_segundo_apellido", "datos_primer_nombre", "datos_segundo_nombre", "motivo_puesto_trabajo", "datos_institucion" })
                        if (prev[k] != "") b.V[k] = prev[k];
                }
                b.Origen = "No está en la nómina: revise los datos del colaborador.";
            }
            // Runs after both branches so the company lookup sees the final institution.
            Empresa(b);

            if (cita != null)
            {
                b.V["sv_temperatura"] = cita["T°"];
                b.V["sv_frecuencia_cardiaca"] = cita["FC"];
                b.V["sv_frecuencia_respiratoria"] = cita["FR"];
                b.V["sv_saturacion_o2"] = cita["SATURACIÓN"];
                b.V["sv_peso_kg"] = cita["PESO"];
                b.V["sv_talla_cm"] = cita["TALLA"];
                b.V["sv_imc"] = cita["IMC"];
                // Blood pressure is stored as "TAS/TAD", e.g. "120/80", only when TAS is neither
                // empty nor "0".
                if (cita["TAS"] != "" && cita["TAS"] != "0") b.V["sv_presion_arterial"] = cita["TAS"] + "/" + cita["TAD"];
            }
            // Always today, so Id and the PDF folders use the creation date.
            b.V["motivo_fecha_atencion"] = DateTime.Today;
            // A special-work appointment pre-checks TE; other appointments leave every type box
            // unchecked.
            if (cita != null && TipoDeAtencion(cita["TIPO DE ATENCIÓN"]) == TE) b.V[CampoTE] = "X";
            if (medico != null)
            {
                b.V["prof_nombres_apellidos"] = medico.Nombre;
                b.V["prof_codigo_medico"] = Cat.CodigoProfesional(medico);
            }
            return b;
        }

        /// <summary>
        /// Assumes the order surname, surname, name, names: "A B C D E" gives A, B, C and "D E",
        /// and fewer words fill fewer fields.
        /// </summary>
        static void Partir(Brigadista b, string completo)
        {
            var p = (completo ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length >= 1) b.V["datos_primer_apellido"] = p[0];
            if (p.Length >= 2) b.V["datos_segundo_apellido"] = p[1];
            if (p.Length >= 3) b.V["datos_primer_nombre"] = p[2];
            if (p.Length >= 4) b.V["datos_segundo_nombre"] = string.Join(" ", p.Skip(3).ToArray());
        }

        /// <summary>
        /// With no matching company, RUC and CIIU are left as they were.
        /// </summary>
        public static void Empresa(Brigadista b)
        {
            var e = Cat.Empresa(b.S("datos_institucion"));
            if (e == null) return;
            b.V["datos_ruc"] = Cat.G(e, 1);
            b.V["datos_ciiu"] = Cat.G(e, 2);
        }

        /// <summary>Lo guarda en su tabla y genera su FICHA y, si es de trabajos especiales, su CERTIFICADO.</summary>
        public Ficha.Resultado Guardar(Persona medico)
        {
            var r = new Ficha.Resultado { Id = Id() };
            Db.Sincronizar("Brigadistas", "Nomina", "Historial");
            var t = Db.T("Brigadistas");
            // Fewer than 50 columns is taken as an unimported schema, and the exception is thrown
            // before anything is written.
            if (t.Columnas.Length < 50) throw new Exception("La base no tiene las columnas de la ficha de brigadistas. Use Herramientas > Importar catálogos desde CALNEVEX.xlsm.");

            var anterior = t.Filas.TryGetValue(r.Id, out var ea) ? ea.Copia() : t.Nuevo(r.Id);
            // Every column except id_consulta is cleared, so fields no longer in V do not survive
            // from an earlier save of the same key.
            for (var i2 = 0; i2 < anterior.Raw.Length; i2++) if (t.Columnas[i2] != "id_consulta") anterior.Raw[i2] = "";
            foreach (var kv in V) if (t.Idx(kv.Key) >= 0) anterior.Set(kv.Key, Ficha.Normalizar(kv.Value));

            var ced = Txt.Cedula(S("datos_cedula"));
            // The cedula is also stored as historia clínica, a column Para's brigade lookup
            // matches on.
            anterior.Set("id_consulta", r.Id); anterior.Set("datos_historia_clinica", ced);
            Db.Guardar(anterior, false);

            // Número de archivo y departamento corregidos pasan a la nómina.
            var nom = Srv.FilaNomina(ced);
            // Payroll is updated only with non-empty values that differ, so an empty form field
            // never clears payroll data.
            if (nom != null && (S("datos_numero_archivo") != "" && S("datos_numero_archivo") != nom["datos_numero_archivo"]
                              || S("datos_departamento") != "" && S("datos_departamento") != nom["DEPARTAMENTO"]))
            {
                var n2 = nom.Copia();
                if (S("datos_numero_archivo") != "") n2.Set("datos_numero_archivo", S("datos_numero_archivo"));
                if (S("datos_departamento") != "") n2.Set("DEPARTAMENTO", S("datos_departamento"));
                Db.Guardar(n2, false);
            }

            // La atención pasa a Atendido.
            if (Cita != null)
            {
                // Starts from the stored Historial row when there is one, otherwise from a copy of
                // Cita.
                var d = Db.T("Historial").Filas.TryGetValue(Cita.Clave, out var eh) ? eh.Copia() : Cita.Copia();
                d.Set("STATUS", "ATENDIDO"); d.Set("PATOLOGÍA", "OCUPACIONAL");
                // Every saved record sets the same diagnosis code and description.
                d.Set("CÓDIGO CIE-10", "Z10.0"); d.Set("DIAGNÓSTICO / DESCRIPCIÓN", "Examen De Salud Ocupacional");
                if (medico != null) d.Set("MÉDICO", medico.Iniciales);
                Db.Guardar(d, false);
            }

            var fecha = F("motivo_fecha_atencion");
            // Spaces become underscores for file names, e.g. "PRIMEROS_AUXILIOS".
            var tipo = Tipo.Replace(" ", "_");
            // Path layout is Fichas/yyyy-MM-dd/<cedula>_BRIGADISTA_<type>_Ficha.pdf under the
            // documents folder.
            r.PdfFicha = Path.Combine(Cfg.CarpetaDocs, "Fichas", fecha.ToString("yyyy-MM-dd"),
                Txt.ArchivoSeguro(ced + "_BRIGADISTA_" + tipo + "_Ficha") + ".pdf");
            // A certificate exists only for special work; a null path also skips the QR below.
            r.PdfCertificado = Tipo == TE
                ? Path.Combine(Cfg.CarpetaDocs, "Certificados", fecha.ToString("yyyy-MM-dd"), Txt.ArchivoSeguro(ced + "_TRABAJOS_ESPECIALES") + ".pdf")
                : null;
            var sw = Stopwatch.StartNew();
            // Código QR de verificación del certificado.
            DocQr qrCert = null;
            // A failure to issue the QR is swallowed, and the certificate is then generated
            // without it.
            if (r.PdfCertificado != null)
            {
                try { qrCert = Verificacion.Emitir("CERT_TRABAJOS_ESPECIALES", r.Id, ced, Nombre(),
                    new[] { "CERTIFICADO DE APTITUD PARA TRABAJOS ESPECIALES", "Colaborador: " + Nombre(), "CI: " + ced,
                            "Fecha de evaluación: " + fecha.ToString("dd/MM/yyyy"), "Médico: " + S("prof_nombres_apellidos") }); }
                catch { qrCert = null; }
            }
            // The rows are already saved at this point, so a PDF failure only sets ErrorPdf and
            // nulls both paths.
            try
            {
                ExcelFicha.GenerarBrigadista(V, S("datos_institucion"), r.PdfFicha, r.PdfCertificado, qrCert);
                // The QR is linked to the certificate file only after generation succeeds.
                if (qrCert != null) Verificacion.Archivo(qrCert, r.PdfCertificado);
                r.Mensaje = "(PDF en " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s)";
            }
            catch (Exception ex) { r.ErrorPdf = ex.Message; r.PdfFicha = r.PdfCertificado = null; }
            // The caller checks ErrorPdf and the PDF paths in the result to see what was produced.
            return r;
        }
    }
}
