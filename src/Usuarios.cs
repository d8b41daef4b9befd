/*
 * Keeps admin rights, recovery emails and PIN reset in configuration entries, plus FormTexto, a
 * one-line prompt dialog. The admin list is one ADMIN entry of initials, and each recovery email
 * sits under CORREO_REC_ followed by the uppercased initials. Recuperar sends a six-digit code
 * through Correo, takes it back through FormPin within MinutosCodigo and MaxIntentos tries, and
 * then calls CrearPinNuevo to save a new PIN. OfrecerCorreo runs after a first login and stores an
 * address only if CorreoValido accepts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Calnevex {

/// Cuentas de usuario: quiénes son administradores y cuáles no.
public static class Usuarios
{
    public const int MinutosCodigo = 15;
    public const int MaxIntentos = 3;

    /// Iniciales marcadas como administradores en CALNEVEX.
    public static List<string> Admins()
    {
        // A read failure yields an empty list, so NombreAdmin falls back to "el administrador".
        try { return LeerAdmins(); } catch { return new List<string>(); }
    }

    static List<string> LeerAdmins()
    {
        string s = Db.LeerConfig("ADMIN");
        // The list can be split by commas or semicolons. Blanks are dropped and entries are
        // uppercased, so " ab; cd ," becomes [AB, CD].
        return s.Split(new char[] { ',', ';' }).Select(x => x.Trim().ToUpperInvariant()).Where(x => x != "").ToList();
    }

    public static bool EsAdmin(Persona p)
    {
        if (p == null) return false;
        List<string> admins;
        // Here a read failure denies admin rights instead of falling back to the unconfigured rule
        // below.
        try { admins = LeerAdmins(); } catch { return false; }
        if (admins.Count == 0) return p.EsMedico;   // instalación sin configurar
        // A person matches either by uppercased initials or by Txt.Norm of their full name, so the
        // list may hold either form.
        return admins.Contains((p.Iniciales ?? "").Trim().ToUpperInvariant()) || admins.Contains(Txt.Norm(p.Nombre));
    }

    public static string NombreAdmin()
    {
        var a = Admins().FirstOrDefault();
        var p = a == null ? null : Cat.PorIniciales(a);
        return p == null ? "el administrador" : p.Nombre;
    }

    /// Marca como administradores a la lista que se da y deja de serlo todo el resto.
    public static void PonerAdmins(IEnumerable<string> iniciales)
    { Db.GuardarConfig("ADMIN", string.Join(",", iniciales.Select(x => x.Trim().ToUpperInvariant()).Where(x => x != "").Distinct())); }

    /// Correo al que CALNEVEX manda el código de recuperación.
    public static string CorreoRecuperacion(string ini)
    { try { return Db.LeerConfig("CORREO_REC_" + ini.Trim().ToUpperInvariant()); } catch { return ""; } }

    /// Lo guarda en la configuración; si viene vacío, lo borra.
    public static void GuardarCorreoRecuperacion(string ini, string correo)
    { if (string.IsNullOrWhiteSpace(correo)) { Db.BorrarConfig("CORREO_REC_" + ini.Trim().ToUpperInvariant()); return; }
        // The key uses trimmed, uppercased initials, matching CorreoRecuperacion, so "ab " and
        // "AB" share one entry.
        Db.GuardarConfig("CORREO_REC_" + ini.Trim().ToUpperInvariant(), correo.Trim()); }

    public static bool CorreoValido(string c)
    { c = (c ?? "").Trim(); int a = c.IndexOf('@'); return a > 0 && c.IndexOf('.', a) > a + 1 && !c.EndsWith(".") && !c.Contains(" ") && c.Length <= 200; }

    /// Borra el PIN del usuario para restablecerlo.
    public static void BorrarPin(string ini)
    { Db.BorrarConfig("PIN_" + ini.Trim().ToUpperInvariant()); }


    /// ¿Este usuario ya tiene PIN?
    public static bool TienePin(string ini)
    { try { return Cat.PinGuardado(ini) != ""; } catch { return false; } }

    /// "ab***@dominio"
    public static string Ocultar(string correo)
    { int a = correo.IndexOf('@'); return a > 3 ? correo.Substring(0, 2) + "***" + correo.Substring(a) : "***" + correo.Substring(Math.Max(0,a)); }

    static int CodigoAleatorio()
    { var b = new byte[4]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b); return (int)(BitConverter.ToUInt32(b, 0) % 1000000); }

    public static bool Recuperar(IWin32Window w, Persona p)
    { string dest = CorreoRecuperacion(p.Iniciales);
        if (dest == "") { Tema.Error(w, p.Nombre + " no tiene correo de recuperación configurado.\n\nPida a " + NombreAdmin() + " que restablezca su PIN (Herramientas > Administración)."); return false; }
        string cod = CodigoAleatorio().ToString("000000");
        try { Correo.Enviar(dest, "CALNEVEX - Código para restablecer su PIN", "<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Hola, " + Correo.Html(p.Nombre) + ".<br><br>Su código para restablecer el PIN de CALNEVEX es:</p><p style='font-family:Calibri,Arial;font-size:20pt;'><b>" + cod + "</b></p><p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Vence en " + MinutosCodigo + " minutos.<br>Si usted no lo pidió, avise al administrador de CALNEVEX.<br><br>Servicio Médico Ocupacional</p>"); }
        catch (Exception e) { Tema.Error(w, "No se pudo enviar el código por Outlook: " + e.Message + "\n\nPida a " + NombreAdmin() + " que restablezca su PIN."); return false; }
        // Marks when the code was sent. The expiry test compares against this value plus
        // MinutosCodigo.
        DateTime vence = DateTime.Now;
        Tema.Info(w, "Se envió un código de 6 números a " + Ocultar(dest) + ".\nRevise su correo (también la carpeta de correo no deseado). Vence en " + MinutosCodigo + " minutos.");
        for (int i = 1; i <= MaxIntentos; i++)
        { var t = FormPin.Pedir(w, "Escriba el código enviado a " + Ocultar(dest) + " (intento " + i + " de " + MaxIntentos + "):", false, 6);
            if (t == null) return false;
            // Expiry is checked before the code is compared, so a correct code typed after 15
            // minutes is still refused.
            if (DateTime.Now > vence.AddMinutes(Usuarios.MinutosCodigo)) { Tema.Error(w, "El código venció. Vuelva a pedir uno con \"Olvidé mi PIN\"."); return false; }
            if (t == cod) return CrearPinNuevo(w, p);
            // No per-try message on the last attempt, because the final "incorrect N times"
            // message follows the loop.
            if (i < MaxIntentos) Tema.Error(w, "Código incorrecto."); }
        Tema.Error(w, "Código incorrecto " + MaxIntentos + " veces."); return false; }

    public static bool CrearPinNuevo(IWin32Window w, Persona p)
    { var a = FormPin.Pedir(w, "Código correcto. Escriba su PIN nuevo (4 a 6 dígitos):");
        if (a == null) return false;
        // The prompt uses FormPin's default length of 6, so this gives the same 4 to 6 digit rule
        // as login.
        if (a.Length < 4 || !a.All(char.IsDigit)) { Tema.Error(w, "El PIN debe tener de 4 a 6 dígitos."); return false; }
        var b = FormPin.Pedir(w, "Confirme el PIN nuevo:");
        if (b != a) { Tema.Error(w, "Los PIN no coinciden."); return false; }
        Cat.GuardarPin(p.Iniciales, a); Tema.Info(w, "PIN nuevo guardado. Úselo para ingresar a CALNEVEX (también en el Excel)."); return true; }

    /// Pide el correo de recuperación a quien todavía no lo tiene.
    public static void OfrecerCorreo(IWin32Window w, Persona p)
    { if (CorreoRecuperacion(p.Iniciales) != "") return;
        // Prefilled with the person's catalog email. An empty answer or Cancel (null) skips it
        // without an error.
        var c = FormTexto.Pedir(w, "Correo de recuperación", "Si olvida su PIN, CALNEVEX le enviará un código a este correo.\nEscriba su correo (o deje vacío para hacerlo después en Herramientas):", p.Correo);
        if (string.IsNullOrWhiteSpace(c)) return;
        if (!CorreoValido(c)) { Tema.Error(w, "El correo no es válido. Puede configurarlo después en Herramientas > Mi correo de recuperación."); return; }
        try { GuardarCorreoRecuperacion(p.Iniciales, c); Tema.Info(w, "Correo de recuperación guardado."); }
        catch (Exception e) { Tema.Error(w, "No se pudo guardar: " + e.Message); } }

}

/// Un cuadro de texto para contestar una pregunta.
public class FormTexto : Form
{
    public static string Pedir(IWin32Window owner, string titulo, string mensaje, string inicial)
    { using (var f = new FormTexto(titulo, mensaje, inicial)) return f.ShowDialog(owner) == DialogResult.OK ? f.t.Text.Trim() : null; }
    TextBox t;
    FormTexto(string titulo, string mensaje, string inicial)
    { Tema.Form(this, titulo, 460, 170);
        var lb = Tema.Lbl(this, mensaje, 16, 10, 430, false); lb.Height = 52;
        t = Tema.Txt(this, 16, 70, 428); t.Text = inicial ?? "";
        var ok = Tema.Btn(this, "Aceptar", 334, 120, 110, Tema.Verde); ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        var no = Tema.Btn(this, "Cancelar", 214, 120, 110); no.Click += (s, e) => Close();
        AcceptButton = ok;
    }
}

}
