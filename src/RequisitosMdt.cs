/*
 * Keeps a versioned catalogue of MDT requirements in the "RequisitosMdt" table and offers a dialog
 * for choosing which of them an activity supports. Sembrar fills the table once. It takes the rows
 * from IndicadoresMdt.Defs plus the in-force array, then writes a config flag so the seeding is
 * not repeated. Every query goes through Vigentes, which keeps, per CODIGO, the newest active
 * version not later than the given year; Vigente, Vinculables and Modo all filter its result.
 * FormPuntosMdt seeds, lists Vinculables with the codes parsed by Codigos pre-checked, and on
 * Aceptar returns the checked codes joined by commas in Valor, a format Codigos reads back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// <para>
    /// Versión de los requisitos (viene del MDT: VS, AD y PS) según la vigencia de cada plan.
    /// </para>
    /// <para>
    /// Cuando el MDT publica una nueva versión, se la cambia aquí sin recompilar. Cada requisito
    /// se identifica por <c>CODIGO</c> («AD-1», «VS-3»…) y por vigencia desde la que rige.
    /// </para>
    /// </summary>
    public static class RequisitosMdt
    {
        /// <summary>
        /// Table name used both for Db.T and for Db.Sincronizar, so both calls address the same
        /// stored rows.
        /// </summary>
        public const string TABLA = "RequisitosMdt";
        /// <summary>
        /// Year given to every row of VersionVigente and to the "VSN" definitions when seeding.
        /// </summary>
        public const int    VIGENCIA_ACTUAL = 2025;

        /// <summary>Opciones de Medida que Calnevex sabe calcular.</summary>
        public static readonly string[] Medidas = { "PERSONAS ÚNICAS", "REALIZADAS / PLANIFICADAS", "SÍ / NO", "CALCULADO POR CALNEVEX" };
        /// <summary>
        /// These strings must equal entries of Medidas and the MEDIDA text written by Sembrar. Modo
        /// compares them exactly, so a row whose MEDIDA differs by even one accent maps to null.
        /// </summary>
        public const string PERSONAS   = "PERSONAS ÚNICAS";
        public const string REALIZADAS = "REALIZADAS / PLANIFICADAS";
        public const string SI_NO      = "SÍ / NO";
        public const string CALCULADO  = "CALCULADO POR CALNEVEX";

        /// <summary>
        /// Evaluated on every access; Fila and Vigentes both read the table through this property.
        /// </summary>
        public static Tabla T { get { return Db.T(TABLA); } }

        // Versión vigente 2025.
        private static readonly string[][] VersionVigente = new string[][]
        {
            // { Programa, N, Actividad, Indicador/fórmula, Medida, Verificable }
            new string[]{"AD","1","Sensibilizar a toda la población trabajadora que laboran en cada centro de trabajo sobre la prevención integral del uso y consumo de alcohol, tabaco u otras drogas.","(Número de población trabajadora que recibieron la sensibilización / Total de población trabajadora) * 100","PERSONAS ÚNICAS","Material informativo; registro de asistencia (tema, fecha, nombre y firma)"},
            new string[]{"AD","2","Socializar a todos la población trabajadora que laboran en cada centro de trabajo sobre la ejecución del programa de prevención integral del uso y consumo de alcohol, tabaco u otras drogas.","(Número de población trabajadora que recibieron la socialización / Total de población trabajadora) * 100","PERSONAS ÚNICAS","Material informativo; registro de asistencia"},
            new string[]{"AD","3","Realizar el diagnóstico general de la situación de consumo de alcohol, tabaco u otras drogas de la población trabajadora de cada centro de trabajo.","(Número de población trabajadora que han sido evaluados / Total de población trabajadora) * 100","CALCULADO POR CALNEVEX","Metodología y cuestionario de evaluación; informe de resultados firmado"},
            new string[]{"AD","4","Realizar en cada centro de trabajo campañas informativas sobre el desarrollo de prácticas de vida saludable.","(Número de campañas informativas ejecutadas / Total de campañas planificadas) * 100","REALIZADAS / PLANIFICADAS","Planificación de las campañas firmada; material; registro de asistencia"},
            new string[]{"AD","5","Colocar señalización informativa, obligatoria, preventiva y/o prohibitiva sobre la prevención al uso y consumo de alcohol, tabaco u otras drogas en los centros de trabajo.","(Número de señalizaciones colocadas / Número de señalizaciones planificadas) * 100","REALIZADAS / PLANIFICADAS","Análisis técnico de señalización firmado; señalética INEN; imagen «Prohibido fumar» del MSP"},
            new string[]{"AD","6","Gestionar la certificación de declaración de \"Espacio 100% libre de humo de tabaco\" emitida por el Ministerio de Salud Pública (MSP).","Número de centros de trabajo que cumplen la normativa de espacio 100% libre de humo de tabaco / Total de centros de trabajo","REALIZADAS / PLANIFICADAS","Certificado «Espacio 100% libre de humo» del MSP"},
            new string[]{"AD","7","Realizar talleres, conversatorios y/o video foros sobre prevención integral al uso y consumo de drogas identificados en el diagnóstico.","(Número de talleres, conversatorios, video foros y chats realizados / Total de eventos planificados) * 100","REALIZADAS / PLANIFICADAS","Planificación firmada; material; registro de asistencia"},
            new string[]{"AD","8","Realizar talleres, conversatorios y/o video foros sobre el fortalecimiento de factores protectores individuales, colectivos y sociales.","(Número de talleres, conversatorios, video foros y chats realizados / Total de eventos planificados) * 100","REALIZADAS / PLANIFICADAS","Planificación firmada; material; registro de asistencia"},
            new string[]{"AD","9","Realizar actividades físico-recreativas y promover el buen uso del ocio y tiempo libre.","(Número de actividades grupales realizadas / Total de actividades grupales planificadas) * 100","REALIZADAS / PLANIFICADAS","Planificación con cronograma; material; registro de asistencia"},
            new string[]{"AD","10","Implementar medidas de control con el fin de prevenir situaciones de riesgo que puedan afectar la integridad de la población trabajadora, y la seguridad de los centros de trabajo.","(Número de medidas de control implementadas / Total de medidas de control planificadas) * 100","REALIZADAS / PLANIFICADAS","Planificación de medidas; reglamento interno y de higiene y seguridad aprobados por el MDT"},
            new string[]{"AD","11","Realizar la derivación de la población trabajadora con presunción de uso o consumo problemático de drogas para atención especializada.","(Número de población trabajadora derivados / Número total de población trabajadora con presunción diagnóstica) * 100","CALCULADO POR CALNEVEX","Procedimiento de derivación firmado; actividades ejecutadas"},
            new string[]{"AD","12","Realizar el monitoreo de verificación del cumplimiento del tratamiento por parte de la población trabajadora que accedieron al tratamiento.","(Número de población trabajadora derivada / Número total de población trabajadora que requieren atención de acuerdo a diagnóstico) * 100","CALCULADO POR CALNEVEX","Procedimiento de monitoreo firmado; actividades ejecutadas"},
            new string[]{"AD","13","Elaborar los procedimientos y/o protocolos integrales para la reinserción laboral de la población trabajadora que se encuentran bajo tratamiento o culminaron el tratamiento por consumo de drogas.","(Número de documentos aprobados y en ejecución / Número de documentos elaborados) * 100","REALIZADAS / PLANIFICADAS","Procedimiento / protocolos de reinserción laboral"},
            new string[]{"AD","14","Gestionar la reinserción laboral de la población trabajadora que culminaron el tratamiento por consumo de drogas.","(Número de población trabajadora reincorporados a sus funciones / Número de población trabajadora que requirieron tratamiento) * 100","CALCULADO POR CALNEVEX","Procedimiento de reinserción firmado; actividades ejecutadas"},

            new string[]{"PS","1","Sensibilizar sobre la prevención de riesgos psicosociales establecido por personas naturales y jurídicas, empresas públicas y privadas, instituciones e instancias públicas.","(Número de trabajadores y servidores que recibieron la sensibilización / Total de trabajadores y servidores) * 100","PERSONAS ÚNICAS","Material informativo; registro de asistencia"},
            new string[]{"PS","2","Socializar sobre el programa de prevención de riesgos psicosociales establecido por personas naturales y jurídicas, empresas públicas y privadas, instituciones e instancias públicas.","(Número de trabajadores y servidores que recibieron la socialización / Total de trabajadores y servidores) * 100","PERSONAS ÚNICAS","Material informativo; registro de asistencia"},
            new string[]{"PS","3","Aplicar a todo el personal de la empresa o institución un instrumento de evaluación de riesgo psicosocial que cuente con la validez y fiabilidad nacional o internacional.","(Número de trabajadores y servidores que han sido evaluados / Total de trabajadores y servidores) * 100","CALCULADO POR CALNEVEX","Metodología y cuestionario; informe de resultados firmado"},
            new string[]{"PS","4","Socializar a todos los colaboradores los resultados finales e identificar posibles medidas de prevención a ser implementadas conforme a los riesgos psicosociales identificados.","(Número de trabajadores y servidores que recibieron socialización / Total de trabajadores y servidores) * 100","PERSONAS ÚNICAS","Material informativo; registro de asistencia"},
            new string[]{"PS","5","Estructurar y desarrollar un plan de acción con las medidas preventivas y/o intervención conforme a los riesgos psicosociales identificados en la evaluación.","(Número de medidas preventivas y/o intervención implementadas / Total de medidas contenidas en el plan de acción) * 100","REALIZADAS / PLANIFICADAS","Plan de acción firmado por el equipo responsable"},
            new string[]{"PS","6","Realizar el seguimiento a las medidas preventivas y/o intervención implementadas a fin de evidenciar la eficacia de las mismas.","(Número de medidas a las que se realizó el seguimiento / Número de medidas implementadas) * 100","REALIZADAS / PLANIFICADAS","Informe de seguimiento firmado; respaldo de cada medida"},
            new string[]{"PS","7","Realizar talleres de sensibilización a todo el personal en temas relacionados a derechos laborales de grupos prioritarios y en condiciones de vulnerabilidad social, inclusión social, igualdad, lenguaje positivo y no discriminación en el ámbito laboral.","(Número de trabajadores y servidores que recibieron los talleres / Total de trabajadores y servidores) * 100","PERSONAS ÚNICAS","Material informativo; registro de asistencia"},
            new string[]{"PS","8","Estructurar y desarrollar un programa de prevención de VIH-SIDA (sensibilización; promoción de la prueba de detección voluntaria y confidencial; difusión de canales de comunicación y asesoramiento).","(Número de actividades realizadas / Total de actividades detalladas en el programa) * 100","REALIZADAS / PLANIFICADAS","Programa firmado por el médico; material; registro de asistencia"},
            new string[]{"PS","9","Socializar el PROTOCOLO DE PREVENCIÓN Y ATENCIÓN DE CASOS DE DISCRIMINACIÓN, ACOSO LABORAL Y TODA FORMA DE VIOLENCIA CONTRA LA MUJER EN LOS ESPACIOS DE TRABAJO.","(Número de trabajadores y servidores que recibieron la socialización / Total de trabajadores y servidores) * 100","PERSONAS ÚNICAS","Material informativo; registro de asistencia"},
            new string[]{"PS","10","Entregar a todo el personal una copia digital o en cualquier medio de comunicación interno idóneo del PROTOCOLO DE PREVENCIÓN Y ATENCIÓN DE CASOS DE DISCRIMINACIÓN, ACOSO LABORAL Y TODA FORMA DE VIOLENCIA CONTRA LA MUJER EN LOS ESPACIOS DE TRABAJO que evidencie el conocimiento de las conductas sujetas a sanción.","(Número de trabajadores y servidores que recibieron el protocolo / Total de trabajadores y servidores) * 100","PERSONAS ÚNICAS","Acta de entrega-recepción; evidencia del correo masivo"},
            new string[]{"PS","11","Realizar talleres de sensibilización relacionadas a la prevención de discriminación, acoso laboral y toda forma de violencia contra la mujer en los espacios de trabajo, además de derechos laborales, lenguaje positivo e inclusión social.","(Número de trabajadores y servidores que recibieron la socialización / Total de trabajadores y servidores) * 100","PERSONAS ÚNICAS","Material informativo; registro de asistencia"},
            new string[]{"PS","12","Realizar campañas comunicacionales permanentes en temas relacionados a la prevención de discriminación, acoso laboral y toda forma de violencia contra la mujer.","(Número de campañas ejecutadas / Total de campañas planificadas) * 100","REALIZADAS / PLANIFICADAS","Material informativo; matriz de planificación de campañas del año"},
        };

        /// <summary>Deja sembrada la versión que rígio al inicio para las vigencias pasadas, y la vigente.
        /// Los PROG actuales (vigencia 2020) son los de partida; se hace sólo la primera vez.</summary>
        public static void Sembrar()
        {
            // Traer primero lo que tenga la web; si ya se sembró antes, no se vuelve a sembrar.
            try
            {
                // Synchronisation runs on every call, before the flag is checked, so it still
                // happens when seeding was done long ago.
                Db.Sincronizar(TABLA);
                // Any non-empty flag value counts as already seeded; the value written below is a
                // timestamp.
                if (Db.LeerConfig("MDT_REQUISITOS_SEMBRADOS") != "") return;

                // Rows are only collected here and saved together afterwards. An exception
                // anywhere in the try, such as int.Parse on a bad number, lands in the empty catch
                // before the flag is written, so the next call attempts the seeding again.
                var filas = new List<Registro>();
                // Los requisitos de los formatos 2020 (PROG 01-04) rigieron hasta 2024
                foreach (var d in IndicadoresMdt.Defs)
                {
                    // Example: a definition with Form "AD" and N 1 gets key "2020|AD-1" and
                    // coexists with the array's "2025|AD-1". Vigentes then returns the 2020 text
                    // for 2020 through 2024 and the 2025 text from 2025 on. A "VSN" definition
                    // goes straight in at the current year.
                    int vig = (d.Form == "VSN") ? VIGENCIA_ACTUAL : 2020;
                    // The definition's Modo is mapped to a Medida label: "PERSONAS" becomes
                    // PERSONAS ÚNICAS, "ACTIVIDADES" becomes REALIZADAS / PLANIFICADAS, and any
                    // other value, including null, becomes CALCULADO POR CALNEVEX. The seeded rows are
                    // given no verificable text.
                    filas.Add(Fila(vig, d.Form, d.N, d.Actividad, d.Formula,
                        d.Modo == "PERSONAS" ? PERSONAS : (d.Modo == "ACTIVIDADES" ? REALIZADAS : CALCULADO), ""));
                }
                // Versión vigente 2025
                foreach (var v in VersionVigente)
                    filas.Add(Fila(VIGENCIA_ACTUAL, v[0], int.Parse(v[1]), v[2], v[3], v[4], v[5]));

                // Saves all seeded rows in one call, both the definition rows and the in-force
                // array rows.
                Db.GuardarVarios(T, filas);
                // Written only after the save returned without throwing, which is what makes the
                // seeding run once.
                Db.GuardarConfig("MDT_REQUISITOS_SEMBRADOS", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            }
            catch { }
        }

        /// <summary>
        /// Joins year and code, e.g. Clave(2025, "AD-1") gives "2025|AD-1". The same code can
        /// therefore hold one row per vigencia.
        /// </summary>
        private static string Clave(int vigencia, string codigo) { return vigencia + "|" + codigo; }

        /// <summary>
        /// Builds a row through T.Nuevo without saving it; Sembrar saves the whole list afterwards.
        /// </summary>
        private static Registro Fila(int vig, string prog, int n, string texto, string indicador,
                                     string medida, string verificable)
        {
            // The key and the CODIGO column are built from the same prog and n, so "AD" with 7
            // yields CODIGO "AD-7" under key "<vig>|AD-7".
            var r = T.Nuevo(Clave(vig, prog + "-" + n));
            // NUMERO and VIGENCIA are stored as double and read back with Num. Vigentes casts
            // VIGENCIA to int and sorts by NUMERO numerically, so AD-10 follows AD-9.
            r.Set("PROGRAMA", prog); r.Set("NUMERO", (double)n); r.Set("CODIGO", prog + "-" + n);
            r.Set("TEXTO", texto); r.Set("INDICADOR", indicador); r.Set("MEDIDA", medida);
            // A null verificable is stored as an empty string.
            r.Set("VIGENCIA", (double)vig); r.Set("VERIFICABLE", verificable ?? "");
            // Vigentes drops only rows whose normalised ACTIVO is "NO", so this value, or any
            // other, keeps the row in force.
            r.Set("ACTIVO", "SI");
            return r;
        }

        // ------------------------------------------------------------------ consulta

        /// <summary>
        /// Requisitos vigentes para un año, cada requisito con la versión más reciente ≤ <paramref name="anio"/>.
        /// </summary>
        public static List<Registro> Vigentes(int anio)
        {
            // Inactive rows are removed before grouping, so deactivating the newest version of a
            // code lets its older active version take over. Example: AD-1 at 2020 and 2025 with
            // anio 2024 keeps only the 2020 row, since 2025 > 2024. With anio 2025 both are
            // grouped and the 2025 row wins. A code whose only version is 2025 does not appear at
            // all for 2024.
            return T.Filas.Values
                .Where(r => Txt.Norm(r["ACTIVO"]) != "NO" && (int)r.Num("VIGENCIA") <= anio)
                .GroupBy(r => r["CODIGO"])
                .Select(g => g.OrderByDescending(r => r.Num("VIGENCIA")).First())
                .OrderBy(r => Orden(r["PROGRAMA"])).ThenBy(r => r.Num("NUMERO"))
                .ToList();
        }

        /// <summary>
        /// Program order for the result list is VS, VSN, AD, PS; any other program sorts after
        /// them.
        /// </summary>
        private static int Orden(string p) { return p == "VS" ? 0 : p == "VSN" ? 1 : p == "AD" ? 2 : p == "PS" ? 3 : 4; }

        /// <summary>Texto/indicador/medida del requisito según el año indicado.</summary>
        public static Registro Vigente(string codigo, int anio)
        {
            // Rebuilds the full in-force list on each call. It returns null when the code has no
            // active version up to anio, and the code comparison is exact and case-sensitive.
            return Vigentes(anio).FirstOrDefault(r => r["CODIGO"] == codigo);
        }

        /// <summary>
        /// Requisitos en los que puede sustentarse una actividad: los PROG AD y PS, y los
        /// «espacio libre de consumo de alcohol»/«de drogas» (VS-11/VS-12).
        /// </summary>
        public static List<Registro> Vinculables(int anio)
        {
            // VS-11 and VS-12 appear only when the table holds in-force rows with exactly those
            // codes for the year. VersionVigente itself supplies only AD and PS rows.
            return Vigentes(anio).Where(r => r["PROGRAMA"] == "AD" || r["PROGRAMA"] == "PS"
                                          || r["CODIGO"] == "VS-11" || r["CODIGO"] == "VS-12").ToList();
        }

        /// <summary>
        /// Parses a stored selection into codes. It is the counterpart of the comma-joined Valor
        /// written by FormPuntosMdt.
        /// </summary>
        public static List<string> Codigos(string valor)
        {
            // Splits on commas, semicolons and spaces, then trims, upper-cases and removes
            // duplicates. Example: "ad-1; PS-3 ad-1" gives AD-1 and PS-3, and null gives an empty
            // list.
            return (valor ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToUpperInvariant()).Distinct().ToList();
        }

        /// <summary>
        /// Cómo calcular el resultado a partir de los asistentes de una actividad:
        /// personas únicas, % de actividades cumplidas, o lo que Calnevex no puede calcular.
        /// </summary>
        public static string Modo(string codigo, int anio)
        {
            // Only the three measures that can be derived from attendance are mapped. CALCULADO
            // POR CALNEVEX, any other text, or a code with no version in force all return null.
            var r = Vigente(codigo, anio);
            if (r == null) return null;
            var m = r["MEDIDA"];
            if (m == PERSONAS) return "PERSONAS";
            if (m == REALIZADAS) return "ACTIVIDADES";
            if (m == SI_NO) return "SINO";
            return null;
        }
    }

    /// <summary>Selección de uno o varios puntos MDT (AD/PS y VS-11/VS-12) en la versión vigente.</summary>
    public class FormPuntosMdt : Form
    {
        /// <summary>
        /// Stays empty unless Aceptar is clicked; closing or cancelling leaves it as it was.
        /// </summary>
        public string Valor = "";

        public FormPuntosMdt(string actuales, int anio)
        {
            // Title and size of the dialog; the controls below are laid out for this 820 by 560
            // size.
            Tema.Form(this, "Puntos MDT que sustenta la actividad", 820, 560);

            // Shows the year whose in-force version is listed, the same anio passed to
            // Vinculables.
            var lblNota = Tema.Lbl(this, "Marque uno o varios puntos (versión vigente en " + anio
                + "). Una charla puede sustentar, por ejemplo, «AD-1 Sensibilizar» y «AD-7 Talleres».", 16, 8, 790, false);
            lblNota.Height = 36; lblNota.ForeColor = Tema.Gris;

            // CheckOnClick lets a single click toggle an item. The horizontal scrollbar lets long
            // labels be read in full.
            var lst = new CheckedListBox { Left = 16, Top = 48, Width = 788, Height = 450, CheckOnClick = true, Font = Tema.Normal,
                HorizontalScrollbar = true };
            Controls.Add(lst);

            // The codes are parsed before the list is filled so each item can be pre-checked.
            // Contains is exact, so a CODIGO stored in lowercase would not match the upper-cased
            // parsed codes.
            var marcados = RequisitosMdt.Codigos(actuales);
            // Seeding runs before listing so the requisites exist on first use. Sembrar already
            // catches its own errors.
            try { RequisitosMdt.Sembrar(); } catch { }
            // Only AD, PS, VS-11 and VS-12 rows in force for anio are offered, in the order
            // Vigentes gives.
            foreach (var r in RequisitosMdt.Vinculables(anio))
            {
                // The label is the only per-item record of the code. On Aceptar the code is
                // recovered from this text, so the label must keep starting with the code if Valor
                // is to stay correct.
                lst.Items.Add(r["CODIGO"] + " · " + IndicadoresMdt.Corto(r["TEXTO"], 95) + "   [" + r["MEDIDA"].ToLowerInvariant() + "]",
                    marcados.Contains(r["CODIGO"]));
            }

            var b = Tema.Btn(this, "Aceptar", 694, 510, 110, Tema.Verde, 34);
            var c = Tema.Btn(this, "Cancelar", 574, 510, 110, null, 34);
            var n = Tema.Btn(this, "Ninguno", 16, 510, 110, null, 34);
            // Only unchecks every item; the dialog stays open and Valor changes only on Aceptar.
            n.Click += delegate { for (int i = 0; i < lst.Items.Count; i++) lst.SetItemChecked(i, false); };
            // Closes without setting Valor or an OK result.
            c.Click += delegate { Close(); };
            b.Click += delegate
            {
                // Codes come out in list order, not in click order. Checking AD-7 and then AD-1
                // still gives "AD-1,AD-7", which Codigos parses back.
                Valor = string.Join(",", lst.CheckedItems.Cast<object>().Select(o => IndicadoresMdt.CodigoDe(o.ToString())));
                // DialogResult is set before Close, so the caller can tell acceptance from
                // cancellation.
                DialogResult = DialogResult.OK; Close();
            };
        }
    }
}
