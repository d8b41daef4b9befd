/*
 * Holds the app's catalogs (staff, simple lists, companies, mail routing, templates, CIE-10 codes,
 * risk matrix, professionals) in static fields and offers lookups over them. Cargar refills every
 * field from the Db catalog store. Importar copies ranges of a macro-enabled Excel workbook into
 * Db catalogs through the ACE OLE DB provider, so Cargar must run afterwards for the static lists
 * to show the import. Lookups read the static fields directly and give null or empty results until
 * Cargar has filled them.
 */
using System; using System.IO; using System.Collections.Generic; using System.Linq; using System.Data; using System.Data.OleDb; using System.Security.Cryptography; using System.Text;

namespace Calnevex {
  public static class Cat {
    public static List<Persona> Personal = new List<Persona>();
    /// <summary>
    /// Re-evaluated on each enumeration, so it follows the list that Cargar last assigned to
    /// Personal.
    /// </summary>
    public static IEnumerable<Persona> Activos { get { return Personal.Where(p=>p.Activo); } }
    public static List<string> Tipos = new List<string>(), Dependencias = new List<string>(), Patologias = new List<string>(), TiposReposo = new List<string>(), MotivosSalida = new List<string>();
    public static List<string[]> Empresas = new List<string[]>();
    public static List<string[]> Correos = new List<string[]>();
    public static List<string[]> Plantillas = new List<string[]>();
    public static List<string[]> Cie10 = new List<string[]>();
    /// <summary>
    /// Built in Cargar from Cie10: trimmed diagnosis text (column 1) maps to its code (column 0),
    /// and on duplicate texts the first row wins.
    /// </summary>
    public static Dictionary<string,string> Cie10PorDiag = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); // 14-P5
    public static string ModoLogo = "GRUPO";
    public static List<string[]> MatrizRiesgos = new List<string[]>(); // SST T2-1
    public static List<string[]> Profesionales = new List<string[]>(); // SST T2-1

