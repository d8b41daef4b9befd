/*
 * Records external medical rest certificates in the "CertificadosExternos" table and keeps one
 * linked follow-up case per certificate in "Casos", under the key "CASO-EXT-" plus the certificate
 * key. Guardar computes the days, copies any scanned file and opens or refreshes that case.
 * Validar and Anular write edited copies of the stored row, and Anular also closes the linked
 * case. The form lists certificates that overlap a date range. Every action goes through Hacer,
 * which runs the action, syncs the tables and repaints the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex {
    // Certificados médicos de reposo emitidos por médicos externos.
    // Nacen VIGENTES, se pueden validar y anular, y cada uno abre su caso
    // en el seguimiento del retorno al trabajo.
    public static class CertExternos {
        /// <summary>
        /// Resolved through Db.T on every access, so callers always see whatever table object Db
        /// currently holds.
        /// </summary>
        public static Tabla T { get { return Db.T("CertificadosExternos"); } }
        public static IEnumerable<Registro> Todos { get { return T.Filas.Values; } }
        /// <summary>
        /// Excludes only "ANULADO"; any other state, including an empty one, counts as in force.
        /// </summary>
        public static IEnumerable<Registro> Vigentes { get { return Todos.Where(r => r["ESTADO"] != "ANULADO"); } }

        /// <summary>
        /// Falls back to Db.Usuario when no session user is logged in.
        /// </summary>
        static string Ini() { return Sesion.Usuario == null ? Db.Usuario : Sesion.Usuario.Iniciales; }
        /// <summary>
        /// Log entry made of a timestamp to the minute, the user's initials and the text; used for
        /// OBSERVACIONES and BITACORA.
        /// </summary>
        static string Linea(string texto) { return DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " " + Ini() + ": " + texto; }
        public static readonly string[] Emisores = { "IESS", "MSP", "CLÍNICA PRIVADA", "OTRO" };

        // guarda (con copia del archivo escaneado) y, si es nuevo, abre un caso de ausencia
        public static Registro Guardar(Registro r, string archivoOrigen) {
            // Syncs both tables before the existence check, so "nuevo" reflects the stored data
            // rather than a stale copy.
            Db.Sincronizar("CertificadosExternos", "Casos");
            bool nuevo = !T.Filas.ContainsKey(r.Clave);
            DateTime d = r.Fecha("FECHA_INICIO"), h = r.Fecha("FECHA_FIN");
            // Inclusive day count: from the 10th to the 12th gives 2 + 1 = 3; an end date one day
            // before the start gives 0.
            r.Set("DIAS", (double)((h.Date - d.Date).Days + 1));
            // ARCHIVO is only replaced when a readable source path is given, so editing without a
            // new scan keeps the earlier file.
            if (!string.IsNullOrEmpty(archivoOrigen) && File.Exists(archivoOrigen)) {   // copia del archivo
                // The folder is named after the day of saving, not the certificate dates.
                var carpeta = Path.Combine(Cfg.CarpetaDocs, "CertificadosExternos", DateTime.Today.ToString("yyyy-MM-dd"));
                Directory.CreateDirectory(carpeta);
                // The file name comes from the cedula and key passed through Txt.ArchivoSeguro,
                // with the extension lowercased; overwrite is on, so re-saving the same day
                // replaces the copy.
                var destino = Path.Combine(carpeta, Txt.ArchivoSeguro(r["CEDULA"] + "_" + r.Clave) + Path.GetExtension(archivoOrigen).ToLowerInvariant());
                File.Copy(archivoOrigen, destino, true);
                r.Set("ARCHIVO", destino);
            }
            // State and registrant are set only on creation, so edits keep the existing values.
            if (nuevo) { r.Set("ESTADO", "VIGENTE"); r.Set("REGISTRADO_POR", Ini()); }
            Db.Guardar(r);
            // Existing certificates pass their possibly changed dates and days to ReposoEvento
            // after saving; new ones skip this call.
            if (!nuevo) ReposoEvento.AlCambiar(r.Clave, d, h, r.Num("DIAS"));
            // caso de ausencia (una sola vez)
            var caso = "CASO-EXT-" + r.Clave;
            // An existing case is copied before it is edited; otherwise a new row is made under
            // the derived key.
            Registro c = Db.T("Casos").Filas.TryGetValue(caso, out c) ? c.Copia() : Db.T("Casos").Nuevo(caso);
            // An empty state marks a freshly created case, which drives the one-time opening steps
            // below.
            bool alta = c["ESTADO"] == "";
            // Identity and period fields are rewritten on every save, so edits to the certificate
            // flow into the case.
            c.Set("CEDULA", r["CEDULA"]); c.Set("COLABORADOR", r["COLABORADOR"]); c.Set("EMPRESA", r["EMPRESA"]);
            c.Set("AREA", r["AREA"]); c.Set("PUESTO", r["PUESTO"]);
            c.Set("TIPO", "REPOSO"); c.Set("ORIGEN", "EXTERNO"); c.Set("ORIGEN_CLAVE", r.Clave);
            c.Set("FECHA_INICIO", d.Date); c.Set("FECHA_FIN", h.Date);
            // With EMISOR "IESS", no institution and 3 days this gives "Certificado externo IESS
            // por 3 día(s)".
            c.Set("DETALLE", "Certificado externo " + r["EMISOR"]
                + (r["INSTITUCION"] != "" ? " " + r["INSTITUCION"] : "") + " por " + r.Num("DIAS").ToString("0") + " día(s)");
            c.Set("DIAGNOSTICO", (r["CIE10"] != "" ? r["CIE10"] + " " : "") + r["DIAGNOSTICO"]);
            // The next assessment is set to the day after the rest ends, but on existing cases
            // only while Seg.HayFecha reports no last assessment, so a real follow-up is not
            // overwritten.
            if (alta || !Seg.HayFecha(c.Fecha("ULTIMA_VALORACION")))
                c.Set("PROXIMA_VALORACION", h.Date.AddDays(1));
            // Opening state, physician and first log line are written only when the case is
            // created.
            if (alta) { c.Set("ESTADO", "ABIERTO"); c.Set("MEDICO", Sesion.Usuario == null ? "" : Sesion.Usuario.Nombre);
                c.Set("BITACORA", Linea("Certificado externo registrado")); }
            Db.Guardar(c);
            return r;
        }

        /// <summary>
        /// Takes the stored row when present, else a copy of the passed one. The already-validated
        /// check lives in the form's button handler.
        /// </summary>
        public static void Validar(Registro r) {
            Db.Sincronizar("CertificadosExternos");
            Registro cur; var f = T.Filas.TryGetValue(r.Clave, out cur) ? cur.Copia() : r.Copia();
            f.Set("VALIDADO", "SI"); f.Set("VALIDADO_POR", Ini());
            Db.Guardar(f);
        }

        public static void Anular(Registro r, string motivo) {
            Db.Sincronizar("CertificadosExternos", "Casos");
            // Works on a copy of the freshest stored row so unrelated fields saved elsewhere are
            // kept.
            Registro cur; var f = T.Filas.TryGetValue(r.Clave, out cur) ? cur.Copia() : r.Copia();
            f.Set("ESTADO", "ANULADO");
            var obs = f["OBSERVACIONES"]; var linea = Linea("ANULADO: " + motivo);
            // Appends the timestamped reason after " | " instead of overwriting earlier
            // observations.
            f.Set("OBSERVACIONES", obs == "" ? linea : obs + " | " + linea);
            Db.Guardar(f);
            // Called after the certificate is saved as "ANULADO".
            ReposoEvento.AlAnular(r.Clave);
            Registro c;
            // Certificates without a linked case only get the certificate-side cancellation.
            if (Db.T("Casos").Filas.TryGetValue("CASO-EXT-" + r.Clave, out c)) {
                c = c.Copia(); c.Set("ESTADO", "ANULADO");
                var b = c["BITACORA"]; var l = Linea("Certificado externo anulado: " + motivo);
                c.Set("BITACORA", b == "" ? l : b + " | " + l); Db.Guardar(c);
            }
        }

        // no anulados que se traslapan con el periodo (para marcar a alguien de reposo en el programador)
        public static List<Registro> EnPeriodo(DateTime d, DateTime h, string texto) {
            // Overlap test: a certificate from the 1st to the 5th matches a period from the 5th to
            // the 10th, because 1 ≤ 10 and 5 ≥ 5. An empty search matches all; otherwise cedula,
            // name or area must contain it. Newest start comes first.
            string t = Txt.Norm(texto);
            return Vigentes.Where(r => r.Fecha("FECHA_INICIO").Date <= h.Date && r.Fecha("FECHA_FIN").Date >= d.Date)
                .Where(r => t == "" || Txt.Cedula(r["CEDULA"]).Contains(t) || Txt.Norm(r["COLABORADOR"]).Contains(t) || Txt.Norm(r["AREA"]).Contains(t))
                .OrderByDescending(r => r.Fecha("FECHA_INICIO")).ToList();
        }
    }

    public class FormCertificadosExternos : Form {
        DataGridView g;
        DateTimePicker dD, dH;
        TextBox tB;
        CheckBox chkAn;
        Label lbl;
        public FormCertificadosExternos() {
            Ui.Ventana(this, "Certificados médicos externos", 1280, 720);
            var filtros = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4), WrapContents = true };
            Func<string, Label> L = txt => new Label { Text = txt, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            // Default window is 60 days back to 30 days ahead.
            dD = new DateTimePicker { Width = 110, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-60), Margin = new Padding(2, 7, 8, 2) };
            dH = new DateTimePicker { Width = 110, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(30), Margin = new Padding(2, 7, 8, 2) };
            tB = new TextBox { Width = 200, Margin = new Padding(2, 7, 8, 2) };
            chkAn = new CheckBox { Text = "Incluir anulados", AutoSize = true, Margin = new Padding(8, 9, 8, 2) };
            var b1 = Tema.Btn(this, "+ Registrar certificado", 0, 0, 190, Tema.Verde);
            var bEd = Tema.Btn(this, "Editar", 0, 0, 90);
            var bV = Tema.Btn(this, "Validar", 0, 0, 90, Tema.Azul);
            var bVer = Tema.Btn(this, "Ver documento", 0, 0, 130);
            var bA = Tema.Btn(this, "Anular", 0, 0, 90);
            var bX = Tema.Btn(this, "Exportar", 0, 0, 90);
            var bN = Tema.Btn(this, "Notificar a TTHH (sin diagnóstico)", 0, 0, 250, Tema.Azul);
            // Cancelled certificates are refused. Contingency falls back to a fixed label, and the
            // certificate key is passed as the reference.
            bN.Click += delegate { var r = Sel(); if (r == null) return; if (r["ESTADO"] == "ANULADO") { Tema.Error(this, "El certificado está anulado."); return; }
                Envios.NotificarDescanso(this, r["CEDULA"], r["COLABORADOR"], r["CONTINGENCIA"] != "" ? r["CONTINGENCIA"] : "CERTIFICADO MÉDICO EXTERNO",
                    r.Fecha("FECHA_INICIO"), r.Fecha("FECHA_FIN"), r.Num("DIAS"),
                    "Certificado externo " + r["EMISOR"] + (r["INSTITUCION"] != "" ? " · " + r["INSTITUCION"] : ""),
                    "certificado externo " + r.Clave, r.Clave); };
            filtros.Controls.AddRange(new Control[] { L("Reposo entre:"), dD, L("y"), dH, L("Buscar:"), tB, chkAn, b1, bEd, bV, bVer, bA, bN, bX });
            foreach (var c in new Control[] { b1, bEd, bV, bVer, bA, bN, bX }) c.Margin = new Padding(3, 4, 3, 4);
            // Column order matters: Pintar colours cells 8 ("Hasta") and 12 ("Validado") by index.
            g = Ui.Grilla(new[] { "Recibido|7", "Cédula|7", "Colaborador|15", "Empresa|10", "Área|9", "Emisor|7", "Institución / médico|14",
                "Desde|7", "Hasta|7", "Días|4", "Diagnóstico|14", "Contingencia|10", "Validado|6", "Estado|7" });
            lbl = Ui.Estado();
            Controls.Add(g); Controls.Add(lbl); Controls.Add(filtros);
            Controls.Add(Ui.Cabecera(this, "Certificados médicos externos: justifican ausencias y abren el seguimiento del reintegro"));
            // Any filter change repaints at once.
            foreach (var w in new[] { dD, dH }) w.ValueChanged += delegate { Pintar(); };
            tB.TextChanged += delegate { Pintar(); };
            chkAn.CheckedChanged += delegate { Pintar(); };
            b1.Click += delegate { Editar(null); };
            bEd.Click += delegate { Editar(Sel()); };
            g.CellDoubleClick += delegate { Editar(Sel()); };
            bV.Click += delegate {
                var r = Sel(); if (r == null) return;
                // Avoids re-validating, which would overwrite VALIDADO_POR.
                if (r["VALIDADO"] == "SI") { Tema.Info(this, "Ya está validado por " + r["VALIDADO_POR"] + "."); return; }
                Hacer(delegate { CertExternos.Validar(r); });
            };
            // Opens only if the stored path still exists on disk.
            bVer.Click += delegate { var r = Sel(); if (r == null) return; if (r["ARCHIVO"] == "" || !File.Exists(r["ARCHIVO"])) { Tema.Error(this, "Este certificado no tiene documento escaneado."); return; } Ui.Abrir(r["ARCHIVO"]); };
            bA.Click += delegate {
                var r = Sel(); if (r == null) return;
                if (r["ESTADO"] == "ANULADO") { Tema.Error(this, "Ya está anulado."); return; }
                string mot = FormTexto.Pedir(this, "Anular certificado", "Motivo de la anulación (registro equivocado, certificado no válido…):", "");
                // A blank reason cancels the cancellation.
                if (string.IsNullOrWhiteSpace(mot)) return;
                Hacer(delegate { CertExternos.Anular(r, mot.Trim()); });
            };
            bX.Click += delegate { try { Seg.ExportarCsv(g, "Certificados_externos"); } catch (Exception ex) { Tema.Error(this, ex.Message); } };
            // Runs an empty action so the first display goes through Hacer's sync and paint.
            Shown += delegate { Hacer(delegate { }); };   // sincroniza con la nómina
        }

        /// <summary>
        /// Every grid row carries its Registro in Tag, set in Pintar.
        /// </summary>
        Registro Sel() { return g.CurrentRow == null ? null : g.CurrentRow.Tag as Registro; }
        void Hacer(Action a) {
            // If the action throws, the sync is skipped and the error is shown; Pintar still runs
            // afterwards in both cases.
            try { Cursor = Cursors.WaitCursor; a(); Db.Sincronizar("CertificadosExternos", "Nomina"); Cursor = Cursors.Default; }
            catch (Exception ex) { Cursor = Cursors.Default; Tema.Error(this, ex.Message); }
            Pintar();
        }
        void Pintar() {
            string t = Txt.Norm(tB.Text);
            g.Rows.Clear();
            double dias = 0;
            // Same overlap rule as EnPeriodo, using the pickers; cancelled rows appear only when
            // the checkbox is ticked.
            foreach (var r in CertExternos.Todos.Where(x => (chkAn.Checked || x["ESTADO"] != "ANULADO")
                    && x.Fecha("FECHA_INICIO").Date <= dH.Value.Date && x.Fecha("FECHA_FIN").Date >= dD.Value.Date)
                    .OrderByDescending(x => x.Fecha("FECHA_INICIO"))) {
                // Search also covers institution and diagnosis, which EnPeriodo does not.
                if (t != "" && !Txt.Norm(r["CEDULA"] + " " + r["COLABORADOR"] + " " + r["AREA"] + " " + r["INSTITUCION"] + " " + r["DIAGNOSTICO"]).Contains(t)) continue;
                int n = g.Rows.Add(Seg.F(r.Fecha("FECHA_RECEPCION")), r["CEDULA"], r["COLABORADOR"], r["EMPRESA"], r["AREA"], r["EMISOR"],
                    (r["INSTITUCION"] + (r["MEDICO_EMISOR"] != "" ? " · " + r["MEDICO_EMISOR"] : "")).Trim(' ', '·'),
                    Seg.F(r.Fecha("FECHA_INICIO")), Seg.F(r.Fecha("FECHA_FIN")), r.Num("DIAS").ToString("0"),
                    (r["CIE10"] + " " + r["DIAGNOSTICO"]).Trim(), r["CONTINGENCIA"],
                    r["VALIDADO"] == "SI" ? "SI (" + r["VALIDADO_POR"] + ")" : "NO", r["ESTADO"]);
                g.Rows[n].Tag = r;
                // Cancelled rows are greyed and left out of the day total.
                if (r["ESTADO"] == "ANULADO") g.Rows[n].DefaultCellStyle.ForeColor = Tema.Gris;
                else {
                    dias += r.Num("DIAS");
                    // Orange "Validado" cell means validation is still pending.
                    if (r["VALIDADO"] != "SI") g.Rows[n].Cells[12].Style.ForeColor = Color.FromArgb(180, 95, 0);   // pendiente de validar
                    if (r.Fecha("FECHA_INICIO").Date <= DateTime.Today && r.Fecha("FECHA_FIN").Date >= DateTime.Today && r["ESTADO"] != "ANULADO")
                        g.Rows[n].Cells[8].Style.ForeColor = Tema.Rojo;   // en reposo hoy
                }
            }
            // The count includes shown cancelled rows; the day total does not.
            lbl.Text = g.Rows.Count + " certificado(s) · " + dias.ToString("0") + " día(s) de reposo · en rojo: en reposo hoy · los certificados abren un caso en «Reposos, restricciones y altas»";
        }
        void Editar(Registro r) {
            // Null opens a new certificate; only an OK result triggers the sync and repaint.
            using (var f = new FormCertExterno(r))
                if (f.ShowDialog(this) == DialogResult.OK) Hacer(delegate { });
        }
    }
}
