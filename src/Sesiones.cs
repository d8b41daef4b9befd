/*
 * Two dialogs that edit tables held by Db. FormDerivacion creates or edits one hospital referral
 * for a payroll employee found by cédula. It fills fields from the payroll lookup, the employee's
 * previous referral or the record being edited. On save it validates, syncs the Derivaciones and
 * Hospitales tables, writes a copy of the live row, may add a typed-in hospital to the directory,
 * and offers follow-up email or WhatsApp messages. FormHospitales lists every hospital in a grid,
 * writes only new or changed rows, and passes removed keys back to Db.Guardar with its flag set to
 * true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex {

// ============================================================
// DERIVACIỏN HOSPITALARIA: alta con datos esenciales
// ============================================================
public class FormDerivacion : Form {
  /// <summary>
  /// AvisarPendiente can set this after construction, which switches a new referral into editing an
  /// existing pending one.
  /// </summary>
  Registro reg;                       // null = nueva
  TextBox txtCed, txtDiag, txtDir, txtTel, txtCorreo;
  TextBox txtHoraCita, txtSalida, txtRetorno;
  Label lblNombre, lblDatos, lblHosp, lblHoras;
  ComboBox cmbMotivo, cmbEsp, cmbOper, cmbEstado, cmbHosp;
  DateTimePicker dCita;
  /// <summary>
  /// Set by Cargar only when the cédula has 10 digits and the payroll lookup finds it; otherwise
  /// null.
  /// </summary>
  Paciente pac;
  /// <summary>
  /// MinValue means unknown; Guardar stores it only on new records and only when Seg.HayFecha
  /// accepts it.
  /// </summary>
  DateTime fechaNac = DateTime.MinValue;
  public FormDerivacion(Registro editar) {
    reg = editar;
    Tema.Form(this, editar == null ? "Nueva derivación" : "Derivación de " + editar["NOMBRE_COMPLETO"], 760, 600);
    Tema.Lbl(this, "Cédula:", 20, 18, 70, true);
    txtCed = Tema.Txt(this, 92, 16, 150, false, 24); txtCed.MaxLength = 13;
    Button bBuscar = Tema.Btn(this, "Buscar por nombre...", 252, 14, 170, null, 28);
    lblNombre = new Label { Left = 20, Top = 50, Width = 720, Height = 24, Font = new Font("Segoe UI Semibold", 12), ForeColor = Tema.Azul };
    Controls.Add(lblNombre);
    lblDatos = new Label { Left = 20, Top = 76, Width = 720, Height = 20, ForeColor = Tema.Gris };
    Controls.Add(lblDatos);

    GroupBox grSol = Tema.Grupo(this, "Solicitud", 20, 102, 720, 128);
    Tema.Lbl(grSol, "Motivo:", 14, 28, 90, false);
    cmbMotivo = Tema.Combo(grSol, 110, 26, 230, Seg.Motivos, true);
    Tema.Lbl(grSol, "Especialidad:", 360, 28, 100, false);
    cmbEsp = Tema.Combo(grSol, 462, 26, 244, Seg.Especialidades, false);
    Tema.Lbl(grSol, "Diagnóstico:", 14, 62, 90, false);
    txtDiag = Tema.Txt(grSol, 110, 60, 596, false, 24);
    txtDiag.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
    txtDiag.AutoCompleteSource = AutoCompleteSource.CustomSource;
    AutoCompleteStringCollection ac = new AutoCompleteStringCollection();
    // Each suggestion joins fields 0 and 1 of a Cat.Cie10 entry with a space, so typing either the
    // start of the code or the full line matches.
    ac.AddRange(Cat.Cie10.Select(c => Cat.G(c, 0) + " " + Cat.G(c, 1)).ToArray());
    txtDiag.AutoCompleteCustomSource = ac;
    Label lblAyuda = Tema.Lbl(grSol, "Escriba el código o el diagnóstico (se sugieren los del CIE-10).", 110, 92, 500, false);
    lblAyuda.ForeColor = Tema.Gris; lblAyuda.Font = Tema.Sub;
    Tema.FuenteNormal(grSol);

    GroupBox grCon = Tema.Grupo(this, "Contacto del paciente", 20, 238, 720, 98);
    Tema.Lbl(grCon, "Dirección:", 14, 28, 90, false);
    txtDir = Tema.Txt(grCon, 110, 26, 596, false, 24);
    Tema.Lbl(grCon, "Teléfono:", 14, 62, 90, false);
    txtTel = Tema.Txt(grCon, 110, 60, 130, false, 24);
    Tema.Lbl(grCon, "Operadora:", 254, 62, 76, false);
    cmbOper = Tema.Combo(grCon, 332, 60, 110, Seg.Operadoras, false);
    Tema.Lbl(grCon, "Correo:", 456, 62, 52, false);
    txtCorreo = Tema.Txt(grCon, 510, 60, 196, false, 24);
    Tema.FuenteNormal(grCon);

    GroupBox grCita = Tema.Grupo(this, "Cita", 20, 344, 720, 186);
    Tema.Lbl(grCita, "Estado:", 14, 28, 90, false);
    cmbEstado = Tema.Combo(grCita, 110, 26, 150, Seg.Estados, true);
    // The state starts on the first entry of Seg.Estados.
    cmbEstado.SelectedIndex = 0;
    Tema.Lbl(grCita, "Hospital:", 14, 62, 90, false);
    // Editable: si el hospital de la cita no está en el catálogo, se agrega solo al guardar.
    cmbHosp = Tema.Combo(grCita, 110, 60, 596, Db.T("Hospitales").Filas.Values.Select(h => h["HOSPITAL"]).Where(h => h != "").OrderBy(h => h), false);
    lblHosp = Tema.Lbl(grCita, "", 110, 88, 596, false); lblHosp.ForeColor = Tema.Gris; lblHosp.Font = Tema.Sub;
    Tema.Lbl(grCita, "Fecha de cita:", 14, 118, 96, false);
    // The checkbox stands for "no date": while unchecked, Guardar stores an empty FECHA_CITA
    // whatever Value holds.
    dCita = new DateTimePicker { Left = 110, Top = 116, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
    grCita.Controls.Add(dCita);
    Tema.Lbl(grCita, "Hora cita:", 256, 118, 70, false);
    txtHoraCita = Tema.Txt(grCita, 328, 116, 70, false, 24);
    Tema.Lbl(grCita, "Sale:", 416, 118, 40, false);
    txtSalida = Tema.Txt(grCita, 458, 116, 70, false, 24);
    Tema.Lbl(grCita, "Retorna:", 544, 118, 60, false);
    txtRetorno = Tema.Txt(grCita, 606, 116, 70, false, 24);
    lblHoras = Tema.Lbl(grCita, "", 110, 150, 596, false); lblHoras.ForeColor = Tema.Gris; lblHoras.Font = Tema.Sub;
    Tema.FuenteNormal(grCita);

    Button ok = Tema.Btn(this, "Guardar", 610, 548, 130, Tema.Verde, 30);
    Button no = Tema.Btn(this, "Cancelar", 490, 548, 110, null, 30);
    ok.Click += (s, e) => Guardar();
    no.Click += (s, e) => Close();
    // Writing the chosen cédula into txtCed fires its TextChanged handler, so the patient is
    // loaded by the same path as typing.
    bBuscar.Click += (s, e) => { using (FormBuscar b = new FormBuscar("")) { if (b.ShowDialog(this) == DialogResult.OK) txtCed.Text = b.CedulaElegida; } };
    txtCed.TextChanged += delegate {
      string c = txtCed.Text.Trim();
      // Any text other than exactly 10 digits clears the patient and its labels, so Guardar
      // refuses a new referral until a valid cédula is loaded.
      if (c.Length == 10 && c.All(char.IsDigit)) Cargar(c); else { pac = null; lblNombre.Text = ""; lblDatos.Text = ""; }
    };
    cmbHosp.TextChanged += (s, e) => {
      // Seg.Hospital returns the catalog entry as name, address and map link, or null when the
      // text matches no hospital.
      string[] h = Seg.Hospital(cmbHosp.Text);
      lblHosp.Text = h != null ? h[1] : (cmbHosp.Text.Trim() != "" ? "Hospital nuevo: se agregará a la lista al guardar." : "");
    };
    dCita.ValueChanged += delegate {
      // Picking a date promotes only PENDIENTE to AGENDADO; other states are left as chosen.
      if (dCita.Checked && Txt.Norm(cmbEstado.Text) == "PENDIENTE") cmbEstado.SelectedItem = "AGENDADO";
    };
    cmbEsp.SelectedIndexChanged += delegate { AvisarPendiente(); };
    txtSalida.TextChanged += (s, e) => Horas();
    txtRetorno.TextChanged += (s, e) => Horas();
    if (editar != null) CargarEdicion();
  }
  /// <summary>
  /// Seg.Hora returns TimeSpan.Zero for blank text, so the hours figure appears only when both
  /// times are set and return follows departure; for example, 08:00 and 16:30 show 8.5 hours.
  /// </summary>
  void Horas() {
    TimeSpan s = Seg.Hora(txtSalida.Text), r = Seg.Hora(txtRetorno.Text);
    lblHoras.Text = s > TimeSpan.Zero && r > s ? "Ausentismo por la cita: " + (r - s).TotalHours.ToString("0.##") + " horas" : "Horas en formato 24 h (ej. 08:00 y 16:00). Si se deja vacío al agendar se usa 08:00 - 16:00.";
  }
  /// <summary>
  /// Looks up the patient and, for new referrals only, prefills contact data. The previous
  /// referral's address, phone, carrier and email are preferred, and payroll phone and email are
  /// the fallback.
  /// </summary>
  void Cargar(string ced) {
    pac = Srv.Paciente(ced);
    if (pac == null) {
      lblNombre.Text = "Cédula no registrada en la nómina";
      lblNombre.ForeColor = Tema.Rojo;
      lblDatos.Text = "";
      return;
    }
    Registro fn = Srv.FilaNomina(ced);
    fechaNac = fn != null ? fn.Fecha("FECHA_NACIMIENTO") : DateTime.MinValue;
    lblNombre.ForeColor = Tema.Azul; lblNombre.Text = pac.Nombre;
    lblDatos.Text = pac.Puesto + "  ·  " + pac.Area + "  ·  " + pac.Empresa + (Seg.HayFecha(fechaNac) ? "  ·  nació el " + Seg.F(fechaNac) : "");
    // When editing, the record's own contact fields loaded by CargarEdicion must not be
    // overwritten by older data.
    if (reg != null) return;
    Registro ult = Seg.UltimaDerivacion(ced);
    if (ult != null) {
      txtDir.Text = ult["DIRECCION"]; txtTel.Text = ult["TELEFONO"];
      Ui.Seleccionar(cmbOper, ult["OPERADORA"]); txtCorreo.Text = ult["CORREO"];
    } else {
      txtTel.Text = fn != null ? fn["TELEFONO"] : "";
      txtCorreo.Text = fn != null ? fn["CORREO"].ToLowerInvariant() : "";
    }
  }
  /// <summary>
  /// Runs when the specialty changes. If the user accepts, the pending request becomes reg and is
  /// loaded, so Guardar updates that row instead of creating a second one.
  /// </summary>
  void AvisarPendiente() {
    if (pac == null || reg != null) return;                    // sólo en alta nueva
    Registro p = Seg.PendienteDe(pac.Cedula, cmbEsp.Text, null);
    if (p != null && Tema.Pregunta(this,
        pac.Nombre + " ya tiene una solicitud PENDIENTE de " + p["ESPECIALIDAD"] + " (" + Seg.F(p.Fecha("FECHA_SOLICITUD")) + ").\nDiagnóstico: " + p["DIAGNOSTICO"] +
        "\n\n¿Desea abrir esa solicitud para agendarla en lugar de crear una nueva?")) {
      reg = p;
      CargarEdicion();
      Text = "CALNEVEX - Derivación de " + p["NOMBRE_COMPLETO"];
    }
  }
  /// <summary>
  /// Fills every control from reg. Setting txtCed fires Cargar, which, because reg is set, only
  /// refreshes the name and data labels.
  /// </summary>
  void CargarEdicion() {
    txtCed.Text = Txt.Cedula(reg["CEDULA"]); txtCed.ReadOnly = true;
    // If the payroll lookup did not find the cédula, the stored name is shown instead.
    if (pac == null) { lblNombre.Text = reg["NOMBRE_COMPLETO"]; lblNombre.ForeColor = Tema.Azul; }
    Ui.Seleccionar(cmbMotivo, reg["MOTIVO_SALIDA"]);
    Ui.Seleccionar(cmbEsp, reg["ESPECIALIDAD"]);
    txtDiag.Text = reg["DIAGNOSTICO"];
    txtDir.Text = reg["DIRECCION"]; txtTel.Text = reg["TELEFONO"];
    Ui.Seleccionar(cmbOper, reg["OPERADORA"]); txtCorreo.Text = reg["CORREO"];
    // A record with no state is shown as PENDIENTE.
    Ui.Seleccionar(cmbEstado, reg["ESTADO"] == "" ? "PENDIENTE" : reg["ESTADO"]);
    cmbHosp.Text = reg["HOSPITAL_ASIGNADO"];
    DateTime fc = reg.Fecha("FECHA_CITA");
    // Without a stored date the picker stays unchecked.
    if (Seg.HayFecha(fc)) { dCita.Value = fc; dCita.Checked = true; }
    txtHoraCita.Text = reg["HORA_CITA"];
    txtSalida.Text = reg["HORA_SALIDA"]; txtRetorno.Text = reg["HORA_RETORNO"];
    // Called directly because the hours text may not change when assigned, and then no TextChanged
    // would refresh the label.
    Horas();
  }
  /// <summary>
  /// Checks run in order: patient, required fields, date for AGENDADO, then time formats. Only
  /// after all pass are the tables synced and the row written.
  /// </summary>
  void Guardar() {
    if (reg == null && pac == null) { Tema.Error(this, "Ingrese una cédula de la nómina."); return; }
    if (cmbMotivo.SelectedItem == null || cmbEsp.Text.Trim() == "" || txtDiag.Text.Trim() == "") {
      Tema.Error(this, "Complete motivo, especialidad y diagnóstico."); return;
    }
    string estado = Convert.ToString(cmbEstado.SelectedItem);
    if (estado == "AGENDADO" && !dCita.Checked) { Tema.Error(this, "Para AGENDADO indique la fecha de la cita."); return; }
    // Las horas escritas deben tener formato válido (evita guardar "25:70" en silencio).
    foreach (TextBox h in new[] { txtHoraCita, txtSalida, txtRetorno }) {
      // Non-blank text that Seg.Hora turns into zero is rejected and focused, instead of being
      // saved as empty.
      if (h.Text.Trim() != "" && Seg.Hora(h.Text) == TimeSpan.Zero) {
        Tema.Error(this, "Hora no válida: " + h.Text + ". Use el formato 08:30."); h.Focus(); return;
      }
    }
    try {
      // Both tables are refreshed first so the live row and hospital list read below reflect
      // current data.
      Db.Sincronizar("Derivaciones", "Hospitales");
      Registro n;
      if (reg == null) n = Db.T("Derivaciones").Nuevo(Db.NuevaClave("DER-"));
      else n = Db.T("Derivaciones").Filas.TryGetValue(reg.Clave, out var viva) ? viva.Copia() : reg.Copia();
      // Request date, cédula, name and birth date are set only on creation; editing keeps the
      // stored values.
      if (reg == null) {
        n.Set("FECHA_SOLICITUD", DateTime.Today);
        n.Set("CEDULA", pac.Cedula);
        n.Set("NOMBRE_COMPLETO", pac.Nombre.ToUpperInvariant());
        if (Seg.HayFecha(fechaNac)) n.Set("FECHA_NACIMIENTO", fechaNac.Date);
      }
      n.Set("MOTIVO_SALIDA", cmbMotivo.SelectedItem.ToString().ToUpperInvariant());
      n.Set("ESPECIALIDAD", Motivo() == "INTERCONSULTA MÉDICA" || cmbEsp.Text.Trim() != ""
        ? cmbEsp.Text.Trim().ToUpperInvariant() : "N/A");
      n.Set("DIAGNOSTICO", txtDiag.Text.Trim().ToUpperInvariant());
      n.Set("DIRECCION", txtDir.Text.Trim().ToUpperInvariant());
      n.Set("TELEFONO", txtTel.Text.Trim());
      n.Set("OPERADORA", cmbOper.Text.Trim().ToUpperInvariant());
      n.Set("CORREO", txtCorreo.Text.Trim().ToLowerInvariant());
      n.Set("ESTADO", estado);
      // The boxed date or an empty string is stored, matching how blank hours are stored below.
      n.Set("FECHA_CITA", dCita.Checked ? (object)dCita.Value.Date : "");
      TimeSpan cita = Seg.Hora(txtHoraCita.Text);
      n.Set("HORA_CITA", cita > TimeSpan.Zero ? (object)cita : "");
      TimeSpan sal = Seg.Hora(txtSalida.Text), ret = Seg.Hora(txtRetorno.Text);
      // Applies only when both times are blank; for example, an AGENDADO save with no times stores
      // 08:00, 16:00 and 8 hours of absence.
      if (estado == "AGENDADO" && sal == TimeSpan.Zero && ret == TimeSpan.Zero) {
        // Sin horario informado: se asume jornada laboral 08:00-16:00.
        sal = new TimeSpan(8, 0, 0); ret = new TimeSpan(16, 0, 0);
      }
      n.Set("HORA_SALIDA", sal > TimeSpan.Zero ? (object)sal : "");
      n.Set("HORA_RETORNO", ret > TimeSpan.Zero ? (object)ret : "");
      // Example: 08:00 to 12:45 gives 4.75; a return not after departure stores an empty value.
      n.Set("HORAS_AUSENTISMO", sal > TimeSpan.Zero && ret > sal ? (object)Math.Round((ret - sal).TotalHours, 2) : "");
      string nom = cmbHosp.Text.Trim();
      string[] h2 = Seg.Hospital(nom);
      // Un hospital escrito a mano queda guardado en la lista para la próxima vez.
      if (h2 == null && nom != "") {
        Registro nh = Db.T("Hospitales").Nuevo(nom.ToUpperInvariant());
        nh.Set("DIRECCION", "");
        nh.Set("MAPA", "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(nom));
        Db.Guardar(nh, false);
        // Rebuilt in the same name, address, link shape that Seg.Hospital returns, so the next
        // three lines treat both cases alike.
        h2 = new[] { nom.ToUpperInvariant(), "", nh["MAPA"] };
      }
      n.Set("HOSPITAL_ASIGNADO", h2 != null ? h2[0].ToUpperInvariant() : "");
      n.Set("DIRECCION_HOSPITAL", h2 != null ? h2[1] : "");
      n.Set("LINK_MAPA", h2 != null ? h2[2] : "");
      // Compared against reg as opened, before saving: a message is offered for a new AGENDADO, a
      // change into AGENDADO, or a changed appointment date.
      bool avisar = estado == "AGENDADO" && (reg == null || Txt.Norm(reg["ESTADO"]) != "AGENDADO" || reg.Fecha("FECHA_CITA").Date != dCita.Value.Date);
      Db.Guardar(n, false);
      // The email offer is made only for brand-new PENDIENTE referrals.
      if (estado == "PENDIENTE" && reg == null && Tema.Pregunta(this,
          "Derivación guardada como PENDIENTE.\n\n¿Desea redactar ahora la solicitud de agendamiento a Estadística?")) {
        // The record is already saved, so a failed email or message is reported without stopping
        // the form from closing.
        try { Seg.CorreoEstadistica(n); } catch (Exception x) { Tema.Error(this, x.Message); }
      }
      if (avisar && Tema.Pregunta(this, "Cita agendada.\n\n¿Desea enviar los datos de la cita al paciente por WhatsApp?")) {
        try { FormDerivaciones.WhatsApp(this, n); } catch (Exception x) { Tema.Error(this, x.Message); }
      }
      DialogResult = DialogResult.OK; Close();
    } catch (Exception e) { Tema.Error(this, "No se pudo guardar: " + e.Message); }
  }
  string Motivo() { return Convert.ToString(cmbMotivo.SelectedItem); }
}

// ============================================================
// HOSPITALES: directorio editable con mapas
// ============================================================
public class FormHospitales : Form {
  DataGridView g;
  /// <summary>
  /// Keys loaded into the grid, compared case-insensitively; any not seen again on save are treated
  /// as removed.
  /// </summary>
  HashSet<string> originales = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  public FormHospitales() {
    Tema.Form(this, "Hospitales y centros de referencia", 980, 560);
    Label ayuda = Tema.Lbl(this, "Edite directamente en la tabla. La última fila vacía sirve para agregar. Para quitar uno, selecciónelo y presione Supr.", 14, 10, 950, false);
    ayuda.ForeColor = Tema.Gris;
    g = new DataGridView { Left = 14, Top = 38, Width = 950, Height = 432, AllowUserToAddRows = true, AllowUserToDeleteRows = true,
      RowHeadersWidth = 28, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false };
    g.ColumnHeadersDefaultCellStyle.BackColor = Tema.Celeste;
    g.ColumnHeadersDefaultCellStyle.Font = Tema.Negrita;
    g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Hospital / centro", FillWeight = 40 });
    g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Dirección", FillWeight = 35 });
    g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Enlace del mapa", FillWeight = 25 });
    Controls.Add(g);
    foreach (Registro h in Db.T("Hospitales").Filas.Values.OrderBy(x => x["HOSPITAL"])) {
      g.Rows.Add(h["HOSPITAL"], h["DIRECCION"], h["MAPA"]);
      originales.Add(h.Clave);
    }
    Button ok = Tema.Btn(this, "Guardar cambios", 824, 484, 140, Tema.Verde, 30);
    Button no = Tema.Btn(this, "Cerrar", 704, 484, 110, null, 30);
    ok.Click += (s, e) => Guardar();
    no.Click += (s, e) => Close();
  }
  /// <summary>
  /// Compares each grid row with the synced table and writes only differences. Then every original
  /// key whose name no longer appears is passed to Db.Guardar with true.
  /// </summary>
  void Guardar() {
    try {
      Db.Sincronizar("Hospitales");
      Tabla t = Db.T("Hospitales");
      HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      int n = 0;
      foreach (DataGridViewRow r in g.Rows) {
        if (r.IsNewRow) continue;
        string nom = Convert.ToString(r.Cells[0].Value).Trim().ToUpperInvariant();
        string dir = Convert.ToString(r.Cells[1].Value).Trim();
        string map = Convert.ToString(r.Cells[2].Value).Trim();
        // Blank names are skipped, and a name repeated in any letter case is written only once.
        if (nom == "" || !vistos.Add(nom)) continue;
        Registro viejo;
        // Unchanged rows are neither written nor counted.
        if (t.Filas.TryGetValue(nom, out viejo) && viejo["DIRECCION"] == dir && viejo["MAPA"] == map) continue;
        // Renaming a row creates a record under the new name. The old name then has no match in
        // vistos, so the removal loop below handles it.
        Registro h = viejo != null ? viejo.Copia() : t.Nuevo(nom);
        h.Set("DIRECCION", dir);
        // A blank map cell gets a search link for the hospital name.
        h.Set("MAPA", map == "" ? "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(nom) : map);
        Db.Guardar(h, false);
        n++;
      }
      foreach (string k in originales.Where(x => !vistos.Contains(x)).ToList()) {
        Registro x;
        if (t.Filas.TryGetValue(k, out x)) { Db.Guardar(x.Copia(), true); n++; }
      }
      // The count covers both written rows and removed ones.
      Tema.Info(this, n == 0 ? "No hubo cambios." : "Se guardaron " + n + " cambio(s).");
      DialogResult = DialogResult.OK; Close();
    } catch (Exception e) { Tema.Error(this, "No se pudo guardar: " + e.Message); }
  }
}
}
