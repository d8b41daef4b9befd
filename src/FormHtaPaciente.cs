/*
 * Creates or edits one row of the HtaPacientes table, whose key is the cédula. With no row passed
 * in, the form starts empty and fills name, sex and age from Srv.Paciente each time the cédula
 * text changes. With a row passed in, it loads every field and locks the key. The IMC label is
 * recomputed whenever weight or height changes, and Guardar calls the same computation to store
 * IMC. On save it syncs the table, refuses a key that already exists for a new patient, writes a
 * copy of the current row through Db.Guardar, and exposes the key in Cedula before closing with
 * OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Datos de un paciente del protocolo de presión arterial (R03.0), tabla HtaPacientes,
    /// cuya clave es la cédula. Nombre, sexo y edad se traen de la nómina cuando está.</summary>
    public class FormHtaPaciente : Form
    {
        /// <summary>Cédula del paciente guardado; la lee FormHta al volver con OK.</summary>
        public string Cedula = "";
        /// <summary>
        /// Null means a new patient; otherwise this is the row being edited. It decides the title,
        /// the save button text, and whether Cargar and the duplicate check run.
        /// </summary>
        readonly Registro reg;
        TextBox tCed, tNom, tEdad, tPeso, tTalla, tApp, tMed, tSysI, tDiasI, tSysD, tDiasD;
        ComboBox cSexo;
        Label lblImc;

        public FormHtaPaciente(Registro actual)
        {
            reg = actual;
            Tema.Form(this, actual == null ? "Ingresar paciente al protocolo" : "Editar datos del paciente", 620, 470);

            Tema.Lbl(this, "Cédula:", 20, 18, 100, true); tCed = Tema.Txt(this, 130, 16, 150); tCed.MaxLength = 13;
            Button bb = Tema.Btn(this, "Buscar por nombre...", 292, 14, 170);
            Tema.Lbl(this, "Nombres:", 20, 52, 100, true); tNom = Tema.Txt(this, 130, 50, 470);
            Tema.Lbl(this, "Sexo:", 20, 86, 100); cSexo = Tema.Combo(this, 130, 84, 150, new object[] { "MASCULINO", "FEMENINO" }, false);
            Tema.Lbl(this, "Edad (años):", 300, 86, 90); tEdad = Tema.Txt(this, 394, 84, 70);
            Tema.Lbl(this, "Peso (kg):", 20, 120, 100); tPeso = Tema.Txt(this, 130, 118, 80);
            Tema.Lbl(this, "Talla (cm):", 230, 120, 80); tTalla = Tema.Txt(this, 314, 118, 80);
            lblImc = Tema.Lbl(this, "", 410, 120, 190, true);
            Tema.Lbl(this, "Antecedentes:", 20, 154, 100); tApp = Tema.Txt(this, 130, 152, 470, true, 44);
            Tema.Lbl(this, "Medicación:", 20, 204, 100); tMed = Tema.Txt(this, 130, 202, 470, true, 44);

            GroupBox g = Tema.Grupo(this, "Toma inicial (mmHg)", 20, 256, 580, 100);
            Tema.Lbl(g, "Brazo izquierdo:", 14, 28, 120).Font = Tema.Normal;
            tSysI = Tema.Txt(g, 140, 26, 60); Tema.Lbl(g, "/", 204, 28, 10).Font = Tema.Normal; tDiasI = Tema.Txt(g, 218, 26, 60);
            Tema.Lbl(g, "Brazo derecho:", 14, 62, 120).Font = Tema.Normal;
            tSysD = Tema.Txt(g, 140, 60, 60); Tema.Lbl(g, "/", 204, 62, 10).Font = Tema.Normal; tDiasD = Tema.Txt(g, 218, 60, 60);
            Tema.FuenteNormal(g);

            Button bg = Tema.Btn(this, actual == null ? "Ingresar al protocolo" : "Guardar cambios", 430, 420, 170, Tema.Verde);
            Button bc = Tema.Btn(this, "Cancelar", 310, 420, 110);
            bg.Click += (s, e) => Guardar();
            bc.Click += (s, e) => Close();
            bb.Click += (s, e) =>
            {
                // Setting tCed.Text here fires TextChanged, so Cargar fills name, sex and age from
                // the chosen patient.
                using (FormBuscar f = new FormBuscar(""))
                    if (f.ShowDialog(this) == DialogResult.OK) tCed.Text = f.CedulaElegida;
            };
            // Runs on every keystroke. Cargar overwrites name, sex and age only when Srv.Paciente
            // finds a match, so a partial cédula leaves the other boxes alone.
            tCed.TextChanged += (s, e) => Cargar();
            tPeso.TextChanged += (s, e) => Imc(); tTalla.TextChanged += (s, e) => Imc();

            // The handlers are already attached, so setting tCed.Text below also calls Cargar,
            // which returns at once in edit mode and does not replace the stored values.
            if (reg != null)
            {
                // The cédula is the key of the row, so it cannot change while editing.
                tCed.Text = reg.Clave; tCed.ReadOnly = true; bb.Enabled = false;
                tNom.Text = reg["Nombres"]; cSexo.Text = reg["Sexo"]; tEdad.Text = reg["Edad"];
                // Filling weight and height fires their TextChanged handlers, so the IMC label is
                // painted for the stored values.
                tPeso.Text = reg["Peso"]; tTalla.Text = reg["Talla"]; tApp.Text = reg["APP"]; tMed.Text = reg["Medicacion"];
                tSysI.Text = reg["DPI_Sys_Izq"]; tDiasI.Text = reg["DPI_Dias_Izq"]; tSysD.Text = reg["DPI_Sys_Der"]; tDiasD.Text = reg["DPI_Dias_Der"];
            }
        }

        /// <summary>Trae nombre, sexo y edad de la nómina al escribir una cédula que está en ella.</summary>
        void Cargar()
        {
            // Only a new patient is filled from the nómina; when editing, the stored row is kept
            // as it is.
            if (reg != null) return;
            Paciente p = Srv.Paciente(tCed.Text);
            if (p == null) return;
            // An age of 0 or less leaves the box empty rather than showing 0.
            tNom.Text = p.Nombre; cSexo.Text = p.Sexo; tEdad.Text = p.Edad > 0 ? p.Edad.ToString() : "";
        }

        /// <summary>IMC con la talla en centímetros, igual que en el triaje: solo con peso y una
        /// talla de más de 50 cm.</summary>
        object Imc()
        {
            double p = Tema.Num(tPeso), t = Tema.Num(tTalla);
            // The result is a double or "", so the same value drives the label and the IMC column.
            // Example: 70 kg and 170 cm give 70 / 1.7² = 70 / 2.89 ≈ 24.22. With weight 0 or
            // height 50 or less the result is "".
            object imc = (p > 0 && t > 50) ? (object)Math.Round(p / Math.Pow(t / 100.0, 2), 2) : "";
            lblImc.Text = imc is double ? "IMC: " + ((double)imc).ToString("0.00") : "";
            return imc;
        }

        /// <summary>An empty box is stored empty, not as 0, so the report leaves it blank.</summary>
        static object Num(TextBox t) { return t.Text.Trim() == "" ? (object)"" : Tema.Num(t); }

        void Guardar()
        {
            // If Txt.Cedula yields an empty string, the save stops here.
            string ced = Txt.Cedula(tCed.Text);
            if (ced == "" || tNom.Text.Trim() == "") { Tema.Error(this, "Cédula y nombres son obligatorios."); return; }
            try
            {
                // Syncing first makes the duplicate check and the row lookup below use the table
                // as Db.Sincronizar leaves it.
                Db.Sincronizar("HtaPacientes");
                Tabla t = Db.T("HtaPacientes");
                Registro r;
                if (reg == null)
                {
                    if (t.Filas.ContainsKey(ced)) { Tema.Error(this, "Este paciente ya está en el protocolo: búsquelo en la lista y use «Editar datos»."); return; }
                    r = t.Nuevo(ced);
                }
                else r = t.Filas.TryGetValue(reg.Clave, out Registro cur) ? cur.Copia() : reg.Copia();
                // Name and sex are stored in upper case; antecedentes and medication are stored as
                // typed, only trimmed.
                r.Set("Nombres", tNom.Text.Trim().ToUpperInvariant());
                r.Set("Sexo", cSexo.Text.Trim().ToUpperInvariant());
                r.Set("Edad", Num(tEdad));
                r.Set("Peso", Num(tPeso)); r.Set("Talla", Num(tTalla));
                // IMC is recomputed from the boxes at save time rather than read from the label.
                r.Set("IMC", Imc());
                r.Set("APP", tApp.Text.Trim()); r.Set("Medicacion", tMed.Text.Trim());
                r.Set("DPI_Sys_Izq", Num(tSysI)); r.Set("DPI_Dias_Izq", Num(tDiasI));
                r.Set("DPI_Sys_Der", Num(tSysD)); r.Set("DPI_Dias_Der", Num(tDiasD));
                Db.Guardar(r);
                // Cedula is set only after Db.Guardar succeeds. On an exception the form stays
                // open and Cedula is unchanged.
                Cedula = r.Clave;
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }
}
