/*
 * Builds an HTML email that reports medical fitness results for one chosen day, taken either from
 * intake records or from the applicant pre-check and rejection tables, and hands it to
 * Correo.Mostrar. The constructor wires the radio buttons, the date picker and the Shown event to
 * Cargar. Cargar rebuilds filas and the checked list view, and it also proposes the To and CC
 * addresses. Enviar reads the checked items back through their Tag, so it depends on Cargar having
 * filled the list.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Calnevex
{
    public class FormEnvio : Form
    {
        RadioButton rbIng, rbPre;
        DateTimePicker dFecha;
        ListView lv;
        CheckBox chkPdf;
        TextBox tPara, tCC;
        Label lblEst;
        /// <summary>
        /// Rows from the last load. Each list view item's Tag references one of these objects, and
        /// Enviar reads them back from there.
        /// </summary>
        List<Fila> filas = new List<Fila>();

        public FormEnvio()
        {
            Tema.Form(this, "Envío de aptitudes por correo", 900, 600);
            rbIng = new RadioButton { Text = "Ingresos (ficha ocupacional)", Left = 16, Top = 14, Width = 220, Checked = true };
            rbPre = new RadioButton { Text = "Pre-chequeo de aspirantes", Left = 240, Top = 14, Width = 210 };
            Controls.AddRange(new Control[] { rbIng, rbPre });
            Tema.Lbl(this, "Fecha:", 470, 14, 46, true);
            dFecha = new DateTimePicker { Left = 520, Top = 12, Width = 120, Format = DateTimePickerFormat.Short };
            Controls.Add(dFecha);

            lv = new ListView { Left = 16, Top = 48, Width = 866, Height = 340, View = View.Details, CheckBoxes = true, FullRowSelect = true, GridLines = true };
            // Each spec is "header|width", so "Cédula|95" adds a column titled Cédula that is 95
            // pixels wide.
            foreach (string a in new[] { "Cédula|95", "Nombres y apellidos|240", "Puesto|170", "Empresa|150", "Aptitud|130", "PDF|50" }) lv.Columns.Add(a.Split('|')[0], int.Parse(a.Split('|')[1]));
            Controls.Add(lv);
            var b = Tema.Btn(this, "Marcar todos", 16, 396, 110, null, 28); var c = Tema.Btn(this, "Desmarcar", 132, 396, 100, null, 28);
            b.Click += (s, e) => { foreach (ListViewItem i in lv.Items) i.Checked = true; };
            c.Click += (s, e) => { foreach (ListViewItem i in lv.Items) i.Checked = false; };
            chkPdf = new CheckBox { Text = "Adjuntar certificados de aptitud en PDF", Left = 250, Top = 400, Width = 300, Checked = true }; Controls.Add(chkPdf);

            Tema.Lbl(this, "Para:", 16, 440, 40, true); tPara = Tema.Txt(this, 60, 438, 822, false, 24);
            Tema.Lbl(this, "CC:", 16, 474, 40, true); tCC = Tema.Txt(this, 60, 472, 822, false, 24);
            lblEst = new Label { Left = 16, Top = 510, Width = 560, Height = 40, ForeColor = Tema.Azul }; Controls.Add(lblEst);
            var d = Tema.Btn(this, "Redactar correo", 640, 548, 140, Tema.Verde, 34); var f = Tema.Btn(this, "Cerrar", 788, 548, 94, null, 34);
            d.Click += (s, e) => Enviar(); f.Click += (s, e) => Close();
            // Only rbIng is hooked, because switching to either radio button changes rbIng's
            // Checked state and fires this handler in both directions.
            rbIng.CheckedChanged += (s, e) => Cargar(); dFecha.ValueChanged += (s, e) => Cargar();
            // The first load waits for Shown, so the first query runs once the form is on screen.
            Shown += (s, e) => Cargar();
        }

        void Cargar()
        {
            // The list is cleared before loading, so if loading throws, the grid is rebuilt from
            // whatever rows were gathered before the error and the error text is shown instead of
            // the count message.
            filas.Clear(); var f = dFecha.Value.Date; string err = null;
            try
            {
                if (rbIng.Checked)
                {
                    Db.Sincronizar("Fichas"); var ag = new Dictionary<string, Fila>();
                    // Only records marked as intake whose attention date is the selected day are
                    // kept. They are ordered by Version ascending so a later version overwrites an
                    // earlier one in ag, which is keyed by cédula: versions 1 and 3 of one cédula
                    // leave only version 3.
                    foreach (var r in Db.T("Fichas").Filas.Values.Where(x => Txt.Norm(x["motivo_tipo_evaluacion_ingreso"]) == "X" && x.Fecha("motivo_fecha_atencion").Date == f).OrderBy(x => x.Version))
                    {
                        var fi = new Fila { Cedula = Txt.Cedula(r["datos_cedula"]), Puesto = r["motivo_puesto_trabajo"], Empresa = r["datos_institucion"] };
                        // Blank name parts are dropped before joining, so "PÉREZ", "", "ANA", ""
                        // becomes "PÉREZ ANA" with single spaces.
                        fi.Nombre = string.Join(" ", new[] { r["datos_primer_apellido"], r["datos_segundo_apellido"], r["datos_primer_nombre"], r["datos_segundo_nombre"] }.Where(x => x != ""));
                        // The first marked box wins, in the order NO APTO, with limitations, in
                        // observation, APTO. A record with both APTO and NO APTO marked is
                        // reported NO APTO, and one with no box marked gets SIN DICTAMEN.
                        fi.Aptitud = Txt.Norm(r["aptitud_no_apto"]) == "X" ? "NO APTO" : Txt.Norm(r["aptitud_apto_limitaciones"]) == "X" ? "APTO CON LIMITACIONES" : Txt.Norm(r["aptitud_apto_observacion"]) == "X" ? "APTO EN OBSERVACIÓN" : Txt.Norm(r["aptitud_apto"]) == "X" ? "APTO" : "SIN DICTAMEN";
                        fi.Obs = (r["aptitud_observacion"] + " " + r["aptitud_limitacion"]).Trim();
                        // The expected certificate path is Certificados/yyyy-MM-dd/<safe
                        // cédula>_INGRESO.pdf under Cfg.CarpetaDocs. An empty Pdf string marks a
                        // missing file, and both the PDF column and the attachment list test for
                        // "".
                        var pdf = Path.Combine(Cfg.CarpetaDocs, "Certificados", f.ToString("yyyy-MM-dd"), Txt.ArchivoSeguro(fi.Cedula + "_INGRESO") + ".pdf");
                        fi.Pdf = File.Exists(pdf) ? pdf : "";
                        ag[fi.Cedula] = fi;
                    }
                    filas = ag.Values.ToList();
                }
                else
                {
                    Db.Sincronizar("PreChequeo", "NoAptos");
                    // Rows whose ESTADO is empty or AGENDADO are left out, and the normalized
                    // state becomes the aptitude text. The return date is appended to the
                    // observations only when FECHA_RETORNO reads later than DateTime.MinValue.
                    foreach (var r in Db.T("PreChequeo").Filas.Values.Where(x => x.Fecha("FECHA").Date == f && Txt.Norm(x["ESTADO"]) != "AGENDADO" && Txt.Norm(x["ESTADO"]) != ""))
                        filas.Add(new Fila { Cedula = Txt.Cedula(r["CÉDULA"]), Nombre = r["COLABORADOR"], Puesto = r["PUESTO_APLICA"], Empresa = "ASPIRANTE", Aptitud = Txt.Norm(r["ESTADO"]), Obs = (r["OBSERVACIONES"] + (r.Fecha("FECHA_RETORNO") > DateTime.MinValue ? " | Retorno: " + r["FECHA_RETORNO"] : "")).Trim(), Pdf = "" });
                    // Rejected applicants are appended without any cédula check, so a person found
                    // in both tables shows up on two rows.
                    foreach (var r in Db.T("NoAptos").Filas.Values.Where(x => x.Fecha("FECHA").Date == f))
                        filas.Add(new Fila { Cedula = Txt.Cedula(r["CÉDULA"]), Nombre = r["COLABORADOR"], Puesto = r["PUESTO_APLICA"], Empresa = "ASPIRANTE", Aptitud = "NO APTO", Obs = (r["MOTIVO_RECHAZO"] + " " + r["OBSERVACIONES"]).Trim(), Pdf = "" });
                }
            }
            catch (Exception e) { err = "Error al cargar: " + e.Message; }
            lv.Items.Clear();
            foreach (var x in filas) lv.Items.Add(new ListViewItem(new[] { x.Cedula, x.Nombre, x.Puesto, x.Empresa, x.Aptitud, x.Pdf != "" ? "Sí" : "No" }) { Checked = true, Tag = x });
            // Only intake records can have certificates, so the PDF option is greyed out in
            // pre-check mode.
            chkPdf.Enabled = rbIng.Checked;
            // Companies drive the recipient lookup. Blanks and the "ASPIRANTE" placeholder are
            // excluded, so a pre-check load leaves emp empty and falls back to the general TALENTO
            // HUMANO list.
            var emp = filas.Select(x => x.Empresa).Where(x => x != "" && x != "ASPIRANTE").Distinct().ToList();
            tPara.Text = emp.Count == 0 ? Cat.CorreosPorRol("", "*TALENTO HUMANO*") : Cat.Unir(emp.Select(e => Cat.CorreosPorRol(e, "*TALENTO HUMANO*", "*TRABAJADOR*SOCIAL*")).ToArray());
            tCC.Text = Cat.CorreosPorRol("", "*DISPENSARIO*");
            // A load error takes precedence over both the empty-day message and the count message.
            lblEst.Text = err ?? (filas.Count == 0 ? "No hay registros para el " + f.ToString("dd/MM/yyyy") + "." : filas.Count + " registro(s). Marque los que desea enviar.");
        }

        void Enviar()
        {
            // Selected rows come from the item Tags and keep the list view's order, which is also
            // the numbering order in the table.
            var sel = lv.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (Fila)i.Tag).ToList();
            if (sel.Count == 0) { Tema.Error(this, "Marque al menos un registro."); return; }
            bool ing = rbIng.Checked; var f = dFecha.Value.Date;
            var sb = new StringBuilder("<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Estimados,<br><br>" + (ing ? "Remito el resultado de la evaluación médica de <b>INGRESO</b> realizada el " : "Remito el resultado del <b>PRE-CHEQUEO</b> médico de aspirantes realizado el ") + f.ToString("dd/MM/yyyy") + ":</p>");
            sb.Append("<table border='1' cellpadding='4' style='border-collapse:collapse;font-family:Calibri,Arial;font-size:10pt;'><tr style='background-color:#DDEBF7;font-weight:bold;text-align:center;'><td>N°</td><td>CÉDULA</td><td>NOMBRES Y APELLIDOS</td><td>PUESTO</td><td>" + (ing ? "EMPRESA" : "TIPO") + "</td><td>APTITUD</td><td>OBSERVACIONES</td></tr>");
            int n = 0;
            foreach (var x in sel)
            {
                // APTO, NO APTO and APLAZADO each get their own cell color, and every other
                // aptitude text gets white.
                string bg = x.Aptitud == "APTO" ? "#E2EFDA" : x.Aptitud == "NO APTO" ? "#F8CBAD" : x.Aptitud == "APLAZADO" ? "#FFF2CC" : "#FFFFFF";
                // n is pre-incremented, so the first row is numbered 1.
                sb.Append("<tr><td style='text-align:center;'>" + (++n) + "</td><td>" + x.Cedula + "</td><td>" + Correo.Html(x.Nombre) + "</td><td>" + Correo.Html(x.Puesto) + "</td><td>" + Correo.Html(x.Empresa) + "</td><td style='background-color:" + bg + ";font-weight:bold;text-align:center;'>" + x.Aptitud + "</td><td>" + Correo.Html(x.Obs) + "</td></tr>");
            }
            sb.Append("</table>");
            // Attachments are used only in intake mode with the box checked, and rows without a
            // found PDF are skipped. For example, 5 selected rows with 3 PDFs attach 3 files.
            var adj = ing && chkPdf.Checked ? sel.Where(x => x.Pdf != "").Select(x => x.Pdf).ToList() : new List<string>();
            if (adj.Count > 0) sb.Append("<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Se adjuntan " + adj.Count + " certificado(s) de aptitud en PDF.</p>");
            sb.Append("<p style='font-family:Calibri,Arial,sans-serif;font-size:11pt;color:#000000;'>Atentamente,<br><b>Servicio Médico Ocupacional</b></p>");
            try
            {
                Correo.Mostrar(tPara.Text, tCC.Text, ing ? "Aptitud médica - Ingresos del " + f.ToString("dd/MM/yyyy") : "Resultado de pre-chequeo médico - " + f.ToString("dd/MM/yyyy"), sb.ToString(), adj);
                // The count uses the same condition as the attachment list, so in the example
                // above it reports 2 rows without a certificate; in pre-check mode it stays 0.
                int sinpdf = ing && chkPdf.Checked ? sel.Count(x => x.Pdf == "") : 0;
                lblEst.Text = "Correo abierto en Outlook con " + sel.Count + " registro(s)." + (sinpdf > 0 ? " " + sinpdf + " sin certificado PDF (ficha guardada antes o sin generar)." : "");
            }
            catch (Exception e) { Tema.Error(this, "No se pudo abrir Outlook: " + e.Message); }
        }

        /// <summary>
        /// A plain row record. Pdf holds a full file path, or "" when no certificate was found or
        /// in pre-check mode.
        /// </summary>
        class Fila { public string Cedula, Nombre, Puesto, Empresa, Aptitud, Obs, Pdf; }
    }
}
