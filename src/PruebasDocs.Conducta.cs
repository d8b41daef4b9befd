using System.Collections.Generic;
using System.Linq;
namespace Calnevex
{
    // Conducta tomada tras una prueba de detección, con los mismos textos que marca SeccionConducta.
    public static partial class PruebasDocs
    {
        /// <summary>Acciones de la prueba: confirmatoria, derivación, suspensión y las CONDUCTAS
        /// marcadas (de Pruebas.Conductas); «Ninguna» si no hay ninguna.</summary>
        public static List<string> Conducta(Registro r)
        {
            List<string> l = new List<string>();
            if (r["CONFIRMATORIA"] != "") l.Add("Prueba confirmatoria en laboratorio");
            if (Farmacia.Si(r["DERIVADO"])) l.Add("Derivación al programa / tratamiento");
            if (Farmacia.Si(r["SUSPENSION"])) l.Add("Suspensión de actividad de riesgo");
            // CONDUCTAS se guarda como lista separada por comas (FormPrueba).
            List<string> c = r["CONDUCTAS"].Split(',').Select(x => x.Trim()).ToList();
            l.AddRange(Pruebas.Conductas.Where(c.Contains));
            if (l.Count == 0) l.Add("Ninguna");
            return l;
        }
    }
}
