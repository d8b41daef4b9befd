/*
 * Holds a table of records keyed by a string, with a column list and a lazily built
 * name-to-position lookup.
 */
using System;
using System.Collections.Generic;

namespace Calnevex {
    public class Tabla {
        public string Nombre;
        public string ColClave;
        public string[] Columnas;
        public Dictionary<string, Registro> Filas = new Dictionary<string, Registro>();
        public double UltimaVersion = -1;
        private Dictionary<string, int> idx;

        /// <summary>
        /// The lookup is built on first use and never rebuilt, so later changes to Columnas aren't
        /// seen. Names are trimmed and case-insensitive, a repeated name keeps its first position,
        /// and an unknown name gives -1.
        /// </summary>
        public int Idx(string col) {
            if (idx == null) { idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); for (int i = 0; i < Columnas.Length; i++) if (!idx.ContainsKey(Columnas[i].Trim())) idx[Columnas[i].Trim()] = i; }
            int i2; return idx.TryGetValue(col, out i2) ? i2 : -1;
        }

        public Registro Nuevo(string clave) {
            Registro r = new Registro { Clave = clave, T = this, Raw = new string[Columnas.Length] };
            // Every cell starts as "", the encoding of an empty value.
            for (int i = 0; i < r.Raw.Length; i++) r.Raw[i] = "";
            r.Set(ColClave, clave);
            return r;
        }
    }
}
