/*
 * Builds the health-surveillance worklist. For every payroll worker not marked inactive, each
 * program is tested for enrollment by diagnosis (a CIE-10 prefix found in fichas or non-annulled
 * history, or membership in the blood-pressure protocol for the cardiovascular program) or,
 * optionally, by the exposures listed for the worker's job in the risk matrix. All sources are
 * first gathered into per-cédula dictionaries. Each qualifying worker–program pair then becomes
 * one Fila with its last control, next due date, days left and status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnevex
{
    // Programas de vigilancia de la salud, según el diagnóstico CIE-10 y la exposición
    // de cada trabajador. Se calcula a partir de los registros ya guardados (fichas e
    // historial) y de la matriz de riesgos del puesto.
    public static class VigilanciaSalud
    {
        public class Programa
        {
            public string Nombre;
            public string[] Cie;               // prefijos CIE-10 del programa
            public string[] Riesgos;           // campos de exposición que lo activan
            public int Meses;                  // periodicidad del control
            public string Examenes;            // exámenes de seguimiento
        }

        public class Fila
        {
            public string Programa = "", Cedula = "", Nombre = "", Area = "", Puesto = "";
            public string Motivo = "", Diagnosticos = "";
            /// <summary>
            /// With no usable date, UltimoControl and Proximo stay DateTime.MinValue and Dias
            /// becomes int.MinValue.
            /// </summary>
            public DateTime UltimoControl, Proximo;
            public int Dias; public string Estado = "";
        }

        /// <summary>
        /// A worker can appear under several programs. Cie entries are prefixes, so "M" covers
        /// every M code. Programs with empty Riesgos enroll only by diagnosis or the pressure
        /// protocol. The cardiovascular program is recognized by its name prefix "Cardiovascular"
        /// in Calcular, so renaming it would cut off protocol patients.
        /// </summary>
        public static readonly Programa[] Programas = new Programa[]
        {
            new Programa { Nombre = "Conservación auditiva", Cie = new string[] { "H90", "H91", "H83.3", "H93" },
                Riesgos = new string[] { "riesgo_fisico_ruido" }, Meses = 12,
                Examenes = "Audiometría" },
            new Programa { Nombre = "Osteomuscular / ergonómico", Cie = new string[] { "M" },
                Riesgos = new string[] { "riesgo_ergo_manejo_cargas", "riesgo_ergo_mov_repetitivos", "riesgo_ergo_posturas_forzadas" }, Meses = 12,
                Examenes = "RX columna, valoración osteomuscular" },
            new Programa { Nombre = "Respiratorio", Cie = new string[] { "J" },
                Riesgos = new string[] { "riesgo_quimico_polvos", "riesgo_quimico_humos", "riesgo_quimico_vapores", "riesgo_quimico_gaseosos", "riesgo_quimico_aerosoles", "riesgo_quimico_neblinas" }, Meses = 12,
                Examenes = "Espirometría, RX tórax" },
            new Programa { Nombre = "Cardiovascular y metabólico", Cie = new string[] { "I10", "I11", "R03", "E11", "E10", "E14", "E66", "E78", "E79", "R73" },
                Riesgos = new string[0], Meses = 6,
                Examenes = "Control de presión, glucosa, perfil lipídico, IMC" },
            new Programa { Nombre = "Visual", Cie = new string[] { "H52", "H53", "H10", "H11" },
                Riesgos = new string[] { "riesgo_ergo_pvd", "riesgo_fisico_iluminacion" }, Meses = 12,
                Examenes = "Optometría" },
            new Programa { Nombre = "Dermatológico", Cie = new string[] { "L" },
                Riesgos = new string[] { "riesgo_quimico_liquidos", "riesgo_biologico_hongos" }, Meses = 12,
                Examenes = "Valoración dermatológica" },
            new Programa { Nombre = "Psicosocial", Cie = new string[] { "F", "Z73" },
                Riesgos = new string[0], Meses = 12,
                Examenes = "Evaluación de riesgo psicosocial" },
            new Programa { Nombre = "Hepático / alcohol", Cie = new string[] { "R74", "K70", "K76" },
                Riesgos = new string[0], Meses = 6,
                Examenes = "TGO, TGP" }
        };

        static bool Coincide(string cie, string prefijo)
        {
            // Only the code is trimmed and upper-cased, so "H83.3" matches "H83.31" but not
            // "H833".
            cie = cie.Trim().ToUpperInvariant();
            return cie.StartsWith(prefijo.ToUpperInvariant());
        }

        public static List<Fila> Calcular(bool incluirExposicion)
        {
            DateTime hoy = DateTime.Today;
            // Maps each cédula to its diagnoses as (code, date, description).
            Dictionary<string, List<Tuple<string, DateTime, string>>> porCed = new Dictionary<string, List<Tuple<string, DateTime, string>>>();
            Action<string, string, DateTime, string> add = (ced, cie, f, d) =>
            {
                ced = Txt.Cedula(ced); cie = (cie ?? "").Trim().ToUpperInvariant();
                // Drops empty cédulas and codes, codes starting with Z10, and the literal "NO
                // ENCONTRADO".
                if (ced == "" || cie == "" || cie.StartsWith("Z10") || cie == "NO ENCONTRADO") return;
                List<Tuple<string, DateTime, string>> l;
                if (!porCed.TryGetValue(ced, out l)) porCed[ced] = l = new List<Tuple<string, DateTime, string>>();
                l.Add(Tuple.Create(cie, f, d));
            };
            // Each ficha has eight diagnosis slots, all dated with the ficha's attention date.
            // Empty slots are dropped by add.
            foreach (Registro f in Db.T("Fichas").Filas.Values)
                for (int k = 1; k <= 8; k++)
                    add(f["datos_cedula"], f["diag_cie10_dx" + k], f.Fecha("motivo_fecha_atencion"), f["diag_desc_dx" + k]);
            foreach (Registro h in Db.T("Historial").Filas.Values.Where(x => !Anulaciones.Anulada(x)))
                add(h["CÉDULA"], h["CÓDIGO CIE-10"], h.Fecha("FECHA"), h["DIAGNÓSTICO / DESCRIPCIÓN"]);

            // The latest ficha date per cédula counts as a control for every program the worker
            // enters, whether or not that ficha held a matching diagnosis.
            Dictionary<string, DateTime> ultimaSalon = Db.T("Fichas").Filas.Values
                .GroupBy(f => Txt.Cedula(f["datos_cedula"])).Where(g => g.Key != "")
                .ToDictionary(g => g.Key, g => g.Max(f => f.Fecha("motivo_fecha_atencion")));
            // Keys are normalized job names from column 0. The values from column 3 are compared
            // as they are against Programa.Riesgos.
            Dictionary<string, HashSet<string>> riesgosDe = Cat.MatrizRiesgos.GroupBy(r => Txt.Norm(Cat.G(r, 0)))
                .ToDictionary(g => g.Key, g => new HashSet<string>(g.Select(r => Cat.G(r, 3))));
            // Pacientes del protocolo de presión arterial: entran al programa cardiovascular
            // aunque no tengan un diagnóstico registrado.
            HashSet<string> protocoloPresion = new HashSet<string>(
                Db.T("HtaPacientes").Filas.Keys.Select(Txt.Cedula));

            List<Fila> lista = new List<Fila>();
            // Only an exact normalized "INACTIVO" excludes a worker. Blank or other states are
            // included.
            foreach (Registro t in Db.T("Nomina").Filas.Values.Where(x => Txt.Norm(x["ESTADO"]) != "INACTIVO"))
            {
                string ced = Txt.Cedula(t["CEDULA"]);
                List<Tuple<string, DateTime, string>> diags;
                // Missing entries leave diags and riesgos null and ultimaS at DateTime.MinValue.
                // All three cases are handled below.
                porCed.TryGetValue(ced, out diags);
                HashSet<string> riesgos;
                riesgosDe.TryGetValue(Txt.Norm(t["PUESTO_TRABAJO"]), out riesgos);
                DateTime ultimaS;
                ultimaSalon.TryGetValue(ced, out ultimaS);

                foreach (Programa p in Programas)
                {
                    List<Tuple<string, DateTime, string>> event_ = (diags ?? new List<Tuple<string, DateTime, string>>())
                        .Where(d => p.Cie.Any(c => Coincide(d.Item1, c))).ToList();
                    bool porDiag = event_.Count > 0 || (p.Nombre.StartsWith("Cardiovascular") && protocoloPresion.Contains(ced));
                    // Exposure counts only when requested and the job exists in the matrix. An
                    // empty Riesgos array never matches.
                    bool porExp  = incluirExposicion && riesgos != null && p.Riesgos.Any(riesgos.Contains);
                    if (!porDiag && !porExp) continue;

                    // The last control is the newest usable date among the latest ficha and this
                    // program's matching diagnoses. If none passes Seg.HayFecha, it is MinValue.
                    DateTime ult = new[] { ultimaS }.Concat(event_.Select(d => d.Item2)).Where(Seg.HayFecha).DefaultIfEmpty(DateTime.MinValue).Max();
                    Fila f = new Fila {
                        Programa = p.Nombre, Cedula = ced, Nombre = t["NOMBRE COMPLETO"], Area = t["DEPARTAMENTO"], Puesto = t["PUESTO_TRABAJO"],
                        Motivo = porDiag ? "Diagnóstico" + (porExp ? " y exposición" : "") : "Exposición del puesto",
                        Diagnosticos = string.Join("; ", event_.GroupBy(d => d.Item1).Select(g => g.Key + " " + g.OrderByDescending(x => x.Item2).First().Item3).Take(4))
                            + (p.Nombre.StartsWith("Cardiovascular") && protocoloPresion.Contains(ced)
                                ? (event_.Count > 0 ? "; " : "") + "En protocolo de presión arterial" : ""),
                        UltimoControl = ult };
                    // A last control on the 10th, in a 6-month program, is due on the 10th six
                    // months later.
                    f.Proximo = Seg.HayFecha(ult) ? ult.AddMonths(p.Meses) : DateTime.MinValue;
                    f.Dias = Seg.HayFecha(f.Proximo) ? (int)(f.Proximo - hoy).TotalDays : int.MinValue;
                    // With Proximo 20 days away the status is "CONTROL PRÓXIMO", at 31 days "AL
                    // DÍA", and at −1 "CONTROL VENCIDO".
                    f.Estado = !Seg.HayFecha(f.Proximo) ? "SIN CONTROL" : f.Dias < 0 ? "CONTROL VENCIDO" : f.Dias <= 30 ? "CONTROL PRÓXIMO" : "AL DÍA";
                    lista.Add(f);
                }
            }
            // Within each program, rows are ordered overdue, then no control, then upcoming, then
            // up to date, and by name inside each group.
            return lista.OrderBy(f => f.Programa).ThenBy(f => f.Estado == "CONTROL VENCIDO" ? 0 : f.Estado == "SIN CONTROL" ? 1 : f.Estado == "CONTROL PRÓXIMO" ? 2 : 3).ThenBy(f => f.Nombre).ToList();
        }
    }
}
