/*
 * Full-screen survey station that shows either the MDT psychosocial questionnaire or the
 * substance-use diagnosis, depending on tipo. The constructor builds three docked areas:
 * respondent data on top, a scrolling body filled by Psicosociales or Consumo, and a footer.
 * Enviar checks the shared fields and the answers, saves one row built by Psicosocial.Nueva or
 * DiagnosticoConsumo.Nuevo, and then, when a cédula is known, saves a participation mark. With a
 * cédula the form locks after one submission; without one it clears itself for the next
 * respondent. The salir flag and EncuestasMdt.PinMedico together control every attempt to close
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>
    /// Modo encuesta: el trabajador llena en pantalla el cuestionario psicosocial del MDT
    /// (anónimo: solo empresa, área, sexo y rango de edad) o el diagnóstico de consumo. Con la
    /// cédula conocida queda marcada su participación del año, y el aviso de pendientes deja de
    /// salir. Salir del modo encuesta pide el PIN de un médico.
    /// </summary>
    public class FormEncuesta : Form
    {
        /// <summary>
        /// ced is normalised, or null when blank; empresa stays null when neither the caller nor
        /// the worker supplies one, and then the company combo is shown.
        /// </summary>
        readonly string tipo, empresa, ced;
        readonly int anio;
        /// <summary>
        /// Once true, FormClosing lets the window close without asking for the PIN again.
        /// </summary>
        bool salir;
        Panel cuerpo;
        Button bEnviar;
        Label lblEstado;
        /// <summary>
        /// cEmp exists only when the company is asked and tCargo only in the substance-use survey,
        /// so code that reads them either checks for null or runs only in the survey that has them.
        /// </summary>
        ComboBox cEmp, cArea, cSexo, cEdad;
        TextBox tCargo;
        // Psicosocial: the four options of each item, in the order of Psicosocial.Items.
        RadioButton[][] opciones;
        // Consumo: one answer per field of DiagnosticoConsumo.Nuevo.
        ComboBox cDroga, cFrec, cReconoce, cFactor, cTrat, cSens;
        TextBox tOtra;
        CheckedListBox lOtras;

        public FormEncuesta(string tipo, string empresa, string ced)
        {
            this.tipo = tipo;
            this.ced = string.IsNullOrWhiteSpace(ced) ? null : Txt.Cedula(ced);
            Paciente p = this.ced != null ? Srv.Paciente(this.ced) : null;
            // Without a company from the caller, a known worker's own company is used.
            this.empresa = empresa ?? (p != null ? p.Empresa : null);
            // The answers count for the year of the active notice, so that Pendiente stops asking
            // for it; with no notice, for the current year.
            anio = EncuestasMdt.AnioActivo(tipo) > 0 ? EncuestasMdt.AnioActivo(tipo) : DateTime.Today.Year;
            // Every layout and saving branch below depends on this flag; any tipo other than
            // PSICOSOCIAL is treated as the substance-use survey.
            bool psi = tipo == "PSICOSOCIAL";

            Ui.Ventana(this, "Modo encuesta", 1240, 800);
            WindowState = FormWindowState.Maximized;

            Panel datos = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White };
            Tema.Lbl(datos, psi
                ? "El cuestionario es anónimo: no se guarda su nombre ni su cédula. Marque una opción en cada afirmación."
                : "Sus respuestas son confidenciales: solo las ve el médico ocupacional. Responda todas las preguntas.", 14, 8, 1100, true);
            // x is the running left edge of the next field on the respondent row.
            int x = 14;
            // The company is asked in the substance-use survey, and in the psychosocial one when
            // no company was handed in.
            if (!psi || this.empresa == null)
            {
                Tema.Lbl(datos, "Empresa:", x, 48, 62);
                cEmp = Tema.Combo(datos, x + 64, 46, 220, new object[] { "" }.Concat(Cat.Empresas.Select(e => Cat.G(e, 0)).Where(e => e != "")), true);
                x += 300;
            }
            Tema.Lbl(datos, "Área:", x, 48, 40);
            // The areas offered are those of the active payroll; another can be typed.
            cArea = Tema.Combo(datos, x + 42, 46, 220, Db.T("Nomina").Filas.Values.Where(n => Txt.Norm(n["ESTADO"]) != "INACTIVO")
                .Select(n => n["DEPARTAMENTO"].Trim().ToUpperInvariant()).Where(a => a != "").Distinct().OrderBy(a => a), false);
            // x advances only past fields that were actually added, so a field that is left out
            // leaves no gap.
            x += 280;
            if (!psi)
            {
                Tema.Lbl(datos, "Cargo:", x, 48, 46);
                tCargo = Tema.Txt(datos, x + 48, 46, 170);
                x += 236;
            }
            Tema.Lbl(datos, "Sexo:", x, 48, 40);
            cSexo = Tema.Combo(datos, x + 42, 46, 100, new object[] { "HOMBRE", "MUJER" }, true);
            x += 160;
            Tema.Lbl(datos, "Edad:", x, 48, 40);
            cEdad = Tema.Combo(datos, x + 42, 46, 130, Psicosocial.RangosEdad, true);

            // The larger font applies to the questions; AutoScroll lets the long psychosocial list
            // scroll inside the window.
            cuerpo = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Font = new Font("Segoe UI", 11f) };
            if (psi) Psicosociales(); else Consumo();

            Panel pie = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
            bEnviar = Tema.Btn(pie, "Enviar respuestas", 14, 10, 200, Tema.Verde, 38);
            Button bSalir = Tema.Btn(pie, "Salir (PIN del médico)", 226, 10, 200, null, 38);
            lblEstado = new Label { Left = 440, Top = 18, Width = 760, Height = 24, Font = Tema.Negrita, ForeColor = Tema.Verde };
            pie.Controls.Add(lblEstado);

            // cuerpo is added first, so its Fill docking takes whatever space the panels docked
            // after it leave.
            Controls.Add(cuerpo); Controls.Add(pie); Controls.Add(datos);
            Controls.Add(Ui.Cabecera(this, (psi ? "Cuestionario de evaluación de riesgo psicosocial " : "Diagnóstico de consumo de alcohol, tabaco y otras drogas ") + anio
                + (this.empresa != null && this.empresa != "" ? " · " + this.empresa : "")));

            // A known worker's data fills the respondent fields ahead of time; the age is passed
            // as text to Psicosocial.Edad to choose the range, and only when it is above 0.
            if (p != null)
            {
                if (cEmp != null) Ui.Seleccionar(cEmp, p.Empresa);
                cArea.Text = p.Area.Trim().ToUpperInvariant();
                if (tCargo != null) tCargo.Text = p.Puesto;
                Ui.Seleccionar(cSexo, Psicosocial.Sexo(p.Sexo));
                if (p.Edad > 0) Ui.Seleccionar(cEdad, Psicosocial.Edad(p.Edad.ToString()));
            }
            else if (cEmp != null) Ui.Seleccionar(cEmp, this.empresa);

            bEnviar.Click += (s, e) => Enviar();
            bSalir.Click += (s, e) => Close();
            // Any way of closing the window, except a Windows shutdown, needs a doctor's PIN.
            FormClosing += (s, e) =>
            {
                // A Windows shutdown passes without a PIN; a failed or cancelled PIN check cancels
                // the close, so the survey stays on screen.
                if (salir || e.CloseReason == CloseReason.WindowsShutDown) return;
                if (EncuestasMdt.PinMedico(this)) salir = true; else e.Cancel = true;
            };
        }

        /// <summary>
        /// Builds one panel per item, 86 pixels apart (82 high plus a 4-pixel gap), with option k
        /// at x = 30 + 280·k; for example, the third option (k = 2) sits at x = 590. Rows alternate
        /// between white and the theme background.
        /// </summary>
        void Psicosociales()
        {
            opciones = new RadioButton[Psicosocial.Items.Length][];
            int y = 8;
            for (int i = 0; i < Psicosocial.Items.Length; i++)
            {
                // Each item has its own panel, so its four options form one radio group.
                Panel pi = new Panel { Left = 8, Top = y, Width = 1180, Height = 82, BackColor = i % 2 == 0 ? Color.White : Tema.Fondo };
                // Column 0 of an item is the number shown here and in the missing-answer message;
                // column 2 is the statement text.
                pi.Controls.Add(new Label { Text = Psicosocial.Items[i][0] + ". " + Psicosocial.Items[i][2], Left = 10, Top = 6, Width = 1160, Height = 44 });
                opciones[i] = new RadioButton[Psicosocial.Opciones.Length];
                for (int k = 0; k < Psicosocial.Opciones.Length; k++)
                {
                    opciones[i][k] = new RadioButton { Text = Psicosocial.Opciones[k], Left = 30 + k * 280, Top = 50, Width = 270, Height = 28 };
                    pi.Controls.Add(opciones[i][k]);
                }
                cuerpo.Controls.Add(pi);
                y += 86;
            }
        }

        /// <summary>
        /// Both lambdas capture the same y, so every question label moves the cursor down 28 pixels
        /// and every combo a further 44, keeping the questions stacked in the order they are added.
        /// </summary>
        void Consumo()
        {
            int y = 12;
            Action<string> pregunta = t => { cuerpo.Controls.Add(new Label { Text = t, Left = 14, Top = y, Width = 1100, Height = 26 }); y += 28; };
            Func<string, IEnumerable<object>, ComboBox> combo = (t, items) =>
            {
                pregunta(t);
                ComboBox c = Tema.Combo(cuerpo, 30, y, 620, items, true);
                y += 44;
                return c;
            };
            pregunta("1. ¿Cuál es la principal droga que consume?");
            cDroga = Tema.Combo(cuerpo, 30, y, 620, DiagnosticoConsumo.Drogas, true);
            Tema.Lbl(cuerpo, "Si es otra, ¿cuál?", 670, y, 150);
            tOtra = Tema.Txt(cuerpo, 824, y, 300);
            y += 44;
            pregunta("2. ¿Consume otras drogas? (marque las que correspondan)");
            lOtras = new CheckedListBox { Left = 30, Top = y, Width = 620, Height = 150, CheckOnClick = true };
            // The other-drugs list leaves out the entries that DiagnosticoConsumo.NoConsume treats
            // as not consuming.
            foreach (string d in DiagnosticoConsumo.Drogas.Where(d => !DiagnosticoConsumo.NoConsume(d))) lOtras.Items.Add(d);
            cuerpo.Controls.Add(lOtras);
            y += 162;
            cFrec = combo("3. ¿Con qué frecuencia consume?", DiagnosticoConsumo.Frecuencias);
            cReconoce = combo("4. ¿Reconoce tener un problema de consumo?", new object[] { "SI", "NO" });
            cFactor = combo("5. ¿Qué factor de su trabajo o de su vida cree que se relaciona con el consumo?", DiagnosticoConsumo.Factores);
            cTrat = combo("6. Tratamiento:", DiagnosticoConsumo.Tratamientos);
            cSens = combo("7. ¿Ha recibido charlas o sensibilización sobre el consumo de drogas en su trabajo?", new object[] { "SI", "NO" });
        }

        /// <summary>
        /// Validation failures return before anything is saved; the participation mark is written
        /// only after the answers themselves were saved without an exception.
        /// </summary>
        void Enviar()
        {
            if (cArea.Text.Trim() == "" || cSexo.SelectedItem == null || cEdad.SelectedItem == null)
            { Tema.Error(this, "Elija su área, su sexo y su rango de edad."); return; }
            try
            {
                if (tipo == "PSICOSOCIAL")
                {
                    // Filled from index 1, so resp[n] holds the answer to the item in row n-1 of
                    // Psicosocial.Items and index 0 stays 0.
                    var resp = new int[59];
                    for (int i = 0; i < opciones.Length; i++)
                    {
                        int k = Array.FindIndex(opciones[i], o => o.Checked);
                        if (k < 0)
                        {
                            // Scrolls the first unanswered item into view before reporting it, so
                            // the respondent can find it on the long list.
                            cuerpo.ScrollControlIntoView(opciones[i][0].Parent);
                            Tema.Error(this, "Responda todas las afirmaciones: falta la número " + Psicosocial.Items[i][0] + ".");
                            return;
                        }
                        // Options are 1 to 4 in the order of Psicosocial.Opciones.
                        resp[i + 1] = k + 1;
                    }
                    // The psychosocial row keeps only company, area, sex and age range; the
                    // company comes from the combo when it is shown, otherwise it is the one
                    // handed in.
                    Db.Guardar(Psicosocial.Nueva(anio, DateTime.Today, cEmp != null ? cEmp.Text : empresa, cArea.Text, cSexo.Text, cEdad.Text, resp, "MODO ENCUESTA", "", "", 0));
                }
                else
                {
                    if (new[] { cDroga, cFrec, cReconoce, cFactor, cTrat, cSens }.Any(c => c.SelectedItem == null))
                    { Tema.Error(this, "Responda todas las preguntas."); return; }
                    // Otro requires the typed name; with any other choice, typed text is still
                    // appended in brackets to the main drug below.
                    if (cDroga.Text == "Otro" && tOtra.Text.Trim() == "") { Tema.Error(this, "Escriba cuál es la otra droga."); tOtra.Focus(); return; }
                    string anioNac = "";
                    // A known worker is recorded with the cédula, as an identified diagnosis, and
                    // with the birth year from the payroll.
                    if (ced != null)
                    {
                        Registro n = Srv.FilaNomina(ced);
                        if (n != null && Seg.HayFecha(n.Fecha("FECHA_NACIMIENTO"))) anioNac = n.Fecha("FECHA_NACIMIENTO").Year.ToString();
                    }
                    // The extra drugs are joined with a comma and a space; an anonymous respondent
                    // is stored with an empty cédula and an empty birth year.
                    Db.Guardar(DiagnosticoConsumo.Nuevo(anio, DateTime.Today, ced ?? "", cEmp.Text, cArea.Text, tCargo.Text.Trim(), cSexo.Text, anioNac,
                        cDroga.Text + (tOtra.Text.Trim() != "" ? " (" + tOtra.Text.Trim() + ")" : ""),
                        string.Join(", ", lOtras.CheckedItems.Cast<object>()), cFrec.Text, cReconoce.Text, cFactor.Text, cTrat.Text, cSens.Text,
                        "MATRIZ MDT", 0, "", "MODO ENCUESTA", "", cEdad.Text));
                }
                // The check keeps a single participation mark per type, year and cédula even if
                // the same worker answers again.
                if (ced != null && !Psicosocial.Participo(tipo, anio, ced))
                    Db.Guardar(Psicosocial.MarcaParticipacion(tipo, anio, ced, "MODO ENCUESTA"));
            }
            catch (Exception ex) { Tema.Error(this, "No se pudieron guardar las respuestas: " + ex.Message); return; }

            if (ced != null)
            {
                // A known worker answers once: the form stays locked until the doctor leaves it.
                cuerpo.Enabled = false; bEnviar.Enabled = false;
                lblEstado.Text = "Gracias. Sus respuestas quedaron guardadas. Entregue el equipo al médico.";
            }
            else
            {
                Limpiar();
                lblEstado.Text = "Gracias. Sus respuestas quedaron guardadas. La encuesta queda lista para la siguiente persona.";
            }
            Tema.Info(this, "Gracias. Sus respuestas quedaron guardadas.");
        }

        /// <summary>Deja la encuesta en blanco para la siguiente persona (modo anónimo).</summary>
        void Limpiar()
        {
            // Company and the shared fields: the company combo is left as it was, so consecutive
            // anonymous respondents keep the same company.
            cArea.Text = ""; cSexo.SelectedIndex = -1; cEdad.SelectedIndex = -1;
            if (tCargo != null) tCargo.Text = "";
            // opciones is set only in the psychosocial survey, so its null test decides which set
            // of answers gets cleared.
            if (opciones != null) foreach (var o in opciones.SelectMany(x => x)) o.Checked = false;
            else
            {
                foreach (var c in new[] { cDroga, cFrec, cReconoce, cFactor, cTrat, cSens }) c.SelectedIndex = -1;
                tOtra.Text = "";
                for (int i = 0; i < lOtras.Items.Count; i++) lOtras.SetItemChecked(i, false);
            }
            // Scrolls back to the first question for the next respondent.
            cuerpo.AutoScrollPosition = new Point(0, 0);
        }
    }
}
