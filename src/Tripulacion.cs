/*
 * Works out, for each crew member, whether they are on board or ashore, using a table of boarding
 * and landing movements. It combines this with payroll, medical surveillance files, sick leave,
 * accidents and restrictions, producing one read-only row per person. Calcular builds the panel:
 * it groups movements by ID number, picks people from payroll and the movement table, takes the
 * status from the last movement that counts, then calls Certificados, Bajas and
 * AccidentesYRestricciones. Leer or LeerExcel turn pasted text or a spreadsheet into lines, Avisos
 * checks those lines against the panel, and Guardar stores them. Csv, InformePdf and Totales
 * render or summarise the panel rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Security;
using System.Media;

namespace Calnevex {
  public static class Tripulacion {
    public const string TABLA = "Embarques";
    /// <summary>
    /// Catalogue whose first column holds the ship names used by every ship lookup here.
    /// </summary>
    public const string CATALOGO = "BARCOS";
    public const string EMBARQUE = "EMBARQUE", DESEMBARQUE = "DESEMBARQUE";
    /// <summary>
    /// Values stored in the ORIGEN column; CERTIFICADO rows are the ones Certificados inspects.
    /// </summary>
    public const string CERTIFICADO = "CERTIFICADO MÉDICO", MANUAL = "MANUAL", IMPORTADO = "IMPORTADO";
    /// <summary>
    /// Values of Fila.Estado; SIN_REGISTRO stays when a person has no movement that counts for
    /// status.
    /// </summary>
    public const string EMBARCADO = "EMBARCADO", DESEMBARCADO = "DESEMBARCADO", SIN_REGISTRO = "SIN REGISTRO";
    public const int DiasCertDefecto = 30;               // vigencia por defecto del certificado de embarque (días)
    /// <summary>
    /// Substrings looked for in the normalised job title, so a stem like "TRIPULANT" matches both
    /// "TRIPULANTE" and "TRIPULANTES".
    /// </summary>
    static readonly string[] PalabrasPuesto = { "TRIPULANT", "CAPITAN", "MAQUIN", "MARINER", "MOTORISTA", "PANGUER",
      "CONTRAMAESTRE", "PATRON", "OFICIAL DE CUBIERTA", "PESCADOR", "NAVEGANTE", "A BORDO" };
    /// <summary>
    /// Lazily captures the text after "Embarcación:" up to the first period that is followed by
    /// whitespace or the end, so "Embarcación: RIBERA. Apto" yields "RIBERA".
    /// </summary>
    static readonly Regex ReEmbarcacion = new Regex("Embarcaci[oó]n:\\s*(.+?)\\.(\\s|$)", RegexOptions.IgnoreCase);
    /// <summary>
    /// A run of 9 to 13 digits not touching other digits, with an optional ".0" that stays in the
    /// match and is handed to ImportNomina.CedulaValida.
    /// </summary>
    static readonly Regex ReCed = new Regex("(?<!\\d)\\d{9,13}(\\.0)?(?!\\d)");
    /// <summary>
    /// Day, month and year in that order, separated by slash, hyphen or period; FechaDe turns a
    /// two-digit year into 20xx.
    /// </summary>
    static readonly Regex ReFecha = new Regex("(?<!\\d)(\\d{1,2})[/\\-.](\\d{1,2})[/\\-.](\\d{2,4})(?!\\d)");
    /// <summary>
    /// Header order must stay aligned with the 17 positions returned by FilaExport.
    /// </summary>
    public static readonly string[] ColsExport = {
      "Barco asignado", "Barco actual", "Trabajador", "Cédula", "Puesto", "Estado", "Desde", "Días",
      "FEMO", "FEMO vence", "Último certificado", "Certificado pendiente",
      "Baja médica", "Baja hasta", "Reintegro", "Accidente abierto", "Restricción vigente"
    };

    /// <summary>
    /// Date fields left unset hold DateTime.MinValue, which callers test with Seg.HayFecha before
    /// showing them.
    /// </summary>
    public class Fila {                                   // fila del panel sólo lectura
      public string Cedula = "", Nombre = "", Puesto = "", Depto = "", Empresa = "";
      public string Estado = SIN_REGISTRO, Barco = "", BarcoNomina = "";
      public DateTime Desde;
      public int Dias;
      public bool EnNomina = true;
      /// <summary>
      /// Femo holds the translated surveillance status set in Calcular (VENCIDA, POR VENCER, SIN
      /// FICHA or the raw state).
      /// </summary>
      public string Femo = "", FemoAptitud = ""; public DateTime FemoVence;
      public string CertUltimo = "", CertAptitud = ""; public DateTime CertFecha, CertVence;
      public string CertPendiente = "";                   // motivo de no tener certificado de embarque vigente
      public string Baja = ""; public DateTime BajaHasta;
      public string Accidente = "";
      public string Restriccion = ""; public bool HayRestriccion; public DateTime RestriccionHasta;
      // certificado de embarque pendiente porque no hay registro tras el embarque, o el último fue NO APTO
      public bool FaltaCertEmbarque { get { return CertPendiente.StartsWith(EMBARQUE) || CertPendiente.Contains("+ " + EMBARQUE); } }
      public bool FemoPendiente { get { return Femo == "VENCIDA" || Femo == "POR VENCER" || Femo == "SIN FICHA"; } }
      /// <summary>
      /// True if any single pending item is present: FEMO, certificate, leave, restriction or open
      /// accident.
      /// </summary>
      public bool Pendiente { get { return FemoPendiente || CertPendiente != "" || Baja != "" || HayRestriccion || Accidente != ""; } }
      /// <summary>
      /// Example: leave until day 10 gives a return on day 11; no leave date gives MinValue.
      /// </summary>
      public DateTime Reintegro {                         // se reincorpora el día siguiente al que finaliza la baja
        get { return Seg.HayFecha(BajaHasta) ? BajaHasta.Date.AddDays(1) : DateTime.MinValue; }
      }
      /// <summary>
      /// The ship from the last movement wins; the ship derived from the payroll department is only
      /// the fallback.
      /// </summary>
      public string BarcoVisible { get { return Barco != "" ? Barco : BarcoNomina; } }
      /// <summary>
      /// On loan means embarked on a ship other than the one the payroll department resolves to.
      /// </summary>
      public bool Prestado { get { return Estado == EMBARCADO && Barco != "" && BarcoNomina != "" && Barco != BarcoNomina; } }
    }
    public class Linea {                                  // una fila del pegado / del Excel
      public DateTime Fecha;
      /// <summary>
      /// Error is empty for usable lines; Leer fills it for an invalid ID or a missing ship but
      /// still returns the line.
      /// </summary>
      public string Cedula = "", Barco = "", Movimiento = "", Texto = "", Error = "";
    }
    /// <summary>
    /// N counts everyone in the group; the other counters follow the same tests Totales applies per
    /// row.
    /// </summary>
    public class Total { public string Barco; public int N, Emb, Des, Sin, Baja, FemoVencida, FemoPorVencer, SinCert, Accidente, Restriccion; }

    public static Tabla T { get { return Db.T(TABLA); } }
    public static IEnumerable<Registro> Todos { get { return T.Filas.Values; } }

    /* ------------------ catálogo de barcos ------------------ */

    public static List<string> Barcos() {
      // Catalogue names are upper-cased, blanks are dropped and duplicates removed; a read failure
      // is treated as an empty catalogue.
      List<string> b;
      try {
        b = Db.LeerCatalogo(CATALOGO).Select(f => Cat.G(f, 0).ToUpperInvariant()).Where(s => s != "").Distinct().ToList();
      } catch {
        b = new List<string>();
      }
      // An empty catalogue is seeded from payroll; if seeding throws, the empty list is returned.
      if (b.Count == 0) {
        try { b = Sembrar(); } catch { }
      }
      return b;
    }

    /* Nombres de barco presentes en la nómina, para no tener que tipearlos a mano */
    static List<string> Sembrar() {
      // sólo departamentos que sean de trabajadores y con más de la mitad de tripulación
      List<string> b = Db.T("Nomina").Filas.Values
        .Where(n => Txt.Norm(n["ESTADO"]) != "INACTIVO" && n["DEPARTAMENTO"].Trim() != "")
        .GroupBy(n => Txt.Norm(n["DEPARTAMENTO"]))
        .Where(g => g.Key != "FLOTA" && !g.Key.Contains("SIN MATRIZ") && g.Count(PuestoDeTripulante) >= Math.Max(3, (g.Count() + 1) / 2))
        .Select(g => g.Key).OrderBy(x => x).ToList();
      // The query above keeps active departments, excluding FLOTA and any containing SIN MATRIZ,
      // where crew job titles reach max(3, half the size rounded up): a department of 10 needs 5,
      // one of 4 needs 3.
      if (b.Count > 0) {
        // Each name is saved as a one-column catalogue row, and the connection is disposed after
        // the save.
        using (OleDbConnection c = Db.Abrir())
          Db.GuardarCatalogo(c, CATALOGO, b.Select(x => new[] { x }).ToList());
      }
      return b;
    }

    /// <summary>
    /// Tries an exact normalised match first, then catalogue names of 5 or more normalised
    /// characters that are contained in the text or that end with a space plus the text. The
    /// longest name wins. Text "RIBERA" can return "BARCO LA RIBERA"; empty text or no match
    /// returns "". The result is always the catalogue spelling.
    /// </summary>
    public static string BarcoDe(string texto, List<string> barcos) {
      string t = Txt.Norm(texto);
      if (t == "") return "";
      string exacto = barcos.FirstOrDefault(x => Txt.Norm(x) == t);
      if (exacto != null) return exacto;
      // "EVIDENCIA RIBERA" contiene el barco "RIBERA": también "...DEL BUQUE RIBERA" o "BARCO LA RIBERA"
      return barcos.Where(x => Txt.Norm(x).Length >= 5
          && (t.Contains(Txt.Norm(x)) || Txt.Norm(x).EndsWith(" " + t)))
        .OrderByDescending(x => x.Length).FirstOrDefault() ?? "";
    }

    /* Barco con el que se precarga un registro nuevo: el de trabajo si es un embarque, o el del
       último movimiento al bajar. */
    public static string BarcoSugerido(string ced, List<string> barcos, bool embarque) {
      // Refreshes only the movement table; a failed refresh is ignored and cached rows are used.
      try { Db.Sincronizar(new[] { TABLA }); } catch { }
      // Latest movement that has a ship and counts for status, as ordered by DeCedula.
      Registro u = DeCedula(ced).LastOrDefault(r => r["BARCO"] != "" && CuentaParaEstado(r));
      string asig = CambiosBarco.Asignado(ced, barcos);
      // For boarding, the ship assigned in CambiosBarco is preferred over the last movement's
      // ship; for landing, the last movement's ship is preferred over the assigned one.
      return embarque ? (asig != "" ? asig : (u != null ? u["BARCO"] : "")) : (u != null ? u["BARCO"] : asig);
    }

    static bool PuestoDeTripulante(Registro n) {
      string p = Txt.Norm(n["PUESTO_TRABAJO"]);
      // Any listed stem appearing anywhere in the normalised job title is enough.
      return PalabrasPuesto.Any(p.Contains);
    }
    public static bool EsTripulante(Registro n, List<string> barcos) {
      // Crew either by job title or because the payroll department resolves to a catalogue ship.
      return PuestoDeTripulante(n) || BarcoDe(n["DEPARTAMENTO"], barcos) != "";
    }

    /* ------------------ reglas de estado ------------------ */

    public static int DiasCertificado() {
      // The configured value must parse as a positive integer; otherwise, or on a read error, the
      // 30-day default applies.
      try {
        int d;
        string v = Db.LeerConfig("TRIPULACION_DIAS_CERT");
        if (int.TryParse((v ?? "").Trim(), out d) && d > 0) return d;
      } catch { }
      return DiasCertDefecto;
    }

    public static DateTime FechaMov(Registro r) { return r.Fecha("FECHA"); }

    /// <summary>
    /// Prefix test on the normalised result, so "NO APTO TEMPORAL" counts while an "APTO" result
    /// does not.
    /// </summary>
    static bool NoApto(Registro r) { return Txt.Norm(r["RESULTADO"]).StartsWith("NO APTO"); }

    /* Un certificado "no apto para embarcar" registrado por el módulo médico estando ya embarcado
       corresponde al descenso a tierra y no cambia el estado de la persona. */
    public static bool CuentaParaEstado(Registro r) {
      // Only certificate-origin boarding rows with a NO APTO result are excluded; a NO APTO
      // landing certificate still sets status.
      return !(r["ORIGEN"] == CERTIFICADO && r["MOVIMIENTO"] == EMBARQUE && NoApto(r));
    }

    /// <summary>
    /// The ID is normalised on both sides, and rows are sorted by movement date and then entry
    /// time, so same-day rows keep entry order; Ultimo and BarcoSugerido rely on this order.
    /// </summary>
    public static List<Registro> DeCedula(string ced) {
      ced = Txt.Cedula(ced);
      return Todos.Where(r => Txt.Cedula(r["CEDULA"]) == ced)
                  .OrderBy(FechaMov).ThenBy(r => r.Fecha("FECHA_REGISTRO")).ToList();
    }

    /// <summary>
    /// Null when the list is empty or every row is an excluded NO APTO boarding certificate.
    /// </summary>
    public static Registro Ultimo(List<Registro> movs) { return movs.LastOrDefault(CuentaParaEstado); }

    /// <summary>
    /// The order matters: "NO APTO" and "APTO CON RESTRICCIONES" both contain "APTO", so they are
    /// tested first. Unrecognised text is returned upper-cased as it stands.
    /// </summary>
    public static string Aptitud(Registro r) {
      string a = Txt.Norm(r["RESULTADO"]);
      if (a == "") return "";
      if (a.StartsWith("NO APTO")) return "NO APTO";
      if (a.Contains("RESTRICCION")) return "APTO CON RESTRICCIONES";
      if (a.Contains("APTO")) return "APTO";
      if (a.Contains("NOVEDADES")) return "CON NOVEDADES DE SALUD";
      if (a.Contains("BUEN ESTADO")) return "SIN NOVEDADES";
      return r["RESULTADO"].ToUpperInvariant();
    }

    /* ------------------ alta de registros ------------------ */

    public static Registro Nuevo(string clave, string ced, string nombre, string barco, string mov,
                                 DateTime fecha, string origen, string resultado, string idConsulta, string obs) {
      // Builds the row without saving it; callers persist it with Db.Guardar or Db.GuardarVarios.
      // Null text arguments become "", and the ship is trimmed and upper-cased.
      Registro r = T.Nuevo(clave);
      r.Set("CEDULA", Txt.Cedula(ced));
      r.Set("TRABAJADOR", nombre ?? "");
      r.Set("BARCO", (barco ?? "").Trim().ToUpperInvariant());
      r.Set("MOVIMIENTO", mov);
      r.Set("FECHA", fecha);
      r.Set("ORIGEN", origen);
      r.Set("RESULTADO", resultado ?? "");
      r.Set("ID_CONSULTA", idConsulta ?? "");
      r.Set("OBSERVACION", obs ?? "");
      // Uses the session user's initials when someone is logged in, otherwise Db.Usuario.
      r.Set("REGISTRADO_POR", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : Db.Usuario);
      r.Set("FECHA_REGISTRO", DateTime.Now);
      return r;
    }

    /* Movimiento generado junto con un certificado médico; clave ligada al certificado
       (EMB-C-...). */
    public static void DesdeCertificado(Registro h, string barco, bool embarque, string resultado) {
      // The time of day comes from HORA when it has a date or a non-zero time; a certificate dated
      // today without a time gets the current moment instead of midnight.
      DateTime fecha = h.Fecha("FECHA").Date;
      DateTime hora = h.Fecha("HORA");
      if (Seg.HayFecha(hora) || hora.TimeOfDay > TimeSpan.Zero)
        fecha = fecha.Add(hora.TimeOfDay);
      else if (fecha == DateTime.Today)
        fecha = DateTime.Now;
      // The key EMB-C-<certificate key> ties the movement to its certificate; Migrar checks this
      // same key to find certificates already turned into movements.
      Registro r = Nuevo("EMB-C-" + h.Clave, h["CÉDULA"], h["COLABORADOR"], barco,
        embarque ? EMBARQUE : DESEMBARQUE, fecha, CERTIFICADO, resultado, h.Clave, "");
      Db.Guardar(r, false);
    }

    /* Migración única de los desembarques y certificados de embarque que ya existían. */
    public static int Migrar() {
      // Scans Historial for attention types whose normalised text contains EMBARQUE, which also
      // matches DESEMBARQUE, and builds one movement per certificate.
      List<string> barcos = Barcos();
      List<Registro> nuevos = new List<Registro>();
      int n = 0;
      // The table rows are copied to a list before the loop.
      foreach (Registro h in Db.T("Historial").Filas.Values.ToList()) {
        string atn = h["TIPO DE ATENCIÓN"];
        if (!Txt.Norm(atn).Contains(EMBARQUE)) continue;
        string clave = "EMB-C-" + h.Clave;
        Registro ya;
        T.Filas.TryGetValue(clave, out ya);
        // For an annulled certificate, an existing linked movement is passed to Db.Guardar with
        // true and counted in n; no new row is created for it.
        if (Anulaciones.Anulada(h)) {
          if (ya != null) { Db.Guardar(ya, true); n++; }
          continue;
        }
        // Skips certificates already migrated, those whose STATUS is not ATENDIDO, and those
        // without an ID.
        if (ya != null || Txt.Norm(h["STATUS"]) != "ATENDIDO" || Txt.Cedula(h["CÉDULA"]) == "") continue;
        // The ship is read from the medical observations; if it resolves to a catalogue name that
        // name is used, otherwise the raw captured text is kept.
        Match m = ReEmbarcacion.Match(h["OBSERVACIONES MÉDICAS"]);
        string barco = m.Success ? m.Groups[1].Value.Trim() : "";
        string b = BarcoDe(barco, barcos);
        if (b != "") barco = b;
        // The result is the text after the first colon, so "Certificado: APTO" gives "APTO";
        // without a colon it is "".
        string ind = h["DIAGNÓSTICO / DESCRIPCIÓN"];
        int k = ind.IndexOf(':');
        string resultado = k >= 0 ? ind.Substring(k + 1).Trim() : "";
        DateTime fecha = h.Fecha("FECHA").Date;
        DateTime hora = h.Fecha("HORA");
        // Unlike DesdeCertificado, a zero time is left at midnight and never replaced with the
        // current time.
        if (hora.TimeOfDay > TimeSpan.Zero) fecha = fecha.Add(hora.TimeOfDay);
        if (!Seg.HayFecha(fecha)) continue;
        Registro r = Nuevo(clave, h["CÉDULA"], h["COLABORADOR"], barco,
          Embarques.EsDesembarque(atn) ? DESEMBARQUE : EMBARQUE, fecha,
          CERTIFICADO, resultado, h.Clave, "Migrado del certificado registrado en CALNEVEX");
        // Overrides the user stamp that Nuevo set, marking these rows as migrated.
        r.Set("REGISTRADO_POR", "MIGRACIÓN");
        nuevos.Add(r);
      }
      // Everything is saved in one call at the end; the return adds new rows to the annulled rows
      // handled.
      Db.GuardarVarios(T, nuevos);
      return nuevos.Count + n;
    }

    /* ------------------ panel de estado ------------------ */

    public static void Sincronizar() {
      // Refreshes the movement table and the tables that Calcular and its helpers read, so it is
      // meant to run before Calcular.
      Db.Sincronizar(new[] { TABLA, "Nomina", "Historial", "Fichas", "Eventos", "EventoSeguimientos", "CertificadosExternos", "ReposoEvento", "CitasAccidente", "Casos" });
    }

    /// <summary>
    /// Builds the panel rows in a fixed order: people, status, FEMO, certificates, then leave,
    /// accidents and restrictions.
    /// </summary>
    public static List<Fila> Calcular() {
      DateTime hoy = DateTime.Today;
      List<string> barcos = Barcos();
      int diasCert = DiasCertificado();
      // Each person's movements use the same ordering as DeCedula, so Ultimo and Last pick the
      // same record.
      var grupos = Todos.GroupBy(r => Txt.Cedula(r["CEDULA"]))
        .ToDictionary(g => g.Key, g => g.OrderBy(FechaMov).ThenBy(r => r.Fecha("FECHA_REGISTRO")).ToList());
      var res = new Dictionary<string, Fila>();
      foreach (Registro n in Db.T("Nomina").Filas.Values) {
        string ced = Txt.Cedula(n["CEDULA"]);
        // Empty or all-zero IDs are skipped, and the first payroll row for an ID wins.
        if (ced == "" || ced.Trim('0') == "" || res.ContainsKey(ced)) continue;
        bool activo = Txt.Norm(n["ESTADO"]) != "INACTIVO";
        // Inactive payroll entries are always skipped; active ones are kept if they are crew or
        // have any movement.
        if (!(activo && EsTripulante(n, barcos)) && !(activo && grupos.ContainsKey(ced))) continue; // nadie que jamás haya ido
        res[ced] = new Fila { Cedula = ced, Nombre = n["NOMBRE COMPLETO"], Puesto = n["PUESTO_TRABAJO"],
          Depto = n["DEPARTAMENTO"], Empresa = n["NOMBRE_EMPRESA"], BarcoNomina = BarcoDe(n["DEPARTAMENTO"], barcos) };
      }
      // personal que sólo figura en el registro de embarques (fuera de la nómina)
      foreach (KeyValuePair<string, List<Registro>> kv in grupos)
        if (!res.ContainsKey(kv.Key) && Db.T("Nomina").Filas.Values.All(n =>
            Txt.Cedula(n["CEDULA"]) != kv.Key || Txt.Norm(n["ESTADO"]) != "INACTIVO")) {
          // Adds people with movements who are not yet in the panel and have no payroll row marked
          // INACTIVE; their name comes from their latest movement.
          Registro u = kv.Value.Last();
          res[kv.Key] = new Fila { Cedula = kv.Key, Nombre = u["TRABAJADOR"], Puesto = "(fuera de la nómina)", EnNomina = false };
        }
      Dictionary<string, Seg.FilaVig> fichas = new Dictionary<string, Seg.FilaVig>();
      foreach (Seg.FilaVig v in Seg.Vigilancia(true))
        if (!fichas.ContainsKey(v.Cedula)) fichas[v.Cedula] = v;
      foreach (Fila f in res.Values) {
        List<Registro> l;
        grupos.TryGetValue(f.Cedula, out l);
        l = l ?? new List<Registro>();
        // With no counting movement the row keeps SIN_REGISTRO and no ship or date.
        Registro u = Ultimo(l);
        if (u != null) {
          f.Estado = u["MOVIMIENTO"] == EMBARQUE ? EMBARCADO : DESEMBARCADO;
          f.Barco = u["BARCO"];
          f.Desde = FechaMov(u);
          // Whole days from the movement's date to today: boarding three days ago gives 3.
          f.Dias = (int)(hoy - f.Desde.Date).TotalDays;
        }
        Seg.FilaVig v2;
        if (fichas.TryGetValue(f.Cedula, out v2)) {
          // CADUCADA becomes VENCIDA, ALERTA becomes POR VENCER, SIN REGISTRO becomes SIN FICHA,
          // and other states pass through; no surveillance row gives SIN FICHA.
          f.Femo = v2.Estado == "CADUCADA" ? "VENCIDA" : v2.Estado == "ALERTA" ? "POR VENCER" : v2.Estado == SIN_REGISTRO ? "SIN FICHA" : v2.Estado;
          f.FemoVence = v2.Vence; f.FemoAptitud = v2.Aptitud;
        } else f.Femo = "SIN FICHA";
        // Receives the full list, including NO APTO boarding certificates that do not count for
        // status.
        Certificados(f, l, u, diasCert, hoy);
      }
      // Must run after the loop: AccidentesYRestricciones reads CertAptitud and Estado, which the
      // loop sets.
      Bajas(res, hoy);
      AccidentesYRestricciones(res, hoy);
      // "~" replaces empty ship names in the sort key; within a ship, embarked come first, then
      // landed, then those without a record, then by name.
      return res.Values.OrderBy(f => f.BarcoVisible == "" ? "~" : f.BarcoVisible)
        .ThenBy(f => f.Estado == EMBARCADO ? 0 : f.Estado == DESEMBARCADO ? 1 : 2).ThenBy(f => f.Nombre).ToList();
    }

    static void Certificados(Fila f, List<Registro> l, Registro u, int diasCert, DateTime hoy) {
      // Only certificate-origin rows are used, in the order DeCedula-style sorting gives them.
      List<Registro> cert = l.Where(r => r["ORIGEN"] == CERTIFICADO).ToList();
      Registro ultCert = cert.LastOrDefault();
      if (ultCert != null) {
        // Example text: "Embarque dd/mm/yyyy · APTO", with the aptitude part omitted when the
        // result is empty.
        f.CertUltimo = (ultCert["MOVIMIENTO"] == EMBARQUE ? "Embarque" : "Desembarque") + " " + Seg.F(FechaMov(ultCert))
          + (Aptitud(ultCert) != "" ? " · " + Aptitud(ultCert) : "");
        f.CertAptitud = Aptitud(ultCert); f.CertFecha = FechaMov(ultCert);
      }
      List<Registro> embs = cert.Where(r => r["MOVIMIENTO"] == EMBARQUE).ToList();
      List<string> falta = new List<string>();
      if (f.Estado == EMBARCADO) {
        // embarque activo: certificado de embarque ligado al embarque actual
        DateTime desAnt = l.Where(r => r["MOVIMIENTO"] == DESEMBARQUE && CuentaParaEstado(r) && FechaMov(r) < f.Desde)
          .Select(FechaMov).DefaultIfEmpty(f.Desde.AddDays(-diasCert)).Max();
        // The upper bound is the end of the day after boarding, so any time on that day
        // qualifies; a later certificate is treated as belonging to a different voyage.
        Registro e = embs.LastOrDefault(r => FechaMov(r) < f.Desde.Date.AddDays(2) && FechaMov(r) >= desAnt);
        // While embarked, a valid APTO certificate adds nothing and CertVence stays unset.
        if (e == null) falta.Add(EMBARQUE + " (embarcó sin certificado)");
        else if (NoApto(e)) falta.Add(EMBARQUE + " (último NO APTO)");
      } else if (f.Estado == DESEMBARCADO) {
        // u is non-null here, since DESEMBARCADO is only set from an existing movement.
        DateTime desde = FechaMov(u);
        // A landing certificate is required unless the landing itself came from a certificate, or
        // some certificate landing is dated two days before the landing day or later.
        if (u["ORIGEN"] != CERTIFICADO && !cert.Any(r => r["MOVIMIENTO"] == DESEMBARQUE && FechaMov(r) >= desde.Date.AddDays(-2)))
          falta.Add(DESEMBARQUE);
        // The latest boarding certificate dated from the landing day onward is valid if it is not
        // NO APTO and at most diasCert days old. Example: 10 days old with 30 days gives an expiry
        // 20 days from today.
        Registro c = embs.LastOrDefault(r => FechaMov(r) >= desde.Date);
        if (c != null && !NoApto(c) && (hoy - FechaMov(c).Date).TotalDays <= diasCert) {
          f.CertVence = FechaMov(c).Date.AddDays(diasCert);
        } else falta.Add(c != null && NoApto(c) ? EMBARQUE + " (último NO APTO)" : EMBARQUE);
      }
      // Reasons are joined with " + ", such as "DESEMBARQUE + EMBARQUE"; SIN_REGISTRO adds none,
      // so its text stays empty.
      f.CertPendiente = string.Join(" + ", falta);
    }

    static string TipoEvento(string t) {
      string n = Txt.Norm(t);
      // Checked in order; any other text, including empty, defaults to ACCIDENTE DE TRABAJO.
      return n.Contains("ITINERE") ? "ACCIDENTE IN ITINERE" : n.Contains("ENFERMEDAD") ? "ENFERMEDAD PROFESIONAL" : n.Contains("INCIDENTE") ? "INCIDENTE" : "ACCIDENTE DE TRABAJO";
    }

    static string TipoBaja(InformesGestion.Rep r) {
      // A linked event decides the type, and an event key that is not found still counts as a work
      // accident.
      if (!string.IsNullOrEmpty(r.Evento)) {
        Registro ev;
        return Sst.TE.Filas.TryGetValue(r.Evento, out ev) ? TipoEvento(ev["Tipo de Evento"]) : "ACCIDENTE DE TRABAJO";
      }
      if (r.Origen == "CERTIFICADO EXTERNO") {
        Registro ce;
        string c = CertExternos.T.Filas.TryGetValue(r.Clave, out ce) ? Txt.Norm(ce["CONTINGENCIA"]) : "";
        // Order matters: a contingency mentioning both work and PROFESIONAL resolves to ACCIDENTE
        // DE TRABAJO, because that test comes first.
        if (c.Contains("MATERN")) return "MATERNIDAD";
        if (c.Contains("ACCIDENTE") || c.Contains("LABORAL") || c.Contains("TRABAJO")) return "ACCIDENTE DE TRABAJO";
        if (c.Contains("PROFESIONAL")) return "ENFERMEDAD PROFESIONAL";
        return "ENFERMEDAD";
      }
      TiposPermiso.Tipo ti = TiposPermiso.De(r.Tipo);
      // The LABORAL group or the Lab flag means work-related: ENFERMEDAD PROFESIONAL if the type
      // mentions PROFESIONAL, otherwise ACCIDENTE DE TRABAJO.
      if (ti.Grupo == "LABORAL" || r.Lab) return Txt.Norm(r.Tipo).Contains("PROFESIONAL")
        ? "ENFERMEDAD PROFESIONAL" : "ACCIDENTE DE TRABAJO";
      if (ti.Grupo == "MATERNIDAD") return "MATERNIDAD";
      if (ti.Grupo == "PATERNIDAD") return "PATERNIDAD";
      if (ti.Grupo == "SIN SUELDO") return "PERMISO SIN SUELDO";
      return "ENFERMEDAD";
    }

    /* Bajas médicas vigentes (reposos, casos de reposo abiertos y accidentes en curso) */
    class Tramo { public DateTime Ini, Fin; public string Tipo; }
    /// <summary>
    /// Collects leave intervals per person from day-based rest periods, open REPOSO cases and
    /// accident-covered days, then keeps the interval that covers today, extended by adjoining
    /// ones.
    /// </summary>
    static void Bajas(Dictionary<string, Fila> res, DateTime hoy) {
      var tramos = new Dictionary<string, List<Tramo>>();
      // Ignores people not in the panel and intervals without a start; a missing or earlier end
      // becomes a one-day interval, and intervals ending before today are dropped.
      Action<string, DateTime, DateTime, string> add = (ced, a, b, tipo) => {
        ced = Txt.Cedula(ced);
        if (!res.ContainsKey(ced) || !Seg.HayFecha(a)) return;
        if (!Seg.HayFecha(b) || b < a) b = a;
        if (b.Date < hoy) return;
        List<Tramo> l;
        if (!tramos.TryGetValue(ced, out l)) tramos[ced] = l = new List<Tramo>();
        l.Add(new Tramo { Ini = a.Date, Fin = b.Date, Tipo = tipo });
      };
      // 1. Reposos por días
      foreach (InformesGestion.Rep r in InformesGestion.Reposos(hoy, hoy.AddDays(400), "TODAS"))
        if (!r.Horas) add(r.Cedula, Seg.HayFecha(r.Ini) ? r.Ini : r.Fecha, r.Fin, TipoBaja(r));
      // 2. Casos REPOSO abiertos
      foreach (Registro c in Casos.Todos.Where(c => c["TIPO"] == "REPOSO" && c["ESTADO"] == "ABIERTO")) {
        // Open REPOSO cases need an end date; a missing start date falls back to the end date.
        DateTime fin = c.Fecha("FECHA_FIN");
        if (!Seg.HayFecha(fin)) continue;
        DateTime ini = Seg.HayFecha(c.Fecha("FECHA_INICIO")) ? c.Fecha("FECHA_INICIO") : fin;
        Registro ev = null;
        // Accident-origin cases take their type from the linked event when it exists, otherwise
        // ACCIDENTE DE TRABAJO.
        if (c["ORIGEN"] == "ACCIDENTE") Sst.TE.Filas.TryGetValue(c["ORIGEN_CLAVE"], out ev);
        add(c["CEDULA"], ini, fin, c["ORIGEN"] == "ACCIDENTE" && ev != null ? TipoEvento(ev["Tipo de Evento"])
          : c["ORIGEN"] == "ACCIDENTE" ? "ACCIDENTE DE TRABAJO" : "ENFERMEDAD");
      }
      // 3. Días cubiertos por accidentes
      foreach (Registro e in Sst.TE.Filas.Values) {
        string ced = Txt.Cedula(e["Cédula"]);
        if (!res.ContainsKey(ced)) continue;
        // Covered days from today onward become one interval from the first to the last day, even
        // if there are gaps between them.
        HashSet<DateTime> dias = Sst.DiasCubiertos(e, null);
        var fs = dias.Where(d => d >= hoy).OrderBy(d => d).ToList();
        if (fs.Count > 0) add(ced, fs.First(), fs.Last(), TipoEvento(e["Tipo de Evento"]));
      }
      // 4. El tramo activo se extiende con los tramos contiguos o superpuestos
      foreach (KeyValuePair<string, List<Tramo>> kv in tramos) {
        List<Tramo> l = kv.Value;
        // Among intervals covering today, the one ending latest is taken; its type is the one
        // reported.
        Tramo act = l.Where(t => t.Ini <= hoy && t.Fin >= hoy).OrderByDescending(t => t.Fin).FirstOrDefault();
        if (act == null) continue;
        DateTime hasta = act.Fin;
        bool agrego = true;
        // Repeats until a pass adds nothing, chaining intervals that start no later than the day
        // after the current end. Example: active interval ends day 10, others run 11–15 and 14–20,
        // so the leave lasts until day 20.
        while (agrego) {
          agrego = false;
          foreach (Tramo t in l)
            if (t.Ini <= hasta.AddDays(1) && t.Fin > hasta) { hasta = t.Fin; agrego = true; }
        }
        res[kv.Key].Baja = act.Tipo;
        res[kv.Key].BajaHasta = hasta;
      }
    }

    /* Accidentes abiertos + restricciones vigentes */
    static void AccidentesYRestricciones(Dictionary<string, Fila> res, DateTime hoy) {
      // Open events are visited in event-date order, so the latest-dated one's text is what stays
      // in Accidente.
      foreach (Registro e in Sst.TE.Filas.Values.Where(e => !Sst.Cerrado(e))
               .OrderBy(e => e.Fecha("Fecha del evento"))) {
        Fila f;
        if (!res.TryGetValue(Txt.Cedula(e["Cédula"]), out f)) continue;
        f.Accidente = "SÍ · " + (e["Estado del Evento"] != "" ? e["Estado del Evento"] : "Abierto") + " (" + Seg.F(e.Fecha("Fecha del evento")) + ")";
      }
      // consultas que ya tienen un caso abierto no se cuentan dos veces
      HashSet<string> conCaso = new HashSet<string>(Casos.Todos.Where(c => c["ORIGEN"] == "CONSULTA").Select(c => c["ORIGEN_CLAVE"]));
      // Line breaks become " · ", details longer than 140 characters are cut with "...", several
      // restrictions are joined with " | ", and the latest end date is kept.
      Action<string, string, DateTime> fra = (ced, det, hasta) => {
        Fila f;
        if (!res.TryGetValue(Txt.Cedula(ced), out f)) return;
        det = (det ?? "").Replace("\r", "").Replace("\n", " · ").Trim();
        if (det.Length > 140) det = det.Substring(0, 140) + "...";
        f.HayRestriccion = true;
        f.Restriccion = f.Restriccion == "" ? det : f.Restriccion + " | " + det;
        if (Seg.HayFecha(hasta) && hasta > f.RestriccionHasta) f.RestriccionHasta = hasta;
      };
      // Fecha vacía en casos manuales: la restricción rige hasta resuelta
      foreach (Registro c in Casos.Todos.Where(c => c["TIPO"] == "RESTRICCION" && c["ESTADO"] == "ABIERTO")) {
        // A case is skipped only when it has an end date already in the past.
        DateTime hh = c.Fecha("FECHA_FIN");
        if (Seg.HayFecha(hh) && hh.Date < hoy) continue;
        fra(c["CEDULA"], c["DETALLE"], hh);
      }
      // Medical indications marked SI, valid until today or later, not already tracked by a case
      // and not annulled.
      foreach (Registro h in Db.T("Historial").Filas.Values.Where(h =>
          Txt.Norm(h["¿REUBICACIÓN / INDICACIÓN?"]) == "SI" && h.Fecha("DURACIÓN INDICACIÓN").Date >= hoy
          && !conCaso.Contains(h.Clave) && !Anulaciones.Anulada(h)))
        fra(h["CÉDULA"], h["INDICACIONES MÉDICAS"], h.Fecha("DURACIÓN INDICACIÓN"));
      // Fallback restriction when the latest certificate was APTO CON RESTRICCIONES, the person is
      // not ashore, and no other restriction was found.
      foreach (Fila f in res.Values.Where(x => x.CertAptitud == "APTO CON RESTRICCIONES" && x.Estado != DESEMBARCADO && !x.HayRestriccion))
        { f.HayRestriccion = true; f.Restriccion = "Apto para embarcar con restricciones (certificado del " + Seg.F(f.CertFecha) + ")"; }
    }

    /* ------------------ expediente y consultas ------------------ */

    public static string TextoExpediente(string ced) {
      // Returns null when the person has no counting movement; otherwise it returns text like
      // "EMBARCADO en X desde el dd/MM (n días)".
      try { Db.Sincronizar(new[] { TABLA }); } catch { }
      Registro u = Ultimo(DeCedula(ced));
      if (u == null) return null;
      DateTime f = FechaMov(u);
      return u["MOVIMIENTO"] == EMBARQUE
        ? "EMBARCADO en " + (u["BARCO"] != "" ? u["BARCO"] : "(barco sin registrar)") + " desde el " + f.ToString("dd/MM") + " (" + (int)(DateTime.Today - f.Date).TotalDays + " días)"
        : "DESEMBARCADO desde el " + f.ToString("dd/MM") + (u["BARCO"] != "" ? " (" + u["BARCO"] + ")" : "");
    }

    /* ------------------ movimientos en bloque ------------------ */

    static string Mov(string t) {
      string n = Txt.Norm(t);
      // Landing words are tested first because "DESEMBAR" contains "EMBAR"; text that matches
      // neither set gives "".
      if (n.Contains("DESEMBAR") || n.Contains("ARRIB") || n.Contains("LLEGAD")) return DESEMBARQUE;
      if (n.Contains("EMBAR") || n.Contains("ZARP") || n.Contains("SALID")) return EMBARQUE;
      return "";
    }

    /// <summary>
    /// Example: "5/3/24" gives day 5, month 3, year 2024; impossible dates such as 31/02 throw
    /// inside the constructor and return MinValue.
    /// </summary>
    static DateTime FechaDe(string s) {
      Match m = ReFecha.Match(s ?? "");
      if (!m.Success) return DateTime.MinValue;
      int d = int.Parse(m.Groups[1].Value), mo = int.Parse(m.Groups[2].Value), y = int.Parse(m.Groups[3].Value);
      if (y < 100) y += 2000;
      try { return new DateTime(y, mo, d); } catch { return DateTime.MinValue; }
    }

    /* Una línea: la cédula es obligatoria; el barco, la fecha y el movimiento se heredan. */
    public static List<Linea> Leer(string texto, List<string> barcos, string barcoDef, DateTime fechaDef, string movDef) {
      // Lines without an ID act as headers that change the inherited ship, date or movement for
      // the lines after them.
      List<Linea> L = new List<Linea>();
      string barco = barcoDef ?? "";
      DateTime fecha = fechaDef;
      string mov = movDef;
      string s = (texto ?? "").Replace("\r", "");
      foreach (string raw in s.Split('\n')) {
        string t = raw.Trim();
        if (t == "") continue;
        Match mc = ReCed.Match(t);
        // The ID is removed before looking for a date, so its digits cannot be read as one.
        string sin = mc.Success ? t.Remove(mc.Index, mc.Length) : t;
        string n = Txt.Norm(t);
        // Catalogue names of at least 3 normalised characters found in the line; the longest wins,
        // so "RIBERA II" beats "RIBERA" when both appear.
        string b = barcos.Where(x => Txt.Norm(x).Length >= 3 && n.Contains(Txt.Norm(x)))
          .OrderByDescending(x => x.Length).FirstOrDefault();
        DateTime f = FechaDe(sin);
        string m = Mov(t);
        if (!mc.Success) {
          if (b != null) barco = b;
          if (Seg.HayFecha(f)) fecha = f;
          if (m != "") mov = m;
          continue;
        }
        // Values found on an ID line apply to that line only and do not change the inherited ones.
        Linea li = new Linea { Texto = t, Barco = b ?? barco, Fecha = Seg.HayFecha(f) ? f : fecha,
          Movimiento = m != "" ? m : mov };
        // Lines with an invalid ID or no ship still get added, with Error set; a missing movement
        // is not flagged.
        li.Cedula = ImportNomina.CedulaValida(mc.Value);
        if (li.Cedula == "") li.Error = "cédula no válida (" + mc.Value + ")";
        else if (li.Barco == "") li.Error = "sin barco";
        L.Add(li);
      }
      return L;
    }

    /* Lee el Excel y lo convierte a líneas "cédula; barco; fecha; movimiento". De paso detecta
       si algún barco no figura en el catálogo, para darlo de alta. */
    public static string LeerExcel(string archivo, List<string> barcos, out List<string> barcosNuevos, out string hojaUsada) {
      // Only the first sheet with an ID column is converted; the method returns right after it.
      barcosNuevos = new List<string>();
      hojaUsada = "";
      foreach (string hoja in ImportNomina.Hojas(archivo)) {
        ImportNomina.Hoja H = ImportNomina.Leer(archivo, hoja);
        string[] c = H.Encabezados.Select(e => Txt.Norm(e).Replace("_", " ")).ToArray();
        // The ID column is found first by the payroll field synonyms after the first two, then by
        // any header containing CEDULA or IDENTIFICACION.
        int ci = Array.FindIndex(c, e => ImportNomina.Campos[0].Skip(2).Select(Txt.Norm).Contains(e));
        if (ci < 0) ci = Array.FindIndex(c, e => e.Contains("CEDULA") || e.Contains("IDENTIFICACION"));
        if (ci < 0) continue;
        // Ship, date and movement columns are optional; an index of -1 makes v return "".
        int cb = Array.FindIndex(c, e => e.Contains("BARCO") || e.Contains("EMBARCACION") || e.Contains("BUQUE")
          || e.Contains("NAVE") || e == "B/P");
        int cf = Array.FindIndex(c, e => e.Contains("FECHA") || e.Contains("ZARPE") || e.Contains("ARRIBO"));
        int cm = Array.FindIndex(c, e => e.Contains("MOVIMIENTO") || e == "TIPO" || e.Contains("NOVEDAD")
          || e == "ESTADO" || e.Contains(EMBARQUE));
        StringBuilder sb = new StringBuilder();
        hojaUsada = hoja;
        for (int i = H.FilaEncabezado + 1; i < H.Filas.Count; i++) {
          string[] vals = H.Filas[i];
          Func<int, string> v = k => k >= 0 && k < vals.Length ? vals[k] : "";
          string ced = ImportNomina.CedulaValida(v(ci));
          if (ced == "") continue;
          string barco = v(cb).Trim().ToUpperInvariant();
          // Unknown ships keep their raw upper-case name on the line and are listed once each in
          // barcosNuevos.
          if (barco != "") {
            string b = BarcoDe(barco, barcos);
            if (b != "") barco = b;
            else if (!barcosNuevos.Contains(barco)) barcosNuevos.Add(barco);
          }
          string fecha = v(cf);
          DateTime f = DateTime.MinValue;
          double od;
          // Numbers between 30000 and 80000 are taken as OLE Automation serial dates. Other text
          // goes through invariant-culture parsing only when it has a time (":"); plain dates go
          // to the day-first FechaDe, whereas the invariant culture reads month first.
          if (double.TryParse(fecha, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out od) && od > 30000 && od < 80000)
            f = DateTime.FromOADate(od);
          else { DateTime d; if (DateTime.TryParse(fecha, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) && fecha.Contains(":")) f = d; else f = FechaDe(fecha); }
          // Writes "ID; ship; dd/MM/yyyy; movement" so Leer can read it back; an empty date or
          // movement lets Leer's defaults apply.
          sb.AppendLine(ced + "; " + barco + "; " + (Seg.HayFecha(f) ? f.ToString("dd/MM/yyyy") : "") + "; " + Mov(v(cm)));
        }
        return sb.ToString();
      }
      // Also reached when the file has no sheets.
      throw new Exception("No se encontró una hoja con una columna de cédula.");
    }

    /// <summary>
    /// Looks up each line in the panel by ID; people not in it get a single "not in active payroll"
    /// message.
    /// </summary>
    public static List<string> Avisos(IEnumerable<Linea> lineas, Dictionary<string, Fila> panel) {
      List<string> a = new List<string>();
      foreach (Linea l in lineas) {
        Fila f;
        if (!panel.TryGetValue(l.Cedula, out f)) { a.Add(l.Cedula + ": no está en la nómina activa"); continue; }
        List<string> cond = new List<string>();
        if (l.Movimiento == EMBARQUE) {
          // Boarding checks: embarked on a different ship, leave lasting to the line's date or
          // later, FEMO expired or missing, and a missing boarding certificate. For landing, the
          // only check is being already ashore.
          if (f.Estado == EMBARCADO && f.Barco != l.Barco) cond.Add("ya figura embarcado en " + f.Barco);
          if (f.Baja != "" && f.BajaHasta >= l.Fecha.Date) cond.Add("con baja médica hasta " + Seg.F(f.BajaHasta));
          if (f.Femo == "VENCIDA" || f.Femo == "SIN FICHA") cond.Add("FEMO " + f.Femo.ToLowerInvariant());
          if (f.FaltaCertEmbarque) cond.Add(f.CertPendiente.Contains("NO APTO") ? "último certificado NO APTO" : "sin certificado de embarque vigente");
        } else if (f.Estado == DESEMBARCADO) cond.Add("ya figura desembarcado");
        if (cond.Count > 0) a.Add(f.Nombre + ": " + string.Join(", ", cond));
      }
      return a;
    }

    /* ------------------ guardado ------------------ */

    public static int[] Guardar(List<Linea> lineas, string origen, string obs) {
      List<Registro> nuevos = new List<Registro>();
      int yaEx = 0, n = 0;
      string lote = DateTime.Now.ToString("yyMMdd-HHmmss");
      // The first payroll name per ID is used for the worker name.
      Dictionary<string, string> nombres = new Dictionary<string, string>();
      foreach (Registro r in Db.T("Nomina").Filas.Values) {
        string c = Txt.Cedula(r["CEDULA"]);
        if (c != "" && !nombres.ContainsKey(c)) nombres[c] = r["NOMBRE COMPLETO"];
      }
      foreach (Linea li in lineas) {
        // Duplicate if a stored row or one already queued has the same ID, movement, ship and day;
        // duplicates are counted in yaEx and skipped.
        if (Todos.Concat(nuevos).Any(r => Txt.Cedula(r["CEDULA"]) == li.Cedula && r["MOVIMIENTO"] == li.Movimiento
            && r["BARCO"] == li.Barco && FechaMov(r).Date == li.Fecha.Date)) { yaEx++; continue; }
        string nom;
        nombres.TryGetValue(li.Cedula, out nom);
        // Days other than today are stamped at noon; today uses the current time.
        DateTime hora = li.Fecha.Date != DateTime.Today ? li.Fecha.Date.AddHours(12) : DateTime.Now;
        // The key combines the batch timestamp, the ID and a counter, so repeated IDs in one batch
        // still get distinct keys.
        nuevos.Add(Nuevo("EMB-" + lote + "-" + li.Cedula + "-" + (++n), li.Cedula, nom ?? "", li.Barco,
          li.Movimiento, hora, origen, "", "", obs));
      }
      Db.GuardarVarios(T, nuevos);
      // Returns {rows saved, rows skipped as duplicates}.
      return new[] { nuevos.Count, yaEx };
    }

    /* ------------------ exportación e informe ------------------ */

    static string RestrTxt(Fila f) { return f.HayRestriccion ? "SÍ" + (Seg.HayFecha(f.RestriccionHasta) ? " (hasta " + Seg.F(f.RestriccionHasta) + ")" : "") : ""; }

    /// <summary>
    /// Removes one character at a time until the text plus "…" fits, but stops at two characters
    /// even if it still does not fit.
    /// </summary>
    static string Corta(string s, float ancho, float size, bool bold) {
      s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
      if (Pdf.Ancho(s, size, bold) <= ancho) return s;
      while (s.Length > 2 && Pdf.Ancho(s + "…", size, bold) > ancho) s = s.Substring(0, s.Length - 1);
      return s + "…";
    }

    public static string[] FilaExport(Fila f) {
      // Positions match ColsExport; the days column is blank when there is no movement date.
      return new[] { f.BarcoNomina, f.Barco + (f.Prestado ? " (préstamo)" : ""), f.Nombre, f.Cedula, f.Puesto, f.Estado, Seg.F(f.Desde), Seg.HayFecha(f.Desde) ? f.Dias.ToString() : "",
        f.Femo, Seg.F(f.FemoVence), f.CertUltimo, f.CertPendiente,
        f.Baja, Seg.F(f.BajaHasta), Seg.F(f.Reintegro), f.Accidente != "" ? "SÍ" : "", RestrTxt(f) };
    }
    public static string Csv(List<Fila> filas, string titulo) {
      StringBuilder sb = new StringBuilder();
      // Line breaks become spaces; a value containing ";" or a quote is wrapped in quotes, with
      // inner quotes doubled.
      Func<string, string> q = s => {
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        return s.Contains(";") || s.Contains("\"") ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
      };
      // The file starts with a title line, then the header, then one line per row, separated by
      // semicolons.
      sb.AppendLine(q(titulo + " · " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · sin diagnósticos"));
      sb.AppendLine(string.Join(";", ColsExport.Select(q)));
      foreach (Fila f in filas) sb.AppendLine(string.Join(";", FilaExport(f).Select(q)));
      // Saved under the docs folder in Reportes/<yyyy-MM-dd>/Tripulacion_<HHmmss>.csv as UTF-8
      // with a byte order mark.
      string d = Path.Combine(Cfg.CarpetaDocs, "Reportes", DateTime.Today.ToString("yyyy-MM-dd"));
      Directory.CreateDirectory(d);
      string p = Path.Combine(d, "Tripulacion_" + DateTime.Now.ToString("HHmmss") + ".csv");
      File.WriteAllText(p, sb.ToString(), new UTF8Encoding(true));
      return p;
    }

    /* Estado actual de la tripulación: embarcados, desembarcados y los que aún no tienen registro,
       con totales por embarcación y detalle por barco. */
    public static string InformePdf(List<Fila> filas, string filtro) {
      DocFormato d = new DocFormato("TRIPULACION", "Estado de la tripulación: embarcados, desembarcados y pendientes médicos", "", "");
      Pdf p = d.P;
      d.Seccion("Datos del reporte");
      d.Fila("Emitido:", DateTime.Now.ToString("dd/MM/yyyy HH:mm"), "Tripulantes:", filas.Count.ToString());
      if (!string.IsNullOrEmpty(filtro)) d.Fila("Filtro:", filtro);
      d.Fila("Criterios:", "Estado según el último embarque o desembarque registrado. Certificado de embarque vigente: APTO, posterior al último desembarque y de no más de " + DiasCertificado() + " días.");
      d.Espacio(2);
      // === TOTALES POR BARCO ===
      d.Seccion("Totales por barco");
      string[] cabT = { "Barco", "Tripul.", "Embarc.", "Desemb.", "Sin reg.", "En baja", "FEMO venc.", "Sin cert." };
      // The first weight is DiasCertDefecto's value, 30, so the ship column takes 30 of the 94
      // weight units.
      int[] pesoT = { DiasCertDefecto, 9, 9, 9, 9, 9, 10, 9 };
      // Passing 1 right-aligns every column after the ship name.
      Tabla(d, cabT, pesoT, Totales(filas).Select(t => new[] { t.Barco, t.N.ToString(), t.Emb.ToString(), t.Des.ToString(), t.Sin.ToString(), t.Baja.ToString(), t.FemoVencida.ToString(), t.SinCert.ToString() }).ToList(), 1);
      // === DETALLE POR BARCO ===
      string[] cab = { "Trabajador", "Cédula", "Estado", "Desde", "FEMO (vence)", "Cert. pendiente", "Baja médica (reintegro)", "Acc.", "Restr." };
      int[] peso = { 21, 10, 12, 8, 14, 12, 21, 5, 6 };
      Func<DateTime, string> F2 = x => Seg.HayFecha(x) ? x.ToString("dd/MM/yy") : "";
      // GroupBy keeps the order in which groups first appear, so the sections follow the input
      // list's sort.
      foreach (IGrouping<string, Fila> g in filas.GroupBy(f => f.BarcoVisible == "" ? "(SIN BARCO)" : f.BarcoVisible)) {
        d.Espacio(4);
        d.Seccion(g.Key + "  ·  " + g.Count(x => x.Estado == EMBARCADO) + " embarcados, "
          + g.Count(x => x.Estado == DESEMBARCADO) + " desembarcados, " + g.Count(x => x.Estado == SIN_REGISTRO) + " sin registro");
        // Long labels are shortened so they fit the narrow certificate and leave columns.
        Tabla(d, cab, peso, g.Select(f => new[] { f.Nombre, f.Cedula, f.Estado, F2(f.Desde), f.Femo + (Seg.HayFecha(f.FemoVence) ? " " + F2(f.FemoVence) : ""),
          f.CertPendiente.Replace("(embarcó sin certificado)", "(sin cert.)").Replace("(último NO APTO)", "(NO APTO)"),
          f.Baja == "" ? "" : f.Baja.Replace("ACCIDENTE DE TRABAJO", "ACC. TRABAJO").Replace("ACCIDENTE IN ITINERE", "ACC. IN ITINERE") + " (" + F2(f.Reintegro) + ")",
          f.Accidente != "" ? "SÍ" : "", f.HayRestriccion ? "SÍ" : "" }).ToList(), 0);
      }
      d.Espacio(8);
      d.Parrafo("Por confidencialidad (Ley Orgánica de Protección de Datos Personales y normativa de salud), este reporte no incluye diagnósticos, códigos CIE-10, patologías, observaciones médicas ni el detalle de las restricciones. Para conocer el alcance de una restricción, consulte al servicio médico.", 8f, false);
      d.Espacio(10);
      d.FirmaMedicoCentro(Sesion.Usuario, 40);
      return d.Guardar(Docs.Ruta("Tripulacion", "Tripulacion_" + DateTime.Now.ToString("HHmmss")));
    }

    /// <summary>
    /// Column edges come from the weights: each column gets page width × weight / total, starting
    /// at a 42-point margin. When a row does not fit, Asegurar is called with 1000 and the header
    /// is drawn again. When numDesde &gt; 0, columns from that index onward are right-aligned.
    /// </summary>
    static void Tabla(DocFormato d, string[] cab, int[] pesos, List<string[]> filas, int numDesde) {
      Pdf p = d.P; float M = 42, a = pesos.Sum();
      float[] xs = new float[pesos.Length + 1]; xs[0] = M;
      for (int i = 0; i < pesos.Length; i++) xs[i + 1] = xs[i] + d.Ancho * pesos[i] / a;
      float fs = 7.2f, alto = 12;
      Action cabecera = () => {
        d.Asegurar(30);
        p.Rect(M, d.Y - 2, d.Ancho, 13, Tema.Celeste);
        for (int i = 0; i < cab.Length; i++) p.Texto(xs[i] + 2, d.Y, Corta(cab[i], xs[i + 1] - xs[i] - 4, fs, true), fs, true);
        d.Y += alto + 2;
      };
      cabecera();
      foreach (string[] vals in filas) {
        if (!d.Cabe(alto + 4)) { d.Asegurar(1000); cabecera(); }
        // Values beyond the header count are ignored; missing values leave the cell empty.
        for (int i = 0; i < cab.Length && i < vals.Length; i++) {
          string s = Corta(vals[i], xs[i + 1] - xs[i] - 4, fs, false);
          if (numDesde > 0 && i >= numDesde) p.TextoDerecha(xs[i + 1] - 3, d.Y, s, fs, false);
          else p.Texto(xs[i] + 2, d.Y, s, fs, false);
        }
        // Thin rule under each row, drawn before moving down one row height.
        p.Linea(M, d.Y + alto - 3, M + d.Ancho, d.Y + alto - 3, 0.3f, .85f);
        d.Y += alto;
      }
    }

    public static List<Total> Totales(List<Fila> filas) {
      // Applies the same counters to any set of rows, so per-ship totals and the grand total use
      // identical rules.
      Func<string, IEnumerable<Fila>, Total> Tot = (b, l) => new Total { Barco = b,
        N = l.Count(), Emb = l.Count(x => x.Estado == EMBARCADO), Des = l.Count(x => x.Estado == DESEMBARCADO),
        Sin = l.Count(x => x.Estado == SIN_REGISTRO), Baja = l.Count(x => x.Baja != ""),
        FemoVencida = l.Count(x => x.Femo == "VENCIDA"), FemoPorVencer = l.Count(x => x.Femo == "POR VENCER"),
        SinCert = l.Count(x => x.FaltaCertEmbarque), Accidente = l.Count(x => x.Accidente != ""),
        Restriccion = l.Count(x => x.HayRestriccion) };
      // Rows without a ship are grouped as "(SIN BARCO)", sorted with the key "~", and a TOTAL row
      // over all rows is appended last.
      List<Total> tot = filas.GroupBy(f => f.BarcoVisible == "" ? "(SIN BARCO)" : f.BarcoVisible)
        .OrderBy(g => g.Key == "(SIN BARCO)" ? "~" : g.Key).Select(g => Tot(g.Key, g)).ToList();
      tot.Add(Tot("TOTAL", filas));
      return tot;
    }
  }
}
