using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex {

    /// <summary>Pendiente de las dos encuestas del MdT (cuestionario psicosocial y diagnóstico de
    /// consumo): el médico activa el aviso para un año; mientras el aviso esté activo, en el expediente
    /// y al atender en la sala a quien todavía no la llenó se le recuerda con un botón que abre el
    /// modo encuesta.</summary>
    public static class EncuestasMdt {

        static string ClaveActiva(string tipo) => "ENCUESTA_ACTIVA_" + tipo;

        /// <summary>Año para el que está activo el aviso de esta encuesta (<c>0</c> = no hay).</summary>
        public static int AnioActivo(string tipo) {
            // A missing, non-numeric or unreadable setting counts as "no active notice" (0).
            try { return int.TryParse(Db.LeerConfig(ClaveActiva(tipo)), out int a) ? a : 0; } catch { return 0; }
        }

        public static void ConfigurarAviso(System.Windows.Forms.IWin32Window owner, string tipo, int anio) {
            int activo = AnioActivo(tipo);
            string nombre = tipo == "PSICOSOCIAL" ? "cuestionario psicosocial" : "diagnóstico de consumo";
            // Called for the active year, this offers to switch the notice off by storing "0".
            // Called for any other year, it offers to switch the notice on for that year,
            // replacing the previous one.
            if (activo == anio) {
                if (!Tema.Pregunta(owner, $"El aviso «Pendiente: {nombre} {anio}» está ACTIVO: sale en el expediente y al atender a quien todavía no lo hizo.\n\n¿Desactivarlo?")) return;
                try { Db.GuardarConfig(ClaveActiva(tipo), "0"); } catch (Exception e) { Tema.Error(owner, e.Message); }
                return;
            }
            if (!Tema.Pregunta(owner, $"¿Activar el aviso «Pendiente: {nombre} {anio}»?\n\nSaldrá en el expediente y al atender en la sala a cada trabajador activo que todavía no lo haya llenado en {anio}, con un botón para abrir el modo encuesta.")) return;
            try { Db.GuardarConfig(ClaveActiva(tipo), anio.ToString()); } catch (Exception ex) { Tema.Error(owner, ex.Message); }
        }

        /// <summary>Si el trabajador todavía debe llenar esta encuesta en el año activo: existe en la
        /// nómina y está activo, y no hay su respuesta para ese año (psicosocial: participó en el
        /// grupo; consumo: tiene su cuestionario).</summary>
        public static bool Pendiente(string tipo, string ced) {
            int anio = AnioActivo(tipo);
            if (anio == 0) return false;
            var p = Srv.FilaNomina(ced);
            // An unknown ID and a payroll status that normalises to INACTIVO are both treated as
            // nothing pending.
            if (p == null || Txt.Norm(p["ESTADO"]) == "INACTIVO") return false;   // el inactivo no tiene que llenarla
            // Participo is checked for either type. For CONSUMO, a stored diagnosis for that year
            // also counts as answered.
            if (Psicosocial.Participo(tipo, anio, ced)) return false;
            return tipo != "CONSUMO" || DiagnosticoConsumo.De(ced, anio) == null;
        }

        /// <summary>Encuestas activas pendientes para este trabajador (psicosocial primero).</summary>
        public static List<string> Pendientes(string ced) {
            var l = new List<string>();
            try {
                // Refreshes both tables before the checks so a survey filled on another machine is
                // seen. Any error yields an empty list, which means no reminder.
                Db.Sincronizar("EncuestaParticipacion", "DiagConsumo");
                if (Pendiente("PSICOSOCIAL", ced)) l.Add("PSICOSOCIAL");
                if (Pendiente("CONSUMO", ced)) l.Add("CONSUMO");
            } catch { }
            return l;
        }

        static string Texto(string tipo) =>
            "Pendiente: " + (tipo == "PSICOSOCIAL" ? "cuestionario psicosocial " : "diagnóstico de consumo ") + AnioActivo(tipo);

        /// <summary>Avisos en el expediente: uno por encuesta activa pendiente.</summary>
        public static void Avisos(FlowLayoutPanel panel, string ced, Form owner) {
            foreach (string tipo in Pendientes(ced)) {
                // Local copy so that each button's handler keeps its own type.
                var t = tipo;
                var b = new Button {
                    Text = Texto(t) + "  ›  Abrir encuesta", AutoSize = true, FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(255, 242, 204), ForeColor = Color.FromArgb(156, 87, 0),
                    Font = Tema.Negrita, Margin = new Padding(4, 2, 4, 2), Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 0;
                b.Click += (s, e) => {
                    if (t == "PSICOSOCIAL") AbrirPsicosocial(owner, null, ced);
                    else AbrirConsumo(owner, ced);
                };
                panel.Controls.Add(b);
            }
            // Only a user flagged as a doctor sees the confidential line. The current year is
            // used, or last year when this year has none.
            if (Sesion.Usuario?.EsMedico == true) {        // el paciente no ve su diagnóstico de consumo
                try {
                    var dx = DiagnosticoConsumo.De(ced, DateTime.Today.Year) ?? DiagnosticoConsumo.De(ced, DateTime.Today.Year - 1);
                    if (dx != null) panel.Controls.Add(new Label {
                        Text = "DIAGNÓSTICO DE CONSUMO " + dx["AÑO"] + " (confidencial): " + dx["NIVEL"] +
                            (DiagnosticoConsumo.NoConsume(dx["DROGA_PRINCIPAL"]) ? "" : " · " + dx["DROGA_PRINCIPAL"] + (dx["FRECUENCIA"] != "" ? ", " + dx["FRECUENCIA"].ToLowerInvariant() : "")),
                        AutoSize = true, MaximumSize = new Size(1200, 0), BackColor = Tema.Celeste, ForeColor = Tema.Azul,
                        Font = Tema.Negrita, Padding = new Padding(6, 2, 6, 2), Margin = new Padding(4, 2, 4, 2)
                    });
                } catch { }
            }
        }

        /// <summary>Al pasarlo a la sala: si le falta alguna encuesta activa, ofrece llenarla en el
        /// momento. Una vez por persona al día para no molestar al volver a llamarlo.</summary>
        public static void AvisoAlAtender(Form owner, string ced) {
            try {
                var pend = Pendientes(ced);
                // Key is the date plus the normalised ID, for example "20240307" + ID. It allows
                // at most one prompt per person per day.
                string clave = DateTime.Today.ToString("yyyyMMdd") + Txt.Cedula(ced);
                // HashSet.Add returns false for a key already seen, so repeated calls do nothing.
                // The set is static, so it lives only while the process runs and is shared by all
                // callers.
                if (pend.Count == 0 || !avisados.Add(clave)) return;
                var p = Srv.Paciente(ced);
                if (!Tema.Pregunta(owner, (p != null ? p.Nombre + "\n\n" : "") + string.Join("\n", pend.Select(Texto)) +
                    "\n\n¿Abrir ahora el modo encuesta para que el trabajador lo llene (antes o después de la consulta)?")) return;
                // Opens the pending surveys one after another as modal dialogs, psychosocial
                // first.
                foreach (var t in pend) {
                    if (t == "PSICOSOCIAL") AbrirPsicosocial(owner, null, ced);
                    else AbrirConsumo(owner, ced);
                }
            } catch { }
        }

        /// <summary>Abre el cuestionario psicosocial en modo encuesta.</summary>
        public static void AbrirPsicosocial(System.Windows.Forms.IWin32Window owner, string empresa, string ced) {
            try {
                Psicosocial.Sincronizar();
                using (var f = new FormEncuesta("PSICOSOCIAL", empresa, ced)) f.ShowDialog(owner);
            } catch (Exception e) { Tema.Error(owner, e.Message); }
        }

        /// <summary>Abre el cuestionario de consumo en modo encuesta.</summary>
        public static void AbrirConsumo(System.Windows.Forms.IWin32Window owner, string ced) {
            try {
                DiagnosticoConsumo.Sincronizar();
                using (var f = new FormEncuesta("CONSUMO", null, ced)) f.ShowDialog(owner);
            } catch (Exception e) { Tema.Error(owner, e.Message); }
        }

        /// <summary>PIN de cualquier médico activo (o del propio usuario) para salir del modo encuesta.
        /// Si no coincide con ninguno, o no se puede comprobar, no se deja salir.</summary>
        public static bool PinMedico(System.Windows.Forms.IWin32Window owner) {
            // Any non-empty PIN is then compared against every candidate.
            string pin = FormPin.Pedir(owner, "PIN del médico para salir del modo encuesta:", true, 6);
            if (string.IsNullOrEmpty(pin)) return false;
            try {
                var meds = new List<Persona>();
                // The logged-in user is tried first even if not a doctor. Active doctors follow,
                // so duplicates are only compared twice.
                if (Sesion.Usuario != null) meds.Add(Sesion.Usuario);
                meds.AddRange(Cat.Activos.Where(p => p.EsMedico));
                foreach (var m in meds) {
                    string guardado = Cat.PinGuardado(m.Iniciales);
                    // An empty stored hash never matches, so a doctor without a PIN cannot unlock.
                    // The hash is salted with the initials.
                    if (guardado != "" && guardado == Cat.HashPin(m.Iniciales, pin)) return true;
                }
            } catch { }
            Tema.Error(owner, "PIN incorrecto.");
            return false;
        }

        static readonly HashSet<string> avisados = new HashSet<string>();
    }
}
