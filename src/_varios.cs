/*
 * Edits one special permit (medication entry, diet or a generic type) in a Windows Forms dialog,
 * validates it in Guardar and saves it through PermisosEspeciales, then can build a PDF and
 * prepare an email. The form reads from and writes to the Registro passed in by the caller, and
 * fields are copied into it only after every check passes. The record key r.Clave is used both for
 * the attachment copy and to find the saved row again. Modulos lazily reads and caches one
 * configuration flag and offers a small dialog to change it. DatosInstalacion is a plain holder of
 * installation settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormPermisoEspecial : Form
    {
        /// <summary>
        /// The record being edited. The constructor loads the controls from it and only Guardar
        /// writes back to it, so the caller sees the changes in this same object.
        /// </summary>
        Registro r;
        bool nuevo;
        /// <summary>
        /// Taken from r["TIPO"]. It picks which of the three layouts is built (medication, diet or
        /// generic) and which checks Guardar applies.
        /// </summary>
        string tipo;
        Label lblTrab;
        /// <summary>
        /// cmbOrigen is created only for the medication type and cmbDieta only for diet; the other
        /// stays null, so any code using them must test the type first.
        /// </summary>
        ComboBox cmbMotivo, cmbOrigen, cmbDieta;
        /// <summary>
        /// txtDias exists only in the medication layout, which is why the dDesde handler tests it
        /// for null; txtDetalle is null in the diet layout.
        /// </summary>
        TextBox txtDetalle, txtDias, txtArchivo, txtObs;
        DateTimePicker dDesde, dHasta;
        CheckBox chkCorreo, chkPdf;
        /// <summary>
        /// Stays null until a file is chosen. Guardar copies a file only when this is set, so
        /// without a new choice the stored ARCHIVO is kept.
        /// </summary>
        string archivoNuevo;

        /// <summary>
        /// Lays the controls out top-down with a running y offset. Each section adds its height to
        /// y, and the final y sets ClientSize, so a new control must also advance y. A non-empty
        /// aviso is shown in red above the checkboxes.
        /// </summary>
        public FormPermisoEspecial(Registro reg, bool esNuevo, string aviso)
        {
            r = reg; nuevo = esNuevo; tipo = r["TIPO"];
            bool IM = tipo == "INGRESO MEDICAMENTOS";
            bool DIETA = tipo == "DIETA";
            Tema.Form(this, (nuevo ? "Nuevo permiso: " : "Permiso: ") + PermisosEspeciales.Nombre(tipo), 760, 640);

            int y = 16;
            Tema.Lbl(this, "Trabajador:", 20, y, 100, true);
            lblTrab = Tema.Lbl(this, "", 124, y, 500, false);
            lblTrab.ForeColor = Tema.Azul; lblTrab.Font = Tema.Negrita;
            Button bt = Tema.Btn(this, "Buscar...", 636, y - 2, 104, null);
            // The worker can be chosen only on a new record with no RECETA; otherwise the worker
            // is fixed.
            bt.Enabled = nuevo && r["RECETA"] == "";
            y += 26;
            Label lDat = Tema.Lbl(this, "", 124, y, 616, false);
            lDat.ForeColor = Tema.Gris; lDat.Font = Tema.Sub;
            // Redraws both worker labels from r. It runs once here and again after the search
            // fills r, so the labels always show what the record holds.
            System.Action pintarTrab = () =>
            {
                lblTrab.Text = r["TRABAJADOR"] != "" ? r["TRABAJADOR"] + "  ·  CI " + Txt.Cedula(r["CEDULA"]) : "(elija el trabajador)";
                lDat.Text = r["EMPRESA"] + (r["AREA"] != "" ? "  ·  " + r["AREA"] : "") + (r["PUESTO"] != "" ? "  ·  " + r["PUESTO"] : "");
            };
            pintarTrab();
            bt.Click += (s, e) =>
            {
                using (FormBuscar f = new FormBuscar(""))
                    if (f.ShowDialog(this) == DialogResult.OK)
                    {
                        Paciente p = Srv.Paciente(f.CedulaElegida);
                        if (p == null) { Tema.Error(this, "No se encontró el colaborador en la nómina."); return; }
                        PermisosEspeciales.PonerPaciente(r, p);
                        pintarTrab();
                        // Only a warning: a second active permit of the same type can still be
                        // created. The date shown is HASTA of the last entry in the returned list.
                        List<Registro> mismo = PermisosEspeciales.Activos(p.Cedula, tipo);
                        if (mismo.Count > 0)
                            Tema.Info(this, "Atención: " + p.Nombre + " ya tiene un permiso de este tipo activo hasta el " + Seg.F(mismo.Last().Fecha("HASTA")) + ".\nSi es una ampliación, puede editar ese permiso en lugar de crear otro.");
                    }
            };

            y += 32;
            Tema.Lbl(this, "Motivo:", 20, y, 100, true);
            string[] motivos;
            if (IM) motivos = new[] { "Tratamiento prescrito en el dispensario médico", "Tratamiento prescrito por médico externo", "Medicación de uso continuo" };
            else if (DIETA) motivos = new[] { "Indicación médica temporal", "Indicación médica permanente", "Control nutricional" };
            else motivos = new[] { "Horario prolongado", "Condición de salud", "Indicación médica temporal" };
            cmbMotivo = Tema.Combo(this, 124, y, 616, motivos, false);
            cmbMotivo.Text = r["MOTIVO"];
            y += 28;
            Label lblMot = Tema.Lbl(this, DIETA
                ? "Motivo general, sin diagnóstico. No va en el correo: este lleva solo el tipo de dieta y la vigencia."
                : "El motivo es para su control: no va en el correo a garita. No escriba diagnósticos.", 124, y, 616, false);
            lblMot.Font = Tema.Sub; lblMot.ForeColor = Tema.Gris;
            y += 28;

            if (IM)
            {
                Tema.Lbl(this, "Origen:", 20, y, 100, true);
                cmbOrigen = Tema.Combo(this, 124, y, 200, PermisosEspeciales.Origenes, true);
                Ui.Seleccionar(cmbOrigen, r["ORIGEN"]);
                // The origin is locked when the permit comes from a prescription, and the
                // prescription number is shown beside it instead.
                cmbOrigen.Enabled = r["RECETA"] == "";
                if (r["RECETA"] != "") { Label lrec = Tema.Lbl(this, "Receta " + r["RECETA"], 336, y, 400, false); lrec.ForeColor = Tema.Gris; }
                y += 34;
                Tema.Lbl(this, "Medicamentos:", 20, y, 100, true);
                Label lblMed = Tema.Lbl(this, "Uno por línea:  nombre | dosis e indicación   (p. ej. «Losartán 50 mg | 1 tableta cada día por 30 días»)", 124, y, 616, false);
                lblMed.Font = Tema.Sub; lblMed.ForeColor = Tema.Gris;
                y += 24;
                txtDetalle = Tema.Txt(this, 124, y, 616, true, 110);
                txtDetalle.Text = r["DETALLE"];
                y += 118;
                Tema.Lbl(this, "Duración (días):", 20, y, 104, true);
                txtDias = Tema.Txt(this, 124, y, 60);
                Button btDias = Tema.Btn(this, "Calcular desde las indicaciones", 192, y - 2, 230, null);
                Label lblFin = Tema.Lbl(this, "«Hasta» = desde + días − 1", 432, y, 300, false);
                lblFin.Font = Tema.Sub; lblFin.ForeColor = Tema.Gris;
                btDias.Click += (s, e) =>
                {
                    // Each parsed line gives m[0] as the name and m[1] as the indication.
                    // DuracionDias reads "indication name" and the longest result wins, so lines
                    // giving 7 and 30 days yield 30. An empty list becomes 0 through
                    // DefaultIfEmpty, which shows the message.
                    int dias = PermisosEspeciales.Medicamentos(txtDetalle.Text)
                        .Select(m => PermisosEspeciales.DuracionDias(m[1] + " " + m[0])).DefaultIfEmpty(0).Max();
                    if (dias == 0) { Tema.Info(this, "Las indicaciones no dicen la duración (por ejemplo «por 7 días»). Escriba los días o elija la fecha «hasta»."); return; }
                    txtDias.Text = dias.ToString();
                };
                // A whole number from 1 to 365 ticks Hasta and sets it to desde + d − 1, so 30
                // days from the 1st ends on the 30th. Any other text leaves Hasta as it is.
                txtDias.TextChanged += (s, e) =>
                {
                    int d;
                    if (int.TryParse(txtDias.Text.Trim(), out d) && d > 0 && d <= 365)
                    {
                        dHasta.Checked = true;
                        dHasta.Value = dDesde.Value.Date.AddDays(d - 1);
                    }
                };
                y += 34;
            }
            else if (DIETA)
            {
                Tema.Lbl(this, "Tipo de dieta:", 20, y, 100, true);
                List<string> dietas;
                // If reading the editable list fails for any reason, the built-in defaults are
                // used so the form still opens.
                try { dietas = PermisosEspeciales.TiposDieta(); } catch { dietas = PermisosEspeciales.DietasDefecto.ToList(); }
                cmbDieta = Tema.Combo(this, 124, y, 360, dietas.Cast<object>(), true);
                // For diet the chosen type is stored in DETALLE, so the stored value preselects it
                // here.
                Ui.Seleccionar(cmbDieta, r["DETALLE"]);
                Label lblEd = Tema.Lbl(this, "Lista editable en Administración › Listas", 494, y, 250, false);
                lblEd.Font = Tema.Sub; lblEd.ForeColor = Tema.Gris;
                y += 36;
            }
            else
            {
                Tema.Lbl(this, "Detalle:", 20, y, 100, true);
                txtDetalle = Tema.Txt(this, 124, y, 616, true, 50);
                txtDetalle.Text = r["DETALLE"];
                Label lblOj = Tema.Lbl(this, "Opcional (p. ej. «refrigerio a media jornada»). No va en el correo a garita.", 124, y + 52, 616, false);
                lblOj.Font = Tema.Sub; lblOj.ForeColor = Tema.Gris;
                y += 80;
            }

            Tema.Lbl(this, "Desde:", 20, y, 100, true);
            dDesde = new DateTimePicker { Left = 124, Top = y, Width = 120, Format = DateTimePickerFormat.Short };
            Controls.Add(dDesde);
            DateTime d0 = r.Fecha("DESDE");
            // Seg.HayFecha decides whether the stored date counts as set; if not, today is used.
            dDesde.Value = Seg.HayFecha(d0) ? d0.Date : DateTime.Today;
            Tema.Lbl(this, "Hasta:", 262, y, 50, true);
            dHasta = new DateTimePicker { Left = 316, Top = y, Width = 140, Format = DateTimePickerFormat.Short, ShowCheckBox = true };
            Controls.Add(dHasta);
            DateTime d1 = r.Fecha("HASTA");
            // With no stored end date the picker starts unchecked, and Guardar rejects an
            // unchecked Hasta.
            if (Seg.HayFecha(d1)) { dHasta.Value = d1.Date; dHasta.Checked = true; }
            else { dHasta.Value = dDesde.Value; dHasta.Checked = false; }
            Label lblHasta = Tema.Lbl(this, "inclusive; después pasa solo a VENCIDO", 466, y, 280, false);
            lblHasta.Font = Tema.Sub; lblHasta.ForeColor = Tema.Gris;
            // Keeps the duration when the start moves: with 10 days and Desde moved to the 5th,
            // Hasta becomes the 14th. Unlike the TextChanged handler, this one has no 365 limit
            // and does not tick Hasta.
            dDesde.ValueChanged += (s, e) =>
            {
                int d;
                if (txtDias != null && int.TryParse(txtDias.Text.Trim(), out d) && d > 0)
                    dHasta.Value = dDesde.Value.Date.AddDays(d - 1);
            };
            y += 36;
            Tema.Lbl(this, "Adjunto:", 20, y, 100, true);
            txtArchivo = Tema.Txt(this, 124, y, 410); txtArchivo.ReadOnly = true;
            txtArchivo.Text = r["ARCHIVO"];
            Button bAdj = Tema.Btn(this, "Adjuntar...", 542, y - 2, 96, null);
            Button bVer = Tema.Btn(this, "Ver", 644, y - 2, 96, null);
            new ToolTip().SetToolTip(bAdj, "Foto o PDF de la receta externa (u otro respaldo). Se copia a Documentos\\Permisos\\Adjuntos.");
            bAdj.Click += (s, e) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Receta (foto o PDF)|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.heic|Todos los archivos|*.*" })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // Only remembers the path. The copy into the attachments folder happens in
                        // Guardar after validation, so cancelling the form copies nothing.
                        archivoNuevo = dlg.FileName;
                        txtArchivo.Text = dlg.FileName;
                    }
            };
            // Opens whatever path is shown, either the newly chosen file or the stored ARCHIVO,
            // but only if it exists on disk.
            bVer.Click += (s, e) => { if (txtArchivo.Text != "" && File.Exists(txtArchivo.Text)) Ui.Abrir(txtArchivo.Text); };
            y += 36;
            Tema.Lbl(this, "Observaciones:", 20, y, 100, true);
            txtObs = Tema.Txt(this, 124, y, 616, true, 44);
            txtObs.Text = r["OBSERVACIONES"];
            y += 52;

            if (!string.IsNullOrEmpty(aviso))
            {
                Label la = Tema.Lbl(this, aviso, 124, y, 616, false);
                la.ForeColor = Tema.Rojo; la.Font = Tema.Negrita; la.Height = 36;
                y += 36;
            }
            // Preparing the email is pre-ticked only for new permits.
            chkCorreo = new CheckBox { Text = DIETA ? "Preparar el correo a Trabajo Social / comedor al guardar" : "Preparar el correo a garita al guardar (copia al dispensario)", Left = 124, Top = y, Width = 420, Checked = nuevo };
            Controls.Add(chkCorreo);
            y += 26;
            chkPdf = new CheckBox { Text = "Generar el PDF del permiso (con QR y firma) para que el trabajador lo muestre", Left = 124, Top = y, Width = 520 };
            Controls.Add(chkPdf);
            // Places the electronic-signature option under the PDF checkbox; the 60-pixel step
            // that follows covers both rows.
            FirmaElectronica.Casilla(this, this, 124, y + 26, 240);
            y += 60;
            Button bOk = Tema.Btn(this, "Guardar", 610, y, 130, Tema.Verde, 36);
            Button bNo = Tema.Btn(this, "Cancelar", 470, y, 130, null, 36);
            bOk.Click += (s, e) => Guardar();
            bNo.Click += (s, e) => Close();
            ClientSize = new Size(760, y + 52);
        }

        /// <summary>
        /// Runs the checks in order and returns at the first failure without touching r; some
        /// checks are questions the user can confirm to go on. Only when all pass are the values
        /// written, saved and the list invalidated, and then the PDF and email are handled.
        /// </summary>
        void Guardar()
        {
            bool IM = tipo == "INGRESO MEDICAMENTOS";
            bool DIETA = tipo == "DIETA";
            if (r["CEDULA"] == "") { Tema.Error(this, "Elija el trabajador."); return; }
            if (cmbMotivo.Text.Trim() == "") { Tema.Error(this, "Escriba el motivo."); cmbMotivo.Focus(); return; }
            // A motive that looks like a diagnosis is kept only if the user confirms it.
            if (PermisosEspeciales.PareceDiagnostico(cmbMotivo.Text) && !Tema.Pregunta(this,
                "El motivo parece un diagnóstico (código CIE-10 o un diagnóstico del catálogo).\nEl motivo debe ser general, por ejemplo «indicación médica temporal».\n\n¿Guardarlo así?"))
                return;
            if (IM && PermisosEspeciales.Medicamentos(txtDetalle.Text).Count == 0)
            { Tema.Error(this, "Escriba los medicamentos (uno por línea)."); txtDetalle.Focus(); return; }
            if (DIETA && cmbDieta.SelectedItem == null) { Tema.Error(this, "Elija el tipo de dieta."); return; }
            if (!dHasta.Checked)
            {
                Tema.Error(this, IM
                    ? "Indique hasta cuándo puede ingresar los medicamentos (fin del tratamiento): escriba la duración o marque la fecha «hasta»."
                    : "Indique la fecha «hasta» del permiso.");
                return;
            }
            DateTime hasta = dHasta.Value;
            // The same day for both dates is accepted, because Hasta is inclusive.
            if (hasta.Date < dDesde.Value.Date) { Tema.Error(this, "La fecha «hasta» no puede ser anterior a «desde»."); return; }
            if (hasta.Date < DateTime.Today && !Tema.Pregunta(this, "La fecha «hasta» ya pasó: el permiso quedará VENCIDO. ¿Guardar así?")) return;
            // The origin is compared after Txt.Norm. The question is skipped when a new file was
            // chosen or the record already has an attachment.
            if (IM && Txt.Norm(cmbOrigen.Text) == "RECETA EXTERNA" && archivoNuevo == null && r["ARCHIVO"] == ""
                && !Tema.Pregunta(this, "Es una receta externa y no adjuntó la foto o el PDF. ¿Guardar sin adjunto?")) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Runs before any field of r is set, so if it throws, the catch is reached with
                // the record still unchanged.
                Db.Sincronizar("PermisosEspeciales");
                r.Set("MOTIVO", cmbMotivo.Text.Trim());
                // Medication and generic details are normalised: CR is removed, the text is split
                // on LF, each line is trimmed, blank lines are dropped and the rest are joined
                // with CRLF. For example, "a\r\n\r\n b " becomes "a\r\nb".
                r.Set("DETALLE", DIETA ? cmbDieta.SelectedItem.ToString()
                    : string.Join("\r\n", (txtDetalle.Text ?? "").Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x != ""))); // una línea por medicamento
                // Falls back to "OTRO" when no origin is selected.
                if (IM) r.Set("ORIGEN", cmbOrigen.SelectedItem != null ? cmbOrigen.SelectedItem.ToString() : "OTRO");
                r.Set("DESDE", dDesde.Value.Date);
                r.Set("HASTA", dHasta.Value.Date);
                r.Set("OBSERVACIONES", txtObs.Text.Trim());
                // ARCHIVO takes the path returned by Adjuntar, which also receives the record key.
                if (archivoNuevo != null) r.Set("ARCHIVO", PermisosEspeciales.Adjuntar(archivoNuevo, r.Clave));
                PermisosEspeciales.Guardar(r);
                PermisosEspeciales.Invalidar();

                string modo = PermisosEspeciales.ModoLista();
                string pdf = null;
                if (chkPdf.Checked)
                {
                    // A PDF failure is reported but does not stop the rest: the permit is already
                    // saved, and pdf stays null, so the email goes without an attachment.
                    try { pdf = PermisosEspeciales.Pdf(r, modo); }
                    catch (Exception pe) { Tema.Error(this, "El permiso se guardó, pero no se pudo generar el PDF: " + pe.Message); }
                }
                Cursor = Cursors.Default;
                if (chkCorreo.Checked)
                {
                    Registro reci;
                    // Prefers the row that PermisosEspeciales.T.Filas holds under the same key,
                    // falling back to the local r when that key is absent.
                    if (!PermisosEspeciales.T.Filas.TryGetValue(r.Clave, out reci)) reci = r;
                    CorreoSalida msg = PermisosEspeciales.CorreoPermiso(reci, modo, pdf != null ? new[] { pdf } : null);
                    // The email is marked as sent only when Abrir returns true; the recipient
                    // label recorded depends on the type.
                    if (PermisosEspeciales.Abrir(this, msg))
                        PermisosEspeciales.MarcarCorreo(reci, DIETA ? "Trabajo Social" : "garita");
                }
                if (pdf != null) Ui.Abrir(pdf);
                // DialogResult is set to OK only on this path, so the caller can tell a completed
                // save from a cancel.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo guardar el permiso: " + ex.Message); }
        }
    }

    public static class Modulos
    {
        /// <summary>
        /// Null until the first read. After that the configuration is not read again; only
        /// PonerTripulacion changes the cached value.
        /// </summary>
        static bool? trip;

        public static bool Tripulacion
        {
            get
            {
                if (trip == null)
                {
                    // Any error while reading counts as off and is cached as false, so later reads
                    // do not retry.
                    try { trip = Db.LeerConfig("MODULO_TRIPULACION") == "SI"; } catch { trip = false; }
                }
                return trip.Value;
            }
        }

        public static void PonerTripulacion(bool si)
        {
            // Saves first and updates the cache afterwards, so if saving throws, the cached value
            // is unchanged.
            Db.GuardarConfig("MODULO_TRIPULACION", si ? "SI" : "NO");
            trip = si;
        }

        public static void Configurar(System.Windows.Forms.IWin32Window owner)
        {
            using (Form f = new Form())
            {
                Tema.Form(f, "Módulos opcionales", 480, 170);
                // The checkbox starts from the cached flag, which reads the configuration on first
                // use.
                CheckBox t = new CheckBox { Text = "Tripulación y barcos (embarques, desembarques, certificados de embarque)", Left = 16, Top = 16, Width = 450, Checked = Tripulacion };
                f.Controls.Add(t);
                Tema.Lbl(f, "Los cambios se ven al volver a abrir la sala de espera.", 16, 52, 440, false).ForeColor = Tema.Gris;
                Button ok = Tema.Btn(f, "Guardar", 356, 124, 110, Tema.Verde, 30);
                // A save error is shown and the window stays open; on success it closes.
                ok.Click += (s, e) => { try { PonerTripulacion(t.Checked); f.Close(); } catch (Exception ex) { Tema.Error(f, ex.Message); } };
                f.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// Plain holder of installation settings; text fields start as empty strings rather than null,
    /// and AdminCargo has a preset value.
    /// </summary>
    public class DatosInstalacion
    {
        public bool Tripulacion;
        public string Empresa = "", Ruc = "", Actividad = "", Logo = "";
        public string Lugar = "", FeriadoLocal = "";
        public string AdminNombre = "", AdminIniciales = "", AdminCargo = "MEDICO OCUPACIONAL", AdminRegistro = "", AdminCorreo = "";
        public string Pin = "";
        public string CorreoServicio = "", CorreoTTHH = "", CorreoGarita = "";
    }
}
