/*
 * Shows the accident indicators for each month of a chosen year and company in a grid, followed by
 * total rows. The year and company combos both call Pintar, which clears the grid and refills it
 * from Sst.Indicadores. Data is synchronized and painted once when the form is first shown. Later
 * combo changes repaint from the data already in memory. Export writes the grid as shown to a CSV
 * file named after the year.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Indicadores de accidentalidad (solo accidentes de trabajo, no in itinere):
    /// IF, IG, TR e incidencia por mes, con sus totales.</summary>
    public class FormIndicadoresSst : Form
    {
        private DataGridView g;
        private ComboBox cA;
        private ComboBox cE;

        public FormIndicadoresSst(string anio, string empresa)
        {
            Ui.Ventana(this, "Indicadores de accidentalidad", 1200, 620);

            var filtro = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = System.Drawing.Color.White };
            Tema.Lbl(filtro, "Año:", 14, 16, 36);
            // Offers the current year and the five before it, newest first. If today is in year Y,
            // the items run from Y down to Y-5.
            cA = Tema.Combo(filtro, 52, 14, 90, Enumerable.Range(DateTime.Today.Year - 5, 6).Reverse().Select(x => (object)x.ToString()), true);
            Tema.Lbl(filtro, "Empresa:", 160, 16, 62);
            cE = Tema.Combo(filtro, 224, 14, 260, new[] { (object)"TODAS" }.Concat(Cat.Empresas.Select(e => (object)Cat.G(e, 0)).Where(e => e.ToString() != "")), true);
            var b = Tema.Btn(filtro, "Exportar", 500, 10, 100);
            var c = Tema.Lbl(filtro, "IF = accidentes x 200.000 / HHT · IG = jornadas perdidas x 200.000 / HHT · TR = IG / IF · Incidencia = accidentes x 1.000 / trabajadores. Solo cuentan los accidentes de trabajo (no in itinere).", 614, 6, 570);
            c.Height = 40; c.ForeColor = Tema.Gris; c.Font = Tema.Sub;

            g = Ui.Grilla(new[] { "Mes|10", "Trabajadores|8", "HHT|9", "Fuente HHT|8", "Accidentes|7", "Incidentes|7", "Jornadas perdidas|8", "Días de reposo|7", "IF|6", "IG|6", "TR|6", "Incidencia|7", "Duración media|7" });
            Controls.Add(g);
            Controls.Add(filtro);
            Controls.Add(Ui.Cabecera(this, "Indicadores de accidentalidad (índice de frecuencia, gravedad y tasa de riesgo)"));

            g.CellFormatting += (s, e) =>
            {
                // RowIndex -1 is the header. Only rows whose first cell starts with "TOTAL" get
                // bold type on a light-blue background.
                if (e.RowIndex < 0 || !Convert.ToString(g.Rows[e.RowIndex].Cells[0].Value).StartsWith("TOTAL")) return;
                e.CellStyle.Font = Tema.Negrita; e.CellStyle.BackColor = Tema.Celeste;
            };
            // A year passed in that is not in the list, such as one more than five years back,
            // falls back to the current year.
            cA.SelectedItem = anio != null && cA.Items.Contains(anio) ? anio : DateTime.Today.Year.ToString();
            if (empresa != null && cE.Items.Contains(empresa)) cE.SelectedItem = empresa; else cE.SelectedIndex = 0;
            // The handlers are attached only after the initial selection, so setting anio and
            // empresa above does not paint. The first paint happens in Shown, after the sync.
            cA.SelectedIndexChanged += (s, e) => Pintar();
            cE.SelectedIndexChanged += (s, e) => Pintar();
            b.Click += (s, e) => { try { Seg.ExportarCsv(g, "Indicadores_SST_" + cA.Text); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            // A failed sync is ignored, and Pintar still runs with whatever is already loaded.
            Shown += (s, e) => { try { Db.Sincronizar("Eventos", "SstHoras", "Nomina"); } catch { } Pintar(); };
        }

        private void Pintar()
        {
            int an;
            // A non-numeric year leaves the grid as it is.
            if (!int.TryParse(cA.Text, out an)) return;
            g.Rows.Clear();
            // Zero prints as "0". Values below 10 get two decimals, so 3.456 becomes "3.46".
            // Larger values get current-culture grouping and up to two decimals, so 1234.5 becomes
            // "1,234.5".
            Func<double, string> n = x => x == 0 ? "0" : x.ToString(x < 10 ? "0.00" : "#,0.##");
            // Workers are rounded to whole numbers before formatting. The accident and incident
            // counts are shown as they come.
            foreach (var m in Sst.Indicadores(an, cE.Text))
                g.Rows.Add(m.Nombre, n(Math.Round(m.Trab)), n(m.Hht), m.Fuente, m.Acc, m.Inc, n(m.Jorn), n(m.Dias), n(m.IF), n(m.IG), n(m.TR), n(m.Incid), n(m.Dur));
        }
    }
}
