using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex {
    /// <summary>Confirmar las columnas que CALNEVEX propuso al leer un formulario MDT (consumo). Queda guardado al aceptar.</summary>
    public class FormMapeoConsumo : Form {
        public Dictionary<string, string> Mapeo = new Dictionary<string, string>();
        public string Instrumento = "";
        /// <summary>
        /// Shows one combo per entry in DiagnosticoConsumo.Campos, preselected with the column CALNEVEX
        /// proposed. On OK, Mapeo and Instrumento hold the confirmed choice; on Cancel they stay
        /// empty and DialogResult is not OK.
        /// </summary>
        public FormMapeoConsumo(DiagnosticoConsumo.Lectura lec, int anio) {
            Tema.Form(this, "Columnas del archivo", 760, 150 + DiagnosticoConsumo.Campos.Length * 30);
            var l = Tema.Lbl(this, "CALNEVEX propuso a qué columna corresponde cada dato. Corrija lo que haga falta (queda guardado para la próxima importación).", 16, 8, 720);
            l.ForeColor = Tema.Gris;
            var combos = new Dictionary<string, ComboBox>();
            int y = 36;
            foreach (var c in DiagnosticoConsumo.Campos) {
                Tema.Lbl(this, c[1] + ":", 16, y + 2, 260, true);
                // The leading empty item means "no column". It lets the user clear a field the
                // file does not have.
                var cb = Tema.Combo(this, 280, y, 460, new object[] { "" }.Concat(lec.Encabezados.Cast<object>()), true);
                // A proposed column that is not among the headers cannot be selected. The combo
                // then stays without a valid choice and is read back as "".
                cb.SelectedItem = lec.Mapeo.TryGetValue(c[0], out var m) ? m : "";
                combos[c[0]] = cb;
                y += 30;
            }
            Tema.Lbl(this, "Instrumento si el archivo no lo indica:", 16, y + 4, 260, true);
            var cIns = Tema.Combo(this, 280, y + 2, 300, new object[] { "Matriz de diagnóstico inicial del MDT" }.Concat(RegistrosMdt.Instrumentos("CONSUMO")), false);
            cIns.SelectedIndex = 0;
            var ok = Tema.Btn(this, "Continuar", 630, y + 40, 110, Tema.Verde, 34);
            var canc = Tema.Btn(this, "Cancelar", 510, y + 40, 110, h: 34);
            ClientSize = new Size(760, y + 86);
            canc.Click += (s, e) => Close();
            ok.Click += (s, e) => {
                // A combo with no selection is stored as "". This way every key of Campos is
                // present in Mapeo before the check below.
                foreach (var p in combos) Mapeo[p.Key] = Convert.ToString(p.Value.SelectedItem ?? "");
                // This indexes the four keys directly, so Campos must contain CEDULA,
                // DROGA_PRINCIPAL, PUNTAJE and NIVEL. The form stays open until at least one of
                // them is mapped.
                if (Mapeo["CEDULA"] == "" && Mapeo["DROGA_PRINCIPAL"] == "" && Mapeo["PUNTAJE"] == "" && Mapeo["NIVEL"] == "") {
                    Tema.Error(this, "Indique al menos la cédula, la droga principal, el puntaje o el nivel."); return;
                }
                // Index 0 is the descriptive default entry, and it is stored under the short code
                // "MATRIZ MDT" rather than its display text.
                Instrumento = cIns.SelectedIndex == 0 ? "MATRIZ MDT" : cIns.Text;
                DialogResult = DialogResult.OK; Close();
            };
        }
    }
}
