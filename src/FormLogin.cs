/*
 * Windows Forms dialogs for signing in and for picking an employee. FormLogin lists active staff
 * for the chosen module and checks the typed PIN against the stored hash. If a user has no PIN
 * yet, it asks them to type it again through FormPin, saves it, and offers to store a recovery
 * email. A correct PIN fills Sesion and Db.Usuario and closes the form with OK, while three wrong
 * PINs close it with Abort. FormBuscar searches the payroll as the user types and hands back the
 * chosen ID number through CedulaElegida.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Calnevex {

/// Inicio de sesión: módulo, usuario y PIN.
public class FormLogin : Form
{
    RadioButton rbAg, rbDm, rbIess;
    ComboBox cmbPersona;
    TextBox txtPin;
    Label lblInfo;
    /// <summary>
    /// Wrong-PIN count for this form instance. It never resets, so failures on different users in
    /// the same session add up toward the limit of three.
    /// </summary>
    int intentos;

    public FormLogin()
    { Tema.Form(this, "Inicio de sesión", 460, 330); StartPosition = FormStartPosition.CenterScreen;
        var cab = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Tema.Azul }; Controls.Add(cab);
        cab.Controls.Add(new Label { Text = "CALNEVEX", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 18f), Left = 18, Top = 8, AutoSize = true });
        cab.Controls.Add(new Label { Text = "Sistema de Atención Médica Ocupacional", ForeColor = Color.FromArgb(200, 215, 235), Font = Tema.Sub, Left = 20, Top = 40, AutoSize = true });
        Tema.Lbl(this, "¿En qué módulo trabajará?", 20, 78, 300, true);
        rbAg = new RadioButton { Text = "Agendamiento / Enfermería", Left = 24, Top = 102, Width = 200, Checked = true };
        rbDm = new RadioButton { Text = "Dispensario Médico (C1)", Left = 24, Top = 126, Width = 200 };
        rbIess = new RadioButton { Text = "IESS (C2)", Left = 240, Top = 126, Width = 160 };
        Controls.AddRange(new Control[] { rbAg, rbDm, rbIess });
        // CheckedChanged fires on the button being unchecked as well as on the one being checked,
        // so the r.Checked guard makes one module switch refill the list once, not twice.
        foreach (var r in new[] { rbAg, rbDm, rbIess }) r.CheckedChanged += (s, e) => { if (r.Checked) LlenarPersonas(); };
        Tema.Lbl(this, "Usuario:", 20, 164, 80, true);
        cmbPersona = Tema.Combo(this, 100, 162, 330, null, true);
        Tema.Lbl(this, "PIN:", 20, 200, 80, true);
        txtPin = Tema.Txt(this, 100, 198, 120, false, 24); txtPin.PasswordChar = '●'; txtPin.MaxLength = 6;
        lblInfo = Tema.Lbl(this, "", 20, 232, 420, false); lblInfo.ForeColor = Tema.Gris; lblInfo.Height = 34;
        // For a user with a stored PIN, this starts the email-code reset in Usuarios.Recuperar and
        // clears the PIN box if it succeeds. A user with no PIN only gets a hint, because their
        // first login creates one.
        var rec = new LinkLabel { Text = "¿Olvidó su PIN?", Left = 232, Top = 201, Width = 140, Font = Tema.Sub };
        rec.LinkClicked += delegate { var p = cmbPersona.SelectedItem as Persona;
            if (p == null) return;
            if (Cat.PinGuardado(p.Iniciales) == "") { Tema.Info(this, "Este usuario todavía no tiene PIN: escriba el que desea usar y pulse Ingresar."); return; }
            if (Usuarios.Recuperar(this, p)) { txtPin.Clear(); txtPin.Focus(); } };
        Controls.Add(rec);
        var ok = Tema.Btn(this, "Ingresar", 330, 278, 100, Tema.Verde); ok.Click += (s, e) => Ingresar();
        AcceptButton = ok;
        // Set after the controls exist, so the first-time hint also updates when LlenarPersonas
        // selects index 0 at the end of the constructor.
        cmbPersona.SelectedIndexChanged += delegate { MostrarAyudaPin(); };
        LlenarPersonas();
    }

    /// <summary>
    /// The module key is "DM" or "IESS" when one of those buttons is checked, and "AGENDAMIENTO"
    /// otherwise. It decides who is listed and whether a shift is registered.
    /// </summary>
    string Modulo { get { return rbDm.Checked ? "DM" : (rbIess.Checked ? "IESS" : "AGENDAMIENTO"); } }

    void LlenarPersonas()
    { cmbPersona.Items.Clear();
        // Scheduling/nursing lists active people who are nurses or doctors. DM and IESS list
        // doctors only.
        var lista = Modulo == "AGENDAMIENTO" ? Cat.Activos.Where(p => p.EsEnfermeria || p.EsMedico) : Cat.Activos.Where(p => p.EsMedico);
        foreach (var p in lista) cmbPersona.Items.Add(p);
        if (cmbPersona.Items.Count > 0) cmbPersona.SelectedIndex = 0; }

    void MostrarAyudaPin()
    { var p = cmbPersona.SelectedItem as Persona; if (p == null) return;
        // An empty stored PIN means the user has never signed in. Errors from reading it are shown
        // in the label instead of escaping the event handler.
        try { lblInfo.Text = Cat.PinGuardado(p.Iniciales) == "" ? "Primera vez: escriba el PIN que desea usar (4 a 6 dígitos). Se le pedirá confirmarlo." : ""; }
        catch (Exception e) { lblInfo.Text = e.Message; } }

    void Ingresar()
    { var p = cmbPersona.SelectedItem as Persona; if (p == null) { Tema.Error(this, "Seleccione un usuario."); return; }
        // Both checks must pass: the Activo flag on the person and the separate Bajas list.
        if (!p.Activo || Bajas.EsInactivo(p.Iniciales)) { Tema.Error(this, p.Nombre + " fue dado de baja en CALNEVEX. Si vuelve a trabajar, el administrador debe reactivarlo."); return; }
        string pin = txtPin.Text.Trim();
        // Together with MaxLength = 6, this allows 4 to 6 digits. For example, "123" is rejected,
        // and so is "12a4".
        if (pin.Length < 4 || !pin.All(char.IsDigit)) { Tema.Error(this, "El PIN debe tener de 4 a 6 dígitos."); return; }
        string guardado = Cat.PinGuardado(p.Iniciales);
        if (guardado == "")
        { var conf = FormPin.Pedir(this, "Confirme su nuevo PIN escribiéndolo otra vez:", true);
            if (conf != pin) { Tema.Error(this, "Los PIN no coinciden. Intente de nuevo."); txtPin.Clear(); return; }
            Cat.GuardarPin(p.Iniciales, pin);
            Tema.Info(this, "PIN creado. Úselo cada vez que ingrese a CALNEVEX.");
            Usuarios.OfrecerCorreo(this, p);
        }
        else if (Cat.HashPin(p.Iniciales, pin) != guardado)
        { intentos++; txtPin.Clear();
            // Reached on the third miss, after 1 and 2 showed "2" and then "1" attempts left. The
            // Abort result lets the caller tell this apart from OK or a plain close.
            if (intentos >= 3) { Tema.Error(this, "PIN incorrecto 3 veces. La aplicación se cerrará.\n\nSi olvidó su PIN, use \"¿Olvidó su PIN?\" o pida a " + Usuarios.NombreAdmin() + " que lo restablezca."); DialogResult = DialogResult.Abort; Close(); return; }
            Tema.Error(this, "PIN incorrecto. Le quedan " + (3 - intentos) + " intento(s)."); return;
        }
        Sesion.Usuario = p; Sesion.Modulo = Modulo; Db.Usuario = p.Nombre;
        // Scheduling logins record no shift. DM and IESS logins register one under the module and
        // user name.
        if (Modulo != "AGENDAMIENTO")
            Srv.RegistrarTurno(Modulo, p.Nombre);
        DialogResult = DialogResult.OK; Close(); }
}

/// Pide un PIN (hasta 6 cifras) o una clave más larga.
public class FormPin : Form
{
    /// <summary>
    /// Returns the trimmed text on Aceptar and null on any other close. With oculto false the
    /// characters are visible, which the recovery code uses.
    /// </summary>
    public static string Pedir(IWin32Window owner, string mensaje, bool oculto = true, int largo = 6)
    { using (var f = new FormPin(mensaje, largo)) { if (!oculto) f.t.PasswordChar = '\0'; return f.ShowDialog(owner) == DialogResult.OK ? f.t.Text.Trim() : null; } }
    TextBox t;
    FormPin(string mensaje, int largo)
    { bool grande = largo > 6;
        Tema.Form(this, grande ? "Clave" : "PIN", grande ? 460 : 340, grande ? 190 : 140);
        var lb = Tema.Lbl(this, mensaje, 16, 12, grande ? 430 : 310, false); lb.Height = grande ? 84 : 36;
        t = Tema.Txt(this, 16, grande ? 104 : 56, grande ? 300 : 140, false, 24); t.PasswordChar = '●'; t.MaxLength = largo;
        var b = Tema.Btn(this, "Aceptar", grande ? 334 : 214, grande ? 146 : 96, 110, Tema.Verde); b.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        AcceptButton = b; }
}

/// Busca un colaborador por nombre o cédula.
public class FormBuscar : Form
{
    TextBox txt; ListView lv;
    public string CedulaElegida;
    public FormBuscar(string inicial = "")
    { Tema.Form(this, "Buscar colaborador", 760, 460);
        Tema.Lbl(this, "Apellidos, nombres o cédula:", 16, 16, 190, true);
        txt = Tema.Txt(this, 210, 14, 380); txt.Text = inicial;
        lv = new ListView { Left = 16, Top = 50, Width = 728, Height = 350, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
        // Each "Header|width" pair becomes a column, so "Cédula|90" is a 90-pixel Cédula column.
        foreach (var c in "Cédula|90;Colaborador|250;Puesto|170;Área|120;Empresa|90".Split(';')) lv.Columns.Add(c.Split('|')[0], int.Parse(c.Split('|')[1]));
        Controls.Add(lv);
        var ok = Tema.Btn(this, "Seleccionar", 624, 412, 120, Tema.Verde); ok.Click += (s, e) => Elegir();
        var no = Tema.Btn(this, "Cancelar", 500, 412, 110); no.Click += (s, e) => Close();
        lv.DoubleClick += (s, e) => Elegir();
        txt.TextChanged += (s, e) => Filtrar();
        Shown += delegate { txt.Focus(); Filtrar(); }; }
    void Filtrar()
    { lv.BeginUpdate(); lv.Items.Clear();
        // Searching starts only at three trimmed characters. Shorter text leaves the list empty.
        if (txt.Text.Trim().Length >= 3)
            foreach (var r in Srv.BuscarNomina(txt.Text, 200))
                lv.Items.Add(new ListViewItem(new[] { Txt.Cedula(r["CEDULA"]), r["NOMBRE COMPLETO"], r["PUESTO_TRABAJO"], r["DEPARTAMENTO"], r["NOMBRE_EMPRESA"] }));
        lv.EndUpdate();
        // A single match is preselected, so Seleccionar or a double click works without clicking
        // the row first.
        if (lv.Items.Count == 1) lv.Items[0].Selected = true; }
    void Elegir()
    { if (lv.SelectedItems.Count == 0) return; CedulaElegida = lv.SelectedItems[0].Text; DialogResult = DialogResult.OK; Close(); }
}
}
