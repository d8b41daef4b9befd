/*
 * Two WinForms windows over crew movement records. The first collects embark or disembark
 * movements from three sources: crew checked by hand, cédula lines pasted into a box, and an Excel
 * sheet turned into pasted text. Before saving it fills in missing vessels from each person's
 * record, rejects faulty lines and removes duplicates. It then asks for confirmation and for
 * vessel-change decisions, and saves pasted lines as IMPORTADO and checked ones as MANUAL. The
 * checked cédulas live in one set shared by the list, its buttons and the save step, and a flag
 * keeps list rebuilds from altering that set. The second window lists one person's movements,
 * shows in red those that do not count for status, and refuses to delete rows that came from a
 * medical certificate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Calnevex
{
    /// <summary>Aviso de zarpe o arribo que manda Flota, sin examen médico. El sistema lo registra como movimiento.</summary>
    public class FormRegistroEmbarque : Form
    {
        /// <summary>
        /// First entry of the vessel combo. While it is selected, Barco() returns "", so each line
        /// is marked "sin barco" and PorDefecto takes the vessel from that person's record.
        /// </summary>
        private const string ASIGNADO = "(el asignado de cada tripulante)";

        private ComboBox cBarco, cMov;
        private DateTimePicker dFecha;
        private TextBox tObs, tPegar, tFiltro;
        private CheckedListBox lista;
        private Label lblCuenta;
        /// <summary>
        /// Checked cédulas, kept apart from the list items so that checks survive filtering. Llenar
        /// rebuilds the visible checks from this set.
        /// </summary>
        private readonly HashSet<string> marcadas = new HashSet<string>();
        /// <summary>
        /// One crew row per cédula, used by PorDefecto to suggest vessels and by Tripulacion.Avisos
        /// to build warnings.
        /// </summary>
        private readonly Dictionary<string, Tripulacion.Fila> panel;
        /// <summary>
        /// Vessel catalogue passed to Tripulacion.Leer to recognise vessel names. Excel() appends
        /// new names to it at run time.
        /// </summary>
        private readonly List<string> barcos;
        private List<Tripulacion.Fila> filas;
        /// <summary>
        /// True only while Llenar rebuilds the list, so ItemCheck events raised by adding
        /// pre-checked items do not change marcadas.
        /// </summary>
        private bool llenando;

        public FormRegistroEmbarque(string barco, List<string> cedulas, List<Tripulacion.Fila> todas)
        {
            filas = todas;
            // Grouping first keeps only the first row for a repeated cédula, where a direct
            // ToDictionary would throw on the duplicate key.
            panel = todas.GroupBy(f => f.Cedula).ToDictionary(g => g.Key, g => g.First());
            barcos = Tripulacion.Barcos();

            Tema.Form(this, "Registrar embarque o desembarque (aviso de Flota, sin examen médico)", 1040, 660);

            Tema.Lbl(this, "Barco:", 16, 16, 60, true);
            cBarco = Tema.Combo(this, 80, 14, 260, new object[] { ASIGNADO }.Concat(barcos.Cast<object>()), barcos.Count > 0);
            // A vessel passed by the caller is preselected; otherwise the form starts on the
            // per-person entry at index 0.
            if (barco != "") Ui.Seleccionar(cBarco, barco);
            else cBarco.SelectedIndex = 0;

            Tema.Lbl(this, "Movimiento:", 356, 16, 84, true);
            cMov = Tema.Combo(this, 442, 14, 220, new object[] { "EMBARQUE (zarpe)", "DESEMBARQUE (arribo)" }, true);
            cMov.SelectedIndex = 0;

            Tema.Lbl(this, "Fecha:", 678, 16, 50, true);
            dFecha = new DateTimePicker { Left = 730, Top = 14, Width = 130, Format = DateTimePickerFormat.Short };
            Controls.Add(dFecha);

            Tema.Lbl(this, "Observación:", 16, 50, 90, false);
            tObs = Tema.Txt(this, 110, 48, 750, false, 24);

            // Por marcar, a mano.
            GroupBox p1 = Tema.Grupo(this, "Tripulantes (marque los que zarpan o arriban)", 16, 84, 500, 470);
            Tema.Lbl(p1, "Buscar:", 10, 26, 52, false);
            tFiltro = Tema.Txt(p1, 64, 24, 420, false, 24);
            tFiltro.TextChanged += (s, e) => Llenar();
            lista = new CheckedListBox { Left = 10, Top = 56, Width = 478, Height = 340, CheckOnClick = true, Font = Tema.Normal, HorizontalScrollbar = true };
            // ItemCheck fires before the item's state changes, so marcadas is updated from
            // e.NewValue and the count label is refreshed later through BeginInvoke.
            lista.ItemCheck += (s, e) =>
            {
                if (llenando) return;
                Item it = lista.Items[e.Index] as Item;
                if (e.NewValue == CheckState.Checked) marcadas.Add(it.F.Cedula); else marcadas.Remove(it.F.Cedula);
                BeginInvoke((Action)Contar);
            };
            p1.Controls.Add(lista);
            Button bNom = Tema.Btn(p1, "Los del barco (nómina)", 10, 404, 170);
            bNom.Click += (s, e) =>
            {
                if (Barco() == "") { Tema.Error(this, "Elija primero el barco."); return; }
                // Adds everyone whose nómina vessel equals the chosen one. It needs a real vessel,
                // so the per-person entry is rejected first.
                foreach (Tripulacion.Fila f in filas.Where(f => f.BarcoNomina != "" && f.BarcoNomina == Barco())) marcadas.Add(f.Cedula);
                Llenar();
            };
            Button bEmb = Tema.Btn(p1, "Embarcados en el barco", 186, 404, 170);
            bEmb.Click += (s, e) =>
            {
                // Adds crew with estado EMBARCADO. With the per-person entry selected, this
                // includes those embarked on any vessel.
                foreach (Tripulacion.Fila f in filas.Where(f => f.Estado == "EMBARCADO" && (Barco() == "" || f.Barco == Barco()))) marcadas.Add(f.Cedula);
                Llenar();
            };
            Button bNada = Tema.Btn(p1, "Ninguno", 362, 404, 126);
            bNada.Click += (s, e) => { marcadas.Clear(); Llenar(); };
            lblCuenta = Tema.Lbl(p1, "", 10, 440, 470, false);
            lblCuenta.Font = Tema.Sub;
            lblCuenta.ForeColor = Tema.Gris;
            Tema.FuenteNormal(p1);

            // Flota manda el aviso con cédulas y fecha: se pegan o se importa el Excel.
            GroupBox p2 = Tema.Grupo(this, "O pegue / importe la lista de Flota", 528, 84, 496, 470);
            Label la2 = Tema.Lbl(p2, "Una cédula por línea. En la línea puede venir el barco, la fecha (dd/mm/aaaa) y «embarque» o «desembarque»; si no, se usan los de arriba. Una línea con solo el nombre de un barco vale para las siguientes.", 10, 22, 476, false);
            la2.Height = 52;
            la2.Font = Tema.Sub;
            la2.ForeColor = Tema.Gris;
            la2.AutoEllipsis = false;
            tPegar = Tema.Txt(p2, 10, 78, 476, true, 318);
            tPegar.ScrollBars = ScrollBars.Both;
            tPegar.WordWrap = false;
            Button bXls = Tema.Btn(p2, "Importar Excel…", 10, 404, 150);
            bXls.Click += (s, e) => Excel();
            Button bVer = Tema.Btn(p2, "Revisar lista", 166, 404, 130);
            bVer.Click += (s, e) =>
            {
                List<Tripulacion.Linea> l = Lineas();
                Tema.Info(this, l.Count + " línea(s) con cédula.\n\n" + Resumen(l));
            };
            Tema.FuenteNormal(p2);

            Button bGuardar = Tema.Btn(this, "Guardar movimientos", 824, 570, 200, Tema.Verde, 34);
            bGuardar.Click += (s, e) => Guardar();
            Button bNo = Tema.Btn(this, "Cancelar", 704, 570, 110, null, 34);
            bNo.Click += (s, e) => Close();

            // Cédulas handed in by the caller start out checked.
            foreach (string c in cedulas) marcadas.Add(c);
            Llenar();
        }

        /// <summary>
        /// Maps the per-person entry to "" and returns any other combo text trimmed and
        /// upper-cased.
        /// </summary>
        private string Barco() { return cBarco.Text == ASIGNADO ? "" : cBarco.Text.Trim().ToUpperInvariant(); }
        /// <summary>
        /// Index 1 means DESEMBARQUE, and any other index, including -1, means EMBARQUE.
        /// </summary>
        private string Mov() { return cMov.SelectedIndex == 1 ? "DESEMBARQUE" : "EMBARQUE"; }

        /// <summary>
        /// Shows only EnNomina rows that either match the normalised filter against name, cédula
        /// and visible vessel, or are already checked. Checked rows come first, then rows sorted by
        /// vessel and name. For example, with filter "ana", a checked crew member without that text
        /// still appears at the top.
        /// </summary>
        private void Llenar()
        {
            llenando = true;
            lista.BeginUpdate();
            lista.Items.Clear();
            string q = Txt.Norm(tFiltro.Text);
            IOrderedEnumerable<Tripulacion.Fila> ordenadas = filas
                .Where(f => f.EnNomina && (q == "" || Txt.Norm(f.Nombre + " " + f.Cedula + " " + f.BarcoVisible).Contains(q) || marcadas.Contains(f.Cedula)))
                .OrderByDescending(f => marcadas.Contains(f.Cedula))
                .ThenBy(f => f.BarcoVisible).ThenBy(f => f.Nombre);
            foreach (Tripulacion.Fila f in ordenadas)
                lista.Items.Add(new Item { F = f }, marcadas.Contains(f.Cedula));
            lista.EndUpdate();
            llenando = false;
            Contar();
        }

        private void Contar() { lblCuenta.Text = marcadas.Count + " marcado(s) en la lista"; }

        /// <summary>
        /// Parses the pasted text, using the vessel, date and movement chosen at the top as
        /// defaults for lines that omit them, then lets PorDefecto fill in missing vessels.
        /// </summary>
        private List<Tripulacion.Linea> Lineas()
        {
            List<Tripulacion.Linea> l = Tripulacion.Leer(tPegar.Text, barcos, Barco(), dFecha.Value.Date, Mov());
            foreach (Tripulacion.Linea li in l) PorDefecto(li);
            return l;
        }

        /// <summary>Completa por defecto lo que las cedulas ya traen en su expediente (barco), si no se eligio nada arriba.</summary>
        private void PorDefecto(Tripulacion.Linea li)
        {
            // Only lines whose error is exactly "sin barco" and whose cédula is in panel are
            // repaired. Any other error is left in place, so the line is still excluded.
            if (li.Error != "sin barco") return;
            Tripulacion.Fila f;
            if (!panel.TryGetValue(li.Cedula, out f)) return;
            // Al arribar, el barco que interesa es de donde zarpo; si no, el asignado.
            string sugerido = li.Movimiento == "DESEMBARQUE" && f.Barco != ""
                ? f.Barco : (f.BarcoNomina != "" ? f.BarcoNomina : f.Barco);
            if (sugerido != "") { li.Barco = sugerido; li.Error = ""; }
        }

        /// <summary>
        /// Counts the valid lines per movement, vessel and formatted date, then lists up to 12
        /// faulty lines with their original text and error.
        /// </summary>
        private static string Resumen(List<Tripulacion.Linea> l)
        {
            StringBuilder b = new StringBuilder();
            foreach (IGrouping<string, Tripulacion.Linea> g in l.Where(x => x.Error == "").GroupBy(x => x.Movimiento + " · " + x.Barco + " · " + Seg.F(x.Fecha)))
                b.AppendLine(g.Key + ": " + g.Count());
            List<Tripulacion.Linea> malas = l.Where(x => x.Error != "").ToList();
            if (malas.Count > 0)
            {
                b.AppendLine();
                b.AppendLine("Con problemas (no se guardan): " + malas.Count);
                foreach (Tripulacion.Linea m in malas.Take(12)) b.AppendLine("•  " + m.Texto + " → " + m.Error);
            }
            return b.ToString();
        }

        /// <summary>Lee la lista de Flota en Excel: cedula y, si viene, barco, fecha y movimiento por fila. Un barco que no esta en
        /// el catalogo se ofrece agregarlo.</summary>
        private void Excel()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Excel|*.xlsx;*.xlsm;*.xls;*.xlsb", Title = "Lista de Flota (cédula y, si tiene, barco, fecha y movimiento)" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    string fuera;
                    List<string> nuevos;
                    // Returns the sheet as text in the paste format. Vessel names missing from
                    // barcos come back through nuevos, and the sheet name comes back through
                    // fuera.
                    string texto = Tripulacion.LeerExcel(dlg.FileName, barcos, out nuevos, out fuera);
                    Cursor = Cursors.Default;
                    if (nuevos.Count > 0 && Tema.Pregunta(this,
                        "Estos barcos no están en el catálogo BARCOS:\n\n" + string.Join("\n", nuevos) + "\n\n¿Agregarlos al catálogo? (Si responde No, esas filas quedan sin barco y se usa el de arriba.)"))
                    {
                        // When accepted, the new vessels are written to the stored BARCOS
                        // catalogue and added to barcos and the combo, so later parsing recognises
                        // them.
                        List<string[]> c = Db.LeerCatalogo("BARCOS");
                        foreach (string b in nuevos) c.Add(new[] { b });
                        using (var cn = Db.Abrir()) Db.GuardarCatalogo(cn, "BARCOS", c);
                        barcos.AddRange(nuevos);
                        foreach (string b in nuevos) cBarco.Items.Add(b);
                    }
                    // Appends the import after any existing text on a new line. Each "\n" becomes
                    // "\r\n" and the resulting "\r\r" is collapsed, so "a\r\nb" ends up as
                    // "a\r\nb" again rather than doubling the return.
                    tPegar.Text = (tPegar.Text.Trim() != "" ? tPegar.Text.TrimEnd() + "\r\n" : "") + texto.Replace("\n", "\r\n").Replace("\r\r", "\r");
                    // The preview parses only the imported text and skips PorDefecto, so its
                    // counts can differ from what Guardar later sees.
                    List<Tripulacion.Linea> l = Tripulacion.Leer(texto, barcos, cBarco.Text.Trim(), dFecha.Value.Date, Mov());
                    Tema.Info(this, "Hoja «" + fuera + "»: " + l.Count + " fila(s) con cédula.\n\n" + Resumen(l)
                        + "\nRevise la lista y pulse «Guardar movimientos».");
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    Tema.Error(this, "No se pudo leer el archivo: " + ex.Message);
                }
            }
        }

        private void Guardar()
        {
            string barco = Barco();
            // Each checked cédula becomes a line with the chosen vessel, date and movement. Under
            // the per-person entry it starts as "sin barco" and PorDefecto may repair it.
            List<Tripulacion.Linea> marcas = marcadas.Select(c => new Tripulacion.Linea
            {
                Cedula = c, Barco = barco, Fecha = dFecha.Value.Date, Movimiento = Mov(), Error = barco == "" ? "sin barco" : ""
            }).ToList();
            foreach (Tripulacion.Linea m in marcas) PorDefecto(m);
            List<Tripulacion.Linea> pegadas = Lineas();
            if (marcas.Count + pegadas.Count == 0) { Tema.Error(this, "Marque tripulantes o pegue una lista de cédulas."); return; }
            // Despite its name, todas holds only the faulty lines. If every line is faulty, up to
            // 12 are shown, with their text or else their cédula, and nothing is saved.
            List<Tripulacion.Linea> todas = marcas.Concat(pegadas).Where(x => x.Error != "").ToList();
            if (todas.Count > 0 && todas.Count == marcas.Count + pegadas.Count)
            {
                Tema.Error(this, "Nada para guardar:\n\n" + string.Join("\n", todas.Take(12).Select(m => (m.Texto != "" ? m.Texto : m.Cedula) + " → " + m.Error)));
                return;
            }
            // A date after today needs explicit confirmation. Declining cancels the save.
            if (dFecha.Value.Date > DateTime.Today && !Tema.Pregunta(this, "La fecha es futura (" + Seg.F(dFecha.Value) + "). ¿Registrar igual?")) return;
            // Los que vienen pegados traen cada uno su barco; los marcados usan el de arriba.
            List<Tripulacion.Linea> l = marcas.Concat(pegadas).Where(x => x.Error == "")
                .GroupBy(x => x.Cedula + "|" + x.Movimiento + "|" + x.Barco + "|" + x.Fecha.Date.ToString("yyyyMMdd"))
                .Select(g => g.First()).ToList();
            List<string> avisos = Tripulacion.Avisos(l, panel);
            string msg = "Se registrarán " + l.Count + " movimiento(s):\n\n" + Resumen(l)
                + (todas.Count > 0 ? "\n" + todas.Count + " línea(s) con problemas no se guardarán.\n" : "")
                + (avisos.Count > 0 ? "\nAtención:\n" + string.Join("\n", avisos.Take(20).Select(a => "•  " + a)) + (avisos.Count > 20 ? "\n… y " + (avisos.Count - 20) + " más" : "") + "\n" : "")
                + "\n¿Guardar?";
            if (!Tema.Pregunta(this, msg)) return;
            // Returns the cédulas whose vessel change was confirmed. A null result cancels the
            // whole save before anything is written.
            HashSet<string> definitivos = CambiosBarco.Preguntar(this, l);
            if (definitivos == null) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                string obs = tObs.Text.Trim();
                // El pegado va siempre por lista de cedulas (IMPORTADO); lo marcado a mano queda MANUAL.
                int[] a = Tripulacion.Guardar(l.Where(b => pegadas.Contains(b)).ToList(), "IMPORTADO", obs);
                int[] c = Tripulacion.Guardar(l.Where(b => !pegadas.Contains(b)).ToList(), "MANUAL", obs);
                // Solo los confirmados: se aplica el cambio de barco con el último zarpe registrado en ese barco.
                foreach (Tripulacion.Linea li in l.Where(b => definitivos.Contains(b.Cedula)))
                {
                    // Runs after saving, so the lookup can find the embark just stored. It takes
                    // the last EMBARQUE on that vessel in DeCedula's order and passes its key, or
                    // "" when there is none.
                    Registro zarpe = Tripulacion.DeCedula(li.Cedula).LastOrDefault(m => m["MOVIMIENTO"] == "EMBARQUE" && m["BARCO"] == li.Barco);
                    CambiosBarco.Aplicar(li.Cedula, li.Barco, zarpe != null ? zarpe.Clave : "");
                }
                Cursor = Cursors.Default;
                Tema.Info(this, "Movimientos guardados: " + (a[0] + c[0]) + (a[1] + c[1] > 0 ? "\nYa estaban registrados (no se repitieron): " + (a[1] + c[1]) : ""));
                // OK tells the caller that movements were written.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                Tema.Error(this, "No se pudo guardar: " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps a crew row in the check list, and ToString supplies the text each entry shows.
        /// </summary>
        private class Item
        {
            public Tripulacion.Fila F;
            public override string ToString()
            {
                return F.Nombre + "  ·  " + F.Cedula + "  ·  " + F.Estado + (F.BarcoVisible != "" ? " " + F.BarcoVisible : "");
            }
        }
    }

    /// <summary>Movimientos de un tripulante: quien lo registro, de donde salio y cuales cambian el estado.
    /// Solo se eliminan a mano los registrados a mano o importados; los de certificado se corrigen anulando la consulta.</summary>
    public class FormMovimientosTripulante : Form
    {
        /// <summary>
        /// Set after a successful deletion so the caller knows the records changed.
        /// </summary>
        public bool Cambio;

        private readonly string ced;
        private DataGridView g;

        public FormMovimientosTripulante(string cedula, string nombre)
        {
            ced = cedula;
            Ui.Ventana(this, "Movimientos de " + nombre, 980, 520);

            Panel barra = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.White };
            Button bNo = Tema.Btn(barra, "Eliminar movimiento", 14, 10, 180, Tema.Rojo, 32);
            bNo.Click += (s, e) =>
            {
                // Each grid row carries its Registro in Tag. With no selection or no record, the
                // click does nothing.
                Registro r = g.SelectedRows.Count > 0 ? g.SelectedRows[0].Tag as Registro : null;
                if (r == null) return;
                // Rows that came from a medical certificate are refused here and must be undone
                // through the certificate's consultation.
                if (r["ORIGEN"] == "CERTIFICADO MÉDICO")
                { Tema.Error(this, "Este movimiento viene de un certificado médico. Para quitarlo, anule la consulta del certificado."); return; }
                if (!Tema.Pregunta(this, "¿Eliminar el " + r["MOVIMIENTO"].ToLowerInvariant() + " del " + Seg.F(Tripulacion.FechaMov(r)) + " en " + r["BARCO"] + "?")) return;
                // After the record is written through Db.Guardar, the grid is rebuilt and Cambio
                // is set. A failure only shows the message and leaves Cambio as it was.
                try { Db.Guardar(r, true); Cambio = true; Llenar(); }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            Label ay = Tema.Lbl(barra, "Solo se eliminan los registrados a mano o importados. Un certificado se corrige anulando la consulta.", 206, 16, 700, false);
            ay.ForeColor = Tema.Gris;
            ay.Font = Tema.Sub;

            g = Ui.Grilla(new[] { "Fecha|10", "Movimiento|10", "Barco|14", "Origen|12", "Resultado / aptitud|16", "Observación|20", "Registró|8" }, false);
            Controls.Add(g);
            Controls.Add(barra);
            Controls.Add(Ui.Cabecera(this, nombre + "  ·  " + cedula));
            Llenar();
        }

        private void Llenar()
        {
            g.Rows.Clear();
            // Rows appear in the reverse of the order Tripulacion.DeCedula returns them.
            foreach (Registro r in Tripulacion.DeCedula(ced).AsEnumerable().Reverse())
            {
                int i = g.Rows.Add(Tripulacion.FechaMov(r).ToString("dd/MM/yyyy HH:mm"), r["MOVIMIENTO"], r["BARCO"], r["ORIGEN"],
                    Tripulacion.Aptitud(r), r["OBSERVACION"], r["REGISTRADO_POR"]);
                g.Rows[i].Tag = r;
                // En rojo los que no cuentan para el estado.
                if (!Tripulacion.CuentaParaEstado(r)) g.Rows[i].DefaultCellStyle.ForeColor = Tema.Rojo;
            }
        }
    }
}
