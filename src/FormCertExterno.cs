/*
 * A Windows Forms dialog that registers a new external medical certificate, or edits an existing
 * one, for an employee on the payroll. The constructor builds the fields and wires several live
 * helpers: the patient lookup by cédula, the count of rest days and a CIE-10 suggestion list. In
 * edit mode it also fills the fields from the given Registro. Guardar checks the input and lets
 * ReposoCruce.Validar approve or adjust the date range. It then fills a Registro and hands it,
 * with the chosen attachment path, to CertExternos.Guardar. The caller must set Obligatorios
 * before the dialog is shown, because both the Shown handler and Guardar read it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Certificados médicos externos: el que extiende el IESS/MSP o una clínica privada,
    // recibido en la Salud Ocupacional en físico o en PDF/foto.
    public class FormCertExterno : Form
    {
        /// <summary>
        /// reg is null when creating a new certificate. pac is reassigned on every change of the
        /// cédula text. archivo stays null unless a file is picked in this dialog session.
        /// </summary>
        readonly Registro reg; Paciente pac; string archivo;
        TextBox tC, tInst, tMed, tCie, tDx, tObs;
        Label lN, lArch, lDias; ComboBox cEm, cCont; DateTimePicker dRec, dI, dF; CheckBox chkVal; ListBox lst;
        /// <summary>Nombres de los campos que el PEDIDO exige llenar: así un autorizador solo verifica el médico/especialidad, sin tener que diagnosticar.</summary>
        public string[] Obligatorios = new string[0];
        public FormCertExterno(Registro r)
        {
            reg = r;
            Tema.Form(this, r == null ? "Registrar certificado médico externo" : "Certificado externo " + r.Clave, 700, 560);
            Tema.Lbl(this, "Cédula:", 16, 18, 90, true);
            tC = Tema.Txt(this, 120, 16, 150, false, 24);
            Button bB = Tema.Btn(this, "Buscar por nombre...", 280, 14, 170, null, 28);
            bB.Click += (s, e) => { using(var f = new FormBuscar("")) if (f.ShowDialog(this)==DialogResult.OK) tC.Text = f.CedulaElegida; };
            lN = Tema.Lbl(this, "", 16, 48, 660, false); lN.Font = Tema.Negrita; lN.ForeColor = Tema.Azul;
            // The lookup runs only when the normalized cédula has exactly 10 characters. Otherwise
            // pac becomes null, which makes Guardar reject a new certificate.
            tC.TextChanged += (s, e) => { string ced = Txt.Cedula(tC.Text); pac = ced.Length == 10 ? Srv.Paciente(ced) : null;
                lN.Text = pac != null ? pac.Nombre + "  ·  " + pac.Puesto + "  ·  " + pac.Area + "  ·  " + pac.Empresa : (ced.Length == 10 ? "No está en la nómina" : ""); };

            Tema.Lbl(this, "Emitido por:", 16, 82, 100, true);
            cEm = Tema.Combo(this, 120, 80, 170, CertExternos.Emisores, true);
            Tema.Lbl(this, "Institución:", 306, 82, 90, true);
            tInst = Tema.Txt(this, 398, 80, 282, false, 24); tInst.CharacterCasing = CharacterCasing.Upper;
            Tema.Lbl(this, "Médico que firma:", 16, 116, 120, true);
            tMed = Tema.Txt(this, 140, 114, 300, false, 24); tMed.CharacterCasing = CharacterCasing.Upper;
            Tema.Lbl(this, "Recibido:", 456, 116, 70, true);
            dRec = new DateTimePicker { Left = 528, Top = 114, Width = 152, Format = DateTimePickerFormat.Short }; Controls.Add(dRec);

            Tema.Lbl(this, "Reposo desde:", 16, 152, 110, true);
            dI = new DateTimePicker { Left = 130, Top = 150, Width = 120, Format = DateTimePickerFormat.Short }; Controls.Add(dI);
            Tema.Lbl(this, "hasta:", 262, 152, 50, true);
            dF = new DateTimePicker { Left = 314, Top = 150, Width = 120, Format = DateTimePickerFormat.Short }; Controls.Add(dF);
            lDias = Tema.Lbl(this, "", 446, 152, 230, false); lDias.ForeColor = Tema.Azul;
            // The count includes both ends: 1 to 3 of a month gives 2 days of difference plus 1,
            // so 3 days, with the return to work on the 4th. An end date before the start gives d
            // of 0 or less, which shows the warning in red.
            EventHandler ev = (s, e) => { int d = (int)(dF.Value.Date - dI.Value.Date).TotalDays + 1;
                lDias.Text = d > 0 ? d + " día(s) · reintegro " + dF.Value.AddDays(1).ToString("dd/MM/yyyy") : "La fecha final es anterior al inicio";
                lDias.ForeColor = d > 0 ? Tema.Azul : Tema.Rojo; };
            dI.ValueChanged += ev; dF.ValueChanged += ev;

            Tema.Lbl(this, "CIE-10:", 16, 188, 60, true);
            tCie = Tema.Txt(this, 80, 186, 90, false, 24); tCie.CharacterCasing = CharacterCasing.Upper;
            Tema.Lbl(this, "Diagnóstico:", 182, 188, 90, true);
            tDx = Tema.Txt(this, 274, 186, 406, false, 24);

            // Buscador de diagnósticos (como el reposo): el médico puede escribir «neumonía» y verlo.
            lst = new ListBox { Left = 274, Top = 212, Width = 406, Height = 120, Visible = false, IntegralHeight = false };
            // BringToFront lets the suggestion list cover the Contingencia combo and the checkbox
            // that sit under the diagnosis box.
            Controls.Add(lst); lst.BringToFront();
            tDx.TextChanged += (s, e) => Filtrar();
            tDx.KeyDown += (s, e) => { if (e.KeyCode == Keys.Down && lst.Visible && lst.Items.Count > 0) { lst.Focus(); lst.SelectedIndex = 0; } };
            lst.Click += (s, e) => Elegir();
            lst.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) Elegir(); };
            // The list is hidden on leaving the box, unless focus moved into the list itself. That
            // exception lets the Down-arrow handler above pass focus to the list without closing
            // it.
            tDx.Leave += (s, e) => { if (!lst.Focused) lst.Visible = false; };
            // When the typed code matches a catalogue code after normalization, its description is
            // copied in, but only if the diagnosis box is still empty. Text the user already typed
            // is never overwritten.
            tCie.Leave += (s, e) => { string[] h = Cat.Cie10.FirstOrDefault(x => Txt.Norm(x[0]) == Txt.Norm(tCie.Text)); if (h != null && tDx.Text.Trim() == "") tDx.Text = h[1]; };

            Tema.Lbl(this, "Contingencia:", 16, 224, 100, true);
            cCont = Tema.Combo(this, 120, 222, 300, Cat.TiposReposo.Cast<object>(), true);
            chkVal = new CheckBox { Text = "Validado por el médico ocupacional (certificado auténtico y pertinente)", Left = 16, Top = 260, Width = 660 };
            Controls.Add(chkVal);
            {
                Button bA = Tema.Btn(this, "Adjuntar escaneo o foto...", 16, 292, 210, null, 30);
                lArch = Tema.Lbl(this, "", 236, 298, 444, false); lArch.ForeColor = Tema.Gris;
                bA.Click += (s, e) => { using (var d = new OpenFileDialog { Title = "Certificado escaneado o fotografiado", Filter = "Documentos e imágenes|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff|Todos|*.*" })
                        if (d.ShowDialog(this) == DialogResult.OK) { archivo = d.FileName; lArch.Text = Path.GetFileName(archivo); } };

                Tema.Lbl(this, "Observaciones:", 16, 334, 120, true);
                tObs = Tema.Txt(this, 16, 358, 664, true, 120);

                Button bG = Tema.Btn(this, "Guardar", 560, 506, 120, Tema.Verde, 34); bG.Click += (s, e) => Guardar();
                Button b0 = Tema.Btn(this, "Cancelar", 440, 506, 110, null, 34); b0.Click += (s, e) => Close();

                if (r != null)
                {
                    // Setting tC.Text fires the cédula handler, so pac is looked up again from the
                    // stored cédula. The field is then locked, so an edit can't move the
                    // certificate to another person.
                    tC.Text = r["CEDULA"]; tC.ReadOnly = true; bB.Enabled = false;
                    Ui.Seleccionar(cEm, r["EMISOR"]); tInst.Text = r["INSTITUCION"]; tMed.Text = r["MEDICO_EMISOR"];
                    if (Seg.HayFecha(r.Fecha("FECHA_RECEPCION"))) dRec.Value = r.Fecha("FECHA_RECEPCION");
                    dI.Value = r.Fecha("FECHA_INICIO"); dF.Value = r.Fecha("FECHA_FIN");
                    tCie.Text = r["CIE10"]; tDx.Text = r["DIAGNOSTICO"];
                    Ui.Seleccionar(cCont, r["CONTINGENCIA"]); chkVal.Checked = r["VALIDADO"] == "SI";
                    tObs.Text = r["OBSERVACIONES"]; lArch.Text = r["ARCHIVO"] != "" ? Path.GetFileName(r["ARCHIVO"]) : "";
                    // If the stored cédula is no longer in the payroll, the header shows the name,
                    // area and company saved in the record instead.
                    if (pac == null) lN.Text = r["COLABORADOR"] + "  ·  " + r["AREA"] + "  ·  " + r["EMPRESA"];
                }
                else { cEm.SelectedIndex = 0; dF.Value = DateTime.Today.AddDays(2); }
                // The day count is refreshed once by hand. ValueChanged doesn't fire when a picker
                // keeps the value it already had.
                ev(null, null);
                // Filling tDx above goes through Filtrar, so the list is hidden again to make sure
                // the dialog opens without suggestions.
                lst.Visible = false;
                // El pedido manda: resalta en amarillo lo que se exige llenar (ej.: médico para que el autorizador verifique solo el reposo).
                Shown += (s, e) => { Color manda = Color.FromArgb(255, 242, 170);
                    // The highlighting is done in Shown rather than in the constructor, so
                    // Obligatorios may be assigned after construction as long as it happens before
                    // the form is displayed.
                    if (Array.Exists(Obligatorios, x => x == "DIAGNOSTICO")) { tDx.BackColor = manda; tCie.BackColor = manda; }
                    if (Array.Exists(Obligatorios, x => x == "MEDICO")) tMed.BackColor = manda;
                    if (Array.Exists(Obligatorios, x => x == "EMISOR")) cEm.BackColor = manda; };
            }
        }

        // Buscador de diagnósticos CIE-10 (por código o por palabra, sin tildes).
        void Filtrar()
        {
            // The search runs only while the user is typing in the box. Programmatic text changes,
            // such as loading a record or Elegir writing the choice before refocusing, don't
            // reopen the list.
            if (!tDx.Focused) return;
            string q = Txt.Norm(tDx.Text);
            // A query shorter than 3 characters hides the list, so one or two letters don't match
            // most of the catalogue.
            if (q.Length < 3) { lst.Visible = false; return; }
            var pal = q.Split(' ');
            var hits = new List<string[]>();
            foreach (string[] f in Cat.Cie10)
            {
                string d = Txt.Norm(f[1]);
                bool ok = true;
                // A row matches when every word of the query appears somewhere in its normalized
                // description, in any order. For example, «neumonia bacter» matches a description
                // that contains both words.
                foreach (string p in pal) if (!d.Contains(p)) { ok = false; break; }
                // Rows that fail the word test still match when their code starts with the whole
                // query, for example «j18» against code J18.9. At most 60 hits are kept.
                if (!ok && !Txt.Norm(f[0]).StartsWith(q)) continue;
                hits.Add(f); if (hits.Count >= 60) break;
            }
            lst.BeginUpdate(); lst.Items.Clear();
            foreach (string[] f in hits) lst.Items.Add(f[0] + "  —  " + f[1]);
            lst.EndUpdate();
            lst.Visible = hits.Count > 0; lst.BringToFront();
        }
        void Elegir()
        {
            if (lst.SelectedItem == null) return;
            // The item is split on the same two-space, dash, two-space separator used to build it
            // in Filtrar. The code goes to the CIE-10 box and the rest to the diagnosis box.
            string[] p = lst.SelectedItem.ToString().Split(new[] { "  —  " }, StringSplitOptions.None);
            tCie.Text = p[0];
            tDx.Text = p.Length > 1 ? p[1] : p[0];
            lst.Visible = false; tDx.Focus();
        }

        void Guardar()
        {
            // A new certificate needs a payroll patient. An edit relies on the cédula stored in
            // reg instead.
            if (reg == null && pac == null) { Tema.Error(this, "Ingrese la cédula de un colaborador de la nómina."); return; }
            if (dF.Value.Date < dI.Value.Date) { Tema.Error(this, "La fecha final del reposo es anterior al inicio."); return; }
            if (tDx.Text.Trim() == "") { Tema.Error(this, "Escriba el diagnóstico del certificado."); return; }
            if (cCont.SelectedItem == null) { Tema.Error(this, "Elija la contingencia."); return; }
            // These extra checks apply only to the names listed in Obligatorios. An emitter of
            // "OTRO" counts as not chosen.
            if (Array.Exists(Obligatorios, x => x == "DIAGNOSTICO") && (tCie.Text.Trim() == "" || tDx.Text.Trim().Length < 3))
            { Tema.Error(this, "Escriba el CIE-10 y el diagnóstico del certificado."); return; }
            if (Array.Exists(Obligatorios, x => x == "MEDICO") && tMed.Text.Trim() == "")
            { Tema.Error(this, "Escriba el médico (y su especialidad) que firma el certificado."); return; }
            if (Array.Exists(Obligatorios, x => x == "EMISOR") && (cEm.SelectedItem == null || Convert.ToString(cEm.SelectedItem) == "OTRO"))
            { Tema.Error(this, "Elija quién emitió el certificado (IESS, MSP o clínica privada)."); return; }
            string ced = reg != null ? reg["CEDULA"] : pac.Cedula;
            DateTime di = dI.Value.Date, dff = dF.Value.Date;
            // di is passed by reference, and Validar may move the start date. A false result
            // cancels the save, leaving the dialog open.
            if (!ReposoCruce.Validar(this, ced, ref di, dff, false, reg != null ? reg.Clave : null)) return;
            if (di != dI.Value.Date) { dI.Value = di; dF.Value = dff; }     // si se compactó el 1 + incapacidades, se ve el rango real
            try
            {
                Cursor = Cursors.WaitCursor;
                // For an edit, c starts from the row held in CertExternos.T.Filas under the same
                // key, with reg as the fallback when that key is missing.
                Registro c;
                if (reg == null)
                {
                    // New certificates get a key with the "CEX-" prefix. The employee's name,
                    // company, area and post are saved as they are at this moment.
                    c = CertExternos.T.Nuevo(Farmacia.NuevaClave("CEX-"));
                    c.Set("CEDULA", pac.Cedula); c.Set("COLABORADOR", pac.Nombre); c.Set("EMPRESA", pac.Empresa);
                    c.Set("AREA", pac.Area); c.Set("PUESTO", pac.Puesto);
                }
                else c = CertExternos.T.Filas.TryGetValue(reg.Clave, out var aN) ? aN.Copia() : reg.Copia();

                c.Set("FECHA_RECEPCION", dRec.Value.Date); c.Set("EMISOR", Convert.ToString(cEm.SelectedItem));
                c.Set("INSTITUCION", tInst.Text.Trim()); c.Set("MEDICO_EMISOR", tMed.Text.Trim());
                c.Set("FECHA_INICIO", dI.Value.Date); c.Set("FECHA_FIN", dF.Value.Date);
                c.Set("CIE10", tCie.Text.Trim()); c.Set("DIAGNOSTICO", tDx.Text.Trim().ToUpperInvariant());
                c.Set("CONTINGENCIA", Convert.ToString(cCont.SelectedItem));
                c.Set("OBSERVACIONES", tObs.Text.Trim());
                // VALIDADO_POR is written only when the record goes from not validated to
                // validated, so saving again keeps the first validator. Unchecking the box clears
                // both fields.
                if (chkVal.Checked && c["VALIDADO"] != "SI") { c.Set("VALIDADO", "SI"); c.Set("VALIDADO_POR", Sesion.Usuario != null ? Sesion.Usuario.Iniciales : ""); }
                if (!chkVal.Checked) { c.Set("VALIDADO", "NO"); c.Set("VALIDADO_POR", ""); }

                // The dialog returns OK and closes only if saving doesn't throw. An error restores
                // the cursor and keeps the form open with the message.
                CertExternos.Guardar(c, archivo);
                Cursor = Cursors.Default;
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }
}
