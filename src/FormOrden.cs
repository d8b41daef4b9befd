/*
 * Three Windows Forms dialogs and a small helper class for a clinic's exit orders and crew health
 * checks. FormOrden finds a person among today's Historial rows or in a payroll search, takes the
 * motive, doctor, dates and mail recipients, and then either opens a temporary PDF preview or
 * builds a numbered PDF, registers it and opens an Outlook draft. FormEmbarque takes a visit
 * record, collects a short boarding or landing evaluation, saves the record as attended, updates
 * crew data, may reassign the vessel, and produces a certificate. Embarques classifies visit types
 * and supplies the result lists. FormMotivos returns the extra motives checked besides the
 * principal one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace Calnevex
{
    // Orden de salida: el paciente se busca por cédula o apellido (o entre los agendados de hoy).
    public class FormOrden : Form
    {
        TextBox txtBuscar; CheckBox chkHoy; ListView lv; Label lblSel;
        ComboBox cmbMotivo, cmbMed; TextBox txtDias, txtHora, txtDetalle, txtPara, txtCC;
        DateTimePicker dDesde, dHasta;
        /// <summary>
        /// The chosen patient, set by Elegir or by the second constructor; Generar refuses to run
        /// while it is null.
        /// </summary>
        Paciente sel;

        public FormOrden()
        {
            Tema.Form(this, "Orden de salida", 880, 640);

            Tema.Lbl(this, "Cédula o apellidos:", 16, 16, 130, true);
            txtBuscar = Tema.Txt(this, 150, 14, 300, false, 24);
            chkHoy = new CheckBox { Text = "Solo agendados de hoy", Left = 470, Top = 16, Width = 200, Checked = true };
            Controls.Add(chkHoy);

            lv = new ListView { Left = 16, Top = 48, Width = 848, Height = 190, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
            // Each column spec is "header|width", so "Cédula|95" gives a column titled Cédula that
            // is 95 pixels wide.
            foreach (var c in "Cédula|95;Colaborador|260;Área|170;Empresa|170;Estado|140".Split(';')) lv.Columns.Add(c.Split('|')[0], int.Parse(c.Split('|')[1]));
            Controls.Add(lv);

            lblSel = new Label { Left = 16, Top = 246, Width = 848, Height = 22, Font = Tema.Negrita, ForeColor = Tema.Azul, Text = "(ningún colaborador seleccionado)" };
            Controls.Add(lblSel);

            Tema.Lbl(this, "Motivo:", 16, 280, 70, true);
            cmbMotivo = Tema.Combo(this, 90, 278, 380, Cat.MotivosSalida.Cast<object>(), true);
            Tema.Lbl(this, "Médico:", 490, 280, 60, true);
            cmbMed = Tema.Combo(this, 552, 278, 312, Cat.Activos.Where(p => p.EsMedico).Cast<object>(), true);

            Tema.Lbl(this, "Detalle:", 16, 316, 70, true);
            txtDetalle = Tema.Txt(this, 90, 314, 774, true, 50);

            Tema.Lbl(this, "Desde:", 16, 378, 50, true);
            dDesde = new DateTimePicker { Left = 70, Top = 376, Width = 115, Format = DateTimePickerFormat.Short }; Controls.Add(dDesde);
            Tema.Lbl(this, "Hasta:", 200, 378, 46, true);
            dHasta = new DateTimePicker { Left = 248, Top = 376, Width = 115, Format = DateTimePickerFormat.Short }; Controls.Add(dHasta);
            Tema.Lbl(this, "Días:", 378, 378, 36, true);
            // Starts at 1 because both pickers start on the same date, and CalcDias counts
            // inclusively.
            txtDias = Tema.Txt(this, 416, 376, 50, false, 24); txtDias.Text = "1";
            Tema.Lbl(this, "Hora de salida:", 484, 378, 104, true);
            // Prefilled with the current time as HH:mm, which Generar later parses with
            // TimeSpan.TryParse.
            txtHora = Tema.Txt(this, 590, 376, 70, false, 24); txtHora.Text = DateTime.Now.ToString("HH:mm");

            Tema.Lbl(this, "Para:", 16, 418, 50, true);
            txtPara = Tema.Txt(this, 70, 416, 794, false, 24);
            Tema.Lbl(this, "CC:", 16, 450, 50, true);
            txtCC = Tema.Txt(this, 70, 448, 794, false, 24);

            var bVista = Tema.Btn(this, "Vista previa", 476, 590, 120);
            var bGen = Tema.Btn(this, "Generar y enviar", 604, 590, 150, Tema.Rojo);
            FirmaElectronica.Casilla(this, this, 604, 558);
            var bCerr = Tema.Btn(this, "Cerrar", 762, 590, 102);

            bCerr.Click += (s, e) => Close();
            bVista.Click += (s, e) => Generar(false);
            bGen.Click += (s, e) => Generar(true);
            // If the logged-in user's name matches a listed doctor, that doctor is preselected;
            // otherwise the next line falls back to the first doctor in the list.
            if (Sesion.Usuario != null) { var yo = cmbMed.Items.Cast<Persona>().FirstOrDefault(p => p.Nombre == Sesion.Usuario.Nombre); if (yo != null) cmbMed.SelectedItem = yo; }
            if (cmbMed.SelectedItem == null && cmbMed.Items.Count > 0) cmbMed.SelectedIndex = 0;

            // The list is rebuilt on every keystroke and every toggle of the today filter.
            txtBuscar.TextChanged += (s, e) => Mostrar();
            chkHoy.CheckedChanged += (s, e) => Mostrar();
            lv.SelectedIndexChanged += (s, e) => Elegir();
            dDesde.ValueChanged += (s, e) => CalcDias();
            dHasta.ValueChanged += (s, e) => CalcDias();
            // The first fill waits until the form is shown, after any constructor that chains to
            // this one has set the search fields.
            Shown += (s, e) => Mostrar();
        }

        // Orden de salida de un colaborador ya elegido, sin tener que volver a buscarlo.
        public FormOrden(Paciente p, string motivo, string detalle) : this()
        {
            // Unchecking the filter and writing the cédula fire the handlers wired in the base
            // constructor, so the list is rebuilt before sel is assigned; the explicit assignment
            // keeps this patient chosen even if the search finds nothing.
            chkHoy.Checked = false;
            txtBuscar.Text = p.Cedula;
            sel = p;
            lblSel.Text = p.Nombre + "   |   CI " + p.Cedula + "   |   " + p.Empresa + " / " + p.Area;
            txtPara.Text = Srv.ParaOrden(p);
            txtCC.Text = Srv.CCOrden(p);
            if (!string.IsNullOrEmpty(motivo))
            {
                // A motive that is not in the catalog is added so that it can still be selected.
                if (!cmbMotivo.Items.Contains(motivo)) cmbMotivo.Items.Add(motivo);
                cmbMotivo.SelectedItem = motivo;
            }
            txtDetalle.Text = detalle ?? "";
        }

        /// <summary>
        /// Counts days inclusively: Desde on the 3rd and Hasta on the 5th gives 2 + 1 = 3. When
        /// Hasta is earlier, d is 0 or less and the box keeps its old value; Generar rejects that
        /// range anyway.
        /// </summary>
        void CalcDias() { int d = (int)(dHasta.Value.Date - dDesde.Value.Date).TotalDays + 1; if (d > 0) txtDias.Text = d.ToString(); }

        void Mostrar()
        {
            lv.BeginUpdate(); lv.Items.Clear();
            if (chkHoy.Checked)
            {
                var vistos = new HashSet<string>();
                // Rows are taken highest Version first, so for each cédula the first row kept by
                // the HashSet is the one with the highest Version.
                foreach (var r in Db.T("Historial").Filas.Values.Where(r => r.Fecha("FECHA").Date == DateTime.Today).OrderByDescending(r => r.Version))
                {
                    Paciente p = Srv.PacienteDeCita(r);
                    // HashSet.Add returns false for a cédula already listed, which skips older
                    // rows of the same patient.
                    if (!vistos.Add(p.Cedula)) continue;
                    string q = Txt.Norm(txtBuscar.Text);
                    // An empty query shows everyone; otherwise the cédula must contain the
                    // normalized query or the normalized name must contain it.
                    if (q != "" && !p.Cedula.Contains(q) && !Txt.Norm(p.Nombre).Contains(q)) continue;
                    lv.Items.Add(new ListViewItem(new[] { p.Cedula, p.Nombre, p.Area, p.Empresa, r["STATUS"] + " - " + r["TIPO DE ATENCIÓN"] }) { Tag = p });
                }
            }
            else if (txtBuscar.Text.Trim().Length >= 3)
            {
                // The payroll search is capped at 200 results.
                foreach (Registro r in Srv.BuscarNomina(txtBuscar.Text, 200))
                {
                    Paciente p = Srv.Paciente(r["CEDULA"]);
                    lv.Items.Add(new ListViewItem(new[] { p.Cedula, p.Nombre, p.Area, p.Empresa, "NÓMINA" }) { Tag = p });
                }
            }
            lv.EndUpdate();
            // A single match is selected automatically, which fires Elegir and fills the
            // recipients.
            if (lv.Items.Count == 1) lv.Items[0].Selected = true;
        }

        void Elegir()
        {
            // SelectedIndexChanged also fires when the selection is cleared; returning here keeps
            // the previously chosen patient.
            if (lv.SelectedItems.Count == 0) return;
            sel = lv.SelectedItems[0].Tag as Paciente;
            lblSel.Text = sel.Nombre + "   |   CI " + sel.Cedula + "   |   " + sel.Empresa + " / " + sel.Area;
            txtPara.Text = Srv.ParaOrden(sel);
            txtCC.Text = Srv.CCOrden(sel);
        }

        void Generar(bool enviar)
        {
            // The checks run in order and the first one that fails shows its message and stops.
            if (sel == null) { Tema.Error(this, "Seleccione un colaborador."); return; }
            if (cmbMotivo.SelectedItem == null) { Tema.Error(this, "Seleccione el motivo."); return; }
            if (!(cmbMed.SelectedItem is Persona med)) { Tema.Error(this, "Seleccione el médico."); return; }
            if (!TimeSpan.TryParse(txtHora.Text.Trim(), out TimeSpan hora)) { Tema.Error(this, "Hora de salida inválida (hh:mm)."); return; }
            if (dHasta.Value.Date < dDesde.Value.Date) { Tema.Error(this, "'Hasta' no puede ser anterior a 'Desde'."); return; }

            // Only a real send takes a new OS- key from Db.NuevaClave; a preview gets a fixed
            // label. HoraSalida is today plus the parsed time, so "14:30" becomes today at 14:30.
            // EsReposo is set when the normalized motive contains REPOSO.
            var datos = new DatosOrden
            {
                Numero = enviar ? Db.NuevaClave("OS-") : "(vista previa)",
                Motivo = cmbMotivo.SelectedItem.ToString(),
                Detalle = txtDetalle.Text.Trim(),
                Desde = dDesde.Value.Date, Hasta = dHasta.Value.Date,
                Dias = Tema.Num(txtDias),
                HoraSalida = DateTime.Today + hora,
                EsReposo = Txt.Norm(cmbMotivo.SelectedItem.ToString()).Contains("REPOSO")
            };
            try
            {
                Cursor = Cursors.WaitCursor;
                // When sending, the PDF goes to a path named from the cédula and order number; a
                // preview always writes the same temp file and overwrites it each time.
                string destino = enviar ? Docs.Ruta("OrdenesSalida", sel.Cedula + "_" + datos.Numero)
                    : Path.Combine(Path.GetTempPath(), "CALNEVEX_vista_orden.pdf");
                Docs.OrdenSalida(sel, datos, med, destino);
                // A preview only opens the file in the default viewer; the finally block still
                // restores the cursor.
                if (!enviar) { System.Diagnostics.Process.Start(destino); return; }
                // The order is registered before the mail step, and a mail failure is caught on
                // its own, so a failed Outlook draft leaves the order registered and the success
                // message still appears.
                Srv.RegistrarOrden(sel, datos, med, destino);
                Cursor = Cursors.Default;
                try { Correo.Mostrar(txtPara.Text, txtCC.Text, "Orden de salida - " + sel.Nombre + " - " + datos.Motivo.ToUpperInvariant(), Srv.CuerpoOrden(sel, datos, med), new[] { destino }); }
                catch (Exception e) { Tema.Error(this, "La orden se guardó en PDF, pero no se pudo abrir Outlook: " + e.Message); }
                Tema.Info(this, "Orden " + datos.Numero + " generada y registrada. Revise el correo en Outlook y envíelo.");
            }
            catch (Exception e) { Tema.Error(this, "No se pudo generar la orden: " + e.Message); }
            finally { Cursor = Cursors.Default; }
        }
    }

    // Embarques y desembarques: evaluación médica en formato corto
    // (Problema / Impresión diagnóstica / Recomendaciones).
    public static class Embarques
    {
        /// <summary>
        /// Returns true for any normalized type containing EMBARQUE, which includes DESEMBARQUE;
        /// FormEmbarque therefore decides the direction with EsDesembarque.
        /// </summary>
        public static bool EsEmbarque(string tipo) { var t = Txt.Norm(tipo); return t.Contains("EMBARQUE"); }
        public static bool EsDesembarque(string tipo) => Txt.Norm(tipo).Contains("DESEMBARQUE");
        /// <summary>
        /// FormEmbarque preselects the first entry of whichever list it uses.
        /// </summary>
        public static readonly string[] ResultadosEmbarque = { "BUEN ESTADO DE SALUD - APTO PARA EMBARCAR", "APTO PARA EMBARCAR CON RESTRICCIONES", "NO APTO PARA EMBARCAR" };
        public static readonly string[] ResultadosDesembarque = { "BUEN ESTADO DE SALUD", "CON NOVEDADES DE SALUD - REQUIERE SEGUIMIENTO" };
    }

    public class FormEmbarque : Form
    {
        /// <summary>
        /// cita holds reg.Copia(); Guardar copies it again before writing the result fields.
        /// </summary>
        readonly Registro cita; readonly Paciente pac; readonly bool embarque;
        TextBox tProb, tImp, tRec; ComboBox cRes, cBarco;

        public FormEmbarque(Registro reg)
        {
            cita = reg.Copia();
            pac = Srv.PacienteDeCita(cita);
            // Any type that is not a landing is treated as a boarding.
            embarque = !Embarques.EsDesembarque(cita["TIPO DE ATENCIÓN"]);
            Tema.Form(this, "Evaluación médica de " + (embarque ? "embarque" : "desembarque"), 820, 640);
            var cab = new Panel { Left = 0, Top = 0, Width = 820, Height = 88, BackColor = Color.White };
            cab.Controls.Add(new Label { Text = pac.Nombre + "   ·   " + (embarque ? "EMBARQUE" : "DESEMBARQUE"), Left = 18, Top = 10, Width = 790, Height = 26, Font = new Font("Segoe UI Semibold", 13), ForeColor = Tema.Azul });
            cab.Controls.Add(new Label { Text = "CI " + pac.Cedula + "   ·   " + pac.Puesto + "   ·   " + pac.Area + "   ·   " + pac.Empresa + (pac.Edad > 0 ? "   ·   " + pac.Edad + " años" : ""), Left = 18, Top = 38, Width = 790, Height = 20, ForeColor = Tema.Gris });
            // Blood pressure is shown as TAS/TAD, for example 120/80, and is left blank when TAS
            // is empty.
            string ta = cita["TAS"] != "" ? cita["TAS"] + "/" + cita["TAD"] : "";
            cab.Controls.Add(new Label { Text = "T° " + cita["T°"] + "   TA " + ta + "   FC " + cita["FC"] + "   FR " + cita["FR"] + "   Sat " + cita["SATURACIÓN"] + "%   Peso " + cita["PESO"] + " kg   Talla " + cita["TALLA"] + " cm   IMC " + cita["IMC"], Left = 18, Top = 60, Width = 790, Height = 20, Font = Tema.Negrita });
            Controls.Add(cab);
            // Las embarcaciones vienen de la lista de barcos; se propone la sugerida para el colaborador.
            var barcos = Tripulacion.Barcos();
            Tema.Lbl(this, "Embarcación:", 18, 104, 110, true);
            cBarco = Tema.Combo(this, 130, 102, 300, barcos.Cast<object>(), barcos.Count > 0);
            // Preselects the vessel that Tripulacion suggests for this cédula and direction.
            Ui.Seleccionar(cBarco, Tripulacion.BarcoSugerido(pac.Cedula, barcos, embarque));
            var aviso = Tema.Lbl(this, "(lista de barcos: Administración › Listas › Barcos)", 440, 104, 340, false); aviso.ForeColor = Tema.Gris; aviso.Font = Tema.Sub;
            Tema.Lbl(this, "Resultado:", 18, 140, 110, true);
            cRes = Tema.Combo(this, 130, 138, 450, embarque ? Embarques.ResultadosEmbarque : Embarques.ResultadosDesembarque, true);
            cRes.SelectedIndex = 0;
            Tema.Lbl(this, "Problema:", 18, 176, 110, true);
            tProb = Tema.Txt(this, 130, 174, 664, true, 48);
            tProb.Text = "NO REFIERE NOVEDADES DE SALUD";
            Tema.Lbl(this, "Impresión diagnóstica:", 18, 232, 110, true).Height = 36;
            tImp = Tema.Txt(this, 130, 230, 664, true, 48);
            tImp.Text = "EXAMEN MÉDICO NORMAL";
            Tema.Lbl(this, "Recomendaciones:", 18, 288, 110, true);
            tRec = Tema.Txt(this, 130, 286, 664, true, 250);
            // Line breaks become \r\n so the multiline box shows them; Guardar flattens them back
            // into spaces.
            tRec.Text = Informes.RecomendacionesEmbarque.Replace("\n", "\r\n");
            // Problem and impression are typed in upper case; recommendations keep their case.
            foreach (var t in new[] { tProb, tImp }) t.CharacterCasing = CharacterCasing.Upper;
            var bGuardar = Tema.Btn(this, "Guardar y generar certificado", 574, 588, 220, Tema.Verde);
            FirmaElectronica.Casilla(this, this, 574, 556);
            var bCancel = Tema.Btn(this, "Cancelar", 454, 588, 110);
            bGuardar.Click += (s, e) => Guardar();
            bCancel.Click += (s, e) => Close();
        }

        void Guardar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                Persona u = Sesion.Usuario;
                string resultado = cRes.SelectedItem.ToString();
                // Read from the combo's Text, so a typed vessel name is accepted; it is stored in
                // upper case.
                string barco = cBarco.Text.Trim().ToUpperInvariant();
                if (barco == "")
                {
                    // Sin embarcación el panel de tripulación se queda a ciegas (ni embarque en curso ni buque).
                    if (!Tema.Pregunta(this, "No eligió la embarcación. Sin ella el panel de tripulación no sabrá en qué barco " + (embarque ? "embarca" : "estaba") + ".\n\n¿Guardar igual?")) { Cursor = Cursors.Default; return; }
                }
                // The reassignment question is asked only for a boarding with a vessel; a null
                // answer means the user cancelled, and nothing is saved.
                HashSet<string> reasignar = embarque && barco != ""
                    ? CambiosBarco.Preguntar(this, new[] { new Tripulacion.Linea { Cedula = pac.Cedula, Barco = barco, Movimiento = "EMBARQUE" } })
                    : new HashSet<string>();
                if (reasignar == null) { Cursor = Cursors.Default; return; }
                // Each save attempt works on a fresh copy of cita.
                Registro r = cita.Copia();
                r.Set("STATUS", "ATENDIDO");
                r.Set("MÉDICO", u != null ? u.Iniciales : "");
                r.Set("PATOLOGÍA", "OCUPACIONAL");
                r.Set("CÓDIGO CIE-10", "Z10.0");
                r.Set("DIAGNÓSTICO / DESCRIPCIÓN", "Evaluación médica de " + (embarque ? "embarque" : "desembarque") + ": " + resultado);
                // Observations join vessel, problem, impression and recommendations into one line,
                // leaving out the vessel part when none was chosen.
                r.Set("OBSERVACIONES MÉDICAS", (barco != "" ? "Embarcación: " + barco + ". " : "") + "Problema: " + tProb.Text.Trim() + ". Impresión diagnóstica: " + tImp.Text.Trim() + ". Recomendaciones: " + tRec.Text.Trim().Replace("\r\n", " "));
                r.Set("¿REPOSO?", "NO");
                r.Set("¿REUBICACIÓN / INDICACIÓN?", "NO");
                Db.Guardar(r, false);
                // Errors from the crew update are swallowed, so the certificate is still
                // generated.
                try { Tripulacion.DesdeCertificado(r, barco, embarque, resultado); } catch { }
                // The vessel is changed only when the user confirmed at least one reassignment;
                // the reference is "EMB-C-" plus the saved record's key.
                if (reasignar.Count > 0) try { CambiosBarco.Aplicar(pac.Cedula, barco, "EMB-C-" + r.Clave); }
                                          catch (Exception ex) { Tema.Error(this, "El certificado se guardó, pero no se pudo cambiar el barco asignado: " + ex.Message); }

                // The certificate is built from cita, the copy made before the result fields were
                // written to r.
                string ruta = Informes.CertificadoEmbarque(pac, embarque, barco, resultado, tProb.Text.Trim(), tImp.Text.Trim(), tRec.Text.Trim(), u, cita);
                Cursor = Cursors.Default;
                // Opening the file is optional and any failure to open it is ignored; the dialog
                // closes with OK either way.
                if (Tema.Pregunta(this, "Evaluación guardada y certificado generado:\n" + Path.GetFileName(ruta) + "\n\n¿Abrirlo para imprimir?"))
                    try { System.Diagnostics.Process.Start(ruta); } catch { }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception e) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo guardar: " + e.Message); }
        }
    }

    // Selección de motivos adicionales (los que no son el principal).
    public class FormMotivos : Form
    {
        CheckedListBox l;
        /// <summary>
        /// Stays empty unless Aceptar is pressed; Cancelar closes without setting DialogResult to
        /// OK.
        /// </summary>
        public List<string> Elegidos = new List<string>();
        public FormMotivos(IEnumerable<string> tipos, string principal, IEnumerable<string> yaElegidos)
        {
            Tema.Form(this, "Otros motivos de la misma atención", 380, 460);
            var lb = Tema.Lbl(this, "Motivo principal: " + principal + "\nMarque los motivos adicionales (cada uno queda como una atención en la sala, con el mismo triaje):", 14, 8, 350, false);
            lb.Height = 54;
            l = new CheckedListBox { Left = 14, Top = 66, Width = 350, Height = 330, CheckOnClick = true };
            // The principal motive is left out, and entries already in yaElegidos start checked,
            // matched by exact string.
            foreach (var t in tipos.Where(t => t != principal)) l.Items.Add(t, yaElegidos.Contains(t));
            Controls.Add(l);
            var ok = Tema.Btn(this, "Aceptar", 254, 410, 110, Tema.Verde, 30);
            var ca = Tema.Btn(this, "Cancelar", 134, 410, 110, null, 30);
            // The checked items are read back as strings at the moment Aceptar is pressed.
            ok.Click += (s, e) => { Elegidos = l.CheckedItems.Cast<object>().Select(o => o.ToString()).ToList(); DialogResult = DialogResult.OK; Close(); };
            ca.Click += (s, e) => Close();
        }
    }
}
