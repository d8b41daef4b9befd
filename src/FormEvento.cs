/*
 * Creates or edits a health and safety event (accident, incident or occupational illness) for a
 * payroll worker, from the doctor's side. The constructor builds the form and wires its handlers.
 * It then fills the form from the stored row (`CargarEvento`), from a nursing consultation
 * (`DesdeConsulta`), or leaves the defaults. `Base` records the leave, control-date and status
 * values as loaded, and `Guardar` writes those fields only when the doctor changed them, so that
 * leave saved by the follow-up dialogs is kept. `Actual` re-syncs and returns the newest stored
 * row; the sub-dialogs, the report and saving all use it instead of the row the form opened with.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex {
// Evento de seguridad y salud: accidente, incidente o enfermedad profesional, mirado desde el médico.
public class FormEvento : Form {

    /// <summary>
    /// Many branches depend on whether this is null: the suggested leave start and control date,
    /// the IESS button refusing to open, and always writing the leave and status fields.
    /// </summary>
    Registro reg;                       // null = evento nuevo
    /// <summary>
    /// Used only when saving a new event, to link the consultation's leave to it.
    /// </summary>
    Registro consultaOrigen;            // si nace de una consulta de enfermería
    /// <summary>
    /// Set only by `Cargar`; a new event cannot be saved while it is null.
    /// </summary>
    Paciente pac;

    TextBox tCed, tLugar, tDesc, tExam, tProc, tInd, tDias, tHora;
    CheckBox kAmb, kAus;
    ComboBox cTipo, cMec, cParte, cCausa, cRef, cRep, cEst, cIncap, cDx;
    DateTimePicker dFecha, dIni, dCtrl;
    Label lNom, lDatos, lFin, lIess;

    // Estado como estaba al abrir, para comparar antes de guardar
    bool ausCarg, ctrlChkCarg; double diasCarg; DateTime iniCarg, ctrlCarg; string estCarg = "";
    /// <summary>
    /// Must run after the controls are filled, as `CargarEvento` and `RecargarReposo` do, or
    /// `Guardar` would see loaded values as edits; for new events `Guardar` ignores these fields.
    /// </summary>
    void Base() {
        ausCarg = kAus.Checked; diasCarg = Dias(); iniCarg = dIni.Value.Date;
        ctrlChkCarg = dCtrl.Checked; ctrlCarg = dCtrl.Value.Date; estCarg = Convert.ToString(cEst.SelectedItem);
    }
    // La fila más reciente del evento (reposos, citas y aviso IESS guardados después de abrirlo).
    Registro Actual() {
        // Sync failures are swallowed, so the lookup below falls back to whatever rows are already
        // cached.
        try { Db.Sincronizar("Eventos", "EventoSeguimientos"); } catch {}
        // Returns null for a new event, and the row the form opened with when its key is no longer
        // in the table.
        Registro r; return reg == null || !Sst.TE.Filas.TryGetValue(reg.Clave, out r) ? reg : r;
    }
    void RecargarReposo() {
        // Runs after the citation and linked-leave dialogs close, so leave they saved shows here;
        // without a stored row nothing changes.
        var r = Actual(); if (r == null) return;
        kAus.Checked = Txt.Norm(r["Genera Ausentismo"]).StartsWith("S");
        tDias.Text = r.Num("Días Reposo") > 0 ? r.Num("Días Reposo").ToString() : "";
        if (Seg.HayFecha(r.Fecha("INICIO DESCANSO"))) dIni.Value = r.Fecha("INICIO DESCANSO");
        if (Seg.HayFecha(r.Fecha("Fecha Control"))) { dCtrl.Value = r.Fecha("Fecha Control"); dCtrl.Checked = true; }
        Sel(cEst, r["Estado del Evento"]);
        tDias.Enabled = dIni.Enabled = kAus.Checked; Fin();
        // Re-snapshots, so values pulled in from the dialogs are not treated as the doctor's edits
        // when saving.
        Base();
    }

    public FormEvento(Registro evento, Registro desdeConsulta) {
        reg = evento; consultaOrigen = desdeConsulta;
        Tema.Form(this, evento == null ? "Nuevo evento de seguridad y salud" : "Evento " + evento.Clave, 1000, 720);

        Tema.Lbl(this, "Cédula:", 16, 16, 70, true);
        tCed = Tema.Txt(this, 90, 14, 140);
        var bBus = Tema.Btn(this, "Buscar por nombre...", 240, 12, 170); bBus.Height = 28;
        lNom = new Label { Left = 424, Top = 12, Width = 560, Height = 24, Font = new Font("Segoe UI Semibold", 12F), ForeColor = Tema.Azul }; Controls.Add(lNom);
        lDatos = new Label { Left = 424, Top = 36, Width = 560, Height = 20, ForeColor = Tema.Gris }; Controls.Add(lDatos);

        var gTipo = Tema.Grupo(this, "Evento", 16, 60, 968, 154);
        Tema.Lbl(gTipo, "Tipo:", 12, 26, 70); cTipo = Tema.Combo(gTipo, 86, 24, 210, Sst.ListaO("Tipo", Sst.TiposDef), true);
        Tema.Lbl(gTipo, "Fecha:", 312, 26, 50);
        dFecha = new DateTimePicker { Left = 364, Top = 24, Width = 120, Format = DateTimePickerFormat.Short }; gTipo.Controls.Add(dFecha);
        Tema.Lbl(gTipo, "Hora:", 498, 26, 40); tHora = Tema.Txt(gTipo, 540, 24, 70);
        Tema.Lbl(gTipo, "Lugar / área:", 626, 26, 90); tLugar = Tema.Txt(gTipo, 718, 24, 236);
        Tema.Lbl(gTipo, "Mecanismo:", 12, 60, 80); cMec = Tema.Combo(gTipo, 96, 58, 360, Sst.Lista("Mecanismo"));
        Tema.Lbl(gTipo, "Parte afectada:", 472, 60, 100); cParte = Tema.Combo(gTipo, 576, 58, 378, Sst.Lista("Parte"));
        Tema.Lbl(gTipo, "Causa externa CIE-10:", 12, 94, 150); cCausa = Tema.Combo(gTipo, 166, 92, 788, Sst.Lista("Causa externa"));
        Tema.Lbl(gTipo, "Descripción:", 12, 124, 80); tDesc = Tema.Txt(gTipo, 96, 122, 858);
        Tema.FuenteNormal(gTipo);

        var gMed = Tema.Grupo(this, "Atención médica", 16, 220, 968, 196);
        Tema.Lbl(gMed, "Examen físico:", 12, 26, 100); tExam = Tema.Txt(gMed, 116, 24, 838, true, 40);
        Tema.Lbl(gMed, "Diagnóstico:", 12, 72, 100); cDx = Tema.Combo(gMed, 116, 70, 838, null, false);
        cDx.AutoCompleteMode = AutoCompleteMode.SuggestAppend; cDx.AutoCompleteSource = AutoCompleteSource.CustomSource;
        // Suggestions are "code: description" built from columns 0 and 1 of `Cat.Cie10`, the same
        // shape `DesdeConsulta` writes into the diagnosis.
        var c10 = new AutoCompleteStringCollection(); c10.AddRange(Cat.Cie10.Select(c => Cat.G(c, 0) + ": " + Cat.G(c, 1)).ToArray()); cDx.AutoCompleteCustomSource = c10;
        Tema.Lbl(gMed, "Procedimientos:", 12, 104, 100); tProc = Tema.Txt(gMed, 116, 102, 838);
        Tema.Lbl(gMed, "Indicaciones:", 12, 136, 100); tInd = Tema.Txt(gMed, 116, 134, 838, true, 40);
        Tema.FuenteNormal(gMed);

        var gAus = Tema.Grupo(this, "Ausentismo, reporte y estado", 16, 422, 968, 196);
        kAmb = new CheckBox { Text = "Traslado en ambulancia", Left = 12, Top = 26, Width = 190 }; gAus.Controls.Add(kAmb);
        Tema.Lbl(gAus, "Referido a:", 212, 28, 76); cRef = Tema.Combo(gAus, 290, 26, 300, Sst.Lista("DESTINO"));
        Tema.Lbl(gAus, "Reporte IESS:", 606, 28, 90);
        // "-" is the first item, so `SelectedIndex = 0` in the constructor makes it the default
        // report value.
        cRep = Tema.Combo(gAus, 698, 26, 160, new[] { "-" }.Concat(Sst.ListaO("Reporte IESS", Sst.ReporteDef)), true);
        var bIess = Tema.Btn(gAus, "Aviso IESS...", 864, 24, 96, Tema.Azul); bIess.Height = 28;
        new ToolTip().SetToolTip(bIess, "Fecha y número del aviso al IESS, calificación y fecha de calificación");
        lIess = Tema.Lbl(gAus, "", 566, 100, 394); lIess.Height = 32;
        bIess.Click += (s, e) => {
            // A new event has no stored row for `Actual()` to return, so the IESS dialog needs a
            // saved event.
            if (reg == null) { Tema.Error(this, "Guarde primero el evento; luego registre el aviso al IESS."); return; }
            using (var f = new FormReporteIess(Actual())) { if (f.ShowDialog(this) == DialogResult.OK) {
                // After OK, the IESS data is re-synced; the combo is set to "SI" only if the
                // dialog says it was reported, and the status label is recomputed either way.
                try { Db.Sincronizar("EventoIess"); } catch {}
                if (f.Reportado) Sel(cRep, "SI"); EstadoIess();
            } }
        };
        kAus = new CheckBox { Text = "Genera ausentismo (reposo)", Left = 12, Top = 62, Width = 210, Font = Tema.Negrita }; gAus.Controls.Add(kAus);
        Tema.Lbl(gAus, "Días:", 230, 64, 40); tDias = Tema.Txt(gAus, 272, 62, 60);
        Tema.Lbl(gAus, "Inicio:", 348, 64, 46);
        dIni = new DateTimePicker { Left = 396, Top = 62, Width = 120, Format = DateTimePickerFormat.Short }; gAus.Controls.Add(dIni);
        lFin = Tema.Lbl(gAus, "", 526, 64, 300); lFin.Font = Tema.Negrita;
        Tema.Lbl(gAus, "Fecha de control:", 12, 100, 120);
        dCtrl = new DateTimePicker { Left = 136, Top = 98, Width = 120, Format = DateTimePickerFormat.Short, ShowCheckBox = true }; gAus.Controls.Add(dCtrl);
        Tema.Lbl(gAus, "Estado:", 276, 100, 52);
        cEst = Tema.Combo(gAus, 330, 98, 220, Sst.ListaO("Estado", Sst.EstadosDef), true);
        Tema.Lbl(gAus, "Incapacidad permanente (inicial):", 12, 136, 220);
        cIncap = Tema.Combo(gAus, 236, 134, 500, new[] { "" }.Concat(Sst.Lista("Naturaleza")));
        var part = Tema.Lbl(gAus, "Al guardar, el reposo se registra como primer seguimiento del caso y entra en Seguimiento > Reposos.",
            12, 166, 900); part.ForeColor = Tema.Gris; part.Font = Tema.Sub;
        // `FuenteNormal` resets the group's fonts, so the bold checkbox and the small note font
        // are applied again after it.
        Tema.FuenteNormal(gAus); kAus.Font = Tema.Negrita; part.Font = Tema.Sub;

        var bG = Tema.Btn(this, evento == null ? "Guardar evento" : "Guardar cambios", 834, 670, 150, Tema.Verde); bG.Height = 30;
        // Firma electrónica: solo con el evento ya guardado.
        if (evento != null) FirmaElectronica.Casilla(this, this, 16, 640, 240);
        if (evento != null) { var bCit = Tema.Btn(this, "Citas IESS", 172, 670, 120, Color.FromArgb(0, 128, 128)); bCit.Height = 30;
            // `RecargarReposo` runs however the dialog was closed, picking up any leave or control
            // date it saved.
            bCit.Click += (s, e) => { using (var f = new FormCitasEvento(Actual())) f.ShowDialog(this); RecargarReposo(); }; }
        if (evento != null) { var bVar = Tema.Btn(this, "Descansos enlazados", 298, 670, 170); bVar.Height = 30;
            bVar.Click += (s, e) => { using (var f = new FormReposoEvento(Actual())) f.ShowDialog(this); RecargarReposo(); }; }
        if (evento != null) { var bTt = Tema.Btn(this, "Notificar a TTHH", 474, 670, 150); bTt.Height = 30;
            new ToolTip().SetToolTip(bTt, "Notificación de descanso a Talento Humano y al jefe, sin diagnóstico");
            bTt.Click += (s, e) => { var r = Actual();
                // "Enfermedad Profesional" gets its own text; every other event type gets the
                // work-accident text.
                string tpt = r["Tipo de Evento"] == "Enfermedad Profesional" ? "ENFERMEDAD PROFESIONAL" : "ACCIDENTE LABORAL / DESDE DIA 2  HASTA ALTA / PAGO 25%";
                // All values come from the newest stored row, not from unsaved edits on the form.
                Envios.NotificarDescanso(this, r["Cédula"], r["Trabajador"], tpt, r.Fecha("INICIO DESCANSO"), r.Fecha("FIN DESCANSO"),
                    r.Num("Días Reposo"), r["Tipo de Evento"] + " del " + Seg.F(r.Fecha("Fecha del evento")), "evento " + r.Clave, r.Clave); }; }
        if (evento != null) { var bPdf = Tema.Btn(this, "Informe en PDF", 16, 670, 150, Tema.Azul); bPdf.Height = 30;
            bPdf.Click += (s, e) => { try { Cursor = Cursors.WaitCursor;
                    // The report reads follow-ups, so it is synced first; the row passed is the
                    // newest one, with leave saved by the citation and linked-leave dialogs.
                    Db.Sincronizar("EventoSeguimientos");                   // con las citas y reposos recientes
                    // The cursor is restored before the PDF opens, and in the catch when
                    // generation fails.
                    var p = Informes.Accidente(Actual(), Sesion.Usuario); Cursor = Cursors.Default; Ui.Abrir(p);
                } catch (Exception x) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo generar el informe: " + x.Message); } }; }
        var bC = Tema.Btn(this, "Cancelar", 714, 670, 110); bC.Height = 30;
        bG.Click += (s, e) => Guardar();
        bC.Click += (s, e) => Close();
        // Setting the ID text fires `TextChanged`, which loads the worker.
        bBus.Click += (s, e) => { using (var f = new FormBuscar("")) { if (f.ShowDialog(this) == DialogResult.OK) tCed.Text = f.CedulaElegida; } };
        tCed.TextChanged += (s, e) => {
            var c = tCed.Text.Trim();
            // Only exactly 10 digits trigger a lookup, e.g. "0912345678"; shorter input leaves any
            // previously loaded `pac` in place.
            if (c.Length == 10 && c.All(char.IsDigit)) Cargar(c);
        };
        // For new events, the leave start is re-suggested from the type and event date; existing
        // events keep their stored start.
        EventHandler fin = (s, e) => { if (reg == null) dIni.Value = Sst.InicioSugerido(cTipo.Text, dFecha.Value); Fin(); };
        cTipo.SelectedIndexChanged += fin; dFecha.ValueChanged += fin;
        tDias.TextChanged += (s, e) => Fin();
        dIni.ValueChanged += (s, e) => Fin();
        kAus.CheckedChanged += (s, e) => { tDias.Enabled = dIni.Enabled = kAus.Checked; Fin(); };

        // Defaults go in before loading; `Sel` skips blank stored values, so a default stays when
        // the record has none.
        cEst.SelectedIndex = 0; cRep.SelectedIndex = 0; cTipo.SelectedIndex = 0; tHora.Text = DateTime.Now.ToString("HH:mm");
        if (evento != null) CargarEvento(); else if (desdeConsulta != null) DesdeConsulta(desdeConsulta);
        // Needed because `CheckedChanged` does not fire when loading leaves the checkbox
        // unchanged.
        tDias.Enabled = dIni.Enabled = kAus.Checked;
        Fin();
    }

    void Cargar(string ced) {
        pac = Srv.Paciente(ced);
        // An ID outside the payroll clears `pac`, which blocks saving a new event.
        if (pac == null) { lNom.Text = "No está en la nómina"; lNom.ForeColor = Tema.Rojo; lDatos.Text = ""; return; }
        lNom.ForeColor = Tema.Azul; lNom.Text = pac.Nombre;
        lDatos.Text = pac.Puesto + "  ·  " + pac.Area + "  ·  " + pac.Empresa + (pac.Sexo != "" ? "  ·  " + pac.Sexo : "");
    }

    /// <summary>
    /// Every leave calculation reads the day count through this method.
    /// </summary>
    double Dias() { return Tema.Num(tDias); }

    // Último día del reposo, días hábiles y fecha de control sugerida
    void Fin() {
        // No leave, or zero or unparsed days, leaves the end-date label empty.
        if (!kAus.Checked || Dias() <= 0) { lFin.Text = ""; return; }
        var fin = Sst.FinReposo(dIni.Value, Dias());
        lFin.Text = "Fin: " + fin.ToString("dd/MM/yyyy") + "  ·  hábiles: " + Sst.DiasHabiles(dIni.Value, fin, Dias());
        // Only new events get a suggested control date, the day after leave ends, e.g. end 10/03
        // gives control 11/03; existing events keep the stored one.
        if (reg == null) { dCtrl.Value = fin.AddDays(1); dCtrl.Checked = true; }
    }

    /// <summary>
    /// Blank values are ignored, so the combo keeps its current selection.
    /// </summary>
    static void Sel(ComboBox c, string v) { if (string.IsNullOrWhiteSpace(v)) return; Ui.Seleccionar(c, v); }

    void CargarEvento() {
        var r = reg;
        // Setting the ID triggers `Cargar`; the field is then locked so the event cannot move to
        // another worker.
        tCed.Text = Txt.Cedula(r["Cédula"]); tCed.ReadOnly = true;
        // When the worker is no longer in the payroll, the names stored on the event are shown
        // instead.
        if (pac == null) { lNom.Text = r["Trabajador"]; lDatos.Text = r["Puesto de Trabajo"] + "  ·  " + r["Departamento"] + "  ·  " + r["Empresa"]; }
        Sel(cTipo, r["Tipo de Evento"]);
        if (Seg.HayFecha(r.Fecha("Fecha del evento"))) dFecha.Value = r.Fecha("Fecha del evento");
        tHora.Text = r["Hora del evento"]; tLugar.Text = r["Lugar / Área del suceso"];
        cMec.Text = r["Mecanismo"]; cParte.Text = r["Parte Afectada"]; cCausa.Text = r["CAUSA EXTERNA CIE-10."];
        tDesc.Text = r["Descripción del incidente"];
        tExam.Text = r["Examen Físico"]; cDx.Text = r["Diagnóstico"]; tProc.Text = r["Procedimientos Realizados"]; tInd.Text = r["Indicaciones Médicas"];
        // Any normalized value starting with "S" counts as yes.
        kAmb.Checked = Txt.Norm(r["Traslado en Ambulancia"]).StartsWith("S"); cRef.Text = r["Referido a Unidad Mayor Complejidad"];
        Sel(cRep, r["Reportado Autoridad"]);
        kAus.Checked = Txt.Norm(r["Genera Ausentismo"]).StartsWith("S");
        tDias.Text = r.Num("Días Reposo") > 0 ? r.Num("Días Reposo").ToString() : "";
        if (Seg.HayFecha(r.Fecha("INICIO DESCANSO"))) dIni.Value = r.Fecha("INICIO DESCANSO");
        // Unlike `RecargarReposo`, this unchecks the control date when none is stored, so `Base`
        // records it as absent.
        if (Seg.HayFecha(r.Fecha("Fecha Control"))) { dCtrl.Value = r.Fecha("Fecha Control"); dCtrl.Checked = true; } else dCtrl.Checked = false;
        Sel(cEst, r["Estado del Evento"]);
        cIncap.Text = r["INCAPACIDAD PERMANENTE INICIAL"];
        // Runs after every field is filled, so the snapshot matches what the doctor sees.
        Base();
        EstadoIess();
    }

    /// <summary>Leyenda del estado del aviso al IESS (plazo, pendiente o al día).</summary>
    void EstadoIess() {
        if (reg == null) return;
        try { Db.Sincronizar("EventoIess"); } catch {}
        // The IESS data is synced first, so the pending notice reflects the latest saved aviso.
        var r = Actual(); var a = ReporteIess.Pendiente(r, DateTime.Today);
        lIess.Text = ReporteIess.Estado(r, DateTime.Today);
        // Green when nothing is pending; red when overdue or at most 2 days remain; amber
        // otherwise, e.g. 3 days left.
        lIess.ForeColor = a == null ? Tema.Verde : a.Vencido || a.Dias <= 2 ? Tema.Rojo : Color.FromArgb(156, 87, 0);
    }

    // Desde consulta de enfermería: se copian los datos clínicos que ya se habían anotado
    void DesdeConsulta(Registro h) {
        tCed.Text = Txt.Cedula(h["CÉDULA"]);
        var t = Txt.Norm(h["TIPO DE ATENCIÓN"]);
        // The type is chosen by substring: INCIDENTE, then ENFERMEDAD, and anything else becomes a
        // work accident.
        Sel(cTipo, t.Contains("INCIDENTE") ? "Incidente" : t.Contains("ENFERMEDAD") ? "Enfermedad Profesional" : "Accidente de Trabajo");
        // Falls back to today when the consultation has no date.
        dFecha.Value = Seg.HayFecha(h.Fecha("FECHA")) ? h.Fecha("FECHA") : DateTime.Today;
        if (h["HORA"] != "") tHora.Text = h["HORA"];
        var cod = h["CÓDIGO CIE-10"]; var desc = h["DIAGNÓSTICO / DESCRIPCIÓN"];
        // An empty code or "No encontrado" leaves only the description; otherwise it becomes
        // "code: description".
        cDx.Text = cod != "" && cod != "No encontrado" ? cod + ": " + desc : desc;
        tExam.Text = h["OBSERVACIONES MÉDICAS"]; tInd.Text = h["INDICACIONES MÉDICAS"];
        // Leave is copied only when the consultation's reposo flag normalizes to "SI".
        if (Txt.Norm(h["¿REPOSO?"]) == "SI") { kAus.Checked = true; tDias.Text = h.Num("DÍAS REPOSO").ToString();
            if (Seg.HayFecha(h.Fecha("INICIO REPOSO"))) dIni.Value = h.Fecha("INICIO REPOSO"); }
    }

    void Guardar() {
        // These checks run before any sync or write, so a rejected save changes nothing.
        if (reg == null && pac == null) { Tema.Error(this, "Ingrese la cédula de un colaborador de la nómina."); return; }
        if (cTipo.SelectedItem == null) { Tema.Error(this, "Elija el tipo de evento."); return; }
        // Leave checked with zero or unparsed days is rejected.
        if (kAus.Checked && Dias() <= 0) { Tema.Error(this, "Indique los días de reposo (o desmarque «Genera ausentismo»)."); return; }
        try {
            // The sync comes first so the copy below includes leave saved by linked dialogs; new
            // events start from an empty row.
            Db.Sincronizar("Eventos", "EventoSeguimientos");   // los reposos de enlazados, para no perderlos al guardar
            var r = reg != null ? Actual().Copia() : Sst.TE.Nuevo("");
            if (reg == null) {
                r.Set("Cédula", pac.Cedula); r.Set("Trabajador", pac.Nombre.ToUpperInvariant());
                r.Set("Sexo", pac.Sexo);
                r.Set("Puesto de Trabajo", pac.Puesto); r.Set("Departamento", pac.Area); r.Set("Empresa", pac.Empresa);
            }
            r.Set("Tipo de Evento", cTipo.SelectedItem.ToString());
            r.Set("Fecha del evento", dFecha.Value.Date); r.Set("Hora del evento", tHora.Text.Trim());
            r.Set("Lugar / Área del suceso", tLugar.Text.Trim());
            r.Set("Mecanismo", cMec.Text.Trim()); r.Set("Parte Afectada", cParte.Text.Trim());
            r.Set("CAUSA EXTERNA CIE-10.", cCausa.Text.Trim());
            r.Set("Descripción del incidente", tDesc.Text.Trim());
            r.Set("Examen Físico", tExam.Text.Trim()); r.Set("Diagnóstico", cDx.Text.Trim());
            r.Set("Procedimientos Realizados", tProc.Text.Trim()); r.Set("Indicaciones Médicas", tInd.Text.Trim());
            r.Set("Traslado en Ambulancia", kAmb.Checked ? "SÍ" : "NO");
            r.Set("Referido a Unidad Mayor Complejidad", cRef.Text.Trim());
            r.Set("Reportado Autoridad", cRep.Text);
            // Si el médico cambió el ausentismo, se recalcula; si no, se respeta lo que ya se había registrado
            bool cAus = reg == null || kAus.Checked != ausCarg || Math.Abs(Dias() - diasCarg) > 0.001 || dIni.Value.Date != iniCarg;
            // With more than one follow-up carrying leave, the total comes from them; if the
            // doctor declines to overwrite it, the save stops before writing.
            if (reg != null && cAus) { int np = Sst.TS.Filas.Values.Count(s => s["ID_Evento"] == reg.Clave && s.Num("Dias de reposo") > 0);
                if (np > 1 && !Tema.Pregunta(this, "Este evento tiene " + np + " seguimientos con reposo (citas del IESS, descansos enlazados...). El total de días sale de ellos.\n\nSi guarda, el total del evento queda en " + (kAus.Checked ? Dias() : 0) + " día(s) del " + Seg.F(dIni.Value) + ". Para corregir un reposo es mejor hacerlo en su cita o en Descansos enlazados.\n\n¿Cambiar el total igual?")) return; }
            if (cAus) {
            r.Set("Genera Ausentismo", kAus.Checked ? "SÍ" : "NO");
            r.Set("Días Reposo", kAus.Checked ? Dias() : 0);
            // The end date uses `Sst.FinReposo`, the same calculation shown in the end-date label.
            if (kAus.Checked) { r.Set("INICIO DESCANSO", dIni.Value.Date); r.Set("FIN DESCANSO", Sst.FinReposo(dIni.Value, Dias())); }
            else { r.Set("INICIO DESCANSO", ""); r.Set("FIN DESCANSO", ""); }
            }
            // The control date is written only when new or changed; for an existing event,
            // unchecking clears it, and a new event without one gets today plus two days.
            if (reg == null || dCtrl.Checked != ctrlChkCarg || dCtrl.Value.Date != ctrlCarg)
                r.Set("Fecha Control", dCtrl.Checked ? (object)dCtrl.Value.Date : (reg == null ? (object)DateTime.Today.AddDays(2) : ""));
            // Status is written only when it differs from the loaded value, so a status set
            // elsewhere since opening is kept.
            if (reg == null || Convert.ToString(cEst.SelectedItem) != estCarg) r.Set("Estado del Evento", cEst.SelectedItem.ToString());
            r.Set("INCAPACIDAD PERMANENTE INICIAL", cIncap.Text.Trim());
            // The returned key is used for the link, the PDF lookup and the messages below.
            var cl = Sst.GuardarEvento(r, reg == null);
            // Si el evento nace de una consulta con reposo, ese reposo se enlaza al evento nuevo.
            if (reg == null && consultaOrigen != null && Txt.Norm(consultaOrigen["¿REPOSO?"]) == "SI") {
                // Linking errors are swallowed, so the event stays saved even if the consultation
                // leave cannot be linked.
                try { Db.Sincronizar("Eventos", "EventoSeguimientos", "Historial", "ReposoEvento");
                    var rp = ReposoEvento.DelTrabajador(consultaOrigen["CÉDULA"]).FirstOrDefault(x => x.Clave == consultaOrigen.Clave);
                    if (rp != null && Sst.TE.Filas.TryGetValue(cl, out Registro ev)) ReposoEvento.Enlazar(rp, ev, false); } catch {}
            }
            // The PDF offer is made only for new events; a failed report shows an error but does
            // not stop the save.
            if (reg == null && Tema.Pregunta(this, "Evento " + cl + " guardado.\n\n¿Generar ahora el informe en PDF para la firma del trabajador?"))
                try { if (Sst.TE.Filas.TryGetValue(cl, out Registro q)) Ui.Abrir(Informes.Accidente(q, Sesion.Usuario)); }
                catch (Exception x) { Tema.Error(this, "No se pudo generar el informe: " + x.Message); }
            // The case list is rebuilt from the events; errors here do not undo or stop the save.
            try { Db.Sincronizar("Casos"); Sst.CasosDesdeEventos(); } catch {}
            Tema.Info(this, (reg == null ? "Evento registrado con el código " : "Evento actualizado: ") + cl
                + (reg == null && kAus.Checked ? "\nSe registró el reposo como primer seguimiento." : ""));
            // Reached only when saving succeeds; any exception above shows an error and leaves the
            // form open.
            DialogResult = DialogResult.OK; Close();
        } catch (Exception ex) { Tema.Error(this, "No se pudo guardar el evento: " + ex.Message); }
    }
}
}
