namespace Calnevex {
    using System;
    using System.Linq;
    using System.Windows.Forms;
    using System.Collections.Generic;
    /// <summary>
    /// Elección de los exámenes y del tipo de evaluación que se imprimen en la orden.
    /// </summary>
    public class FormExamenes : Form {
        CheckedListBox lst;
        ComboBox cmbTipo;
        TextBox txtOtro;
        public List<string> Elegidos = new List<string>();
        public string Tipo = "PERIÓDICO";
        /// <summary>Se elige el motivo de evaluación (periódica, ingreso, reintegro o retiro) y los exámenes,
        ///  que vienen todos marcados; pueden añadirse otros separados por coma o punto y coma.</summary>
        public FormExamenes(int n) {
            // The count is shown only for information; the dialog never uses it to limit how many
            // exams can be chosen.
            Tema.Form(this, "Orden de exámenes", 460, 600);
            Tema.Lbl(this, "Se generará una orden para " + n + " colaborador(es).", 16, 12, 420, true);
            Tema.Lbl(this, "Tipo de evaluación:", 16, 44, 130);
            cmbTipo = Tema.Combo(this, 150, 42, 180, new object[] { "PERIÓDICO", "INGRESO", "REINTEGRO", "RETIRO" }, true);
            cmbTipo.SelectedIndex = 0;
            lst = new CheckedListBox { Left = 16, Top = 78, Width = 420, Height = 400, CheckOnClick = true };
            foreach (string e in Seg.ExamenesPeriodicos) lst.Items.Add(e, true);
            Controls.Add(lst);
            Tema.Lbl(this, "Otro examen:", 16, 488, 90);
            txtOtro = Tema.Txt(this, 110, 486, 326);
            Button b = Tema.Btn(this, "Generar PDF", 316, 548, 120, Tema.Verde);
            Button c = Tema.Btn(this, "Cancelar", 196, 548, 110);
            // Elegidos is rebuilt from scratch on every click, so a rejected attempt leaves
            // nothing behind for the next one.
            b.Click += delegate {
                Elegidos = lst.CheckedItems.Cast<object>().Select(delegate (object o) { return o.ToString(); }).ToList();
                // Both ';' and ',' separate extra exams. "a, ;b" gives "a" and "b" because blank
                // pieces are trimmed and dropped. Duplicates of checked items are kept.
                string[] otros = (txtOtro.Text).Split(new[] { ';', ',' });
                foreach (string s in otros) if ((s).Trim() != "") Elegidos.Add((s).Trim());
                // With nothing chosen the dialog stays open and DialogResult is not set, so
                // callers see OK only with at least one exam.
                if (Elegidos.Count == 0) { Tema.Error(this, "Marque al menos un examen."); return; }
                // Tipo changes only on acceptance. Its default "PERIÓDICO" matches item 0, the
                // preselected one.
                Tipo = cmbTipo.SelectedItem.ToString();
                DialogResult = DialogResult.OK; Close();
            };
            c.Click += delegate { Close(); };
        }
    }
}
