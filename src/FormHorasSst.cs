using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Alta y edición por mes de las horas hombre trabajadas y del número de trabajadores
    /// que reporta Talento Humano. Esos datos alimentan los indicadores de accidentalidad.</summary>
    public class FormHorasSst : Form
    {
        private DataGridView g;
        // Keys of the records shown at opening: only these can be deleted by removing their row.
        private System.Collections.Generic.HashSet<string> cargadas = new System.Collections.Generic.HashSet<string>();

        public FormHorasSst()
        {
            Tema.Form(this, "Horas hombre trabajadas por mes", 820, 560);
            var lbl = Tema.Lbl(this, "Horas hombre trabajadas y número de trabajadores de cada mes (los da Talento Humano). Si un mes no tiene dato, los indicadores lo estiman con la nómina activa x 8 h x 20 días.", 14, 10, 790);
            lbl.Height = 38; lbl.ForeColor = Tema.Gris;

            g = new DataGridView
            {
                Left = 14, Top = 54, Width = 790, Height = 410, AllowUserToAddRows = true, AllowUserToDeleteRows = true,
                RowHeadersWidth = 26, BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false
            };
            g.ColumnHeadersDefaultCellStyle.BackColor = Tema.Celeste;
            g.ColumnHeadersDefaultCellStyle.Font = Tema.Negrita;
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Año", FillWeight = 12 });
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Mes (1-12)", FillWeight = 12 });
            var colEmp = new DataGridViewComboBoxColumn { HeaderText = "Empresa", FillWeight = 40, FlatStyle = FlatStyle.Flat };
            foreach (var m in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != "")) colEmp.Items.Add(m.ToUpperInvariant());
            g.Columns.Add(colEmp);
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Trabajadores", FillWeight = 16 });
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Horas hombre", FillWeight = 20 });
            // A value that is not in the combo list would otherwise raise a dialog for every cell.
            g.DataError += (s, e) => { e.ThrowException = false; };
            Controls.Add(g);
            // Mono creates the BindingContext on the first edit of a combo cell and that ends the
            // edit, so the first company could not be chosen; it is created here beforehand.
            g.BindingContext = BindingContext;

            try { Db.Sincronizar("SstHoras"); } catch { }
            foreach (var r in Sst.TH.Filas.Values.OrderByDescending(x => x.Num("AÑO")).ThenByDescending(x => x.Num("MES")))
            {
                // Companies are upper-cased so stored names match the combo items, and unknown
                // ones are added so the cell shows no DataError.
                var emp = r["EMPRESA"].ToUpperInvariant();
                if (!colEmp.Items.Contains(emp) && emp != "") colEmp.Items.Add(emp);
                g.Rows[g.Rows.Add(r.Num("AÑO").ToString(), r.Num("MES").ToString(), emp, r.Num("TRABAJADORES").ToString(), r.Num("HORAS_HOMBRE").ToString())].Tag = r.Clave;
                cargadas.Add(r.Clave);
            }

            var b = Tema.Btn(this, "Guardar", 694, 478, 110, Tema.Verde, 30);
            var c = Tema.Btn(this, "Cerrar", 574, 478, 110, null, 30);
            b.Click += (s, e) => Guardar();
            c.Click += (s, e) => Close();
        }

        private void Guardar()
        {
            g.EndEdit();
            try
            {
                // The table is synchronised before comparing, so deletions are computed against
                // current data and not a stale copy.
                Db.Sincronizar("SstHoras");
                int cambios = 0;
                var vistas = new System.Collections.Generic.HashSet<string>();
                foreach (DataGridViewRow f in g.Rows)
                {
                    if (f.IsNewRow) continue;
                    int an, me;
                    // Rows with a non-numeric year, a month outside 1 to 12 or no company are
                    // skipped, and the record they were loaded from is kept as it was.
                    if (!int.TryParse(Convert.ToString(f.Cells[0].Value), out an) || !int.TryParse(Convert.ToString(f.Cells[1].Value), out me) || me < 1 || me > 12) { vistas.Add(Convert.ToString(f.Tag)); continue; }
                    var emp = Convert.ToString(f.Cells[2].Value).Trim().ToUpperInvariant();
                    if (emp == "") { vistas.Add(Convert.ToString(f.Tag)); continue; }
                    double tr, hh;
                    // A comma is accepted as the decimal separator; unparsable text is saved as 0.
                    double.TryParse(Convert.ToString(f.Cells[3].Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tr);
                    double.TryParse(Convert.ToString(f.Cells[4].Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hh);
                    // The key joins zero-padded year-month and company, e.g. 2024, 3 and "ACME"
                    // give "2024-03|ACME"; two grid rows with the same key save twice and the last
                    // one wins.
                    var clave = an + "-" + me.ToString("00") + "|" + emp;
                    vistas.Add(clave);
                    Registro viejo;
                    // A copy is edited so the cached row stays unchanged until Db.Guardar
                    // succeeds; a new key creates a fresh record.
                    var r = Sst.TH.Filas.TryGetValue(clave, out viejo) ? viejo.Copia() : Sst.TH.Nuevo(clave);
                    // Only new or changed rows are written, so saving an untouched grid reports
                    // "No hubo cambios."
                    if (viejo == null || viejo.Num("TRABAJADORES") != tr || viejo.Num("HORAS_HOMBRE") != hh)
                    {
                        r.Set("AÑO", (double)an); r.Set("MES", (double)me); r.Set("EMPRESA", emp);
                        r.Set("TRABAJADORES", tr); r.Set("HORAS_HOMBRE", hh);
                        Db.Guardar(r); cambios++;
                    }
                }
                // las filas borradas de la grilla se quitan también de la base (solo las que se mostraron)
                foreach (var k in Sst.TH.Filas.Keys.Where(k => cargadas.Contains(k) && !vistas.Contains(k)).ToList()) { Db.Guardar(Sst.TH.Filas[k].Copia(), true); cambios++; }
                Tema.Info(this, cambios == 0 ? "No hubo cambios." : "Se guardaron " + cambios + " cambio(s).");
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
        }
    }
}
