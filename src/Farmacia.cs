using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Reglas del módulo de farmacia: el "dueño" del stock. Toda variación de stock es un
    /// registro en FarMovimientos (kardex inmutable): el saldo se calcula sumando esos
    /// registros y NO se guarda en ninguna tabla. Cero saldos en otras tablas → imposible
    /// que se desincronicen.
    ///
    /// Convención: Todo movimiento está expresado en la unidad base del producto
    /// (la de prescribir: tableta, frasco, par…) con CANTIDAD positiva = entrada y
    /// negativa = salida. El registro guarda el lote (con su vencimiento) que se movió.
    /// Los datos de CONTEXTO (quién/empresa/área en CONSUMO, receta en DESPACHO) también
    /// viven en el movimiento: así el kardex es la única fuente.
    /// </summary>
    public static class Farmacia
    {
        // ── tipos de movimiento ────────────────────────────────────────────────
        public const string INGRESO     = "INGRESO";
        public const string DESPACHO    = "DESPACHO_RECETA";
        public const string CONSUMO     = "CONSUMO";
        public const string TRANSFERENCIA = "TRANSFERENCIA";
        public const string AJUSTE      = "AJUSTE";
        public const string BAJA        = "BAJA";
        public const string DEVOLUCION  = "DEVOLUCION";

        public static readonly string[] TiposMov =
            { INGRESO, DESPACHO, CONSUMO, TRANSFERENCIA, AJUSTE, BAJA, DEVOLUCION };

        public static readonly string[] Categorias = { "MEDICAMENTO", "INSUMO" };
        public static readonly string[] Origenes = { "COMPRA", "IESS", "DONACIÓN" };

        /// <summary>Formas farmacéuticas.</summary>
        public static readonly string[] Formas =
            { "TABLETA", "CÁPSULA", "JARABE", "SUSPENSIÓN", "AMPOLLA", "VIAL", "CREMA", "UNGÜENTO",
              "GEL", "GOTAS", "SOLUCIÓN", "SUERO", "SPRAY", "SUPOSITORIO", "INHALADOR", "INSUMO", "OTRO" };

        /// <summary>Unidad de prescripción y de medida del stock.</summary>
        public static readonly string[] Unidades =
            { "TABLETA", "CÁPSULA", "UNIDAD", "AMPOLLA", "ML", "FRASCO", "TUBO", "SOBRE", "PAR", "CAJA", "ROLLO", "METRO" };

        public static readonly string[] TiposBodega =
            { "FARMACIA", "BOTIQUÍN BARCO", "BOTIQUÍN ÁREA", "BOTIQUÍN VEHÍCULO", "AMBULANCIA" };

        /// <summary>Alerta por lote antes del vencimiento.</summary>
        public const int DiasPorVencer = 90;

        /// <summary>Alerta de equipo antes del próximo mantenimiento o calibración.</summary>
        public const int DiasEquipo = 30;

        // ── tablas ─────────────────────────────────────────────────────────────
        public const string PRODUCTOS = "FarProductos";
        public const string BODEGAS = "FarBodegas";
        public const string DOTACION = "FarDotacion";
        public const string MOVIMIENTOS = "FarMovimientos";
        public const string RECETAS = "FarRecetas";
        public const string ITEMS = "FarRecetaItems";
        public const string EQUIPOS = "FarEquipos";
        public const string EQ_HIST = "FarEquipoHistorial";
        public const string PRESUPUESTO = "FarPresupuesto";

        public static readonly string[] Tablas =
            { PRODUCTOS, BODEGAS, DOTACION, MOVIMIENTOS, RECETAS, ITEMS, EQUIPOS, EQ_HIST, PRESUPUESTO };

        public static Tabla T(string n) { return Db.T(n); }

        public static void Sincronizar() { Db.Sincronizar(Tablas); }

        private static string Ini()
        {
            if (Sesion.Usuario != null) return Sesion.Usuario.Iniciales;
            return Db.Usuario;   // sin sesión iniciada
        }

        private static readonly Random rnd = new Random();
        private static string ultimoSegundo = "";
        private static readonly HashSet<int> sufijosUsados = new HashSet<int>();
        public static string NuevaClave(string prefijo)
        {
            // Second-level precision plus a random 0–9999 suffix: within one second this process
            // skips suffixes it has already issued, so its keys do not repeat. The lock exists
            // because Random is not thread-safe.
            lock (rnd)
            {
                while (true)
                {
                    string seg = DateTime.Now.ToString("yyyyMMddHHmmss");
                    if (seg != ultimoSegundo) { ultimoSegundo = seg; sufijosUsados.Clear(); }
                    int suf = rnd.Next(0, 10000);
                    if (sufijosUsados.Add(suf)) return prefijo + seg + "-" + suf.ToString("0000");
                }
            }
        }

        public static bool Si(string v) { return Txt.Norm(v).StartsWith("S"); }

        // ── catálogo y bodegas ─────────────────────────────────────────────────
        public static IEnumerable<Registro> Productos { get { return T(PRODUCTOS).Filas.Values; } }
        public static IEnumerable<Registro> Bodegas { get { return T(BODEGAS).Filas.Values; } }

        public static Registro Producto(string cod)
        {
            Registro r;
            return cod != null && T(PRODUCTOS).Filas.TryGetValue(cod, out r) ? r : null;
        }

        public static Registro Bodega(string cod)
        {
            Registro r;
            return cod != null && T(BODEGAS).Filas.TryGetValue(cod, out r) ? r : null;
        }

        /// <summary>Productos no inactivados, ordenados por nombre (alimenta desplegables).</summary>
        public static List<Registro> ProductosActivos()
        {
            return Productos.Where(p => p["ACTIVO"] == "" || Si(p["ACTIVO"]))
                .OrderBy(p => p["NOMBRE"]).ToList();
        }

        /// <summary>Bodegas activas: primero las farmacias.</summary>
        public static List<Registro> BodegasActivas()
        {
            return Bodegas.Where(b => b["ACTIVA"] == "" || Si(b["ACTIVA"]))
                .OrderBy(b => b["TIPO"] == "FARMACIA" ? 0 : 1).ThenBy(b => b["NOMBRE"]).ToList();
        }

        /// <summary>Medicamento del IESS: gratuito y prohibida su venta (sale con costo cero).</summary>
        public static bool EsIess(Registro p)
        {
            return p != null && (Txt.Norm(p["ORIGEN"]) == "IESS" || Si(p["PROHIBIDA_VENTA"]));
        }

        /// <summary>Nombre + concentración + forma, para desplegar en listas.</summary>
        public static string Descripcion(Registro p)
        {
            if (p == null) return "";
            string d = p["NOMBRE"];
            if (p["CONCENTRACION"] != "") d += " " + p["CONCENTRACION"];
            if (p["FORMA"] != "" && p["FORMA"] != "INSUMO") d += " " + p["FORMA"].ToLowerInvariant();
            return d;
        }

        public static string Etiqueta(Registro p)
        {
            return Descripcion(p) + "  [" + p.Clave + "]" + (EsIess(p) ? "  · IESS" : "");
        }

        public static string NombreBodega(string cod)
        {
            Registro b = Bodega(cod);
            return b != null ? b["NOMBRE"] : cod;
        }

        /// <summary>Siguiente código correlativo: MED-0001 / INS-0001.</summary>
        public static string SiguienteCodigo(string categoria)
        {
            string t = Txt.Norm(categoria) == "INSUMO" ? "INS-" : "MED-";
            int max = 0;
            foreach (string k in T(PRODUCTOS).Filas.Keys)
            {
                int n;
                // Keys with a non-numeric suffix are ignored. Example: MED-0001 and MED-0007 →
                // MED-0008; the numbering follows the highest number, not the row count.
                if (k.StartsWith(t) && int.TryParse(k.Substring(t.Length), out n) && n > max) max = n;
            }
            return t + (max + 1).ToString("0000");
        }

        // ── bodegas base y bodega por defecto ──────────────────────────────────

        /// <summary>Crea las bodegas base si la tabla está vacía.</summary>
        public static void AsegurarBodegasBase()
        {
            // Runs only on an empty table; it does not restore a base store that was deleted
            // later.
            if (T(BODEGAS).Filas.Count > 0) return;

            string[][] bases =
            {
                new[] { "FAR-DM", "Farmacia del dispensario (DM)" },
                new[] { "FAR-IESS", "Farmacia IESS" }
            };
            foreach (string[] bd in bases)
            {
                Registro r = T(BODEGAS).Nuevo(bd[0]);
                r.Set("NOMBRE", bd[1]);
                r.Set("TIPO", "FARMACIA");
                r.Set("UBICACION", "Dispensario médico");
                r.Set("ACTIVA", "SI");
                Db.Guardar(r, false);
            }
        }

        /// <summary>Farmacia por defecto: la IESS si la dependencia es del IESS, si no la del
        /// dispensario; si esa no existe, la primera farmacia activa.</summary>
        public static string FarmaciaDe(string dependencia)
        {
            string d = Txt.Norm(dependencia);
            string por = d.Contains("IESS") ? "FAR-IESS" : "FAR-DM";
            // If the preferred store does not exist and there is no active pharmacy at all, the
            // code is returned anyway, even though it has no row.
            if (Bodega(por) != null) return por;

            Registro m = BodegasActivas().FirstOrDefault(b => b["TIPO"] == "FARMACIA");
            return m != null ? m.Clave : por;
        }

        // ── saldos (derivados del kardex) ──────────────────────────────────────

        /// <summary>Stock real: para cada bodega × producto × lote, la suma de su kardex.
        /// El vencimiento se toma del movimiento que lo registró.</summary>
        public static List<LoteStock> Stock()
        {
            // La clave envuelve a los tres campos: el mismo lote puede existir en varias bodegas y,
            // si falta la bodega en la llave, sus existencias de distintos sitios se sumarían.
            Dictionary<string, LoteStock> por = new Dictionary<string, LoteStock>();
            foreach (Registro m in T(MOVIMIENTOS).Filas.Values)
            {
                // The '|' separator assumes that store, product and lot codes never contain that
                // character; otherwise two different keys could merge.
                string k = m["BODEGA"] + "|" + m["PRODUCTO"] + "|" + m["LOTE"];
                LoteStock s;
                if (!por.TryGetValue(k, out s))
                    por[k] = s = new LoteStock { Bodega = m["BODEGA"], Producto = m["PRODUCTO"], Lote = m["LOTE"] };
                s.Cantidad += m.Num("CANTIDAD");
                DateTime v = m.Fecha("VENCIMIENTO");
                // The first movement with a date fixes the lot's expiry; later dates for the same
                // lot are ignored.
                if (Seg.HayFecha(v) && !Seg.HayFecha(s.Vence)) s.Vence = v;
            }
            // The sum is rounded to 4 decimals so that floating-point residue (0.1 + 0.2) does not
            // leave ghost balances.
            foreach (LoteStock s in por.Values) s.Cantidad = Math.Round(s.Cantidad, 4);
            return por.Values.ToList();
        }

        /// <summary>Stock de un producto en una bodega (todas las bodegas si no se indica).</summary>
        public static double StockDe(List<LoteStock> stock, string bodega, string producto)
        {
            return stock.Where(l => l.Producto == producto && (bodega == null || l.Bodega == bodega))
                .Sum(l => l.Cantidad);
        }

        /// <summary>Lotes con existencia de un producto en una bodega, en orden FEFO: primero
        /// los que vencen antes; los que no tienen vencimiento, al final.</summary>
        public static List<LoteStock> LotesFefo(List<LoteStock> stock, string bodega, string producto, bool incluirVencidos = false)
        {
            // Lots at or below 0.00001 are excluded, so a negative lot never appears in FEFO; lots
            // with no date go last because they are sorted as DateTime.MaxValue.
            return stock.Where(l => l.Bodega == bodega && l.Producto == producto && l.Cantidad > 0.00001
                    && (incluirVencidos || !Vencido(l)))
                .OrderBy(l => Seg.HayFecha(l.Vence) ? l.Vence : DateTime.MaxValue).ThenBy(l => l.Lote)
                .ToList();
        }

        /// <summary>Disponible para despachar: solo lotes NO vencidos.</summary>
        public static double Disponible(List<LoteStock> stock, string bodega, string producto)
        {
            return LotesFefo(stock, bodega, producto).Sum(l => l.Cantidad);
        }

        public static bool Vencido(LoteStock l)
        {
            // A lot expiring today still counts as valid; it is counted as expired from the next
            // day.
            return Seg.HayFecha(l.Vence) && l.Vence.Date < DateTime.Today;
        }

        // ── mínimos y dotación ─────────────────────────────────────────────────

        /// <summary>Mínimo de una bodega para un producto: primero el de su dotación
        /// específica; si no, el mínimo general del catálogo — pero solo aplica a la FARMACIA
        /// (el mínimo de un botiquín sale de su dotación, si no toda bodega parecería "bajo
        /// mínimo" de todo lo que el catálogo marca para farmacia).</summary>
        public static double MinimoDe(string bodega, string producto)
        {
            Registro d;
            // A dotación row with a minimum of 0 does not count as configured and falls through to
            // the general rule.
            if (T(DOTACION).Filas.TryGetValue(bodega + "|" + producto, out d) && d.Num("MINIMO") > 0) return d.Num("MINIMO");
            Registro b = Bodega(bodega);
            if (b != null && b["TIPO"] == "FARMACIA")
            {
                Registro p = Producto(producto);
                if (p != null) return p.Num("STOCK_MINIMO");
            }
            return 0;
        }

        public static List<Registro> DotacionDe(string bodega)
        {
            return T(DOTACION).Filas.Values.Where(d => d["BODEGA"] == bodega)
                .OrderBy(d => Descripcion(Producto(d["PRODUCTO"]))).ToList();
        }

        /// <summary>Guarda la dotación de una bodega desde la grilla y saca las filas de esa
        /// bodega que ya no vienen en ella.</summary>
        public static void GuardarDotacion(string bodega, List<string[]> filas)
        {
            Db.Sincronizar(DOTACION);
            HashSet<string> nuevas = new HashSet<string>(filas.Select(f => bodega + "|" + f[0]));
            List<Registro> lote = new List<Registro>();
            foreach (string[] f in filas)
            {
                string cl = bodega + "|" + f[0];
                Registro r = T(DOTACION).Filas.ContainsKey(cl) ? T(DOTACION).Filas[cl].Copia() : T(DOTACION).Nuevo(cl);
                r.Set("BODEGA", bodega); r.Set("PRODUCTO", f[0]);
                r.Set("DOTACION", Num(f[1]));
                r.Set("MINIMO", Num(f[2]));
                lote.Add(r);
            }
            Db.GuardarVarios(T(DOTACION), lote);

            // The rows for this store that are missing from the grid are deleted after saving the
            // new ones; the query is materialised with ToList before deleting inside the loop.
            foreach (Registro q in T(DOTACION).Filas.Values.Where(d => d["BODEGA"] == bodega && !nuevas.Contains(d.Clave)).ToList())
                Db.Guardar(q, true);
        }

        public static double Num(string s)
        {
            double d;
            // The comma is turned into a point and parsed with InvariantCulture, so "0,5" and
            // "0.5" both give 0.5; anything that cannot be read counts as 0.
            return double.TryParse((s ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        // ── escritura de movimientos ───────────────────────────────────────────

        private static Registro Mov(string tipo, string bodega, Registro prod, string lote, DateTime vence, double cantidad)
        {
            Registro m = T(MOVIMIENTOS).Nuevo(NuevaClave("MOV-"));
            m.Set("FECHA", DateTime.Now);
            m.Set("TIPO", tipo);
            m.Set("PRODUCTO", prod.Clave);
            m.Set("LOTE", lote ?? "");
            if (Seg.HayFecha(vence)) m.Set("VENCIMIENTO", vence.Date);
            m.Set("CANTIDAD", Math.Round(cantidad, 4));
            m.Set("BODEGA", bodega);
            m.Set("COSTO_UNITARIO", EsIess(prod) ? 0 : prod.Num("COSTO_UNITARIO"));
            m.Set("USUARIO", Ini());
            return m;
        }

        /// <summary>Entrada/compra: suma stock. Actualiza el costo unitario del catálogo si el
        /// del documento difiere.</summary>
        public static Registro Ingreso(string bodega, string producto, string lote, DateTime vence,
                                       double cantidad, double costo, string documento, string proveedor, string obs)
        {
            Registro prod = Producto(producto);
            if (prod == null) throw new Exception("Producto no encontrado: " + producto);
            if (cantidad <= 0) throw new Exception("La cantidad debe ser mayor que cero.");

            // IESS products come in at cost 0 and never overwrite the catalogue cost.
            if (EsIess(prod)) costo = 0;
            // The catalogue is updated on a copy before the movement is created, so Mov takes the
            // new cost for this incoming movement.
            if (costo > 0 && Math.Abs(costo - prod.Num("COSTO_UNITARIO")) > 0.00001)
            {
                Registro actual = prod.Copia();
                actual.Set("COSTO_UNITARIO", costo);
                Db.Guardar(actual, false);
                prod = actual;
            }

            Registro m = Mov(INGRESO, bodega, prod, lote, vence, cantidad);
            m.Set("DOCUMENTO", documento ?? "");
            m.Set("PROVEEDOR", proveedor ?? "");
            m.Set("OBSERVACIONES", obs ?? "");
            Db.Guardar(m, false);
            return m;
        }

        /// <summary>Salida desde una bodega repartida por FEFO entre sus lotes (los vencidos
        /// solo si se pide). Si los lotes no alcanzan, el resto sale SIN LOTE: el despacho no
        /// se detiene; se corrige después con un ajuste. Devuelve los movimientos.</summary>
        private static List<Registro> Salida(List<LoteStock> stock, string tipo, string bodega, Registro prod,
                                             double cantidad, Action<Registro> completar, bool incluirVencidos = false)
        {
            List<Registro> movs = new List<Registro>();
            double resta = cantidad;
            foreach (LoteStock l in LotesFefo(stock, bodega, prod.Clave, incluirVencidos))
            {
                // The 0.00001 tolerance absorbs floating-point residue from decimal quantities
                // such as 0.5, so no movements of nearly zero are created.
                if (resta <= 0.00001) break;
                double tomo = Math.Min(resta, l.Cantidad);
                // Each lot taken becomes its own negative movement with that lot's expiry, so one
                // request can produce several kardex rows.
                Registro m = Mov(tipo, bodega, prod, l.Lote, l.Vence, -tomo);
                completar(m); movs.Add(m);
                // The shared LoteStock list is decremented in place, so later calls in the same
                // operation (other lines or products) do not take again from an already used lot.
                l.Cantidad -= tomo; resta -= tomo;
            }
            // Whatever the lots cannot cover still leaves as a SIN LOTE movement with no expiry,
            // which drives the balance negative and raises the NEGATIVO alert. Example: lots 3 + 2
            // for a request of 7 → -3, -2 and -2 SIN LOTE.
            if (resta > 0.00001)
            {
                Registro m2 = Mov(tipo, bodega, prod, "SIN LOTE", DateTime.MinValue, -resta);
                completar(m2); movs.Add(m2);
            }
            return movs;
        }

        /// <summary>Consumo interno (curación, procedimiento, botiquín de área). Los productos
        /// del IESS salen con costo cero.</summary>
        public static List<Registro> Consumo(string bodega, string producto, double cantidad,
                                              string cedula, string paciente, string obs, List<LoteStock> stock = null)
        {
            Registro prod = Producto(producto);
            if (prod == null) throw new Exception("Producto no encontrado: " + producto);
            if (stock == null) stock = Stock();
            Registro bd = Bodega(bodega);
            List<Registro> movs = Salida(stock, CONSUMO, bodega, prod, cantidad, m =>
            {
                m.Set("EMPRESA_CARGO", bd != null ? bd["EMPRESA"] : "");
                m.Set("AREA", bd != null ? bd["UBICACION"] : "");
                m.Set("CEDULA", cedula ?? "");
                m.Set("PACIENTE", paciente ?? "");
                m.Set("OBSERVACIONES", obs ?? "");
            });
            Db.GuardarVarios(T(MOVIMIENTOS), movs);
            return movs;
        }

        /// <summary>Consumo cargado a un colaborador: el paciente —nombre, cédula, empresa,
        /// área— y el documento de soporte viajan sellados en el propio movimiento.</summary>
        public static List<Registro> ConsumoColaborador(string bodega, string producto, double cantidad,
            Paciente pac, string documento, string obs)
        {
            Registro prod = Producto(producto);
            if (prod == null) throw new Exception("El insumo " + producto + " no está en el catálogo de farmacia.");
            List<Registro> movs = Salida(Stock(), CONSUMO, bodega, prod, cantidad, m =>
            {
                m.Set("EMPRESA_CARGO", pac.Empresa);
                m.Set("AREA", pac.Area);
                m.Set("CEDULA", pac.Cedula);
                m.Set("PACIENTE", pac.Nombre);
                m.Set("DOCUMENTO", documento ?? "");
                m.Set("OBSERVACIONES", obs ?? "");
            });
            Db.GuardarVarios(T(MOVIMIENTOS), movs);
            return movs;
        }

        /// <summary>¿Ya se descontó? Busca un consumo con ese documento en el kardex.</summary>
        public static bool YaDescontado(string documento)
        {
            return !string.IsNullOrEmpty(documento) &&
                T(MOVIMIENTOS).Filas.Values.Any(m => m["DOCUMENTO"] == documento && m["TIPO"] == CONSUMO);
        }

        /// <summary>Transferencia entre bodegas: mismo número de GRUPO, sale de una y entra a otra.</summary>
        public static List<Registro> Transferencia(string origen, string destino,
            List<KeyValuePair<string, double>> items, string obs)
        {
            if (origen == destino) throw new Exception("La bodega de origen y destino son la misma.");
            // A single stock snapshot is shared by all the items, so a product repeated in the
            // list does not take twice from the same lot.
            List<LoteStock> stock = Stock();
            string grupo = NuevaClave("TRF-");
            List<Registro> movs = new List<Registro>();
            // Items with a quantity of zero or less, and products missing from the catalogue, are
            // skipped without an error.
            foreach (KeyValuePair<string, double> it in items.Where(i => i.Value > 0))
            {
                Registro prod = Producto(it.Key);
                if (prod == null) continue;
                foreach (Registro salida in Salida(stock, TRANSFERENCIA, origen, prod, it.Value, m =>
                {
                    m.Set("GRUPO", grupo); m.Set("OBSERVACIONES", "A " + NombreBodega(destino) + (string.IsNullOrEmpty(obs) ? "" : ". " + obs));
                }))
                {
                    movs.Add(salida);
                    // La entrada conserva el lote y el vencimiento que salieron.
                    Registro entrada = Mov(TRANSFERENCIA, destino, prod, salida["LOTE"], salida.Fecha("VENCIMIENTO"), -salida.Num("CANTIDAD"));
                    entrada.Set("GRUPO", grupo); entrada.Set("OBSERVACIONES", "De " + NombreBodega(origen) + (string.IsNullOrEmpty(obs) ? "" : ". " + obs));
                    movs.Add(entrada);
                }
            }
            Db.GuardarVarios(T(MOVIMIENTOS), movs);
            return movs;
        }

        /// <summary>Ajuste manual de stock de un lote (+/-); o baja (daño, vencido, merma).</summary>
        public static Registro AjusteOBaja(string tipo, string bodega, string producto, string lote,
                                           DateTime vence, double delta, string obs)
        {
            Registro prod = Producto(producto);
            if (prod == null) throw new Exception("Producto no encontrado: " + producto);
            // A BAJA always subtracts, whatever sign the caller passes; AJUSTE keeps the sign it
            // is given.
            if (tipo == BAJA && delta > 0) delta = -delta;
            Registro m = Mov(tipo, bodega, prod, lote, vence, delta);
            m.Set("OBSERVACIONES", obs ?? "");
            Db.Guardar(m, false);
            return m;
        }

        /// <summary>Conteo físico del botiquín: anota contra el teórico la diferencia de cada
        /// producto (un consumo si falta, un ajuste si sobra). Devuelve cuántos productos
        /// generaron movimiento.</summary>
        public static int RegistrarConteo(string bodega, Dictionary<string, double> contado, string obs)
        {
            List<LoteStock> stock = Stock();
            int ajustados = 0;
            List<Registro> movs = new List<Registro>();
            Registro bd = Bodega(bodega);
            foreach (KeyValuePair<string, double> kv in contado)
            {
                Registro prod = Producto(kv.Key);
                if (prod == null) continue;
                // The theoretical stock counts every lot, negatives and expired included, so that
                // the count difference leaves the total exactly at the counted figure. Example:
                // theoretical 10, counted 7 → a 3-unit consumption.
                double teor = StockDe(stock, bodega, kv.Key);
                double d = kv.Value - teor;
                // A difference under 0.00001 counts as a match and produces no movement and no
                // count in the result.
                if (Math.Abs(d) < 0.00001) continue;

                if (d < 0)
                {
                    // Falta: consumo, incluidos los lotes vencidos.
                    movs.AddRange(Salida(stock, CONSUMO, bodega, prod, -d, m =>
                    {
                        m.Set("EMPRESA_CARGO", bd != null ? bd["EMPRESA"] : "");
                        m.Set("AREA", bd != null ? bd["UBICACION"] : "");
                        m.Set("OBSERVACIONES", "Conteo del botiquín" + (string.IsNullOrEmpty(obs) ? "" : ": " + obs));
                    }, true));
                }
                else
                {
                    LoteStock l = stock.Where(x => x.Bodega == bodega && x.Producto == kv.Key)
                        .OrderByDescending(x => x.Cantidad).FirstOrDefault();
                    // A surplus goes to the lot with the largest balance, vencidos included; if
                    // the product has no lot in this store the surplus is booked as SIN LOTE with
                    // no expiry.
                    Registro m = Mov(AJUSTE, bodega, prod, l != null ? l.Lote : "SIN LOTE",
                        l != null ? l.Vence : DateTime.MinValue, d);
                    m.Set("OBSERVACIONES", "Conteo del botiquín (sobrante)" + (string.IsNullOrEmpty(obs) ? "" : ": " + obs));
                    movs.Add(m);
                }
                ajustados++;
            }
            Db.GuardarVarios(T(MOVIMIENTOS), movs);
            return ajustados;
        }

        /// <summary>Lo que le hace falta a un botiquín para volver a su dotación completa.</summary>
        public static List<KeyValuePair<string, double>> Reposicion(string bodega, List<LoteStock> stock)
        {
            return DotacionDe(bodega)
                .Select(d => new KeyValuePair<string, double>(d["PRODUCTO"], Math.Max(0, d.Num("DOTACION") - StockDe(stock, bodega, d["PRODUCTO"]))))
                .Where(kv => kv.Value > 0).ToList();
        }

        /// <summary>Movimientos de un producto (o de una bodega) ordenados por fecha.</summary>
        public static List<Registro> Kardex(string producto, string bodega)
        {
            return T(MOVIMIENTOS).Filas.Values
                .Where(m => (producto == null || m["PRODUCTO"] == producto) && (bodega == null || m["BODEGA"] == bodega))
                .OrderBy(m => m.Fecha("FECHA")).ThenBy(m => m.Clave).ToList();
        }

        // ── recetas (FarRecetas + FarRecetaItems) ──────────────────────────────

        /// <summary>Crea la receta y despacha cada línea de la bodega (FEFO). Cantidades
        /// decimales válidas (0,5). Si un producto no está en el catálogo la línea se
        /// registra igual, con despachado 0.</summary>
        public static Registro CrearReceta(Paciente pac, Registro consulta, List<ItemReceta> items,
            string bodega, Persona medico, string cie, string dx, string obs)
        {
            // Movements and products are synchronised before the stock is calculated, so FEFO and
            // the costs are worked out from the latest kardex and catalogue.
            Db.Sincronizar(MOVIMIENTOS, PRODUCTOS);
            List<LoteStock> stock = Stock();

            Registro rec = T(RECETAS).Nuevo(NuevaClave("REC-"));
            rec.Set("FECHA", DateTime.Now);
            rec.Set("ID_CONSULTA", consulta != null ? consulta.Clave : "");
            rec.Set("CEDULA", pac.Cedula);
            rec.Set("PACIENTE", pac.Nombre);
            rec.Set("EMPRESA", pac.Empresa);
            rec.Set("AREA", pac.Area);
            rec.Set("MEDICO", medico != null ? medico.Iniciales : Ini());
            rec.Set("CIE10", cie ?? "");
            rec.Set("DIAGNOSTICO", dx ?? "");
            rec.Set("BODEGA", bodega);
            rec.Set("ESTADO", "DESPACHADA");
            rec.Set("OBSERVACIONES", obs ?? "");

            List<Registro> locales = new List<Registro>(), mensajes = new List<Registro>();
            double costoTotal = 0;
            int n = 0;
            // Lines with a quantity of zero or less are dropped without getting a number, so N
            // only counts the saved lines.
            foreach (ItemReceta it in items.Where(i => i.Cantidad > 0))
            {
                n++;
                Registro li = T(ITEMS).Nuevo(rec.Clave + "|" + n);
                li.Set("RECETA", rec.Clave);
                li.Set("N", (double)n);
                li.Set("PRODUCTO", it.Producto);
                li.Set("NOMBRE", it.Nombre);
                li.Set("INDICACION", it.Indicacion ?? "");
                li.Set("CANTIDAD", it.Cantidad);

                Registro prod = Producto(it.Producto);
                if (prod != null)
                {
                    // El costo de la línea sale de los movimientos del despacho.
                    List<Registro> ms = Salida(stock, DESPACHO, bodega, prod, it.Cantidad, m =>
                    {
                        m.Set("EMPRESA_CARGO", pac.Empresa);
                        m.Set("AREA", pac.Area);
                        m.Set("CEDULA", pac.Cedula);
                        m.Set("PACIENTE", pac.Nombre);
                        m.Set("RECETA", rec.Clave);
                        m.Set("ID_CONSULTA", consulta != null ? consulta.Clave : "");
                    });
                    mensajes.AddRange(ms);
                    // Movement quantities are negative, hence the minus sign. Example: -2 × 0.15 +
                    // -1 × 0.15 = 0.45; IESS products add 0 because Mov sets their cost to 0.
                    double coste = ms.Sum(m => -m.Num("CANTIDAD") * m.Num("COSTO_UNITARIO"));
                    // DESPACHADO records the full quantity even when part of it left as SIN LOTE,
                    // because Salida never dispatches less than requested.
                    li.Set("DESPACHADO", it.Cantidad);
                    li.Set("LOTES", string.Join("; ", ms.Select(m => m["LOTE"] + ":" + (-m.Num("CANTIDAD")).ToString("0.##"))));
                    li.Set("COSTO", Math.Round(coste, 4));
                    costoTotal += coste;
                }
                else
                {
                    li.Set("DESPACHADO", 0d);
                }
                locales.Add(li);
            }
            rec.Set("COSTO_TOTAL", Math.Round(costoTotal, 4));

            // The prescription, its lines and its movements are saved in that order and in three
            // separate writes; there is no transaction tying them together.
            Db.Guardar(rec, false);
            Db.GuardarVarios(T(ITEMS), locales);
            Db.GuardarVarios(T(MOVIMIENTOS), mensajes);

            return rec;
        }

        public static List<Registro> ItemsDe(string receta)
        {
            return T(ITEMS).Filas.Values.Where(i => i["RECETA"] == receta).OrderBy(i => i.Num("N")).ToList();
        }

        /// <summary>Anula una receta: cada línea despachada vuelve a stock (DEVOLUCION por su
        /// lote y vencimiento, COSTO_UNITARIO el del despacho, con el mismo contexto de
        /// paciente) y el estado queda ANULADA. Anular dos veces lanza una excepción.</summary>
        public static void AnularReceta(Registro receta, string motivo)
        {
            Db.Sincronizar(RECETAS, MOVIMIENTOS);
            Registro r = T(RECETAS).Filas.ContainsKey(receta.Clave) ? T(RECETAS).Filas[receta.Clave].Copia() : receta.Copia();
            // The state is read from the synchronised copy, so a second cancellation from another
            // screen is also detected.
            if (r["ESTADO"] == "ANULADA") throw new Exception("La receta ya está anulada.");

            // A failure in Verificacion.AnularDe is swallowed on purpose, so the return of stock
            // and the change of state still go ahead.
            try { Verificacion.AnularDe(r.Clave, motivo); } catch { }

            List<Registro> devs = new List<Registro>();
            // Only the DESPACHO movements of this prescription are reversed. The lines with no
            // product in the catalogue produced no movement and therefore return nothing.
            foreach (Registro it in T(MOVIMIENTOS).Filas.Values.Where(x => x["RECETA"] == r.Clave && x["TIPO"] == DESPACHO).ToList())
            {
                Registro prod = Producto(it["PRODUCTO"]);
                if (prod == null) continue;
                // The return restores the same lot and expiry with the sign reversed. Example: a
                // dispatch of -2 from lot L1 becomes +2 into L1 in the same store.
                Registro d = Mov(DEVOLUCION, it["BODEGA"], prod, it["LOTE"], it.Fecha("VENCIMIENTO"), -it.Num("CANTIDAD"));
                // The cost is copied from the dispatch and not recalculated by Mov, so CostoMov
                // nets the return against the original dispatch even if the catalogue cost has
                // changed since.
                d.Set("COSTO_UNITARIO", it.Num("COSTO_UNITARIO"));
                d.Set("EMPRESA_CARGO", it["EMPRESA_CARGO"]);
                d.Set("AREA", it["AREA"]);
                d.Set("CEDULA", it["CEDULA"]);
                d.Set("PACIENTE", it["PACIENTE"]);
                d.Set("RECETA", r.Clave);
                d.Set("ID_CONSULTA", it["ID_CONSULTA"]);
                d.Set("OBSERVACIONES", "Anulación de receta" + (string.IsNullOrEmpty(motivo) ? "" : ": " + motivo));
                devs.Add(d);
            }
            Db.GuardarVarios(T(MOVIMIENTOS), devs);

            r.Set("ESTADO", "ANULADA");
            r.Set("OBSERVACIONES", (r["OBSERVACIONES"] != "" ? r["OBSERVACIONES"] + " | " : "")
                + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " " + Ini() + ": ANULADA" + (string.IsNullOrEmpty(motivo) ? "" : " - " + motivo));
            // The prescription is marked ANULADA only after the returns are saved; if saving them
            // fails, the prescription stays DESPACHADA.
            Db.Guardar(r, false);
        }

        /// <summary>PDF de la receta: paciente, edad, lo Rp. prescrito (cantidad, unidad y
        /// en letras, para evitar alteraciones), firmas del médico y del paciente, y código
        /// QR. Los medicamentos del IESS salen marcados gratuitos + prohibida venta.</summary>
        public static string RecetaPdf(Registro rec)
        {
            DocFormato doc = new DocFormato("RECETA", "Receta médica", rec["EMPRESA"], rec["CEDULA"]);

            doc.Seccion("Datos del paciente");
            doc.Fila("Paciente:", rec["PACIENTE"], "Cédula:", rec["CEDULA"]);
            Registro nom = Srv.FilaNomina(rec["CEDULA"]);
            int edad = nom != null ? Srv.Edad(nom.Fecha("FECHA_NACIMIENTO"), DateTime.Today) : 0;
            doc.Fila("Empresa:", rec["EMPRESA"], "Edad:", edad > 0 ? edad + " años" : "");
            doc.Fila("Área:", rec["AREA"], "N.º de receta:", rec.Clave);
            if (rec["DIAGNOSTICO"] != "")
                doc.Fila("Diagnóstico:", (rec["CIE10"] != "" && rec["CIE10"] != "No encontrado" ? rec["CIE10"] + " - " : "") + rec["DIAGNOSTICO"], null, null);
            doc.Espacio(6f);

            doc.Seccion("Prescripción (Rp.)");
            bool iess = false;
            int i = 0;
            foreach (Registro it in ItemsDe(rec.Clave))
            {
                i++;
                Registro prod = Producto(it["PRODUCTO"]);
                bool gratis = EsIess(prod);
                iess |= gratis;
                string un = prod != null && prod["UNIDAD"] != "" ? " " + prod["UNIDAD"].ToLowerInvariant() + (it.Num("CANTIDAD") != 1 ? "(s)" : "") : "";
                // The amount in words is rounded to a whole number: 0.5 is written as its figure
                // but in words it rounds to 0 (Math.Round rounds half to even).
                doc.Parrafo(i + ". " + it["NOMBRE"] + "   —   Cantidad: " + it.Num("CANTIDAD").ToString("0.##") + un + " (" + Txt.NumeroALetras((int)Math.Round(it.Num("CANTIDAD"))) + ")", 10f, true);
                if (it["INDICACION"] != "")
                    doc.Parrafo("     " + it["INDICACION"], 9.5f, false);
                if (gratis)
                    doc.Parrafo("     MEDICAMENTO DEL IESS – PROHIBIDA SU VENTA", 8.5f, true);
            }

            if (rec["OBSERVACIONES"] != "" && rec["ESTADO"] != "ANULADA")
            {
                doc.Espacio(4f);
                doc.Seccion("Indicaciones generales");
                doc.Parrafo(rec["OBSERVACIONES"], 9.5f, false);
            }
            if (rec["ESTADO"] == "ANULADA")
            {
                doc.Espacio(4f);
                doc.Parrafo("RECETA ANULADA", 12f, true);
            }
            if (iess)
            {
                doc.Espacio(4f);
                doc.Parrafo("Los medicamentos entregados por el IESS son gratuitos y está prohibida su venta.", 8.5f, false);
            }

            Persona med = Cat.PorIniciales(rec["MEDICO"]);
            doc.FirmasPar(DocFormato.Medico(med), new[] { rec["PACIENTE"], "C.I. " + rec["CEDULA"] + "  ·  Recibí conforme" }, 50f);

            List<Registro> its = ItemsDe(rec.Clave);
            List<string> qr = new List<string> { "N.º receta: " + rec.Clave, "Paciente: " + rec["PACIENTE"], "CI: " + rec["CEDULA"],
                "Fecha: " + rec.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm") };
            // The QR lists at most 6 lines and summarises the rest, to keep the code's content
            // short.
            foreach (Registro x in its.Take(6)) qr.Add("Rp: " + x["NOMBRE"] + " x " + x.Num("CANTIDAD").ToString("0.##"));
            if (its.Count > 6) qr.Add("… y " + (its.Count - 6) + " medicamento(s) más");
            qr.Add("Médico: Dr(a). " + (med != null ? med.Nombre : rec["MEDICO"]));
            if (rec["ESTADO"] == "ANULADA") qr.Add("RECETA ANULADA");
            doc.CodigoQr("RECETA", rec.Clave, rec["PACIENTE"], qr.ToArray());

            return doc.Guardar(Docs.Ruta("Recetas", rec["CEDULA"] + "_" + rec.Clave));
        }

        // ── alertas y costo ────────────────────────────────────────────────────

        /// <summary>Alerta activa de farmacia.</summary>
        public class Alerta
        {
            public int Orden;      // 0 negativo/vencido, 1 agotado/bajo mínimo, 2 por vencer
            public string Tipo = "", Bodega = "", Producto = "", Detalle = "";
        }

        /// <summary>Alertas activas de farmacia: lotes vencidos, lotes próximos a vencer,
        /// stock negativo, productos bajo su mínimo y productos agotados.</summary>
        public static List<Alerta> Alertas(List<LoteStock> stock)
        {
            List<Alerta> al = new List<Alerta>();

            // Lotes vencidos o por vencer que aún tienen existencia.
            foreach (LoteStock l in stock.Where(x => x.Cantidad > 0.00001 && Seg.HayFecha(x.Vence)))
            {
                // Days are counted between dates only. Example: expiring in 90 days still raises
                // POR VENCER; in 91 it does not.
                int dias = (int)(l.Vence.Date - DateTime.Today).TotalDays;
                if (dias < 0)
                    al.Add(new Alerta { Tipo = "VENCIDO", Orden = 0, Bodega = l.Bodega, Producto = l.Producto,
                        Detalle = "Lote " + l.Lote + " venció el " + Seg.F(l.Vence) + " (" + l.Cantidad.ToString("0.##") + ")" });
                else if (dias <= DiasPorVencer)
                    al.Add(new Alerta { Tipo = "POR VENCER", Orden = 2, Bodega = l.Bodega, Producto = l.Producto,
                        Detalle = "Lote " + l.Lote + " vence el " + Seg.F(l.Vence) + " (en " + dias + " d; " + l.Cantidad.ToString("0.##") + ")" });
            }

            // Productos con stock negativo, bajo mínimo o agotados, por bodega.
            HashSet<string> conStock = new HashSet<string>(stock.Select(l => l.Bodega + "|" + l.Producto));
            foreach (Registro b in BodegasActivas())
            {
                // Botiquines: solo su dotación configurada. Farmacias: lo que tienen en el kardex y,
                // la principal, además lo que tiene mínimo y no aparece en ninguna farmacia.
                List<string> farmacias = BodegasActivas().Where(x => x["TIPO"] == "FARMACIA")
                    .Select(x => x.Clave).ToList();
                bool principal = farmacias.Count > 0 && farmacias[0] == b.Clave;
                IEnumerable<string> del = b["TIPO"] == "FARMACIA"
                    ? ProductosActivos().Where(p => conStock.Contains(b.Clave + "|" + p.Clave)
                        || (principal && p.Num("STOCK_MINIMO") > 0 && !farmacias.Any(f => conStock.Contains(f + "|" + p.Clave)))).Select(p => p.Clave)
                    : DotacionDe(b.Clave).Select(d => d["PRODUCTO"]);

                foreach (string prod in del.Distinct())
                {
                    double sa = StockDe(stock, b.Clave, prod);
                    double min = MinimoDe(b.Clave, prod);
                    // A negative balance takes priority over the minimum; AGOTADO is used when the
                    // balance is about zero and a minimum exists.
                    if (sa < -0.00001)
                        al.Add(new Alerta { Tipo = "NEGATIVO", Orden = 0, Bodega = b.Clave, Producto = prod,
                            Detalle = "Stock " + sa.ToString("0.##") + ": se despachó más de lo registrado; revise ingresos o haga un ajuste." });
                    else if (min > 0 && sa < min)
                        al.Add(new Alerta { Tipo = sa <= 0.00001 ? "AGOTADO" : "BAJO MÍNIMO", Orden = 1,
                            Bodega = b.Clave, Producto = prod,
                            Detalle = "Stock " + sa.ToString("0.##") + " / mínimo " + min.ToString("0.##") });
                }
            }
            return al.OrderBy(a => a.Orden).ThenBy(a => NombreBodega(a.Bodega)).ThenBy(a => Descripcion(Producto(a.Producto))).ToList();
        }

        /// <summary>Costo de un movimiento para informes: solo despachos, consumos y
        /// devoluciones de receta.</summary>
        public static double CostoMov(Registro m)
        {
            string t = m["TIPO"];
            // Only returns tied to a prescription count, so that they offset their dispatch; other
            // returns are left out just like ajustes.
            if (t == DESPACHO || t == CONSUMO || (t == DEVOLUCION && m["RECETA"] != ""))
                return -m.Num("CANTIDAD") * m.Num("COSTO_UNITARIO");
            return 0;   // ajustes, bajas, transferencias e ingresos
        }

        /// <summary>Consumo propiamente dicho (pacientes): lo que aparece en informes por empresa.</summary>
        public static bool EsConsumo(Registro m)
        {
            string t = m["TIPO"];
            return t == DESPACHO || t == CONSUMO || (t == DEVOLUCION && m["RECETA"] != "");
        }

        // ── equipos biomédicos (FarEquipos + FarEquipoHistorial) ───────────────
        public static readonly string[] EstadosEquipo = { "OPERATIVO", "EN MANTENIMIENTO", "FUERA DE SERVICIO", "DE BAJA" };
        public static readonly string[] TiposEquipo =
            { "TENSIÓMETRO", "GLUCÓMETRO", "OXÍMETRO", "TERMÓMETRO", "DESFIBRILADOR (DEA)", "ELECTROCARDIÓGRAFO",
              "NEBULIZADOR", "BALANZA", "TALLÍMETRO", "OTOSCOPIO", "FONENDOSCOPIO", "CAMILLA",
              "TANQUE DE OXÍGENO", "ASPIRADOR", "INMOVILIZADOR", "ALCOHOLÍMETRO", "OTRO" };
        public static readonly string[] TiposEventoEquipo =
            { "MANTENIMIENTO", "CALIBRACIÓN", "REPARACIÓN", "TRASLADO", "BAJA" };

        public static IEnumerable<Registro> Equipos { get { return T(EQUIPOS).Filas.Values; } }

        /// <summary>Código siguiente (EQ-0001…), no el total: tras dar de baja una ficha la
        /// cuenta se repetiría y la PK pisaría el equipo existente.</summary>
        public static string SiguienteEquipo()
        {
            int max = 0, n;
            foreach (string k in T(EQUIPOS).Filas.Keys)
                if (k.StartsWith("EQ-") && int.TryParse(k.Substring(3), out n) && n > max) max = n;
            return "EQ-" + (max + 1).ToString("0000");
        }

        /// <summary>Registra un evento técnico: añade una fila al historial por su cuenta y,
        /// sobre COPIA del registro, actualiza la parte que corresponda de la ficha
        /// (mantenimiento/calibración y sus próximas; traslado; baja → DE BAJA). Así el
        /// historial queda cronológico e independiente de la ficha maestra.</summary>
        public static void EventoEquipo(Registro equipo, string tipo, DateTime fecha, string detalle,
                                        string destino, string proveedor, double costo, DateTime proxima, string estado)
        {
            Db.Sincronizar(EQUIPOS);
            // The event works on a copy of the freshly synchronised row, not on the caller's
            // instance, so a stale form cannot overwrite changes saved by another user in the
            // meantime.
            Registro eq = T(EQUIPOS).Filas.ContainsKey(equipo.Clave) ? T(EQUIPOS).Filas[equipo.Clave].Copia() : equipo.Copia();

            Registro ev = T(EQ_HIST).Nuevo(NuevaClave("EQH-"));
            ev.Set("EQUIPO", eq.Clave);
            ev.Set("FECHA", fecha.Date);
            ev.Set("TIPO", tipo);
            ev.Set("DETALLE", detalle ?? "");
            ev.Set("BODEGA_DESTINO", destino ?? "");
            ev.Set("PROVEEDOR", proveedor ?? "");
            ev.Set("COSTO", costo);
            if (Seg.HayFecha(proxima)) ev.Set("PROXIMA_FECHA", proxima.Date);
            ev.Set("USUARIO", Ini());
            // The history row is saved before the equipment row, so if saving the record fails the
            // event is still in the history.
            Db.Guardar(ev, false);

            // MANTENIMIENTO and REPARACIÓN both update the last-maintenance date, so a repair also
            // restarts the maintenance cycle; the next date changes only when one is supplied.
            if (tipo == "MANTENIMIENTO" || tipo == "REPARACIÓN")
            {
                eq.Set("ULTIMO_MANTENIMIENTO", fecha.Date);
                if (Seg.HayFecha(proxima)) eq.Set("PROXIMO_MANTENIMIENTO", proxima.Date);
            }
            if (tipo == "CALIBRACIÓN")
            {
                eq.Set("ULTIMA_CALIBRACION", fecha.Date);
                if (Seg.HayFecha(proxima)) eq.Set("PROXIMA_CALIBRACION", proxima.Date);
            }
            if (tipo == "TRASLADO" && !string.IsNullOrEmpty(destino))
            {
                eq.Set("BODEGA", destino);
                Registro bd = Bodega(destino);
                if (bd != null && bd["EMPRESA"] != "") eq.Set("EMPRESA", bd["EMPRESA"]);
            }
            // TRASLADO only moves the equipment when a destination is given; EMPRESA follows the
            // destination store only if that store has one, otherwise the previous company stays.
            if (tipo == BAJA) eq.Set("ESTADO", "DE BAJA");
            else if (!string.IsNullOrEmpty(estado)) eq.Set("ESTADO", estado);

            Db.Guardar(eq, false);
        }

        /// <summary>Alerta de un equipo: fuera de servicio o un mantenimiento /
        /// calibración ya vencido o por vencer en <see cref="DiasEquipo"/> días.</summary>
        public static string AlertaEquipo(Registro e)
        {
            if (e["ESTADO"] == "DE BAJA") return "";
            List<string> al = new List<string>();
            string[][] gestiones = { new[] { "PROXIMO_MANTENIMIENTO", "mantenimiento" }, new[] { "PROXIMA_CALIBRACION", "calibración" } };
            foreach (string[] g in gestiones)
            {
                DateTime f = e.Fecha(g[0]);
                if (!Seg.HayFecha(f)) continue;
                int dias = (int)(f.Date - DateTime.Today).TotalDays;
                if (dias < 0) al.Add(g[1] + " vencido hace " + (-dias) + " d");
                else if (dias <= DiasEquipo) al.Add(g[1] + " en " + dias + " d");
            }
            if (e["ESTADO"] == "FUERA DE SERVICIO") al.Insert(0, "fuera de servicio");
            return string.Join("; ", al);
        }

        // ── presupuesto anual (FarPresupuesto): techo del gasto en farmacia ────
        /// <summary>Tope presupuestario del año para una empresa; 0 si no está fijado.</summary>
        public static double Presupuesto(int anio, string empresa)
        {
            Registro r;
            return T(PRESUPUESTO).Filas.TryGetValue(anio + "|" + empresa, out r) ? r.Num("MONTO") : 0;
        }

        /// <summary>Fija (o actualiza) el tope presupuestario de una empresa para un año
        /// (upsert por AÑO+EMPRESA).</summary>
        public static void GuardarPresupuesto(int anio, string empresa, double monto, string obs)
        {
            Db.Sincronizar(PRESUPUESTO);
            string cl = anio + "|" + empresa;
            Registro r = T(PRESUPUESTO).Filas.ContainsKey(cl) ? T(PRESUPUESTO).Filas[cl].Copia() : T(PRESUPUESTO).Nuevo(cl);
            r.Set("AÑO", (double)anio);
            r.Set("EMPRESA", empresa);
            r.Set("MONTO", monto);
            r.Set("OBSERVACIONES", obs ?? "");
            Db.Guardar(r, false);
        }
    }
}
