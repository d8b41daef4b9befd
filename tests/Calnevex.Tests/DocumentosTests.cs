/*
 * Tests for the PDFs the system issues and the rules behind them: QR codes and verification
 * numbers, scanned signatures, ticked options and the risk fields of the ficha. The PDFs are
 * checked as text: Texto undoes the PDF string escapes, Firmas counts the masked images that
 * signatures produce, and Marcada finds an "X" drawn before a label. ElegirFirma makes a
 * transparent PNG and registers it as a person's scanned signature through
 * FirmaEscaneada.ImagenPrueba. Each test first calls Sistema.Nuevo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Calnevex;
using Xunit;

namespace Calnevex.Tests
{
    /// <summary>The documents (PDF with QR and scanned signature) of jobs 5, 16, 19, 20, 25, 33, 34, 46,
    /// 62-64 and 67, and the rules they rest on (Qr, FirmaEscaneada, FichaCampos, PruebasDocs.Conducta).</summary>
    public class DocumentosTests
    {
        /// <summary>
        /// The text is read byte for byte as Windows-1252, so an escaped byte turns back into its
        /// accented letter; for example, octal 351 is byte 0xE9, which is é.
        /// </summary>
        static readonly Encoding Win = Encoding.GetEncoding(1252);

        // Pdf writes its text uncompressed, non-ASCII as octal escapes: undo them to read it.
        static string Texto(string pdf)
        {
            // A backslash followed by three octal digits becomes that single byte. A backslash
            // before "(", ")" or another backslash leaves just the escaped character.
            return Regex.Replace(Win.GetString(File.ReadAllBytes(pdf)), @"\\([0-7]{3}|[()\\])",
                m => m.Groups[1].Value.Length == 3 ? Win.GetString(new[] { (byte)Convert.ToInt32(m.Groups[1].Value, 8) }) : m.Groups[1].Value);
        }
        // Scanned signatures are the only images drawn with a transparency mask.
        static int Firmas(string texto) { return Regex.Matches(texto, "/SMask ").Count; }
        // DocFormato.Opciones draws "X" in the box right before a ticked label.
        static bool Marcada(string texto, string etiqueta) { return Regex.IsMatch(texto, @"\(X\) Tj ET\nBT [^\n]*?\(" + Regex.Escape(etiqueta) + @"\) Tj"); }

        /// <summary>
        /// The 300×100 ARGB bitmap gets a transparent background with one navy curve, so the PNG
        /// has an alpha channel. That alpha is what makes the signature come out with an /SMask.
        /// </summary>
        static void ElegirFirma(Persona p)
        {
            string png = Path.Combine(Path.GetTempPath(), "firma_" + Guid.NewGuid().ToString("N") + ".png");
            using (var b = new Bitmap(300, 100, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(b)) { g.Clear(Color.Transparent); g.DrawBezier(new Pen(Color.Navy, 4), 10, 80, 80, 0, 200, 100, 290, 20); }
                b.Save(png, ImageFormat.Png);
            }
            // FirmaEscaneada.Elegir runs with ImagenPrueba pointing at this file. The finally
            // clears it even if Elegir throws, so later tests are not affected.
            FirmaEscaneada.ImagenPrueba = png;
            try { FirmaEscaneada.Elegir(null, p); } finally { FirmaEscaneada.ImagenPrueba = null; }
        }

        [Fact]
        public void Guia_DeInicio_EsUnPdfConSusPasos()
        {
            // The start guide must contain the licence activation step; the match ignores case.
            Sistema.Nuevo();
            string pdf = Guia.Generar(Path.Combine(Cfg.CarpetaSistema, "guia.pdf"), "");
            Assert.Contains("Activar la licencia", Texto(pdf), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void FirmaEscaneada_ElegidaEnAdministracion_SaleSoloSobreLaLineaDelMedico()
        {
            Persona ap = Sistema.Nuevo();
            ElegirFirma(ap);
            // The administration form is shown and DoEvents runs so its grids fill. The grid is
            // the one whose tenth column is "Firma escaneada", and AP's row, found by column 2,
            // must show "Sí".
            using (var f = new FormAdministracion())
            {
                f.Show(); Application.DoEvents();
                DataGridView g = Controles(f).OfType<DataGridView>().First(x => x.Columns.Count > 9 && x.Columns[9].HeaderText == "Firma escaneada");
                Assert.Equal("Sí", g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[2].Value) == "AP").Cells[9].Value);
            }
            var pa = Sistema.Trabajador("0912345678", "Vera Mora", "Luis Alberto");
            var orden = new DatosOrden { Numero = "OS-1", Motivo = "Trámite personal" };
            // An exit order signed by the doctor with a scan carries exactly one signature image.
            Assert.Equal(1, Firmas(Texto(Docs.OrdenSalida(pa, orden, ap, Docs.Ruta("OrdenesSalida", "con_firma")))));

            // The doctor attended as a patient by a colleague without a scan: her name on the
            // worker's line gets no signature.
            var otro = new Persona { Nombre = "Ríos Ruiz Carlos", Cargo = "MEDICO", Iniciales = "CR" };
            // Another doctor with no scan attends a patient who has the first doctor's name. Zero
            // signatures show that the scan follows the professional's line, not a matching name.
            Cat.Personal.Add(otro);
            var ella = new Paciente { Cedula = "0911111111", Nombre = ap.Nombre, Empresa = "INDUSTRIAS DEMO S.A." };
            Assert.Equal(0, Firmas(Texto(Docs.OrdenSalida(ella, orden, otro, Docs.Ruta("OrdenesSalida", "paciente_medica")))));
        }

        /// <summary>
        /// Walks all nested controls depth first, each control before its children.
        /// </summary>
        static IEnumerable<Control> Controles(Control c) { foreach (Control h in c.Controls) { yield return h; foreach (var n in Controles(h)) yield return n; } }

        [Fact]
        public void Baja_ArchivaLaFirmaEscaneadaYNoSaleMas()
        {
            Sistema.Nuevo();
            var otro = new Persona { Nombre = "Ríos Ruiz Carlos", Cargo = "MEDICO", Iniciales = "CR" };
            ElegirFirma(otro);
            // Choosing a scan stores its file path in the config key FIRMA_IMG_ plus the initials.
            Assert.Equal(FirmaEscaneada.Archivo(otro), Db.LeerConfig("FIRMA_IMG_CR"));
            Bajas.DarDeBaja(otro, "Renuncia");
            Assert.Null(FirmaEscaneada.Archivo(new Persona { Iniciales = "cr" }));
            // After the discharge, the config value is emptied and exactly one CR_*.png is left in
            // Archivo/Firmas_bajas.
            Assert.Equal("", Db.LeerConfig("FIRMA_IMG_CR"));
            Assert.Single(Directory.GetFiles(Path.Combine(Cfg.CarpetaSistema, "Archivo", "Firmas_bajas"), "CR_*.png"));
        }

        [Fact]
        public void DeLinea_SoloLineasDeProfesional()
        {
            Persona ap = Sistema.Nuevo();
            // Only the line that DocFormato.Medico builds resolves to the person. The bare name
            // and the prefix with no name both give null.
            Assert.Same(ap, FirmaEscaneada.DeLinea(DocFormato.Medico(ap)[0]));
            Assert.Null(FirmaEscaneada.DeLinea(ap.Nombre));                 // same name on a worker's line
            Assert.Null(FirmaEscaneada.DeLinea("Dr(a). "));                 // DocFormato.Medico(null)
        }

        [Fact]
        public void OrdenDeSalida_SuNumeroYCodigoImpresosSeVerifican()
        {
            Persona ap = Sistema.Nuevo();
            var pa = Sistema.Trabajador("0923456789", "Cedeño Íñiguez", "María José");
            // Half a day of leave; the number, motive and person must come out in the PDF.
            string pdf = Docs.OrdenSalida(pa, new DatosOrden { Numero = "OS-7", Motivo = "Cita en el IESS", Dias = 0.5 }, ap, Docs.Ruta("OrdenesSalida", "os7"));
            string t = Texto(pdf);
            Assert.Contains("Cedeño Íñiguez María José", t);
            // The printed number has the form CALNEVEX-, six digits, "-", five word characters;
            // the code is 14 characters of capitals, digits and hyphens.
            string num = Regex.Match(t, @"Documento N\.º (CALNEVEX-\d{6}-\w{5})").Groups[1].Value;
            string cod = Regex.Match(t, @"Código de verificación: ([A-Z0-9-]{14})").Groups[1].Value;
            // Verification takes the number and the code joined by a space. The summary keeps the
            // motive upper-cased, so "Cita en el IESS" becomes "CITA EN EL IESS".
            var v = Verificacion.Verificar(num + " " + cod);
            Assert.True(v.Valido, v.Titulo);
            Assert.Contains("Motivo: CITA EN EL IESS", v.R["RESUMEN"]);
        }

        [Fact]
        public void TextoDelQr_SeVerificaYSuMatrizCabeEnElDocumento()
        {
            Sistema.Nuevo();
            // ~600 bytes with accents, as Verificacion's longest texts.
            var lineas = Enumerable.Range(1, 9).Select(i => "Línea " + i + ": Peña Íñiguez José Ángel · diagnóstico ñandú");
            // Nine accented lines give between 560 and 700 UTF-8 bytes, and the issued text must
            // still verify.
            DocQr q = Verificacion.Emitir("PRUEBA", "K-1", "0912345678", "Peña José", lineas);
            Assert.InRange(Encoding.UTF8.GetByteCount(q.Texto), 560, 700);
            Assert.True(Verificacion.Verificar(q.Texto).Valido);

            bool[,] m = Qr.Generar(q.Texto);
            int n = m.GetLength(0);
            Assert.Equal(n, m.GetLength(1));
            // The side is 17 + 4·version, so it is always 1 mod 4; version 10, for example, gives
            // 57.
            Assert.Equal(1, n % 4);                                          // 17 + 4·version
            // No quiet zone: finder patterns sit in three corners, with the light separator after them.
            foreach (var (f, c) in new[] { (0, 0), (0, n - 7), (n - 7, 0) })
                Assert.True(m[f, c] && m[f + 6, c + 6] && !m[f + 1, c + 1] && m[f + 3, c + 3]);
            // Row 0, column 7 is the light separator just right of the top-left finder pattern.
            Assert.False(m[0, 7]);
            // The Excel image is the same code with a 4-module quiet zone.
            using (Bitmap b = Qr.Imagen(q.Texto, 2))
            {
                // Imagen with scale 2 adds a 4-module quiet zone on each side, so its width is
                // (n+8)·2 pixels.
                Assert.Equal((n + 8) * 2, b.Width);
                // Module (row 10, column 20) lands at pixel x = (20+4)·2 = 48, y = (10+4)·2 = 28.
                // A dark module must have brightness below 0.5.
                Assert.Equal(m[10, 20], b.GetPixel((20 + 4) * 2, (10 + 4) * 2).GetBrightness() < 0.5f);
            }
        }

        [Fact]
        public void Receta_PdfConMedicamentosYFirma()
        {
            Persona ap = Sistema.Nuevo();
            ElegirFirma(ap);
            var pa = Sistema.Trabajador("0934567890", "Zambrano Paz", "Ana Lucía");
            var items = new List<ItemReceta> { new ItemReceta { Cantidad = 10, Producto = "PARACETAMOL", Nombre = "Paracetamol 500 mg", Indicacion = "1 cada 8 horas" } };
            // A one-item prescription for the patient, signed by the doctor who chose a scan. The
            // PDF must list the drug, name the patient and carry one signature.
            Registro rec = Farmacia.CrearReceta(pa, null, items, "", ap, "R51", "CEFALEA", "");
            string t = Texto(Farmacia.RecetaPdf(rec));
            Assert.Contains("Paracetamol 500 mg", t);
            Assert.Contains("Zambrano Paz Ana Lucía", t);
            Assert.Equal(1, Firmas(t));
        }

        [Fact]
        public void CertificadoEmbarque_ConResultadoYFirma()
        {
            Persona ap = Sistema.Nuevo();
            var pa = Sistema.Trabajador("0945678901", "Mendoza León", "Jorge");
            // A fit result with the first entry of ResultadosEmbarque must print the fit text and
            // the doctor's line "Dr(a). " plus the name.
            string pdf = Informes.CertificadoEmbarque(pa, true, "BARCO UNO", Embarques.ResultadosEmbarque[0], "", "", "Hidratación.", ap, null);
            string t = Texto(pdf);
            Assert.Contains("BUEN ESTADO DE SALUD - APTO PARA EMBARCAR", t);
            Assert.Contains("Dr(a). " + ap.Nombre, t);
        }

        [Fact]
        public void Consulta_DocumentosRegeneradosConservanSuNumero()
        {
            Persona ap = Sistema.Nuevo();
            var pa = Sistema.Trabajador("0956789012", "Loor Vélez", "Pedro");
            Registro h = Srv.NuevaCita(pa, "MORBILIDAD", "DM", ap, null, new Dictionary<string, object>());
            h.Set("DIAGNÓSTICO / DESCRIPCIÓN", "LUMBALGIA"); h.Set("¿REPOSO?", "SI"); h.Set("DÍAS REPOSO", 2d);
            h.Set("INICIO REPOSO", DateTime.Today); h.Set("FIN REPOSO", DateTime.Today.AddDays(1));
            var res = Srv.CerrarConsulta(h, ap);
            // The closed consultation's PDFs include the sick-leave certificate, and its document
            // number is read from it.
            string cert = res.Pdfs.First(p => p.EndsWith("_CertificadoReposo.pdf"));
            string antes = Regex.Match(Texto(cert), @"Documento N\.º (\S+)").Groups[1].Value;
            // FormExpediente.Regenerar writes the certificate again at the same path.
            string otra = Docs.CertificadoReposo(Srv.PacienteDeCita(h), h, ap, Docs.Ruta("Consultas", pa.Cedula + "_" + h.Clave + "_CertificadoReposo"));
            // The path built from cédula, consultation key and suffix is the same file, and it
            // must keep the earlier document number.
            Assert.Equal(cert, otra);
            Assert.Contains("Documento N.º " + antes, Texto(otra));
            Assert.Contains("Loor Vélez Pedro", Texto(otra));
        }

        [Fact]
        public void PermisoDeDieta_PdfFirmadoPorQuienLoRegistra()
        {
            Persona ap = Sistema.Nuevo();
            ElegirFirma(ap);
            var pa = Sistema.Trabajador("0967890123", "Castro Ibarra", "Rosa");
            Registro r = PermisosEspeciales.Nuevo(PermisosEspeciales.DIETA, pa);
            r.Set("DETALLE", "HIPOSÓDICA"); r.Set("HASTA", DateTime.Today.AddDays(5));
            PermisosEspeciales.Guardar(r);
            string t = Texto(PermisosEspeciales.Pdf(r, PermisosEspeciales.ModoLista()));
            Assert.Contains("HIPOSÓDICA", t);
            // The permit carries one signature: that of the person who chose a scan in this test.
            Assert.Equal(1, Firmas(t));
        }

        [Fact]
        public void CertificadoExterno_NotificacionATthhSinDiagnostico()
        {
            Sistema.Nuevo();
            var pa = Sistema.Trabajador("0978901234", "Paredes Solís", "Iván");
            Registro c = CertExternos.T.Nuevo(Farmacia.NuevaClave("CEX-"));
            c.Set("CEDULA", pa.Cedula); c.Set("COLABORADOR", pa.Nombre); c.Set("EMPRESA", pa.Empresa); c.Set("EMISOR", "IESS");
            c.Set("FECHA_INICIO", DateTime.Today); c.Set("FECHA_FIN", DateTime.Today.AddDays(2)); c.Set("DIAGNOSTICO", "GASTROENTERITIS");
            CertExternos.Guardar(c, null);
            // What «Notificar a TTHH (sin diagnóstico)» does: the PDF goes attached to an Outlook draft.
            DateTime antes = DateTime.Now.AddSeconds(-1);
            // The notification PDF is written under Notificaciones; Single requires it to be the
            // only PDF there.
            Envios.NotificarDescanso(null, c["CEDULA"], c["COLABORADOR"], "CERTIFICADO MÉDICO EXTERNO", c.Fecha("FECHA_INICIO"), c.Fecha("FECHA_FIN"),
                c.Num("DIAS"), "Certificado externo IESS", "certificado externo " + c.Clave, c.Clave);
            string pdf = Directory.GetFiles(Path.Combine(Cfg.CarpetaDocs, "Notificaciones"), "*.pdf", SearchOption.AllDirectories).Single();
            string t = Texto(pdf);
            Assert.Contains("Paredes Solís Iván", t);
            Assert.Contains("Documento N.º CALNEVEX-", t);
            // The diagnosis saved on the external certificate must not appear in the notification.
            Assert.DoesNotContain("GASTROENTERITIS", t);
            var borrador = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "CALNEVEX-Outlook", "Borradores")).GetFiles("*.eml")
                .Where(f => f.LastWriteTime >= antes).Single();
            // The draft written after 'antes' must name the attached PDF.
            Assert.Contains(Path.GetFileName(pdf), File.ReadAllText(borrador.FullName));
        }

        [Fact]
        public void PruebaDeDrogas_ActaConsentimientoYCertificadosConLaConducta()
        {
            Persona ap = Sistema.Nuevo();
            var pa = Sistema.Trabajador("0989012345", "Ortiz Núñez", "Raúl");
            Registro r = Pruebas.T.Nuevo(Farmacia.NuevaClave("PDT-"));
            r.Set("CEDULA", pa.Cedula); r.Set("COLABORADOR", pa.Nombre); r.Set("EMPRESA", pa.Empresa);
            r.Set("TIPO", Pruebas.DROGAS); r.Set("FECHA", DateTime.Today); r.Set("MOTIVO", "ALEATORIA");
            r.Set("RESULTADO", "POSITIVO"); r.Set("SUSTANCIAS", "THC (marihuana)"); r.Set("CONSENTIMIENTO", "ACEPTO");
            // A confirmatory laboratory and SUSPENSION "SI" must show up as ticked options in the
            // certificates, next to the two chosen conducts.
            r.Set("CONFIRMATORIA", "Laboratorio Central"); r.Set("SUSPENSION", "SI");
            r.Set("CONDUCTAS", Pruebas.TRABAJO_SOCIAL + ", " + Pruebas.TTHH);
            Pruebas.Guardar(r);

            Assert.Contains("Laboratorio Central", Texto(Pruebas.Acta(r)));
            Assert.Contains("ACEPTO realizar la prueba", Texto(PruebasDocs.Consentimiento(r)));
            List<string> certs = PruebasDocs.Certificados(r);
            Assert.Equal(2, certs.Count);
            foreach (string c in certs)
            {
                string t = Texto(c);
                Assert.True(Marcada(t, "Prueba confirmatoria en laboratorio") && Marcada(t, "Suspensión de actividad de riesgo")
                            && Marcada(t, Pruebas.TRABAJO_SOCIAL) && Marcada(t, Pruebas.TTHH));
                // Options not chosen, such as "Ninguna", referral and exit order, must stay
                // unticked.
                Assert.False(Marcada(t, "Ninguna") || Marcada(t, "Derivación al programa / tratamiento") || Marcada(t, Pruebas.ORDEN_SALIDA));
            }
            // The verification row for the result certificate lists the conduct in its summary.
            // Summary lines are cut at 70 characters, so only the start of the list is matched.
            Assert.Contains(Db.T(Verificacion.TABLA).Filas.Values, d => d["CLAVE_DOC"] == r.Clave && d["TIPO"] == "CERT_RES_DROGAS"
                && d["RESUMEN"].Contains("Conducta: Prueba confirmatoria en laboratorio, Suspensión de"));       // lines are cut at 70
        }

        [Fact]
        public void Conducta_SinAccionesEsNinguna()
        {
            Sistema.Nuevo();
            Registro r = Pruebas.T.Nuevo("PDT-X");
            r.Set("DERIVADO", "NO"); r.Set("CONDUCTAS", "");
            // With no referral and no conducts, the conduct list is just "Ninguna".
            Assert.Equal(new List<string> { "Ninguna" }, PruebasDocs.Conducta(r));
        }

        [Fact]
        public void FichaCampos_RiesgosDeLaMatrizYDeVigilancia()
        {
            Sistema.Nuevo();
            var codigos = FichaCampos.Riesgos.Select(x => x[0]).ToList();
            // Every risk code used by a surveillance program must exist in FichaCampos.Riesgos,
            // whose second column has six distinct groups.
            Assert.DoesNotContain(VigilanciaSalud.Programas.SelectMany(p => p.Riesgos), c => !codigos.Contains(c));
            Assert.Equal(6, FichaCampos.Riesgos.Select(x => x[1]).Distinct().Count());
            Cat.MatrizRiesgos = new List<string[]> { new[] { "SOLDADOR", "3", "Soldadura", "riesgo_quimico_humos", "Mascarilla" } };
            var f = new Ficha();
            // The position "Soldador" matches the matrix row "SOLDADOR" despite the case. One risk
            // is loaded, its field riesgo_quimico_humos_act3 is ticked, and a risk not in the row
            // stays "".
            Assert.Equal(1, Ficha.CargarRiesgosPuesto(f, "Soldador", true));
            Assert.True(f.X("riesgo_quimico_humos_act3"));
            Assert.Equal("", f.S("riesgo_fisico_ruido_act3"));
        }
    }
}
