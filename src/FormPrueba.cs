// Calnevex - Pruebas de detección de consumo de alcohol y droga (front) ========
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.IO; using System.Linq; using System.Windows.Forms;
namespace Calnevex
{
/// <summary>
/// Windows form that records one alcohol-breath or drug detection test for a worker identified by a
/// 10-digit cédula, either as a new record keyed by claveNueva or as an edit of an existing
/// Registro. The constructor lays out every control at fixed coordinates, wires the event handlers,
/// and then loads the stored values while cargando is true. Ajustar and Calibracion recompute the
/// result options, which controls are visible, the alcohol level and the calibration notice
/// whenever the type, result, value, equipment, date or warehouse changes. Guardar confirms
/// doubtful input, builds the record through Llenar and saves it, then can deduct a supply from
/// pharmacy stock, open generated PDFs and launch an exit order.
/// </summary>
public class FormPrueba:Form
{
 /// <summary>
 /// The key is generated once per form instance and is used only when reg is null, so a consent
 /// printed before saving carries the same key that Guardar later stores.
 /// </summary>
 readonly Registro reg; readonly string claveNueva=Farmacia.NuevaClave("PDT-");
 /// <summary>
 /// pac is re-resolved every time the cédula text changes; pacConsulta is the fallback worker
 /// passed in by the first constructor and is used only when its cédula matches the typed one.
 /// </summary>
 Paciente pac; CheckBox chkFar; Label lIns; ComboBox cBodF; ComboBox cEq,cCons; Label lCal,lCond; TextBox tMed; CheckBox chkSusp; FlowLayoutPanel pCond,pCon; TextBox tC,tKit,tValor,tConf,tTest,tObs,tHora; Label lN,lNivel; ComboBox cTipo,cMot,cRes; DateTimePicker dF,dDer,dRei; CheckBox chkDer,chkRei; CheckedListBox lSus; Label lSusT,lVal; Paciente pacConsulta;
 /// <summary>
 /// While true, the consent handler does not force the result to DENEGADA, so loading a stored
 /// consent cannot overwrite the stored result.
 /// </summary>
 bool cargando;
 /// <summary>
 /// Pharmacy stock is fetched lazily, at most once per form, and becomes an empty list if the fetch
 /// throws.
 /// </summary>
 List<LoteStock> stock;
 /// <summary>
 /// Builds the form as a new test, then assigns pacConsulta before setting the cédula text, because
 /// the TextChanged handler reads pacConsulta as its fallback.
 /// </summary>
 public FormPrueba(Paciente p,string motivo):this((Registro)null)
 {
  pacConsulta=p; tC.Text=p!=null?p.Cedula:"";
  if(!string.IsNullOrEmpty(motivo))Ui.Seleccionar(cMot,motivo);
 }
 public FormPrueba(Registro r)
 {
  reg=r;
  // Sync errors are swallowed so the form still opens when synchronization fails.
  try{Farmacia.Sincronizar();}catch{}
  Tema.Form(this,r==null?"Registrar prueba de detección":"Prueba "+r.Clave,720,720);
  Tema.Lbl(this,"Cédula:",16,18,80,true);tC=Tema.Txt(this,100,16,150,false,24);
  var bb=Tema.Btn(this,"Buscar por nombre...",260,14,170,null,28);
  lN=Tema.Lbl(this,"",16,48,690,false);lN.Font=Tema.Negrita;lN.ForeColor=Tema.Azul;
  Tema.Lbl(this,"Prueba:",16,82,80,true);cTipo=Tema.Combo(this,100,80,250,Pruebas.Tipos,true);
  Tema.Lbl(this,"Fecha:",366,82,50,true);dF=new DateTimePicker{Left=418,Top=80,Width=120,Format=DateTimePickerFormat.Short};Controls.Add(dF);
  Tema.Lbl(this,"Hora:",552,82,44,true);tHora=Tema.Txt(this,598,80,106,false,24);tHora.Text=DateTime.Now.ToString("HH:mm");
  Tema.Lbl(this,"Motivo:",16,118,80,true);cMot=Tema.Combo(this,100,116,300,Pruebas.Motivos,true);cMot.SelectedIndex=0;
  Tema.Lbl(this,"Kit / alcoholímetro:",416,118,130,true);tKit=Tema.Txt(this,548,116,156,false,24);tKit.CharacterCasing=CharacterCasing.Upper;
  Tema.Lbl(this,"Resultado:",16,154,80,true);
  cRes=Tema.Combo(this,100,152,300,Pruebas.ResultadosDroga,true);
  lVal=Tema.Lbl(this,"Valor (mg/L):",416,154,100,true);tValor=Tema.Txt(this,518,152,80,false,24);
  // This editable combo sits exactly over tKit; Ajustar shows only the combo for alcohol tests and
  // only tKit otherwise. Free text is allowed, and Calibracion reports when that text matches no
  // registered equipment.
  cEq=new ComboBox{Left=548,Top=116,Width=156,DropDownStyle=ComboBoxStyle.DropDown,DropDownWidth=320};Controls.Add(cEq);
  foreach(Registro e in Pruebas.Alcoholimetros())cEq.Items.Add(Pruebas.TextoEquipo(e));
  lNivel=Tema.Lbl(this,"",16,182,390,false);lNivel.ForeColor=Tema.Azul;
  lCal=Tema.Lbl(this,"",410,182,294,false);
  lSusT=Tema.Lbl(this,"Sustancias detectadas:",16,206,200,true);
  lSus=new CheckedListBox{Left=16,Top=230,Width=330,Height=140,CheckOnClick=true};
  foreach(string s in Pruebas.Sustancias)lSus.Items.Add(s);
  Controls.Add(lSus);
  Tema.Lbl(this,"Prueba confirmatoria (laboratorio):",362,206,340,true);tConf=Tema.Txt(this,362,230,342,false,24);tConf.CharacterCasing=CharacterCasing.Upper;
  chkDer=new CheckBox{Text="Derivado a programa",Left=362,Top=268,Width=170,Font=Tema.Negrita};Controls.Add(chkDer);
  dDer=new DateTimePicker{Left=540,Top=266,Width=164,Format=DateTimePickerFormat.Short};Controls.Add(dDer);
  chkRei=new CheckBox{Text="Reinsertado al puesto",Left=362,Top=302,Width=170,Font=Tema.Negrita};Controls.Add(chkRei);
  dRei=new DateTimePicker{Left=540,Top=300,Width=164,Format=DateTimePickerFormat.Short};Controls.Add(dRei);
  Tema.Lbl(this,"Testigo:",362,340,70,true);tTest=Tema.Txt(this,434,338,270,false,24);tTest.CharacterCasing=CharacterCasing.Upper;
  Tema.Lbl(this,"Consentimiento:",16,380,110,true);cCons=Tema.Combo(this,128,378,200,Pruebas.Consentimientos,true);cCons.SelectedIndex=0;
  Tema.Lbl(this,"Medicamentos (7 días):",16,414,150,true);tMed=Tema.Txt(this,170,412,534,false,24);
  lCond=Tema.Lbl(this,"Últimos 15 min:",16,446,110,true);
  pCond=new FlowLayoutPanel{Left=128,Top=440,Width=580,Height=30,WrapContents=false};Controls.Add(pCond);
  foreach(string s in Pruebas.CondicionesAlcohol)pCond.Controls.Add(new CheckBox{Text=s,AutoSize=true,Margin=new Padding(2,4,8,2)});
  Tema.Lbl(this,"Conducta:",16,478,110,true);
  pCon=new FlowLayoutPanel{Left=128,Top=472,Width=580,Height=30,WrapContents=false};Controls.Add(pCon);
  chkSusp=new CheckBox{Text="Suspensión act. de riesgo",AutoSize=true,Margin=new Padding(2,4,8,2)};pCon.Controls.Add(chkSusp);
  // Each checkbox shows a short label but keeps the full conduct text in Tag, which Llenar saves
  // and the loader matches against; any conduct other than the two named ones gets the label
  // "Talento Humano". chkSusp has no Tag, so it is left out of CONDUCTAS and stored as SUSPENSION
  // instead.
  foreach(string s in Pruebas.Conductas)pCon.Controls.Add(new CheckBox{Text=s=="Orden de salida (no labora la jornada)"?"Orden de salida":s=="Remitido a Trabajo Social"?"Trabajo Social":"Talento Humano",Tag=s,AutoSize=true,Margin=new Padding(2,4,8,2)});
  Tema.Lbl(this,"Observaciones:",16,506,120,true);tObs=Tema.Txt(this,16,528,688,true,64);
  // Deduction starts checked only for new tests.
  chkFar=new CheckBox{Text="Descontar de farmacia:",Left=16,Top=604,Width=180,Font=Tema.Negrita,Checked=r==null};Controls.Add(chkFar);
  lIns=Tema.Lbl(this,"",198,604,330,false);lIns.ForeColor=Tema.Gris;
  cBodF=Tema.Combo(this,534,602,170,Farmacia.BodegasActivas().Select(b=>(object)b.Clave),true);
  // Selects the configured supplies warehouse if it is active; otherwise the first warehouse, or
  // none when the list is empty.
  if(cBodF.Items.Contains(Pruebas.BodegaInsumos()))cBodF.SelectedItem=Pruebas.BodegaInsumos();else if(cBodF.Items.Count>0)cBodF.SelectedIndex=0;
  var bCon=Tema.Btn(this,"Imprimir consentimiento",16,656,180,null,34);
  var bCan=Tema.Btn(this,"Cancelar",204,656,90,null,34);
  var bAct=Tema.Btn(this,"Guardar y acta",302,656,120,Tema.Azul,34);
  var bCer=Tema.Btn(this,"Guardar y certificado",430,656,160,Tema.Azul,34);
  var bG=Tema.Btn(this,"Guardar",598,656,106,Tema.Verde,34);
  FirmaElectronica.Casilla(this,this,430,630,240);
  tC.TextChanged+=delegate
  {
   string c=Txt.Cedula(tC.Text);
   // pac is looked up only once the normalized cédula reaches 10 characters; with 9 digits both
   // pac and the name label are cleared.
   pac=c.Length==10?(Srv.Paciente(c)??(pacConsulta!=null&&pacConsulta.Cedula==c?pacConsulta:null)):null;
   lN.Text=pac!=null?pac.Nombre+"  ·  "+pac.Puesto+"  ·  "+pac.Area+"  ·  "+pac.Empresa:(c.Length==10?"No está en la nómina":"");
  };
  bb.Click+=delegate{using(FormBuscar f=new FormBuscar("")){if(f.ShowDialog(this)==DialogResult.OK)tC.Text=f.CedulaElegida;}};
  cTipo.SelectedIndexChanged+=delegate{Ajustar();};
  cRes.SelectedIndexChanged+=delegate{Ajustar();};
  tValor.TextChanged+=delegate{Ajustar();};
  chkDer.CheckedChanged+=delegate
  {
   dDer.Enabled=chkDer.Checked;
   chkRei.Enabled=chkDer.Checked;if(!chkDer.Checked)chkRei.Checked=false;
  };
  chkRei.CheckedChanged+=delegate{dRei.Enabled=chkRei.Checked;};
  bCan.Click+=delegate{Close();};
  bG.Click+=delegate{Guardar(0);};
  bAct.Click+=delegate{Guardar(1);};
  bCer.Click+=delegate{Guardar(2);};
  bCon.Click+=delegate{ImprimirConsentimiento();};
  cEq.TextChanged+=delegate{Calibracion();};
  dF.ValueChanged+=delegate{Calibracion();};
  cCons.SelectedIndexChanged+=delegate
  {
   // Picking NO ACEPTO switches the result to DENEGADA, but only outside loading and only when the
   // current result list contains that item.
   if(!cargando&&Convert.ToString(cCons.SelectedItem)=="NO ACEPTO"&&cRes.Items.Contains("DENEGADA"))cRes.SelectedItem="DENEGADA";
  };
  cBodF.SelectedIndexChanged+=delegate{Ajustar();};
  // The handlers are already wired, so setting values during loading still fires Ajustar and the
  // other handlers.
  cargando=true;
  if(r!=null)
  {
   // When the cédula is not found in the payroll, the stored name, area and company are shown
   // instead; the cédula is locked for edits.
   tC.Text=r["CEDULA"];if(pac==null)lN.Text=r["COLABORADOR"]+"  ·  "+r["AREA"]+"  ·  "+r["EMPRESA"];tC.ReadOnly=true;bb.Enabled=false;
   cTipo.SelectedItem=r["TIPO"];if(Seg.HayFecha(r.Fecha("FECHA")))dF.Value=r.Fecha("FECHA");
   tHora.Text=r["HORA"];Ui.Seleccionar(cMot,r["MOTIVO"]);tKit.Text=r["KIT_EQUIPO"];
   // Selecting TIPO above has already run Ajustar, which swapped in the two alcohol results, so
   // this selection can succeed. For alcohol the result is derived from Pruebas.Denegada rather
   // than from RESULTADO, and the value is shown with three decimals.
   if(r["TIPO"]=="ALCOHOL EN AIRE ESPIRADO"){tValor.Text=r.Num("VALOR").ToString("0.000");cRes.SelectedItem=Pruebas.Denegada(r)?"DENEGADA":"SE REALIZÓ (según el valor)";}
   else Ui.Seleccionar(cRes,r["RESULTADO"]);
   // Substances are matched by exact trimmed text; names that are not in the list are ignored.
   foreach(string s in r["SUSTANCIAS"].Split(',').Select(x=>x.Trim())){int i=lSus.Items.IndexOf(s);if(i>=0)lSus.SetItemChecked(i,true);}
   tConf.Text=r["CONFIRMATORIA"];chkDer.Checked=Farmacia.Si(r["DERIVADO"]);chkRei.Checked=Farmacia.Si(r["REINSERTADO"]);
   if(Seg.HayFecha(r.Fecha("FECHA_DERIVACION")))dDer.Value=r.Fecha("FECHA_DERIVACION");
   if(Seg.HayFecha(r.Fecha("FECHA_REINSERCION")))dRei.Value=r.Fecha("FECHA_REINSERCION");
   tTest.Text=r["TESTIGO"];tObs.Text=r["OBSERVACIONES"];
   cEq.Text=r["KIT_EQUIPO"];
   // An empty stored consent stands for the first option (Llenar saves it that way) unless the
   // test was denied, in which case it becomes NO ACEPTO.
   Ui.Seleccionar(cCons,r["CONSENTIMIENTO"]!=""?r["CONSENTIMIENTO"]:(Pruebas.Denegada(r)?"NO ACEPTO":Pruebas.Consentimientos[0]));
   tMed.Text=r["MEDICAMENTOS"];chkSusp.Checked=Farmacia.Si(r["SUSPENSION"]);
   List<string> cond=r["CONDUCTAS"].Split(',').Select(x=>x.Trim()).ToList();
   foreach(CheckBox c in pCon.Controls)if(c.Tag is string)c.Checked=cond.Contains((string)c.Tag);
   List<string> prev=r["CONDICIONES_PREVIAS"].Split(',').Select(x=>x.Trim()).ToList();
   foreach(CheckBox c in pCond.Controls)c.Checked=prev.Contains(c.Text);
  }
  else{cTipo.SelectedIndex=0;cRes.SelectedIndex=0;}
  cargando=false;
  // Enabled states are set explicitly here because CheckedChanged does not fire when loading
  // leaves a checkbox unchanged.
  dDer.Enabled=chkDer.Checked;chkRei.Enabled=chkDer.Checked;dRei.Enabled=chkRei.Checked;
  Ajustar();
 }
 /// <summary>
 /// Alcohol mode depends on an exact match of the selected type text.
 /// </summary>
 bool Alcohol{get{return Convert.ToString(cTipo.SelectedItem)=="ALCOHOL EN AIRE ESPIRADO";}}
 void Ajustar()
 {
  bool a=Alcohol;
  // Guard keeps the pharmacy part from running before its controls exist.
  if(chkFar!=null)
  {
   // ya is true when this saved record's supply has already been deducted.
   bool ya=reg!=null&&Farmacia.YaDescontado(reg.Clave);
   string ins=Pruebas.Insumo(Convert.ToString(cTipo.SelectedItem));
   Registro p=Farmacia.Producto(ins);
   if(stock==null&&p!=null&&!ya){try{stock=Farmacia.Stock();}catch{stock=new List<LoteStock>();}}
   lIns.Text=ya?"ya se descontó al registrarla":(p==null?"sin insumo configurado":Farmacia.Descripcion(p)+" · disponible "+Farmacia.Disponible(stock,Convert.ToString(cBodF.SelectedItem),p.Clave).ToString("0"));
   lIns.ForeColor=p==null&&!ya?Tema.Rojo:Tema.Gris;
   bool antes=chkFar.Enabled;
   // Deduction is unavailable when it was already done, when the test type has no configured
   // product, or when the record was imported from Excel.
   chkFar.Enabled=!ya&&p!=null&&(reg==null||reg["ORIGEN"]!="IMPORTADO EXCEL");
   // For new tests the box is re-checked when it goes from disabled to enabled, for example after
   // switching to a type that has a product; edited records stay unchecked until the user checks
   // the box.
   if(!chkFar.Enabled)chkFar.Checked=false;else if(reg==null&&!antes)chkFar.Checked=true;
   cBodF.Enabled=chkFar.Enabled;
  }
  // A count of two is taken to mean the alcohol pair is loaded. Rebuilding the list resets the
  // selection to index 0, and the resulting change event re-enters Ajustar.
  if(a&&cRes.Items.Count!=2){cRes.Items.Clear();cRes.Items.AddRange(new object[]{"SE REALIZÓ (según el valor)","DENEGADA"});cRes.SelectedIndex=0;}
  if(!a&&cRes.Items.Count==2){cRes.Items.Clear();cRes.Items.AddRange(Pruebas.ResultadosDroga);cRes.SelectedIndex=0;}
  bool neg=Convert.ToString(cRes.SelectedItem)=="DENEGADA";
  lVal.Visible=tValor.Visible=a&&!neg;
  lSusT.Visible=lSus.Visible=!a&&Convert.ToString(cRes.SelectedItem)=="POSITIVO";
  cEq.Visible=a;tKit.Visible=!a;
  lCond.Visible=pCond.Visible=a;
  Calibracion();
  // Any value above zero counts as positive: 0.000 shows NEGATIVO, while 0.150 shows POSITIVO
  // followed by the level text from Pruebas.NivelAlcohol.
  if(a&&!neg)
  {
   double v=Tema.Num(tValor);
   lNivel.Text=(v>0?"POSITIVO · ":"NEGATIVO · ")+Pruebas.NivelAlcohol(v);
   lNivel.ForeColor=v>0?Tema.Rojo:Tema.Verde;
  }
  else lNivel.Text="";
 }
 void Calibracion()
 {
  // Guard keeps it from running before the calibration label exists.
  if(lCal==null)return;
  if(!Alcohol){lCal.Text="";return;}
  Registro eq=Pruebas.EquipoDe(cEq.Text);
  if(eq==null){lCal.Text=cEq.Text.Trim()==""?"Elija el alcoholímetro":"Equipo no registrado en Farmacia";lCal.ForeColor=Tema.Gris;return;}
  // The calibration is checked against the test date in dF, not today; an empty notice means it is
  // valid.
  string av=Pruebas.AvisoCalibracion(eq,dF.Value);
  DateTime pro=eq.Fecha("PROXIMA_CALIBRACION");
  // Three outcomes: valid until the next calibration date, expired on that date, or no
  // next-calibration date recorded.
  lCal.Text=av==""?"Calibración vigente hasta "+Seg.F(pro):(Seg.HayFecha(pro)?"CALIBRACIÓN VENCIDA el "+Seg.F(pro):"Sin fecha de próxima calibración");
  lCal.ForeColor=av!=""?Tema.Rojo:Tema.Verde;
 }
 /// <summary>
 /// Builds the record from the controls without saving it. For edits it starts from a copy of the
 /// row in Pruebas.T.Filas when present, otherwise from reg, so columns the form does not show
 /// carry over.
 /// </summary>
 Registro Llenar()
 {
  bool a=Alcohol,neg=Convert.ToString(cRes.SelectedItem)=="DENEGADA";
  Registro n;
  if(reg==null)
  {
   n=Pruebas.T.Nuevo(claveNueva);
   // pac cannot be null here because both callers reject a new test without a resolved worker.
   n.Set("CEDULA",pac.Cedula);n.Set("COLABORADOR",pac.Nombre);n.Set("PUESTO",pac.Puesto);n.Set("AREA",pac.Area);n.Set("EMPRESA",pac.Empresa);
  }
  else{Registro orig;n=Pruebas.T.Filas.TryGetValue(reg.Clave,out orig)?orig.Copia():reg.Copia();}
  n.Set("TIPO",Convert.ToString(cTipo.SelectedItem));
  n.Set("FECHA",dF.Value.Date);
  n.Set("HORA",tHora.Text.Trim());
  n.Set("MOTIVO",Convert.ToString(cMot.SelectedItem));
  n.Set("KIT_EQUIPO",(a?cEq.Text:tKit.Text).Trim());
  if(a)
  {
   // A denied alcohol test stores VALOR 0 and RESULTADO DENEGADA; otherwise RESULTADO is left
   // empty and the outcome is implied by VALOR. NIVEL is not set for alcohol.
   n.Set("VALOR",neg?0:Tema.Num(tValor));n.Set("RESULTADO",neg?"DENEGADA":"");n.Set("SUSTANCIAS","");
  }
  else
  {
   // Drug tests clear VALOR and NIVEL, and they store substances only for a POSITIVO result.
   n.Set("RESULTADO",Convert.ToString(cRes.SelectedItem));n.Set("VALOR",null);n.Set("NIVEL","");
   n.Set("SUSTANCIAS",Convert.ToString(cRes.SelectedItem)=="POSITIVO"?string.Join(", ",lSus.CheckedItems.Cast<object>()):"");
  }
  n.Set("CONFIRMATORIA",tConf.Text.Trim());
  // The dates are stored only while the matching box is checked; otherwise they are null.
  n.Set("DERIVADO",chkDer.Checked?"SI":"");n.Set("FECHA_DERIVACION",chkDer.Checked?(object)dDer.Value.Date:null);
  n.Set("REINSERTADO",chkRei.Checked?"SI":"");n.Set("FECHA_REINSERCION",chkRei.Checked?(object)dRei.Value.Date:null);
  n.Set("TESTIGO",tTest.Text.Trim());n.Set("OBSERVACIONES",tObs.Text.Trim());
  string cs=Convert.ToString(cCons.SelectedItem);
  // The first consent option is stored as an empty string, and a denied test always stores NO
  // ACEPTO.
  n.Set("CONSENTIMIENTO",neg?"NO ACEPTO":(cs==Pruebas.Consentimientos[0]?"":cs));
  n.Set("MEDICAMENTOS",tMed.Text.Trim());
  n.Set("SUSPENSION",chkSusp.Checked?"SI":"");
  n.Set("CONDUCTAS",string.Join(", ",pCon.Controls.Cast<CheckBox>().Where(c=>c.Checked&&c.Tag is string).Select(c=>(string)c.Tag)));
  // Prior conditions apply only to alcohol tests and are stored by their checkbox text.
  n.Set("CONDICIONES_PREVIAS",a?string.Join(", ",pCond.Controls.Cast<CheckBox>().Where(c=>c.Checked).Select(c=>c.Text)):"");
  return n;
 }
 void ImprimirConsentimiento()
 {
  // The consent is built from Llenar, so it can be printed before the test is saved.
  if(reg==null&&pac==null){Tema.Error(this,"Ingrese la cédula de un colaborador de la nómina.");return;}
  try{this.Cursor=Cursors.WaitCursor;string r=PruebasDocs.Consentimiento(Llenar());this.Cursor=Cursors.Default;Ui.Abrir(r);}
  catch(Exception ex){this.Cursor=Cursors.Default;Tema.Error(this,"No se pudo generar el consentimiento: "+ex.Message);}
 }
 void Guardar(int doc)
 {
  if(reg==null&&pac==null){Tema.Error(this,"Ingrese la cédula de un colaborador de la nómina.");return;}
  bool a=Alcohol,neg=Convert.ToString(cRes.SelectedItem)=="DENEGADA";
  // Checks run in order; each question lets the user stop or continue, and only a missing alcohol
  // value blocks saving outright.
  if(a&&!neg&&tValor.Text.Trim()==""){Tema.Error(this,"Escriba el valor que marcó el alcoholímetro (0 si es negativo).");tValor.Focus();return;}
  if(!a&&Convert.ToString(cRes.SelectedItem)=="POSITIVO"&&lSus.CheckedItems.Count==0&&!Tema.Pregunta(this,"No marcó qué sustancias salieron positivas. ¿Guardar así?"))return;
  if(!neg&&Convert.ToString(cCons.SelectedItem)=="NO ACEPTO"&&!Tema.Pregunta(this,"El consentimiento dice NO ACEPTO pero el resultado no es DENEGADA. ¿Guardar así?"))return;
  if(a&&!neg&&Pruebas.EquipoDe(cEq.Text)==null&&!Tema.Pregunta(this,"No eligió un alcoholímetro registrado en Farmacia > Equipos, así que no se puede comprobar su calibración ni ponerlo en el certificado.\n\n¿Guardar así?"))return;
  // The calibration warning uses the test date and is skipped when no registered equipment
  // matched.
  if(a&&!neg){Registro eq=Pruebas.EquipoDe(cEq.Text);string av=eq!=null?Pruebas.AvisoCalibracion(eq,dF.Value):"";if(av!=""&&!Tema.Pregunta(this,av+".\n\n¿Guardar la prueba de todos modos?"))return;}
  try
  {
   this.Cursor=Cursors.WaitCursor;
   Registro n=Llenar();
   // The test is saved before the deduction, and a deduction failure does not undo the save, as
   // the error message says.
   Pruebas.Guardar(n);
   if(chkFar.Enabled&&chkFar.Checked)
   {
    try
    {
     string lote=Pruebas.DescontarInsumo(n,Convert.ToString(cBodF.SelectedItem));
     // For a drug test with an empty kit field, the deducted batch becomes the kit value and the
     // record is saved a second time.
     if(!a&&lote!=""&&lote!="SIN LOTE"&&n["KIT_EQUIPO"]==""){n.Set("KIT_EQUIPO","LOTE "+lote);Pruebas.Guardar(n);}
    }
    catch(Exception ex){this.Cursor=Cursors.Default;Tema.Error(this,"La prueba se guardó, pero no se pudo descontar de farmacia: "+ex.Message);}
   }
   List<string> docs=new List<string>();
   // doc selects the output: 0 opens nothing, 1 opens the record, 2 opens every generated
   // certificate.
   try{docs=doc==2?PruebasDocs.Certificados(n):(doc==1?new List<string>{Pruebas.Acta(n)}:new List<string>());}
   catch(Exception ex){this.Cursor=Cursors.Default;Tema.Error(this,"La prueba se guardó, pero no se pudo generar el PDF: "+ex.Message+"\nPuede generarlo después desde la lista de pruebas.");}
   this.Cursor=Cursors.Default;
   foreach(string d in docs)Ui.Abrir(d);
   // The exit order is offered only when "Orden de salida" is newly marked in this save; an edit
   // that already had it is not asked again.
   bool ordenAntes=reg!=null&&reg["CONDUCTAS"].Contains("Orden de salida (no labora la jornada)");
   if(n["CONDUCTAS"].Contains("Orden de salida (no labora la jornada)")&&!ordenAntes&&Tema.Pregunta(this,"Marcó «Orden de salida». ¿Emitir ahora la orden de salida del colaborador?"))
   {
    // A worker missing from the payroll gets a Paciente built from the record's own fields.
    Paciente px=Srv.Paciente(n["CEDULA"])??new Paciente{Cedula=n["CEDULA"],Nombre=n["COLABORADOR"],Empresa=n["EMPRESA"],Area=n["AREA"],Puesto=n["PUESTO"]};
    var rem=new List<string>();
    if(n["CONDUCTAS"].Contains("Remitido a Talento Humano"))rem.Add("Talento Humano");
    if(n["CONDUCTAS"].Contains("Remitido a Trabajo Social"))rem.Add("Trabajo Social");
    using(FormOrden f=new FormOrden(px,"NO APTO PARA LABORAR EN LA JORNADA (CRITERIO MÉDICO)","No apto para laborar en la jornada por criterio médico."+(rem.Count>0?" Se remite a "+string.Join(" y ",rem)+".":"")))f.ShowDialog(this);
   }
   // The form closes with OK even after a failed deduction or a failed PDF, because those errors
   // are caught inside and reported only.
   DialogResult=DialogResult.OK;Close();
  }
  catch(Exception ex){this.Cursor=Cursors.Default;Tema.Error(this,"No se pudo guardar: "+ex.Message);}
 }
}
}
