/*
 * Shows, per company, the medical rest periods not yet reported to human resources, plus a history
 * of past reports, with actions to send now, preview a PDF, open a stored PDF and resend. Cargar
 * syncs the relevant tables, rebuilds both grids and refreshes the status line. The pending list
 * `pend` is kept index-aligned with the rows of `gPend`, while each history row carries its
 * `Registro` in its `Tag`. Every action that can change data ends with `Cargar`. In production
 * mode, sending and resending ask for confirmation first; in test mode they run directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormReporteDescansos : Form
    {
        readonly DataGridView gPend, gEnv;
        readonly Label lbl;
        /// <summary>
        /// Filled by `Cargar` in the same order as the rows of `gPend`, so `Sel` can map a grid row
        /// index straight to an entry.
        /// </summary>
        List<ReporteDescansos.Pendiente> pend = new List<ReporteDescansos.Pendiente>();
        /// <summary>
        /// History rows, newest first; `SelEnv` reads the row's `Tag` instead of indexing this
        /// list.
        /// </summary>
        List<Registro> envios = new List<Registro>();

        public FormReporteDescansos()
        {
            Ui.Ventana(this, "Reporte de descansos a Talento Humano", 1200, 720);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 250 };

            Panel a = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
            Tema.Lbl(a, "Pendiente de reportar (por empresa)", 10, 10, 300, true);
                        Button b = Tema.Btn(a, ReporteDescansos.EsProduccion ? "Enviar ahora" : "Generar ahora (modo prueba)", 330, 7, 230, Tema.Verde);
                        Button c = Tema.Btn(a, "Vista previa del PDF", 570, 7, 180);
                        Button d = Tema.Btn(a, "Actualizar", 760, 7, 110);
            gPend = Ui.Grilla(new[] { "Empresa|30", "Descansos nuevos|12", "Modificados|14", "Para (Talento Humano)|44" }, false);
            split.Panel1.Controls.Add(gPend);
            // The Fill grid is added before the Top panel, so the panel claims the top strip and
            // the grid fills what is left below it.
            split.Panel1.Controls.Add(a);

            Panel f = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
            Tema.Lbl(f, "Reportes anteriores", 10, 10, 200, true);
            Button g = Tema.Btn(f, "Abrir PDF", 330, 7, 120);
                        Button h = Tema.Btn(f, "Reenviar", 460, 7, 120);
            gEnv = Ui.Grilla(new[] { "Fecha|11", "Turno|14", "Empresa|14", "Descansos|7", "Anul./modif.|7", "Estado|14", "Para|24", "Enviado por|12", "Detalle|14" }, false);
            split.Panel2.Controls.Add(gEnv);
            split.Panel2.Controls.Add(f);

            lbl = Ui.Estado();

            Controls.Add(split);
            Controls.Add(lbl);
            Controls.Add(Ui.Cabecera(this, "Reporte de descansos médicos a Talento Humano (sin diagnóstico)"));

            d.Click += (s, e) => Cargar();
            b.Click += (s, e) => EnviarAhora();
            // Builds a PDF for the selected company only, labelled with the shift of the cut in
            // force right now, and opens it from the `VistaPrevia` folder.
            c.Click += (s, e) =>
            {
                ReporteDescansos.Pendiente p = Sel();
                if (p == null) { Tema.Error(this, "Elija una empresa en la lista de pendientes."); return; }
                try
                {
                    ReporteDescansos.Config cfg = ReporteDescansos.Leer();
                    Ui.Abrir(ReporteDescansos.Pdf(p, "", ReporteDescansos.Turno(cfg, ReporteDescansos.CorteVigente(cfg, DateTime.Now)), "ReportesDescansos\\VistaPrevia"));
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo generar: " + ex.Message); }
            };
            g.Click += (s, e) =>
            {
                Registro r = SelEnv();
                if (r == null) return;
                // `ARCHIVO` holds the PDF path saved with the history row; if that file is gone,
                // the path is shown in the error.
                if (File.Exists(r["ARCHIVO"])) Ui.Abrir(r["ARCHIVO"]);
                else Tema.Error(this, "No se encuentra el PDF:\n" + r["ARCHIVO"]);
            };
                        h.Click += (s, e) =>
            {
                Registro r = SelEnv();
                if (r == null) return;
                // Asks for confirmation only in production. An empty `PARA` is shown as "Talento
                // Humano" in the question.
                if (ReporteDescansos.EsProduccion && !Tema.Pregunta(this, "¿Reenviar el reporte de " + r["EMPRESA"] + " del " + r.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm") + " a " + (r["PARA"] != "" ? r["PARA"] : "Talento Humano") + "?")) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    Tema.Info(this, ReporteDescansos.Reenviar(r));
                }
                catch (Exception ex) { Tema.Error(this, "No se pudo reenviar: " + ex.Message); }
                finally { Cursor = Cursors.Default; }
                // Reloads even when the resend failed, so the history shows whatever state
                // `Reenviar` left behind.
                Cargar();
            };

            // Setting `SplitterDistance` can throw when the value does not fit the container's
            // current size, so the call is wrapped and its errors ignored; the first load waits
            // until the form is shown.
            Shown += (s, e) => { try { split.SplitterDistance = 190; } catch { } Cargar(); };
        }

        ReporteDescansos.Pendiente Sel()
        {
            // The index check returns null instead of throwing when a selected row has no matching
            // entry in `pend`.
            return gPend.CurrentRow != null && gPend.CurrentRow.Index < pend.Count ? pend[gPend.CurrentRow.Index] : null;
        }
        Registro SelEnv()
        {
            return gEnv.CurrentRow != null ? gEnv.CurrentRow.Tag as Registro : null;
        }

        void Cargar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                ReporteDescansos.Config c = ReporteDescansos.Leer();
                // Refreshes these tables before the pending list and the history are read from
                // them.
                Db.Sincronizar("Historial", "Nomina", "CertificadosExternos", "CitasAccidente", "ReposoEvento", "DescansosReportados", "ReportesDescansos");
                pend = ReporteDescansos.Pendientes(c);
                gPend.Rows.Clear();
                foreach (ReporteDescansos.Pendiente p in pend)
                {
                    string dest, correo;
                    ReporteDescansos.Destinatarios(p.Empresa, c, out dest, out correo);
                    // A blank company or a company with no recipients gets placeholder text; the
                    // second placeholder points to the menu where the emails are set.
                    gPend.Rows.Add(new object[] { p.Empresa != "" ? p.Empresa : "(sin empresa en la nómina)", p.Nuevos.Count, p.Cambios.Count, dest != "" ? dest : "(sin correos: Administración > Correos)" });
                }

                envios = Db.T("ReportesDescansos").Filas.Values.OrderByDescending(r => r.Fecha("FECHA")).ToList();
                gEnv.Rows.Clear();
                foreach (Registro r in envios)
                {
                    int fila = gEnv.Rows.Add(new object[] { r.Fecha("FECHA").ToString("dd/MM/yyyy HH:mm"), r["TURNO"], r["EMPRESA"],
                        r.Num("DESCANSOS"), r.Num("CAMBIOS"), r["ESTADO"], r["PARA"], r["USUARIO"], r["DETALLE"] });
                    gEnv.Rows[fila].Tag = r;
                    // Only rows whose `ESTADO` is exactly this failure text are painted red.
                    if (r["ESTADO"] == "PENDIENTE (no se pudo enviar)") gEnv.Rows[fila].DefaultCellStyle.ForeColor = Tema.Rojo;
                }

                // When automatic sending is active, the status line shows the cut times and a
                // window from `Anticipacion` minutes before to 4 hours after. It also shows the
                // start date and whether the program runs in production or test mode.
                lbl.Text = (c.Activo ? "Automático: al cerrar sesión o CALNEVEX cerca de los cortes " + c.CortesTxt + " (" + c.Anticipacion + " min antes hasta " + 4 + " h después)" : "Envío automático DESACTIVADO")
                    + "  ·  descansos registrados desde el " + Seg.F(c.Desde)
                    + "  ·  " + (ReporteDescansos.EsProduccion ? "producción" : "MODO PRUEBA: no se envía ningún correo")
                    + "  ·  se configura en Administración > Reporte de descansos";
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo cargar: " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        void EnviarAhora()
        {
            // Uses the list from the last `Cargar`; with nothing listed, no send is attempted.
            if (pend.Count == 0) { Tema.Info(this, "No hay descansos pendientes de reportar."); return; }
            // Example: two companies with 3 and 1 new entries and no changes give "4 descanso(s)
            // nuevo(s) (2 empresa(s))". The "modificado(s)" clause appears only when the change
            // total is above zero.
            if (ReporteDescansos.EsProduccion && !Tema.Pregunta(this, "¿Enviar ahora a Talento Humano el reporte de " + pend.Sum(p => p.Nuevos.Count) + " descanso(s) nuevo(s)" + (pend.Sum(p => p.Cambios.Count) > 0 ? " y " + pend.Sum(p => p.Cambios.Count) + " modificado(s)" : "") + " (" + pend.Count + " empresa(s))?")) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Runs over all pending companies with a fresh configuration, not only the
                // selected row.
                ReporteDescansos.Resultado res = ReporteDescansos.Ejecutar(ReporteDescansos.Leer(), true, null, null);
                // Restores the cursor before the message box appears; the `finally` still covers
                // the exception path.
                Cursor = Cursors.Default;
                // The result lines are joined with blank lines between them, and an empty result
                // gets a fixed message. An error or busy result is shown as an error dialog.
                string txt = res.Lineas.Count > 0 ? string.Join("\n\n", res.Lineas) : "No había nada pendiente.";
                if (res.Error || res.Ocupado) Tema.Error(this, txt); else Tema.Info(this, txt);
            }
            catch (Exception ex) { Tema.Error(this, "No se pudo enviar: " + ex.Message); }
            finally { Cursor = Cursors.Default; }
            Cargar();
        }
    }
}
