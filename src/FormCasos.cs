/*
 * Shows open leave cases, open restriction or limitation cases and closed discharges, and records
 * a follow-up assessment or a discharge for one case. FormCasos builds three grids. Pintar fills
 * them from Casos.Lista, filtered by the search box, and tags each row with its Casos.Fila so that
 * Sel can recover the Registro behind the selected row on the active tab. Refrescar syncs the
 * shared tables before repainting, and only a full refresh also runs the two case-completion
 * passes. FormValoracion hands the entered data to Casos.RegistrarValoracion and returns OK only
 * when that call does not throw, which makes the caller repaint.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    //  SEGUIMIENTO DE REPOSOS, RESTRICCIONES Y LIMITACIONES.
    //  Tres pestañas: lo que está en reposo (con la ficha llena del
    //  reintegro), lo que tiene restricciones o limitaciones (con su última
    //  valoración médica y la fecha en que se vence) y el histórico de
    //  altas. Registrar valoración / alta, agendar una cita de seguimiento,
    //  crear un caso a mano y exportar.
    public class FormCasos : Form
    {
        TabControl tabs;
        /// <summary>
        /// Sel and the export handler pick these grids by tab index, so the tab order built below
        /// must stay leave, restrictions, discharges.
        /// </summary>
        DataGridView gRep, gRes, gAlt;
        TextBox txtBuscar;
        Label lblEstado;

        /// <summary>
        /// The pestaña argument picks the initial tab and is clamped to 0..2 further down, so 5
        /// opens the discharges tab and -1 opens the leave tab.
        /// </summary>
        public FormCasos(int pestaña = 0)
        {
            Ui.Ventana(this, "Seguimiento de reposos y restricciones", 1280, 740);

            Panel top = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            Button bVal = Tema.Btn(top, "Registrar valoración / alta", 14, 10, 210, Tema.Verde, 34);
            Button bCita = Tema.Btn(top, "Agendar valoración", 232, 10, 160, Tema.Azul, 34);
            Button bNuevo = Tema.Btn(top, "+ Caso manual", 400, 10, 130, null, 34);
            Button bVer = Tema.Btn(top, "Ver historia del caso", 538, 10, 170, null, 34);
            Button bExp = Tema.Btn(top, "Exportar", 716, 10, 90, null, 34);
            Button bRef = Tema.Btn(top, "Actualizar", 814, 10, 100, null, 34);
            Tema.Lbl(top, "Buscar:", 932, 18, 52, false);
            txtBuscar = Tema.Txt(top, 986, 16, 270, false, 24);

            tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
            // Each tuple pairs a tab caption with its grid, and each column spec passes
            // "title|number" straight to Ui.Grilla.
            var pestañas = new[] {
                Tuple.Create("En reposo / reintegros", gRep = Ui.Grilla(
                    new[] { "Colaborador|17", "Cédula|8", "Área|11", "Diagnóstico|17", "Desde|7", "Hasta|7",
                            "Reintegro|7", "Días que faltan|6", "Situación|17", "Médico|10" }, false)),
                Tuple.Create("Restricciones y limitaciones", gRes = Ui.Grilla(
                    new[] { "Colaborador|15", "Cédula|8", "Área|10", "Origen|6", "Restricción / limitación|24",
                            "Desde|7", "Hasta|7", "Próxima valoración|8", "Días|5", "Situación|14" }, false)),
                Tuple.Create("Altas (cerrados)", gAlt = Ui.Grilla(
                    new[] { "Colaborador|16", "Cédula|8", "Tipo|8", "Detalle|26", "Desde|7", "Fecha de alta|8",
                            "Resultado|17", "Última valoración|8" }, false)) };
            foreach (var p in pestañas)
            {
                TabPage pg = new TabPage(p.Item1) { BackColor = Color.White };
                pg.Controls.Add(p.Item2);
                tabs.TabPages.Add(pg);
            }

            lblEstado = Ui.Estado();
            // The fill-docked tab control is added before the bars docked after it, so it takes
            // only the space those bars leave.
            Controls.Add(tabs);
            Controls.Add(lblEstado);
            Controls.Add(top);
            Controls.Add(Ui.Cabecera(this,
                "Seguimiento de reposos, restricciones y limitaciones: reintegro, próxima valoración y alta"));

            tabs.SelectedIndex = Math.Max(0, Math.Min(2, pestaña));
            // Colours the Situación column, which is index 8 in gRep and index 9 in gRes. gAlt
            // maps to -1, so none of its cells match. Red is tested first, so a text containing
            // both VALORADO and VENCIDA turns red. Totales counts rows with the same prefixes.
            DataGridViewCellFormattingEventHandler formato = (s, e) =>
            {
                DataGridView g = (DataGridView)s;
                // Header cells arrive with RowIndex -1.
                if (e.RowIndex < 0) return;
                int col = g == gRep ? 8 : g == gRes ? 9 : -1;
                if (e.ColumnIndex != col) return;
                string t = Convert.ToString(e.Value);
                e.CellStyle.Font = Tema.Negrita;
                e.CellStyle.ForeColor = t.StartsWith("DEBIÓ") || t.Contains("VENCIDA") ? Tema.Rojo
                    : t.StartsWith("VALORADO") || t.Contains("PRÓXIMA") || t.StartsWith("ÚLTIMO")
                        ? Color.FromArgb(156, 87, 0) : t.StartsWith("SIN FECHA") ? Tema.Gris : Tema.Verde;
            };
            gRep.CellFormatting += formato;
            gRes.CellFormatting += formato;

            bVal.Click += (s, e) =>
            {
                Registro r = Sel(); if (r == null) return;
                using (FormValoracion f = new FormValoracion(r)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false);
            };
            bCita.Click += (s, e) =>
            {
                Registro r = Sel(); if (r == null) return;
                using (FormCita f = new FormCita(null))
                {
                    // A leave case preloads the appointment type REINTEGRO, and anything else
                    // preloads CONSULTAS DISPENSARIO (Agenda.TipoSugerido).
                    f.Precargar(r["CEDULA"], Agenda.TipoSugerido(r));
                    f.ShowDialog(this);
                }
            };
            bNuevo.Click += (s, e) =>
            {
                using (FormCasoNuevo f = new FormCasoNuevo()) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false);
            };
            bVer.Click += (s, e) =>
            {
                Registro r = Sel(); if (r == null) return;
                // BITACORA keeps its entries joined by " | ", and each entry is shown on its own
                // line here. The observations block is appended only when the field is not empty.
                Tema.Info(this, r["COLABORADOR"] + " - " + r["TIPO"] + "\n\n" + r["DETALLE"] +
                    "\n\nHistoria:\n" + r["BITACORA"].Replace(" | ", "\n") +
                    (r["OBSERVACIONES"] != "" ? "\n\nObservaciones: " + r["OBSERVACIONES"] : ""));
            };
            bExp.Click += (s, e) =>
            {
                try
                {
                    // The file name takes the first word of the tab caption, so "Altas (cerrados)"
                    // gives "Seguimiento_Altas". The counts that Pintar appends to the captions do
                    // not change that first word.
                    DataGridView g = new[] { gRep, gRes, gAlt }[tabs.SelectedIndex];
                    Seg.ExportarCsv(g, "Seguimiento_" + tabs.SelectedTab.Text.Split(' ')[0]);
                }
                catch (Exception ex) { Tema.Error(this, ex.Message); }
            };
            bRef.Click += (s, e) => Refrescar(true);
            // Every keystroke rebuilds all three grids from Casos.Lista without syncing again.
            txtBuscar.TextChanged += (s, e) => Pintar();
            // Changing tabs only rewrites the status line for the grid now showing.
            tabs.SelectedIndexChanged += (s, e) => Totales();
            foreach (DataGridView g in new[] { gRep, gRes, gAlt })
                g.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { Registro r = Sel(); if (r != null) using (FormValoracion f = new FormValoracion(r)) if (f.ShowDialog(this) == DialogResult.OK) Refrescar(false); } };

            // The first load runs after the window is displayed and is a full refresh.
            Shown += (s, e) => Refrescar(true);
        }

        /// <summary>
        /// Returns the Registro of the first selected row on the active tab. When nothing is
        /// selected, or the row tag is not a Casos.Fila, it shows an error and returns null, and
        /// every caller then simply returns.
        /// </summary>
        Registro Sel()
        {
            DataGridView g = new[] { gRep, gRes, gAlt }[tabs.SelectedIndex];
            Casos.Fila f = g.SelectedRows.Count > 0 ? g.SelectedRows[0].Tag as Casos.Fila : null;
            if (f == null) Tema.Error(this, "Seleccione un caso de la lista.");
            return f == null ? null : f.R;
        }

        /// <summary>
        /// When completar is true, the completion passes run after the sync. If the sync or a pass
        /// throws, Pintar is skipped, the grids keep their old rows and the status line turns red
        /// with the message. The cursor is restored in every case.
        /// </summary>
        void Refrescar(bool completar)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                Db.Sincronizar(new[] { "Casos", "Historial", "Fichas", "Nomina", "Eventos" });
                if (completar) { Casos.CompletarDesdeOrigenes(); Sst.CasosDesdeEventos(); }
                Pintar();
            }
            catch (Exception ex) { lblEstado.ForeColor = Tema.Rojo; lblEstado.Text = "Sin conexión con la base compartida: " + ex.Message; }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// An empty filter matches every record. Otherwise the normalized text is searched inside
        /// the formatted ID number, the normalized name and the normalized area.
        /// </summary>
        bool Coincide(Registro r)
        {
            string f = Txt.Norm(txtBuscar.Text);
            return f == "" || Txt.Cedula(r["CEDULA"]).Contains(f) || Txt.Norm(r["COLABORADOR"]).Contains(f) || Txt.Norm(r["AREA"]).Contains(f);
        }

        /// <summary>
        /// int.MinValue marks a missing day count and shows as an empty cell.
        /// </summary>
        static string D(int d) { return d == int.MinValue ? "" : d.ToString(); }

        void Pintar()
        {
            gRep.Rows.Clear();
            foreach (Casos.Fila f in Casos.Lista("REPOSO", true, null).Where(x => Coincide(x.R)))
            {
                int i = gRep.Rows.Add(f.R["COLABORADOR"], Txt.Cedula(f.R["CEDULA"]), f.R["AREA"], f.R["DIAGNOSTICO"],
                    Seg.F(f.R.Fecha("FECHA_INICIO")), Seg.F(f.R.Fecha("FECHA_FIN")), Seg.F(f.Reintegro),
                    f.DiasFin >= 0 ? (f.DiasFin + 1).ToString() : (f.DiasFin == int.MinValue ? "" : "venció hace " + (-f.DiasFin - 1 == 0 ? "hoy" : (-f.DiasFin - 1) + " d")), f.Situacion, f.R["MEDICO"]);
                gRep.Rows[i].Tag = f;
            }
            gRes.Rows.Clear();
            foreach (Casos.Fila f in Casos.Lista("RESTRICCION", true, null).Where(x => Coincide(x.R)))
            {
                int i = gRes.Rows.Add(f.R["COLABORADOR"], Txt.Cedula(f.R["CEDULA"]), f.R["AREA"], f.R["ORIGEN"],
                    f.R["DETALLE"], Seg.F(f.R.Fecha("FECHA_INICIO")), Seg.F(f.R.Fecha("FECHA_FIN")), Seg.F(f.R.Fecha("PROXIMA_VALORACION")),
                    D(f.DiasValoracion), f.Situacion);
                gRes.Rows[i].Tag = f;
            }
            gAlt.Rows.Clear();
            // Discharges are taken from the unfiltered list, keeping only ESTADO "ALTA", newest
            // FECHA_ALTA first.
            foreach (Casos.Fila f in Casos.Lista(null, false, null).Where(x => x.R["ESTADO"] == "ALTA" && Coincide(x.R)).OrderByDescending(x => x.R.Fecha("FECHA_ALTA")))
            {
                int i = gAlt.Rows.Add(f.R["COLABORADOR"], Txt.Cedula(f.R["CEDULA"]), f.R["TIPO"], f.R["DETALLE"], Seg.F(f.R.Fecha("FECHA_INICIO")),
                    Seg.F(f.R.Fecha("FECHA_ALTA")), f.R["RESULTADO"], Seg.F(f.R.Fecha("ULTIMA_VALORACION")));
                gAlt.Rows[i].Tag = f;
            }
            // Only the first two captions carry a count. The discharge count appears in the status
            // line instead.
            tabs.TabPages[0].Text = "En reposo / reintegros (" + gRep.Rows.Count + ")";
            tabs.TabPages[1].Text = "Restricciones y limitaciones (" + gRes.Rows.Count + ")";
            Totales();
        }

        /// <summary>
        /// The counts are read back from the rendered Situación cells, so they follow the current
        /// search filter. The leave count includes rows starting with "EN REPOSO" or "ÚLTIMO".
        /// </summary>
        void Totales()
        {
            lblEstado.ForeColor = Tema.Gris;
            if (tabs.SelectedIndex == 0)
                lblEstado.Text = gRep.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToString(r.Cells[8].Value).StartsWith("EN REPOSO") || Convert.ToString(r.Cells[8].Value).StartsWith("ÚLTIMO"))
                    + " en reposo  ·  " + gRep.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToString(r.Cells[8].Value).StartsWith("DEBIÓ")) + " debieron reintegrarse y no tienen valoración  ·  doble clic para registrar la valoración o el alta";
            else if (tabs.SelectedIndex == 1)
                lblEstado.Text = gRes.Rows.Count + " con restricciones o limitaciones  ·  " + gRes.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToString(r.Cells[9].Value).Contains("VENCIDA")) + " con la valoración vencida  ·  " + gRes.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToString(r.Cells[9].Value).StartsWith("SIN FECHA")) + " sin fecha de valoración";
            else
                lblEstado.Text = gAlt.Rows.Count + " caso(s) cerrados con alta";
        }
    }

    //  REGISTRAR LA VALORACIÓN DE SEGUIMIENTO O EL ALTA.
    public class FormValoracion : Form
    {
        public FormValoracion(Registro c)
        {
            Tema.Form(this, "Valoración - " + c["COLABORADOR"], 640, 430);
            Label info = Tema.Lbl(this, c["TIPO"] + "  ·  " + c["DETALLE"], 16, 12, 600, false);
            info.Height = 40; info.Font = Tema.Negrita;
            Tema.Lbl(this, "Desde " + Seg.F(c.Fecha("FECHA_INICIO")) + "   hasta " + Seg.F(c.Fecha("FECHA_FIN")) +
                "   ·   próxima valoración: " + (Seg.HayFecha(c.Fecha("PROXIMA_VALORACION")) ? Seg.F(c.Fecha("PROXIMA_VALORACION")) : "sin fecha") +
                "   ·   estado: " + c["ESTADO"], 16, 54, 600, false).ForeColor = Tema.Gris;
            Tema.Lbl(this, "Fecha de la valoración:", 16, 92, 160, true);
            DateTimePicker dF = new DateTimePicker { Left = 180, Top = 90, Width = 130, Format = DateTimePickerFormat.Short };
            Controls.Add(dF);
            Tema.Lbl(this, "Resultado:", 16, 128, 160, true);
            // SelectedIndex is set before the change handler is attached, so the initial result
            // does not force the next-date picker on.
            ComboBox cmb = Tema.Combo(this, 180, 126, 440, Casos.Resultados, true); cmb.SelectedIndex = 0;
            Label lN = Tema.Lbl(this, "Próximo control / nueva fecha fin:", 16, 164, 220, true);
            // The picker starts unchecked with a default value 15 days ahead. Unchecked, it is
            // sent as DateTime.MinValue.
            DateTimePicker dN = new DateTimePicker { Left = 240, Top = 162, Width = 130, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Value = DateTime.Today.AddDays(15) };
            Controls.Add(dN);
            Tema.Lbl(this, "Observación:", 16, 200, 160, true);
            TextBox tO = Tema.Txt(this, 16, 224, 604, true, 110);
            Label ayu = Tema.Lbl(this, "ALTA cierra el caso. CONTINÚA lo deja abierto con la nueva fecha de control (o la nueva fecha fin si es prórroga o nuevas restricciones).", 16, 340, 604, false);
            ayu.Height = 36; ayu.ForeColor = Tema.Gris; ayu.Font = Tema.Sub;
            Button bGuardar = Tema.Btn(this, "Guardar", 500, 384, 120, Tema.Verde, 30);
            Button bCancelar = Tema.Btn(this, "Cancelar", 380, 384, 110, null, 30);

            cmb.SelectedIndexChanged += (s, e) =>
            {
                // Any result starting with "ALTA" disables the next-date picker. Every other
                // result enables it and checks it.
                bool alta = cmb.Text.StartsWith("ALTA");
                dN.Enabled = !alta; lN.Enabled = !alta;
                if (!alta) dN.Checked = true;
            };
            bGuardar.Click += (s, e) =>
            {
                // A result other than a discharge cannot be saved without a next control date.
                if (!cmb.Text.StartsWith("ALTA") && !dN.Checked) { Tema.Error(this, "Indique la fecha del próximo control."); return; }
                try
                {
                    // The dialog closes with OK only after the record is saved. On an exception it
                    // stays open and shows the error.
                    Casos.RegistrarValoracion(c, dF.Value, cmb.Text, dN.Checked ? dN.Value : DateTime.MinValue, tO.Text.Trim());
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo guardar: " + ex.Message); }
            };
            // Closing a modal form without setting DialogResult returns Cancel, so the caller
            // skips its refresh.
            bCancelar.Click += (s, e) => Close();
        }
    }
}
