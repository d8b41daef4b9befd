using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Calnevex
{
    // =============================================================  FORMATOS DE DOCUMENTO

    // Método extensor de la grilla de dosis, por la misma razón que el de las fichas (Ext.EsSucio).
    internal static class ExtGrilla { public static bool EsComboSucio(this DataGridView g) { return g.IsCurrentCellDirty && g.CurrentCell is DataGridViewComboBoxCell; } }

    // Catálogo mínimo de códigos de formato.
    // Código · revisión · fecha se ven en el pie de cada página; el código solo no identifica la versión vigente.
    public static class CodigosDoc {
        public const string LugarDefecto = ""; // lugar de emisión: lo fija el operador en Configuración del sistema (parámetro LUGAR_EMISION)
        /// <summary>
        /// Each row is key, name, code, revision and revision date, which the constructor reads as
        /// indexes 2, 3 and 4. Defaults leave code and date blank and revision "00".
        /// </summary>
        public static readonly string[][] Defecto = new[] {
            // Formularios y registros clínicos de SST (plantilla general: los reemplaza el formato de la empresa por código)
            new[]{"INFORME_ACCIDENTE","Informe de accidente / incidente de trabajo","","00",""},
            new[]{"SST_EVENTO","Registro de evento SST (Excel)","","00",""},
            new[]{"SST_SEGUIMIENTO","Seguimiento de evento SST (Excel)","","00",""},
            new[]{"RECETA","Receta médica","","00",""},
            new[]{"ACTA_DROGAS","Acta de prueba de drogas en orina","","00",""},
            new[]{"ACTA_ALCOHOL","Acta de prueba de alcohol en aire espirado","","00",""},
            new[]{"NOTIF_DESCANSO","Notificación de descanso médico (sin diagnóstico)","","00",""},
            new[]{"REPORTE_DIARIO_DESCANSOS","Reporte de descansos médicos para Talento Humano (sin diagnóstico)","","00",""},
            new[]{"TRIPULACION","Estado de la tripulación por barco para Flota / Talento Humano (sin diagnóstico)","","00",""},
            new[]{"PLAN_SESION_ARIPE","Plan de sesión educativa (metodología ARIPE)","","00",""},
            // Informes e indicadores del servicio de Salud Ocupacional
            new[]{"INFORME_AUSENTISMO","Informe de ausentismo laboral","","00",""},
            new[]{"INFORME_ACCIDENTABILIDAD","Informe de accidentabilidad","","00",""},
            new[]{"INFORME_VIGILANCIA","Informe de vigilancia de la salud","","00",""},
            new[]{"INFORME_GESTION","Informe de gestión del servicio médico","","00",""},
            new[]{"INFORME_MDT","Indicadores de salud en el trabajo para el Ministerio del Trabajo","","00",""},
            new[]{"INFORME_COMPARATIVO","Comparativa interanual de indicadores de salud ocupacional","","00",""},
            new[]{"INFORME_PSICOSOCIAL","Informe de resultados de la evaluación de riesgo psicosocial","","00",""},
            new[]{"INFORME_DIAG_CONSUMO","Informe del diagnóstico de consumo de alcohol, tabaco y otras drogas","","00",""},
            new[]{"CONSENT_DROGAS","Consentimiento informado para prueba de drogas en orina","","00",""},
            new[]{"CONSENT_ALCOHOL","Consentimiento informado para prueba de alcohol en aire espirado","","00",""},
            new[]{"CERT_RES_DROGAS","Certificado de resultado de prueba de drogas en orina","","00",""},
            new[]{"CERT_RES_ALCOHOL","Certificado de resultado de prueba de alcohol en aire espirado","","00",""},
            new[]{"INFORME_PAT","Informe de cumplimiento del plan anual de salud ocupacional","","00",""},
            new[]{"CERT_EMBARQUE","Certificado médico de embarque","","00",""},
            new[]{"CERT_DESEMBARQUE","Certificado médico de desembarque","","00",""},
            new[]{"CERT_REPOSO","Certificado médico de reposo","","00",""},
            new[]{"ORDEN_SALIDA","Orden de salida","","00",""},
            new[]{"INDICACIONES","Indicaciones médicas","","00",""},
            new[]{"ORDEN_EXAMENES","Orden de exámenes ocupacionales","","00",""},
            new[]{"CONTROL_PRESION","Control de presión arterial","","00",""},
            new[]{"PERMISO_MEDICAMENTOS","Autorización de ingreso de medicamentos (sin diagnóstico)","","00",""},
            new[]{"PERMISO_BREAK","Autorización de ingreso de alimentos (break) (sin diagnóstico)","","00",""},
            new[]{"SOLICITUD_DIETA","Solicitud de dieta para el comedor (sin diagnóstico)","","00",""},
        };

        // Lista efectiva: siempre están todas las claves de Defecto, con el código/revisión/fecha del catálogo (si lo hay) o del Defecto.
        public static List<string[]> Todos() {
            // If the catalogue cannot be read, the defaults alone are used, so documents still
            // print with revision "00" and no code.
            List<string[]> cat; try { cat = Db.LeerCatalogo("DOC_CODIGOS"); } catch { cat = new List<string[]>(); }
            List<string[]> outList = new List<string[]>();
            foreach (string[] d in Defecto) {
                // When the catalogue holds the same key twice, only the first match counts.
                string[] c = cat.FirstOrDefault(x => Cat.G(x, 0) == d[0]);
                // A blank catalogue name falls back to the default name. Code, revision and date
                // come from the catalogue even when blank, and the constructor turns a blank
                // revision back into "00". Defaults are cloned so callers cannot alter the shared
                // table.
                outList.Add(c != null ? new[] { d[0], Cat.G(c, 1) != "" ? Cat.G(c, 1) : d[1], Cat.G(c, 2), Cat.G(c, 3), Cat.G(c, 4) } : (string[])d.Clone());
            }
            // Catalogue keys not in the defaults are appended after them, keeping default order
            // first. Rows with an empty key are skipped.
            foreach (string[] x in cat.Where(x => !Defecto.Any(d => d[0] == Cat.G(x, 0)) && Cat.G(x, 0) != ""))
                outList.Add(new[] { Cat.G(x, 0), Cat.G(x, 1), Cat.G(x, 2), Cat.G(x, 3), Cat.G(x, 4) });
            return outList;
        }
        /// <summary>
        /// An unknown key still gives a usable row: blank name, code and date, revision "00".
        /// </summary>
        public static string[] De(string clave) { string[] c = Todos().FirstOrDefault(x => x[0] == clave); return c ?? new[] { clave, "", "", "00", "" }; }
        /// <summary>
        /// Any read failure or missing setting yields an empty place, and the letterhead then shows
        /// only the date.
        /// </summary>
        public static string Lugar() { try { string l = Db.LeerConfig("LUGAR_EMISION"); return l != "" ? l : ""; } catch { return ""; } }
    }

    // Marco genérico de documentos imprimibles: hoja carta con el membrete del centro, cuerpo y firma.
    public class DocFormato {
        private static readonly System.Drawing.Color Celeste = System.Drawing.Color.FromArgb(221, 235, 247);
        public const float M = 42f;             // margen izquierdo
        public float Ancho { get { return Pdf.Carta.W - 2 * M; } }
        public float Y;
        public readonly Pdf P = new Pdf(); // acceso directo a formas y fuentes
        private string empresa, hc;             // empresa y HC actuales (cambian en los documentos multipágina, p.ej. el examen)
        private readonly string titulo, codigo, revision, fechaRev;
        private DocQr qr;                       // código de verificación (se estampa al cierre, ver Guardar())
        public DocFormato(string claveDoc, string titulo, string empresa, string historiaClinica) {
            string[] c = CodigosDoc.De(claveDoc);
            // The header is drawn here, so the code, revision and HC fields must be set before
            // Cabecera runs.
            this.titulo = titulo; this.empresa = empresa ?? ""; codigo = c[2]; revision = c[3] != "" ? c[3] : "00"; fechaRev = c[4]; hc = historiaClinica ?? "";
            Cabecera();
        }
        private void Cabecera() {
            float top = 28f, alto = 66f;
            // The middle column takes whatever remains after the fixed 150-pt logo box and 160-pt
            // code box.
            float wLogo = 150f, wCod = 160f, wMed = Ancho - wLogo - wCod;
            P.Marco(M, top, Ancho, alto, 1f);
            P.Linea(M + wLogo, top, M + wLogo, top + alto); P.Linea(M + wLogo + wMed, top, M + wLogo + wMed, top + alto);
            P.Imagen(Cat.Logo(empresa), 50f, top + 8f, wLogo - 16f, alto - 16f, false);
            // título del documento centrado en el tercio medio (se parte en líneas para no pisar los cuadros)
            float sz = 13f;
            List<string> tl = Partir(titulo.ToUpperInvariant(), sz, true, wMed - 16f);
            // The font shrinks one point at a time until the title fits in three lines, stopping
            // at 9 pt. A very long title can still give more than three lines at 9 pt.
            while (tl.Count > 3 && sz > 9f) { sz--; tl = Partir(titulo.ToUpperInvariant(), sz, true, wMed - 16f); }
            // This centres the lines vertically in the 66-pt box. With two lines at 13 pt, ih =
            // 17.94 and et = 28 + 33 − 17.94 + 2 = 45.06.
            float ih = sz * 1.38f, et = top + alto / 2f - tl.Count * ih / 2f + 2f;
            foreach (string l in tl) { P.TextoCentro(M + wLogo + wMed / 2f, et, l, sz, true); et += ih; }
            // tercio derecho: código, revisión y fecha (casillas del formato impreso)
            float xb = M + wLogo + wMed;
            // The right column is split into three equal bands of 22 pt for code, revision and HC.
            float dh = alto / 3f;
            P.Linea(xb, top + dh, M + Ancho, top + dh, 0.6f); P.Linea(xb, top + 2 * dh, M + Ancho, top + 2 * dh, 0.6f);
            P.Texto(xb + 8, top + 6, "Código: " + (codigo != "" ? codigo : "—"), 9.5f, true);
            P.Texto(xb + 8, top + dh + 6, "Revisión: " + revision + (fechaRev != "" ? "  ·  " + fechaRev : ""), 9f);
            P.Texto(xb + 8, top + 2 * dh + 6, hc != "" ? "Historia clínica: " + hc : "Documento de gestión", 9f);
            P.Texto(M, top + alto + 8, (empresa != "" ? empresa.ToUpperInvariant() + "  ·  " : "") + "SERVICIO MÉDICO OCUPACIONAL", 9f, true);
            string lugar = CodigosDoc.Lugar(); P.TextoDerecha(M + Ancho, top + alto + 8, (lugar != "" ? lugar + ", " : "") + Txt.FechaLarga(DateTime.Today), 9.5f);
            // Body content always starts 30 pt below the box, also on pages added by Asegurar.
            Y = top + alto + 30f;
        }
        private static List<string> Partir(string s, float size, bool bold, float ancho) {
            List<string> outList = new List<string>(); string act = ""; string[] ps = (s ?? "").Split(' ');
            for (int i = 0; i < ps.Length; i++) { string p = ps[i]; string prueba = act == "" ? p : act + " " + p;
                // A single word wider than the width is never broken. It stays on its own line and
                // may overflow. An empty or null string returns an empty list.
                if (Pdf.Ancho(prueba, size, bold) > ancho && act != "") { outList.Add(act); act = p; } else act = prueba; }
            if (act != "") outList.Add(act); return outList;
        }
        /// <summary>
        /// 785.89 is the bottom limit of the body. Cabe and DibujarQr use the same value and must
        /// stay in step with it, and the footer sits below it at 803.89. A new page repeats the
        /// letterhead and resets Y.
        /// </summary>
        public void Asegurar(float alto) { if (Y + alto > 785.89f) { P.NuevaPagina(); Cabecera(); } }
        public void Seccion(string t) { Asegurar(40); P.Rect(M, Y, Ancho, 17, Celeste); P.Texto(M + 5, Y + 3.5f, t.ToUpperInvariant(), 9.5f, true); Y += 22; }
        // Fila etiqueta/valor (el valor puede ser largo: se parte en líneas).
        // Si se pasa un segundo par, la fila muestra DOS datos uno junto a otro (cada uno ocupa media hoja).
        public void Fila(string etq, string val, string etq2 = null, string val2 = null) {
            // With a second pair, a first value that wraps at half width but fits on one
            // full-width line is printed as two separate full rows instead.
            if (etq2 != null && Partir(val ?? "", 9.5f, false, Ancho / 2 - 9 - 126).Count > 1) {   // el par de una fila que ya se parte va aparte
                if (Partir(val ?? "", 9.5f, false, Ancho - 9 - 126).Count == 1) { Fila(etq, val); Fila(etq2, val2); return; } }
            float anchoCelda = etq2 == null ? Ancho : Ancho / 2;
            // DefaultIfEmpty keeps at least one line, so an empty value still takes one 13-pt row.
            List<string> l1 = Partir(val ?? "", 9.5f, false, anchoCelda - 9 - 126).DefaultIfEmpty("").ToList();
            // The second value column starts at +115 within its half, not +130, hence the 111
            // width instead of 126.
            List<string> l2 = etq2 != null ? Partir(val2 ?? "", 9.5f, false, anchoCelda - 9 - 111).DefaultIfEmpty("").ToList() : new List<string> { "" };
            int lineas = Math.Max(l1.Count, l2.Count); Asegurar(5 + 13 * lineas);
            P.Texto(M + 5, Y, etq, 9f, true);
            for (int i = 0; i < l1.Count; i++) P.Texto(M + 130, Y + 13 * i, l1[i], 9.5f);
            if (etq2 != null) {
                P.Texto(M + anchoCelda + 5, Y, etq2, 9f, true);
                for (int i = 0; i < l2.Count; i++) P.Texto(M + anchoCelda + 115, Y + 13 * i, l2[i], 9.5f);
            }
            // Extra lines add 13 pt each. The separator then sits 13 pt below the last line and
            // the row ends 17 pt later. A one-line row advances 17 pt.
            Y += 13 * (lineas - 1);
            P.Linea(M, Y + 13f, M + Ancho, Y + 13f, 0.4f, 0.82f); Y += 17f;
        }
        // Texto recortado a un ancho (con "...") sin partir en líneas.
        private void Recortado(float x, float y, string s, float ancho, float size) {
            s = s ?? "";
            // Characters are removed until the text plus "..." fits, but never below three
            // characters. Very narrow widths can therefore still overflow.
            if (Pdf.Ancho(s, size, false) > ancho) { while (s.Length > 3 && Pdf.Ancho(s + "...", size, false) > ancho) s = s.Substring(0, s.Length - 1); s += "..."; }
            P.Texto(x, y, s, size, false, null);
        }
        public void Parrafo(string texto, float size = 9.5f, bool negrita = false) {
            // Line breaks in the text are kept as paragraphs, and empty lines still advance one
            // line. Each line checks for page space separately, so a paragraph can span pages.
            foreach (string p in (texto ?? "").Replace("\r\n", "\n").Split('\n')) { foreach (string l in Partir(p, size, negrita, Ancho - 10).DefaultIfEmpty("")) { Asegurar(14); P.Texto(M + 5, Y, l, size, negrita); Y += size * 1.38f; } } Y += 4;
        }
        public void Espacio(float h) { Y += h; }
        // Bloque de firmas: del profesional (texto + firma escaneada si la hay) y del trabajador.
        public void Firmas(Persona medico, string trabajador, string cedula) {
            Asegurar(110); Y = Math.Max(Y + 50, Y);
            float w = 210, x1 = M + 10, x2 = Pdf.Carta.W - M - 10 - w;
            P.Linea(x1, Y, x1 + w, Y, 0.7f); P.Linea(x2, Y, x2 + w, Y, 0.7f);
            FirmaImagen(medico, x1, w, 46f);
            P.TextoCentro(x1 + w / 2, Y + 5, "Dr(a). " + (medico != null ? medico.Nombre : ""), 9.5f, true);
            if (medico != null) { P.TextoCentro(x1 + w / 2, Y + 18, medico.Cargo, 8.5f); string cp = Cat.CodigoProfesional(medico); if (cp != "") P.TextoCentro(x1 + w / 2, Y + 30, "Reg. " + cp, 8.5f); }
            P.TextoCentro(x2 + w / 2, Y + 5, trabajador ?? "", 9.5f, true); P.TextoCentro(x2 + w / 2, Y + 18, "C.I. " + (cedula ?? "") + "  ·  Firma del trabajador", 8.5f);
            Y += 44;
        }
        // Página nueva con membrete y filiación propios (hojas adicionales del mismo registro).
        public void PaginaPara(string empresa, string historiaClinica) { this.empresa = empresa ?? ""; hc = historiaClinica ?? ""; P.NuevaPagina(); Cabecera(); }
        public bool Cabe(float alto) { return Y + alto <= 785.89f; }
        // Dos bloques de firma lado a lado (profesional de salud a la izquierda, trabajador a la derecha).
        // Cada bloque es líneas[]: primera línea en negrita, el resto menores, con su firma escaneada encima si la tiene.
        public void FirmasPar(string[] izq, string[] der, float espacio = 50) {
            Asegurar(espacio + 50); Y += espacio;
            float w = 210, x1 = M + 10, x2 = Pdf.Carta.W - M - 10 - w;
            Action<float, string[]> bloque = (x, l) => {
                if (l == null) return;
                P.Linea(x, Y, x + w, Y, 0.7f);
                // The scan height is capped at the gap above the line plus 4, so it does not reach
                // above the space just reserved.
                if (l.Length > 0) FirmaImagen(FirmaEscaneada.DeLinea(l[0]), x, w, Math.Min(46f, espacio + 4));
                for (int i = 0; i < l.Length; i++) if (!string.IsNullOrEmpty(l[i])) P.TextoCentro(x + w / 2, Y + 5 + 13 * i, l[i], i == 0 ? 9.5f : 8.5f, i == 0);
            };
            bloque(x1, izq); bloque(x2, der); Y += 44;
        }
        // Encabezado de banda (p.ej. antes de un bloque de firmas por turno).
        public void Banda(string t) { Asegurar(26); P.Marco(M, Y - 3, Ancho, 18, 0.8f); P.TextoCentro(M + Ancho / 2, Y + 1, t, 9f, true); Y += 22; }
        // Tres bloques de firma en fila (firmas por turno en las bitácoras diarias).
        public void FirmasTres(string[][] bloques, float espacio = 40) {
            Asegurar(espacio + 50); Y += espacio;
            float gap = 14, w = (Ancho - 2 * gap) / 3;
            // Only the first three blocks are drawn. Null blocks leave their slot empty but keep
            // the others in place.
            for (int i = 0; i < bloques.Length && i < 3; i++) {
                string[] l = bloques[i]; if (l == null) continue;
                float x = M + i * (w + gap);
                P.Linea(x, Y, x + w, Y, 0.7f);
                if (l.Length > 0) FirmaImagen(FirmaEscaneada.DeLinea(l[0]), x, w, Math.Min(42f, espacio + 4));
                for (int j = 0; j < l.Length; j++) if (!string.IsNullOrEmpty(l[j])) P.TextoCentro(x + w / 2, Y + 5 + 12 * j, l[j], j == 0 ? 8.5f : 7.5f, j == 0);
            }
            Y += 44;
        }
        // Imagen de firma escaneada del profesional, encima de su línea de firma (si la hay).
        private void FirmaImagen(Persona m, float x, float w, float alto) {
            // Without a scan the line stays blank. Errors while drawing the image are ignored so
            // the document still saves.
            string f = FirmaEscaneada.Archivo(m); if (f == null) return;
            float ancho = Math.Min(w, 170f);
            try { P.Imagen(f, x + (w - ancho) / 2, Y - alto + 2, ancho, alto, true); } catch { }
        }
        // Texto de un profesional: línea de firma · cargo · registro  (para "firmantes solo texto").
        public static string[] Medico(Persona m) { if (m == null) return new[] { "Dr(a).", "", "" }; string cp = Cat.CodigoProfesional(m); if (cp == "") cp = m.RegistroMSP; return new[] { "Dr(a). " + m.Nombre, m.Cargo, cp != "" ? "Reg. " + cp : "" }; }
        // Firma centrada del médico (certificados de aptitud).
        public void FirmaMedicoCentro(Persona m, float espacio = 60) {
            Asegurar(espacio + 70); Y += espacio;
            float w = 260, x = Pdf.Carta.W / 2 - w / 2;
            P.Linea(x, Y, x + w, Y, 0.7f); FirmaImagen(m, x, w, Math.Min(52f, espacio + 4));
            List<string> l = new List<string>(Medico(m));
            // A contact line is added only when there is an email or phone. The separator appears
            // only when both exist.
            if (m != null) { if (m.Correo != "" || m.Telefono != "") l.Add((m.Correo != "" ? m.Correo : "") + (m.Correo != "" && m.Telefono != "" ? "  ·  " : "") + (m.Telefono != "" ? "Tel. " + m.Telefono : "")); }
            for (int i = 0; i < l.Count; i++) if (l[i] != "") P.TextoCentro(Pdf.Carta.W / 2, Y + 5 + 13 * i, l[i], i == 0 ? 9.5f : 8.5f, i == 0);
            // Y advances by the lines actually listed, including empty ones that were not drawn.
            Y += 18 + 13 * l.Count;
        }
        // Casillas de selección X en dos columnas (estado final de la tripulación, etc.):
        // la primera mitad de los ítems va en la columna izquierda y el resto en la derecha.
        public void Casillas(IList<string> items) {
            // Rows are rounded up. For example, 5 items give 3 rows: items 0–2 on the left and 3–4
            // on the right.
            int filas = (items.Count + 1) / 2;
            for (int f = 0; f < filas; f++) {
                Asegurar(18f);
                for (int col = 0; col < 2; col++) {
                    int i = f + col * filas; if (i >= items.Count) continue;
                    float x0 = 52f + col * (Ancho / 2);
                    // Every item is printed with its box marked X. There is no unmarked state
                    // here.
                    P.Marco(x0, Y, 9, 9, 0.8f); P.Texto(x0 + 1.5f, Y - 0.5f, "X", 8, true);
                    P.Texto(x0 + 16, Y, items[i], 10f);
                }
                Y += 18f;
            }
            Y += 6f;
        }
        // Opciones marcadas: X en celda + etiqueta en línea. Si el conjunto no cabe en el ancho
        // útil de la página, las opciones siguientes pasan a una nueva línea (con sangría).
        public void Opciones(string etq, IList<string> items, Func<string, bool> marcada) {
            Asegurar(18); float x = M + 5;
            if (!string.IsNullOrEmpty(etq)) { P.Texto(x, Y, etq, 9f, true); x += Pdf.Ancho(etq, 9f, true) + 10; }
            float limite = M + Ancho;
            foreach (string it in items) {
                float ancho = 14f + Pdf.Ancho(it, 9.5f, false) + 16f;
                // Wrapped lines are indented 20 pt and recheck page space. An item wider than a
                // full line still overflows.
                if (x + ancho > limite) { Y += 16f; Asegurar(18f); x = M + 20f; }                      // envuelve antes de salirse de la hoja
                P.Marco(x, Y, 9, 9, 0.8f);
                if (marcada(it)) P.Texto(x + 1.5f, Y - 0.5f, "X", 8, true);
                P.Texto(x + 14, Y, it, 9.5f); x += ancho;
            }
            Y += 20f;
        }
        // Registra el documento en el protocolo de verificación y recuerda lo que se muestra al escanearlo.
        public void CodigoQr(string tipo, string claveDoc, string nombre, params string[] lineas) {
            // If issuing fails the document is produced without a QR, and Guardar skips both
            // stamping and archiving.
            try { qr = Verificacion.Emitir(tipo, claveDoc, hc, nombre, new[] { titulo.ToUpperInvariant() }.Concat(lineas)); } catch { qr = null; }
        }
        // El QR queda en la parte inferior derecha de la última página, con el N.º y el código de
        // verificación; si no cabe se le da una página aparte.
        private void DibujarQr() {
            // Y refers to the last page, so the QR is drawn there even if earlier pages are
            // current.
            P.IrAPagina(P.Paginas - 1);
            // 104 pt fits while Y ≤ 785.89 − 112 = 673.89. For Y up to 697.89 (785.89 − 88) a
            // smaller 80-pt code still fits. Beyond that a new page is added at full size.
            float lado = Y > 673.89f && Y <= 697.89f ? 80 : 104;
            if (Y > 785.89f - (lado + 8)) { P.NuevaPagina(); Cabecera(); lado = 104; }
            // The code is anchored to the page bottom, not to Y. At 104 pt its top is at 687.89.
            float xr = Pdf.Carta.W - M - lado, yq = 791.89f - lado;
            P.DibujarQr(Qr.Generar(qr.Texto), xr, yq, lado);
            P.TextoDerecha(xr - 6, yq + 22, "Documento N.º " + qr.Numero, 8.5f, true);
            P.TextoDerecha(xr - 6, yq + 35, "Código de verificación: " + qr.Firma, 8.5f, true);
            P.TextoDerecha(xr - 6, yq + 51, "Escanee el código con el celular para ver los datos del documento.", 7.5f);
            P.TextoDerecha(xr - 6, yq + 62, "Autenticidad: Servicio Médico Ocupacional · CALNEVEX › Verificar documento.", 7.5f);
        }
        public string Guardar(string ruta) {
            // The QR is drawn before the footers so that an extra QR page is counted in "Página i
            // de n". A drawing failure is ignored and the document is still saved.
            if (qr != null) try { DibujarQr(); } catch { }
            // One timestamp is taken for all pages so every footer shows the same issue time.
            int n = P.Paginas; string fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm"); Color gris = Color.FromArgb(110, 110, 110);
            for (int i = 0; i < n; i++) { P.IrAPagina(i); float y = 803.89f; P.Linea(M, y - 6, Pdf.Carta.W - M, y - 6, 0.5f, 0.6f);
                P.Texto(M, y, "Código: " + (codigo != "" ? codigo : "—") + "   ·   Revisión: " + revision + (fechaRev != "" ? " (" + fechaRev + ")" : "") + "   ·   Emitido: " + fecha, 7.5f, false, gris);
                P.TextoDerecha(Pdf.Carta.W - M, y, "Página " + (i + 1) + " de " + n + "   ·   CALNEVEX", 7.5f); }
            P.Guardar(ruta);
            // The file is archived only after it is written, so the archived copy includes QR and
            // footers.
            if (qr != null) Verificacion.Archivo(qr, ruta);   // foto del documento tal como se manda
            return FirmaElectronica.AlGuardar(ruta);           // firma del médico, si lo configuró
        }
    }

}
