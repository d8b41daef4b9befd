using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // Pantalla que muestra los CAMBIOS DE BARCO que Talento Humano todavía no
    // actualiza en la nómina.
    public class FormCambiosBarco : Form
    {
        private DataGridView g;
        private CheckBox chkTodos;
        private Label lbl;

        public FormCambiosBarco()
        {
            Ui.Ventana(this, "Cambios de barco para Talento Humano", 1150, 560);

            var cab = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            var bMail = Tema.Btn(cab, "Enviar a Talento Humano (correo)", 14, 10, 250, Tema.Verde, 32);
            var bExcel = Tema.Btn(cab, "Exportar a Excel", 272, 10, 140, null, 32);
            var bMarcar = Tema.Btn(cab, "Marcar como actualizado en nómina", 420, 10, 260, null, 32);
            // When checked, Llenar lists records in every state; when clear, it lists only those
            // in "PENDIENTE EN NÓMINA".
            chkTodos = new CheckBox
            {
                Text = "Ver también los ya actualizados o revertidos",
                Left = 700,
                Top = 14,
                Width = 380
            };
            cab.Controls.Add(chkTodos);

            g = Ui.Grilla(new[] {
                "Fecha|9", "Trabajador|22", "Cédula|9", "Empresa|12",
                "Barco anterior|13", "Barco nuevo|13", "Registró|6",
                "Correo enviado|10", "Estado|14"
            }, true);

            lbl = Ui.Estado();
            // WinForms docks controls in reverse order of this collection, so the later-added
            // header and toolbar take their edges before the grid and label added earlier.
            Controls.Add(g);
            Controls.Add(lbl);
            Controls.Add(cab);
            Controls.Add(Ui.Cabecera(this, "Cambios definitivos de barco que Talento Humano debe actualizar en la nómina"));

            chkTodos.CheckedChanged += (s, e) => Llenar();
            bExcel.Click += (s, e) => { try { Seg.ExportarCsv(g, "Cambios_de_barco"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };

            bMail.Click += (s, e) =>
            {
                // Selected pending rows are used first; with no usable selection the email falls
                // back to every pending change, so the button works without selecting anything.
                var rows = Sel().Where(r => r["ESTADO"] == "PENDIENTE EN NÓMINA").ToList();
                if (rows.Count == 0) rows = CambiosBarco.Pendientes();
                if (rows.Count == 0) { Tema.Info(this, "No hay cambios pendientes."); return; }
                try
                {
                    int n = CambiosBarco.CorreoTalentoHumano(this, rows);
                    Llenar();
                    // The message takes its count from CorreoTalentoHumano's return value, not
                    // from the number of rows passed in.
                    lbl.Text = n + " correo(s) preparados en Outlook: revíselos y envíelos.";
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo abrir Outlook: " + ex.Message); }
            };

            bMarcar.Click += (s, e) =>
            {
                // Unlike the email button there is no fallback here: at least one pending row must
                // be selected.
                var rows = Sel().Where(r => r["ESTADO"] == "PENDIENTE EN NÓMINA").ToList();
                if (rows.Count == 0) { Tema.Error(this, "Seleccione cambios pendientes."); return; }
                if (!Tema.Pregunta(this, "¿Marcar " + rows.Count + " cambio(s) como ya actualizados en la nómina de Talento Humano?")) return;
                foreach (var r in rows) CambiosBarco.Marcar(r, "ACTUALIZADO EN NÓMINA", "Marcado a mano");
                Llenar();
            };

            // Loading waits for Shown, so the window appears before the sync and the grid fill.
            Shown += (s, e) => Llenar();
        }

        private List<Registro> Sel()
        {
            // Rows whose Tag is not a Registro are dropped, so an empty list means no usable
            // selection.
            return g.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as Registro).Where(r => r != null).ToList();
        }

        private void Llenar()
        {
            // A failed sync is ignored and the grid is then filled from whatever CambiosBarco
            // already holds.
            try { Db.Sincronizar(new[] { "CambiosBarco" }); }
            catch { }

            g.Rows.Clear();
            var todos = chkTodos.Checked;
            // Newest first by FECHA.
            foreach (var r in CambiosBarco.Todos.Where(x => todos || x["ESTADO"] == "PENDIENTE EN NÓMINA").OrderByDescending(x => x.Fecha("FECHA")))
            {
                int i = g.Rows.Add(r.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm"), r["TRABAJADOR"], r["CEDULA"],
                    r["EMPRESA"], r["DE"], r["A"], r["USUARIO"],
                    Seg.HayFecha(r.Fecha("ENVIADO")) ? r.Fecha("ENVIADO").ToString("dd/MM/yyyy") : "", r["ESTADO"]);
                g.Rows[i].Tag = r;
                // Cell index 8 is the ninth column, "Estado", so only the status text of pending
                // rows changes colour.
                if (r["ESTADO"] == "PENDIENTE EN NÓMINA") g.Rows[i].Cells[8].Style.ForeColor = Color.FromArgb(156, 87, 0);
            }
            lbl.Text = CambiosBarco.Pendientes().Count + " cambio(s) pendientes de actualizar en la nómina de Talento Humano. Al importar la nómina que ya los trae, pasan solos a «actualizado».";
        }
    }
}
