/*
 * Two WinForms dialogs built on the Agenda appointment store. The first creates or edits a pending
 * follow-up appointment for a patient; the second moves a scheduled appointment into the waiting
 * room. The first fills its fields from raw values or from an existing Registro, refreshes a
 * warning label on first show and whenever the date changes, and checks the type and the optional
 * hour before calling Agenda.Guardar. The second preselects dependency, physician and nursing from
 * the session module, the doctor on shift and the logged-in user, and exposes the record returned
 * by Agenda.PasarASala in Creada. Both set DialogResult.OK only after the store call returns; on
 * an exception they stay open and show the message.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Diálogo para agendar (o cambiar) una cita de control futura.</summary>
    public class FormAgendarCita : Form
    {
        /// <summary>
        /// Null means a new appointment. Otherwise it switches the title, button and notes label,
        /// shows the stored notes, and is excluded from the same-day count by Clave.
        /// </summary>
        private readonly Registro editar;
        private readonly string ced, nombre, origen, origenClave;
        private DateTimePicker dFecha;
        private TextBox txtHora, txtMotivo, txtObs;
        private ComboBox cmbTipo;
        private Label lblAviso;

        /// <summary>
        /// Takes every value from the record and passes the record itself as existente, so the
        /// dialog opens in edit mode.
        /// </summary>
        public FormAgendarCita(Registro r)
            : this(r["CEDULA"], r["COLABORADOR"], r.Fecha("FECHA"), r["TIPO_ATENCION"], r["MOTIVO"], r["ORIGEN"], r["ORIGEN_CLAVE"], r) { }

        public FormAgendarCita(string cedula, string nombrePac, DateTime fecha, string tipo, string motivo, string origenCita, string clave, Registro existente = null)
        {
            editar = existente;
            // The ID number is normalized once here and reused for the patient lookup, the
            // warnings and the save.
            ced = Txt.Cedula(cedula);
            nombre = nombrePac;
            // A null origin becomes "MANUAL" and a null key becomes an empty string, so
            // Agenda.Guardar never receives null for either.
            origen = origenCita ?? "MANUAL";
            origenClave = clave ?? "";

            Tema.Form(this, editar == null ? "Agendar próxima cita" : "Cambiar cita agendada", 600, 390);
            // When Srv.Paciente finds the patient, the header shows the stored name, area and
            // company. Otherwise it shows the name passed in.
            var p = Srv.Paciente(ced);
            Controls.Add(new Label { Text = p != null ? p.Nombre : nombre, Left = 20, Top = 14, Width = 560, Height = 24, Font = new Font("Segoe UI Semibold", 12), ForeColor = Tema.Azul });
            Controls.Add(new Label { Text = "CI " + ced + (p != null ? "  ·  " + p.Area + "  ·  " + p.Empresa : "") + "  ·  origen: " + origen, Left = 20, Top = 40, Width = 560, Height = 20, ForeColor = Tema.Gris });

            Tema.Lbl(this, "Fecha:", 20, 76, 110, true);
            dFecha = new DateTimePicker { Left = 140, Top = 74, Width = 130, Format = DateTimePickerFormat.Short };
            Controls.Add(dFecha);
            // Without a usable date the dialog proposes one week ahead. Opened on a Monday, it
            // proposes the next Monday.
            dFecha.Value = Seg.HayFecha(fecha) ? fecha.Date : DateTime.Today.AddDays(7);
            Tema.Lbl(this, "Hora (opcional):", 290, 76, 110, true);
            txtHora = Tema.Txt(this, 404, 74, 80);
            Tema.Lbl(this, "Tipo de atención:", 20, 112, 120, true);
            cmbTipo = Tema.Combo(this, 140, 110, 300, Cat.Tipos);
            Ui.Seleccionar(cmbTipo, tipo);
            // If the given type is not in Cat.Tipos, the code falls back to the entry that
            // normalizes to "CONSULTAS DISPENSARIO". If that is missing too, nothing is selected
            // and Guardar refuses to save.
            if (cmbTipo.SelectedItem == null) Ui.Seleccionar(cmbTipo, Cat.Tipos.FirstOrDefault(t => Txt.Norm(t) == "CONSULTAS DISPENSARIO"));
            Tema.Lbl(this, "Motivo:", 20, 148, 110, true);
            txtMotivo = Tema.Txt(this, 140, 146, 440);
            txtMotivo.Text = motivo ?? "";
            Tema.Lbl(this, editar == null ? "Observaciones:" : "Agregar nota:", 20, 184, 110, true);
            txtObs = Tema.Txt(this, 140, 182, 440, true, 60);
            if (editar != null)
            {
                txtHora.Text = editar["HORA"];
                // Stored observations separated by " | " are shown one per line. AutoEllipsis cuts
                // off whatever does not fit in the 50-pixel label.
                var notas = new Label { Text = "Notas: " + editar["OBSERVACIONES"].Replace(" | ", "\n"), Left = 140, Top = 248, Width = 440, Height = 50, ForeColor = Tema.Gris, Font = Tema.Sub, AutoEllipsis = true };
                Controls.Add(notas);
            }
            lblAviso = new Label { Left = 20, Top = 300, Width = 560, Height = 34, ForeColor = Color.FromArgb(156, 87, 0), Font = Tema.Sub };
            Controls.Add(lblAviso);

            var bAg = Tema.Btn(this, editar == null ? "Agendar" : "Guardar", 450, 344, 130, Tema.Verde);
            var bCa = Tema.Btn(this, "Cancelar", 330, 344, 110);
            bAg.Click += (s, e) => Guardar();
            bCa.Click += (s, e) => Close();
            // The date is set before this handler is attached, so the Shown handler is what
            // produces the first warning.
            dFecha.ValueChanged += (s, e) => Avisar();
            Shown += (s, e) => Avisar();
        }

        /// <summary>
        /// mismoDia holds the patient's other pending appointments on the chosen date. carga counts
        /// every patient's pending appointments that day, including the one being edited. A past
        /// Sunday with 2 and 5 gives "La fecha ya pasó. Es domingo. El paciente ya tiene 2 cita(s)
        /// ese día. Citas pendientes ese día: 5."
        /// </summary>
        private void Avisar()
        {
            var mismoDia = Agenda.DePaciente(ced).Where(a => a["ESTADO"] == "PENDIENTE" && a.Fecha("FECHA").Date == dFecha.Value.Date && (editar == null || a.Clave != editar.Clave)).ToList();
            var carga = Agenda.Todas.Count(a => a["ESTADO"] == "PENDIENTE" && a.Fecha("FECHA").Date == dFecha.Value.Date);
            lblAviso.Text = (dFecha.Value.Date < DateTime.Today ? "La fecha ya pasó. " : "")
                + (dFecha.Value.DayOfWeek == DayOfWeek.Sunday ? "Es domingo. " : "")
                + (mismoDia.Count > 0 ? "El paciente ya tiene " + mismoDia.Count + " cita(s) ese día. " : "")
                + "Citas pendientes ese día: " + carga + ".";
        }

        private void Guardar()
        {
            if (cmbTipo.SelectedItem == null) { Tema.Error(this, "Elija el tipo de atención."); return; }
            TimeSpan t;
            var h = txtHora.Text.Trim();
            // The parsed TimeSpan is discarded. The trimmed text is what gets saved, and an empty
            // hour is allowed.
            if (h != "" && !TimeSpan.TryParse(h, out t)) { Tema.Error(this, "Hora inválida (use hh:mm) o déjela vacía."); return; }
            var d = dFecha.Value;
            // Only a past date asks for confirmation. A Sunday or a same-day clash is shown as a
            // warning but does not block saving.
            if (d.Date < DateTime.Today && !Tema.Pregunta(this, "La fecha ya pasó. ¿Guardar de todas formas?")) return;
            try
            {
                Agenda.Guardar(editar, ced, nombre, dFecha.Value.Date, h, cmbTipo.SelectedItem.ToString(),
                    txtMotivo.Text.Trim(), origen, origenClave, txtObs.Text);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar la cita: " + ex.Message); }
        }
    }

    /// <summary>Pasa un agendado a la sala de espera.</summary>
    public class FormPasarSala : Form
    {
        private readonly Registro cita;
        private ComboBox cmbTipo, cmbDep, cmbMed, cmbEnf;
        /// <summary>
        /// Stays null until Agenda.PasarASala succeeds. Callers read it after the dialog returns
        /// OK.
        /// </summary>
        public Registro Creada;

        public FormPasarSala(Registro c)
        {
            cita = c;
            Tema.Form(this, "Pasar a la sala de espera", 560, 300);
            Controls.Add(new Label { Text = c["COLABORADOR"], Left = 20, Top = 14, Width = 520, Height = 24, Font = new Font("Segoe UI Semibold", 12), ForeColor = Tema.Azul });
            Controls.Add(new Label { Text = "CI " + Txt.Cedula(c["CEDULA"]) + "  ·  agendado para el " + Seg.F(c.Fecha("FECHA")) + (c["MOTIVO"] != "" ? "  ·  " + c["MOTIVO"] : ""), Left = 20, Top = 40, Width = 520, Height = 20, ForeColor = Tema.Gris, AutoEllipsis = true });
            Tema.Lbl(this, "Tipo de atención:", 20, 76, 120, true);
            cmbTipo = Tema.Combo(this, 145, 74, 390, Cat.Tipos);
            Ui.Seleccionar(cmbTipo, c["TIPO_ATENCION"]);
            Tema.Lbl(this, "Dependencia:", 20, 112, 120, true);
            cmbDep = Tema.Combo(this, 145, 110, 150, Cat.Dependencias);
            Tema.Lbl(this, "Médico:", 20, 148, 120, true);
            cmbMed = Tema.Combo(this, 145, 146, 390, Cat.Activos.Where(p => p.EsMedico));
            Tema.Lbl(this, "Enfermería:", 20, 184, 120, true);
            // The nursing list also includes physicians, so one physician can be chosen for both
            // roles.
            cmbEnf = Tema.Combo(this, 145, 182, 390, Cat.Activos.Where(p => p.EsEnfermeria || p.EsMedico));
            Controls.Add(new Label { Text = "Los signos vitales se registran luego con \"Editar triaje\" en la sala.", Left = 20, Top = 218, Width = 520, Height = 20, ForeColor = Tema.Gris, Font = Tema.Sub });
            var bGuardar = Tema.Btn(this, "Pasar a sala", 410, 252, 130, Tema.Azul);
            var bCerrar = Tema.Btn(this, "Cancelar", 290, 252, 110);
            bCerrar.Click += (s, e) => Close();
            bGuardar.Click += (s, e) =>
            {
                if (cmbTipo.SelectedItem == null || cmbDep.SelectedItem == null || cmbMed.SelectedItem == null || cmbEnf.SelectedItem == null)
                { Tema.Error(this, "Complete tipo de atención, dependencia, médico y enfermería."); return; }
                try
                {
                    Creada = Agenda.PasarASala(cita, cmbTipo.SelectedItem.ToString(), cmbDep.SelectedItem.ToString(), cmbMed.SelectedItem as Persona, cmbEnf.SelectedItem as Persona);
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo pasar a la sala: " + ex.Message); }
            };
            // Selects the physician whose name equals the one Srv.TurnoMedico returns for the
            // chosen dependency. With no match, the current physician stays selected. The handler
            // is attached before the default dependency is chosen below, so that choice can also
            // run it.
            cmbDep.SelectedIndexChanged += (s, e) =>
            {
                var t = Srv.TurnoMedico(Convert.ToString(cmbDep.SelectedItem));
                var m = cmbMed.Items.Cast<Persona>().FirstOrDefault(p => p.Nombre == t);
                if (m != null) cmbMed.SelectedItem = m;
            };
            // The "IESS" module preselects the IESS dependency and every other module preselects
            // DM. If no entry normalizes to that value, the first dependency is used.
            var dep = Sesion.Modulo == "IESS" ? "IESS" : "DM";
            Ui.Seleccionar(cmbDep, Cat.Dependencias.FirstOrDefault(d => Txt.Norm(d) == dep) ?? Cat.Dependencias.FirstOrDefault());
            if (Sesion.Usuario != null)
            {
                var mio = cmbEnf.Items.Cast<Persona>().FirstOrDefault(p => p.Nombre == Sesion.Usuario.Nombre);
                if (mio != null) cmbEnf.SelectedItem = mio;
                // The logged-in physician is filled in only when the shift lookup chose no
                // physician, so the doctor on shift takes precedence.
                if (Sesion.Usuario.EsMedico && cmbMed.SelectedItem == null)
                {
                    var m = cmbMed.Items.Cast<Persona>().FirstOrDefault(p => p.Nombre == Sesion.Usuario.Nombre);
                    if (m != null) cmbMed.SelectedItem = m;
                }
            }
        }
    }
}
