/*
 * Computes the yearly health-at-work indicators for the labour ministry forms (two surveillance
 * formats, an addiction-prevention programme and a psychosocial programme) and turns them into a
 * PDF report and a CSV file. Defs is the fixed catalogue; Calcular builds one Ctx per year and
 * company from payroll, occupational records, leave, SST events and the annual plan, then sends
 * each definition to a calculator chosen by its code or its mode. After calculating, a stored
 * manual or historical value for the same company, year and code replaces the figures, while the
 * computed pair is kept alongside. Preparar has to run first so the tables the calculators read
 * are synchronised; Calcular calls it unless told not to.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calnevex
{
    // =========================================================================
    // INDICADORES MDT
    // Plantillas "Vigilancia de la salud" (VS) y "Programa... (AD/PS)" que se
    // entregan al Ministerio del Trabajo. Cada indicador se CALCULA con los datos
    // de CALNEVEX cuando la regla es determinista (fichas, días de reposo, eventos
    // SST, plan de actividades vinculado); donde no lo es (enfermedades
    // profesionales, prevalencia, diagnósticos) se guarda el valor del médico y
    // cada uno indica de dónde salió: Calculado CALNEVEX / Manual / Histórico.
    // =========================================================================
    public static class IndicadoresMdt
    {
        /// <summary>
        /// Mode tags compared with Def.Modo. The entries in Defs spell the same words as literals,
        /// so these constants and those strings must stay identical or definitions fall into the
        /// wrong calculator.
        /// </summary>
        private const string ACT = "ACTIVIDADES";
        private const string PER = "PERSONAS";
        private const string ESP = "ESPECIAL";

        /// <summary>
        /// Each row is {form code, short name, full title}; the code in column 0 is what Def.Form
        /// and the calculation filters use.
        /// </summary>
        public static readonly string[][] Formularios = new string[][]
        {
            new string[]{"VS","Vigilancia de la salud (formato 2022, 12 indicadores)","Registro de actividades de promoción y prevención de Salud en el Trabajo"},
            new string[]{"VSN","Vigilancia de la salud (formato desde la gestión 2025, 8 indicadores)","Registro de actividades de promoción y prevención de Salud en el Trabajo"},
            new string[]{"AD","Programa de prevención integral al uso y consumo de drogas","Registro del programa de prevención integral al uso y consumo de drogas en los espacios laborales"},
            new string[]{"PS","Programa de prevención de riesgos psicosociales","Registro del programa de prevención de riesgos psicosociales"}
        };

        public static string NombreForm(string f)
        {
            // Unknown codes fall through to returning the code itself, so NombreForm("XX") gives
            // "XX" rather than null.
            var x = Formularios.FirstOrDefault(y => y[0] == f);
            return x == null ? f : x[1];
        }

        private static Def D(string form, int n, string act, string formula, string modo)
        {
            // The code is form plus dash plus number, so D("AD",3,...) yields "AD-3". That string
            // is the key for the CalcularUno switch, for stored history records and for
            // plan-activity links.
            return new Def { Form = form, N = n, Codigo = form + "-" + n, Actividad = act, Formula = formula, Modo = modo };
        }

        /// <summary>
        /// Array order is report order: Calcular walks Defs in sequence and the PDF groups results
        /// by form in that same order. ESPECIAL entries need a dedicated case in CalcularUno;
        /// ACTIVIDADES and PERSONAS entries are handled by the default branch.
        /// </summary>
        public static readonly Def[] Defs = new Def[]
        {
            // ---------------------------------------------------- VIGILANCIA FORMATO 2022 (12)
            D("VS",1,"Número de chequeos médicos ocupacionales de ingreso realizados.","(Número de chequeos ocupacionales de ingreso realizados / Número de trabajadores que ingresaron)","ESPECIAL"),
            D("VS",2,"Número de chequeos médicos ocupacionales periódicos realizados.","(Número de chequeos ocupacionales periódicos realizado / Número total de trabajadores)","ESPECIAL"),
            D("VS",3,"Número de chequeos médicos ocupacionales de retiro realizados.","(Número de chequeos ocupacionales de retiro realizados / Número de trabajadores que se retiraron)","ESPECIAL"),
            D("VS",4,"Número de chequeos médicos ocupacionales de re-integro realizados.","(Número de chequeos ocupacionales de re-integro realizados / Número de trabajadores que se re-integraron a sus actividades posterior a una baja)","ESPECIAL"),
            D("VS",5,"Número de trabajadores que pertenecen a grupos de atención prioritaria y en condiciones de vulnerabilidad.","(Número trabajadores identificados / Número total de trabajadores)","ESPECIAL"),
            D("VS",6,"Índice de ausentismo por enfermedad común.","(Días de ausentismo por enfermedad común / Días laborales * número de trabajadores)","ESPECIAL"),
            D("VS",7,"Índice de ausentismo por enfermedad laboral.","(Días de ausentismo por enfermedad laboral / Días laborales * número de trabajadores)","ESPECIAL"),
            D("VS",8,"Índice de ausentismo por accidente de trabajo.","(Días de ausentismo por accidente de trabajo / Días laborales * número de trabajadores)","ESPECIAL"),
            D("VS",9,"Incidencia","(Episodios nuevos de enfermedad / Número de trabajadores)","ESPECIAL"),
            D("VS",10,"Prevalencia","(Número de casos / Número de trabajadores)","ESPECIAL"),
            D("VS",11,"Número de inspecciones sanitarias realizadas a las instalaciones (baterías sanitarias, lugares de consumo de alimentos).","(Número total de inspecciones sanitarias realizadas / Número de inspecciones sanitarias planificadas)","ACTIVIDADES"),
            D("VS",12,"Número de inmunizaciones aplicadas a los trabajadores","(Número de inmunizaciones aplicadas / Número total de inmunizaciones planificadas)","ESPECIAL"),
            // ---------------------------------------------------- VIGILANCIA FORMATO 2025 (8)
            D("VSN",1,"Evaluaciones preocupacionales - inicio","(Número de evaluaciones preocupacionales - inicio realizadas / Número de trabajadores que ingresaron a la empresa/institución)","ESPECIAL"),
            D("VSN",2,"Evaluaciones periódicas","(Número de evaluaciones periódicas realizadas / Número total de trabajadores que tengan al menos 6 meses laborando en la empresa/institución)","ESPECIAL"),
            D("VSN",3,"Evaluaciones de reintegro","(Número de evaluaciones de reintegro realizados / Número de trabajadores que se reintegraron a sus actividades en la empresa/institución)","ESPECIAL"),
            D("VSN",4,"Evaluaciones de retiro","(Número de evaluaciones de retiro realizados / Número total de trabajadores desvinculados de la empresa/institución)","ESPECIAL"),
            D("VSN",5,"Atenciones por enfermedad común","(Número de atenciones por enfermedad común / Número total de trabajadores)","ESPECIAL"),
            D("VSN",6,"Atenciones médicas por enfermedad relacionada con el trabajo","(Número de atenciones por enfermedad profesional / Número total de trabajadores)","ESPECIAL"),
            D("VSN",7,"Atenciones médicas por incidentes y/o accidentes de trabajo","(Número de atenciones por accidente de trabajo / Número de total de trabajadores)","ESPECIAL"),
            D("VSN",8,"Enfermedades profesionales","(Número de enfermedades profesionales calificadas / Número total de trabajadores)","ESPECIAL"),
            // ---------------------------------------------------- PROGRAMA ADICCIONES (14)
            D("AD",1,"Sensibilizar a toda la población trabajadora que laboran en cada centro de trabajo sobre la prevención integral del uso y consumo de alcohol, tabaco u otras drogas.","Trabajadores sensibilizados / total de trabajadores","PERSONAS"),
            D("AD",2,"Socializar a todos la población trabajadora que laboran en cada centro de trabajo sobre la ejecución del programa de prevención integral del uso y consumo de alcohol, tabaco u otras drogas.","Trabajadores a los que se socializó el programa / total de trabajadores","PERSONAS"),
            D("AD",3,"Realizar el diagnóstico general de la situación de consumo de alcohol, tabaco u otras drogas de la población trabajadora de cada centro de trabajo.","Trabajadores con tamizaje de consumo / total de trabajadores","ESPECIAL"),
            D("AD",4,"Realizar en cada centro de trabajo campañas informativas sobre el desarrollo de prácticas de vida saludable.","Campañas realizadas / campañas planificadas","ACTIVIDADES"),
            D("AD",5,"Colocar señalización informativa, obligatoria, preventiva y/o prohibitiva sobre la prevención al uso y consumo de alcohol, tabaco u otras drogas en los centros de trabajo.","Señalizaciones colocadas / señalizaciones planificadas","ACTIVIDADES"),
            D("AD",6,"Gestionar la certificación de declaración de \"Espacio 100% libre de humo de tabaco\" emitida por el Ministerio de Salud Pública (MSP).","Gestiones realizadas / gestiones planificadas","ACTIVIDADES"),
            D("AD",7,"Realizar talleres, conversatorios y/o vídeo foros sobre prevención integral al uso y consumo de drogas identificados en el diagnóstico.","Talleres realizados / talleres planificados","ACTIVIDADES"),
            D("AD",8,"Realizar talleres, conversatorios y/o vídeo foros sobre el fortalecimiento de factores protectores individuales, colectivos y sociales.","Talleres realizados / talleres planificados","ACTIVIDADES"),
            D("AD",9,"Realizar actividades físico-recreativas y promover el buen uso del ocio y tiempo libre.","Actividades realizadas / actividades planificadas","ACTIVIDADES"),
            D("AD",10,"Implementar medidas de control con el fin de prevenir situaciones de riesgo que puedan afectar la integridad de la población trabajadora, y la seguridad de los centros de trabajo.","Medidas implementadas / medidas planificadas","ACTIVIDADES"),
            D("AD",11,"Realizar la derivación de la población trabajadora con presunción de uso o consumo problemático de drogas para atención especializada.","Trabajadores derivados / trabajadores con presunción de consumo problemático","ESPECIAL"),
            D("AD",12,"Realizar el monitoreo de verificación del cumplimiento del tratamiento por parte de la población trabajadora que accedieron al tratamiento.","Trabajadores con monitoreo / trabajadores que accedieron al tratamiento","ESPECIAL"),
            D("AD",13,"Elaborar los procedimientos y /o protocolos integrales para la reinserción laboral de la población trabajadora que se encuentran bajo tratamiento o que culminaron el tratamiento.","Protocolos elaborados / protocolos planificados","ACTIVIDADES"),
            D("AD",14,"Gestionar la reinserción laboral de la población trabajadora que culminaron el tratamiento por consumo de drogas.","Trabajadores reinsertados / trabajadores que culminaron el tratamiento","ESPECIAL"),
            // ---------------------------------------------------- PROGRAMA PSICOSOCIAL (12)
            D("PS",1,"Sensibilizar sobre la prevención de riesgos psicosociales establecido por la empresa y/o institución pública o privada.","Trabajadores sensibilizados / total de trabajadores","PERSONAS"),
            D("PS",2,"Socializar sobre el programa de prevención de riesgos psicosociales establecido por la empresa y/o institución pública o privada.","Trabajadores a los que se socializó el programa / total de trabajadores","PERSONAS"),
            D("PS",3,"Aplicar a todo el personal de la empresa o institución un instrumento de evaluación de riesgos psicosocial que cuente con la validez y fiabilidad nacional o internacional.","Trabajadores evaluados / total de trabajadores","ESPECIAL"),
            D("PS",4,"Socializar a todos los colaboradores los resultados finales, así como las medidas de prevención a ser implementadas conforme a los riesgos psicosociales identificados.","Trabajadores a los que se socializaron los resultados / total de trabajadores","PERSONAS"),
            D("PS",5,"Estructurar y desarrollar un plan de acción con las medidas preventivas y/o intervención conforme a los riesgos psicosociales identificados en la evaluación.","Planes de acción realizados / planificados","ACTIVIDADES"),
            D("PS",6,"Realizar el seguimiento a las medidas preventivas y/o intervención implementadas a fin de evidenciar la eficacia de las mismas.","Seguimientos realizados / planificados","ACTIVIDADES"),
            D("PS",7,"Realizar talleres de sensibilización a todo el personal en temas relacionados a derechos laborales de grupo prioritarios y en condiciones de vulnerabilidad social, inclusión social, igualdad, lenguaje positivo y no discriminación en el ámbito laboral.","Talleres realizados / talleres planificados","ACTIVIDADES"),
            D("PS",8,"Estructurar y desarrollar un programa de prevención de VIH-SIDA (sensibilización; promoción de la prueba de detección voluntaria y confidencial; difusión de canales de comunicación y asesoramiento).","Actividades del programa realizadas / planificadas","ACTIVIDADES"),
            D("PS",9,"Socializar el PROTOCOLO DE PREVENCIÓN Y ATENCIÓN DE CASOS DE DISCRIMINACIÓN, ACOSO LABORAL Y TODA FORMA DE VIOLENCIA CONTRA LA MUJER EN LOS ESPACIOS DE TRABAJO.","Trabajadores a los que se socializó el protocolo / total de trabajadores","PERSONAS"),
            D("PS",10,"Entregar a todo el personal una copia digital o en cualquier medio de comunicación interno idóneo para su difusión del PROTOCOLO DE PREVENCIÓN Y ATENCIÓN DE CASOS DE DISCRIMINACIÓN, ACOSO LABORAL Y TODA FORMA DE VIOLENCIA CONTRA LA MUJER EN LOS ESPACIOS DE TRABAJO que evidencie el conocimiento de las conductas sujetas a sanción.","Trabajadores que recibieron el protocolo / total de trabajadores","PERSONAS"),
            D("PS",11,"Realizar talleres de sensibilización relacionadas a la prevención de discriminación, acoso laboral y toda forma de violencia contra la mujer en los espacios de trabajo, además de derechos laborales, lenguaje positivo e inclusión social.","Talleres realizados / talleres planificados","ACTIVIDADES"),
            D("PS",12,"Realizar campañas comunicacionales permanentes en temas relacionados a la prevención de discriminación, acoso laboral y toda forma de violencia contra la mujer.","Campañas realizadas / campañas planificadas","ACTIVIDADES")
        };
        /// <summary>
        /// Mutable holder; Calcular builds a fresh Def when a requirement version overrides the
        /// wording, so the shared Defs entries are never modified.
        /// </summary>
        public class Def
        {
            public string Codigo, Form, Actividad, Formula, Modo;
            public int N;
        }
        /// <summary>
        /// Returns null when no definition has that code.
        /// </summary>
        public static Def DefDe(string codigo) { return Defs.FirstOrDefault(d => d.Codigo == codigo); }
        public static IEnumerable<Def> DelForm(string f) { return Defs.Where(d => d.Form == f); }
        public static IEnumerable<string> OpcionesVinculo()
        {
            // Offers every non-ESPECIAL definition plus six special codes listed by hand, and
            // leaves out the newer surveillance format entirely. Each option reads "CODE · text",
            // with the text cut to 70 characters; CodigoDe recovers the code from it.
            return Defs.Where(d => d.Modo != ESP || d.Codigo == "AD-3" || d.Codigo == "PS-3" ||
                                   d.Codigo == "VS-12" || d.Codigo == "AD-11" || d.Codigo == "AD-12" || d.Codigo == "AD-14")
                       .Where(d => d.Form != "VSN")
                       .Select(d => d.Codigo + " · " + Corto(d.Actividad, 70));
        }
        /// <summary>
        /// When the text is too long it keeps n-1 characters, trims trailing spaces and appends an
        /// ellipsis, so the result never exceeds n characters; an 80-character text with n = 70
        /// becomes 69 characters plus "…".
        /// </summary>
        public static string Corto(string s, int n) { return s.Length <= n ? s : s.Substring(0, n - 1).TrimEnd() + "…"; }
        public static string CodigoDe(string opcion)
        {
            // Takes everything before the first space, so "AD-4 · Campañas" gives "AD-4"; text
            // with no space comes back whole and null gives an empty string. Trimming first keeps
            // the space index above zero.
            string t = (opcion ?? "").Trim(); int i = t.IndexOf(' '); return i > 0 ? t.Substring(0, i) : t;
        }

        // ---------------------------------------------------------------- HISTORICOS
        public const string HISTORICOS = "IndicadoresHistoricos";
        /// <summary>
        /// Source labels stored in the FUENTE column and copied to Res.Fuente; the PDF and CSV
        /// translate them into readable text.
        /// </summary>
        public const string HISTORICO = "HISTÓRICO REPORTADO", MANUAL = "MANUAL", CALNEVEX = "CALNEVEX", SIN_DATOS = "SIN DATOS", PARAMETRO = "PARÁMETRO";

        /// <summary>
        /// Fetched from Db on each access rather than cached in a field.
        /// </summary>
        public static Tabla TH { get { return Db.T(HISTORICOS); } }

        private static string EmpClave(string empresa) { return Txt.ClaveEmpresa(empresa).Replace(" ", "_"); }
        /// <summary>
        /// The key is "MDT|company key|year|code", for example "MDT|EMPRESA_X|2024|VS-6". Besides
        /// indicator codes it also stores the parameters "TRABAJADORES" and "DIAS_LABORALES" under
        /// the same scheme.
        /// </summary>
        private static string ClaveHist(string empresa, int anio, string codigo) { return "MDT|" + EmpClave(empresa) + "|" + anio + "|" + codigo; }

        public static Registro Hist(string empresa, int anio, string codigo)
        {
            // Direct key lookup first; if the company name was written differently when the record
            // was saved, the key differs, so the fallback scans every row for the same year and
            // code with a company that Txt.MismaEmpresa considers equal. Returns null when neither
            // matches.
            Registro r; if (TH.Filas.TryGetValue(ClaveHist(empresa, anio, codigo), out r)) return r;
            return TH.Filas.Values.FirstOrDefault(x => (int)x.Num("AÑO") == anio && x["CODIGO"] == codigo && Txt.MismaEmpresa(x["EMPRESA"], empresa));
        }

        public static void GuardarHist(string empresa, int anio, string codigo, double num, double den, string fuente, string documento, string obs)
        {
            // Upsert: an existing record is copied and re-saved, otherwise a new one is created
            // under the standard key. A record found through the fallback keeps its old key, so
            // repeated saves keep updating that same row.
            Registro r = Hist(empresa, anio, codigo); var n = r != null ? r.Copia() : TH.Nuevo(ClaveHist(empresa, anio, codigo));
            n.Set("EMPRESA", empresa); n.Set("AÑO", (double)anio); n.Set("CODIGO", codigo);
            n.Set("NUMERADOR", num); n.Set("DENOMINADOR", den);
            // The percentage is stored rounded to two decimals, for example 7 / 9 gives 77.78; a
            // zero or negative denominator stores 0 instead of dividing.
            n.Set("PORCENTAJE", den > 0 ? Math.Round(100.0 * num / den, 2) : 0);
            n.Set("FUENTE", fuente); n.Set("DOCUMENTO", documento ?? ""); n.Set("OBSERVACIONES", obs ?? "");
            // Records the session user's initials, or Db.Usuario when there is no session user,
            // plus the current time.
            n.Set("USUARIO", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario); n.Set("FECHA", DateTime.Now);
            Db.Guardar(n, false);
        }

        public static void QuitarHist(string empresa, int anio, string codigo)
        {
            // Passes true on the same save call to drop the record; when no record exists for the
            // key nothing is done.
            var r = Hist(empresa, anio, codigo); if (r != null) Db.Guardar(r, true);
        }

        // Valores oficiales ya reportados al MDT: {año, formulario, documento, {numerador, denominador, ...}}
        private static readonly object[][] Reportados = new object[0][];

        // Se ejecuta una sola vez: deja registrado el valor oficial como fuente de la primera empresa del catálogo
        public static int SembrarHistoricos()
        {
            // Any non-empty value of this config flag means seeding already ran; the flag is
            // written only after the batch save below, so an interrupted run is retried next time.
            if (Db.LeerConfig("MDT_HISTORICOS_SEMBRADOS") != "") return 0;
            if (Reportados.Length == 0) return 0;
            // Seeds everything under the first catalogue company, or under an empty name when the
            // catalogue is empty.
            string empresa = Cat.Empresas.Select(e => Cat.G(e, 0)).FirstOrDefault() ?? "";
            var nuevos = new List<Registro>();
            foreach (object[] bloque in Reportados)
            {
                int anio = (int)bloque[0];
                string form = (string)bloque[1];
                // Element 3 holds numerator/denominator pairs in form order: {5,10,3,4} becomes
                // form-1 = 5/10 and form-2 = 3/4. An odd trailing value is ignored because the
                // loop runs pairs.Length / 2 times.
                double[] pares = (double[])bloque[3];
                for (int i = 0; i < pares.Length / 2; i++)
                {
                    string codigo = form + "-" + (i + 1);
                    // Records that already exist for that company, year and code are skipped, so a
                    // value a user has already typed is never overwritten by seeding.
                    if (Hist(empresa, anio, codigo) != null) continue;
                    var n = TH.Nuevo(ClaveHist(empresa, anio, codigo));
                    n.Set("EMPRESA", empresa); n.Set("AÑO", (double)anio); n.Set("CODIGO", codigo);
                    n.Set("NUMERADOR", pares[2 * i]); n.Set("DENOMINADOR", pares[2 * i + 1]);
                    n.Set("PORCENTAJE", pares[2 * i + 1] > 0 ? Math.Round(100.0 * pares[2 * i] / pares[2 * i + 1], 2) : 0.0);
                    n.Set("FUENTE", HISTORICO); n.Set("DOCUMENTO", (string)bloque[2]);
                    n.Set("OBSERVACIONES", "Valor oficial reportado al MDT (constancia del portal)");
                    n.Set("USUARIO", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
                    n.Set("FECHA", DateTime.Now);
                    nuevos.Add(n);
                }
            }
            // Saves all new rows in one batch, then sets the flag; the return value is how many
            // rows were added, zero when everything already existed.
            Db.GuardarVarios(TH, nuevos);
            Db.GuardarConfig("MDT_HISTORICOS_SEMBRADOS", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            return nuevos.Count;
        }

        // ---------------------------------------------------------------- PARAMETROS
        private static double ConfigNum(string clave, double defecto)
        {
            // Accepts a decimal comma or dot by mapping commas to dots and parsing invariantly, so
            // "237,5" reads as 237.5. Empty, unparsable, zero or negative values, and any
            // exception while reading, all return the default.
            try { double v; string s = Db.LeerConfig(clave); return double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 ? v : defecto; }
            catch { return defecto; }
        }

        // Días laborales del año de la empresa: el valor fijado para el año y la empresa manda;
        // si no hay, parámetro de Configuración del sistema (MDT_DIAS_LABORALES); si no, 220.
        public static double DiasLaborales(int anio, string empresa)
        {
            // A per-company, per-year value stored as a history record with code DIAS_LABORALES
            // wins over the global setting, but only when its NUMERADOR is positive.
            var h = Hist(empresa, anio, "DIAS_LABORALES");
            if (h != null && h.Num("NUMERADOR") > 0) return h.Num("NUMERADOR");
            return ConfigNum("MDT_DIAS_LABORALES", 220);
        }

        /// <summary>
        /// The cast truncates, so a configured 30.9 becomes 30 days.
        /// </summary>
        public static int UmbralReintegro() { return (int)ConfigNum("MDT_REINTEGRO_DIAS", 30); }
        public static int FormatoNuevoDesde() { return (int)ConfigNum("MDT_FORMATO_VS_DESDE", 2025); }
        /// <summary>
        /// Years at or after the configured threshold use the newer eight-indicator format; earlier
        /// years use the twelve-indicator one.
        /// </summary>
        public static string FormVigilancia(int anio) { return anio >= FormatoNuevoDesde() ? "VSN" : "VS"; }
        /// <summary>
        /// Only the exact value "CAMPAÑAS" switches VS-12 to counting campaigns; anything else,
        /// including a failed config read, counts doses.
        /// </summary>
        public static bool VacunasPorCampana() { try { return Db.LeerConfig("MDT_VS12_MODO") == "CAMPAÑAS"; } catch { return false; } }

        // =================================================================== NOMINA

        private static bool EsDe(Registro n, string empresa) { return empresa == "TODAS" || Txt.MismaEmpresa(n["NOMBRE_EMPRESA"], empresa); }

        // Plantilla de la gestión: trabajadores cuya relación laboral estuvo vigente en algún momento del año
        // (ingresaron antes o durante el año y no salieron antes del 1 de enero).
        public static List<Registro> Plantilla(int anio, string empresa)
        {
            // The gestion year runs from January 1 to December 31 inclusive.
            DateTime d = new DateTime(anio, 1, 1), h = new DateTime(anio, 12, 31);
            return Db.T("Nomina").Filas.Values.Where(n =>
            {
                // Rows without an identity number are dropped, because every later count joins on
                // that number.
                if (!EsDe(n, empresa) || Txt.Cedula(n["CEDULA"]) == "") return false;
                DateTime ing = n.Fecha("FECHA_INGRESO"), sal = n.Fecha("FECHA_SALIDA");
                // A worker who joined after December 31 is out; a missing entry date does not
                // exclude anyone.
                if (Seg.HayFecha(ing) && ing.Date > h) return false;
                // With an exit date, the worker counts when they left on or after January 1, so
                // someone who left mid-year is still part of that year's headcount.
                if (Seg.HayFecha(sal)) return sal.Date >= d;
                // Without an exit date, the ESTADO column decides: only a normalised "INACTIVO"
                // excludes the worker.
                return Txt.Norm(n["ESTADO"]) != "INACTIVO";
            }).ToList();
        }

        public static int TotalTrabajadores(int anio, string empresa)
        {
            var h = Hist(empresa, anio, "TRABAJADORES");
            // A positive hand-fixed worker count overrides the payroll count; Contexto applies the
            // same rule so the report header and the denominators agree.
            if (h != null && h.Num("NUMERADOR") > 0) return (int)h.Num("NUMERADOR");
            return Plantilla(anio, empresa).Count;
        }

        // =================================================================== CONTEXTO

        // Tipo de la ficha ocupacional según la casilla marcada (ingreso, periódico, retiro o reintegro)
        private static string TipoFicha(Registro f)
        {
            // Checks the four tick boxes in this fixed order and returns the first one marked with
            // "X" as upper case ("INGRESO", "PERIODICO", ...), or an empty string when none is
            // ticked. These values must match the tipo strings passed to Fichas.
            foreach (string t in new[] { "ingreso", "periodico", "retiro", "reintegro" })
                if (Txt.Norm(f["motivo_tipo_evaluacion_" + t]) == "X") return t.ToUpperInvariant();
            return "";
        }

        public static void Preparar()
        {
            // Synchronises the gestion-report data, the history table and every table the
            // calculators below read, then seeds the requirement versions; Contexto reads these
            // tables, so this must come first.
            InformesGestion.Preparar();
            Db.Sincronizar(HISTORICOS, "Inmunizaciones", "InmunizacionCampanas", "PatAsistencia",
                "Tamizajes", "TratamientoConsumo", "Casos", "RequisitosMdt",
                "EvalPsicosocial", "EncuestaParticipacion", "TamizajeImportaciones", "DiagConsumo");
            RequisitosMdt.Sembrar();
        }

        /// <summary>
        /// Per-call snapshot shared by all calculators for one year and company: the headcount, the
        /// payroll ID set used for joins, the year's records and plan activities, and flags telling
        /// whether any source data exists at all. Reposos starts null and is filled on first use.
        /// </summary>
        private class Ctx
        {
            public int Anio; public string Emp; public DateTime D, H;
            public List<Registro> Plant; public HashSet<string> Ceds; public int Trab; public bool TrabManual;
            public List<Registro> Fichas;
            public List<InformesGestion.Rep> Reposos;
            public List<Registro> Pat;
            public bool HayReposos, HaySst, HayConsultas;
        }

        private static Ctx Contexto(int anio, string empresa)
        {
            var c = new Ctx { Anio = anio, Emp = empresa, D = new DateTime(anio, 1, 1), H = new DateTime(anio, 12, 31) };
            c.Plant = Plantilla(anio, empresa);
            c.Ceds = new HashSet<string>(c.Plant.Select(n => Txt.Cedula(n["CEDULA"])));
            var hist = Hist(empresa, anio, "TRABAJADORES");
            // TrabManual drives both the denominator and the "(fijado a mano)" wording in TrabTxt.
            c.TrabManual = hist != null && hist.Num("NUMERADOR") > 0;
            c.Trab = c.TrabManual ? (int)hist.Num("NUMERADOR") : c.Plant.Count;
            // Occupational records are kept when their attention date falls in the year and
            // InformesGestion.DeEmpresa places the ID or institution in the selected company.
            c.Fichas = Db.T("Fichas").Filas.Values.Where(f => f.Fecha("motivo_fecha_atencion").Year == anio && InformesGestion.DeEmpresa(f["datos_cedula"], f["datos_institucion"], empresa)).ToList();
            c.Pat = Pat.Actividades.Where(a => (int)a.Num("AÑO") == anio && (empresa == "TODAS" || Txt.MismaEmpresa(a["EMPRESA"], empresa))).ToList();
            c.HayConsultas = Db.T("Historial").Filas.Values.Any(h => h.Fecha("FECHA").Year == anio);
            // Leave data counts as present when there are consultations or external certificates
            // in the year; when none exists, the absenteeism indicators report missing data
            // instead of a false zero.
            c.HayReposos = c.HayConsultas || Db.T("CertificadosExternos").Filas.Values.Any(x => x.Fecha("FECHA_INICIO").Year == anio);
            // The SST flag looks at events of any company in the year; the disease and accident
            // calculators filter by company afterwards.
            c.HaySst = Sst.TE.Filas.Values.Any(e => e.Fecha("Fecha del evento").Year == anio);
            return c;
        }

        // Reposos con detección de reposo laboral (días perdidos de trabajo)
        private static List<InformesGestion.Rep> Reposos(Ctx c)
        {
            // Lazy cache: the leave list is loaded once per Calcular run even though the re-entry
            // and absenteeism indicators all read it.
            if (c.Reposos == null) c.Reposos = InformesGestion.Reposos(c.D, c.H, c.Emp);
            return c.Reposos;
        }

        // ---------------------------------------------------------- EPISODIOS
        // Los reposos contiguos de una misma persona (el siguiente empieza a más tardar
        // el día después de terminar el anterior) se unen en un solo episodio.
        public class Episodio
        {
            /// <summary>
            /// One merged sick-leave stretch for one person: first day, last day and inclusive
            /// calendar-day length.
            /// </summary>
            public string Cedula; public DateTime Ini, Fin; public double Dias;
        }

        public static List<Episodio> Episodios(IEnumerable<InformesGestion.Rep> l)
        {
            var r = new List<Episodio>();
            // Leaves without a start date are dropped; the rest are grouped by normalised ID so
            // differently formatted numbers for the same person merge.
            foreach (var g in l.Where(x => Seg.HayFecha(x.Ini)).GroupBy(x => Txt.Cedula(x.Cedula)))
            {
                Episodio cur = null;
                foreach (var x in g.OrderBy(z => z.Ini))
                {
                    // When the end date is missing or earlier than the start, the end is estimated
                    // from DiasTotal: 2.5 days starting on day 1 gives ceil(2.5) - 1 = 2, so the
                    // leave ends on day 3.
                    DateTime fin = Seg.HayFecha(x.Fin) && x.Fin >= x.Ini ? x.Fin : x.Ini.AddDays(Math.Max(0, Math.Ceiling(x.DiasTotal) - 1));
                    // Encadena si el siguiente arranca el mismo día o el siguiente día calendario
                    if (cur != null && x.Ini.Date <= cur.Fin.Date.AddDays(1))
                    {
                        // An overlapping leave that ends earlier never shortens the episode; the
                        // end only moves forward. For example, day 1–10 followed by day 11–20
                        // becomes one 20-day episode.
                        if (fin > cur.Fin) cur.Fin = fin;
                        cur.Dias = (cur.Fin.Date - cur.Ini.Date).Days + 1;
                    }
                    else { cur = new Episodio { Cedula = g.Key, Ini = x.Ini, Fin = fin, Dias = (fin.Date - x.Ini.Date).Days + 1 }; r.Add(cur); }
                }
            }
            return r;
        }

        // =================================================================== CALCULO

        public class Res
        {
            public Def D;
            public double Num, Den, CalcNum, CalcDen;
            public bool Calculado;          // CALNEVEX pudo calcular el indicador
            /// <summary>
            /// The percentage is 0 when the denominator is zero, so callers print a dash instead of
            /// 0%.
            /// </summary>
            public double Pct { get { return Den > 0 ? 100.0 * Num / Den : 0; } }
            public string Fuente = SIN_DATOS, Detalle = "", Nota = "";
            public List<string> Faltan = new List<string>();
        }

        /// <summary>
        /// Shows "full name (ID)" from payroll, or just the ID when the person is not found there.
        /// </summary>
        private static string Nom(string ced) { var n = Srv.FilaNomina(ced); return n == null ? ced : n["NOMBRE COMPLETO"] + " (" + ced + ")"; }

        // El formulario anual de vigilancia (VS o VSN) se elige por el año de la gestión si no se indica;
        // adicciones (AD) y psicosocial (PS) se calculan siempre.
        public static List<Res> Calcular(int anio, string empresa, string formVig = null, bool preparar = true)
        {
            // Picks the surveillance format from the year unless one is given, and always adds the
            // AD and PS forms.
            return Calcular(anio, empresa, new[] { (formVig ?? FormVigilancia(anio)), "AD", "PS" }, preparar);
        }

        // forms: qué formularios calcular (VS, VSN, AD, PS). preparar: false evita volver a sincronizar las tablas.
        public static List<Res> Calcular(int anio, string empresa, string[] forms, bool preparar)
        {
            // Pass preparar = false when the caller has already synchronised tables, so a batch of
            // calls does not repeat the sync.
            if (preparar) IndicadoresMdt.Preparar();
            var c = Contexto(anio, empresa);
            var l = new List<Res>();
            foreach (var def0 in Defs.Where(d => forms.Contains(d.Form)))
            {
                var def = def0;
                // Si hay una versión vigente del requisito para el año, manda su redacción
                var vig = RequisitosMdt.Vigente(def0.Codigo, anio);
                if (vig != null)
                    def = new Def { Codigo = def0.Codigo, Form = def0.Form, N = def0.N,
                        Actividad = vig["TEXTO"], Formula = vig["INDICADOR"] != "" ? vig["INDICADOR"] : def0.Formula,
                        Modo = RequisitosMdt.Modo(def0.Codigo, anio) ?? def0.Modo };
                var r = new Res { D = def };
                // A calculator that throws does not stop the others; the error text becomes the
                // first missing item and the result stays uncalculated.
                try { CalcularUno(c, r); }
                catch (Exception ex) { r.Calculado = false; r.Faltan.Add("No se pudo calcular: " + ex.Message); }
                // The calculated figures are kept before a stored value can overwrite them, so the
                // report can show both the reported value and what CALNEVEX computes.
                r.CalcNum = r.Num; r.CalcDen = r.Den; if (r.Calculado) r.Fuente = CALNEVEX;
                // A stored value for the code wins over the calculation. Its source stays
                // HISTORICO only when stored that way; any other stored source is shown as MANUAL,
                // and the document and notes join into Nota.
                var hist = Hist(empresa, anio, def.Codigo);
                if (hist != null)
                {
                    r.Num = hist.Num("NUMERADOR"); r.Den = hist.Num("DENOMINADOR");
                    r.Fuente = hist["FUENTE"] == HISTORICO ? HISTORICO : MANUAL;
                    r.Nota = (hist["DOCUMENTO"] + " " + hist["OBSERVACIONES"]).Trim();
                }
                else if (!r.Calculado) { r.Num = 0; r.Den = 0; }
                l.Add(r);
            }
            return l;
        }

        /// <summary>
        /// The only place Calculado becomes true; calculators that return before calling it leave
        /// the indicator without data.
        /// </summary>
        private static void Fijar(Res r, double num, double den, string detalle) { r.Num = num; r.Den = den; r.Calculado = true; r.Detalle = detalle; }
        /// <summary>
        /// Denominator wording for the detail text, telling the user whether the headcount came
        /// from payroll or was fixed by hand.
        /// </summary>
        private static string TrabTxt(Ctx c) { return c.Trab + " trabajadores" + (c.TrabManual ? " (fijado a mano)" : " (nómina: activos al cierre + salidas del año)"); }

        private static void CalcularUno(Ctx c, Res r)
        {
            // VS-3 pairs with VSN-4 and VS-4 with VSN-3 because the two formats number exit and
            // re-entry checks in opposite order. VS-11 has no case and reaches the default branch
            // through its ACTIVIDADES mode.
            switch (r.D.Codigo)
            {
                case "VS-1": case "VSN-1": Fichas(c, r, "INGRESO"); break;
                case "VS-2": case "VSN-2": Fichas(c, r, "PERIODICO"); break;
                case "VS-3": case "VSN-4": Fichas(c, r, "RETIRO"); break;
                case "VS-4": case "VSN-3": Fichas(c, r, "REINTEGRO"); break;
                case "VS-5": Prioritarios(c, r); break;
                case "VS-6": case "VS-7": case "VS-8": Ausentismo(c, r); break;
                case "VS-9": case "VS-10": case "VSN-6": case "VSN-8": Enfermedades(c, r); break;
                case "VSN-5": AtencionesComunes(c, r); break;
                case "VSN-7": Accidentes(c, r); break;
                case "VS-12": Vacunas(c, r); break;
                case "AD-3": Tamizaje(c, r, "CONSUMO"); break;
                case "PS-3": Tamizaje(c, r, "PSICOSOCIAL"); break;
                case "AD-11": Derivacion(c, r); break;
                case "AD-12": Monitoreo(c, r); break;
                case "AD-14": Reinsercion(c, r); break;
                default:
                    // No entry in Defs uses mode "SINO", so that branch is reached only when a
                    // requirement version supplies it; any other mode is counted as plan
                    // activities.
                    if (r.D.Modo == PER) Personas(c, r);
                    else if (r.D.Modo == "SINO") SiNo(c, r);
                    else Actividades(c, r);
                    break;
            }
        }

        // Indicador de sí/no: se cumple si alguna actividad vinculada del plan anual (no cancelada) está completada.
        private static void SiNo(Ctx c, Res r)
        {
            // "hechas" here means every linked activity that is not cancelled, done or not; only
            // the completed ones decide the yes/no answer.
            var hechas = Vinculadas(c, r.D.Codigo).Where(a => Pat.EstadoVisible(a) != "CANCELADO").ToList();
            if (hechas.Count == 0) { r.Faltan.Add("Ninguna actividad del plan anual " + c.Anio + " está vinculada a " + r.D.Codigo + "."); return; }
            bool si = hechas.Any(a => Pat.EstadoVisible(a) == "COMPLETADO");
            // Reports 1 / 1 when at least one linked activity is completed, otherwise 0 / 1, and
            // lists each activity with its state.
            Fijar(r, si ? 1 : 0, 1, (si ? "Cumplido" : "No cumplido todavía") + " (" + string.Join(", ", hechas.Select(a => a["ID_TAREA"] + " " + Pat.EstadoVisible(a).ToLowerInvariant())) + ")");
        }

        private static string NombreTipo(string tipo)
        {
            // Spanish display label for each record type; only PERIODICO differs from the
            // lowercase code (it gets its accent and feminine form).
            switch (tipo)
            {
                case "INGRESO": return "ingreso";
                case "PERIODICO": return "periódica";
                case "RETIRO": return "retiro";
                case "REINTEGRO": return "reintegro";
            }
            return tipo.ToLowerInvariant();
        }

        // Indicadores 1-4: fichas por tipo en el año y los ingresos/retiros/reintegros de la nómina
        private static void Fichas(Ctx c, Res r, string tipo)
        {
            // Without any occupational record in the year the indicator stays uncalculated, so the
            // stored or typed value is what gets reported.
            if (c.Fichas.Count == 0) { r.Faltan.Add("No hay fichas ocupacionales registradas en CALNEVEX en " + c.Anio + ": use el valor reportado o escríbalo a mano."); return; }
            // Set of IDs with at least one record of this type; repeat checks of the same person
            // collapse into one and empty IDs are dropped.
            var hechas = new HashSet<string>(c.Fichas.Where(f => TipoFicha(f) == tipo).Select(f => Txt.Cedula(f["datos_cedula"])).Where(x => x != ""));
            HashSet<string> den;
            string denTxt;
            if (tipo == "INGRESO")
            {
                // Entry denominator: workers in the year's headcount whose entry date falls in the
                // year.
                den = new HashSet<string>(c.Plant.Where(n => n.Fecha("FECHA_INGRESO").Year == c.Anio).Select(n => Txt.Cedula(n["CEDULA"])));
                denTxt = "trabajadores con fecha de ingreso en " + c.Anio + " (nómina)";
            }
            else if (tipo == "RETIRO")
            {
                // Exit denominator: workers whose exit date falls in the year; Plantilla already
                // keeps them because they left on or after January 1.
                den = new HashSet<string>(c.Plant.Where(n => n.Fecha("FECHA_SALIDA").Year == c.Anio).Select(n => Txt.Cedula(n["CEDULA"])));
                denTxt = "trabajadores con fecha de salida en " + c.Anio + " (nómina)";
            }
            else if (tipo == "PERIODICO")
            {
                bool seis = r.D.Form == "VSN";
                // December 31 minus six months is June 30, so the newer format only counts workers
                // who joined on or before that day; workers with no entry date stay in.
                DateTime corte = new DateTime(c.Anio, 12, 31).AddMonths(-6);
                den = new HashSet<string>(c.Plant.Where(n => !seis || !Seg.HayFecha(n.Fecha("FECHA_INGRESO")) || n.Fecha("FECHA_INGRESO").Date <= corte).Select(n => Txt.Cedula(n["CEDULA"])));
                denTxt = seis ? "trabajadores con al menos 6 meses en la empresa al 31/12" : "total de trabajadores del año";
                // Older format with a hand-fixed headcount: the numerator still counts only
                // periodic checks of payroll workers, but the denominator becomes the fixed count,
                // for example 40 checks against 55 workers gives 40 / 55.
                if (!seis && c.TrabManual) { Fijar(r, hechas.Count(x => den.Contains(x)), c.Trab, "Periódicos de trabajadores de la nómina / " + TrabTxt(c)); r.Faltan.AddRange(den.Where(x => !hechas.Contains(x)).Take(300).Select(x => "Sin ficha periódica en " + c.Anio + ": " + Nom(x))); return; }
            }
            else
            {
                int umbral = UmbralReintegro();
                // Re-entry denominator: merged leave episodes, unpaid leave excluded, lasting at
                // least the threshold (30 days by default) and ending within the year.
                var largos = Episodios(Reposos(c).Where(x => TiposPermiso.De(x.Tipo).Grupo != "SIN SUELDO")).Where(e => e.Dias >= umbral && e.Fin.Year == c.Anio).ToList();
                den = new HashSet<string>(largos.Select(e => e.Cedula));
                denTxt = "trabajadores con un reposo de " + umbral + " días o más que terminó en " + c.Anio + " (consulta, IESS, certificados y nómina)";
                // Si hay más fichas de reintegro que reposos largos detectados, el denominador toma las fichas.
                Fijar(r, hechas.Count, Math.Max(den.Count, hechas.Count), "Fichas de reintegro: " + hechas.Count + " · " + denTxt + ": " + den.Count + (hechas.Count > den.Count ? " (hay más fichas que reposos largos: el denominador toma las fichas)" : ""));
                // Lists at most 300 long episodes whose person has no re-entry record.
                r.Faltan.AddRange(largos.Where(e => !hechas.Contains(e.Cedula)).Take(300).Select(e => "Reposo de " + e.Dias.ToString("0") + " días hasta el " + Seg.F(e.Fin) + " sin ficha de reintegro: " + Nom(e.Cedula)));
                return;
            }
            // Only records of people in the denominator count in the numerator; the rest are
            // reported as "fuera". For example, 12 entry records with 10 of those people among the
            // year's entries gives 10 / n with 2 outside.
            int ok = hechas.Count(x => den.Contains(x)), fuera = hechas.Count - ok;
            Fijar(r, ok, den.Count, (tipo == "PERIODICO" ? "Fichas periódicas" : "Fichas de " + NombreTipo(tipo)) + " en " + c.Anio + ": " + hechas.Count + (fuera > 0 ? " (" + fuera + " de personas que no cuentan en el denominador: aspirantes, otra empresa o fuera de la nómina)" : "") + " · denominador: " + denTxt);
            // Lists, at most 300, people in the denominator lacking a record of this type.
            r.Faltan.AddRange(den.Where(x => !hechas.Contains(x)).Take(300).Select(x => "Sin ficha " + (tipo == "PERIODICO" ? "periódica" : "de " + NombreTipo(tipo)) + " en " + c.Anio + ": " + Nom(x)));
            // An empty entry or exit denominator usually means the imported payroll lacks those
            // dates, so a hint is added; the periodic case is excluded because its denominator is
            // the whole headcount.
            if (den.Count == 0 && tipo != "PERIODICO") r.Faltan.Add("La nómina no tiene " + (tipo == "INGRESO" ? "fechas de ingreso" : "fechas de salida") + " en " + c.Anio + ": revise la nómina importada.");
        }

        // Indicador 5: trabajadores identificados con condiciones prioritarias y en vulnerabilidad
        private static void Prioritarios(Ctx c, Res r)
        {
            // Confirmed registrations only (not suggested or cancelled) of the company whose
            // validity overlaps the year; open start or end dates count as unbounded. A closed
            // registration needs an end date to count.
            var reg = Db.T("GrupoPrioritario").Filas.Values.Where(g => g["ESTADO"] != "SUGERIDO" && g["ESTADO"] != "ANULADO" && InformesGestion.DeEmpresa(g["CEDULA"], g["EMPRESA"], c.Emp) &&
                (!Seg.HayFecha(g.Fecha("FECHA_INICIO")) || g.Fecha("FECHA_INICIO").Date <= c.H) &&
                (!Seg.HayFecha(g.Fecha("FECHA_FIN")) || g.Fecha("FECHA_FIN").Date >= c.D) &&
                (g["ESTADO"] != "CERRADO" || Seg.HayFecha(g.Fecha("FECHA_FIN")))).ToList();
            // The numerator counts distinct people, so someone registered under two conditions
            // counts once here while appearing under both conditions in the detail.
            var cedulas = new HashSet<string>(reg.Select(g => Txt.Cedula(g["CEDULA"])));
            Fijar(r, cedulas.Count, c.Trab, "Registrados en «Grupo de atención prioritaria» con vigencia en " + c.Anio + ": " + cedulas.Count + " · " + string.Join(", ", reg.GroupBy(g => g["CONDICION"]).Select(g => g.Key.ToLowerInvariant() + " " + g.Select(x => x["CEDULA"]).Distinct().Count())) + " / " + TrabTxt(c));
            try
            {
                // Pending suggestions appear as items to confirm; any failure while listing them
                // is swallowed so the already computed result is kept.
                var ss = Prioritario.Lista(false).Where(f => f.Estado == "SUGERIDO" && (c.Emp == "TODAS" || Txt.MismaEmpresa(f.Empresa, c.Emp))).ToList();
                r.Faltan.AddRange(ss.Take(200).Select(f => "Sugerido por confirmar (" + f.Condicion.ToLowerInvariant() + ", " + f.Detalle + "): " + f.Nombre + " (" + f.Cedula + ")"));
            }
            catch { }
        }

        // Indicadores 6-8: días de reposo del año clasificados en enfermedad común, enfermedad laboral
        // (profesional) o accidente de trabajo.
        private static string Clase(InformesGestion.Rep x)
        {
            // Evento SST enlazado: eso manda. Si el evento es una enfermedad profesional cuenta como
            // laboral; cualquier otro evento, como accidente.
            Registro ev;
            // A linked SST event decides the class: an occupational-disease event means LABORAL,
            // any other event type means ACCIDENTE, including an event key that is not found.
            if (x.Evento != "")
                return Sst.TE.Filas.TryGetValue(x.Evento, out ev) && ev["Tipo de Evento"] == "Enfermedad Profesional" ? "LABORAL" : "ACCIDENTE";
            TiposPermiso.Tipo t = TiposPermiso.De(x.Tipo);
            // Without an event, a work-related leave type or the Lab flag counts as LABORAL only
            // when the type name contains "PROFESIONAL"; every other work-related leave is treated
            // as an accident.
            if (t.Grupo == "LABORAL" || x.Lab) return Txt.Norm(x.Tipo).Contains("PROFESIONAL") ? "LABORAL" : "ACCIDENTE";
            if (t.Grupo == "COMÚN") return "COMUN";
            return ""; // permisos autorizados y sin sueldo no son ausentismo por enfermedad
        }

        private static void Ausentismo(Ctx c, Res r)
        {
            // VS-6 = común, VS-7 = laboral (enfermedad profesional), VS-8 = accidente de trabajo / in itinere
            string clase = r.D.N == 6 ? "COMUN" : (r.D.N == 7 ? "LABORAL" : "ACCIDENTE");
            if (!c.HayReposos)
            {
                r.Faltan.Add("CALNEVEX no tiene consultas, certificados ni permisos de nómina de " + c.Anio + ": use el valor reportado, escríbalo a mano o importe los permisos de nómina de ese año.");
                return;
            }
            var l = Reposos(c);
            double dias = DiasLaborales(c.Anio, c.Emp);
            var pert = l.Where(x => Clase(x) == clase).ToList();
            double tot = Math.Round(pert.Sum(x => x.Dias), 2);
            // The denominator is working days times workers: 220 days × 50 workers = 11000, so 132
            // lost days gives 1.2%. Days are summed per origin for the detail and rounded to two
            // decimals.
            Fijar(r, tot, dias * c.Trab, pert.Count + " reposo(s), " + tot.ToString("0.##") + " días" + (pert.Count > 0 ? " (" + string.Join(", ", pert.GroupBy(x => x.Origen).Select(g => g.Key.ToLowerInvariant() + " " + g.Sum(x => x.Dias).ToString("0.##"))) + ")" : "") + " / " + dias.ToString("0") + " días laborales x " + TrabTxt(c));
            if (r.D.N == 6)
            {
                // For common illness the leave that belongs to no class (maternity, paternity,
                // unpaid) is reported as excluded, with its count and days.
                var otros = l.Where(x => Clase(x) == "").ToList();
                if (otros.Count > 0) r.Detalle += " · No se cuentan " + otros.Count + " permiso(s) de maternidad, paternidad o sin sueldo (" + otros.Sum(x => x.Dias).ToString("0.##") + " días).";
            }
            // For occupational illness and accidents, lists up to 100 work-related leaves of that
            // class lacking an SST event, since linking the event fixes their classification.
            if (r.D.N != 6) r.Faltan.AddRange(l.Where(x => x.Laboral && Clase(x) == clase && x.Evento == "").Take(100).Select(x => "Reposo laboral sin evento SST enlazado (" + x.Tipo + ", " + Seg.F(x.Ini) + "): " + x.Nombre));
        }

        // VS-9 / VSN-8: enfermedades profesionales con fecha en el año (módulo SST)
        // VS-10:        casos presentes en el año (nuevos + abiertos de años anteriores)
        // VSN-6:        enfermedades profesionales del año + sus seguimientos en el año
        private static void Enfermedades(Ctx c, Res r)
        {
            if (!c.HaySst) { r.Faltan.Add("El módulo SST no tiene eventos registrados en " + c.Anio + ": use el valor reportado o escríbalo a mano."); return; }
            // All occupational-disease events of the company, from every year; the prevalence and
            // follow-up rules need events from earlier years too.
            var enf = Sst.TE.Filas.Values.Where(e => e["Tipo de Evento"] == "Enfermedad Profesional" && (c.Emp == "TODAS" || Txt.MismaEmpresa(e["Empresa"], c.Emp))).ToList();
            var lista = enf.Where(e => e.Fecha("Fecha del evento").Year == c.Anio).ToList();
            if (r.D.Codigo == "VS-10")
            {
                // Prevalencia = eventos del año + eventos de años anteriores que sigan abiertos
                var prev = enf.Where(e => { DateTime f = e.Fecha("Fecha del evento"); return f.Date <= c.H && (e.Fecha("Fecha del evento").Year == c.Anio || !Sst.Cerrado(e)); }).ToList();
                Fijar(r, prev.Count, c.Trab, "Casos de enfermedad profesional presentes en " + c.Anio + " (nuevos + abiertos de años anteriores, módulo SST): " + prev.Count + " / " + TrabTxt(c));
            }
            else if (r.D.Codigo == "VSN-6")
            {
                // Follow-ups dated in the year are added for any of the company's occupational
                // diseases, whatever the disease's own year.
                int sg = Sst.TS.Filas.Values.Count(s => enf.Any(e => e.Clave == s["ID_Evento"]) && s.Fecha("Fecha Seguimiento").Year == c.Anio);
                Fijar(r, lista.Count + sg, c.Trab, "Enfermedades profesionales registradas en " + c.Anio + ": " + lista.Count + " + seguimientos en el año: " + sg + " / " + TrabTxt(c));
            }
            else Fijar(r, lista.Count, c.Trab, "Enfermedades profesionales con fecha en " + c.Anio + " (módulo SST): " + lista.Count + " / " + TrabTxt(c) + (r.D.Codigo == "VSN-8" ? " · cuente solo las calificadas por el IESS (corrija con valor manual si alguna no fue calificada)." : ""));
            // The note depends on the company's diseases across all years, not just the current
            // year.
            if (enf.Count == 0) r.Nota = "Sin enfermedades profesionales registradas en CALNEVEX.";
        }

        // VSN-5 (desde 2025): consultas por enfermedad común = enfermedad común + morbilidad
        private static bool EsAtencionComun(Registro h)
        {
            // Classification is keyword-based on the normalised attendance type; an empty type or
            // one for which Srv.EsFemo is true never counts.
            string t = Txt.Norm(h["TIPO DE ATENCIÓN"]);
            if (t == "" || Srv.EsFemo(h["TIPO DE ATENCIÓN"])) return false;
            // Exclusions run before inclusions, so "CONTROL ACCIDENTE" is rejected even though it
            // contains "CONTROL"; "CONSULTA GENERAL" passes.
            if (t.Contains("ACCIDENT") || t.Contains("INCIDENT") || t.Contains("LABORAL") || t.Contains("PROFESIONAL")) return false;
            // A consultation linked to an SST event is treated as an accident and is not common
            // illness.
            if (ReposoEvento.EventoDe(h.Clave) != "") return false; // enlazada a un evento SST = accidente
            return t.Contains("ENF") || t.Contains("MORBIL") || t.Contains("PRIMARIA") || t.Contains("GENERAL") || t.Contains("CONSULTA") || t.Contains("CONTROL") || t.Contains("EMERGENCIA");
        }

        private static void AtencionesComunes(Ctx c, Res r)
        {
            if (!c.HayConsultas) { r.Faltan.Add("CALNEVEX no tiene consultas registradas en " + c.Anio + " (tiene registros propios desde el 20/10/2026): use el valor reportado o escríbalo a mano."); return; }
            // Consultations count when their status is ATENDIDO or empty.
            var cons = InformesGestion.Atenciones(c.D, c.H, c.Emp).Where(h => Txt.Norm(h["STATUS"]) == "ATENDIDO" || h["STATUS"] == "").ToList();
            var comunes = cons.Where(EsAtencionComun).ToList();
            // The detail shows the five most frequent attendance types with their counts.
            Fijar(r, comunes.Count, c.Trab, "Consultas atendidas por enfermedad común en " + c.Anio + ": " + comunes.Count + (comunes.Count > 0 ? " (" + string.Join(", ", comunes.GroupBy(h => Txt.Norm(h["TIPO DE ATENCIÓN"])).OrderByDescending(g => g.Count()).Take(5).Select(g => g.Key.ToLowerInvariant() + " " + g.Count())) + ")" : "") + " / " + TrabTxt(c));
            if (c.Anio == 2026) r.Faltan.Add("CALNEVEX tiene consultas propias desde el 20/10/2026: las de antes de esa fecha (Excel CALNEVEX V3 u otro registro) súmelas con valor manual si no se importaron.");
        }

        // VSN-7 (desde 2025): accidentes de trabajo (incluye in itinere)
        private static void Accidentes(Ctx c, Res r)
        {
            if (!c.HaySst) { r.Faltan.Add("El módulo SST no tiene eventos registrados en " + c.Anio + ": use el valor reportado o escríbalo a mano."); return; }
            var l = InformesGestion.Eventos(c.D, c.H, c.Emp);
            // Work accidents and commuting accidents are counted; incidents are counted separately
            // only for the detail text.
            int n = l.Count(e => e["Tipo de Evento"] == "Accidente de Trabajo" || e["Tipo de Evento"] == "Accidente In Itinere");
            int inc = l.Count(e => e["Tipo de Evento"] == "Incidente");
            Fijar(r, n, c.Trab, "Accidentes de trabajo (incluye in itinere) en " + c.Anio + ": " + n + " / " + TrabTxt(c) + " · Incidentes registrados: " + inc + " (no se suman, como en el reporte de 2025; súmelos con valor manual si el MDT los pide).");
        }

        // VS-12: dosis aplicadas / planificadas, o campañas realizadas / planificadas según la configuración
        private static void Vacunas(Ctx c, Res r)
        {
            Inmunizaciones.Resumen s = Inmunizaciones.Indicador(c.Anio, c.Emp);
            // Either campaigns done / planned or doses applied / planned, following the configured
            // mode; the summary's own missing items are passed through.
            if (VacunasPorCampana()) Fijar(r, s.CampanasRealizadas, s.Campanas, "Campañas de vacunación realizadas / planificadas · " + s.Detalle);
            else Fijar(r, s.Aplicadas, s.Planificadas, "Dosis aplicadas / dosis planificadas (meta de las campañas) · " + s.Detalle);
            r.Faltan.AddRange(s.Faltan);
            // With no campaigns and no doses the result is marked uncalculated after Fijar, so
            // Calcular clears the zeros and the row shows no data.
            if (s.Campanas == 0 && s.Aplicadas == 0) r.Calculado = false;
        }

        // AD-3 / PS-3: personas evaluadas en el año en la empresa (por trabajador y en resultados agregados).
        // Sin evaluaciones registradas se cuenta la asistencia de las actividades vinculadas.
        private static void Tamizaje(Ctx c, Res r, string tipo)
        {
            var ev = RegistrosMdt.Evaluados(tipo, c.Anio, c.Emp);
            // Without screenings for the year it falls back to counting attendance of linked plan
            // activities and puts the reason first in the missing list.
            if (ev.Total == 0) { Personas(c, r); r.Faltan.Insert(0, "No hay " + (tipo == "CONSUMO" ? "tamizajes de consumo" : "evaluaciones psicosociales") + " registrados en " + c.Anio + " (Indicadores MDT > " + RegistrosMdt.TituloTipo(tipo) + ")."); return; }
            Fijar(r, ev.Total, c.Trab, RegistrosMdt.TituloTipo(tipo) + ": " + ev.Individuales + " por trabajador + " + ev.Agregados + " en resultados agregados · riesgo alto " + ev.Alto + ", medio " + ev.Medio + ", bajo " + ev.Bajo + " / " + TrabTxt(c));
            // Participants are collected from individual (non-aggregated) screenings, from the
            // psicosocial table rows of this type and year and, for drug use, from diagnostic rows
            // that have an ID.
            var hechos = new HashSet<string>(RegistrosMdt.Tamizajes(tipo, c.Anio, c.Emp).Where(x => !Farmacia.Si(x["AGREGADO"])).Select(x => Txt.Cedula(x["CEDULA"])));
            foreach (var m in Psicosocial.TP.Filas.Values.Where(m => m["TIPO"] == tipo && (int)m.Num("AÑO") == c.Anio)) hechos.Add(Txt.Cedula(m["CEDULA"]));
            // Diagnóstico de consumo: pruebas hechas en la empresa con cédula
            if (tipo == "CONSUMO") foreach (var p in DiagnosticoConsumo.Filas(c.Anio, c.Emp).Where(d => d["CEDULA"] != "")) hechos.Add(Txt.Cedula(p["CEDULA"]));
            // The list of workers without participation is skipped only when aggregated results
            // exist and no individual can be identified, because aggregated results carry no IDs
            // to match.
            if (ev.Agregados == 0 || hechos.Count > 0)
                r.Faltan.AddRange(c.Ceds.Where(x => !hechos.Contains(x)).Take(300).Select(x => "Sin participación registrada en " + c.Anio + ": " + Nom(x)));
        }

        // AD-11: derivaciones del módulo de casos (presunción de consumo)
        private static void Derivacion(Ctx c, Res r)
        {
            // Presunción = pruebas positivas del año, tamizajes de riesgo alto y casos derivados en el año.
            var pos = Pruebas.Todas.Where(p => p.Fecha("FECHA").Year == c.Anio && Pruebas.Positiva(p) && InformesGestion.DeEmpresa(p["CEDULA"], p["EMPRESA"], c.Emp)).ToList();
            var cedPos = new HashSet<string>(pos.Select(p => Txt.Cedula(p["CEDULA"])));
            foreach (var m in RegistrosMdt.Evaluados("CONSUMO", c.Anio, c.Emp).AltoRiesgo) cedPos.Add(m); // tamizaje de riesgo alto sin prueba: también propone derivar
            var der = new HashSet<string>(pos.Where(p => Farmacia.Si(p["DERIVADO"])).Select(p => Txt.Cedula(p["CEDULA"])));
            // Cases derived in the year count as derived and also join the presumption set, so the
            // ratio stays at most 100%. Example: positives A, B, C with only A marked derived,
            // high-risk D and a case for E derived this year give 2 / 5.
            foreach (var t in RegistrosMdt.Casos(c.Emp).Where(t => t.Fecha("FECHA_DERIVACION").Year == c.Anio)) { string ced = Txt.Cedula(t["CEDULA"]); der.Add(ced); cedPos.Add(ced); }
            Fijar(r, der.Count, cedPos.Count, "Con presunción de consumo problemático en " + c.Anio + ": " + cedPos.Count + " (pruebas positivas " + pos.Select(p => p["CEDULA"]).Distinct().Count() + ", tamizaje de riesgo alto y casos registrados) · derivados: " + der.Count);
            r.Faltan.AddRange(cedPos.Where(x => !der.Contains(x)).Select(x => "Con presunción de consumo y sin derivación registrada: " + Nom(x)));
            // With nobody presumed the denominator stays 0, and the note warns the user about
            // that.
            if (cedPos.Count == 0) r.Nota = "Sin casos en el año. El portal no acepta denominador 0 (en 2022 se reportó 0 / 0,10).";
        }

        // AD-12: monitoreos del tratamiento (casos en tratamiento durante el año, registrados en Casos > Seguimiento)
        private static bool ActivoEn(Registro t, Ctx c)
        {
            // Treatment start is FECHA_INICIO or, when missing, the derivation date; an open end
            // counts as never ending, so the case is active in any year from its start on.
            DateTime ini = Seg.HayFecha(t.Fecha("FECHA_INICIO")) ? t.Fecha("FECHA_INICIO") : t.Fecha("FECHA_DERIVACION");
            DateTime fin = Seg.HayFecha(t.Fecha("FECHA_FIN")) ? t.Fecha("FECHA_FIN") : DateTime.MaxValue;
            return ini.Date <= c.H && fin.Date >= c.D;
        }

        private static void Monitoreo(Ctx c, Res r)
        {
            // Cases in treatment exclude those only derived; active means the treatment period
            // overlaps the year.
            var tr = RegistrosMdt.Casos(c.Emp).Where(t => t["ESTADO"] != "DERIVADO" && ActivoEn(t, c)).ToList();
            // A case counts as monitored when at least one monitoring date falls in the year.
            var mon = tr.Where(t => RegistrosMdt.Monitoreos(t).Any(f => f.Year == c.Anio)).ToList();
            Fijar(r, mon.Count, tr.Count, "Accedieron al tratamiento en " + c.Anio + ": " + tr.Count + " · con al menos un monitoreo registrado en el año: " + mon.Count);
            r.Faltan.AddRange(tr.Where(t => !mon.Contains(t)).Select(t => "En tratamiento sin monitoreo en " + c.Anio + ": " + t["COLABORADOR"] + " (" + t["CEDULA"] + ")"));
            // Also lists cases still marked as derived up to this year, because it is unknown
            // whether they started treatment.
            r.Faltan.AddRange(RegistrosMdt.Casos(c.Emp).Where(t => t["ESTADO"] == "DERIVADO" && t.Fecha("FECHA_DERIVACION").Year <= c.Anio).Select(t => "Derivado sin registrar si inició tratamiento: " + t["COLABORADOR"] + " (" + t["CEDULA"] + ")"));
            if (tr.Count == 0) r.Nota = "Sin casos en tratamiento. El portal no acepta denominador 0 (en 2022 se reportó 0 / 0,10).";
        }

        // AD-14: reinserciones laborales de los casos que culminaron el tratamiento en el año
        private static void Reinsercion(Ctx c, Res r)
        {
            // Cases finishing treatment this year: the year of FECHA_FIN when present, otherwise
            // the year of the reinsertion date; finished and reinserted states both count.
            var cul = RegistrosMdt.Casos(c.Emp).Where(t => (t["ESTADO"] == "CULMINÓ TRATAMIENTO" || t["ESTADO"] == "REINSERTADO") &&
                (Seg.HayFecha(t.Fecha("FECHA_FIN")) ? t.Fecha("FECHA_FIN").Year : t.Fecha("FECHA_REINSERCION").Year) == c.Anio).ToList();
            // Reinserted is decided by the current state only, so a case reinserted after the year
            // still counts for the year it finished.
            var rein = cul.Where(t => t["ESTADO"] == "REINSERTADO").ToList();
            Fijar(r, rein.Count, cul.Count, "Culminaron el tratamiento en " + c.Anio + ": " + cul.Count + " · reinsertados: " + rein.Count);
            r.Faltan.AddRange(cul.Where(t => t["ESTADO"] != "REINSERTADO").Select(t => "Culminó el tratamiento y no consta su reinserción: " + t["COLABORADOR"] + " (" + t["CEDULA"] + ")"));
            if (cul.Count == 0) r.Nota = "Sin casos en el año. El portal no acepta denominador 0 (en 2022 se reportó 0 / 0,10).";
        }

        // Actividades del plan anual vinculadas al indicador; para VS-11, si no hay ninguna, se toman
        // las inspecciones sanitarias que no tienen indicador vinculado.
        private static List<Registro> Vinculadas(Ctx c, string codigo)
        {
            // INDICADOR_MDT can hold several codes parsed by RequisitosMdt.Codigos, so one plan
            // activity may feed more than one indicator.
            var r = c.Pat.Where(a => RequisitosMdt.Codigos(a["INDICADOR_MDT"]).Contains(codigo)).ToList();
            if (r.Count == 0 && codigo == "VS-11")
                r = c.Pat.Where(a => a["INDICADOR_MDT"] == "" && Txt.Norm(a["TIPO_ACTIVIDAD"] + " " + a["ACTIVIDAD"]).Contains("INSPECC") && Regex.IsMatch(Txt.Norm(a["ACTIVIDAD"]), "SANITAR|BATER|COMEDOR|COCINA|ALIMENT|HIGIEN|BANO")).ToList();
            return r;
        }

        private static void Actividades(Ctx c, Res r)
        {
            var vinc = Vinculadas(c, r.D.Codigo);
            if (vinc.Count == 0) { r.Faltan.Add("Ninguna actividad del plan anual " + c.Anio + " está vinculada a " + r.D.Codigo + " (Indicadores MDT > Vincular actividades del plan, o «Indicador MDT» en la ficha de la actividad)."); return; }
            // Cancelled activities leave the denominator: 4 linked, 1 cancelled and 2 completed
            // give 2 / 3.
            var tot = vinc.Where(a => Pat.EstadoVisible(a) != "CANCELADO").ToList();
            var hechas = tot.Where(a => Pat.EstadoVisible(a) == "COMPLETADO").ToList();
            int no = vinc.Count - tot.Count;
            // When every linked activity is cancelled, nothing is calculated rather than reporting
            // 0 / 0.
            if (tot.Count == 0) { r.Faltan.Add("Las actividades vinculadas a " + r.D.Codigo + " (" + string.Join(", ", vinc.Select(a => a["ID_TAREA"])) + ") están canceladas."); return; }
            Fijar(r, hechas.Count, tot.Count, "Actividades del plan " + c.Anio + " vinculadas: " + string.Join(", ", vinc.Select(a => a["ID_TAREA"])) + " · completadas " + hechas.Count + " de " + tot.Count + (no > 0 ? " (" + no + " cancelada(s) no cuentan)" : "") + (r.D.Codigo == "VS-11" && vinc.All(a => a["INDICADOR_MDT"] == "") ? " · detectadas por el tipo «Inspección»: vincúlelas a VS-11" : ""));
            // Pending activities are listed with the rescheduled month when one is set, otherwise
            // the planned month.
            foreach (var a in tot.Where(a => Pat.EstadoVisible(a) != "COMPLETADO")) r.Faltan.Add("Actividad " + a["ID_TAREA"] + " «" + Corto(a["ACTIVIDAD"], 60) + "»: " + Pat.EstadoVisible(a) + " (mes " + Pat.MesNombre((int)(a.Num("MES_REPROG") > 0 ? a.Num("MES_REPROG") : a.Num("MES_PLAN"))) + ")");
            // Completed activities with no evidence attached are flagged but still counted as
            // done.
            foreach (var a in hechas.Where(a => !Pat.EvidenciasDe(a.Clave).Any())) r.Faltan.Add("Actividad " + a["ID_TAREA"] + " completada SIN verificable adjunto");
        }

        // Indicadores de persona (capacitación): asistencia acumulada de las actividades vinculadas, con personas
        // únicas por cédula cuando hay asistencia registrada, o la estimación a mano con aviso.
        private static void Personas(Ctx c, Res r)
            {
                // Only linked, non-cancelled activities take part; attendance is read only from
                // the completed ones.
                var vinc = Vinculadas(c, r.D.Codigo).Where(a => Pat.EstadoVisible(a) != "CANCELADO").ToList();
                if (vinc.Count == 0) { r.Faltan.Add("Ninguna actividad del plan anual " + c.Anio + " está vinculada a " + r.D.Codigo + " (Indicadores MDT > Vincular actividades del plan)."); return; }
                var hechas = vinc.Where(a => Pat.EstadoVisible(a) == "COMPLETADO").ToList();
                // Attendance rows come from RegistrosMdt.TA, matched by activity key; firmas keeps
                // repeats so the detail can show how many signatures were discarded.
                var firmas = RegistrosMdt.TA.Filas.Values.Where(x => hechas.Any(a => a.Clave == x["ACTIVIDAD"])).Select(x => Txt.Cedula(x["CEDULA"])).ToList();
                // Only IDs in the year's payroll headcount count, so visitors and other companies'
                // staff are dropped.
                var unicos = new HashSet<string>(firmas.Where(x => c.Ceds.Contains(x)));
                // Se cuentan personas únicas con asistencia entre las actividades vinculadas completadas;
                // quien no aparece en ninguna lista se marca «no alcanzado».
                string ids = string.Join(", ", vinc.Select(a => a["ID_TAREA"]));
                if (firmas.Count > 0)
                {
                    // With attendance by ID the ratio is distinct people over the headcount: 45
                    // signatures giving 38 distinct payroll workers reports 38 / headcount.
                    Fijar(r, unicos.Count, c.Trab, "Personas únicas en la asistencia por cédula de " + ids + ": " + unicos.Count + (firmas.Count > unicos.Count ? " (" + firmas.Count + " firmas; las repetidas o de otra empresa no cuentan)" : "") + " / " + TrabTxt(c));
                    // Completed activities with hand-counted attendance and no ID list are
                    // flagged; their counts are not added to the ID-based figure.
                    foreach (var a in hechas.Where(a => !RegistrosMdt.TA.Filas.Values.Any(x => x["ACTIVIDAD"] == a.Clave) && a.Num("HOMBRES") + a.Num("MUJERES") > 0))
                        r.Faltan.Add("Actividad " + a["ID_TAREA"] + " tiene " + (a.Num("HOMBRES") + a.Num("MUJERES")).ToString("0") + " asistentes contados a mano y sin lista por cédula: no se suman (cargue la lista).");
                    r.Faltan.AddRange(c.Ceds.Where(x => !unicos.Contains(x)).Take(300).Select(x => "No alcanzado: " + Nom(x)));
                }
                else
                {
                    double a0 = hechas.Sum(x => x.Num("HOMBRES") + x.Num("MUJERES"));
                    if (a0 > 0)
                    {
                        // Without ID lists, hand-counted men plus women are summed as an estimate
                        // capped at the headcount: 70 attendees with 50 workers gives 50 / 50.
                        Fijar(r, Math.Min(a0, c.Trab), c.Trab, "ESTIMADO: suma de asistentes contados a mano en " + ids + " = " + a0.ToString("0") + (a0 > c.Trab ? " (se limita al total de trabajadores)" : "") + "; puede contar a una persona más de una vez / " + TrabTxt(c));
                        r.Faltan.Add("Cargue la asistencia por cédula (pestaña «Asistencia por cédula» de la actividad o Excel de firmas) para contar personas únicas.");
                    }
                    else
                    {
                        // Without any attendance at all, it falls back to completed over linked
                        // non-cancelled activities.
                        Fijar(r, hechas.Count, vinc.Count, "Sin asistencia registrada: se informa actividades completadas / planificadas (" + ids + ")");
                        r.Faltan.Add("Registre la asistencia de las actividades " + ids + " para contar personas alcanzadas.");
                    }
                }
            }

        // Sugerencia de indicador por actividad del plan anual, por prefijo del programa + tipo/nombre de la actividad
        public static string Sugerir(Registro a)
        {
            string pre = Pat.Prefijo(a["PROGRAMA"]);
            string t = Txt.Norm(a["ACTIVIDAD"] + " " + a["TIPO_ACTIVIDAD"]);
            string p = Txt.Norm(a["PROGRAMA"]);
            // Matches on the normalised activity name plus its type; checks run in order and the
            // first match wins.
            Func<string, bool> H = s => Regex.IsMatch(t, s);
            // Vaccination and sanitary inspection are checked before the programme prefix, so they
            // win in any programme.
            if (H("VACUN|INMUNIZ")) return "VS-12";
            if (H("INSPECC") && H("SANITAR|BATER|COMEDOR|COCINA|ALIMENT|HIGIEN|BANO")) return "VS-11";
            // Within the addiction programme the ternary chain is order-sensitive: "Taller de
            // socialización" hits SOCIALIZ before TALLER and gets AD-2. If no keyword matches, the
            // result is empty and the psychosocial branch is not tried.
            if (pre == "AD" || pre == "ELH" || p.Contains("DROGA") || p.Contains("HUMO"))
                return pre == "ELH" || H("LIBRE DE HUMO|100 ?%") ? "AD-6" :
                       H("REINSERC|REINTEGR") && H("PROTOCOLO|PROCEDIMIENTO") ? "AD-13" :
                       H("REINSERC") ? "AD-14" :
                       H("MONITOREO") || (H("SEGUIMIENTO") && H("TRATAMIENTO")) ? "AD-12" :
                       H("DERIVAC") ? "AD-11" :
                       H("DIAGNOSTIC|TAMIZ|ENCUESTA|AUDIT|ASSIST") ? "AD-3" :
                       H("SENAL") ? "AD-5" :
                       H("FACTORES PROTECT") ? "AD-8" :
                       H("FISIC|RECREAT|DEPORT|OCIO|BAILOTERAPIA|CAMINATA") ? "AD-9" :
                       H("PRUEBA|ALCOHOLIM|DETECCION|MEDIDAS DE CONTROL|CONTROL") ? "AD-10" :
                       H("SOCIALIZ") ? "AD-2" :
                       H("SENSIBILIZ") ? "AD-1" :
                       H("CAMPANA") ? "AD-4" :
                       H("TALLER|CONVERSATORIO|VIDEO|CHARLA|CAPACITAC") ? "AD-7" : "";
            if (pre == "PS" || pre == "VIH" || p.Contains("PSICOSOCIAL") || p.Contains("VIH"))
                return pre == "VIH" || H("VIH|SIDA") ? "PS-8" :
                       H("ACOSO|VIOLENCIA|DISCRIMIN")
                            ? (H("PROTOCOLO") && H("ENTREG|COPIA|DIFUS|DIGITAL") ? "PS-10" : H("PROTOCOLO") ? "PS-9" : H("CAMPANA") ? "PS-12" : "PS-11")
                       : H("RESULTADO") ? "PS-4" :
                       H("PLAN DE ACCION") ? "PS-5" :
                       H("SEGUIMIENTO|EFICACIA") ? "PS-6" :
                       H("EVALUAC|CUESTIONARIO|INSTRUMENTO|ISTAS|COPSOQ") ? "PS-3" :
                       H("PRIORITAR|VULNERAB|INCLUSI|DERECHOS LABORALES|LENGUAJE POSITIVO") ? "PS-7" :
                       H("SOCIALIZ") ? "PS-2" :
                       H("SENSIBILIZ") ? "PS-1" : "";
            // Returns an empty string when no rule applies; callers treat that as "no suggestion".
            return "";
        }

        // =================================================================== INFORME

        private static string N(double x) { return Math.Abs(x - Math.Round(x)) < 0.005 ? x.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        public static string Num(double x) { return N(x); }
        /// <summary>
        /// A dash stands in when the denominator is not positive, matching the guard in Pct.
        /// </summary>
        public static string PctTxt(Res r) { return r.Den > 0 ? r.Pct.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "—"; }

        private static List<string> Lineas(string s, float size, bool bold, float ancho)
        {
            // Greedy word wrap measured with Pdf.Ancho at the given font size; a single word wider
            // than the column stays on its own line unbroken. At least one (empty) line is always
            // returned so row heights stay positive.
            var r = new List<string>(); string cur = ""; string[] ps = (s ?? "").Replace("\r", " ").Replace("\n", " ").Split(' ');
            foreach (string w in ps) { string t = cur == "" ? w : cur + " " + w; if (Pdf.Ancho(t, size, bold) > ancho && cur != "") { r.Add(cur); cur = w; } else cur = t; }
            if (cur != "") r.Add(cur); return r.Count > 0 ? r : new List<string> { "" };
        }

        private static void TablaForm(DocFormato d, List<Res> l, bool conFormula)
        {
            var p = d.P; float M = 42;
            // Column widths in points; without the formula column its width is 0, and the header
            // and text loops skip it.
            float[] w = conFormula ? new[] { 22f, 170f, 150f, 50f, 50f, 40f, 0f } : new[] { 22f, 300f, 0f, 55f, 55f, 45f, 0f };
            // The source column takes whatever is left of the page width after the first six
            // columns.
            w[6] = d.Ancho - w.Take(6).Sum();
            // x holds each column's left edge starting at the 42-point margin, plus the right edge
            // of the last one, so x[i + 1] is column i's right edge.
            float[] x = new float[w.Length + 1]; x[0] = M; for (int i = 0; i < w.Length; i++) x[i + 1] = x[i] + w[i];
            string[] cab = new[] { "N.º", "Actividad", conFormula ? "Indicador" : "", "Numerador", "Denominador", "%", "Fuente" };
            // Header drawer kept as a closure so it can be repeated after each page break.
            Action head = () =>
            {
                d.Asegurar(40); p.Rect(M, d.Y - 3, d.Ancho, 15, Color.FromArgb(221, 235, 247));
                // Numerator, denominator and percentage headers are right-aligned at their
                // column's right edge to line up with the numbers below.
                for (int i = 0; i < cab.Length; i++) if (w[i] > 0) { if (i >= 3 && i <= 5) p.TextoDerecha(x[i + 1] - 3, d.Y, cab[i], 7.5f, true); else p.Texto(x[i] + 3, d.Y, cab[i], 7.5f, true); }
                d.Y += 15;
            };
            head();
            foreach (var r in l)
            {
                var act = Lineas(r.D.Actividad, 7.5f, false, w[1] - 6);
                var frm = conFormula ? Lineas(r.D.Formula, 7f, false, w[2] - 6) : new List<string>();
                var fu = Lineas(r.Fuente == HISTORICO ? "Histórico reportado" : r.Fuente == MANUAL ? "Manual" : r.Fuente == CALNEVEX ? "Calculado CALNEVEX" : "Sin datos", 7f, false, w[6] - 6);
                int rows = Math.Max(Math.Max(act.Count, frm.Count), fu.Count);
                // Row height comes from the tallest wrapped cell at 9.5 points per line plus 5 of
                // padding.
                float h = rows * 9.5f + 5;
                // When the row would not fit, Asegurar is asked for far more space than a page
                // holds to force a new page, then the header is redrawn there.
                if (!d.Cabe(h + 4)) { d.Asegurar(9999); head(); }
                float y0 = d.Y;
                p.Texto(x[0] + 3, y0, r.D.N.ToString(), 8, true);
                for (int i = 0; i < act.Count; i++) p.Texto(x[1] + 3, y0 + i * 9.5f, act[i], 7.5f);
                for (int i = 0; i < frm.Count; i++) p.Texto(x[2] + 3, y0 + i * 9.5f, frm[i], 7f, false, Color.FromArgb(80, 80, 80));
                bool tiene = r.Fuente != SIN_DATOS;
                // x[4] is the numerator column's right edge, so each number is drawn 3 points
                // inside its own column; numbers appear only when the source is not SIN DATOS.
                p.TextoDerecha(x[4] - 3, y0, tiene ? N(r.Num) : "—", 8.5f, true);
                p.TextoDerecha(x[5] - 3, y0, tiene ? N(r.Den) : "—", 8.5f, true);
                p.TextoDerecha(x[6] - 3, y0, tiene ? PctTxt(r) : "—", 8.5f, true);
                // The source text is drawn in red when there is no data, otherwise in grey.
                for (int i = 0; i < fu.Count; i++) p.Texto(x[6] + 3, y0 + i * 9.5f, fu[i], 7f, false, r.Fuente == SIN_DATOS ? Color.FromArgb(192, 0, 0) : Color.FromArgb(80, 80, 80));
                d.Y += h; p.Linea(M, d.Y - 3, M + d.Ancho, d.Y - 3, 0.3f, 0.8f); d.Y += 2;
            }
            d.Y += 8;
        }

        public static string InformePdf(int anio, string empresa, List<Res> res, bool detalle)
        {
            var d = new DocFormato("INFORME_MDT", "Indicadores de salud en el trabajo para el Ministerio del Trabajo " + anio, empresa == "TODAS" ? "" : empresa, "");
            d.Fila("Gestión:", anio.ToString(), "Empresa:", empresa == "TODAS" ? "Todas las empresas" : empresa);
            var hist = Hist(empresa, anio, "TRABAJADORES");
            // The header shows the same worker count and working days used in the denominators.
            d.Fila("Trabajadores del año:", TotalTrabajadores(anio, empresa) + (hist != null ? " (fijado a mano)" : " (nómina)"), "Días laborales:", DiasLaborales(anio, empresa).ToString("0"));
            d.Espacio(4);
            // One section per form, in the order results arrive; only the surveillance forms get
            // the formula column.
            foreach (var grp in res.GroupBy(r => r.D.Form))
            {
                d.Seccion(NombreForm(grp.Key));
                TablaForm(d, grp.ToList(), grp.Key == "VS" || grp.Key == "VSN");
            }
            // Anexos: informes del programa psicosocial y del diagnóstico de consumo (solo si hay datos en el año)
            try { if (Psicosocial.Filas(anio, empresa).Any()) Psicosocial.Seccion(d, anio, empresa, true); } catch { }
            try { if (DiagnosticoConsumo.Filas(anio, empresa).Any()) DiagnosticoConsumo.Seccion(d, anio, empresa, true); } catch { }
            d.Parrafo("Fuente: «Calculado CALNEVEX» = con los registros de CALNEVEX (nómina, fichas, reposos, SST, plan anual, inmunizaciones, tamizajes y casos); «Manual» = escrito por el médico; «Histórico reportado» = valor oficial ya reportado en el portal del MDT. Porcentaje = numerador / denominador x 100, con dos decimales como en el portal.", 7.5f);
            if (detalle)
            {
                d.Seccion("Cómo se calculó y qué falta");
                foreach (var r in res)
                {
                    d.Asegurar(30);
                    // For each indicator it prints how it was calculated and, when a manual or
                    // historical value was reported, also what the computed pair was, so the two
                    // can be compared.
                    d.Parrafo(r.D.Codigo + ".  " + (r.Detalle != "" ? r.Detalle : "Sin cálculo automático.") + (r.Fuente == MANUAL || r.Fuente == HISTORICO ? "  (Se informa el valor " + (r.Fuente == MANUAL ? "manual" : "histórico") + ": " + N(r.Num) + " / " + N(r.Den) + "; CALNEVEX calcula " + (r.Calculado ? N(r.CalcNum) + " / " + N(r.CalcDen) : "—") + ")" : "") + (r.Nota != "" ? "  " + r.Nota : ""), 7.5f);
                    // At most six missing items are printed, followed by a count of the rest.
                    if (r.Faltan.Count > 0) d.Parrafo("     Falta: " + string.Join("; ", r.Faltan.Take(6)) + (r.Faltan.Count > 6 ? "; y " + (r.Faltan.Count - 6) + " más" : ""), 7);
                }
            }
            d.FirmasPar(DocFormato.Medico(Sesion.Usuario), new[] { "Representante legal", "" }, 46f);
            // The file name carries the year, the company and the time down to the second, so
            // repeated exports on the same day get separate files.
            return d.Guardar(Docs.Ruta("Informes", "Indicadores_MDT_" + anio + "_" + Txt.ArchivoSeguro(empresa == "TODAS" ? "Todas" : empresa).Replace(" ", "_") + "_" + DateTime.Now.ToString("HHmmss")));
        }

        public static string ExportarCsv(int anio, string empresa, List<Res> res)
        {
            var s = new StringBuilder();
            // Fields containing a semicolon or a quote are quoted with doubled inner quotes; line
            // breaks are flattened to spaces first so each result stays on one row.
            Func<string, string> esc = v => { v = (v ?? "").Replace("\r", " ").Replace("\n", " "); return v.Contains(";") || v.Contains("\"") ? "\"" + v.Replace("\"", "\"\"") + "\"" : v; };
            // Numbers use the current culture, so the decimal separator may be a comma; that does
            // not clash with the semicolon field separator.
            Func<double, string> num = v => v.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            s.AppendLine("Indicadores MDT;" + esc(empresa) + ";Gestión " + anio);
            s.AppendLine("Formulario;N.º;Código;Actividad;Indicador;Numerador;Denominador;Porcentaje;Fuente;Calculado CALNEVEX (num);Calculado CALNEVEX (den);Detalle;Qué falta");
            // The percentage is left blank when the denominator is zero, and the computed columns
            // are left blank for uncalculated rows; missing items are capped at 50 and joined with
            // " | ".
            foreach (var r in res) s.AppendLine(string.Join(";", esc(NombreForm(r.D.Form)), r.D.N.ToString(), r.D.Codigo, esc(r.D.Actividad), esc(r.D.Formula), num(r.Num), num(r.Den), r.Den > 0 ? r.Pct.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) : "", esc(r.Fuente), r.Calculado ? num(r.CalcNum) : "", r.Calculado ? num(r.CalcDen) : "", esc(r.Detalle + (r.Nota != "" ? " " + r.Nota : "")), esc(string.Join(" | ", r.Faltan.Take(50)))));
            // Written under the documents folder in Reportes, inside a subfolder named after
            // today's date, with a time suffix on the file name.
            string f = Path.Combine(Path.Combine(Path.Combine(Cfg.CarpetaDocs, "Reportes"), DateTime.Today.ToString("yyyy-MM-dd")), Txt.ArchivoSeguro("Indicadores_MDT_" + anio + "_" + (empresa == "TODAS" ? "Todas" : empresa)) + "_" + DateTime.Now.ToString("HHmmss") + ".csv");
            Directory.CreateDirectory(Path.GetDirectoryName(f) ?? "");
            // UTF8Encoding(true) writes a byte order mark before the text.
            File.WriteAllText(f, s.ToString(), new UTF8Encoding(true));
            return f;
        }

        // =================================================================== UI

        public static void Botones(Form f, FlowLayoutPanel barra, Func<string> empresa, Func<DateTime> fecha)
        {
            var bM = Tema.Btn(f, "Indicadores MDT", 0, 0, 140, Tema.Azul, 32);
            var bC = Tema.Btn(f, "Comparativa interanual", 0, 0, 180, null, 32);
            bM.Margin = bC.Margin = new Padding(3, 4, 3, 4);
            barra.Controls.Add(bM); barra.Controls.Add(bC);
            // The company and date callbacks are read on each click, so the dialog opens for the
            // current selection and the year of the chosen date; the using block disposes the
            // dialog once it closes.
            bM.Click += delegate { using (var x = new FormIndicadoresMdt(fecha().Year, empresa())) x.ShowDialog(f); };
            bC.Click += delegate { using (var x = new FormComparativa(fecha().Year, empresa())) x.ShowDialog(f); };
        }
    }
}
