/*
 * Shows one occupational health record in a tabbed form, lets the user edit it, and saves it. Each
 * builder helper creates a control and registers it in `campos` under the record's field key.
 * `Cargar` then copies every registered field, plus the fixed-size grids, from `f` into the form.
 * `Leer` copies them back into `f.V`, uppercasing text through `M`. `Guardar` runs `Leer`,
 * validates, asks before overwriting an existing record, calls `f.Guardar` and offers to open the
 * resulting PDFs. All tabs must be built before `Cargar` runs. Radio buttons are made exclusive
 * through the `grupos` lists, not by their containers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calnevex
{
    public class FormFicha : Form
    {
        /// <summary>
        /// The record being edited. Some handlers write into it before saving (the institution
        /// combo, the risk matrix load, and `Leer` inside `Guardar`), so those values are already
        /// in `f` even if the form is then cancelled.
        /// </summary>
        private readonly Ficha f;
        /// <summary>
        /// Maps each record field key to its control, ignoring case. Registering the same key twice
        /// replaces the earlier control. `Cargar` and `Leer` iterate this map, so any control
        /// registered here is loaded and saved with no further code.
        /// </summary>
        private readonly Dictionary<string, Control> campos = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each array lists radio button keys that exclude each other. The click handler in `R`
        /// uses the first array that contains the clicked key.
        /// </summary>
        private readonly List<string[]> grupos = new List<string[]>();
        private TabControl tabs; // secciones por pestaña: el examen cabe sin scroll
        /// <summary>
        /// The four grids hold row-numbered fields that are not in `campos`. `Cargar`, `Leer` and
        /// the risk helpers map them to record keys by row index.
        /// </summary>
        private DataGridView gRiesgo, gHist, gExa, gDx;
        private TextBox txtBuscarCie;
        private ListBox lstCie;
        /// <summary>
        /// Not registered in `campos`, so `Cargar` never loads it and it opens unchecked. Only
        /// `Guardar` reads it, into `f.ProximaValoracion`.
        /// </summary>
        private DateTimePicker dProxVal; // sección N: fecha del control de aptitud

        // Campos que NO se escriben en mayúsculas: se transcriben igual que el médico
        // escribió, para no cambiar la conclusión ni las indicaciones.
        // (sí se pasan a mayúsculas: nombres, apellidos, empleos, diagnósticos.)
        private static readonly HashSet<string> SinMayus = new HashSet<string>
        {
            "recom_descripcion", "recom_tratamiento",
            "datos_institucion", "datos_establecimiento", "datos_ruc", "datos_ciiu"
        };

        /// <summary>
        /// Normalizes a value before it is stored. For example, `M("datos_primer_nombre", "josé")`
        /// gives "JOSÉ" under the es-EC culture. Keys in `SinMayus` return `v` untouched, even
        /// null. Only the uppercase branch turns null into "". `Leer` passes "" for grid cells, and
        /// "" is not in the set, so grid text is uppercased.
        /// </summary>
        private static string M(string campo, string v)
        {
            return SinMayus.Contains(campo) ? v : (v ?? "").ToUpper(new CultureInfo("es-EC"));
        }

        // TextBox que se escribe en mayúsculas salvo lo excluido arriba.
        private TextBox T(Control p, string campo, int x, int y, int w, bool multi = false, int h = 24)
        {
            var t = Tema.Txt(p, x, y, w, multi, h);
            // Uppercase typing is only visual help. `M` still uppercases these keys when `Leer`
            // stores them.
            if (!SinMayus.Contains(campo)) t.CharacterCasing = CharacterCasing.Upper;
            campos[campo] = t;
            return t;
        }

        /// <summary>
        /// Builds the header, footer and tabs, then loads the record. Tab order is fixed: 0 A-B, 1
        /// C, 2 D-F, 3 G, 4 H, 5 I-L, 6 M-P, 7 Resumen. `copiar` and `Guardar` select tabs by these
        /// indexes, so adding or reordering tabs means updating them.
        /// </summary>
        public FormFicha(Ficha ficha)
        {
            f = ficha;
            // The title uses `f.Tipo` as it was at opening. `Leer` can change `Tipo` later, but
            // the title is not refreshed.
            Tema.Form(this, "Ficha ocupacional - " + f.Tipo + " - " + f.Nombre(), 1060, 760);
            var enc = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.White };
            enc.Controls.Add(new Label { Text = f.Nombre() + "   ·   CI " + f.S("datos_cedula") + "   ·   EVALUACIÓN DE " + f.Tipo,
                                         Left = 16, Top = 6, Width = 1020, Height = 24, Font = new Font("Segoe UI Semibold", 12), ForeColor = Tema.Azul });
            // Turns the origin text red when it contains "ATENCIÓN:", and grey otherwise.
            enc.Controls.Add(new Label { Text = f.Origen, Left = 18, Top = 30, Width = 1020, Height = 36,
                                         ForeColor = f.Origen.Contains("ATENCIÓN:") ? Tema.Rojo : Tema.Gris });
            var pie = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Tema.Fondo };
            var btnGuardar = Tema.Btn(pie, "Guardar y generar ficha y certificado", 740, 8, 300, Tema.Verde, 34);
            FirmaElectronica.Casilla(this, pie, 370, 14, 240);
            var btnSalir = Tema.Btn(pie, "Cancelar", 620, 8, 110, null, 34);
            btnGuardar.Click += (s, e) => Guardar();
            btnSalir.Click += (s, e) => Close();
            tabs = new TabControl { Dock = DockStyle.Fill, Font = Tema.Normal,
                                    Padding = new Point(14, 5) };
            // The fill-docked `TabControl` is added first so it gets only the space left between
            // the header and footer docked at the edges.
            Controls.Add(tabs);
            Controls.Add(pie);                            // primero en z-order: la barra queda fija
            Controls.Add(enc);
            TabDatos();
            TabAntecedentes();
            TabExamen();
            TabRiesgos();
            TabHistoria();
            TabDiagnostico();
            TabAptitud();        // sección N, ANTES que el Resumen
            TabResumen();        // Resumen al FINAL: se actualiza con lo real de la ficha
            // Must run last, because it walks every control and grid row created by the tab
            // builders above.
            Cargar();
        }

        // Resumen de la última FEMO y botones para copiarlo a D y B.
        private TextBox txtResumen;
        /// <summary>
        /// Cached summary. Null means it has not been computed yet or the last attempt failed, and
        /// both `copiar` and the tab-entry handler recompute in that case.
        /// </summary>
        private ResumenTrabajador resumen;
        private void TabResumen()
        {
            var p = Tab("Resumen desde la última FEMO");
            var btnD = Tema.Btn(p, "Copiar a enfermedad actual (D)", 10, 8, 250, Tema.Azul, 30);
            var btnB = Tema.Btn(p, "Copiar a observación del motivo (B)", 268, 8, 270, null, 30);
            var btnRecalcular = Tema.Btn(p, "Actualizar", 546, 8, 110, null, 30);
            var lblAyuda = L(p, "Se copia un resumen en texto para que lo edite.", 666, 14, 350);
            lblAyuda.ForeColor = Tema.Gris;
            txtResumen = new TextBox { Left = 10, Top = 46, Width = 1010, Height = 560, Multiline = true,
                                       ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
                                       Font = new Font("Segoe UI", 9.5F) };
            p.Controls.Add(txtResumen);
            // Reads the attention date picker from `campos`. That works only because `TabDatos`
            // registered it before this tab was built.
            Action calcular = () =>
            {
                try
                {
                    Cursor = Cursors.WaitCursor;
                    var dp = (DateTimePicker)campos["motivo_fecha_atencion"];
                    resumen = ResumenTrabajador.Calcular(f.S("datos_cedula"), dp.Value.Date, false);
                    txtResumen.Text = resumen.Texto();
                }
                catch (Exception ex) { resumen = null; txtResumen.Text = "No se pudo calcular el resumen: " + ex.Message; }
                finally { Cursor = Cursors.Default; }
            };
            // Computes the summary on demand. The second null check stops the copy when computing
            // failed, leaving the error visible on this tab.
            Action<string> copiar = campo =>
            {
                if (resumen == null) calcular();
                if (resumen == null) return;
                var tb = (TextBox)campos[campo];
                // Appends and never replaces. For example, "dolor lumbar  " becomes "dolor
                // lumbar", then a line break, then the short summary. An empty or blank box
                // receives just the short summary.
                tb.Text = (tb.Text.Trim() != "" ? tb.Text.TrimEnd() + "\r\n" : "") + resumen.TextoCorto();
                tb.ScrollBars = ScrollBars.Vertical;            // muestra la barra: el texto excede el área
                // D lives on the D-F tab (index 2), and B on the A-B tab (index 0).
                tabs.SelectedTab = campo == "enf_actual_descripcion" ? tabs.TabPages[2] : tabs.TabPages[0];
                tb.Focus(); tb.SelectionStart = tb.Text.Length;
            };
            // calcula al entrar a la pestaña
            tabs.SelectedIndexChanged += (s, e) => { if (tabs.SelectedTab == p && resumen == null) calcular(); };
            btnRecalcular.Click += (s, e) => calcular();
            btnD.Click += (s, e) => copiar("enf_actual_descripcion");
            btnB.Click += (s, e) => copiar("motivo_observacion");
        }

        // Pestañas (las secciones no caben juntas sin scroll).
        private TabPage Tab(string t)
        {
            // `AutoScroll` lets a tab scroll if its content is taller than the window.
            var pg = new TabPage(t) { BackColor = Color.White, AutoScroll = true };
            tabs.TabPages.Add(pg);
            return pg;
        }
        private Label L(Control p, string t, int x, int y, int w = 150, bool b = false)
        {
            return Tema.Lbl(p, t, x, y, w, b);
        }
        private RadioButton R(Control p, string campo, string texto, int x, int y, int w = 130)
        {
            // `AutoCheck` is off, so only the click handler below sets `Checked`. That is what
            // allows a second click to clear a radio, which a standard radio does not do. It also
            // means radios sharing a `GroupBox` do not exclude each other unless listed in
            // `grupos`.
            var rb = new RadioButton { Text = texto, Left = x, Top = y, Width = w, Height = 22, AutoCheck = false };
            p.Controls.Add(rb);
            campos[campo] = rb;
            // Desmarcable por segundo clic y compañeros del grupo (p. ej. hombre/mujer)
            rb.Click += (s, e) =>
            {
                // A radio that is in no group toggles alone.
                var gr = grupos.FirstOrDefault(gp => gp.Contains(campo));
                // Mono invierte Checked antes de Click aunque AutoCheck esté apagado.
                var estabaMarcado = Type.GetType("Mono.Runtime") != null ? !rb.Checked : rb.Checked;
                // Clears the whole group, including this radio, and then sets this one to the
                // opposite of its prior state. For example, with Hombre checked, clicking Mujer
                // leaves only Mujer checked. Clicking Mujer again leaves neither checked.
                if (gr != null) foreach (var c in gr) ((RadioButton)campos[c]).Checked = false;
                rb.Checked = !estabaMarcado;
            };
            return rb;
        }
        private CheckBox K(Control p, string campo, string texto, int x, int y, int w = 150)
        {
            var k = new CheckBox { Text = texto, Left = x, Top = y, Width = w, Height = 22 };
            p.Controls.Add(k);
            campos[campo] = k;
            return k;
        }
        /// <summary>
        /// Call this only with keys already registered by `R`. The click handler casts each listed
        /// control to `RadioButton`, so a missing or non-radio key fails at click time.
        /// </summary>
        private void Grupo(params string[] cs)
        {
            grupos.Add(cs);
        }
        private ComboBox Cb(Control p, string campo, int x, int y, int w, IEnumerable<string> items)
        {
            var cb = Tema.Combo(p, x, y, w, items.Cast<object>(), false);
            campos[campo] = cb;
            return cb;
        }
        private DateTimePicker D(Control p, string campo, int x, int y, bool opcional = true)
        {
            // For optional dates, the picker's checkbox means "has a value". `Leer` stores null
            // when it is unchecked. A non-optional picker always yields a date.
            var dp = new DateTimePicker { Left = x, Top = y, Width = 130, Format = DateTimePickerFormat.Short,
                                          ShowCheckBox = opcional };
            p.Controls.Add(dp);
            campos[campo] = dp;
            return dp;
        }
        private GroupBox Gb(Control p, string t, int x, int y, int w, int h)
        {
            // The group box font is bold, and its children inherit it unless `Fn` resets them
            // after the box is filled.
            var g = new GroupBox { Text = t, Left = x, Top = y, Width = w, Height = h, Font = Tema.Negrita };
            p.Controls.Add(g);
            return g;
        }
        // Los TEXTOS de la sección no llevan negrita; los encabezados de celda (Label en negrita) sí.
        private static void Fn(Control g)
        {
            // Acts only on direct children, so call it after all controls of the box are added.
            // Bold labels made with `b = true` keep the bold font, and everything else gets the
            // normal font.
            foreach (Control c in g.Controls)
                c.Font = (c is Label && c.Font.Bold) ? Tema.Negrita : Tema.Normal;
        }

        // ================= SECCIÓN A-B =================
        private void TabDatos()
        {
            var tab = Tab("A-B  Datos y motivo");
            // ----- A: establecimiento y usuario -----
            var ga = Gb(tab, "A. Datos del establecimiento y del usuario", 10, 8, 1010, 250);
            L(ga, "Institución:", 12, 26, 90);
            // The institution list comes from the first column of `Cat.Empresas`. RUC, CIIU and
            // establishment are read-only and filled from the chosen company.
            var inst = Cb(ga, "datos_institucion", 100, 24, 330, Cat.Empresas.Select(e => Cat.G(e, 0)));
            L(ga, "RUC:", 446, 26, 40);
            T(ga, "datos_ruc", 486, 24, 130).ReadOnly = true;
            L(ga, "CIIU:", 630, 26, 40);
            T(ga, "datos_ciiu", 670, 24, 110).ReadOnly = true;
            L(ga, "Establecimiento:", 12, 60, 100);
            T(ga, "datos_establecimiento", 112, 58, 318).ReadOnly = true;
            L(ga, "N° historia (cédula):", 446, 60, 130);
            T(ga, "datos_cedula", 580, 58, 120).ReadOnly = true;
            L(ga, "N° archivo:", 716, 60, 70);
            T(ga, "datos_numero_archivo", 790, 58, 100);
            L(ga, "Primer apellido:", 12, 96, 100);
            T(ga, "datos_primer_apellido", 112, 94, 140);
            L(ga, "Segundo apellido:", 262, 96, 110);
            T(ga, "datos_segundo_apellido", 372, 94, 140);
            L(ga, "Primer nombre:", 522, 96, 95);
            T(ga, "datos_primer_nombre", 616, 94, 130);
            L(ga, "Segundo nombre:", 756, 96, 104);
            T(ga, "datos_segundo_nombre", 860, 94, 130);
            L(ga, "Atención prioritaria:", 12, 132, 130);
            K(ga, "datos_ap_embarazada", "Embarazada", 142, 132, 100);
            K(ga, "datos_ap_discapacidad", "Discapacidad", 246, 132, 105);
            K(ga, "datos_ap_catastrofica", "Enf. catastrófica", 354, 132, 125);
            K(ga, "datos_ap_lactancia", "Lactancia", 482, 132, 90);
            K(ga, "datos_ap_adulto_mayor", "Adulto mayor", 574, 132, 110);
            L(ga, "Sexo:", 12, 166, 40);
            R(ga, "datos_sexo_hombre", "Hombre", 56, 166, 80);
            R(ga, "datos_sexo_mujer", "Mujer", 138, 166, 80);
            Grupo("datos_sexo_hombre", "datos_sexo_mujer");
            L(ga, "Nacimiento (año/mes/día):", 230, 166, 160);
            // Birth date is split into three boxes. The handler added below recomputes age
            // whenever any of them changes.
            T(ga, "datos_fecha_nacimiento_año", 392, 164, 56);
            T(ga, "datos_fecha_nacimiento_mes", 452, 164, 40);
            T(ga, "datos_fecha_nacimiento_dia", 496, 164, 40);
            L(ga, "Edad:", 550, 166, 40);
            T(ga, "datos_edad", 592, 164, 50);
            L(ga, "Grupo sanguíneo:", 660, 166, 110);
            Cb(ga, "datos_grupo_sanguineo", 772, 164, 150, new[] { "O RH POSITIVO", "O RH NEGATIVO", "A RH POSITIVO",
                "A RH NEGATIVO", "B RH POSITIVO", "B RH NEGATIVO", "AB RH POSITIVO", "AB RH NEGATIVO" });
            L(ga, "Lateralidad:", 12, 204, 80);
            Cb(ga, "datos_lateralidad", 100, 202, 150, new[] { "DIESTRO", "ZURDO", "AMBIDIESTRO" });
            Fn(ga);
            // Writes the institution straight into `f` and lets `Ficha.Empresa` fill the company
            // fields there, then copies them into the read-only boxes. It also fires when `Cargar`
            // assigns the combo text.
            inst.TextChanged += (s, e) =>
            {
                f.V["datos_institucion"] = inst.Text; Ficha.Empresa(f);
                ((TextBox)campos["datos_ruc"]).Text = f.S("datos_ruc");
                ((TextBox)campos["datos_ciiu"]).Text = f.S("datos_ciiu");
                ((TextBox)campos["datos_establecimiento"]).Text = f.S("datos_establecimiento");
            };
            foreach (var c in new[] { "datos_fecha_nacimiento_año", "datos_fecha_nacimiento_mes", "datos_fecha_nacimiento_dia" })
                campos[c].TextChanged += (s, e) => Edad();
            // ----- B: motivo de consulta -----
            var gb = Gb(tab, "B. Motivo de consulta", 10, 268, 1010, 200);
            L(gb, "Puesto de trabajo (CIUO):", 12, 28, 160);
            T(gb, "motivo_puesto_trabajo", 172, 26, 440);
            L(gb, "Fecha de atención:", 630, 28, 120);
            // The attention date has no checkbox because age and the summary both compute from it.
            D(gb, "motivo_fecha_atencion", 752, 26, false);
            L(gb, "Fecha de ingreso:", 12, 64, 120);
            D(gb, "motivo_fecha_ingreso", 132, 62);
            L(gb, "Fecha de reintegro:", 290, 64, 130);
            D(gb, "motivo_fecha_reintegro", 420, 62);
            L(gb, "Último día laboral/salida:", 580, 64, 160);
            D(gb, "motivo_fecha_salida", 742, 62);
            L(gb, "Evaluación:", 12, 100, 80, true);
            R(gb, "motivo_tipo_evaluacion_ingreso", "Ingreso", 100, 100, 90);
            R(gb, "motivo_tipo_evaluacion_periodico", "Periódico", 192, 100, 100);
            R(gb, "motivo_tipo_evaluacion_reintegro", "Reintegro", 294, 100, 100);
            R(gb, "motivo_tipo_evaluacion_retiro", "Retiro", 396, 100, 90);
            // Exactly one type is expected. `Guardar` rejects a save with none, and `Leer` derives
            // `f.Tipo` from the checked one.
            Grupo("motivo_tipo_evaluacion_ingreso", "motivo_tipo_evaluacion_periodico",
                  "motivo_tipo_evaluacion_reintegro", "motivo_tipo_evaluacion_retiro");
            L(gb, "Observación:", 12, 136, 90);
            T(gb, "motivo_observacion", 100, 134, 890, true, 50);
            Fn(gb);
        }
        /// <summary>
        /// Runs only when all three parts parse as integers, otherwise the age box keeps its value.
        /// An impossible date such as month 13 or day 31 in April makes the `DateTime` constructor
        /// throw, and the empty catch leaves the age unchanged. Only birth date edits call this, so
        /// changing the attention date does not recompute the age.
        /// </summary>
        private void Edad()
        {
            if (int.TryParse(((TextBox)campos["datos_fecha_nacimiento_año"]).Text, out int a)
                && int.TryParse(((TextBox)campos["datos_fecha_nacimiento_mes"]).Text, out int m)
                && int.TryParse(((TextBox)campos["datos_fecha_nacimiento_dia"]).Text, out int d))
            {
                try
                {
                    var fn = new DateTime(a, m, d);
                    ((TextBox)campos["datos_edad"]).Text = Srv.Edad(fn, ((DateTimePicker)campos["motivo_fecha_atencion"]).Value).ToString();
                }
                catch { }
            }
        }

        // ================= SECCIÓN C =================
        private void TabAntecedentes()
        {
            var tab = Tab("C  Antecedentes");
            var gc = Gb(tab, "Antecedentes clínicos y quirúrgicos", 10, 8, 1010, 210);
            L(gc, "Clínicos:", 12, 26, 90);
            T(gc, "ant_clinicos_desc", 100, 24, 890);
            L(gc, "Quirúrgicos:", 12, 58, 90);
            T(gc, "ant_quirurgicos_desc", 100, 56, 890);
            L(gc, "Alérgicos:", 12, 90, 90);
            T(gc, "ant_alergicos_desc", 100, 88, 890);
            L(gc, "Familiares:", 12, 122, 90);
            T(gc, "ant_familiares_desc", 100, 120, 890);
            L(gc, "Autoriza transfusiones:", 12, 160, 150);
            R(gc, "ant_autoriza_transfusion_si", "Sí", 164, 160, 50);
            R(gc, "ant_autoriza_transfusion_no", "No", 216, 160, 50);
            Grupo("ant_autoriza_transfusion_si", "ant_autoriza_transfusion_no");
            L(gc, "Tratamiento hormonal:", 300, 160, 140);
            R(gc, "ant_tratamiento_hormonal_si", "Sí", 442, 160, 50);
            R(gc, "ant_tratamiento_hormonal_no", "No", 494, 160, 50);
            Grupo("ant_tratamiento_hormonal_si", "ant_tratamiento_hormonal_no");
            L(gc, "¿Cuál?", 560, 160, 50);
            T(gc, "ant_tratamiento_hormonal_cual", 612, 158, 378);
            Fn(gc);
            var gg = Gb(tab, "Gineco-obstétricos / reproductivos masculinos", 10, 226, 1010, 210);
            L(gg, "FUM:", 12, 26, 40);
            T(gg, "ant_gineco_fum", 54, 24, 100);
            L(gg, "Gestas:", 168, 26, 50);
            T(gg, "ant_gineco_gestas", 218, 24, 40);
            L(gg, "Partos:", 270, 26, 50);
            T(gg, "ant_gineco_partos", 320, 24, 40);
            L(gg, "Cesáreas:", 372, 26, 60);
            T(gg, "ant_gineco_cesareas", 432, 24, 40);
            L(gg, "Abortos:", 484, 26, 56);
            T(gg, "ant_gineco_abortos", 540, 24, 40);
            L(gg, "Planificación:", 600, 26, 86);
            R(gg, "ant_gineco_mpf_si", "Sí", 688, 26, 44);
            R(gg, "ant_gineco_mpf_no", "No", 734, 26, 46);
            R(gg, "ant_gineco_mpf_no_responde", "No responde", 780, 26, 118);
            Grupo("ant_gineco_mpf_si", "ant_gineco_mpf_no", "ant_gineco_mpf_no_responde");
            L(gg, "¿Cuál?", 900, 26, 46);
            T(gg, "ant_gineco_mpf_cual", 946, 24, 52);
            // Two gynecological exam rows at y 58 and 90, with keys ending in _row1 and _row2.
            for (int i = 1; i <= 2; i++)
            {
                int yy = 58 + (i - 1) * 32;
                L(gg, "Examen gineco " + i + ":", 12, yy + 2, 110);
                T(gg, "ant_gineco_exm_cual_row" + i, 122, yy, 220);
                L(gg, "Tiempo (años):", 352, yy + 2, 92);
                T(gg, "ant_gineco_exm_tiempo_row" + i, 444, yy, 50);
                L(gg, "Resultado:", 506, yy + 2, 70);
                T(gg, "ant_gineco_exm_resultado_row" + i, 578, yy, 416);
            }
            // Two male rows at y 126 and 158. Each row has its own three-option family planning
            // group.
            for (int i = 1; i <= 2; i++)
            {
                int yy = 126 + (i - 1) * 32;
                L(gg, "Examen masc. " + i + ":", 12, yy + 2, 110);
                T(gg, "ant_repro_exm_cual_row" + i, 122, yy, 160);
                L(gg, "Tiempo:", 290, yy + 2, 50);
                T(gg, "ant_repro_exm_tiempo_row" + i, 340, yy, 40);
                L(gg, "Resultado:", 388, yy + 2, 66);
                T(gg, "ant_repro_exm_resultado_row" + i, 454, yy, 180);
                L(gg, "Planif.:", 644, yy + 2, 50);
                R(gg, "ant_repro_masc_mpf_si_row" + i, "Sí", 694, yy + 2, 42);
                R(gg, "ant_repro_masc_mpf_no_row" + i, "No", 736, yy + 2, 44);
                R(gg, "ant_repro_masc_mpf_no_responde_row" + i, "No resp.", 780, yy + 2, 92);
                Grupo("ant_repro_masc_mpf_si_row" + i, "ant_repro_masc_mpf_no_row" + i, "ant_repro_masc_mpf_no_responde_row" + i);
                T(gg, "ant_repro_masc_mpf_cual_row" + i, 876, yy, 118);
            }
            Fn(gg);
            var gh = Gb(tab, "Consumo de sustancias, actividad física y medicación habitual", 10, 444, 1010, 190);
            // These names become part of the keys, for example `consumo_tabaco_tiempo` and
            // `consumo_alcohol_no_consume`.
            var sust = new[] { "tabaco", "alcohol", "otras" };
            L(gh, "Sustancia", 12, 24, 90, true);
            L(gh, "T. consumo (meses)", 110, 24, 130, true);
            L(gh, "Ex consumidor", 246, 24, 100, true);
            L(gh, "T. abstinencia (meses)", 350, 24, 150, true);
            L(gh, "No consume", 504, 24, 90, true);
            for (int i = 0; i < 3; i++)
            {
                int yy = 48 + i * 28; string s = sust[i];
                // Capitalizes the name for the label ("Tabaco", "Alcohol"), except the third row,
                // which reads "Otras:".
                L(gh, i == 2 ? "Otras:" : char.ToUpper(s[0]) + s.Substring(1), 12, yy + 2, 90);
                T(gh, "consumo_" + s + "_tiempo", 110, yy, 120);
                K(gh, "consumo_" + s + "_exconsumidor", "", 280, yy + 2, 30);
                T(gh, "consumo_" + s + "_abstinencia", 350, yy, 120);
                K(gh, "consumo_" + s + "_no_consume", "", 530, yy + 2, 30);
            }
            L(gh, "¿Cuál (otras)?", 12, 136, 90);
            T(gh, "consumo_otras_cual", 110, 134, 220);
            L(gh, "Observación:", 340, 136, 86);
            T(gh, "consumo_estilo_observación", 428, 134, 160);
            L(gh, "Actividad física", 610, 24, 140, true);
            L(gh, "Tiempo", 790, 24, 80, true);
            // Three activity rows at y 48, 76 and 104, aligned with the substance rows on the
            // left.
            for (int i = 1; i <= 3; i++)
            {
                T(gh, "act_fis_tipo_" + i, 610, 20 + i * 28, 170);
                T(gh, "act_fis_tiempo_" + i, 790, 20 + i * 28, 200);
            }
            L(gh, "Medicación / cantidad:", 610, 136, 140, true);
            // The three medications sit side by side, each name box followed by its dose box, 132
            // px apart (x 610, 742, 874).
            for (int i = 1; i <= 3; i++)
            {
                T(gh, "med_nombre_" + i, 610 + (i - 1) * 132, 158, 86);
                T(gh, "med_dosis_" + i, 698 + (i - 1) * 132, 158, 40);
            }
            Fn(gh);
        }

        // ================= SECCIÓN D-F =================
        private void TabExamen()
        {
            var tab = Tab("D-F  Signos y examen físico");
            L(tab, "D. Enfermedad o problema actual:", 12, 10, 260, true);
            // This is the field the summary tab's "(D)" button appends to.
            T(tab, "enf_actual_descripcion", 12, 34, 1000, true, 44);
            var ge = Gb(tab, "E. Constantes vitales y antropometría", 10, 86, 1010, 76);
            var svs = new[] { new[] { "sv_temperatura", "T° (°C)" }, new[] { "sv_presion_arterial", "TA (mmHg)" },
                new[] { "sv_frecuencia_cardiaca", "FC" }, new[] { "sv_frecuencia_respiratoria", "FR" },
                new[] { "sv_saturacion_o2", "Sat O2 %" }, new[] { "sv_peso_kg", "Peso (kg)" },
                new[] { "sv_talla_cm", "Talla (cm)" }, new[] { "sv_imc", "IMC" }, new[] { "sv_perimetro_abdominal", "Per. abdominal" } };
            // Nine label and box pairs 110 px apart, from x 12 to 892.
            for (int i = 0; i < svs.Length; i++)
            {
                L(ge, svs[i][1], 12 + i * 110, 24, 104);
                T(ge, svs[i][0], 12 + i * 110, 44, 96);
            }
            Fn(ge);
            var gf = Gb(tab, "F. Examen físico regional (marque si hay evidencia de patología)", 10, 170, 1010, 360);
            // This local shadows the `grupos` field of radio groups. Each item is [key, region,
            // label], and items are grouped by region for the layout.
            var grupos = FichaCampos.ExamenFisico.GroupBy(x => x[1]).ToList();
            int col = 0, fila = 0;
            foreach (var gr in grupos)
            {
                int n = gr.Count() + 1;                 // una fila por ítem, más la cabecera
                // Rows are 25 px apart. For example, with 10 rows used, a region with 4 items
                // needs 5 rows, and 15 > 13 starts a new column 200 px to the right.
                if (fila + n > 13) { col++; fila = 0; } // 13 filas caben en el panel
                int x = 12 + col * 200, y0 = 24 + fila * 25;
                L(gf, gr.Key, x, y0, 190, true);
                int k = 1;
                // Items go one row each below the region header, indented 10 px.
                foreach (var it in gr) K(gf, it[0], it[2], x + 10, y0 + k++ * 25, 180);
                fila += n;
            }
            Fn(gf);
            L(tab, "Descripción (numeral y hallazgo):", 12, 538, 240, true);
            T(tab, "exf_descripcion", 250, 536, 762, true, 40);
            L(tab, "Observación:", 12, 584, 100, true);
            T(tab, "exf_observacion_general", 250, 582, 762);
        }

        // ================= Sección G =================
        private void TabRiesgos()
        {
            var tab = Tab("G  Riesgos del puesto");
            L(tab, "Puesto de trabajo:", 12, 12, 120, true);
            var tp = T(tab, "riesgo_puesto_trabajo", 134, 10, 470);
            var btnCargar = Tema.Btn(tab, "Cargar riesgos de la matriz del puesto", 616, 8, 300, null, 28);
            // Four boxes per line. For example, activity 6 gets x = 12 + 1·250 = 262 for its label
            // and y = 46 + 1·30 = 76.
            for (int i = 1; i <= 7; i++)
            {
                L(tab, "Actividad " + i + ":", 12 + ((i - 1) % 4) * 250, 46 + ((i - 1) / 4) * 30, 76);
                T(tab, "riesgo_actividad_" + i, 88 + ((i - 1) % 4) * 250, 44 + ((i - 1) / 4) * 30, 160);
            }
            // Column layout: 0 category, 1 risk, 2 to 8 activities 1 to 7 (cell 1 + i), 9
            // preventive measure. `PintarRiesgos` and `LeerRiesgos` depend on these positions.
            gRiesgo = new DataGridView { Left = 10, Top = 110, Width = 1010, Height = 520, AllowUserToAddRows = false,
                                         RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                                         BackgroundColor = Color.White };
            gRiesgo.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Categoría", Width = 105, ReadOnly = true });
            gRiesgo.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Riesgo", Width = 300, ReadOnly = true });
            for (int i = 1; i <= 7; i++) gRiesgo.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Act " + i, Width = 48 });
            gRiesgo.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Medida preventiva", Width = 250 });
            // Each risk is [id, category, name]. The id is kept in the row's `Tag` and prefixes
            // the stored keys, for example id + "_act3".
            foreach (var r in FichaCampos.Riesgos)
            {
                int i = gRiesgo.Rows.Add();
                gRiesgo.Rows[i].Cells[0].Value = r[1];
                gRiesgo.Rows[i].Cells[1].Value = r[2];
                gRiesgo.Rows[i].Tag = r[0];
            }
            tab.Controls.Add(gRiesgo);
            btnCargar.Click += (s, e) =>
            {
                // Saves the current marks into `f` first, so `CargarRiesgosPuesto` works on the
                // user's edits. With zero matches, the grid and activity boxes are left as they
                // were.
                LeerRiesgos();
                int n = Ficha.CargarRiesgosPuesto(f, tp.Text, false);
                if (n == 0) { Tema.Info(this, "El puesto '" + tp.Text + "' no tiene riesgos registrados en la matriz."); return; }
                for (int i = 1; i <= 7; i++)
                    ((TextBox)campos["riesgo_actividad_" + i]).Text = f.S("riesgo_actividad_" + i);
                PintarRiesgos();
                Tema.Info(this, "Se marcaron " + n + " riesgos desde la matriz.");
            };
        }
        /// <summary>
        /// Redraws the grid from `f`. A risk with no entry in `f.Medidas` shows an empty measure.
        /// </summary>
        private void PintarRiesgos()
        {
            foreach (DataGridViewRow r in gRiesgo.Rows)
            {
                string id = (string)r.Tag;
                for (int i = 1; i <= 7; i++) r.Cells[1 + i].Value = f.X(id + "_act" + i);
                r.Cells[9].Value = f.Medidas.TryGetValue(id, out string m) ? m : "";
            }
        }
        private void LeerRiesgos()
        {
            // Commits a checkbox or text cell still in edit mode. Without it, the last clicked
            // cell would be read with its old value.
            gRiesgo.EndEdit();
            foreach (DataGridViewRow r in gRiesgo.Rows)
            {
                string id = (string)r.Tag;
                for (int i = 1; i <= 7; i++)
                    f.V[id + "_act" + i] = Convert.ToBoolean(r.Cells[1 + i].Value ?? false) ? "X" : "";
                string med = Convert.ToString(r.Cells[9].Value);
                // An empty measure removes the risk's entry instead of storing "".
                if (med != "") f.Medidas[id] = med; else f.Medidas.Remove(id);
            }
        }

        // ================= Sección H =================
        // Las 13 columnas del historial con su ancho.
        private static readonly string[][] ColsHist = {
            new[] { "centro_trabajo", "Centro de trabajo", "t", "150" },
            new[] { "actividades", "Actividades", "t", "160" },
            new[] { "trabajo_anterior", "Anterior", "x", "56" },
            new[] { "trabajo_actual", "Actual", "x", "50" },
            new[] { "tiempo_trabajo", "Tiempo", "t", "60" },
            new[] { "incidente", "Incidente", "x", "60" },
            new[] { "accidente", "Accidente", "x", "64" },
            new[] { "enf_profesional", "Enf. prof.", "x", "64" },
            new[] { "calif_iess_si", "IESS sí", "x", "52" },
            new[] { "calif_iess_no", "IESS no", "x", "54" },
            new[] { "fecha_calif", "Fecha calif.", "t", "80" },
            new[] { "especificar_calif", "Especificar", "t", "100" },
            new[] { "observaciones", "Observaciones", "t", "130" }
        };

        /// <summary>
        /// Exactly 10 rows and no user-added rows, so row index i always maps to the _row{i+1} keys
        /// in `Cargar` and `Leer`.
        /// </summary>
        private void TabHistoria()
        {
            var tab = Tab("H  Historia laboral");
            L(tab, "Antecedentes de empleos anteriores y accidentes / enfermedades profesionales:", 12, 10, 700, true);
            gHist = new DataGridView { Left = 10, Top = 36, Width = 1010, Height = 330, AllowUserToAddRows = false,
                                       RowHeadersVisible = false, BackgroundColor = Color.White };
            // The cast gives both branches of the conditional a common column type.
            foreach (var cl in ColsHist)
                gHist.Columns.Add(cl[2] == "x"
                    ? new DataGridViewCheckBoxColumn { HeaderText = cl[1], Width = int.Parse(cl[3]) }
                    : (DataGridViewColumn)new DataGridViewTextBoxColumn { HeaderText = cl[1], Width = int.Parse(cl[3]) });
            for (int i = 0; i < 10; i++) gHist.Rows.Add();
            tab.Controls.Add(gHist);
            var gact = Gb(tab, "Actividades extralaborales", 10, 378, 1010, 130);
            for (int i = 1; i <= 3; i++)
            {
                L(gact, "Actividad " + i + ":", 12, 22 + i * 28, 80);
                T(gact, "act_extra_descripcion_row" + i, 92, 20 + i * 28, 700);
                L(gact, "Fecha:", 804, 22 + i * 28, 44);
                T(gact, "act_extra_fecha_row" + i, 850, 20 + i * 28, 140);
            }
            Fn(gact);
        }

        // ================= SECCIÓN I-L =================
        private void TabDiagnostico()
        {
            var tab = Tab("I-L  Exámenes y diagnóstico");
            L(tab, "Resultados de exámenes:", 12, 8, 300, true);
            gExa = new DataGridView { Left = 10, Top = 30, Width = 1010, Height = 230, AllowUserToAddRows = false,
                                      RowHeadersVisible = false, BackgroundColor = Color.White };
            gExa.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nombre del examen", Width = 280 });
            gExa.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Fecha", Width = 110 });
            gExa.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Resultados", Width = 600 });
            // Eight fixed rows, stored as `examenes_*_row1` through `_row8`.
            for (int i = 0; i < 8; i++) gExa.Rows.Add();
            tab.Controls.Add(gExa);
            L(tab, "Observaciones:", 12, 268, 100, true);
            T(tab, "examenes_observaciones_general", 116, 266, 904);

            L(tab, "Diagnósticos: busque por nombre o código CIE-10 y elija (clic, doble clic o Enter):", 12, 300, 520, true);
            txtBuscarCie = Tema.Txt(tab, 536, 298, 330);
            var btnAgregarDx = Tema.Btn(tab, "Agregar", 872, 296, 70, Tema.Verde, 26);
            btnAgregarDx.Font = Tema.Normal;
            var btnQuitarDx = Tema.Btn(tab, "Quitar", 946, 296, 74, null, 26);
            btnQuitarDx.Font = Tema.Normal;
            // The suggestion list overlaps the diagnosis grid. It is brought to the front after
            // both are added so it draws on top.
            lstCie = new ListBox { Left = 536, Top = 324, Width = 484, Height = 160, Visible = false, IntegralHeight = false };
            gDx = new DataGridView { Left = 10, Top = 326, Width = 1010, Height = 260, AllowUserToAddRows = false,
                                     RowHeadersVisible = false, BackgroundColor = Color.White,
                                     SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
            gDx.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CIE-10", Width = 90 });
            gDx.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descripción", Width = 760 });
            gDx.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Presuntivo", Width = 70 });
            gDx.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Definitivo", Width = 70 });
            // Eight fixed rows, matching the eight `diag_*_dx` slots of the record. `agregar`
            // refuses to add a ninth.
            for (int i = 0; i < 8; i++) gDx.Rows.Add();
            tab.Controls.Add(gDx);
            tab.Controls.Add(lstCie); lstCie.BringToFront();
            txtBuscarCie.TextChanged += (s, e) =>
            {
                string q = Txt.Norm(txtBuscarCie.Text);       // sin tildes, en minúsculas
                // Fewer than 3 normalized characters hides the list without searching.
                if (q.Length < 3) { lstCie.Visible = false; return; }
                // Each word must appear somewhere in the description, in any order. For example,
                // "lumbalgia cronica" matches a description containing both words.
                var pal = q.Split(' ');                      // "lumbalgia cronica" = todas las palabras
                lstCie.BeginUpdate(); lstCie.Items.Clear();
                // A diagnosis also matches when its normalized code starts with the whole query,
                // which is how code searches work.
                bool coinc(string[] x) => pal.All(w => Txt.Norm(x[1]).Contains(w)) || Txt.Norm(x[0]).StartsWith(q);
                // At most 60 suggestions, each shown as code, separator, description. `agregar`
                // splits on that same separator.
                foreach (var c in Cat.Cie10.Where(coinc).Take(60)) lstCie.Items.Add(c[0] + "  —  " + c[1]);
                lstCie.EndUpdate();
                lstCie.Visible = lstCie.Items.Count > 0;
            };
            Action agregar = () =>
            {
                // With nothing selected, the first suggestion is taken, so Enter in the search box
                // adds the top match.
                if (lstCie.SelectedItem == null && lstCie.Items.Count > 0) lstCie.SelectedIndex = 0;
                if (lstCie.SelectedItem == null)
                { Tema.Error(this, "Escriba al menos 3 letras del diagnóstico o el código y elija uno de la lista."); txtBuscarCie.Focus(); return; }
                var partes = lstCie.SelectedItem.ToString().Split(new[] { "  —  " }, StringSplitOptions.None);
                var filas = gDx.Rows.Cast<DataGridViewRow>().ToList();
                // Duplicates are detected by code only.
                if (filas.Any(r => Convert.ToString(r.Cells[0].Value).Trim() == partes[0]))
                { Tema.Error(this, "Ese diagnóstico (" + partes[0] + ") ya está en la lista."); return; }
                // Fills the first row whose code and description are both blank, so gaps left by
                // manual edits are reused.
                var fila = filas.FirstOrDefault(r => Convert.ToString(r.Cells[0].Value).Trim() == ""
                                                  && Convert.ToString(r.Cells[1].Value).Trim() == "");
                if (fila == null) { Tema.Error(this, "Ya hay 8 diagnósticos (el máximo de la ficha). Quite uno para agregar otro."); return; }
                fila.Cells[0].Value = partes[0];
                fila.Cells[1].Value = partes.Length > 1 ? partes[1] : "";
                // New entries are marked definitive. The presumptive box is left as the row had
                // it.
                fila.Cells[3].Value = true;                  // definitivo
                gDx.CurrentCell = fila.Cells[1];
                lstCie.Visible = false; txtBuscarCie.Clear(); txtBuscarCie.Focus();
            };
            lstCie.DoubleClick += (s, e) => agregar();
            // A single click both selects and adds, so the double-click handler may find the item
            // already listed and report a duplicate.
            lstCie.Click += (s, e) => agregar();
            lstCie.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { agregar(); e.SuppressKeyPress = true; } };
            txtBuscarCie.KeyDown += (s, e) =>
            {
                // Down moves focus into the suggestion list and selects the first item.
                if (e.KeyCode == Keys.Down && lstCie.Visible && lstCie.Items.Count > 0) { lstCie.Focus(); lstCie.SelectedIndex = 0; e.Handled = true; }
                else if (e.KeyCode == Keys.Return) { agregar(); e.SuppressKeyPress = true; }
            };
            btnAgregarDx.Click += (s, e) => agregar();
            btnQuitarDx.Click += (s, e) =>
            {
                var fila = gDx.CurrentRow;
                if (fila == null || (Convert.ToString(fila.Cells[0].Value) == "" && Convert.ToString(fila.Cells[1].Value) == ""))
                { Tema.Error(this, "Seleccione la fila del diagnóstico que quiere quitar."); return; }
                int ix = fila.Index;
                // For example, removing row 2 (index 1) of 8 moves rows 3 to 8 up to indexes 1 to
                // 6, and the last row is then blanked.
                for (int i = ix; i < gDx.Rows.Count - 1; i++)        // sube las de abajo una posición y deja la última vacía
                    for (int c = 0; c < 4; c++) gDx.Rows[i].Cells[c].Value = gDx.Rows[i + 1].Cells[c].Value;
                // Columns 2 and 3 are checkbox columns and are reset to false; the text columns
                // are reset to "".
                for (int c = 0; c < 4; c++) gDx.Rows[gDx.Rows.Count - 1].Cells[c].Value = (c >= 2 ? (object)false : "");
            };
        }

        // ================= SECCIÓN M-P =================
        private void TabAptitud()
        {
            var tab = Tab("M-P  Aptitud y cierre");
            var gn = Gb(tab, "N. Aptitud médica para el trabajo", 10, 8, 1010, 170);
            R(gn, "aptitud_apto", "APTO", 14, 28, 100);
            R(gn, "aptitud_apto_observacion", "APTO EN OBSERVACIÓN", 120, 28, 200);
            R(gn, "aptitud_apto_limitaciones", "APTO CON LIMITACIONES", 326, 28, 210);
            R(gn, "aptitud_no_apto", "NO APTO", 542, 28, 120);
            // Only one aptitude can be marked. `Guardar` checks `f.Aptitud()` and warns when none
            // is set.
            Grupo("aptitud_apto", "aptitud_apto_observacion", "aptitud_apto_limitaciones", "aptitud_no_apto");
            L(gn, "Observación:", 14, 66, 90);
            T(gn, "aptitud_observacion", 106, 64, 884);
            L(gn, "Limitación:", 14, 100, 90);
            T(gn, "aptitud_limitacion", 106, 98, 884);
            // Próxima valoración: fecha del control de aptitud en seguimiento.
            L(gn, "Próxima valoración:", 14, 134, 130);
            dProxVal = new DateTimePicker { Left = 150, Top = 132, Width = 130, Format = DateTimePickerFormat.Short,
                                            ShowCheckBox = true, Checked = false };
            gn.Controls.Add(dProxVal);
            var lblPrVal = L(gn, "Si queda APTO EN OBSERVACIÓN o CON LIMITACIONES, se abre el seguimiento del caso con esta fecha.", 292, 134, 700);
            lblPrVal.ForeColor = Tema.Gris;
            Fn(gn);
            // Set after `Fn`, which would otherwise reset this label to the normal font.
            lblPrVal.Font = Tema.Sub;
            var gm = Gb(tab, "M. Recomendaciones y/o tratamiento", 10, 186, 1010, 200);
            L(gm, "Descripción:", 14, 26, 90);
            // The recommendation fields are in `SinMayus`, so neither `T` nor `M` changes their
            // case.
            T(gm, "recom_descripcion", 106, 24, 884, true, 110);
            L(gm, "Tratamiento:", 14, 146, 90);
            T(gm, "recom_tratamiento", 106, 144, 884, true, 44);
            Fn(gm);
            var gr = Gb(tab, "O. Retiro (evaluación de salida)", 10, 394, 1010, 120);
            L(gr, "¿Se realizó la evaluación?", 14, 28, 170);
            R(gr, "retiro_se_realizo_evaluacion_si", "Sí", 186, 28, 50);
            R(gr, "retiro_se_realizo_evaluacion_no", "No", 238, 28, 50);
            Grupo("retiro_se_realizo_evaluacion_si", "retiro_se_realizo_evaluacion_no");
            L(gr, "¿Condición relacionada con el trabajo?", 320, 28, 240);
            R(gr, "retiro_condicion_relac_trabajo_si", "Sí", 562, 28, 50);
            R(gr, "retiro_condicion_relac_trabajo_no", "No", 614, 28, 50);
            Grupo("retiro_condicion_relac_trabajo_si", "retiro_condicion_relac_trabajo_no");
            L(gr, "Observación:", 14, 66, 90);
            T(gr, "retiro_observacion", 106, 64, 884, true, 40);
            Fn(gr);
            var gp = Gb(tab, "P. Datos del profesional", 10, 522, 1010, 70);
            L(gp, "Nombres y apellidos:", 14, 30, 130);
            T(gp, "prof_nombres_apellidos", 146, 28, 420);
            L(gp, "Código médico:", 590, 30, 100);
            T(gp, "prof_codigo_medico", 692, 28, 160);
            Fn(gp);
        }

        // ================= Carga / lectura / guardado =================
        private void Cargar()
        {
            foreach (var kv in campos)
            {
                var c = kv.Value;
                // Turns lone \n into \r\n so multiline boxes show the breaks. Existing \r\n pairs
                // match \r?\n and stay as they were.
                if (c is TextBox tb) tb.Text = Regex.Replace(f.S(kv.Key), @"\r?\n", "\r\n");
                else if (c is ComboBox cb) cb.Text = f.S(kv.Key);
                else if (c is CheckBox ck) ck.Checked = f.X(kv.Key);
                else if (c is RadioButton rb) rb.Checked = f.X(kv.Key);
                else if (c is DateTimePicker dp)
                {
                    // An empty date comes back as `DateTime.MinValue`. Optional pickers are then
                    // unchecked, and the mandatory attention picker keeps the date it had when it
                    // was created.
                    var d = f.F(kv.Key);
                    if (d > DateTime.MinValue) { dp.Value = d; dp.Checked = true; }
                    else if (dp.ShowCheckBox) dp.Checked = false;
                }
            }
            PintarRiesgos();
            for (int i = 0; i < 10; i++)
                for (int c = 0; c < ColsHist.Length; c++)
                {
                    string k = "hist_lab_" + ColsHist[c][0] + "_row" + (i + 1);
                    // A history checkbox is ticked when its stored string is non-empty.
                    gHist.Rows[i].Cells[c].Value = ColsHist[c][2] == "x" ? (object)(f.S(k) != "") : f.S(k);
                }
            // Exams and diagnoses both have 8 rows, so one loop loads both grids.
            for (int i = 0; i < 8; i++)
            {
                gExa.Rows[i].Cells[0].Value = f.S("examenes_nombre_row" + (i + 1));
                gExa.Rows[i].Cells[1].Value = f.S("examenes_fecha_row" + (i + 1));
                gExa.Rows[i].Cells[2].Value = f.S("examenes_resultados_row" + (i + 1));
                gDx.Rows[i].Cells[0].Value = f.S("diag_cie10_dx" + (i + 1));
                gDx.Rows[i].Cells[1].Value = f.S("diag_desc_dx" + (i + 1));
                gDx.Rows[i].Cells[2].Value = f.X("diag_presuntivo_dx" + (i + 1));
                gDx.Rows[i].Cells[3].Value = f.X("diag_definitivo_dx" + (i + 1));
            }
        }
        private void Leer()
        {
            foreach (var kv in campos)
            {
                var c = kv.Value;
                if (c is TextBox tb) f.V[kv.Key] = M(kv.Key, tb.Text.Trim());
                else if (c is ComboBox cb) f.V[kv.Key] = M(kv.Key, cb.Text.Trim());
                else if (c is CheckBox ck) f.V[kv.Key] = ck.Checked ? "X" : "";
                else if (c is RadioButton rb) f.V[kv.Key] = rb.Checked ? "X" : "";
                else if (c is DateTimePicker dp) f.V[kv.Key] = (dp.ShowCheckBox && !dp.Checked) ? null : (object)dp.Value.Date;
            }
            LeerRiesgos();
            // Commits any cell still being edited, so its value is read below.
            gHist.EndEdit(); gExa.EndEdit(); gDx.EndEdit();
            for (int i = 0; i < 10; i++)
                for (int c = 0; c < ColsHist.Length; c++)
                {
                    var valc = gHist.Rows[i].Cells[c].Value;
                    // Checkbox cells become "X" or "". Text cells are trimmed and uppercased,
                    // because `M` gets "" as the key.
                    f.V["hist_lab_" + ColsHist[c][0] + "_row" + (i + 1)] = ColsHist[c][2] == "x" ? (object)(Convert.ToBoolean(valc ?? false) ? "X" : "") : (object)M("", Convert.ToString(valc).Trim());
                }
            for (int i = 0; i < 8; i++)
            {
                f.V["examenes_nombre_row" + (i + 1)] = M("", Convert.ToString(gExa.Rows[i].Cells[0].Value).Trim());
                // Exam dates and CIE-10 codes skip `M` and are stored exactly as typed, trimmed.
                f.V["examenes_fecha_row" + (i + 1)] = Convert.ToString(gExa.Rows[i].Cells[1].Value).Trim();
                f.V["examenes_resultados_row" + (i + 1)] = M("", Convert.ToString(gExa.Rows[i].Cells[2].Value).Trim());
                f.V["diag_cie10_dx" + (i + 1)] = Convert.ToString(gDx.Rows[i].Cells[0].Value).Trim();
                f.V["diag_desc_dx" + (i + 1)] = M("", Convert.ToString(gDx.Rows[i].Cells[1].Value).Trim());
                f.V["diag_presuntivo_dx" + (i + 1)] = Convert.ToBoolean(gDx.Rows[i].Cells[2].Value ?? false) ? "X" : "";
                f.V["diag_definitivo_dx" + (i + 1)] = Convert.ToBoolean(gDx.Rows[i].Cells[3].Value ?? false) ? "X" : "";
            }
            string[] tipos = { "ingreso", "periodico", "reintegro", "retiro" };
            // The first checked type in this order wins. For example, `periodico` sets `f.Tipo` to
            // "PERIODICO". With none checked, `Tipo` keeps its previous value.
            string tipo = tipos.FirstOrDefault(t => f.X("motivo_tipo_evaluacion_" + t));
            if (tipo != null) f.Tipo = tipo.ToUpperInvariant();
        }
        private void Guardar()
        {
            // Runs before validation, so `f` holds the form's values even when a check below stops
            // the save.
            Leer();
            string[] tipos = { "ingreso", "periodico", "reintegro", "retiro" };
            if (!tipos.Any(t => f.X("motivo_tipo_evaluacion_" + t)))
            { Tema.Error(this, "Marque el tipo de evaluación (sección B)."); tabs.SelectedIndex = 0; return; }
            if (f.S("datos_primer_apellido") == "" || f.S("datos_primer_nombre") == "")
            { Tema.Error(this, "Complete apellidos y nombres (sección A)."); tabs.SelectedIndex = 0; return; }
            // A missing aptitude only asks for confirmation. Declining jumps to the M-P tab (index
            // 6).
            if (f.Aptitud() == "" && !Tema.Pregunta(this, "No marcó la aptitud médica (sección N). ¿Guardar de todas formas?"))
            { tabs.SelectedIndex = 6; return; }
            // A record with the same `f.Id()` already in the Fichas table is replaced only if the
            // user agrees. Otherwise nothing is saved and the form stays open.
            if (Db.T("Fichas").Filas.ContainsKey(f.Id()) &&
                !Tema.Pregunta(this, "Ya existe una ficha de " + f.Tipo + " de este paciente con fecha "
                    + f.F("motivo_fecha_atencion").ToString("dd/MM/yyyy") + ". ¿Sobrescribirla?"))
                return;
            try
            {
                Cursor = Cursors.WaitCursor;
                // Disables the form during the save so no input arrives mid-save. It is re-enabled
                // before any message is shown.
                Enabled = false;
                // An unchecked next-review date is passed as `DateTime.MinValue`.
                f.ProximaValoracion = dProxVal.Checked ? dProxVal.Value.Date : DateTime.MinValue;
                var r = f.Guardar(Sesion.Usuario);
                Enabled = true; Cursor = Cursors.Default;
                string msg = "Ficha guardada con el código " + r.Id + "." + (r.Mensaje != "" ? "\n\n" + r.Mensaje : "");
                // A PDF failure is reported, but the record was already saved, so the form still
                // closes with OK.
                if (r.ErrorPdf != null)
                    Tema.Error(this, msg + "\n\nNo se pudieron generar los PDF: " + r.ErrorPdf);
                else if (Tema.Pregunta(this, msg + "\n\nSe generaron la ficha (3 páginas) y el certificado de aptitud en PDF. ¿Abrirlos para imprimir?"))
                {
                    // Opens both PDFs with their default application. Failures to open them are
                    // ignored.
                    try { System.Diagnostics.Process.Start(r.PdfFicha); System.Diagnostics.Process.Start(r.PdfCertificado); }
                    catch { }
                }
                // OK tells the caller the record was saved.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Enabled = true; Cursor = Cursors.Default; Tema.Error(this, "No se pudo guardar la ficha: " + ex.Message); }
        }
    }
}