    /// <summary>
    /// Builds candidate file names in priority order and returns the first that exists under
    /// Cfg.CarpetaLogos, or null. Unless the mode is EMPRESA, GRUPO.png is checked before the
    /// company's own logo, so it wins whenever present.
    /// </summary>
    public static string Logo(string empresa) {// 12-9: logo por empresa
      var c = new List<string>();
      // ModoLogo (12-7): EMPRESA ⇒ no usa el logo grupal aunque exista el archivo, para no repetirlo cientos de veces
      if (ModoLogo != "EMPRESA") c.Add("GRUPO.png");
      var e = Empresa(empresa);
      if (e != null && G(e,5) != "") c.Add(G(e,5)); // Logo_archivo
      if (!string.IsNullOrWhiteSpace(empresa))
        c.Add(Txt.ClaveEmpresa(empresa).Split(' ')[0] + ".png");
      c.Add("DEFAULT.png");
      foreach (var n in c) { string p = Path.Combine(Cfg.CarpetaLogos, n); if (File.Exists(p)) return p; }
      return null;
    }
    /// <summary>
    /// Replaces every catalog; staff rows whose first column is blank are dropped.
    /// </summary>
    public static void Cargar() {
      Personal = Db.LeerCatalogo("PERSONAL")
        .Where(f=>f.Length>0 && f[0].Trim()!="")
        .Select(f=> new Persona{ Nombre=G(f,0), Cargo=G(f,1), Iniciales=G(f,2), RegistroMSP=G(f,3), Correo=G(f,4), Telefono=G(f,5) })
        .ToList();
      // A person is inactive when their trimmed initials are a key in the Bajas map; if reading it
      // throws, the error is swallowed and Activo stays as constructed.
      try { var bj = Bajas.Leer(); foreach (var bp in Personal) bp.Activo = !bj.ContainsKey((bp.Iniciales??"").Trim()); } catch { }
      Bajas.LimpiarCopiasLocales();
      Tipos        = Lista("TIPOS");
      Dependencias = Lista("DEPENDENCIAS");
      Patologias   = Lista("PATOLOGIAS");
      TiposPermiso.Sembrar();
      TiposReposo  = Lista("TIPOS_REPOSO");
      MotivosSalida= Lista("MOTIVOS_SALIDA");
      // Falls back to two fixed dependencies when the catalog is empty.
      if (Dependencias.Count==0) Dependencias = new List<string>{"DM","IESS"};
      Empresas     = Db.LeerCatalogo("EMPRESAS");
      Correos      = Db.LeerCatalogo("CORREOS");
      // Templates need columns 1 and 2, and CIE-10 rows need a description, to be kept.
      Plantillas   = Db.LeerCatalogo("PLANTILLAS").Where(f=>G(f,1)!="" && G(f,2)!="").ToList();
      Cie10        = Db.LeerCatalogo("CIE10").Where(f=>G(f,1)!="").ToList();
      Cie10PorDiag.Clear();
      foreach (var cd in Cie10) if (!Cie10PorDiag.ContainsKey(cd[1].Trim())) Cie10PorDiag[cd[1].Trim()] = cd[0].Trim();
      // A blank config value keeps the current mode, "GRUPO" at startup.
      var ml = Db.LeerConfig("MODO_LOGO"); if (ml != "") ModoLogo = ml.ToUpperInvariant();
      MatrizRiesgos = Db.LeerCatalogo("MATRIZ_RIESGOS"); // SST T2-1
      Profesionales = Db.LeerCatalogo("PROFESIONALES");  // SST T2-1
    }
    /// <summary>
    /// Takes the trimmed first column of each row and drops blanks.
    /// </summary>
    static List<string> Lista(string cat){ return Db.LeerCatalogo(cat).Select(f=>G(f,0)).Where(s=>s!="").ToList(); }
    /// <summary>
    /// Never throws on short or null rows: a null row, an index past the end or a null cell all
    /// give "".
    /// </summary>
    public static string G(string[] f,int i){ return f==null||i>=f.Length?"":(f[i]??"").Trim(); }
    public static Persona PorIniciales(string ini){
      // Es.100: si no coinciden las iniciales, se busca por el nombre completo
      ini=(ini??"").Trim();
      // First case-insensitive match on initials; if none, the same text is tried as a full name;
      // null when neither matches.
      return Personal.FirstOrDefault(p=>string.Equals(p.Iniciales,ini,StringComparison.OrdinalIgnoreCase))
          ?? Personal.FirstOrDefault(p=>string.Equals(p.Nombre,ini,StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// When nobody matches, the input comes back unchanged, untrimmed.
    /// </summary>
    public static string NombreDe(string ini){ var p=PorIniciales(ini); return p==null?ini:p.Nombre; }
    public static string CodigoProfesional(Persona p){
      if (p==null) return "";
      // Matches Profesionales by normalized name; a non-blank code in column 1 takes precedence
      // over the person's RegistroMSP.
      var f=Profesionales.FirstOrDefault(x=>Txt.Norm(G(x,0))==Txt.Norm(p.Nombre));
      return f!=null && G(f,1)!="" ? G(f,1) : p.RegistroMSP;
    }
    /// <summary>
    /// Rows without recipients are skipped. A row counts when the company argument or the row's
    /// company is blank or they match, and its role (column 1) is like any pattern. Recipients are
    /// split on commas or semicolons and de-duplicated case-insensitively in first-seen order, e.g.
    /// "a@x; b@x,A@x" gives "a@x; b@x".
    /// </summary>
    public static string CorreosPorRol(string empresa, params string[] patrones){
      var todos = new List<string>();
      foreach (var f in Correos) {
        var em = G(f,0);
        var dest = G(f,2);
        if (dest=="") continue;
        if (empresa=="" || em=="" || Txt.MismaEmpresa(em, empresa))
          if (patrones.Any(p=>Txt.Like(G(f,1),p)))
            foreach (var x in dest.Replace(',',';').Split(';')) if (x.Trim()!="" && !todos.Contains(x.Trim(), StringComparer.OrdinalIgnoreCase)) todos.Add(x.Trim());
      }
      return string.Join("; ", todos);
    }
    public static string CorreoDeArea(string empresa, string area){
      if (string.IsNullOrWhiteSpace(area)) return "";
      var c = CorreosPorRol(empresa, area);
      // Company-specific addresses first; if none, an empty company matches rows of every company.
      return c!=""?c:CorreosPorRol("", area);
    }
    public static string Unir(params string[] listas){
      var todos=new List<string>();
      // Unlike CorreosPorRol, only semicolons separate entries here; null lists count as empty.
      foreach(var l in listas) foreach(var x in (l??"").Split(';')) if(x.Trim()!="" && !todos.Contains(x.Trim(),StringComparer.OrdinalIgnoreCase)) todos.Add(x.Trim());
      return string.Join("; ",todos);
    }
    public static string[] Empresa(string nombre){ return Empresas.FirstOrDefault(e=>Txt.MismaEmpresa(G(e,0),nombre)); }
    public static string HashPin(string iniciales,string pin){
      // SHA-256 over UTF-8 of trimmed, upper-cased initials, a colon and the pin, as 64 lowercase
      // hex characters; "ab " and "AB" hash alike, but the pin is used as given.
      using(var h=SHA256.Create()){ var b=h.ComputeHash(Encoding.UTF8.GetBytes(iniciales.Trim().ToUpperInvariant()+":"+pin)); return string.Concat(b.Select(x=>x.ToString("x2"))); }
    }
    /// <summary>
    /// Returns the stored hash, not the pin, so a check must compare it with HashPin of the entered
    /// pin.
    /// </summary>
    public static string PinGuardado(string iniciales){ return Db.LeerConfig("PIN_"+iniciales.Trim().ToUpperInvariant()); }
    public static void GuardarPin(string iniciales,string pin){ Db.GuardarConfig("PIN_"+iniciales.Trim().ToUpperInvariant(), HashPin(iniciales,pin)); }
    /// <summary>
    /// Bijective base-26 column letters: 28 gives r=1 "B", then n=1 gives "A", so "AB"; 200 gives
    /// "GR"; zero or negative gives "".
    /// </summary>
    public static string ColLetra(int n){ string s=""; for(;n>0;n=(n-1)/26){ int r=(n-1)%26; s=(char)(65+r)+s; } return s; }
    // 12-9: IMEX=1 para que los números no lleguen como 4,00000000000001
    // SST T1-3: los catálogos del módulo de accidentes viven en la hoja LISTAS_SST, tienen cabecera y 20 columnas.
    public static int ImportarListasSst(string xlsm){
      // HDR=NO returns row 1 as data, so the first kept row is the sheet's header.
      string cs="Provider=Microsoft.ACE.OLEDB.16.0;Data Source="+xlsm+";Extended Properties=\"Excel 12.0 Macro;HDR=NO;IMEX=1\";";
      var filas=new List<string[]>();
      using(var cn=new OleDbConnection(cs))
      using(var da=new OleDbDataAdapter("SELECT * FROM [LISTAS_SST$A1:T400]",cn)){
        var dt=new DataTable(); da.Fill(dt);
        foreach(DataRow r in dt.Rows){
          var f = r.ItemArray.Select(o=> o==null||o is DBNull ? "" : o.ToString().Trim()).ToArray();
          if (f.Any(v=>v!="")) filas.Add(f);
        }
      }
      // Fewer than two non-blank rows means no data under the header; nothing is saved then.
      if (filas.Count<2) throw new Exception("El archivo no tiene la hoja LISTAS_SST con datos (¿ya se agregó el módulo de accidentes al Excel?).");
      using(var cn=Db.Abrir()) Db.GuardarCatalogo(cn, "LISTAS_SST", filas);
      // Data rows only, header excluded.
      return filas.Count-1;
    }
    /// <summary>
    /// Uses one workbook connection and one Db connection throughout; P saves each catalog and logs
    /// its row count, and the log text is returned. An error in any range before MATRIZ_RIESGOS
    /// escapes and stops the later catalogs; the optional sheets and headers below are caught and
    /// logged one by one.
    /// </summary>
    public static string Importar(string xlsm){
      // 12-9: IMEX=1 para que los números no lleguen como 4,00000000000001
      var log = new System.Text.StringBuilder();
      string cs="Provider=Microsoft.ACE.OLEDB.16.0;Data Source="+xlsm+";Extended Properties=\"Excel 12.0 Macro;HDR=NO;IMEX=1\";";
      using(var cn=new OleDbConnection(cs))
      using(var db=Db.Abrir()){
        cn.Open();
        Func<string,List<string[]>> F = rango => {
          var l=new List<string[]>();
          // Returns every row, blank ones included; NV removes those.
          using(var da=new OleDbDataAdapter("SELECT * FROM ["+rango+"]",cn)){ var dt=new DataTable(); da.Fill(dt); foreach(DataRow r in dt.Rows) l.Add(r.ItemArray.Select(o=> o==null||o is DBNull ? "" : o.ToString().Trim()).ToArray()); }
          return l;
        };
        Func<List<string[]>,List<string[]>> NV=l=>l.Where(f=>f.Any(v=>v!="")).ToList(); // 12-8: una fila de separación no es un dato
        Action<string,List<string[]>> P=(n,filas)=>{ Db.GuardarCatalogo(db,n,filas); log.AppendLine(n+": "+filas.Count); };
        // Same rule as Cargar: staff need a first column.
        P("PERSONAL", NV(F("PARAMETROS$G2:L80")).Where(f=>f[0]!="").ToList());
        P("TIPOS",NV(F("PARAMETROS$O2:O80")));
        P("EMPRESAS_PARAM",NV(F("PARAMETROS$N2:N40")));
        P("DEPENDENCIAS",NV(F("PARAMETROS$P2:P20")));
        P("PATOLOGIAS",NV(F("PARAMETROS$R2:R80")));
        P("TIPOS_REPOSO",NV(F("PARAMETROS$W2:W40")));
        P("MOTIVOS_SALIDA",NV(F("PARAMETROS$AH10:AH29")));
        var ml = F("PARAMETROS$AH2:AH2");
        // Single cell AH2; when blank, the stored MODO_LOGO is left as it was.
        if (ml.Count>0 && ml[0][0]!="") { Db.GuardarConfig(db, "MODO_LOGO", ml[0][0].ToUpperInvariant()); log.AppendLine("MODO_LOGO: "+ml[0][0]); }
        P("EMPRESAS", NV(F("Lista_Empresas$A2:F60")));
        // Both mail sheets go into one catalog, Config_Correos rows first.
        P("CORREOS", NV(F("Config_Correos$A2:C500")).Concat(NV(F("BASE_CORREOS$A2:C200"))).ToList());
        P("PLANTILLAS", NV(F("BASE_PLANTILLAS$A2:D400")));
        P("CIE10", NV(F("Lista_CIE10$A2:B20000")));
        // SST T2-1: hojas nuevas; cada una con su try/catch
        try { P("MATRIZ_RIESGOS", NV(F("MatrizDeRiesgos$A2:F5000"))); } catch(Exception mx){ log.AppendLine("MATRIZ_RIESGOS: "+mx.Message); }
        try { P("PROFESIONALES", NV(F("Lista_Profesionales$A2:B60"))); } catch(Exception ex){ log.AppendLine("PROFESIONALES: "+ex.Message); }
        // Only the text before the first period of the error is logged.
        try { P("LISTAS_SST", NV(F("LISTAS_SST$A1:T400"))); } catch(Exception lx){ log.AppendLine("LISTAS_SST: no está en el archivo ("+lx.Message.Split('.')[0]+")"); }
        // El encabezado se lee A1:…1 en TROZOS de 200 columnas; si un trozo falla, se achica el rango.
        Func<string,int,List<string>> HdrCols = (hoja, maxCols) => {
          var hdr = new List<string>();
          for (int ini=1; ini<=maxCols; ini += 200) {
            int fin = Math.Min(maxCols, ini+199);
            List<string[]> h;
            try { h = F(hoja+"$"+ColLetra(ini)+"1:"+ColLetra(fin)+"1"); }
            catch { if (fin-ini>10) maxCols = ini+(fin-ini)/2; else break; ini -= 200; continue; }
            if (h.Count==0) break;
            hdr.AddRange(h[0]);
          }
          return hdr;
        };
        // Each entry: catalog suffix, sheet name, most columns to scan.
        string[][] HM = {
          new[]{"Historial","BASE_HISTORIAL","80"}, new[]{"Nomina","Nomina_Personal","80"},
          new[]{"PreChequeo","BASE_PRE_CHEQUEO","80"}, new[]{"OrdenesSalida","ORDENES_SALIDA","80"},
          new[]{"NoAptos","BASE_NO_APTOS","80"},
          new[]{"Fichas","BD_Fichas","800"}, new[]{"Brigadistas","BD_Brigadistas","120"}, // SST T2-11/T3-9
          new[]{"Eventos","BD_EVENTOS","60"}, new[]{"EventoSeguimientos","BD_SEGUIMIENTOS","30"}, // SST T1-13
          new[]{"SstHoras","SST_HORAS","10"}, // SST T1-13
          new[]{"Derivaciones","Derivaciones","40"},
          new[]{"Hospitales","Hospitales","10"},
          new[]{"HtaPacientes","DB_Pacientes","30"}, new[]{"HtaSeguimiento","DB_Seguimiento","20"}
        };
        foreach (var k in HM) { try {
          var rows = new List<string[]>{ HdrCols(k[1], int.Parse(k[2])).ToArray() };
          // Trailing blank header cells are removed before saving the single-row COLS_ catalog.
          if (rows.Count>0) { var hh=rows[0].ToList(); while (hh.Count>0 && hh[hh.Count-1]=="") hh.RemoveAt(hh.Count-1); P("COLS_"+k[0], new List<string[]>{hh.ToArray()}); }
        } catch(Exception ex){ log.AppendLine("COLS_"+k[0]+": "+ex.Message); } }
      }
      return log.ToString();
    }
  }
}
