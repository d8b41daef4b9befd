/*
 * A Windows Forms dashboard that shows health-service indicators as value cards for a chosen date
 * range and company, and launches report generation. The constructor builds a toolbar with the
 * date pickers, the company list and the buttons, above a scrolling flow panel. Pintar empties
 * that panel and refills it in one pass: Grupo adds a section header and Cifra adds one card,
 * always in that order. It then sets flow breaks so that each header starts a new row. Report
 * buttons share one handler that checks the range, runs a report function and opens its result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormIndicadores : Form
    {
        /// <summary>
        /// One static font shared by the large value text of every card.
        /// </summary>
        static readonly Font Grande = new Font("Segoe UI Semibold", 18f);

        /// <summary>
        /// The width is the panel width less 30 and less the scrollbar width, with a minimum of
        /// 600. Example: a panel of 1000 with a 17-pixel scrollbar gives 953, and a panel of 500
        /// gives 600.
        /// </summary>
        int AnchoTitulo { get { return Math.Max(600, cuerpo.ClientSize.Width - 30 - SystemInformation.VerticalScrollBarWidth); } }
        ComboBox cEmp;
        DateTimePicker dD, dH;
        FlowLayoutPanel cuerpo;
        Label lbl;

        public FormIndicadores()
        {
            Ui.Ventana(this, "Panel de indicadores e informes", 1280, 760);
            WindowState = FormWindowState.Maximized;

            var barra = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.White, Padding = new Padding(6, 6, 6, 4), WrapContents = true };
            Func<string, Label> Lbl = t => new Label { Text = t, AutoSize = true, Margin = new Padding(6, 10, 2, 2) };
            var hoy = DateTime.Today;
            // The range defaults to the first day of the current month through today.
            dD = new DateTimePicker { Width = 110, Format = DateTimePickerFormat.Short, Value = new DateTime(hoy.Year, hoy.Month, 1), Margin = new Padding(2, 7, 8, 2) };
            dH = new DateTimePicker { Width = 110, Format = DateTimePickerFormat.Short, Value = hoy, Margin = new Padding(2, 7, 8, 2) };
            cEmp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new Padding(2, 7, 8, 2) };
            // "TODAS" is always the first item, followed by each non-empty Cat.G(x, 0) value. The
            // index is set before the SelectedIndexChanged handler is attached further down, so
            // this line does not trigger Pintar.
            cEmp.Items.Add("TODAS"); foreach (var x in Cat.Empresas.Select(x => Cat.G(x, 0)).Where(x => x != "")) cEmp.Items.Add(x); cEmp.SelectedIndex = 0;

            var b1 = Tema.Btn(this, "Este mes", 0, 0, 90); var b2 = Tema.Btn(this, "Este año", 0, 0, 90);
            var bAct = Tema.Btn(this, "Actualizar", 0, 0, 100, Tema.Azul);
            var bGes = Tema.Btn(this, "Informe de gestión", 0, 0, 160, Tema.Verde);
            var bAus = Tema.Btn(this, "Informe de ausentismo", 0, 0, 170);
            var bAcc = Tema.Btn(this, "Informe de accidentabilidad", 0, 0, 200);
            var bVig = Tema.Btn(this, "Informe de vigilancia", 0, 0, 170);
            barra.Controls.AddRange(new Control[] {
                Lbl("Desde:"), dD, Lbl("Hasta:"), dH, b1, b2,
                Lbl("Empresa:"), cEmp, bAct, bGes, bAus, bAcc, bVig });
            // These margins replace whatever margin Tema.Btn gave the buttons, so they line up
            // with the labels in the wrapping bar.
            foreach (var btn in new[] { b1, b2, bAct, bGes, bAus, bAcc, bVig }) btn.Margin = new Padding(3, 4, 3, 4);
            FirmaElectronica.Casilla(this, barra, 0, 0, 240).Margin = new Padding(8, 9, 3, 4);
            // The getters are passed as delegates, so each read sees the company and end date
            // current at that moment, not the values at construction.
            IndicadoresMdt.Botones(this, barra, () => cEmp.Text, () => dH.Value);

            cuerpo = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(244, 247, 251), Padding = new Padding(10) };
            lbl = Ui.Estado();

            // Later-added docked controls claim their edges first, so the fill panel, added first,
            // takes only the space the bars leave.
            Controls.Add(cuerpo); Controls.Add(lbl); Controls.Add(barra);
            Controls.Add(Ui.Cabecera(this, "Indicadores del servicio médico: atenciones, ausentismo, accidentabilidad, vigilancia, pruebas, plan anual y farmacia"));

            // el texto de los títulos de grupo se ajusta al ancho del panel cuando la ventana cambia de tamaño
            cuerpo.Resize += (s, e) => { foreach (Control c in cuerpo.Controls) if (c is Label) c.Width = AnchoTitulo; };
            // Builds one click handler for each report function. The cursor is reset before
            // Ui.Abrir, so it does not stay busy while the result opens. Any exception from the
            // function is shown as a message instead of escaping the event.
            Func<Func<string>, EventHandler> InfClick = f => (s, e) =>
            {
                // The same range check as in Pintar, because reports can run without a repaint
                // first.
                if (dH.Value.Date < dD.Value.Date) { Tema.Error(this, "«Hasta» no puede ser anterior a «Desde»."); return; }
                try { Cursor = Cursors.WaitCursor; var r = f(); Cursor = Cursors.Default; Ui.Abrir(r); }
                catch (Exception x) { Cursor = Cursors.Default; Tema.Error(this, "No se pudo generar el informe: " + x.Message); }
            };
            // Setting the pickers fires no handler here, so Pintar is called explicitly after both
            // are set.
            b1.Click += (s2, e2) => { dD.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); dH.Value = DateTime.Today; Pintar(); };
            b2.Click += (s2, e2) => { dD.Value = new DateTime(DateTime.Today.Year, 1, 1); dH.Value = DateTime.Today; Pintar(); };
            bAct.Click += (s2, e2) => Pintar();
            cEmp.SelectedIndexChanged += (s2, e2) => Pintar();
            bGes.Click += InfClick(() => InformesGestion.InformeGestion(dD.Value.Date, dH.Value.Date, cEmp.Text));
            bAus.Click += InfClick(() => InformesGestion.InformeAusentismo(dD.Value.Date, dH.Value.Date, cEmp.Text));
            // This report uses only the year of «Hasta», and the vigilance report below ignores
            // both dates.
            bAcc.Click += InfClick(() => InformesGestion.InformeAccidentabilidad(dH.Value.Year, cEmp.Text));
            bVig.Click += InfClick(() => InformesGestion.InformeVigilancia(cEmp.Text));
            // The first calculation runs only once the window is visible.
            Shown += (s, e) => Pintar();
        }

        /// <summary>
        /// Adds a fixed-height, uppercase, full-width header. Its break is cleared here; Pintar
        /// sets the real breaks after all controls exist.
        /// </summary>
        void Grupo(string titulo)
        {
            var l = new Label { Text = titulo.ToUpperInvariant(), Font = Tema.Negrita, ForeColor = Tema.Azul, AutoSize = false,
                Width = AnchoTitulo, Height = 26, Margin = new Padding(4, 10, 4, 2), TextAlign = ContentAlignment.BottomLeft };
            cuerpo.Controls.Add(l); cuerpo.SetFlowBreak(l, false);
        }

        /// <summary>
        /// Each card is 196×76, with the value in the large font on top and the caption below. A
        /// null color means Tema.Azul.
        /// </summary>
        void Cifra(string valor, string etiqueta, Color? color = null)
        {
            var tarjeta = new Panel { Width = 196, Height = 76, BackColor = Color.White, Margin = new Padding(4) };
            tarjeta.Controls.Add(new Label { Text = etiqueta, Left = 8, Top = 48, Width = 184, Height = 26, ForeColor = Tema.Gris, Font = Tema.Sub });
            tarjeta.Controls.Add(new Label { Text = valor, Left = 8, Top = 6, Width = 184, Height = 40, Font = Grande, ForeColor = color ?? Tema.Azul });
            cuerpo.Controls.Add(tarjeta);
        }

        /// <summary>
        /// Every path that changes the range or company ends here. An inverted range leaves the
        /// existing cards untouched.
        /// </summary>
        void Pintar()
        {
            if (dH.Value.Date < dD.Value.Date) { Tema.Error(this, "«Hasta» no puede ser anterior a «Desde»."); return; }
            try
            {
                Cursor = Cursors.WaitCursor; cuerpo.SuspendLayout();
                // The loop runs over a ToList snapshot, because disposing a control removes it
                // from its parent's collection during the loop.
                foreach (Control c in cuerpo.Controls.Cast<Control>().ToList()) c.Dispose();
                cuerpo.Controls.Clear();
                // Runs once per repaint, before any of the queries below.
                InformesGestion.Preparar();
                var d = dD.Value.Date; var h = dH.Value.Date; var emp = cEmp.Text;
                // Near-integers print with no decimals, other values with up to two, using the
                // current culture's separators. Example: 12.003 gives "12" and 1234.5 gives
                // "1,234.5".
                Func<double, string> N = x => x.ToString(Math.Abs(x - Math.Round(x)) < 0.005 ? "#,##0" : "#,##0.##");

                // ---- Atenciones y ausentismo del período
                var ate = InformesGestion.Atenciones(d, h, emp);
                Grupo("Atenciones del período");
                Cifra(ate.Count.ToString(), "atenciones registradas");
                // Patients are counted by distinct Txt.Cedula values, not by row.
                Cifra(ate.Select(r => Txt.Cedula(r["CÉDULA"])).Distinct().Count().ToString(), "pacientes distintos");
                Cifra(ate.Count(r => Txt.Norm(r["¿REPOSO?"]) == "SI").ToString(), "consultas con reposo");
                Cifra(ate.Count(r => Txt.Norm(r["¿REUBICACIÓN / INDICACIÓN?"]) == "SI").ToString(), "indicaciones / reubicaciones");

                var aus = InformesGestion.Ausentismo(d, h, emp);
                Grupo("Ausentismo");
                Cifra(N(aus.Dias), "días perdidos (" + aus.L.Count + " reposos)");
                // A rate of 3 or more turns red; otherwise null falls back to the default blue.
                Cifra(aus.Tasa.ToString("0.00") + " %", "tasa de ausentismo", aus.Tasa >= 3 ? Tema.Rojo : (Color?)null);
                Cifra(N(aus.DiasLab), "días por causa laboral", aus.DiasLab > 0 ? Tema.Rojo : (Color?)null);
                Cifra(N(aus.DiasCom), "días por causa común");
                Cifra(N(aus.HorasCitas), "horas en citas externas");

                // ---- Accidentabilidad
                var mm = Sst.Indicadores(h.Year, emp).Last();
                var ev = InformesGestion.Eventos(d, h, emp);
                var sin = Sst.DiasSinAccidentes(emp);
                Grupo("Accidentabilidad");
                Cifra(ev.Count(e => e["Tipo de Evento"] == "Accidente de Trabajo").ToString(), "accidentes de trabajo (período)", ev.Any(e => e["Tipo de Evento"] == "Accidente de Trabajo") ? Tema.Rojo : (Color?)null);
                Cifra(ev.Count(e => e["Tipo de Evento"] == "Incidente").ToString(), "incidentes (período)");
                Cifra(mm.IF.ToString("0.00"), "índice de frecuencia " + h.Year);
                Cifra(mm.IG.ToString("0.00"), "índice de gravedad " + h.Year);
                // A negative count shows as a dash.
                Cifra(sin >= 0 ? sin.ToString() : "—", "días sin accidentes", Tema.Verde);

                // ---- Vigilancia
                var vig = InformesGestion.Vigilancia(emp);
                Grupo("Vigilancia de la salud (hoy)");
                // Coverage below 80 is red and anything else is green, so this card always has a
                // status color.
                Cifra(vig.Cobertura.ToString("0.0") + " %", "cobertura de exámenes periódicos", vig.Cobertura < 80 ? Tema.Rojo : Tema.Verde);
                Cifra(vig.Caducadas.ToString(), "exámenes caducados", vig.Caducadas > 0 ? Tema.Rojo : (Color?)null);
                Cifra(vig.Alerta.ToString(), "vencen en " + 120 + " días");
                Cifra(vig.SinRegistro.ToString(), "trabajadores sin ficha");

                // ---- Pruebas
                var dro = Pruebas.Calcular("DROGAS EN ORINA", d, h, emp);
                var alc = Pruebas.Calcular("ALCOHOL EN AIRE ESPIRADO", d, h, emp);
                Grupo("Pruebas de drogas y alcohol");
                // Each card adds the urine and breath test counts together.
                Cifra((dro.Realizadas + alc.Realizadas).ToString(), "pruebas realizadas");
                Cifra((dro.Positivas + alc.Positivas).ToString(), "positivas", dro.Positivas + alc.Positivas > 0 ? Tema.Rojo : (Color?)null);
                Cifra((dro.Denegadas + alc.Denegadas).ToString(), "se negaron");
                Cifra((dro.PendientesReinsercion + alc.PendientesReinsercion).ToString(), "derivados sin reinsertar");

                // ---- Plan anual
                var ipat = Pat.Indicadores(h.Year, emp).LastOrDefault();
                Grupo("Plan anual " + h.Year);
                Cifra(ipat != null ? ipat.Total.ToString() : "0", "actividades planificadas");
                Cifra(ipat != null ? ipat.Completadas.ToString() : "0", "completadas");
                Cifra(ipat != null ? Pat.Pct(ipat.CompletadasAlDia, ipat.AlDia) : "—", "cumplimiento a la fecha");
                Cifra(ipat != null ? ipat.Retraso.ToString() : "0", "con retraso", ipat != null && ipat.Retraso > 0 ? Tema.Rojo : (Color?)null);

                // ---- Farmacia
                var con = InformesGestion.Consumos(d, h, emp);
                Grupo("Farmacia");
                // The cost is the sum of Farmacia.CostoMov over every consumption movement, with
                // two decimals.
                Cifra("$ " + con.Sum(m => Farmacia.CostoMov(m)).ToString("#,##0.00"), "consumo a costo del período");
                Cifra(con.Count.ToString(), "movimientos de consumo");

                // El texto de los títulos de grupo ya está pintado en la misma pasada, sin salto de
                // línea antes: se ajusta al ancho aquí y se fuerza el salto antes de cada grupo.
                foreach (Control c in cuerpo.Controls) if (c is Label) c.Width = AnchoTitulo;
                // All breaks are cleared first, so that breaks from the resize handler or an
                // earlier pass cannot remain.
                foreach (Control c in cuerpo.Controls) if (c is Label) cuerpo.SetFlowBreak(c, false);
                Control prev = null;
                // A break goes on the control just before each header except the first. Example:
                // for [H1, c, c, H2, c], only the second c breaks, so H2 starts a new row.
                foreach (Control c in cuerpo.Controls) { if (c is Label && prev != null) cuerpo.SetFlowBreak(prev, true); prev = c; }
                lbl.ForeColor = Tema.Gris;
                // The status text is written only after every section was computed without an
                // exception.
                lbl.Text = "Período " + Seg.F(d) + " al " + Seg.F(h) + " · " + (emp == "TODAS" ? "todas las empresas" : emp) + " · los informes en PDF se guardan en CALNEVEX\\Documentos\\Informes";
            }
            catch (Exception ex) { lbl.ForeColor = Tema.Rojo; lbl.Text = "No se pudieron calcular los indicadores: " + ex.Message; }
            finally { cuerpo.ResumeLayout(); Cursor = Cursors.Default; }
        }
    }
}
