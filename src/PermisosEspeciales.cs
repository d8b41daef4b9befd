/*
 * Keeps special permits in the PermisosEspeciales table. The three kinds are medication entry,
 * break-food entry and a diet for the dining hall, and each one belongs to a worker's company. A
 * record can be drafted empty or from a prescription, and its end date is read from the
 * prescription's wording. Saving logs the change in the record, and finishing or deleting voids
 * its verification code. Status is worked out from ESTADO and HASTA each time it is asked for, not
 * stored. The same records feed the emails to the gate or to Trabajo Social / comedor, the PDF
 * with its QR code, the warnings in the consultation window and a count of permits ending today
 * that is cached for two minutes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Calnevex
{
    // ============================================================
    //  PERMISOS ESPECIALES
    //  Tres clases: (1) autorización para ingresar medicamentos a la empresa;
    //  (2) autorización para ingresar comida (break); (3) solicitud de dieta para
    //  el comedor (Trabajo Social / comedor reciben la lista).
    //  Nacen del dispensario (de la consulta o de la receta) y van a la empresa
    //  del paciente, con copia al dispensario. Hojas "PermisosEspeciales".
    // ============================================================
    public static class PermisosEspeciales
    {
        /// <summary>
        /// Sheet name used by T and by every Db.Sincronizar call here.
        /// </summary>
        public const string TABLA = "PermisosEspeciales";
        /// <summary>
        /// TIPO values. Code that branches on them treats any type other than MEDICAMENTOS or BREAK
        /// as a diet, for example in CodigoDoc and Pdf.
        /// </summary>
        public const string MEDICAMENTOS = "INGRESO MEDICAMENTOS";
        public const string BREAK = "INGRESO BREAK";
        public const string DIETA = "DIETA";
        /// <summary>
        /// ORIGEN values. Nuevo sets RECETA_EXTERNA or OTRO, and DesdeReceta replaces either with
        /// RECETA_CALNEVEX.
        /// </summary>
        public const string RECETA_CALNEVEX = "RECETA CALNEVEX";
        public const string RECETA_EXTERNA = "RECETA EXTERNA";
        public const string OTRO = "OTRO";
        /// <summary>
        /// Only FINALIZADO is ever written to ESTADO in this class. ACTIVO and VENCIDO are returned
        /// by Estado from the dates.
        /// </summary>
        public const string ACTIVO = "ACTIVO";
        public const string VENCIDO = "VENCIDO";
        public const string FINALIZADO = "FINALIZADO";

        /// <summary>
        /// Looks the table up through Db.T on every access instead of holding it.
        /// </summary>
        public static Tabla T { get { return Db.T(TABLA); } }
        /// <summary>
        /// Enumerates the table's rows as they are at the moment of enumeration.
        /// </summary>
        public static IEnumerable<Registro> Todos { get { return T.Filas.Values; } }

        public static readonly string[] Tipos = new string[] { MEDICAMENTOS, BREAK, DIETA };
        public static readonly string[] Origenes = new string[] { RECETA_CALNEVEX, RECETA_EXTERNA, OTRO };

        // Trabajo Social / comedor: roles del catálogo de correos "GARITA, TRABAJO SOCIAL o COMEDOR de la empresa".
        public static readonly string[] RolesComedor = new string[] { "*TRABAJ*SOCIAL*", "*COMEDOR*" };

        // Tipos de dieta iniciales del catálogo (editables en Administración › Tipos de dieta).
        public static readonly string[] DietasDefecto = new string[] {
            "BLANDA", "HIPOSÓDICA (BAJA EN SAL)", "HIPOGRASA (BAJA EN GRASA)",
            "PARA DIABÉTICOS (SIN AZÚCAR)", "LÍQUIDA", "HIPOCALÓRICA", "ASTRINGENTE"
        };
        /// <summary>
        /// Catalog key that TiposDieta reads and, when the catalog is empty, fills with
        /// DietasDefecto.
        /// </summary>
        public const string CAT_DIETAS = "TIPOS_DIETA";
        /// <summary>
        /// Config key read by ModoLista. Its value should be one of the three LISTA_ constants
        /// below.
        /// </summary>
        public const string CFG_LISTA = "PERMISOS_GARITA_MEDICAMENTOS";
        // Lo que se imprime en la autorización de medicamentos para la garita:
        // solo el nombre, nombre + dosis, o nada (la garita consulta la receta).
        public const string LISTA_NOMBRES = "NOMBRES";
        /// <summary>
        /// Any stored value other than these two, including an empty one, is read as LISTA_NOMBRES.
        /// </summary>
        public const string LISTA_DOSIS = "NOMBRES_DOSIS";
        public const string LISTA_NINGUNA = "NINGUNO";

        // Números escritos en palabras, para leer la duración del tratamiento.
        static readonly Dictionary<string, int> Palabras = new Dictionary<string, int>(){
            {"UN",1},{"UNO",1},{"UNA",1},{"DOS",2},{"TRES",3},{"CUATRO",4},{"CINCO",5},{"SEIS",6},{"SIETE",7},{"OCHO",8},
            {"NUEVE",9},{"DIEZ",10},{"ONCE",11},{"DOCE",12},{"TRECE",13},{"CATORCE",14},{"QUINCE",15},{"VEINTE",20},{"VEINTIUN",21},{"TREINTA",30}};
        /// <summary>
        /// Time of the last VencenHoy count. MinValue forces the next call to count again.
        /// </summary>
        static DateTime ultimaCuenta = DateTime.MinValue;
        /// <summary>
        /// Count returned by VencenHoy while the two-minute window is open.
        /// </summary>
        static int vencenHoy;

        //************* FIRMA *************
        const string Pie = "Por confidencialidad (Ley Orgánica de Protección de Datos Personales) este correo no incluye diagnósticos "
            + "ni motivos clínicos.<br><br>Saludos,<br><b>Servicio Médico Ocupacional</b>";

        /// <summary>
        /// Initials used in logs and REGISTRADO_POR: those of the session user, or Db.Usuario when
        /// no one is logged in.
        /// </summary>
        static string Ini() { return Sesion.Usuario == null ? Db.Usuario : Sesion.Usuario.Iniciales; }
        /// <summary>
        /// Log entry in the form "dd/MM/yyyy HH:mm INITIALS: text".
        /// </summary>
        static string Linea(string texto) { return DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " " + Ini() + ": " + texto; }

        /// <summary>
        /// Unknown types come back unchanged.
        /// </summary>
        public static string Nombre(string tipo)
        {
            if (tipo == MEDICAMENTOS) return "Ingreso de medicamentos";
            if (tipo == BREAK) return "Ingreso de break (alimentos)";
            if (tipo == DIETA) return "Dieta (comedor)";
            return tipo;
        }
        /// <summary>
        /// FINALIZADO wins over any date. Otherwise a permit is VENCIDO only when HASTA holds a
        /// date strictly before today. A permit ending today is still ACTIVO, and one without an
        /// end date stays ACTIVO.
        /// </summary>
        public static string Estado(Registro r)
        {
            if (r["ESTADO"] == FINALIZADO) return FINALIZADO;
            DateTime hasta = r.Fecha("HASTA");
            return Seg.HayFecha(hasta) && hasta.Date < DateTime.Today ? VENCIDO : ACTIVO;
        }
        // Hasta cuándo está vigente de verdad: el día en que se finalizó, o el "Hasta" previsto.
        public static DateTime Fin(Registro r)
        {
            // A finalized record with no FECHA_FINALIZADO falls back to the planned HASTA.
            DateTime fin = r.Fecha("FECHA_FINALIZADO");
            return r["ESTADO"] == FINALIZADO && Seg.HayFecha(fin) ? fin : r.Fecha("HASTA");
        }
        // Activo y vence hoy o mañana.
        public static bool VencePronto(Registro r)
        {
            // With HASTA set to today the difference is 0, and set to tomorrow it is 1, so both
            // return true. A HASTA two days away gives 2 and returns false.
            return Estado(r) == ACTIVO && (r.Fecha("HASTA").Date - DateTime.Today).TotalDays <= 1;
        }
        public static List<Registro> Activos(string cedula = null, string tipo = null)
        {
            // The ID number is normalized on both sides so that different formatting still
            // matches. A null argument drops that filter.
            string ced = cedula == null ? null : Txt.Cedula(cedula);
            // The result is sorted by HASTA ascending, so the permit ending soonest comes first.
            return Todos.Where(r => Estado(r) == ACTIVO
                && (ced == null || Txt.Cedula(r["CEDULA"]) == ced)
                && (tipo == null || r["TIPO"] == tipo))
                .OrderBy(r => r.Fecha("HASTA")).ToList();
        }

        // Catálogo de tipos de dieta (se siembra solo la primera vez, editable después).
        public static List<string> TiposDieta()
        {
            // Takes the first column of each catalog row and drops empty names.
            List<string> lista = Db.LeerCatalogo(CAT_DIETAS).Select(f => Cat.G(f, 0)).Where(s => s != "").ToList();
            // On an empty catalog it writes the defaults once. The local list stays empty, so this
            // call returns DietasDefecto and later calls read the seeded catalog.
            if (lista.Count == 0)
                using (OleDbConnection C = Db.Abrir())
                    Db.GuardarCatalogo(C, CAT_DIETAS, DietasDefecto.Select(x => new string[] { x }).ToList());
            return lista.Count > 0 ? lista : DietasDefecto.ToList();
        }

        // Siembra los correos de TRABAJO SOCIAL y COMEDOR por empresa copiando los de GARITA
        // (solo si esa empresa todavía no tiene ninguno de esos roles). Una sola vez.
        public static int SembrarRoles()
        {
            // Any non-empty value of this flag means the seeding already ran, so the method
            // returns 0 without touching anything.
            if (Db.LeerConfig("PERMISOS_ROLES_SEMBRADOS") != "") return 0;
            // Rows of the email catalog. Column 0 is the company and column 1 the role.
            List<string[]> correos = Db.LeerCatalogo("CORREOS").Where(f => f.Length > 0).ToList();
            // Companies that have at least one GARITA row, without duplicates regardless of case.
            List<string> empresas = correos.Where(f => Txt.Like(Cat.G(f, 1), "*GARITA*") && Cat.G(f, 0) != "")
                .Select(f => Cat.G(f, 0)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            int n = 0;
            foreach (string emp in empresas)
            {
                // Each pair is the wildcard pattern that detects an existing role and the role
                // name to write. Added rows have an empty address, which must be filled in later.
                string[][] roles = new string[][] { new string[] { "*TRABAJ*SOCIAL*", "TRABAJO SOCIAL" }, new string[] { "*COMEDOR*", "COMEDOR" } };
                foreach (string[] rol in roles)
                    if (!correos.Any(f => Txt.MismaEmpresa(Cat.G(f, 0), emp) && Txt.Like(Cat.G(f, 1), rol[0])))
                    { correos.Add(new string[] { emp, rol[1], "" }); n++; }
            }
            // The flag is written even when n is 0, so the method does its work once per database.
            using (OleDbConnection C = Db.Abrir())
            {
                if (n > 0) Db.GuardarCatalogo(C, "CORREOS", correos);
                Db.GuardarConfig(C, "PERMISOS_ROLES_SEMBRADOS", DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + n);
            }
            // Reloads Cat.Correos so the new rows are used without a restart.
            if (n > 0) Cat.Correos = Db.LeerCatalogo("CORREOS");
            return n;
        }
        /// <summary>
        /// Addresses of every role in the company that matches either RolesComedor pattern.
        /// </summary>
        public static string TrabajoSocial(string empresa) { return Cat.CorreosPorRol(empresa, RolesComedor); }

        // Cómo se imprime la lista de medicamentos en la autorización de la garita.
        public static string ModoLista()
        {
            // A failed config read also falls back to LISTA_NOMBRES, so building emails and PDFs
            // does not stop on it.
            try { string m = Db.LeerConfig(CFG_LISTA); return m == LISTA_DOSIS || m == LISTA_NINGUNA ? m : LISTA_NOMBRES; }
            catch { return LISTA_NOMBRES; }
        }
        // Líneas del detalle ("nombre" o "nombre | indicación") convertidas a nombre + dosis.
        public static List<string[]> Medicamentos(string detalle)
        {
            // Removing "\r" first lets CRLF and LF text split the same way. For example,
            // "Paracetamol | 1 cada 8 h\r\nIbuprofeno" gives ["Paracetamol","1 cada 8 h"] and
            // ["Ibuprofeno",""].
            string[] lineas = (detalle ?? "").Replace("\r", "").Split('\n');
            return lineas.Select(l => l.Trim()).Where(l => l != "").Select(l =>
            {
                // Only the first "|" splits a line, so any later pipes stay in the dose part.
                int raya = l.IndexOf('|');
                return raya >= 0 ? new string[] { l.Substring(0, raya).Trim(), l.Substring(raya + 1).Trim() }
                                 : new string[] { l, "" };
            }).ToList();
        }
        // La lista que aparece en la autorización de ingreso de medicamentos, según la configuración.
        public static List<string> ListaParaGarita(string detalle, string modo)
        {
            if (modo == LISTA_NINGUNA) return new List<string>();
            // In NOMBRES_DOSIS mode, "Paracetamol" with dose "1 cada 8 h" prints as "Paracetamol —
            // 1 cada 8 h". A line without a dose prints its name alone.
            return Medicamentos(detalle).Select(m => modo == LISTA_DOSIS && m[1] != "" ? m[0] + " — " + m[1] : m[0]).ToList();
        }

        // El médico suele escribir "por tres días", "cada 2 días" o "por 2 semanas": duración en días (semanas × 7, meses × 30).
        public static int DuracionDias(string texto)
        {
            // The patterns below are written in uppercase without accents.
            string s = Txt.Norm(texto);
            if (s == "") return 0;
            // Any single-dose phrase means one day and skips the duration search.
            if (Regex.IsMatch(s, @"\bDOSIS UNICA\b|\bUNA SOLA DOSIS\b|\bUNICA DOSIS\b")) return 1;
            // Number words are listed longest first, so "UNO" and "UNA" are tried before "UN".
            string numero = @"(\d+|" + string.Join("|", Palabras.Keys.OrderByDescending(k => k.Length)) + ")";
            int mejor = 0;
            // La duración es la MAYOR que figure (hasta un año).
            foreach (Match m in Regex.Matches(s, @"(\bCADA\s+)?\b" + numero + @"\s*(DIAS?\b|D\b|SEMANAS?\b|MES(ES)?\b)"))
            {
                if (m.Groups[1].Success) continue; // "cada 2 días" = la frecuencia, no la duración
                // Digits go through int.TryParse and words through Palabras. A digit run too long
                // for an int fails both lookups and leaves n at 0.
                int n; if (!int.TryParse(m.Groups[2].Value, out n)) Palabras.TryGetValue(m.Groups[2].Value, out n);
                string u = m.Groups[3].Value;
                // "2 SEMANAS" gives 14, "UN MES" gives 30 and "DIEZ DIAS" gives 10.
                int dias = u.StartsWith("SEMANA") ? n * 7 : u.StartsWith("MES") ? n * 30 : n;
                // "POR 3 DIAS Y LUEGO 2 SEMANAS" yields 14. Values over 365, such as "400 DIAS",
                // are skipped rather than capped.
                if (dias > mejor && dias <= 365) mejor = dias;
            }
            // 0 means no duration was found. DesdeReceta then leaves HASTA unset.
            return mejor;
        }

        //************* CREAR / GUARDAR *************
        public static Registro Nuevo(string tipo, Paciente pa)
        {
            // The key gets the "PE-" prefix. The record is only created here and is not saved
            // until Guardar.
            Registro r = T.Nuevo(Db.NuevaClave("PE-"));
            r.Set("TIPO", tipo);
            r.Set("DESDE", DateTime.Today);
            // Default origin is RECETA EXTERNA for medication and OTRO for the other types.
            // DesdeReceta overrides it with RECETA CALNEVEX.
            r.Set("ORIGEN", tipo == MEDICAMENTOS ? RECETA_EXTERNA : OTRO);
            if (tipo == DIETA) r.Set("MOTIVO", "Indicación médica temporal");
            // A null patient leaves the worker columns empty to be filled later.
            if (pa != null) PonerPaciente(r, pa);
            return r;
        }
        public static void PonerPaciente(Registro r, Paciente pa)
        {
            // Stores the normalized ID number, which Activos and Borrar compare against.
            r.Set("CEDULA", Txt.Cedula(pa.Cedula));
            r.Set("TRABAJADOR", pa.Nombre);
            r.Set("EMPRESA", pa.Empresa);
            r.Set("AREA", pa.Area);
            r.Set("PUESTO", pa.Puesto);
        }
        public static Paciente Pac(Registro r)
        {
            // Rebuilds the worker from the stored columns. The email builders use it to find
            // recipients.
            return new Paciente { Cedula = Txt.Cedula(r["CEDULA"]), Nombre = r["TRABAJADOR"],
                Empresa = r["EMPRESA"], Area = r["AREA"], Puesto = r["PUESTO"] };
        }
        // Borrador de ingreso de medicamentos con el tratamiento de la receta y su vigencia calculada.
        public static Registro DesdeReceta(Paciente pa, Registro rec, out bool hastaCalculado)
        {
            Registro r = Nuevo(MEDICAMENTOS, pa);
            r.Set("ORIGEN", RECETA_CALNEVEX);
            r.Set("RECETA", rec.Clave);
            r.Set("ID_CONSULTA", rec["ID_CONSULTA"]);
            r.Set("MOTIVO", "Tratamiento prescrito en el dispensario médico");
            List<Registro> items = Farmacia.ItemsDe(rec.Clave);
            // Writes one "name | indication" line per item, the format Medicamentos parses back.
            // Items without an indication have no pipe.
            r.Set("DETALLE", string.Join("\r\n", items.Select(i => i["NOMBRE"] + (i["INDICACION"] != "" ? " | " + i["INDICACION"] : ""))));
            // The longest duration among the items wins. DefaultIfEmpty keeps Max from throwing on
            // a prescription with no items.
            int dur = items.Select(i => DuracionDias(i["INDICACION"])).DefaultIfEmpty(0).Max();
            // Falls back to the prescription's observations only when no item gave a duration.
            if (dur == 0) dur = DuracionDias(rec["OBSERVACIONES"]);
            hastaCalculado = dur > 0;
            // The start is the prescription date, or today when it has none.
            DateTime desde = rec.Fecha("FECHA"); desde = Seg.HayFecha(desde) ? desde.Date : DateTime.Today;
            r.Set("DESDE", desde);
            // HASTA is inclusive. Three days starting on day D end on D+2, which matches the
            // "(inclusive)" wording in the email and PDF.
            if (dur > 0) r.Set("HASTA", desde.AddDays(dur - 1));
            return r;
        }

        public static void Guardar(Registro r)
        {
            // A record counts as new when its key is not yet in the table. Otherwise the stored
            // row is kept as the before-image.
            Registro ant; bool nuevo = !T.Filas.TryGetValue(r.Clave, out ant);
            // Registrant and timestamp are set only on the first save. PuedeBorrar and the PDF
            // signer read REGISTRADO_POR.
            if (nuevo) { r.Set("REGISTRADO_POR", Ini()); r.Set("FECHA_REGISTRO", DateTime.Now); }
            List<string> cambios = new List<string>();
            if (!nuevo)
            {
                // Only these six columns are compared. A change anywhere else is logged as
                // "guardado sin cambios".
                foreach (string c in new string[] { "MOTIVO", "DETALLE", "DESDE", "HASTA", "ORIGEN", "ARCHIVO" })
                    if (ant[c] != r[c]) cambios.Add(c.ToLowerInvariant());
                // Si cambia lo que certifica el documento, su código de verificación deja de valer.
                if (cambios.Contains("detalle") || cambios.Contains("desde") || cambios.Contains("hasta"))
                    try { Verificacion.AnularDe(r.Clave, "permiso modificado"); } catch { }
            }
            // The log line is added before Db.Guardar so it is stored with the same write.
            Bitacora(r, nuevo ? "registrado" : (cambios.Count > 0 ? "editado (" + string.Join(", ", cambios) + ")" : "guardado sin cambios"));
            Db.Guardar(r);
        }
        /// <summary>
        /// Adds to the single BITACORA column, separating entries with " | ".
        /// </summary>
        static void Bitacora(Registro r, string texto) { string antes = r["BITACORA"]; string linea = Linea(texto); r.Set("BITACORA", antes == "" ? linea : antes + " | " + linea); }
        /// <summary>
        /// Sets CORREO_ENVIADO and a log line on r.Copia() and saves that record, not the argument.
        /// </summary>
        public static void MarcarCorreo(Registro r, string a)
        { Registro x = r.Copia(); x.Set("CORREO_ENVIADO", DateTime.Now); Bitacora(x, "correo preparado a " + a); Db.Guardar(x); }

        // Terminar una autorización o una dieta antes de su plazo. Se sincroniza la hoja y se trabaja
        // sobre el registro más reciente.
        public static Registro Finalizar(Registro r, string motivo)
        {
            // Syncing first lets the check below see a finalization saved by someone else.
            Db.Sincronizar(TABLA);
            // Works on the current row in the table when there is one, and on the passed record
            // otherwise.
            Registro actual; Registro x = T.Filas.TryGetValue(r.Clave, out actual) ? actual.Copia() : r.Copia();
            // Finishing twice is rejected with an exception the caller must handle.
            if (x["ESTADO"] == FINALIZADO) throw new Exception("El permiso ya está finalizado.");
            x.Set("ESTADO", FINALIZADO);
            // Fin and CorreoFinalizado read this date.
            x.Set("FECHA_FINALIZADO", DateTime.Today);
            Bitacora(x, "finalizado hoy" + (string.IsNullOrWhiteSpace(motivo) ? "" : ": " + motivo.Trim()));
            Db.Guardar(x);
            // The code is voided only after the save succeeds, and a failure there is ignored.
            try { Verificacion.AnularDe(x.Clave, "permiso finalizado"); } catch { }
            return x;
        }

        // Borrado total (queda en la hoja Anulaciones). Solo lo borra quien lo registró o un administrador.
        public static bool PuedeBorrar(Registro r, Persona p)
        {
            // No user means no permission. Otherwise the user must be an admin or have initials
            // equal to the trimmed REGISTRADO_POR, ignoring case.
            if (p == null) return false;
            return Usuarios.EsAdmin(p) || string.Equals((r["REGISTRADO_POR"] ?? "").Trim(), p.Iniciales, StringComparison.OrdinalIgnoreCase);
        }
        public static void Borrar(Registro r, string motivo)
        {
            // Syncs both sheets because the method writes a row to Anulaciones and then saves the
            // permit.
            Db.Sincronizar(TABLA, "Anulaciones");
            // The Anulaciones row reuses the permit's key.
            Registro a = Db.T("Anulaciones").Nuevo(r.Clave);
            a.Set("FECHA", DateTime.Now); a.Set("CEDULA", Txt.Cedula(r["CEDULA"])); a.Set("PACIENTE", r["TRABAJADOR"]);
            // Multi-line detail is flattened with "; " so it fits one cell.
            a.Set("TIPO_ATENCION", "PERMISO ESPECIAL - " + r["TIPO"] + (r["DETALLE"] != "" ? ": " + r["DETALLE"].Replace("\r", "").Replace("\n", "; ") : ""));
            a.Set("FECHA_CONSULTA", r.Fecha("DESDE"));
            // Records the status at the moment of deletion, for example "ACTIVO hasta" followed by
            // the end date.
            a.Set("STATUS_ANTERIOR", Estado(r) + " hasta " + Seg.F(r.Fecha("HASTA")));
            a.Set("MOTIVO", "BORRADO: " + motivo); a.Set("USUARIO", Ini()); a.Set("RECETA", r["RECETA"]);
            Db.Guardar(a);
            // The annulment row is saved and the code voided before the permit itself is saved
            // with the extra flag.
            try { Verificacion.AnularDe(r.Clave, "permiso borrado"); } catch { }
            Db.Guardar(r, true);
        }

        // Copiar el archivo elegido a la carpeta del dispensario.
        public static string Adjuntar(string archivo, string clave)
        {
            // Attachments go under Permisos/Adjuntos in the documents folder. The folder is
            // created if it is missing.
            string carpeta = Path.Combine(Cfg.CarpetaDocs, "Permisos", "Adjuntos");
            Directory.CreateDirectory(carpeta);
            // With key K, the file "receta.pdf" becomes "K_receta" passed through
            // Txt.ArchivoSeguro, plus ".pdf".
            string destino = Path.Combine(carpeta, Txt.ArchivoSeguro(clave + "_" + Path.GetFileNameWithoutExtension(archivo)) + Path.GetExtension(archivo));
            // Overwrite is on, so attaching a file with the same name to the same permit replaces
            // the earlier copy.
            File.Copy(archivo, destino, true);
            return destino;
        }

        // El detalle no debe llevar diagnósticos: detecta códigos CIE-10 o nombres de diagnósticos del catálogo.
        public static bool PareceDiagnostico(string texto)
        {
            string n = Txt.Norm(texto);
            if (n == "") return false;
            // A letter followed by two digits, with an optional one- or two-digit decimal such as
            // "J45.9", counts as a CIE-10 code.
            if (Regex.IsMatch(n, @"\b[A-Z]\d{2}(\.\d{1,2})?\b")) return true;
            foreach (string dx in Cat.Cie10PorDiag.Keys)
            {
                string d = Txt.Norm(dx);
                // Catalog names shorter than eight normalized characters are not searched for.
                if (d.Length >= 8 && n.Contains(d)) return true;
            }
            return false;
        }

        //************* CORREOS *************
        static string P(string html) { return "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>" + html + "</p>"; }
        static string Fila(string a, string b) { return "<tr><td style='background-color:#DDEBF7;'><b>" + a + "</b></td><td>" + b + "</td></tr>"; }
        static string Tabla(params string[] filas) { return "<table border='1' cellpadding='4' style='border-collapse:collapse;font-family:Calibri,Arial;font-size:10pt;'>"
            + string.Concat(filas) + "</table>"; }
        /// <summary>
        /// The vigencia text shows HASTA in bold and marks it as inclusive.
        /// </summary>
        static string Vigencia(Registro r) { return "Desde el " + Seg.F(r.Fecha("DESDE")) + " hasta el <b>" + Seg.F(r.Fecha("HASTA")) + "</b> (inclusive)"; }

        /// <summary>
        /// Diets go to Trabajo Social / comedor and the other types go to the gate. Both copy the
        /// dispensary.
        /// </summary>
        public static CorreoSalida CorreoPermiso(Registro r, string modoLista, IEnumerable<string> adjuntos)
        {
            Paciente pa = Pac(r);
            CorreoSalida c = new CorreoSalida();
            // Names and area are HTML-encoded. The ID number is inserted as it is stored.
            string[] datos = new string[] { Fila("Colaborador", Correo.Html(pa.Nombre)), Fila("Cédula", pa.Cedula),
                Fila("Empresa / Área", Correo.Html(pa.Empresa + " / " + pa.Area)) };
            if (r["TIPO"] == DIETA)
            {
                c.Etiqueta = "a Trabajo Social / comedor (dieta)";
                c.Para = TrabajoSocial(pa.Empresa); c.CC = Envios.Dispensario(pa);
                c.Asunto = "Solicitud de dieta - " + Envios.Corto(pa) + " - CI " + pa.Cedula;
                c.Cuerpo = P("Estimados,<br><br>Por indicación del Servicio Médico Ocupacional se solicita incluir en la lista de "
                    + "<b>personal en dieta</b> del comedor al colaborador:")
                   + Tabla(datos.Concat(new string[] { Fila("Tipo de dieta", "<b>" + Correo.Html(r["DETALLE"]) + "</b>"),
                        Fila("Vigencia", Vigencia(r)) }).ToArray())
                   + P("Al terminar la vigencia vuelve a la alimentación general, salvo nueva indicación. " + Pie);
            }
            else
            {
                // Any type that is neither DIETA nor MEDICAMENTOS gets the break wording.
                bool med = r["TIPO"] == MEDICAMENTOS;
                c.Etiqueta = "a garita (" + (med ? "ingreso de medicamentos" : "ingreso de break") + ")";
                c.Para = Envios.Garita(pa); c.CC = Envios.Dispensario(pa);
                c.Asunto = (med ? "Autorización de ingreso de medicamentos - " : "Autorización de ingreso de break - ") + Envios.Corto(pa) + " - CI " + pa.Cedula;
                List<string> filas = datos.ToList();
                if (med)
                {
                    // An empty list, from NINGUNO mode or an empty detail, switches to the wording
                    // that points to the worker's prescription.
                    List<string> lista = ListaParaGarita(r["DETALLE"], modoLista);
                    filas.Add(Fila("Autorizado a ingresar", lista.Count > 0
                        ? "Los siguientes medicamentos, de uso personal:<ul style='margin:2px 0 2px 18px;padding:0;'>"
                          + string.Concat(lista.Select(x => "<li>" + Correo.Html(x) + "</li>")) + "</ul>"
                        : "Medicamentos de uso personal según la receta que porta el colaborador"));
                }
                else filas.Add(Fila("Autorizado a ingresar", "Alimentos (break) para consumo personal"));
                filas.Add(Fila("Vigencia", Vigencia(r)));
                c.Cuerpo = P("Estimados,<br><br>El Servicio Médico Ocupacional autoriza el ingreso a las instalaciones de la empresa de lo siguiente:")
                    + Tabla(filas.ToArray())
                    + P("Al terminar la vigencia la autorización caduca sin necesidad de otro aviso. " + Pie);
            }
            // Only attachment paths that exist on disk are kept.
            if (adjuntos != null) c.Adjuntos.AddRange(adjuntos.Where(a => !string.IsNullOrEmpty(a) && File.Exists(a)));
            return c;
        }

        // Aviso de que el permiso terminó antes de tiempo (finalizado por el dispensario).
        public static CorreoSalida CorreoFinalizado(Registro r)
        {
            // The body reads FECHA_FINALIZADO, so this is meant to be built from the record
            // Finalizar returns.
            Paciente pa = Pac(r);
            bool dieta = r["TIPO"] == DIETA;
            CorreoSalida c = new CorreoSalida { Etiqueta = dieta ? "a Trabajo Social / comedor (fin de dieta)" : "a garita (fin de la autorización)",
                Para = dieta ? TrabajoSocial(pa.Empresa) : Envios.Garita(pa), CC = Envios.Dispensario(pa),
                Asunto = (dieta ? "Fin de dieta - " : "Fin de autorización de " + (r["TIPO"] == MEDICAMENTOS ? "ingreso de medicamentos" : "ingreso de break") + " - ") + Envios.Corto(pa) + " - CI " + pa.Cedula };
            string cuerpo = P("Estimados,<br><br>Se comunica que " + (dieta
                    ? "la <b>dieta</b> del colaborador queda sin efecto"
                    : "la <b>autorización de " + (r["TIPO"] == MEDICAMENTOS ? "ingreso de medicamentos" : "ingreso de break") + "</b> del colaborador queda sin efecto")
                + " desde el <b>" + Seg.F(r.Fecha("FECHA_FINALIZADO")) + "</b>:");
            c.Cuerpo = cuerpo + Tabla(new string[] { Fila("Colaborador", Correo.Html(pa.Nombre)), Fila("Cédula", pa.Cedula),
                Fila("Empresa / Área", Correo.Html(pa.Empresa + " / " + pa.Area)) }) + P(Pie);
            return c;
        }

        // La LISTA COMPLETA de dietas vigentes de una empresa (todas las áreas) para Trabajo Social: lo que reemplaza la lista anterior.
        public static CorreoSalida ListaDietas(string empresa, out int n)
        {
            // Only active diets of the company, sorted by area and then by worker name.
            List<Registro> vigentes = Activos(null, DIETA).Where(r => Txt.MismaEmpresa(r["EMPRESA"], empresa))
                .OrderBy(r => r["AREA"]).ThenBy(r => r["TRABAJADOR"]).ToList();
            // The out count is also written into the body.
            n = vigentes.Count;
            // A Paciente holding only the company, enough for Envios.Dispensario to choose the
            // copy address.
            Paciente rep = new Paciente { Empresa = empresa };
            StringBuilder t = new StringBuilder("<table border='1' cellpadding='4' style='border-collapse:collapse;font-family:Calibri,Arial;font-size:10pt;'>"
                + "<tr style='background-color:#DDEBF7;'><th>N.º</th><th>Colaborador</th><th>Cédula</th><th>Área</th><th>Tipo de dieta</th><th>Hasta</th></tr>");
            int i = 0;
            // Rows are numbered from 1. With no diets the table keeps only its header and the body
            // says 0.
            foreach (Registro r in vigentes)
                t.Append("<tr><td>" + (++i) + "</td><td>" + Correo.Html(r["TRABAJADOR"]) + "</td><td>" + Txt.Cedula(r["CEDULA"])
                    + "</td><td>" + Correo.Html(r["AREA"]) + "</td><td>" + Correo.Html(r["DETALLE"]) + "</td><td>" + Seg.F(r.Fecha("HASTA")) + "</td></tr>");
            t.Append("</table>");
            return new CorreoSalida
            {
                Etiqueta = "a Trabajo Social / comedor (lista de dietas de " + empresa + ")",
                Para = TrabajoSocial(empresa), CC = Envios.Dispensario(rep),
                Asunto = "Lista vigente de personal en dieta - " + empresa + " - " + DateTime.Today.ToString("dd/MM/yyyy"),
                Cuerpo = P("Estimados,<br><br>Se envía la <b>lista vigente de personal en dieta</b> de " + Correo.Html(empresa)
                    + " al " + DateTime.Today.ToString("dd/MM/yyyy") + " (" + n + " colaborador(es)). Reemplaza a las listas anteriores.")
                    + t.ToString() + P("Quien no está en la lista recibe la alimentación general. Por confidencialidad "
                    + "(Ley Orgánica de Protección de Datos Personales) este correo no incluye diagnósticos ni motivos clínicos.<br><br>Saludos,<br><b>Servicio Médico Ocupacional</b>")
            };
        }

        // Abre Outlook avisando si no hay a quién mandarlo.
        public static bool Abrir(IWin32Window owner, CorreoSalida c)
        {
            // With neither a main recipient nor a copy address it shows an error and returns
            // false.
            if (c.Para.Trim() == "" && c.CC.Trim() == "")
            { Tema.Error(owner, "No hay correos configurados para el envío " + c.Etiqueta + ".\nAgréguelos en Administración › Correos (roles GARITA, TRABAJO SOCIAL o COMEDOR de la empresa)."); return false; }
            // With only the dispensary copy it asks before opening the email.
            if (c.Para.Trim() == "" && !Tema.Pregunta(owner, "No hay destinatario principal para el envío " + c.Etiqueta + " (solo la copia al dispensario).\nComplete el correo en Administración › Correos.\n\n¿Abrir el correo de todos modos?")) return false;
            // Returns true once the message is shown. Any exception is reported to the user and
            // returns false.
            try { Correo.Mostrar(c.Para, c.CC, c.Asunto, c.Cuerpo, c.Adjuntos); return true; }
            catch (Exception ex) { Tema.Error(owner, "No se pudo abrir Outlook para el envío " + c.Etiqueta + ": " + ex.Message); return false; }
        }

        //************* PDF *************
        // Código del documento según el tipo de permiso.
        public static string CodigoDoc(string tipo)
        {
            // Any type other than MEDICAMENTOS or BREAK gets SOLICITUD_DIETA.
            return tipo == MEDICAMENTOS ? "PERMISO_MEDICAMENTOS" : tipo == BREAK ? "PERMISO_BREAK" : "SOLICITUD_DIETA";
        }

        public static string Pdf(Registro r, string modoLista)
        {
            string tipo = r["TIPO"]; string cod = CodigoDoc(tipo); string ced = Txt.Cedula(r["CEDULA"]);
            string titulo = tipo == MEDICAMENTOS ? "Autorización de ingreso de medicamentos"
                : tipo == BREAK ? "Autorización de ingreso de alimentos (break)" : "Solicitud de dieta para el comedor";
            // The signer is the registrant found by initials, or the current user when that lookup
            // returns null.
            Persona firma = Cat.PorIniciales(r["REGISTRADO_POR"]) ?? Sesion.Usuario;
            DocFormato d = new DocFormato(cod, titulo, r["EMPRESA"], ced);
            d.Seccion("Datos del colaborador");
            d.Fila("Colaborador:", r["TRABAJADOR"] + "      C.I.: " + ced, null, null);
            d.Fila("Empresa:", r["EMPRESA"], "Área:", r["AREA"]);
            d.Fila("Puesto:", r["PUESTO"], null, null);
            d.Espacio(4);
            d.Seccion(tipo == DIETA ? "Dieta indicada" : "Autorización");
            if (tipo == MEDICAMENTOS)
            {
                List<string> lista = ListaParaGarita(r["DETALLE"], modoLista);
                d.Parrafo("Se autoriza al colaborador a ingresar a las instalaciones de la empresa "
                    + (lista.Count > 0 ? "los siguientes medicamentos de uso personal, prescritos por un médico:"
                                       : "los medicamentos de uso personal de la receta que porta."), 9.5f, false);
                // Prints a numbered list that is empty in NINGUNO mode, leaving only the generic
                // sentence.
                int k = 0; foreach (string med in lista) d.Parrafo("     " + (++k) + ". " + med, 10f, true);
            }
            else if (tipo == BREAK)
            {
                d.Parrafo("Se autoriza al colaborador a ingresar alimentos (break) para su consumo personal a las instalaciones de la empresa, por indicación del Servicio Médico Ocupacional.", 9.5f, false);
            }
            else
            {
                d.Fila("Tipo de dieta:", r["DETALLE"], null, null);
                d.Parrafo("Se solicita al comedor proporcionar al colaborador la dieta indicada durante la vigencia. Al terminar vuelve a la alimentación general, salvo nueva indicación.", 9.5f, false);
            }
            d.Espacio(4);
            d.Fila("Desde:", Seg.F(r.Fecha("DESDE")), "Hasta:", Seg.F(r.Fecha("HASTA")) + " (inclusive)");
            d.Fila("N.º de permiso:", r.Clave, null, null);
            d.Espacio(6);
            d.Parrafo("Por confidencialidad (Ley Orgánica de Protección de Datos Personales y normativa de salud), este documento no incluye diagnósticos ni motivos clínicos. Su vigencia y autenticidad pueden verificarse con el código QR: si el permiso se finaliza antes de tiempo o se borra, el código lo indica.", 8.5f, false);
            d.FirmaMedicoCentro(firma, 50f);
            // These lines travel with the QR code: worker, ID number, type (with the diet for
            // DIETA), vigencia and issue time with signer.
            d.CodigoQr(cod, r.Clave, r["TRABAJADOR"], new string[] { "Colaborador: " + r["TRABAJADOR"], "CI: " + ced,
                "Tipo: " + Nombre(tipo) + (tipo == DIETA ? " - " + r["DETALLE"] : ""),
                "Vigencia: " + Seg.F(r.Fecha("DESDE")) + " al " + Seg.F(r.Fecha("HASTA")),
                "Emitido: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + (firma != null ? " · Dr(a). " + firma.Nombre : "") });
            // The file name joins the ID number, the permit key and the document code.
            string ruta = d.Guardar(Docs.Ruta("Permisos", ced + "_" + r.Clave + "_" + cod));
            // Saves the PDF path in DOCUMENTO on a copy of the record, the same way MarcarCorreo
            // does.
            Registro x = r.Copia(); x.Set("DOCUMENTO", ruta); Db.Guardar(x);
            return ruta;
        }

        //************* AVISOS EN LA VENTANA DE CONSULTAS *************
        public static List<string> Avisos(string cedula)
        {
            // A failed sync is ignored, so the warnings come from the data already loaded.
            try { Db.Sincronizar(TABLA); } catch { }
            // One line per active permit of the worker, the one ending soonest first.
            return Activos(cedula, null).Select(r => r["TIPO"] == DIETA
                ? "EN DIETA " + r["DETALLE"] + " hasta el " + Seg.F(r.Fecha("HASTA"))
                : (r["TIPO"] == MEDICAMENTOS ? "PERMISO DE INGRESO DE MEDICAMENTOS" : "PERMISO DE INGRESO DE BREAK") + " activo hasta el " + Seg.F(r.Fecha("HASTA"))).ToList();
        }
        // Permisos activos que vencen hoy; el conteo se guarda dos minutos.
        public static int VencenHoy()
        {
            // Within two minutes of the last count the cached value is returned without syncing.
            if ((DateTime.Now - ultimaCuenta).TotalMinutes < 2) return vencenHoy;
            // Counts only active permits whose HASTA is exactly today. If the sync fails, the
            // previous count is kept.
            try { Db.Sincronizar(TABLA); vencenHoy = Todos.Count(r => Estado(r) == ACTIVO && r.Fecha("HASTA").Date == DateTime.Today); }
            catch { }
            // The timestamp is reset even after a failure, so a failed refresh is retried only
            // after two minutes.
            ultimaCuenta = DateTime.Now; return vencenHoy;
        }
        /// <summary>
        /// Forces the next VencenHoy call to sync and count again.
        /// </summary>
        public static void Invalidar() { ultimaCuenta = DateTime.MinValue; }

        // Tras guardar una consulta con receta, propone el permiso de ingreso de medicamentos.
        // La consulta se guardó antes; si esto falla, se avisa al médico.
        public static void DesdeConsulta(IWin32Window owner, Paciente pa, Registro receta)
        {
            try
            {
                // Syncs before building the draft so the form works with current sheet data.
                Db.Sincronizar(TABLA);
                bool calculado; Registro nuevo = DesdeReceta(pa, receta, out calculado);
                // The hint is passed only when no duration could be read, asking the doctor to
                // enter HASTA.
                using (FormPermisoEspecial f = new FormPermisoEspecial(nuevo, true, calculado ? null : "La receta no dice la duración del tratamiento: indique hasta cuándo puede ingresar los medicamentos."))
                    f.ShowDialog(owner);
                // The cached count is reset after the dialog closes, whatever the user chose.
                Invalidar();
            }
            catch (Exception ex) { Tema.Error(owner, "La consulta se guardó, pero no se pudo preparar el permiso de ingreso de medicamentos: " + ex.Message); }
        }
    }
}
