/*
 * Edits one activity of a year's plan across four tabs (planning, execution and attendance,
 * evidence files, ARIPE session stages), plus a page added by RegistrosMdt.Pagina. Field a holds
 * the record being edited; it stays null for a new activity until the first successful Guardar.
 * Every save path (the Guardar button, the mark-executed and cancel buttons, attaching files, the
 * session-plan PDF and the RegistrosMdt page) goes through Guardar. Guardar validates the form,
 * rebuilds a record from the controls, stores it with Db.Guardar and then sets a to the stored
 * record, which enables the actions that need an existing activity.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// FICHA DE UNA ACTIVIDAD DEL PLAN ANUAL:
    ///  - Planificación: programa, tipo, público, mes, presupuesto
    ///  - Ejecutar: estado, mes reprogramado (con nota en Observaciones), costo real y
    ///    asistencia/evaluación de charlas y talleres
    ///  - Verificables: la evidencia se archiva en la carpeta de la actividad
    /// Cada cambio de estado queda anotado en el registro.
    /// </summary>
    public class FormPatActividad : Form
    {
        /// <summary>
        /// Working record; null means not yet saved, and Guardar replaces it with the stored record
        /// after each save.
        /// </summary>
        private Registro a;                      // null = nueva
        private readonly int anio;

        private ComboBox cEmp, cCat, cProg, cTipo, cResp, cPub, cMes, cMesR, cEst, cTipoEv;
        private TextBox tMdt, tAct, tReq, tRec, tPres, tCosto, tObs, tProg, tH, tM, tEval, tPre, tPost;
        private Label lId, lInd;
        private DateTimePicker dIni, dFin;
        private DataGridView gEv;
        private GroupBox gAsis;
        private CheckBox chkMover;
        private TextBox tObj, tDur;
        /// <summary>
        /// One multiline box per ARIPE stage, keyed by the stage's first element; the same key is
        /// used as the column name when loading and saving.
        /// </summary>
        private Dictionary<string, TextBox> tAripe = new Dictionary<string, TextBox>();

        public FormPatActividad(Registro r, int anio, string empresa)
        {
            // When editing, the year comes from the record's AÑO column and the anio argument is
            // ignored.
            this.anio = r != null ? (int)r.Num("AÑO") : anio;
            // The form edits the result of Copia, not r itself; changes reach storage only through
            // Guardar.
            a = r != null ? r.Copia() : null;
            Tema.Form(this, r == null ? "Planificar actividad del plan anual" : "Actividad " + r["ID_TAREA"], 900, 680);
            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 4) };
            var b = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Tema.Fondo };
            var g = Tema.Btn(b, "Guardar", 770, 9, 114, Tema.Verde, 34);
            var ccl = Tema.Btn(b, "Cerrar", 650, 9, 110, null, 34);
            var eje = Tema.Btn(b, "Marcar ejecutada hoy", 16, 9, 170, Tema.Azul, 34);
            var can = Tema.Btn(b, "Cancelar actividad", 194, 9, 150, null, 34);
            Controls.Add(tabs);
            Controls.Add(b);

            // ============================= Pestaña Planificación =============================
            var tp = new TabPage("Planificación") { BackColor = Color.White };
            tabs.TabPages.Add(tp);
            Tema.Lbl(tp, "Código:", 14, 14, 60, true);
            lId = Tema.Lbl(tp, "", 76, 14, 160, true);
            lId.ForeColor = Tema.Azul;
            Tema.Lbl(tp, "Año: " + this.anio, 250, 14, 90, true);
            Tema.Lbl(tp, "Empresa:", 350, 14, 70, true);
            cEmp = Tema.Combo(tp, 424, 12, 300, Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x.ToString() != ""), true);
            Tema.Lbl(tp, "Categoría:", 14, 50, 90, true);
            cCat = Tema.Combo(tp, 110, 48, 300, Pat.Categorias(), false);
            Tema.Lbl(tp, "Programa:", 424, 50, 80, true);
            cProg = Tema.Combo(tp, 508, 48, 350, Pat.Programas().Select(x => x[0] as object), false);
            Tema.Lbl(tp, "Tipo:", 14, 86, 90, true);
            cTipo = Tema.Combo(tp, 110, 84, 300, Pat.TiposActividad(), false);
            Tema.Lbl(tp, "Responsable:", 424, 86, 90, true);
            cResp = Tema.Combo(tp, 518, 84, 340, Pat.Responsables(), false);
            Tema.Lbl(tp, "Público:", 14, 122, 90, true);
            cPub = Tema.Combo(tp, 110, 120, 300, Pat.Publico(), false);
            Tema.Lbl(tp, "Mes planificado:", 424, 122, 110, true);
            cMes = Tema.Combo(tp, 538, 120, 140, Pat.Meses, true);
            Tema.Lbl(tp, "Actividad o tema:", 14, 158, 200, true);
            tAct = Tema.Txt(tp, 14, 182, 844, true, 50);
            Tema.Lbl(tp, "Requisito normativo:", 14, 240, 200, true);
            tReq = Tema.Txt(tp, 14, 264, 844, true, 70);
            Tema.Lbl(tp, "Recursos necesarios:", 14, 342, 200, true);
            tRec = Tema.Txt(tp, 14, 366, 600, false, 24);
            Tema.Lbl(tp, "Presupuesto ($):", 630, 342, 130, true);
            tPres = Tema.Txt(tp, 630, 366, 120, false, 24);
            // Puntos MDT: se eligen en una ventana propia.
            Tema.Lbl(tp, "Puntos MDT:", 14, 408, 120, true);
            tMdt = Tema.Txt(tp, 136, 406, 590, false, 24);
            tMdt.ReadOnly = true;
            var bMdt = Tema.Btn(tp, "Elegir puntos...", 734, 404, 124, null, 30);
            bMdt.Click += delegate
            {
                using (var f = new FormPuntosMdt(tMdt.Text, this.anio))
                    if (f.ShowDialog(this) == DialogResult.OK) tMdt.Text = f.Valor;
            };
            // These five combos get suggest-append autocompletion drawn from their own item lists.
            foreach (var co in new ComboBox[] { cCat, cProg, cTipo, cResp, cPub })
            { co.AutoCompleteMode = AutoCompleteMode.SuggestAppend; co.AutoCompleteSource = AutoCompleteSource.ListItems; }

            // ====================== Pestaña Ejecución / capacitación ======================
            var tej = new TabPage("Ejecución y asistencia") { BackColor = Color.White };
            tabs.TabPages.Add(tej);
            Tema.Lbl(tej, "Estado:", 14, 14, 60, true);
            cEst = Tema.Combo(tej, 80, 12, 170, Pat.Estados, true);
            Tema.Lbl(tej, "Mes reprogramado:", 270, 14, 130, true);
            // A blank first item lets the reprogrammed month be left empty; Guardar stores
            // MES_REPROG only when the chosen month maps to a positive number.
            cMesR = Tema.Combo(tej, 404, 12, 140, new object[] { "" }.Concat(Pat.Meses), true);

            Tema.Lbl(tej, "Inicio:", 14, 50, 60, true);
            // The checkbox stands for "date set": an unchecked picker is saved as null, not as its
            // displayed value.
            dIni = new DateTimePicker { Left = 80, Top = 48, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            tej.Controls.Add(dIni);
            Tema.Lbl(tej, "Fin:", 226, 50, 40, true);
            dFin = new DateTimePicker { Left = 268, Top = 48, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            tej.Controls.Add(dFin);
            Tema.Lbl(tej, "Costo real ($):", 420, 50, 110, true);
            tCosto = Tema.Txt(tej, 532, 48, 100, false, 24);
            Tema.Lbl(tej, "Observaciones (motivo de reprogramación o cancelación, resultados):", 14, 86, 600, true);
            tObs = Tema.Txt(tej, 14, 110, 844, true, 90);

            gAsis = Tema.Grupo(tej, "Capacitación: asistencia y evaluación (charla, taller)", 14, 214, 844, 150);
            // Builds one label and number box pair inside gAsis; the box sits 132 px to the right
            // of the label and 2 px higher so the two line up.
            Func<string, int, int, TextBox> fila = delegate(string t, int x, int y)
            {
                Label lb = Tema.Lbl(gAsis, t, x, y, 130, false);
                lb.Font = Tema.Normal;
                TextBox tb = Tema.Txt(gAsis, x + 132, y - 2, 70, false, 24);
                tb.Font = Tema.Normal;
                return tb;
            };
            tProg = fila("N.º programados:", 14, 30);
            tH = fila("N.º hombres:", 290, 30);
            tM = fila("N.º mujeres:", 566, 30);
            tEval = fila("Evaluados (N):", 14, 66);
            tPre = fila("Fallaron pre-test:", 290, 66);
            tPost = fila("Aprobaron post-test:", 566, 66);
            lInd = Tema.Lbl(gAsis, "", 14, 104, 810, false);
            lInd.Font = Tema.Negrita;
            lInd.ForeColor = Tema.Azul;
            // Any change to an attendance or test count recomputes the indicator line at once.
            foreach (var tb in new[] { tProg, tH, tM, tEval, tPre, tPost })
                tb.TextChanged += delegate { Indic(); };

            // ============================= Pestaña Verificables =============================
            var tv = new TabPage("Verificables") { BackColor = Color.White };
            tabs.TabPages.Add(tv);
            var ba = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White };
            Tema.Lbl(ba, "Tipo:", 10, 12, 40, true);
            cTipoEv = Tema.Combo(ba, 52, 10, 230, Pat.TiposEvidencia, true);
            // Starts on the first evidence type so Adjuntar always has a type to record.
            cTipoEv.SelectedIndex = 0;
            var bAdj = Tema.Btn(ba, "Adjuntar archivo(s)...", 292, 6, 180, Tema.Verde, 32);
            var bAb = Tema.Btn(ba, "Abrir", 478, 6, 80, null, 32);
            var bCar = Tema.Btn(ba, "Abrir carpeta", 564, 6, 120, null, 32);
            var bQui = Tema.Btn(ba, "Quitar", 690, 6, 80, null, 32);
            chkMover = new CheckBox { Text = "Mover (borrar el archivo original después de copiarlo, como hacía el Excel)", Left = 10, Top = 48, Width = 600 };
            ba.Controls.Add(chkMover);
            gEv = Ui.Grilla(new[] { "Tipo|18", "Archivo|46", "Fecha|12", "Usuario|7", "Observaciones|17" }, false);
            tv.Controls.Add(gEv);
            tv.Controls.Add(ba);

            // ====================== Eventos ======================
            cProg.SelectedIndexChanged += delegate { if (a == null) lId.Text = Pat.SiguienteId(this.anio, cProg.Text) + " (al guardar)"; };
            cProg.Leave += delegate { if (a == null) lId.Text = Pat.SiguienteId(this.anio, cProg.Text) + " (al guardar)"; };
            // EsCapacitacion takes a Registro, so TipoRegistro wraps the typed text in a throwaway
            // record; the attendance group shows only for training types.
            cTipo.SelectedIndexChanged += delegate { gAsis.Visible = Pat.EsCapacitacion(TipoRegistro()); };
            cTipo.TextChanged += delegate { gAsis.Visible = Pat.EsCapacitacion(TipoRegistro()); };

            g.Click += delegate { if (Guardar()) { Tema.Info(this, "Guardado."); } };
            ccl.Click += delegate { Close(); };
            // Sets the state to COMPLETADO and fills missing dates (start today, end equal to
            // start), then shows the execution tab. After a successful save it moves to the
            // evidence tab.
            eje.Click += delegate
            {
                cEst.SelectedItem = "COMPLETADO";
                if (!dIni.Checked) { dIni.Value = DateTime.Today; dIni.Checked = true; }
                if (!dFin.Checked) { dFin.Value = dIni.Value; dFin.Checked = true; }
                tabs.SelectedIndex = 1;
                if (Guardar())
                {
                    Tema.Info(this, "Actividad marcada como ejecutada. Adjunte ahora el verificable (pestaña Verificables).");
                    tabs.SelectedIndex = 2;
                }
            };
            can.Click += delegate
            {
                // An empty or blank reason aborts the cancellation and leaves the state unchanged.
                string mot = FormTexto.Pedir(this, "Cancelar actividad", "Motivo de la cancelación:", "");
                if (string.IsNullOrWhiteSpace(mot)) return;
                cEst.SelectedItem = "CANCELADO";
                // Puts the reason in front of existing notes, e.g. reason "Sin sala" with notes
                // "Lluvia" gives "Cancelado: Sin sala | Lluvia". This also satisfies Guardar's
                // rule that CANCELADO needs non-empty notes.
                tObs.Text = "Cancelado: " + mot.Trim() + (tObs.Text.Trim() != "" ? " | " + tObs.Text.Trim() : "");
                Guardar();
            };
            bAdj.Click += delegate { Adjuntar(); };
            bAb.Click += delegate
            {
                // Each evidence row carries its Registro in Tag, as Evidencias sets it.
                Registro s = gEv.CurrentRow != null ? gEv.CurrentRow.Tag as Registro : null;
                if (s == null) return;
                // Checks that the file exists before opening it, since rows can point to files
                // that were moved or deleted.
                if (File.Exists(s["ARCHIVO"])) Ui.Abrir(s["ARCHIVO"]);
                else Tema.Error(this, "No se encuentra el archivo:\n" + s["ARCHIVO"]);
            };
            gEv.CellDoubleClick += delegate { bAb.PerformClick(); };
            bCar.Click += delegate
            {
                // Pat.Carpeta needs a saved record, so the folder cannot be opened for an unsaved
                // activity.
                if (a == null) { Tema.Error(this, "Guarde primero la actividad."); return; }
                // Any failure to start Explorer is ignored silently.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Pat.Carpeta(a) + "\""); } catch { }
            };
            bQui.Click += delegate
            {
                Registro s = gEv.CurrentRow != null ? gEv.CurrentRow.Tag as Registro : null;
                if (s == null) return;
                // Asks for confirmation first; the prompt tells the user that the file itself
                // stays in the program folder.
                if (!Tema.Pregunta(this, "¿Quitar este verificable de la actividad?\n\nEl archivo se conserva en la carpeta del programa:\n" + s["ARCHIVO"])) return;
                try
                {
                    // Calls Db.Guardar on the evidence record with true, then reloads the grid so
                    // the removed row disappears.
                    Db.Guardar(s, true);
                    Evidencias();
                }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            // ==================== ARIPE (charlas, talleres y capacitaciones) ====================
            var tar = new TabPage("Metodología ARIPE") { BackColor = Color.White, AutoScroll = true };
            tabs.TabPages.Add(tar);
            var larp = Tema.Lbl(tar, "Para charlas, talleres y capacitaciones (programa de educación): qué se hace en cada etapa de la sesión.", 14, 10, 700, false);
            larp.ForeColor = Tema.Gris;
            var bPlan = Tema.Btn(tar, "Plan de sesión (PDF)", 718, 4, 140, Tema.Azul, 30);
            Tema.Lbl(tar, "Objetivo de aprendizaje:", 14, 40, 200, true);
            tObj = Tema.Txt(tar, 14, 62, 700, true, 40);
            Tema.Lbl(tar, "Duración (min):", 728, 40, 120, true);
            tDur = Tema.Txt(tar, 728, 62, 80, false, 24);
            int ay = 110;
            // Each stage array supplies a key (element 0), a label (element 1) and a grey hint
            // (element 2); each stage block takes 78 px of height.
            foreach (string[] et in Pat.EtapasAripe)
            {
                Tema.Lbl(tar, et[1] + ":", 14, ay, 110, true);
                var lpist = Tema.Lbl(tar, et[2], 126, ay, 730, false);
                lpist.ForeColor = Tema.Gris;
                lpist.Font = Tema.Sub;
                var taa = Tema.Txt(tar, 14, ay + 20, 844, true, 50);
                tAripe[et[0]] = taa;
                ay += 78;
            }
            bPlan.Click += delegate
            {
                // Saves first so the PDF is built from the current field values and from a
                // non-null a.
                if (!Guardar()) return;
                try { Ui.Abrir(Pat.PlanSesion(a)); }
                catch (Exception ex) { Tema.Error(this, "No se pudo generar el plan de sesión: " + ex.Message); }
            };

            // The page reads the activity through a lambda, so it sees whatever a holds at that
            // moment, including a record saved after the form opened. It can save through Guardar
            // and can write men and women counts back into tH and tM.
            RegistrosMdt.Pagina(tabs, () => a, Guardar, (h, m) => { tH.Text = h.ToString(); tM.Text = m.ToString(); });

            // ====================== Datos ======================
            if (a != null)
            {
                tObj.Text = a["OBJETIVO"];
                // Zero or missing numbers are shown as empty boxes, not "0"; the same rule applies
                // to the counts loaded below.
                tDur.Text = a.Num("DURACION_MIN") > 0 ? a.Num("DURACION_MIN").ToString("0") : "";
                foreach (var kv in tAripe) kv.Value.Text = a[kv.Key];
                lId.Text = a["ID_TAREA"];
                Ui.Seleccionar(cEmp, a["EMPRESA"]);
                cCat.Text = a["CATEGORIA"];
                cProg.Text = a["PROGRAMA"];
                cTipo.Text = a["TIPO_ACTIVIDAD"];
                cResp.Text = a["RESPONSABLE"];
                cPub.Text = a["PUBLICO"];
                cMes.SelectedItem = Pat.MesNombre((int)a.Num("MES_PLAN"));
                tAct.Text = a["ACTIVIDAD"];
                tMdt.Text = string.Join(",", RequisitosMdt.Codigos(a["INDICADOR_MDT"]));
                tReq.Text = a["REQUISITO"];
                tRec.Text = a["RECURSOS"];
                tPres.Text = a.Num("PRESUPUESTO") > 0 ? a.Num("PRESUPUESTO").ToString("0.##") : "";
                // A record with an empty state is shown as PENDIENTE.
                cEst.SelectedItem = a["ESTADO"] != "" ? a["ESTADO"] : "PENDIENTE";
                cMesR.SelectedItem = Pat.MesNombre((int)a.Num("MES_REPROG"));
                if (Seg.HayFecha(a.Fecha("FECHA_INICIO"))) { dIni.Value = a.Fecha("FECHA_INICIO"); dIni.Checked = true; }
                if (Seg.HayFecha(a.Fecha("FECHA_FIN"))) { dFin.Value = a.Fecha("FECHA_FIN"); dFin.Checked = true; }
                tCosto.Text = a.Num("COSTO_REAL") > 0 ? a.Num("COSTO_REAL").ToString("0.##") : "";
                tObs.Text = a["OBSERVACIONES"];
                Func<string, string> num = delegate(string c) { return a.Num(c) > 0 ? a.Num(c).ToString("0") : ""; };
                tProg.Text = num("PROGRAMADOS"); tH.Text = num("HOMBRES"); tM.Text = num("MUJERES");
                tEval.Text = num("EVALUADOS"); tPre.Text = num("FALLARON_PRE"); tPost.Text = num("APROBARON_POST");
            }
            else
            {
                // Selects the company passed in; with none given, the first listed company is
                // selected.
                if (empresa != null) Ui.Seleccionar(cEmp, empresa);
                else if (cEmp.Items.Count > 0) cEmp.SelectedIndex = 0;
                cEst.SelectedItem = "PENDIENTE";
                // Preselects the current month, e.g. in March Month is 3 and index 2 is chosen;
                // Math.Min caps the index at 11.
                cMes.SelectedIndex = Math.Min(11, DateTime.Today.Month - 1);
                cResp.Text = Pat.Responsables().FirstOrDefault() ?? "";
                cPub.Text = Pat.Publico().FirstOrDefault() ?? "";
                lId.Text = "(se asigna al guardar)";
                // Executing and cancelling need a saved record; Guardar enables these buttons
                // again after the first save.
                eje.Enabled = false;
                can.Enabled = false;
            }
            gAsis.Visible = Pat.EsCapacitacion(TipoRegistro());
            Indic();
            Evidencias();
        }

        /// <summary>
        /// Builds a one-off two-column table and record holding only the current type text, to pass
        /// to Pat.EsCapacitacion.
        /// </summary>
        private Registro TipoRegistro()
        {
            var t = new Tabla { Nombre = "x", ColClave = "K", Columnas = new[] { "K", "TIPO_ACTIVIDAD" } };
            Registro tmp = t.Nuevo("x");
            tmp.Set("TIPO_ACTIVIDAD", cTipo.Text);
            return tmp;
        }

        /// <summary>
        /// Attendance is men plus women. Coverage is attendance over programmed, and efficacy is
        /// post-test passes over evaluated, both formatted by Pat.Pct.
        /// </summary>
        private void Indic()
        {
            double prog = Tema.Num(tProg);
            double asi = Tema.Num(tH) + Tema.Num(tM);
            double eva = Tema.Num(tEval);
            double post = Tema.Num(tPost);
            lInd.Text = "Asistentes: " + asi.ToString("0")
                + "   ·   Cobertura: " + Pat.Pct(asi, prog)
                + "   ·   Eficacia (aprobaron post-test / evaluados): " + Pat.Pct(post, eva)
                + (eva > 0 && Tema.Num(tPre) > 0 ? "   ·   Mejora: " + (Tema.Num(tPost) - (eva - Tema.Num(tPre))).ToString("0") + " persona(s)" : "");
        }

        /// <summary>
        /// Rebuilds the evidence grid from Pat.EvidenciasDe for the activity's key; with no saved
        /// activity the grid stays empty.
        /// </summary>
        private void Evidencias()
        {
            gEv.Rows.Clear();
            if (a == null) return;
            foreach (Registro s in Pat.EvidenciasDe(a.Clave))
            {
                int fi = gEv.Rows.Add(new object[] { s["TIPO"], Path.GetFileName(s["ARCHIVO"]), s.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm"), s["USUARIO"], s["OBSERVACIONES"] });
                gEv.Rows[fi].Tag = s;
                // Rows whose file no longer exists at the stored path are shown in red.
                if (!File.Exists(s["ARCHIVO"])) gEv.Rows[fi].DefaultCellStyle.ForeColor = Tema.Rojo;
            }
        }

        /// <summary>
        /// Returns true only after a successful Db.Guardar. Validation failures and exceptions show
        /// a message and return false, and a is then left as it was.
        /// </summary>
        private bool Guardar()
        {
            if (cEmp.SelectedItem == null) { Tema.Error(this, "Elija la empresa."); return false; }
            if (cProg.Text.Trim() == "" || cCat.Text.Trim() == "" || tAct.Text.Trim() == "" || cMes.SelectedItem == null || cPub.Text.Trim() == "")
            { Tema.Error(this, "Complete categoría, programa, actividad, público y mes planificado."); return false; }
            string est = Convert.ToString(cEst.SelectedItem);
            // A reprogrammed activity must have a reprogrammed month chosen.
            if (est == "REPROGRAMADO" && cMesR.Text == "") { Tema.Error(this, "Elija el mes reprogramado y escriba el motivo en Observaciones."); return false; }
            if (est == "CANCELADO" && tObs.Text.Trim() == "") { Tema.Error(this, "Escriba el motivo de la cancelación en Observaciones."); return false; }
            // A completed activity with no start date gets today as its start.
            if (est == "COMPLETADO" && !dIni.Checked) { dIni.Value = DateTime.Today; dIni.Checked = true; }
            try
            {
                // Pat.Sincronizar is called before any lookup in Pat.TA here, and again before the
                // duplicate-key check below.
                Pat.Sincronizar();
                // The stored state is kept so a change of state can be logged once the new values
                // are set.
                string prev = a != null ? a["ESTADO"] : "";
                Registro reg;
                if (a == null)
                {
                    // New activities get their code from SiguienteId for this year and program;
                    // the table key is the year, a dash and that code.
                    string idn = Pat.SiguienteId(anio, cProg.Text);
                    reg = Pat.TA.Nuevo(anio + "-" + idn);
                    reg.Set("AÑO", (double)anio);
                    reg.Set("ID_TAREA", idn);
                    Pat.Anotar(reg, "Planificada");
                }
                else reg = Pat.TA.Filas.TryGetValue(a.Clave, out Registro enDisco) ? enDisco.Copia() : a.Copia();
                reg.Set("EMPRESA", Convert.ToString(cEmp.SelectedItem));
                reg.Set("CATEGORIA", cCat.Text.Trim());
                reg.Set("PROGRAMA", cProg.Text.Trim());
                reg.Set("TIPO_ACTIVIDAD", cTipo.Text.Trim());
                reg.Set("ACTIVIDAD", tAct.Text.Trim());
                reg.Set("RESPONSABLE", cResp.Text.Trim());
                reg.Set("PUBLICO", cPub.Text.Trim());
                reg.Set("MES_PLAN", (double)Pat.MesNumero(Convert.ToString(cMes.SelectedItem)));
                reg.Set("REQUISITO", tReq.Text.Trim());
                reg.Set("RECURSOS", tRec.Text.Trim());
                reg.Set("INDICADOR_MDT", string.Join(",", RequisitosMdt.Codigos(tMdt.Text)));
                // A blank budget is stored as null, not as zero; the num helper below does the
                // same for the other numeric boxes.
                reg.Set("PRESUPUESTO", tPres.Text.Trim() == "" ? (object)null : Tema.Num(tPres));
                reg.Set("ESTADO", est);
                int mr = Pat.MesNumero(cMesR.Text);
                reg.Set("MES_REPROG", mr > 0 ? (object)(double)mr : null);
                reg.Set("FECHA_INICIO", dIni.Checked ? (object)dIni.Value.Date : null);
                reg.Set("FECHA_FIN", dFin.Checked ? (object)dFin.Value.Date : null);
                reg.Set("COSTO_REAL", tCosto.Text.Trim() == "" ? (object)null : Tema.Num(tCosto));
                reg.Set("OBSERVACIONES", tObs.Text.Trim());
                Func<TextBox, object> num = delegate(TextBox tb) { return tb.Text.Trim() == "" ? (object)null : Tema.Num(tb); };
                reg.Set("OBJETIVO", tObj.Text.Trim());
                reg.Set("DURACION_MIN", num(tDur));
                foreach (var kv in tAripe) reg.Set(kv.Key, kv.Value.Text.Trim());
                reg.Set("PROGRAMADOS", num(tProg));
                reg.Set("HOMBRES", num(tH));
                reg.Set("MUJERES", num(tM));
                reg.Set("EVALUADOS", num(tEval));
                reg.Set("FALLARON_PRE", num(tPre));
                reg.Set("APROBARON_POST", num(tPost));
                // A state change on an existing activity is logged, adding the month when it is
                // REPROGRAMADO; new activities are logged only as "Planificada".
                if (a != null && prev != est) Pat.Anotar(reg, "Estado: " + est + (est == "REPROGRAMADO" ? " a " + cMesR.Text : ""));
                if (a == null)
                {
                    Pat.Sincronizar();
                    // If the key was taken in the meantime, the loop asks for a fresh code and
                    // builds a new record. It copies every Raw slot from index 1 on into that
                    // record, leaving slot 0 as Nuevo set it, and repeats until the key is free.
                    while (Pat.TA.Filas.ContainsKey(reg.Clave))
                    {
                        string idn = Pat.SiguienteId(anio, cProg.Text);
                        Registro otro = Pat.TA.Nuevo(anio + "-" + idn);
                        for (int i = 1; i < otro.Raw.Length && i < reg.Raw.Length; i++) otro.Raw[i] = reg.Raw[i];
                        otro.Set("ID_TAREA", idn);
                        reg = otro;
                    }
                }
                Db.Guardar(reg, false);
                // From here on the form edits the stored record, so later saves update it instead
                // of creating another activity.
                a = reg;
                lId.Text = reg["ID_TAREA"];
                Text = "CALNEVEX - Actividad " + reg["ID_TAREA"];
                // Only Panels directly on the form are scanned, so this re-enables the bottom bar
                // buttons, including the execute and cancel buttons disabled for a new activity.
                foreach (Control c in Controls)
                    if (c is Panel) foreach (Control d in c.Controls) d.Enabled = true;
                return true;
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); return false; }
        }

        private void Adjuntar()
        {
            // An unsaved activity is saved first; if that fails nothing is attached. After a
            // successful save, a is set for the dialog title below.
            if (a == null && !Guardar()) return;
            using (var of = new OpenFileDialog
            {
                Title = "Verificables de " + a["ID_TAREA"],
                Multiselect = true,
                Filter = "Todos los archivos|*.*|PDF|*.pdf|Imágenes|*.jpg;*.jpeg;*.png"
            })
            {
                if (of.ShowDialog(this) != DialogResult.OK) return;
                // Moving the originals needs a second confirmation, since those files are deleted
                // after copying.
                if (chkMover.Checked && !Tema.Pregunta(this, "Los archivos originales se BORRARÁN después de copiarlos a la carpeta de CALNEVEX. ¿Continuar?")) return;
                int n = 0;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    // n counts only files archived before any error; the first exception stops the
                    // loop and the message reports how many got through.
                    foreach (string pathOrigen in of.FileNames)
                    {
                        Pat.AgregarEvidencia(a, pathOrigen, Convert.ToString(cTipoEv.SelectedItem), "", chkMover.Checked);
                        n++;
                    }
                    Cursor = Cursors.Default;
                }
                catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "Se archivaron " + n + "; error: " + ex.Message); }
                // The grid is reloaded even after an error, so files archived before the failure
                // appear.
                Evidencias();
                if (n > 0) Tema.Info(this, n + " archivo(s) archivado(s) en:\n" + Pat.Carpeta(a));
            }
        }
    }
}
