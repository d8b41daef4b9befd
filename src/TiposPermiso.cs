using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;

namespace Calnevex
{
    /// <summary>Catálogo editable de los tipos de reposo y permiso médico (TTHH los administra).
    /// Cada tipo dice cómo se cuenta: por días o por horas. Se siembra por defecto la primera vez
    /// y desde entonces mandan los datos de la hoja TIPOS_REPOSO_DETALLE.</summary>
    public static class TiposPermiso
    {
        /// <summary>Hoja donde vive el catálogo: nombre, categoría, unidad, lo que paga y los
        /// días/horas fijas (override editable de lo que conoce el programa).</summary>
        public const string DETALLE = "TIPOS_REPOSO_DETALLE";

        // Categorías y unidades de cómputo.
        public const string COMUN = "COMÚN", LABORAL = "LABORAL", MATERNIDAD = "MATERNIDAD",
                            PATERNIDAD = "PATERNIDAD", SIN_SUELDO = "SIN SUELDO";
        public const string DIAS = "DÍAS", HORAS = "HORAS";
        public const double HorasJornada = 8.0;

        public class Tipo { public string Nombre = "", Grupo = COMUN, Unidad = DIAS, Paga = "";
                            public double DiasFijos, HorasFijas; public bool Activo = true; }

        /// <summary>
        /// Turns a comma into a dot, so "0,5" reads as 0.5; empty or unparseable text gives 0.
        /// </summary>
        static double Num(string s) { double d; return double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0; }

        static string Col(string[] f, int i) => i < f.Length ? (f[i] ?? "").Trim() : "";

        /// <summary>
        /// A blank category or unit falls back to COMÚN and DÍAS. Only "NO" in the seventh column
        /// marks a type inactive; blank or missing means active.
        /// </summary>
        static Tipo DeFila(string[] f) => new Tipo {
            Nombre = Col(f, 0), Grupo = Col(f, 1) != "" ? Col(f, 1) : COMUN,
            Unidad = Col(f, 2) != "" ? Col(f, 2) : DIAS, Paga = Col(f, 3),
            DiasFijos = Num(Col(f, 4)), HorasFijas = Num(Col(f, 5)), Activo = Txt.Norm(Col(f, 6)) != "NO" };

        /// <summary>Catálogo con cache de 5 minutos: la pantalla revisa tipos muchas veces.</summary>
        static List<Tipo> cache; static DateTime cacheHora;

        public static List<Tipo> Todos()
        {
            // Sheet edits saved elsewhere can take up to 5 minutes to show; only Sembrar clears
            // the cache early.
            if (cache != null && (DateTime.Now - cacheHora).TotalMinutes < 5) return cache;
            List<string[]> filas;
            // A read failure counts as an empty sheet, so the built-in catalog is used instead of
            // throwing.
            try { filas = Db.LeerCatalogo(DETALLE); } catch { filas = new List<string[]>(); }
            // An empty sheet falls back to the defaults, and they stay cached for the full 5
            // minutes.
            if (filas.Count == 0) filas = Defecto.ToList();          // antes de sembrar / sin hoja
            // Rows with a blank name are dropped, so they never match in De.
            cache = filas.Select(DeFila).Where(t => t.Nombre != "").ToList();
            cacheHora = DateTime.Now;
            return cache;
        }

        public static Tipo De(string nombre)
        {
            string n = Txt.Norm(nombre);
            var fijo = Todos().FirstOrDefault(x => Txt.Norm(x.Nombre) == n);
            if (fijo != null) return fijo;
            // Tipo libre o de otra época: se infiere de las palabras clave del nombre.
            var t = new Tipo { Nombre = nombre ?? "" };
            // Order matters: maternity is checked first. 94 is the 84 days plus 10 extra days for
            // a multiple birth.
            if (n.Contains(MATERNIDAD)) { t.Grupo = MATERNIDAD; t.DiasFijos = n.Contains("MULTIPLE") ? 94 : 84; }
            else if (n.Contains(PATERNIDAD)) { t.Grupo = PATERNIDAD; t.DiasFijos = 10; }
            else if (n.Contains(SIN_SUELDO)) t.Grupo = SIN_SUELDO;
            else if (n.Contains("ACCIDENTE") || n.Contains("RIESGO") || n.Contains("PROFESIONAL") || n.Contains(LABORAL)) t.Grupo = LABORAL;
            // The unit is decided apart from the category. Half a day is 4 of the 8 workday hours.
            if (n.Contains("HORA") || n.Contains("MEDIA JORNADA"))
            { t.Unidad = HORAS; if (n.Contains("MEDIA JORNADA")) t.HorasFijas = 4; }
            return t;
        }

        /// <summary>Un reposo (o un registro viejo en la hoja) cuyo tipo se cuenta por horas.</summary>
        public static bool PorHoras(Registro h)
        {
            double d = h.Num("DÍAS REPOSO");
            // Any amount strictly between 0 and 1 day counts as hours, even for a type counted by
            // days.
            return De(h["TIPO REPOSO"]).Unidad == HORAS || (d > 0 && d < 1);
        }
        /// <summary>
        /// Days are stored as fractions of an 8-hour day: 0.5 gives 4 hours and 0.3125 gives 2.5.
        /// </summary>
        public static double Horas(Registro h) { return Math.Round(h.Num("DÍAS REPOSO") * HorasJornada, 2); }

