/*
 * Edits a consultation record for one patient, then saves it and produces its documents. The
 * constructor builds the header with patient data and vital signs, lays out the diagnosis,
 * rest-leave and indications sections, and wires their events. CargarDatos then fills the controls
 * from h. AplicarTipo, DuracionFija and Dias share the porHoras flag to keep the leave end date,
 * the day or hour count and the return-evaluation date consistent with the chosen leave type.
 * Prescription items stay in fields until Guardar runs. Guardar validates the input, writes it
 * back into h and passes h to Srv.CerrarConsulta, then to the pharmacy, case follow-up, mailing,
 * medication-permit and SST steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormConsulta : Form
    {
        /// <summary>
        /// Guardar writes every edited value into h and passes it to Srv.CerrarConsulta, Farmacia
        /// and Casos, so the reg passed in is not changed by this form.
        /// </summary>
        readonly Registro h;            // copia en edición
        readonly Paciente pac;
        ComboBox cmbPat, cmbTipoRep, cmbPlantilla;
        TextBox txtDesc, txtDx, txtCie, txtInd, txtHoraRep, txtDias, txtTel, txtCorreo;
        ListBox lstDx;
        CheckBox chkRep, chkInd;
        DateTimePicker dIni, dFin, dVig, dReint, dProx;
        /// <summary>
        /// Prescription state kept between FormReceta dialogs and used only when saving. A null
        /// recetaBodega makes Guardar fall back to Farmacia.FarmaciaDe for the record's IESS / DM
        /// value.
        /// </summary>
        List<ItemReceta> receta = new List<ItemReceta>();
        string recetaBodega = null, recetaObs = "";
        Button bRec;
        CheckBox chkPermMed;
        Label lHoraRep, lDiasRep, lPaga;
        /// <summary>
        /// True when a leave type is selected and its Unidad is "HORAS". Only AplicarTipo sets it.
        /// In that mode txtDias holds typed hours instead of a computed day count, and Dias leaves
        /// it alone.
        /// </summary>
        bool porHoras;

        public FormConsulta(Registro reg)
        {
            h = reg.Copia();
            pac = Srv.PacienteDeCita(h);
            Tema.Form(this, "Consulta médica", 900, 750);

            var pn = new Panel { Left = 0, Top = 0, Width = 900, Height = 92, BackColor = Color.White };
            pn.Controls.Add(new Label { Text = pac.Nombre, Left = 20, Top = 10, Width = 860, Height = 26, Font = new Font("Segoe UI Semibold", 13), ForeColor = Tema.Azul });
            pn.Controls.Add(new Label { Text = "CI " + pac.Cedula + "   ·   " + pac.Puesto + "   ·   " + pac.Area + "   ·   " + pac.Empresa
                + (pac.Edad > 0 ? "   ·   " + pac.Edad + " años" : "") + (pac.Sexo != "" ? "   ·   " + pac.Sexo : ""), Left = 20, Top = 38, Width = 860, Height = 20, ForeColor = Tema.Gris });
            // Blood pressure is shown as "TAS/TAD" only when TAS has a value, so an empty reading
            // doesn't print a bare slash.
            string ta = h["TAS"] != "" ? h["TAS"] + "/" + h["TAD"] : "";
            pn.Controls.Add(new Label { Text = "T° " + h["T°"] + "   TA " + ta + "   FC " + h["FC"] + "   FR " + h["FR"] + "   Sat " + h["SATURACIÓN"]
                + "%   Peso " + h["PESO"] + " kg   Talla " + h["TALLA"] + " cm   IMC " + h["IMC"] + "      Atención: " + h["TIPO DE ATENCIÓN"] + " (" + h["IESS / DM"] + ")",
                Left = 20, Top = 62, Width = 860, Height = 20, Font = Tema.Negrita });
            Controls.Add(pn);

            Tema.Lbl(this, "Patología:", 20, 104, 100, true);
            cmbPat = Tema.Combo(this, 120, 102, 330, Cat.Patologias.Cast<object>());

            Tema.Lbl(this, "Descripción:", 20, 138, 100, true);
            txtDesc = Tema.Txt(this, 120, 136, 760, true, 52);

            Tema.Lbl(this, "Diagnóstico:", 20, 198, 100, true);
            txtDx = Tema.Txt(this, 120, 196, 560);
            Tema.Lbl(this, "CIE-10:", 694, 198, 50, true);
            txtCie = Tema.Txt(this, 748, 196, 132);
            // The suggestion list sits over the top of the rest group and starts hidden. FiltrarDx
            // fills it, shows it and brings it to the front.
            lstDx = new ListBox { Left = 120, Top = 222, Width = 760, Height = 110, Visible = false, IntegralHeight = false };
            Controls.Add(lstDx);

            var gR = Tema.Grupo(this, "Control de ausentismo", 20, 236, 860, 122);
            chkRep = new CheckBox { Text = "¿Reposo?", Left = 14, Top = 26, Width = 90, Font = Tema.Negrita };
            gR.Controls.Add(chkRep);
            var l1 = Tema.Lbl(gR, "Tipo:", 110, 26, 40, false);
            l1.Font = Tema.Normal;
            cmbTipoRep = Tema.Combo(gR, 150, 24, 270, Cat.TiposReposo.Cast<object>());
            cmbTipoRep.Font = Tema.Normal;
            var l2 = Tema.Lbl(gR, "Inicio:", 440, 26, 46, false);
            l2.Font = Tema.Normal;
            dIni = new DateTimePicker { Left = 488, Top = 24, Width = 110, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            gR.Controls.Add(dIni);
            var l3 = Tema.Lbl(gR, "Fin:", 610, 26, 30, false);
            l3.Font = Tema.Normal;
            dFin = new DateTimePicker { Left = 642, Top = 24, Width = 110, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            gR.Controls.Add(dFin);
            lHoraRep = Tema.Lbl(gR, "Hora:", 110, 58, 40, false);
            lHoraRep.Font = Tema.Normal;
            txtHoraRep = Tema.Txt(gR, 150, 56, 70);
            txtHoraRep.Font = Tema.Normal;
            lDiasRep = Tema.Lbl(gR, "Días:", 228, 58, 50, false);
            lDiasRep.Font = Tema.Normal;
            txtDias = Tema.Txt(gR, 280, 56, 50);
            txtDias.Font = Tema.Normal;
            // Read-only by default because the day count is computed from the dates. AplicarTipo
            // makes it editable when the type is measured in hours.
            txtDias.ReadOnly = true;
            lPaga = Tema.Lbl(gR, "", 340, 60, 96, false);
            lPaga.Font = Tema.Sub; lPaga.ForeColor = Tema.Gris;
            var lTel = Tema.Lbl(gR, "Teléfono del paciente:", 440, 58, 150, false);
            lTel.Font = Tema.Normal;
            txtTel = Tema.Txt(gR, 592, 56, 160);
            txtTel.Font = Tema.Normal;
            txtTel.Text = pac.Telefono;
            // The "(falta)" mark reflects the stored phone when the form opens. It is not
            // refreshed as the user types.
            var lTelEstado = Tema.Lbl(gR, pac.Telefono == "" ? "(falta)" : "", 758, 58, 90, false);
            lTelEstado.Font = Tema.Sub; lTelEstado.ForeColor = Tema.Rojo;
            var l4 = Tema.Lbl(gR, "Valoración de reintegro:", 110, 90, 160, false);
            l4.Font = Tema.Normal;
            dReint = new DateTimePicker { Left = 272, Top = 88, Width = 110, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            gR.Controls.Add(dReint);
            var lCor = Tema.Lbl(gR, "Correo del paciente:", 440, 90, 150, false);
            lCor.Font = Tema.Normal;
            txtCorreo = Tema.Txt(gR, 592, 88, 160);
            txtCorreo.Font = Tema.Normal;
            txtCorreo.Text = pac.Correo;
            var lCorEstado = Tema.Lbl(gR, pac.Correo == "" ? "(falta)" : "", 758, 90, 90, false);
            lCorEstado.Font = Tema.Sub; lCorEstado.ForeColor = Tema.Rojo;
            new ToolTip().SetToolTip(txtCorreo, "El certificado con diagnóstico, la receta y las indicaciones se envían SOLO a este correo. Se guarda en la nómina.");

            var gI = Tema.Grupo(this, "Indicaciones / reubicación", 20, 366, 860, 270);
            chkInd = new CheckBox { Text = "¿Indicaciones?", Left = 14, Top = 26, Width = 120, Font = Tema.Negrita };
            gI.Controls.Add(chkInd);
            var l5 = Tema.Lbl(gI, "Vigentes hasta:", 140, 26, 100, false);
            l5.Font = Tema.Normal;
            dVig = new DateTimePicker { Left = 244, Top = 24, Width = 110, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            gI.Controls.Add(dVig);
            var l6 = Tema.Lbl(gI, "Plantilla:", 372, 26, 60, false);
            l6.Font = Tema.Normal;
            // The combo lists the text of column 1 of each template. Insertar finds the template
            // again by comparing against that same text.
            cmbPlantilla = Tema.Combo(gI, 434, 24, 300, Cat.Plantillas.Select(p => Cat.G(p, 1)).Cast<object>());
            cmbPlantilla.Font = Tema.Normal;
            var bIns = Tema.Btn(gI, "Insertar", 742, 22, 100, null, 28);
            bIns.Font = Tema.Normal;
            var l7 = Tema.Lbl(gI, "Próxima valoración:", 140, 60, 130, false);
            l7.Font = Tema.Normal;
            dProx = new DateTimePicker { Left = 274, Top = 58, Width = 110, Format = DateTimePickerFormat.Short, Font = Tema.Normal };
            gI.Controls.Add(dProx);
            var lNota = Tema.Lbl(gI, "Fecha en que se revisa si continúa la restricción o se da el alta.", 394, 60, 450, false);
            lNota.Font = Tema.Sub; lNota.ForeColor = Tema.Gris;
            txtInd = Tema.Txt(gI, 14, 90, 830, true, 166);
            txtInd.Font = Tema.Normal;

            var bGuar = Tema.Btn(this, "Guardar y generar documentos", 650, 680, 230, Tema.Verde, 36);
            FirmaElectronica.Casilla(this, this, 650, 648, 240);
            // Starts disabled. The prescription dialog enables it only once the prescription has
            // at least one item.
            chkPermMed = new CheckBox { Text = "Permiso de ingreso de medicamentos (garita)", Left = 20, Top = 648, Width = 330, Height = 24, Enabled = false };
            Controls.Add(chkPermMed);
            new ToolTip().SetToolTip(chkPermMed, "Al guardar, prepara el permiso con los medicamentos de la receta y la fecha de fin del tratamiento, y el correo a garita (sin diagnóstico).");
            var bCan = Tema.Btn(this, "Cancelar", 530, 680, 110, null, 36);
            var bCita = Tema.Btn(this, "Agendar próxima cita", 20, 680, 170, Tema.Azul, 36);
            var bExp = Tema.Btn(this, "Expediente", 196, 680, 100, null, 36);
            bRec = Tema.Btn(this, "Receta", 302, 680, 110, Color.FromArgb(0x00, 0x80, 0x80), 36);
            var bPru = Tema.Btn(this, "Prueba D/A", 418, 680, 104, null, 36);
            new ToolTip().SetToolTip(bPru, "Registrar una prueba de drogas o alcohol a este colaborador");
            // The drug/alcohol test table is synchronized before FormPrueba opens. Any failure is
            // shown instead of propagating.
            bPru.Click += (s, e) => { try { Db.Sincronizar(new[] { "PruebasDeteccion" }); using (var f = new FormPrueba(pac, "SOSPECHA RAZONABLE")) f.ShowDialog(this); }
                catch (Exception ex) { Tema.Error(this, "No se pudo abrir la prueba: " + ex.Message); } };

            bRec.Click += (s, e) =>
            {
                try
                {
                    // The current items and observations go back into FormReceta, so reopening it
                    // continues the same prescription. The diagnosis and CIE code are read at the
                    // moment the button is clicked.
                    using (var f = new FormReceta(pac, h["IESS / DM"], receta, recetaObs, false, txtCie.Text.Trim(), txtDx.Text.Trim()))
                        if (f.ShowDialog(this) == DialogResult.OK)
                        {
                            // On OK all three prescription fields are replaced together.
                            // Cancelling leaves the previous prescription untouched.
                            receta = f.Items; recetaBodega = f.BodegaElegida; recetaObs = f.Observaciones;
                            // For example, two items give "Receta (2)". With zero items the permit
                            // box is unchecked and disabled, so Guardar cannot request a permit
                            // without medicines.
                            bRec.Text = receta.Count > 0 ? "Receta (" + receta.Count + ")" : "Receta";
                            chkPermMed.Enabled = receta.Count > 0;
                            if (receta.Count == 0) chkPermMed.Checked = false;
                        }
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo abrir la farmacia: " + ex.Message); }
            };
            bGuar.Click += (s, e) => Guardar();
            bCan.Click += (s, e) => Close();
            bExp.Click += (s, e) => FormExpediente.Abrir(this, pac.Cedula);
            bCita.Click += (s, e) =>
            {
                // The suggested date is the next-evaluation date when there are indications,
                // otherwise the return-evaluation date when there is rest, otherwise one week from
                // today.
                DateTime prox = chkInd.Checked ? dProx.Value.Date : (chkRep.Checked ? dReint.Value.Date : DateTime.Today.AddDays(7));
                string pend = "Control" + (txtDx.Text.Trim() != "" ? ": " + txtDx.Text.Trim() : "");
                // With rest and no indications, the catalog type whose normalized text is
                // "REINTEGRO" is used, or null if no such type exists. Otherwise the record's own
                // attention type is kept.
                string tc = (chkRep.Checked && !chkInd.Checked)
                    ? Cat.Tipos.FirstOrDefault(t => Txt.Norm(t) == "REINTEGRO")
                    : h["TIPO DE ATENCIÓN"];
                // Scheduling happens independently of saving and only receives the record key. The
                // message reminds the user that the consultation itself still has to be saved.
                using (var f = new FormAgendarCita(pac.Cedula, pac.Nombre, prox, tc, pend, "CONSULTA", h.Clave))
                    if (f.ShowDialog(this) == DialogResult.OK)
                        Tema.Info(this, "Próxima cita agendada. Recuerde guardar la consulta.");
            };

            txtDx.TextChanged += (s, e) => FiltrarDx();
            // The Down arrow moves focus into the suggestions and selects the first one, so the
            // user can pick a diagnosis with the keyboard.
            txtDx.KeyDown += (s, e) => { if (e.KeyCode == Keys.Down && lstDx.Visible && lstDx.Items.Count > 0) { lstDx.Focus(); lstDx.SelectedIndex = 0; } };
            lstDx.Click += (s, e) => ElegirDx();
            lstDx.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) ElegirDx(); };
            // The list stays visible when focus moves into it; otherwise a click on a suggestion
            // would hide the list before the click is handled.
            txtDx.Leave += (s, e) => { if (!lstDx.Focused) lstDx.Visible = false; };

            chkRep.CheckedChanged += (s, e) =>
            {
                // Phone and email fields stay enabled whether or not rest is checked, because they
                // are saved in every case.
                foreach (Control c in gR.Controls)
                    if (c != chkRep && c != txtTel && c != lTel && c != lTelEstado && c != txtCorreo && c != lCor && c != lCorEstado) c.Enabled = chkRep.Checked;
                // A start time is filled in only if empty, so a loaded or typed time is kept.
                if (chkRep.Checked && txtHoraRep.Text == "") txtHoraRep.Text = DateTime.Now.ToString("HH:mm");
                Dias();
            };
            chkInd.CheckedChanged += (s, e) => { foreach (Control c in gI.Controls) if (c != chkInd) c.Enabled = chkInd.Checked; };
            dIni.ValueChanged += (s, e) => { DuracionFija(); Dias(); };
            // Return evaluation is set to the day after the rest ends, e.g. end on the 10th gives
            // the 11th.
            dFin.ValueChanged += (s, e) => { Dias(); dReint.Value = dFin.Value.Date.AddDays(1); };
            cmbTipoRep.SelectedIndexChanged += (s, e) => AplicarTipo(true);
            new ToolTip().SetToolTip(cmbTipoRep, "Tipos de Talento Humano. Los de maternidad y paternidad ponen solos la fecha de fin; los de horas piden las horas.");
            // Changing the validity date moves the next-evaluation date to match it. dProx can
            // still be edited afterwards.
            dVig.ValueChanged += (s, e) => dProx.Value = dVig.Value.Date;
            bIns.Click += (s, e) => Insertar();

            CargarDatos();
            // Initial enable pass. Contact labels are recognised by their text here, so renaming
            // "Teléfono…", "Correo…" or "(falta)" changes which controls stay enabled.
            foreach (Control c in gR.Controls)
                if (c != chkRep && c != txtTel && c != txtCorreo && !(c is Label && (((Label)c).Text.StartsWith("Teléfono") || ((Label)c).Text.StartsWith("Correo") || ((Label)c).Text == "(falta)"))) c.Enabled = chkRep.Checked;
            foreach (Control c in gI.Controls) if (c != chkInd) c.Enabled = chkInd.Checked;
            // The loops above enable dFin together with the rest of its group. These lines keep it
            // disabled in hours mode.
            dFin.Enabled = chkRep.Checked && !porHoras;
            // Subscribed after the first CheckedChanged handler, so it runs after that handler and
            // overrides the dFin enablement set by its loop.
            chkRep.CheckedChanged += (s, e) => dFin.Enabled = chkRep.Checked && !porHoras;
        }

        /// <summary>
        /// Setting values here fires the handlers wired in the constructor. The order matters: dIni
        /// is set before dFin, so the stored end date overwrites any end that DuracionFija computed
        /// when the start changed.
        /// </summary>
        void CargarDatos()
        {
            if (h["PATOLOGÍA"] != "")
            {
                if (!cmbPat.Items.Contains(h["PATOLOGÍA"])) cmbPat.Items.Add(h["PATOLOGÍA"]);
                cmbPat.SelectedItem = h["PATOLOGÍA"];
            }
            // Line breaks are normalized to CRLF so a multiline TextBox shows lines stored with
            // bare LF correctly.
            txtDesc.Text = System.Text.RegularExpressions.Regex.Replace(h["OBSERVACIONES MÉDICAS"], "\r?\n", "\r\n");
            txtDx.Text = h["DIAGNÓSTICO / DESCRIPCIÓN"];
            txtCie.Text = h["CÓDIGO CIE-10"];
            lstDx.Visible = false;
            // Any stored value that Txt.Norm turns into "SI" counts as yes.
            chkRep.Checked = Txt.Norm(h["¿REPOSO?"]) == "SI";
            if (h["TIPO REPOSO"] != "")
            {
                // A stored type no longer in the catalog is added to the combo so it can still be
                // shown and saved.
                if (!cmbTipoRep.Items.Contains(h["TIPO REPOSO"])) cmbTipoRep.Items.Add(h["TIPO REPOSO"]);
                cmbTipoRep.SelectedItem = h["TIPO REPOSO"];
            }
            DateTime da = h.Fecha("INICIO REPOSO"), db = h.Fecha("FIN REPOSO");
            // Missing dates come back as DateTime.MinValue and are replaced by today.
            dIni.Value = da > DateTime.MinValue ? da : DateTime.Today;
            dFin.Value = db > DateTime.MinValue ? db : DateTime.Today;
            txtHoraRep.Text = h["HORA REPOSO"];
            // Called with false after the dates are loaded, so porHoras and the labels are updated
            // without resetting the stored end date or hours.
            AplicarTipo(false);
            // In hours mode the field shows hours from TiposPermiso.Horas instead of the stored
            // day fraction.
            if (porHoras && h.Num("DÍAS REPOSO") > 0) txtDias.Text = TiposPermiso.Horas(h).ToString("0.##");
            chkInd.Checked = Txt.Norm(h["¿REUBICACIÓN / INDICACIÓN?"]) == "SI";
            DateTime dr = h.Fecha("DURACIÓN INDICACIÓN");
            // Without a stored validity date, indications default to one week from today.
            dVig.Value = dr > DateTime.MinValue ? dr : DateTime.Today.AddDays(7);
            txtInd.Text = System.Text.RegularExpressions.Regex.Replace(h["INDICACIONES MÉDICAS"], "\r?\n", "\r\n");
            Dias();
            // Recomputed after everything is loaded, replacing the values the event handlers set
            // along the way.
            dReint.Value = dFin.Value.Date.AddDays(1);
            dProx.Value = dVig.Value.Date;
        }

        /// <summary>
        /// Counts days inclusively: start on the 3rd and end on the 5th gives 3. An end before the
        /// start gives zero or less, which leaves the field blank.
        /// </summary>
        void Dias()
        {
            if (porHoras) return;         // la pusieron a propósito
            int d = (int)(dFin.Value.Date - dIni.Value.Date).TotalDays + 1;
            txtDias.Text = d > 0 ? d.ToString() : "";
        }

        // El tipo dice si es por días o por horas, pone la fecha de fin cuando
        // tiene duración fija, y bloquea el campo que no se usa.
        void AplicarTipo(bool alElegir)
        {
            // With nothing selected the lookup gets an empty string. porHoras still checks the
            // selection separately.
            var t = TiposPermiso.De(Convert.ToString(cmbTipoRep.SelectedItem));
            porHoras = cmbTipoRep.SelectedItem != null && t.Unidad == "HORAS";
            lPaga.Text = t.Paga;
            new ToolTip().SetToolTip(lPaga, t.Paga);
            lDiasRep.Text = porHoras ? "Horas:" : "Días:";
            lHoraRep.Text = porHoras ? "Sale:" : "Hora:";
            txtDias.ReadOnly = !porHoras;
            dFin.Enabled = chkRep.Checked && !porHoras;
            if (porHoras)
            {
                // Hours mode keeps the leave within one day, so the end date and the return
                // evaluation both collapse onto the start date.
                dFin.Value = dIni.Value.Date;
                dReint.Value = dIni.Value.Date;
                // Only a user selection replaces the hours with the type's fixed hours, or clears
                // them. When loading, the stored hours stay.
                if (alElegir) txtDias.Text = t.HorasFijas > 0 ? t.HorasFijas.ToString("0.##") : "";
                if (txtHoraRep.Text.Trim() == "") txtHoraRep.Text = DateTime.Now.ToString("HH:mm");
            }
            else
            {
                // Only a user selection applies the fixed duration, so loading a record keeps its
                // stored end date.
                if (alElegir) DuracionFija();
                Dias();
            }
        }

        /// <summary>
        /// Also runs whenever the start date changes, so a fixed-length type moves its end date
        /// along with the start.
        /// </summary>
        void DuracionFija()
        {
            var t = TiposPermiso.De(Convert.ToString(cmbTipoRep.SelectedItem));
            if (porHoras) { dFin.Value = dIni.Value.Date; return; }
            // The fixed days include the start day: start on the 1st with 3 fixed days gives an
            // end on the 3rd.
            if (t.DiasFijos > 0) dFin.Value = dIni.Value.Date.AddDays(t.DiasFijos - 1);
        }

        void FiltrarDx()
        {
            // Returns unless the user is typing, so text set by CargarDatos or ElegirDx doesn't
            // open the list.
            if (!txtDx.Focused) return;
            string q = Txt.Norm(txtDx.Text);
            string cie;
            // An exact diagnosis-text match fills the CIE code even below the three-character
            // threshold.
            if (Cat.Cie10PorDiag.TryGetValue(txtDx.Text.Trim(), out cie)) txtCie.Text = cie;
            if (q.Length < 3) { lstDx.Visible = false; return; }
            var pal = q.Split(' ');
            // A row matches when every space-separated word of the query appears in its normalized
            // description, or when its code starts with the whole query; e.g. "dolor lumb" needs
            // both words. At most 60 rows are shown.
            var hits = Cat.Cie10.Where(f => { string d = Txt.Norm(f[1]); return pal.All(p => d.Contains(p)) || Txt.Norm(f[0]).StartsWith(q); })
                .Take(60).ToList();
            lstDx.BeginUpdate();
            lstDx.Items.Clear();
            foreach (var f in hits) lstDx.Items.Add(f[0] + "  —  " + f[1]);
            lstDx.EndUpdate();
            lstDx.Visible = hits.Count > 0;
            lstDx.BringToFront();
        }

        void ElegirDx()
        {
            if (lstDx.SelectedItem == null) return;
            // Splits on the same separator FiltrarDx used when building the row: the code comes
            // first and the description second.
            var p = lstDx.SelectedItem.ToString().Split(new[] { "  —  " }, StringSplitOptions.None);
            txtCie.Text = p[0];
            // The text is set while the list has focus, so the resulting FiltrarDx call returns
            // early and does not reopen the list.
            txtDx.Text = p.Length > 1 ? p[1] : p[0];
            lstDx.Visible = false;
            txtDx.Focus();
            // The caret goes to the end so the user can keep typing after the chosen diagnosis.
            txtDx.SelectionStart = txtDx.Text.Length;
        }

        void Insertar()
        {
            var p = Cat.Plantillas.FirstOrDefault(x => Cat.G(x, 1) == Convert.ToString(cmbPlantilla.SelectedItem));
            if (p == null) return;
            string txtPlant = System.Text.RegularExpressions.Regex.Replace(Cat.G(p, 2), "\r?\n", "\r\n");
            // An empty box takes the template as is. Otherwise the template is appended after a
            // blank line, and existing text is kept.
            txtInd.Text = txtInd.Text.Trim() == "" ? txtPlant : txtInd.Text.TrimEnd() + "\r\n\r\n" + txtPlant;
        }

        /// <summary>
        /// r.AlPaciente.Adjuntos already holds the prescription PDF when one was made, because
        /// Guardar adds it before calling this method.
        /// </summary>
        void Enviar(Srv.ResultadoConsulta r, string pdfReceta)
        {
            var extras = r.AlPaciente.Adjuntos;
            // With no generated PDFs and no patient attachments, only a saved message is shown.
            if (r.Pdfs.Count == 0 && extras.Count == 0) { Tema.Info(this, "Consulta guardada."); return; }
            // The other messages in r.Correos are shown in every case before the patient's own
            // message.
            Envios.Mostrar(this, r.Correos);
            if (extras.Count > 0)
            {
                // Al paciente va TODO junto: certificado, receta e indicaciones/permisos.
                if (r.AlPaciente.Para != "") Envios.Mostrar(this, new[] { r.AlPaciente });
                else
                {
                    Tema.Info(this, "El paciente no tiene correo registrado: su certificado, receta e indicaciones quedan guardados en su carpeta y se abren para imprimirlos y entregárselos.");
                    // Each file is opened for printing, and a file that fails to open is skipped
                    // silently. The return below skips the later prompt to open the documents.
                    foreach (string f in extras) try { System.Diagnostics.Process.Start(f); } catch { }
                    if (Tema.Pregunta(this, "¿Enviárselos también por WhatsApp?"))
                        Envios.WhatsAppPaciente(this, r.Paciente, extras, r.Reposo);
                    return;
                }
            }
            // The count includes the prescription: for example, two consultation PDFs plus a
            // prescription report 3 documents.
            if (Tema.Pregunta(this, "Consulta guardada. Se generaron " + (r.Pdfs.Count + (pdfReceta != null ? 1 : 0))
                + " documento(s), guardados en la carpeta del paciente.\n\n¿Abrirlos para imprimir?"))
                foreach (var f in r.Pdfs.Concat(pdfReceta != null ? new[] { pdfReceta } : new string[0]))
                    try { System.Diagnostics.Process.Start(f); } catch { }
        }

        /// <summary>
        /// Writes the phone and email back to the payroll row, but only values that changed. The
        /// email must also pass CorreoValido.
        /// </summary>
        void GuardarTelefono()
        {
            string tel = txtTel.Text.Trim();
            string cor = txtCorreo.Text.Trim();
            bool tieneT = tel != "" && tel != pac.Telefono;
            bool tieneC = Envios.CorreoValido(cor) && cor != pac.Correo;
            if (!tieneT && !tieneC) return;
            try
            {
                // The payroll table is synchronized before the row is read, so the update starts
                // from current data.
                Db.Sincronizar(new[] { "Nomina" });
                var fila = Srv.FilaNomina(pac.Cedula);
                // Without a payroll row the new email is kept only on pac and the new phone is
                // dropped.
                if (fila == null) { if (tieneC) pac.Correo = cor; return; }
                var act = fila.Copia();
                if (tieneT) act.Set("TELEFONO", tel);
                if (tieneC) act.Set("CORREO", cor);
                Db.Guardar(act, false);
                // pac is updated only after Db.Guardar returns. Any exception is caught below, so
                // the consultation save continues either way.
                if (tieneT) pac.Telefono = tel;
                if (tieneC) pac.Correo = cor;
            }
            catch { }
        }

        /// <summary>
        /// Runs in this order: input checks that can abort, writing values into h, then saving and
        /// the follow-up steps. Nothing is persisted until every check has passed.
        /// </summary>
        void Guardar()
        {
            if (cmbPat.SelectedItem == null) { Tema.Error(this, "Seleccione la patología."); return; }
            if (txtDx.Text.Trim() == "") { Tema.Error(this, "Ingrese el diagnóstico."); return; }
            if (chkRep.Checked)
            {
                if (cmbTipoRep.SelectedItem == null) { Tema.Error(this, "Seleccione el tipo de reposo."); return; }
                if (dFin.Value.Date < dIni.Value.Date) { Tema.Error(this, "La fecha fin del reposo no puede ser anterior al inicio."); return; }
                var tReg = TiposPermiso.De(cmbTipoRep.SelectedItem.ToString());
                // Inclusive day count, as in Dias.
                int dias = (int)(dFin.Value.Date - dIni.Value.Date).TotalDays + 1;
                if (porHoras)
                {
                    // In hours mode txtDias holds the hours, measured against an 8-hour working
                    // day.
                    double horas = Tema.Num(txtDias);
                    if (horas <= 0) { Tema.Error(this, "Escriba cuántas horas de permiso (jornada de 8 horas)."); txtDias.Focus(); return; }
                    // For example, 9 hours asks for confirmation, because an hour-based type
                    // should stay under one full day.
                    if (horas >= 8 && !Tema.Pregunta(this, horas + " horas es una jornada completa o más. ¿Guardar así? (si es más de un día, elija un tipo por días)"))
                        return;
                }
                else
                {
                    // A fixed-length type whose dates span a different number of days needs
                    // confirmation, e.g. a 3-day type spread over 5 days.
                    if (tReg.DiasFijos > 0 && dias != (int)tReg.DiasFijos)
                        if (!Tema.Pregunta(this, "El tipo «" + tReg.Nombre + "» corresponde a " + tReg.DiasFijos + " días y el reposo tiene " + dias + ". ¿Guardar así?")) return;
                    // A type whose normalized name contains "DE 1 A 3 DIAS" longer than 3 days
                    // also needs confirmation.
                    if (Txt.Norm(tReg.Nombre).Contains("DE 1 A 3 DIAS") && dias > 3)
                        if (!Tema.Pregunta(this, "«" + tReg.Nombre + "» es para los días 1 a 3 y el reposo tiene " + dias + " días. Talento Humano registra desde el 4.º día como «ENFERMEDAD CON IESS APARTIR DEL 4TO DIA».\n\n¿Guardar así?")) return;
                }
                DateTime fi = dIni.Value.Date, ff = dFin.Value.Date;
                // ReposoCruce.Validar may move the start date through ref or cancel the save. When
                // it moves the start, both pickers are set again, because changing dIni runs
                // DuracionFija, which could otherwise change dFin.
                if (!ReposoCruce.Validar(this, h["CÉDULA"], ref fi, ff, porHoras, h.Clave)) return;
                if (fi != dIni.Value.Date) { dIni.Value = fi; dFin.Value = ff; }
            }
            if (chkInd.Checked && txtInd.Text.Trim() == "") { Tema.Error(this, "Escriba las indicaciones o desmarque la casilla."); return; }
            // The email is checked only when one is typed; an empty email is allowed.
            if (txtCorreo.Text.Trim() != "" && !Envios.CorreoValido(txtCorreo.Text)) { Tema.Error(this, "El correo del paciente no es válido."); txtCorreo.Focus(); return; }

            h.Set("PATOLOGÍA", cmbPat.SelectedItem.ToString());
            h.Set("OBSERVACIONES MÉDICAS", txtDesc.Text.Trim());
            h.Set("DIAGNÓSTICO / DESCRIPCIÓN", txtDx.Text.Trim());
            // An empty CIE code is saved as "No encontrado".
            h.Set("CÓDIGO CIE-10", txtCie.Text.Trim() == "" ? "No encontrado" : txtCie.Text.Trim());
            h.Set("¿REPOSO?", chkRep.Checked ? "SI" : "NO");
            if (chkRep.Checked)
            {
                h.Set("TIPO REPOSO", cmbTipoRep.SelectedItem.ToString());
                h.Set("INICIO REPOSO", dIni.Value.Date);
                // En horas no cruza días: el reposo es dentro de una misma jornada.
                h.Set("FIN REPOSO", porHoras ? dIni.Value.Date : dFin.Value.Date);
                TimeSpan hr;
                // Unparseable time text falls back to the current time of day.
                h.Set("HORA REPOSO", TimeSpan.TryParse(txtHoraRep.Text.Trim(), out hr) ? (object)hr : DateTime.Now.TimeOfDay);
                // Hours are stored as a fraction of an 8-hour day, rounded to 4 decimals: 3 hours
                // gives 0.375. Day-based leave stores the inclusive day count.
                h.Set("DÍAS REPOSO", porHoras
                    ? Math.Round(Tema.Num(txtDias) / 8, 4)
                    : (int)(dFin.Value.Date - dIni.Value.Date).TotalDays + 1);
            }
            else
                foreach (string k in new[] { "TIPO REPOSO", "INICIO REPOSO", "FIN REPOSO", "HORA REPOSO", "DÍAS REPOSO" }) h.Set(k, null);
            h.Set("¿REUBICACIÓN / INDICACIÓN?", chkInd.Checked ? "SI" : "NO");
            h.Set("DURACIÓN INDICACIÓN", chkInd.Checked ? dVig.Value.Date : (DateTime?)null);
            h.Set("INDICACIONES MÉDICAS", chkInd.Checked ? txtInd.Text.Trim() : "");

            try
            {
                Cursor = Cursors.WaitCursor;
                // Contact details are saved before the consultation is closed. Failures there are
                // swallowed.
                GuardarTelefono();
                // If this throws, the outer catch reports it and the form stays open. None of the
                // later steps run.
                var r = Srv.CerrarConsulta(h, Sesion.Usuario);
                // Si falla la farmacia no se pierde la consulta ya guardada.
                string pdfReceta = null;
                Registro recetaCreada = null;
                // A prescription is created only when it has items. Its errors are reported, but
                // the flow goes on.
                if (receta.Count > 0)
                    try
                    {
                        var rec = Farmacia.CrearReceta(pac, h, receta, recetaBodega ?? Farmacia.FarmaciaDe(h["IESS / DM"]), Sesion.Usuario, h["CÓDIGO CIE-10"], h["DIAGNÓSTICO / DESCRIPCIÓN"], recetaObs);
                        recetaCreada = rec;
                        pdfReceta = Farmacia.RecetaPdf(rec);
                    }
                    catch (Exception ex) { Tema.Error(this, "La consulta se guardó, pero no se pudo despachar la receta en farmacia: " + ex.Message); }
                // Seguimiento del caso de la consulta.
                try { Casos.DesdeConsulta(h, chkRep.Checked ? dReint.Value : DateTime.MinValue,
                    chkInd.Checked ? dProx.Value : DateTime.MinValue); }
                catch (Exception ex) { Tema.Error(this, "La consulta se guardó, pero no se pudo crear el seguimiento del caso: " + ex.Message); }
                Cursor = Cursors.Default;
                // The prescription PDF joins the patient's attachments so it is sent or printed
                // together with the certificate.
                if (pdfReceta != null) r.AlPaciente.Adjuntos.Add(pdfReceta);
                Enviar(r, pdfReceta);
                // The medication permit needs both the checkbox and a prescription that was
                // actually created.
                if (chkPermMed.Checked && recetaCreada != null)
                    PermisosEspeciales.DesdeConsulta(this, pac, recetaCreada);
                // Si la atención fue por accidente/incidente/enfermedad profesional,
                // ofrece crear el evento SST.
                string tatt = Txt.Norm(h["TIPO DE ATENCIÓN"]);
                // The SST offer depends on the normalized attention type containing one of these
                // three phrases.
                if (tatt.Contains("ACCIDENTE") || tatt.Contains("INCIDENTE") || tatt.Contains("ENFERMEDAD PROFESIONAL"))
                    if (Tema.Pregunta(this, "Esta atención es de tipo " + h["TIPO DE ATENCIÓN"] + ".\n\n¿Desea registrar ahora el evento en el módulo de accidentes (SST)?"))
                        try { Db.Sincronizar(new[] { "Eventos" }); using (var fe = new FormEvento(null, h)) fe.ShowDialog(this); }
                        catch (Exception ex) { Tema.Error(this, "No se pudo abrir el registro del evento: " + ex.Message); }
                // OK is reported only when CerrarConsulta succeeded. The pharmacy, case, sending
                // and event steps handle their own errors first.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                Tema.Error(this, "No se pudo guardar la consulta: " + ex.Message);
            }
        }
    }
}
