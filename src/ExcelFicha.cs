/*
 * Fills an Excel workbook template through late-bound COM automation and exports PDFs from it. It
 * produces either the three-sheet occupational evaluation with an optional certificate, or the
 * brigade-member form with an optional certificate. Each public entry point checks that the
 * template exists, then Reintentar copies it to a unique temp file and runs the single-pass
 * routine on that copy, retrying certain COM failures. A pass starts a hidden Excel, writes each
 * value into a cell found through a text map file or a workbook defined name, swaps in the logo,
 * the physician's scanned signature and an optional QR footer, recalculates and exports. After all
 * attempts succeed, each written PDF goes to FirmaElectronica.AlGuardar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace Calnevex
{
    /// <summary>Genera la ficha (EOA) y el certificado a partir de la plantilla oficial
    /// <code>Plantillas/Plantilla_FEMO.xlsx</code>. Cada campo se ubica por el mapa del
    /// diseñador o por un nombre definido (<code>NamedRange</code>) que coincide con el
    /// nombre de la columna del registro en la base de datos. Las fechas se guardan como
    /// número de serie (OADate).
    /// </summary>
    public static class ExcelFicha
    {
        /// <summary>
        /// Worksheet names of the evaluation template, fetched by exact tab name: H1 to H3 make up
        /// the record form and HC is the certificate.
        /// </summary>
        public const string H1 = "C1-EVALUACION OCUPACIONAL 1-3";
        public const string H2 = "C1-EVALUACION OCUPACIONAL 2-3";
        public const string H3 = "C1-EVALUACION OCUPACIONAL 3-3";
        public const string HC = "C1-CERTIFICADO";
        /// <summary>
        /// Worksheet names of the brigade template: BF is the form sheet and BC the certificate
        /// sheet.
        /// </summary>
        public const string BF = "B1-FICHA BRIGADISTAS";
        public const string BC = "B1-CERTIFICADO ESPECIALES";

        public static string Plantilla
        {
            // Rebuilt on every read from Cfg.CarpetaSistema; the field map file is looked up in
            // the same folder.
            get { return Path.Combine(Cfg.CarpetaSistema, "Plantillas", "Plantilla_FEMO.xlsx"); }
        }

        // -------- interoperación COM con la plantilla ----------
        static object G(object o, string p, params object[] a)
        { return o.GetType().InvokeMember(p, System.Reflection.BindingFlags.GetProperty, null, o, a.Length == 0 ? null : a); }
        /// <summary>
        /// S writes one property on a late-bound object. G passes null instead of an empty array so
        /// plain properties are read, while indexed ones such as Range or Item receive their
        /// arguments.
        /// </summary>
        static void S(object o, string p, object v)
        { o.GetType().InvokeMember(p, System.Reflection.BindingFlags.SetProperty, null, o, new object[] { v }); }
        /// <summary>
        /// Errors raised inside Excel come back wrapped in TargetInvocationException; the
        /// single-pass routines unwrap them before rethrowing.
        /// </summary>
        static object C(object o, string m, params object[] a)
        { return o.GetType().InvokeMember(m, System.Reflection.BindingFlags.InvokeMethod, null, o, a); }

        /// <summary>
        /// A null rutaCertificado skips the certificate, and a null qr skips the QR footer.
        /// medidasPorRiesgo maps a risk-factor key to the text written beside that factor's row.
        /// </summary>
        public static void Generar(string[] columnas, Dictionary<string, object> valores, Dictionary<string, string> medidasPorRiesgo, string empresa, string rutaFicha, string rutaCertificado, DocQr qr = null)
        {
            if (!File.Exists(Plantilla))
                throw new FileNotFoundException("No se encuentra la plantilla oficial de la ficha:\n" + Plantilla);
            Reintentar(Plantilla, delegate(string local)
            {
                GenerarUnaVez(local, valores, medidasPorRiesgo, empresa, rutaFicha, rutaCertificado, qr);
            });
            // Signing runs outside the retry loop, once per produced file, and only after
            // Reintentar returns without throwing.
            FirmaElectronica.AlGuardar(rutaFicha);
            if (rutaCertificado != null) FirmaElectronica.AlGuardar(rutaCertificado);
        }

        /// <summary>
        /// Returns the first Cat.Personal entry whose normalized Nombre equals the normalized
        /// prof_nombres_apellidos value. Returns null when the key is absent, its value is null, or
        /// it normalizes to an empty string.
        /// </summary>
        static Persona MedicoDe(Dictionary<string, object> valores)
        {
            object vm;
            if (!valores.TryGetValue("prof_nombres_apellidos", out vm) || vm == null) return null;
            string n = Txt.Norm(Convert.ToString(vm));
            if (n == "") return null;
            return System.Linq.Enumerable.FirstOrDefault(Cat.Personal, delegate(Persona p) { return Txt.Norm(p.Nombre) == n; });
        }

        // Imagen escaneada de la firma manuscrita, anclada y dimensionada al rango indicado, a media altura.
        static void PonerFirma(object hoja, string rango, string archivo)
        {
            // With no signature file, the signature block keeps whatever the template holds.
            if (archivo == null) return;
            // Any COM failure here is swallowed, so a missing or unreadable image never stops
            // generation.
            try
            {
                object celda = G(hoja, "Range", rango);
                float x = Convert.ToSingle(G(celda, "Left"));
                float y = Convert.ToSingle(G(celda, "Top"));
                float w = Convert.ToSingle(G(celda, "Width"));
                float h = Convert.ToSingle(G(celda, "Height"));
                // Inserts the image embedded rather than linked, at its original size (-1 width
                // and height), at the range's top-left corner.
                object pic = C(G(hoja, "Shapes"), "AddPicture", archivo, 0, -1, x, y, -1, -1);
                // With the aspect ratio locked, each size change below rescales the other
                // dimension too.
                S(pic, "LockAspectRatio", -1);
                S(pic, "Height", h - 4f);
                // Fits the image inside the range less 4 pt. For a 120x30 pt range and an 800x100
                // image, the height becomes 26 and the width 208. Since 208 exceeds 116, the width
                // drops to 116 and the height follows to 14.5.
                if (Convert.ToSingle(G(pic, "Width")) > w - 4f) S(pic, "Width", w - 4f);
                // Centers the image in the range. Continuing the example, left = x + (120-116)/2 =
                // x+2 and top = y + (30-14.5)/2 = y+7.75.
                S(pic, "Left", x + (w - Convert.ToSingle(G(pic, "Width"))) / 2f);
                S(pic, "Top", y + (h - Convert.ToSingle(G(pic, "Height"))) / 2f);
                S(pic, "Name", "FirmaMedico");
            }
            catch { }
        }

        /// <summary>Ejecuta la generación copiando primero la plantilla a un archivo privado
        /// temporal. Si falla por un error COM transitorio (p. ej. 0x800706BE), reintenta tras
        /// 2,5/5 s, hasta tres intentos.</summary>
        static void Reintentar(string plantilla, Action<string> accion)
        {
            // The loop ends only by returning after a successful action or by rethrowing; intento
            // counts attempts from 1.
            for (int intento = 1; ; intento++)
            {
                // Each attempt gets its own GUID-named copy, so no attempt opens a file left from
                // a previous one.
                string local = Path.Combine(Path.GetTempPath(), "CALNEVEX_plantilla_" + Guid.NewGuid().ToString("N") + ".xlsx");
                try
                {
                    File.Copy(plantilla, local, true);
                    accion(local);
                    return;
                }
                catch (Exception ex)
                {
                    string m = ex.ToString();
                    // A failure counts as transient if the full exception text, which includes
                    // inner exceptions, contains one of the four listed codes. It also counts if
                    // the direct inner exception is a COMException. The single-pass routines
                    // rethrow with the real cause as InnerException, so any COMException cause
                    // qualifies.
                    bool transito = m.Contains("0x800706BE") || m.Contains("0x800706BA") || m.Contains("0x80010105") || m.Contains("0x80010108") || ex.InnerException is System.Runtime.InteropServices.COMException;
                    // The third failure, or any non-transient one, propagates with its original
                    // stack trace.
                    if (intento >= 3 || !transito) throw;
                    // Waits 2500 ms after the first attempt and 5000 ms after the second.
                    System.Threading.Thread.Sleep(2500 * intento);
                }
                finally { try { File.Delete(local); } catch { } }
            }
        }

        /// <summary>
        /// paso is updated before each risky step, so the wrapped error names the step that failed.
        /// </summary>
        static void GenerarUnaVez(string plantilla, Dictionary<string, object> valores, Dictionary<string, string> medidasPorRiesgo, string empresa, string rutaFicha, string rutaCertificado, DocQr qr)
        {
            // If this yields null, Excel's automation class is not registered on the machine.
            Type t = Type.GetType("Excel.Application") ?? Type.GetTypeFromProgID("Excel.Application");
            if (t == null) throw new Exception("Microsoft Excel no está instalado en esta computadora.");
            object app = null;
            object wb = null;
            string paso = "abrir Excel";
            try
            {
                app = Activator.CreateInstance(t);
                // Excel runs hidden and without dialogs, because nobody is there to answer a
                // prompt.
                S(app, "Visible", false); S(app, "DisplayAlerts", false); S(app, "ScreenUpdating", false);
                try { S(app, "AutomationSecurity", 3); } catch { }   // macros deshabilitadas
                // Turns off workbook events so template event handlers do not run while cells are
                // filled.
                S(app, "EnableEvents", false);
                paso = "abrir plantilla";
                // Opens with UpdateLinks 0 and ReadOnly true; the copy is never saved, and results
                // leave only as PDF.
                wb = C(G(app, "Workbooks"), "Open", plantilla, 0, true);   // solo lectura
                // Manual calculation prevents a recalculation after every cell write; automatic
                // calculation is restored before export.
                paso = "cálculo manual"; S(app, "Calculation", -4135);   // manual
                paso = "nombres"; object names = G(wb, "Names");
                // The 2-3 sheet is kept because the risk-factor measures go into its column N.
                paso = "hoja 2-3"; object hoja2 = G(G(wb, "Worksheets"), "Item", H2);

                // Mapa del diseñador (nombre|hoja|celda) para campos sin nombre definido en Excel.
                string archivoMapa = Path.Combine(Path.GetDirectoryName(Plantilla), "Plantilla_FEMO_mapa.txt");
                // Map lines are key|sheet|cell, with keys matched case-insensitively. A line
                // without exactly three parts is ignored, and for a duplicate key the first line
                // wins. Without the file, every field falls back to defined names.
                Dictionary<string, string[]> mapa = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(archivoMapa))
                {
                    foreach (string l in File.ReadAllLines(archivoMapa, System.Text.Encoding.UTF8))
                    {
                        string[] p = l.Split('|');
                        if (p.Length == 3 && !mapa.ContainsKey(p[0])) mapa[p[0]] = p;
                    }
                }
                // Caches worksheet objects by name, so repeated fields on the same sheet reuse one
                // COM reference.
                Dictionary<string, object> hojas = new Dictionary<string, object>();
                Func<string, object> Hoja = delegate(string nom)
                {
                    object h;
                    if (!hojas.TryGetValue(nom, out h)) { h = G(G(wb, "Worksheets"), "Item", nom); hojas[nom] = h; }
                    return h;
                };

                // -------- campos --------
                paso = "llenar campos";
                foreach (KeyValuePair<string, object> kv in valores)
                {
                    // Null values and the id_consulta key are never written.
                    if (kv.Value == null || kv.Key == "id_consulta") continue;
                    // A blank text value leaves the template's own cell content in place, while a
                    // DateTime is always written.
                    if (!(kv.Value is DateTime) && Convert.ToString(kv.Value).Trim() == "") continue;
                    // Each field is independent. A key with neither a map entry nor a defined name
                    // makes Names.Item throw and is silently skipped.
                    try
                    {
                        object celda;
                        string[] loc;
                        // A map entry takes precedence over a defined name with the same key.
                        if (mapa.TryGetValue(kv.Key, out loc))
                            celda = G(Hoja(loc[1]), "Range", loc[2]);   // coordenada del diseñador
                        else
                        {
                            // For a multi-cell named range, only its top-left cell receives the
                            // value.
                            object cells = G(G(C(names, "Item", kv.Key), "RefersToRange"), "Cells");
                            celda = G(cells, "Item", 1, 1);
                        }
                        // A DateTime becomes an OADate serial, for example 1 Jan 2024 00:00
                        // becomes 45292. The cell's number format must show it as a date, and
                        // other values go in unchanged.
                        S(celda, "Value2", kv.Value is DateTime ? (object)((DateTime)kv.Value).ToOADate() : kv.Value);
                    }
                    catch { }
                }

                // -------- Factores de riesgo: medida recomendada, en la misma fila --------
                paso = "medidas";
                // With no measures, the risk-factor rows keep the template text.
                if (medidasPorRiesgo != null)
                {
                    foreach (KeyValuePair<string, string> m in medidasPorRiesgo)
                    {
                        // A risk factor whose row cannot be found is skipped without affecting the
                        // others.
                        try
                        {
                            int fila;
                            string[] loc;
                            // The row comes from the factor's key plus "_act1". A map address
                            // yields all its digits joined, so "H27" gives 27; otherwise the
                            // defined name's row is used. The measure always lands on the 2-3
                            // sheet, whatever sheet the map names.
                            if (mapa.TryGetValue(m.Key + "_act1", out loc))
                                fila = int.Parse(new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(loc[2], char.IsDigit))));
                            else
                                fila = Convert.ToInt32(G(G(C(names, "Item", m.Key + "_act1"), "RefersToRange"), "Row"));
                            // Writes the measure into column N of that same row.
                            S(G(hoja2, "Range", "N" + fila), "Value2", m.Value);
                        }
                        catch { }
                    }
                }
                // -------- Logo de la empresa --------
                string logoE = Cat.Logo(empresa);
                // Without a company logo file, the template's images stay.
                if (logoE != null)
                {
                    // The logo is replaced only on the first sheet and on the certificate.
                    foreach (string hLogo in new string[] { H1, HC })
                        PonerLogo(G(G(wb, "Worksheets"), "Item", hLogo), logoE);
                }

                // -------- Firma escaneada del médico (imagen manuscrita, pegada y anclada al bloque de firma) --------
                string firmaF = FirmaEscaneada.Archivo(MedicoDe(valores));
                // PonerFirma returns without change when the resolved file is null, which covers
                // an unmatched physician only if Archivo yields null for one.
                PonerFirma(G(G(wb, "Worksheets"), "Item", H3), "AN68:AS68", firmaF);   // bloque de firma de la hoja 3-de-3
                PonerFirma(G(G(wb, "Worksheets"), "Item", HC), "W32:AB32", firmaF);    // bloque de firma del certificado

                // -------- recalcular y exportar --------
                paso = "recalcular";
                // Restores automatic calculation (-4105) and forces a full recalculation, so
                // formulas fed by the written cells are current before export.
                S(app, "Calculation", -4105); C(app, "CalculateFull");
                // Cada hoja de la ficha se ajusta a una sola página, centrada horizontalmente.
                paso = "formato de página";
                // A page-setup failure is ignored, and the export then uses the template's own
                // settings.
                try
                {
                    // Page-setup changes are batched with PrintCommunication off; the finally
                    // block turns it back on even after an error.
                    S(app, "PrintCommunication", false);
                    foreach (string hoja in new string[] { H1, H2, H3, HC })
                    {
                        object ps = G(G(G(wb, "Worksheets"), "Item", hoja), "PageSetup");
                        // Zoom must be false for FitToPagesWide and FitToPagesTall to take effect.
                        S(ps, "Zoom", false);
                        S(ps, "FitToPagesWide", 1);
                        S(ps, "FitToPagesTall", 1);
                        S(ps, "CenterHorizontally", true);
                    }
                }
                catch { }
                finally { try { S(app, "PrintCommunication", true); } catch { } }
                // Creates the output folder, which has no effect if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(rutaFicha));
                object cert = G(G(wb, "Worksheets"), "Item", HC);
                // Hides the certificate so the workbook-wide PDF leaves it out.
                paso = "ocultar certificado"; S(cert, "Visible", 0);   // la ficha no lo incluye
                // Type 0 is PDF, and the whole workbook's visible sheets are exported.
                paso = "exportar ficha"; C(wb, "ExportAsFixedFormat", 0, rutaFicha);
                // The certificate is made visible again so it can be exported on its own.
                S(cert, "Visible", -1);
                if (rutaCertificado != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(rutaCertificado));
                    // The QR is added after the record form is exported, so only the certificate
                    // carries it.
                    paso = "código QR"; PonerQr(app, G(G(wb, "Worksheets"), "Item", HC), qr);
                    paso = "exportar certificado"; object celdaQ = G(G(wb, "Worksheets"), "Item", HC); C(celdaQ, "ExportAsFixedFormat", 0, rutaCertificado);
                }
            }
            catch (Exception ex)
            {
                // Por reflexión, los errores COM llegan envueltos en TargetInvocationException.
                Exception causa = (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ? ex.InnerException : ex;
                // The message names the failing step, and the cause stays as InnerException, which
                // Reintentar inspects to decide on a retry.
                throw new Exception("Excel (" + paso + "): " + causa.Message, causa);
            }
            finally
            {
                // Closes without saving, quits, releases the COM objects, then collects garbage.
                // This finalizes the remaining wrappers so the Excel process can end.
                try { if (wb != null) C(wb, "Close", false); } catch { }
                try { if (app != null) C(app, "Quit"); } catch { }
                if (wb != null && System.Runtime.InteropServices.Marshal.IsComObject(wb)) System.Runtime.InteropServices.Marshal.ReleaseComObject(wb);
                if (app != null && System.Runtime.InteropServices.Marshal.IsComObject(app)) System.Runtime.InteropServices.Marshal.ReleaseComObject(app);
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
        }

        // ================= BRIGADISTAS: ficha y certificado =================
        public static string PlantillaBrigadista
        {
            // Resolved like Plantilla, but this file has its own mandatory map beside it.
            get { return Path.Combine(Cfg.CarpetaSistema, "Plantillas", "Plantilla_Brigadista.xlsx"); }
        }

        /// <summary>
        /// Same flow as Generar, without risk-factor measures.
        /// </summary>
        public static void GenerarBrigadista(Dictionary<string, object> valores, string empresa, string rutaFicha, string rutaCertificado, DocQr qr = null)
        {
            if (!File.Exists(PlantillaBrigadista))
                throw new FileNotFoundException("No se encuentra la plantilla de la ficha de brigadistas:" + Environment.NewLine + PlantillaBrigadista);
            Reintentar(PlantillaBrigadista, delegate(string local)
            {
                BrigadistaUnaVez(local, valores, empresa, rutaFicha, rutaCertificado, qr);
            });
            FirmaElectronica.AlGuardar(rutaFicha);
            if (rutaCertificado != null) FirmaElectronica.AlGuardar(rutaCertificado);
        }

        /// <summary>
        /// Differs from GenerarUnaVez in several ways. The map is required, and fields come only
        /// from it and go only onto the BF sheet. Only the BF sheet is exported, rather than the
        /// whole workbook. A {LUGAR} placeholder is also replaced.
        /// </summary>
        static void BrigadistaUnaVez(string plantilla, Dictionary<string, object> valores, string empresa, string rutaFicha, string rutaCertificado, DocQr qr)
        {
            Type t = Type.GetType("Excel.Application") ?? Type.GetTypeFromProgID("Excel.Application");
            if (t == null) throw new Exception("Microsoft Excel no está instalado en esta computadora.");
            object app = null;
            object wb = null;
            string paso = "abrir Excel";
            try
            {
                app = Activator.CreateInstance(t);
                S(app, "Visible", false); S(app, "DisplayAlerts", false); S(app, "ScreenUpdating", false);
                try { S(app, "AutomationSecurity", 3); } catch { }
                S(app, "EnableEvents", false);
                paso = "abrir plantilla"; wb = C(G(app, "Workbooks"), "Open", plantilla, 0, true);   // solo lectura
                paso = "cálculo manual"; S(app, "Calculation", -4135);
                object hoja1 = G(G(wb, "Worksheets"), "Item", BF);   // Ficha brigadistas
                object hoja2 = G(G(wb, "Worksheets"), "Item", BC);     // Certificado de aptitud

                // Mapa nombre|hoja|celda.
                string raiz = Path.GetDirectoryName(PlantillaBrigadista);
                Dictionary<string, string> mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // ReadAllLines throws when the map file is missing, which aborts the attempt.
                foreach (string l in File.ReadAllLines(Path.Combine(raiz, "Plantilla_Brigadista_mapa.txt"), System.Text.Encoding.UTF8))
                {
                    string[] p = l.Split('|');
                    // Only the cell address is kept; the sheet part of each line is ignored
                    // because every field goes to BF.
                    if (p.Length == 3 && !mapa.ContainsKey(p[0])) mapa[p[0]] = p[2];
                }

                paso = "llenar campos";
                foreach (KeyValuePair<string, object> kv in valores)
                {
                    if (kv.Value == null || kv.Key == "id_consulta") continue;
                    if (!(kv.Value is DateTime) && Convert.ToString(kv.Value).Trim() == "") continue;
                    string dir;
                    // A key without a map entry is skipped, since there is no defined-name
                    // fallback here.
                    if (!mapa.TryGetValue(kv.Key, out dir)) continue;
                    try
                    {
                        // Writing to MergeArea fills a merged block as a whole. If that fails, the
                        // value goes straight to the addressed range, and a second failure is
                        // ignored.
                        object celda = G(G(hoja1, "Range", dir), "MergeArea");
                        S(celda, "Value2", kv.Value is DateTime ? (object)((DateTime)kv.Value).ToOADate() : kv.Value);
                    }
                    catch { try { S(G(hoja1, "Range", dir), "Value2", kv.Value is DateTime ? (object)((DateTime)kv.Value).ToOADate() : kv.Value); } catch { } }
                }

                // Logo: en el certificado se reemplaza la imagen de la hoja; en la ficha, salvo en
                // modo EMPRESA, la imagen de la cabecera de página, con un alto tope de 42 pt.
                string logo = Cat.Logo(empresa);
                if (logo != null)
                {
                    PonerLogo(hoja2, logo);
                    // The page-header picture of the form is replaced unless Cat.ModoLogo is
                    // "EMPRESA".
                    if (Cat.ModoLogo != "EMPRESA")
                    {
                        try
                        {
                            S(app, "PrintCommunication", false);
                            object pic = G(G(hoja1, "PageSetup"), "LeftHeaderPicture");
                            // The height is read before the file is swapped. Heights above 42 pt
                            // are capped: 60 becomes 42 and 30 stays 30. A zero height is left
                            // untouched.
                            float altoOriginal = Convert.ToSingle(G(pic, "Height"));
                            S(pic, "Filename", logo);
                            S(pic, "LockAspectRatio", -1);
                            if (altoOriginal > 0f) S(pic, "Height", Math.Min(altoOriginal, 42f));
                        }
                        catch { }
                        finally { try { S(app, "PrintCommunication", true); } catch { } }
                    }
                }
                foreach (object h2 in new object[] { hoja1, hoja2 })
                {
                    // Replaces {LUGAR} anywhere inside cell text on both sheets; a sheet without
                    // it is unaffected.
                    try { C(G(h2, "Cells"), "Replace", "{LUGAR}", CodigosDoc.Lugar(), 2); } catch { }   // xlPart
                }

                string firmaF = FirmaEscaneada.Archivo(MedicoDe(valores));
                PonerFirma(hoja1, "AB49:AF49", firmaF);
                PonerFirma(hoja2, "A36:D38", firmaF);
                paso = "recalcular";
                S(app, "Calculation", -4105); C(app, "CalculateFull");
                Directory.CreateDirectory(Path.GetDirectoryName(rutaFicha));
                // Exports only the form sheet.
                paso = "exportar ficha"; C(hoja1, "ExportAsFixedFormat", 0, rutaFicha);
                if (rutaCertificado != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(rutaCertificado));
                    // The QR goes on the certificate after the form has been exported.
                    paso = "código QR"; PonerQr(app, hoja2, qr);
                    paso = "exportar certificado"; C(hoja2, "ExportAsFixedFormat", 0, rutaCertificado);
                }
            }
            catch (Exception ex)
            {
                Exception causa = (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ? ex.InnerException : ex;
                throw new Exception("Excel (" + paso + "): " + causa.Message, causa);
            }
            finally
            {
                try { if (wb != null) C(wb, "Close", false); } catch { }
                try { if (app != null) C(app, "Quit"); } catch { }
                if (wb != null && System.Runtime.InteropServices.Marshal.IsComObject(wb)) System.Runtime.InteropServices.Marshal.ReleaseComObject(wb);
                if (app != null && System.Runtime.InteropServices.Marshal.IsComObject(app)) System.Runtime.InteropServices.Marshal.ReleaseComObject(app);
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>QR del certificado como imagen del pie de página derecho, con el número del
        /// documento y el código de verificación en el pie izquierdo.</summary>
        static void PonerQr(object app, object hoja, DocQr qr)
        {
            // Without QR data, the certificate keeps the template's footer.
            if (qr == null) return;
            string png = Path.Combine(Path.GetTempPath(), "calnevex_qr_" + qr.Numero + ".png");
            // The Bitmap is disposed right after it is written as PNG.
            using (System.Drawing.Bitmap bmp = Qr.Imagen(qr.Texto, 10)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            object ps = G(hoja, "PageSetup");
            // El pie no se escala con el documento.
            try { S(ps, "ScaleWithDocHeaderFooter", false); } catch { }
            object img = G(ps, "RightFooterPicture");
            S(img, "Filename", png);
            S(img, "LockAspectRatio", -1);
            S(img, "Height", 80f);
            // The &G header code displays the footer picture set above.
            S(ps, "RightFooter", "&G");
            // Metadatos en el mismo pie del QR: &8 y &7 son los tamaños de fuente.
            S(ps, "LeftFooter", "&8Documento N.\u00BA " + qr.Numero + "    \u00B7    C\u00F3digo de verificaci\u00F3n: " + qr.Firma
                + "\n&7Escanee el QR con el celular para ver los datos. Autenticidad: Servicio M\u00e9dico Ocupacional (CALNEVEX \u203A Verificar documento).");
            // Raises the bottom margin to at least 96 pt so the 80 pt QR fits. For example, 72
            // becomes 96, while 110 is kept.
            double pieActual = Convert.ToDouble(G(ps, "BottomMargin"));
            if (pieActual < 96d) S(ps, "BottomMargin", 96d);   // en puntos
            // The footer sits 10 pt from the bottom edge of the page.
            S(ps, "FooterMargin", 10d);
        }

        /// <summary>Coloca el logo real SIN ESTIRARLO: se busca la forma "LogoEmpresa" o, si no,
        /// la primera imagen de la banda superior de la hoja; se borra y el logo nuevo se pega
        /// en su lugar con su proporción (LockAspectRatio), el alto de la anterior y, como
        /// máximo, su ancho.</summary>
        static void PonerLogo(object hoja, string archivo)
        {
            try
            {
                // Errors anywhere below leave the sheet unchanged.
                object formas = G(hoja, "Shapes");
                int n = Convert.ToInt32(G(formas, "Count"));
                // marcador: PRIORIDAD — Name=="LogoEmpresa" y, si no, una imagen con Top < 160 pt.
                object marcador = null;
                // The first pass looks for the name this method gives its own insert, so a
                // replaced logo is found again on a later call.
                for (int z = 1; z <= n && marcador == null; z++)
                {
                    object sh = C(formas, "Item", z);
                    if (Convert.ToString(G(sh, "Name")) == "LogoEmpresa") marcador = sh;
                }
                // Runs only when no shape is named LogoEmpresa: it takes the first picture (type
                // 13 or 11) whose top is above 160 pt.
                for (int i = 1; i <= n && marcador == null; i++)
                {
                    object f = C(formas, "Item", i);
                    int tipo = Convert.ToInt32(G(f, "Type"));   // msoPicture(13) / msoLinkedPicture(11)
                    if ((tipo == 13 || tipo == 11) && Convert.ToSingle(G(f, "Top")) < 160f) marcador = f;
                }
                if (marcador == null) return;
                // The geometry is captured before the old shape is deleted.
                float x = Convert.ToSingle(G(marcador, "Left"));
                float y = Convert.ToSingle(G(marcador, "Top"));
                float cw = Convert.ToSingle(G(marcador, "Width"));
                float ch = Convert.ToSingle(G(marcador, "Height"));
                C(marcador, "Delete");

                // The logo is inserted embedded at its original size, then resized.
                object nuevo = C(formas, "AddPicture", archivo, 0, -1, x, y, -1, -1);
                S(nuevo, "LockAspectRatio", -1);
                S(nuevo, "Height", ch);
                // The logo takes the old height, and the width shrinks if too wide. For a 150x50
                // box and a 900x150 logo, the width becomes 300 at height 50, then 150 with height
                // 25.
                if (Convert.ToSingle(G(nuevo, "Width")) > cw) S(nuevo, "Width", cw);
                // Aligns to the old top-left corner without centering.
                S(nuevo, "Left", x); S(nuevo, "Top", y);
                S(nuevo, "Name", "LogoEmpresa");
            }
            catch { /* si la forma no existe o no se puede manipular, se deja la plantilla como está */ }
        }
    }
}