        public static string Duracion(Registro h)
        {
            if (PorHoras(h))
            {
                double hr = Horas(h); TimeSpan ini = Seg.Hora(h["HORA REPOSO"]);
                // A 00:00 start shows no range. With an 08:00 start and 4 hours, the range reads
                // 08:00 to 12:00.
                return hr.ToString("0.##") + " hora(s)" + (ini != TimeSpan.Zero ? " (" + Seg.HoraTxt(ini) + " a " + Seg.HoraTxt(ini.Add(TimeSpan.FromHours(hr))) + ")" : "");
            }
            return h.Num("DÍAS REPOSO").ToString("0.##") + " día(s)";
        }

        // Catálogo por defecto: categoría, unidad y cómo se paga.
        // Los marcados SI en la columna ACTIVO también se ofrecen como opción corta en el formulario.
        static readonly string[][] Defecto =
        {
            new[]{"PERMISO MEDICO DISPENSARIO", COMUN, DIAS, "Empresa 100 %", "", "", "SI"},
            new[]{"P. MEDICO MEDIA JORNADA", COMUN, HORAS, "Empresa 100 %", "", "4", "SI"},
            new[]{"PERMISO MEDICO POR HORAS", COMUN, HORAS, "Empresa 100 %", "", "", "SI"},
            new[]{"ENFERMEDAD CON IESS DE 1 A 3 DIAS", COMUN, DIAS, "Empresa (días 1 a 3)", "", "", "SI"},
            new[]{"ENFERMEDAD CON IESS APARTIR DEL 4TO  DIA", COMUN, DIAS, "IESS 75 % desde el día 4", "", "", "SI"},
            new[]{"PERMISO IESS", COMUN, DIAS, "IESS", "", "", "SI"},
            new[]{"ENFERMEDAD PARTICULAR", COMUN, DIAS, "Según política de la empresa", "", "", "SI"},
            new[]{"ENFERMEDAD MSP", COMUN, DIAS, "Según política de la empresa", "", "", "SI"},
            new[]{"ACCIDENTE LABORAL / DESDE DIA 2  HASTA ALTA / PAGO 25%", LABORAL, DIAS, "IESS 75 % + empresa 25 %", "", "", "SI"},
            new[]{"ENFERMEDAD PROFESIONAL", LABORAL, DIAS, "IESS Riesgos del Trabajo", "", "", "SI"},
            new[]{"MATERNIDAD PARTO NORMAL - CON IESS / 12 SEMANAS / PAGO 25%", MATERNIDAD, DIAS, "IESS 75 % + empresa 25 % (12 aportaciones seguidas)", "84", "", "SI"},
            new[]{"MATERNIDAD PARTO NORMAL - SIN IESS NO TIENE 12 APORTES / PAGO 100%", MATERNIDAD, DIAS, "Empresa 100 % (no tiene 12 aportaciones)", "84", "", "SI"},
            new[]{"MATERNIDAD PARTO MULTIPLE / 10 DIAS EXTRAS / PAGO 25%", MATERNIDAD, DIAS, "IESS 75 % + empresa 25 % (12 semanas + 10 días)", "94", "", "SI"},
            new[]{"PATERNIDAD", PATERNIDAD, DIAS, "Empresa 100 % (10 días; 15 por cesárea o parto múltiple)", "10", "", "SI"},
            new[]{"PERMISO MEDICO SIN SUELDO", SIN_SUELDO, DIAS, "No se paga", "", "", "SI"},
            new[]{"PERMISO SIN SUELDO", SIN_SUELDO, DIAS, "No se paga", "", "", "SI"},
            // Tipos anteriores que se conservan solo en el detalle:
            new[]{"ENFERMEDAD GENERAL (IESS)", COMUN, DIAS, "IESS 75 % desde el día 4", "", "", "NO"},
            new[]{"ENFERMEDAD GENERAL (DM)", COMUN, DIAS, "Empresa 100 %", "", "", "NO"},
            new[]{"MATERNIDAD", MATERNIDAD, DIAS, "IESS 75 % + empresa 25 %", "84", "", "NO"},
            new[]{"PERMISO MÉDICO POR HORAS", COMUN, HORAS, "Empresa 100 %", "", "", "NO"},
            new[]{"RIESGO DE TRABAJO / ACCIDENTE LABORAL", LABORAL, DIAS, "IESS 75 % + empresa 25 %", "", "", "NO"},
        };

        /// <summary>Primera vez (o si TTHH no ha guardado nada), se siembra el catálogo y
        /// la lista corta que usa el formulario. Devuelve true si sembró.</summary>
        public static bool Sembrar()
        {
            try
            {
                // Any stored value means the catalog was already seeded or saved, so it is never
                // seeded again.
                if (Db.LeerConfig("TIPOS_REPOSO_TTHH") != "") return false;
                using (OleDbConnection cn = Db.Abrir())
                {
                    // Each row is copied, so the saved list does not share arrays with the static
                    // defaults.
                    Db.GuardarCatalogo(cn, DETALLE, Defecto.Select(x => (string[])x.Clone()).ToList());
                    // Las cortas: solo estas se ofrecen en el formulario.
                    Db.GuardarCatalogo(cn, "TIPOS_REPOSO", Defecto.Where(x => x[6] == "SI").Select(x => new[] { x[0] }).ToList());
                }
                // Written last, so if a catalog write throws, the next call tries to seed again.
                Db.GuardarConfig("TIPOS_REPOSO_TTHH", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                cache = null;
                return true;
            }
            catch { return false; }
        }
    }
}
