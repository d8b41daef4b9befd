using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Calnevex;
using Xunit;

namespace Calnevex.Tests
{
    /// <summary>Excel lists read through OLE DB and mail through Outlook: jobs 26, 27, 37, 46, 59, 60
    /// and 61 of JOBS.md. Workbooks are made by the test (BaseTests.Xlsx); on Linux the Outlook
    /// stand-in leaves each message as an .eml file, which the tests read.</summary>
    public class ImportCorreoTests
    {
        static KeyValuePair<string, object[][]> H(string hoja, params object[][] filas) { return new KeyValuePair<string, object[][]>(hoja, filas); }

        // The drafts Outlook kept since 'desde' that mention 'texto'.
        static List<string> Borradores(DateTime desde, string texto)
        {
            string dir = Path.Combine(Path.GetTempPath(), "CALNEVEX-Outlook", "Borradores");
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.eml").Where(f => File.GetLastWriteTime(f) >= desde)
                .Select(f => File.ReadAllText(f, Encoding.UTF8)).Where(t => t.Contains(texto)).ToList() : new List<string>();
        }

        static int Adjuntos(string eml) { return eml.Split(new[] { "Content-Disposition: attachment" }, StringSplitOptions.None).Length - 1; }

        // The user at the screen answers "Yes" to each message box the action raises.
        static void Contestar(Action accion)
        {
            using (var t = new Timer { Interval = 200 })
            {
                t.Tick += (s, e) => { var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal); if (f != null) f.DialogResult = DialogResult.Yes; };
                t.Start();
                accion();
            }
        }

        // An accident with three days of leave saved as FormEvento saves it, its report and the
        // leave notice to HR that the event window's "Notificar a TTHH" prepares.
        static Registro Accidente(Paciente pa, Persona medico, out string informe)
        {
            var r = Sst.TE.Nuevo("");
            r.Set("Cédula", pa.Cedula); r.Set("Trabajador", pa.Nombre.ToUpperInvariant()); r.Set("Sexo", pa.Sexo);
            r.Set("Puesto de Trabajo", pa.Puesto); r.Set("Departamento", pa.Area); r.Set("Empresa", pa.Empresa);
            r.Set("Tipo de Evento", Sst.ACC); r.Set("Fecha del evento", DateTime.Today);
            r.Set("Mecanismo", "Caida al mismo nivel"); r.Set("Parte Afectada", "Mano derecha");
            r.Set("Genera Ausentismo", "SÍ"); r.Set("Días Reposo", 3d);
            r.Set("INICIO DESCANSO", DateTime.Today); r.Set("FIN DESCANSO", Sst.FinReposo(DateTime.Today, 3));
            r.Set("Estado del Evento", "Abierto");
            var ev = Sst.TE.Filas[Sst.GuardarEvento(r, true)];
            informe = Informes.Accidente(ev, medico);
            Envios.NotificarDescanso(null, ev["Cédula"], ev["Trabajador"], "ACCIDENTE LABORAL / DESDE DIA 2  HASTA ALTA / PAGO 25%",
                ev.Fecha("INICIO DESCANSO"), ev.Fecha("FIN DESCANSO"), ev.Num("Días Reposo"), ev["Tipo de Evento"], "evento " + ev.Clave, ev.Clave);
            return ev;
        }

        // A system whose ships' catalogue (as FormRegistroEmbarque keeps it) has one ship, with two
        // sailors assigned to it in the payroll.
        static void Flota()
        {
            Sistema.Nuevo();
            using (var cn = Db.Abrir()) Db.GuardarCatalogo(cn, Tripulacion.CATALOGO, new List<string[]> { new[] { "B/P RIBERA" } });
            foreach (var t in new[] { new[] { "0912345678", "Loor Vera", "Pedro José" }, new[] { "1712345678", "Cedeño Ruiz", "Juan Carlos" } })
            {
                Sistema.Trabajador(t[0], t[1], t[2]);
                var n = Srv.FilaNomina(t[0]).Copia();
                n.Set("PUESTO_TRABAJO", "MARINERO"); n.Set("DEPARTAMENTO", "B/P RIBERA");
                Db.Guardar(n, false);
            }
        }

        // A signing certificate as the doctor gets it: a legacy .p12 (the kind Mono reads), made with openssl.
        static string P12(string titular, string clave)
        {
            string d = Path.Combine(Path.GetTempPath(), "p12_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            foreach (string a in new[] { "req -x509 -newkey rsa:2048 -nodes -days 30 -subj \"/CN=" + titular + "\" -keyout k.pem -out c.pem",
                                         "pkcs12 -export -legacy -in c.pem -inkey k.pem -out firma.p12 -passout pass:" + clave })
                using (var p = Process.Start(new ProcessStartInfo("openssl", a) { WorkingDirectory = d, UseShellExecute = false, RedirectStandardError = true }))
                { p.StandardError.ReadToEnd(); p.WaitForExit(); }
            return Path.Combine(d, "firma.p12");
        }

        // job 37: the SST lists come from the LISTAS_SST sheet of the Excel; an accident saved with
        // leave gives its report and the leave notice to HR as a draft with the PDF
        [Fact]
        public void Sst_ListasDelExcelInformeYNotificacion()
        {
            Persona ap = Sistema.Nuevo();
            var pa = Sistema.Trabajador("0945678123", "Ríos Mena", "Jorge");
            string xlsm = BaseTests.Xlsx(".xlsm", H("LISTAS_SST",
                new object[] { "Tipo de Evento", "Mecanismo", "Parte Afectada", "Causa externa CIE-10", "DESTINO", "Estado", "Reporte IESS", "Naturaleza", "FERIADOS" },
                new object[] { "Accidente de Trabajo", "Caida al mismo nivel", "Mano derecha", "W01 Caida", "Hospital IESS", "Abierto", "SI", "Parcial", 46000d },
                new object[] { "Incidente", "Corte", "Cabeza", "W26 Corte", null, "Cerrado - Alta Médica", "NO", null, "25/12/2026" }));
            DateTime desde = DateTime.Now.AddSeconds(-1);

            Assert.Equal(2, Cat.ImportarListasSst(xlsm));
            Sst.RecargarListas();
            string informe;
            var ev = Accidente(pa, ap, out informe);

            Assert.Equal(new List<string> { "Caida al mismo nivel", "Corte" }, Sst.Lista("Mecanismo"));
            Assert.Equal(new List<string> { "Accidente de Trabajo", "Incidente" }, Sst.ListaO("Tipo", Sst.TiposDef));
            Assert.Subset(Sst.Feriados(), new HashSet<DateTime> { DateTime.FromOADate(46000), new DateTime(2026, 12, 25) });
            string texto = Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(informe));
            Assert.Contains(ev.Clave, texto);
            Assert.Contains("Mano derecha", texto);
            string eml = Borradores(desde, "0945678123").Single();
            Assert.Contains("Destinatarios que tendría: tthh@demo.example", eml);
            Assert.Contains(ev.Clave + "_NotificacionDescanso.pdf", eml);
            Assert.Equal(1, Adjuntos(eml));

            // The event window's "Informe en PDF" writes the same report and tells of no failure,
            // with the leave extended by a citation after the window opened.
            File.Delete(informe);
            using (var f = new FormEvento(ev, null))
                Sistema.Ventanas(() => { f.Show();
                    Sst.GuardarSeguimiento(ev.Clave, DateTime.Today, "En Seguimiento", "", DateTime.Today.AddDays(3), 2, DateTime.Today.AddDays(5), "", "cita", "");
                    f.Controls.OfType<Button>().Single(b => b.Text == "Informe en PDF").PerformClick(); });
            Assert.Contains(Seg.F(DateTime.Today.AddDays(4)) + "  /", Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(informe)));
        }

        // job 37: a LISTAS_SST sheet with only its header is refused and nothing is stored
        [Fact]
        public void Sst_ListasSinFilasNoSeCargan()
        {
            Sistema.Nuevo();
            string xlsm = BaseTests.Xlsx(".xlsm", H("LISTAS_SST", new object[] { "Tipo de Evento", "Mecanismo" }));
            var ex = Assert.Throws<Exception>(() => Cat.ImportarListasSst(xlsm));
            Assert.StartsWith("El archivo no tiene la hoja LISTAS_SST con datos", ex.Message);
            Assert.Empty(Db.LeerCatalogo("LISTAS_SST"));
        }

        // job 46: the TEST DROGAS / TEST DE ALCOHOL sheets come in (header below a title, a cédula
        // that lost its leading zero, a row known only by name, mg/L written with a comma), and a
        // second import of the same file adds nothing
        [Fact]
        public void Pruebas_ImportaLasHojasDeDrogasYAlcohol()
        {
            Sistema.Nuevo();
            Sistema.Trabajador("0912345678", "Loor Vera", "Pedro José");
            Sistema.Trabajador("1712345678", "Cedeño Ruiz", "Juan Carlos");
            string f = BaseTests.Xlsx(".xlsx",
                H("TEST DROGAS", new object[] { "REGISTRO DE PRUEBAS 2026" }, new object[0],
                    new object[] { "CEDULA", "COLABORADOR", "PUESTO", "AREA", "EMPRESA", "RESULTADO", "FECHA", "OBSERVACIONES", "DERIVADO", "REINSERTADO" },
                    new object[] { 912345678d, "LOOR VERA PEDRO JOSÉ", null, null, null, "POSITIVO", 46300d, "THC positivo", "SI" },
                    new object[] { null, "CEDEÑO RUIZ JUAN CARLOS", null, null, null, "NEGATIVO", "02/12/2026" },
                    new object[] { "0912345678", "LOOR VERA PEDRO JOSÉ", null, null, null, "Muestra insuficiente", "03/12/2026", "Tomada a bordo del barco" }),
                H("TEST DE ALCOHOL",
                    new object[] { "CEDULA", "COLABORADOR", "PUESTO", "AREA", "EMPRESA", "RESULTADO", "FECHA", "DERIVADO", "REINSERTADO", "OBSERVACIONES" },
                    new object[] { "1712345678", "CEDEÑO RUIZ JUAN CARLOS", null, null, null, "0,25 mg/L", 46301d, "SI" }));

            string r = Pruebas.Importar(f);

            Assert.StartsWith("Filas leídas: 4\nImportadas: 4\n", r);
            var t = Db.T("PruebasDeteccion").Filas;
            Assert.Equal("POSITIVO", t["PDT-IMP-D-0912345678-" + DateTime.FromOADate(46300).ToString("yyyyMMdd")]["RESULTADO"]);
            Assert.Equal("SI", t["PDT-IMP-D-0912345678-" + DateTime.FromOADate(46300).ToString("yyyyMMdd")]["DERIVADO"]);
            Assert.Equal("NEGATIVO", t["PDT-IMP-D-1712345678-20261202"]["RESULTADO"]);
            var nv = t["PDT-IMP-D-0912345678-20261203"];
            Assert.Equal(new[] { Pruebas.ResultadosDroga[3], "" }, new[] { nv["RESULTADO"], nv["SUSTANCIAS"] });
            var a = t["PDT-IMP-A-1712345678-" + DateTime.FromOADate(46301).ToString("yyyyMMdd")];
            Assert.Equal(new object[] { "POSITIVO", 0.25 }, new object[] { a["RESULTADO"], a.Num("VALOR") });
            Assert.StartsWith("Filas leídas: 4\nImportadas: 0\nYa estaban (no se duplicaron): 4", Pruebas.Importar(f));
        }

        // job 60: the fleet's Excel list (sheet found by its cédula column, ship names matched to the
        // catalogue, a ship not in it offered as new) becomes movements; saving it again adds none
        [Fact]
        public void RegistroEmbarque_ListaDeFlotaDesdeExcel()
        {
            Flota();
            string f = BaseTests.Xlsx(".xlsx", H("Leeme", new object[] { "Aviso de Flota" }),
                H("ZARPES", new object[] { "AVISO DE FLOTA - DICIEMBRE" },
                    new object[] { "N°", "CÉDULA", "TRIPULANTE", "BARCO", "FECHA ZARPE", "MOVIMIENTO" },
                    new object[] { 1d, 912345678d, "LOOR VERA PEDRO", "RIBERA", 46366d, "ZARPE" },
                    new object[] { 2d, "1712345678", "CEDEÑO RUIZ JUAN", "B/P GAVIOTA", "12/12/2026", "ARRIBO" }));
            var barcos = Tripulacion.Barcos();
            List<string> nuevos; string hoja;

            string texto = Tripulacion.LeerExcel(f, barcos, out nuevos, out hoja);
            barcos.AddRange(nuevos);
            var lineas = Tripulacion.Leer(texto, barcos, "", DateTime.Today, Tripulacion.EMBARQUE);

            Assert.Equal(new object[] { "ZARPES", "B/P GAVIOTA" }, new object[] { hoja, nuevos.Single() });
            Assert.Equal(new[] { 2, 0 }, Tripulacion.Guardar(lineas, Tripulacion.IMPORTADO, ""));
            var p = Tripulacion.DeCedula("0912345678").Single();
            Assert.Equal(new object[] { Tripulacion.EMBARQUE, "B/P RIBERA", DateTime.FromOADate(46366).Date }, new object[] { p["MOVIMIENTO"], p["BARCO"], Tripulacion.FechaMov(p).Date });
            var c = Tripulacion.DeCedula("1712345678").Single();
            Assert.Equal(new object[] { Tripulacion.DESEMBARQUE, "B/P GAVIOTA", new DateTime(2026, 12, 12) }, new object[] { c["MOVIMIENTO"], c["BARCO"], Tripulacion.FechaMov(c).Date });
            Assert.Equal(new[] { 0, 2 }, Tripulacion.Guardar(lineas, Tripulacion.IMPORTADO, ""));
        }

        // job 59: the crew dashboard (one aboard, one without movements), its PDF and CSV, and the
        // state mailed with the PDF attached
        [Fact]
        public void Tripulacion_PanelPdfCsvYCorreo()
        {
            Flota();
            Tripulacion.Guardar(Tripulacion.Leer("0912345678", Tripulacion.Barcos(), "B/P RIBERA", DateTime.Today, Tripulacion.EMBARQUE), Tripulacion.MANUAL, "");
            DateTime desde = DateTime.Now.AddSeconds(-1);

            Tripulacion.Sincronizar();
            var filas = Tripulacion.Calcular();
            string pdf = Tripulacion.InformePdf(filas, "");
            string csv = Tripulacion.Csv(filas, "Tripulación");
            CambiosBarco.CorreoEstado(null, filas, "flota@demo.example", "", "Estado médico de tripulantes", true);

            Assert.Equal(new[] { Tripulacion.EMBARCADO, Tripulacion.SIN_REGISTRO }, filas.OrderBy(x => x.Cedula).Select(x => x.Estado));
            Assert.True(File.Exists(pdf));
            Assert.Contains("B/P RIBERA;B/P RIBERA;Loor Vera Pedro José;0912345678;MARINERO;EMBARCADO;", File.ReadAllText(csv));
            string eml = Borradores(desde, "Destinatarios que tendría: flota@demo.example").Single();
            Assert.Contains("<b>2 tripulante(s)</b>", eml);
            Assert.Equal(1, Adjuntos(eml));
            Assert.Contains("filename=\"Tripulacion_", eml);
        }

        // job 61: a definitive change of ship updates the payroll, waits in the list for HR and goes
        // to HR in one mail per company, marked as sent
        [Fact]
        public void CambiosBarco_DefinitivoVaATalentoHumano()
        {
            Flota();
            DateTime desde = DateTime.Now.AddSeconds(-1);

            CambiosBarco.Aplicar("1712345678", "B/P GAVIOTA", "EMB-1");
            var pendientes = CambiosBarco.Pendientes();
            int correos = CambiosBarco.CorreoTalentoHumano(null, pendientes);

            Assert.Equal("B/P GAVIOTA", Srv.FilaNomina("1712345678")["DEPARTAMENTO"]);
            var c = pendientes.Single();
            Assert.Equal(new[] { "B/P RIBERA", "B/P GAVIOTA" }, new[] { c["DE"], c["A"] });
            Assert.Equal(1, correos);
            string eml = Borradores(desde, "1712345678").Single();
            Assert.Contains("Destinatarios que tendría: tthh@demo.example", eml);
            Assert.True(Seg.HayFecha(CambiosBarco.Todos.Single().Fecha("ENVIADO")));
        }

        // job 61: a payroll import that already brings the new ship confirms the change
        [Fact]
        public void CambiosBarco_NominaQueYaTraeElBarcoNuevoLoConfirma()
        {
            Flota();
            CambiosBarco.Aplicar("1712345678", "B/P GAVIOTA", "");
            string f = BaseTests.Xlsx(".xlsx", H("Nomina",
                new object[] { "CÉDULA", "APELLIDOS Y NOMBRES", "CARGO", "DEPARTAMENTO", "EMPRESA" },
                new object[] { "1712345678", "CEDEÑO RUIZ JUAN CARLOS", "MARINERO", "B/P GAVIOTA", "INDUSTRIAS DEMO S.A." }));
            var h = ImportNomina.Leer(f, "Nomina");
            var mapa = ImportNomina.Proponer(h.Encabezados);

            Assert.True(CambiosBarco.RevisarNomina(null, h, mapa, File.GetLastWriteTime(f)));
            ImportNomina.Importar(h, mapa, "", false);
            CambiosBarco.DespuesDeImportarNomina();

            Assert.Empty(CambiosBarco.Pendientes());
            Assert.Equal(CambiosBarco.ACTUALIZADO, CambiosBarco.Todos.Single()["ESTADO"]);
        }

        // job 27: a referral asks Statistics for the appointment; once scheduled, HR is told the
        // hours away and the patient's WhatsApp link carries the appointment; marked as sent
        [Fact]
        public void Derivacion_SolicitudAvisoATthhYWhatsApp()
        {
            Sistema.Nuevo();
            var pa = Sistema.Trabajador("0956781234", "Paz Mora", "Elena");
            var d = Db.T("Derivaciones").Nuevo(Db.NuevaClave("DER-"));
            d.Set("FECHA_SOLICITUD", DateTime.Today); d.Set("CEDULA", pa.Cedula); d.Set("NOMBRE_COMPLETO", pa.Nombre.ToUpperInvariant());
            d.Set("MOTIVO_SALIDA", "INTERCONSULTA MÉDICA"); d.Set("ESPECIALIDAD", "TRAUMATOLOGÍA"); d.Set("DIAGNOSTICO", "S62 FRACTURA");
            d.Set("TELEFONO", "099 123 4567"); d.Set("ESTADO", "PENDIENTE");
            Db.Guardar(d, false);
            DateTime desde = DateTime.Now.AddSeconds(-1);
            Seg.CorreoEstadistica(d);

            var a = Db.T("Derivaciones").Filas[d.Clave].Copia();
            DateTime cita = DateTime.Today.AddDays(3);
            a.Set("ESTADO", "AGENDADO"); a.Set("FECHA_CITA", cita); a.Set("HORA_CITA", new TimeSpan(9, 30, 0));
            a.Set("HORA_SALIDA", new TimeSpan(8, 0, 0)); a.Set("HORA_RETORNO", new TimeSpan(12, 0, 0));
            a.Set("HOSPITAL_ASIGNADO", "HOSPITAL IESS QUITO SUR");
            Db.Guardar(a, false);
            Seg.CorreoTalentoHumano(a);
            string wa = Seg.EnlaceWhatsApp(a);
            Contestar(() => FormDerivaciones.WhatsApp(null, a));

            var correos = Borradores(desde, pa.Cedula);
            Assert.Single(correos, c => c.Contains("solicito agendamiento"));
            Assert.Single(correos, c => c.Contains("Se comunica el agendamiento") && c.Contains("tthh@demo.example") && c.Contains(">4 h</td>"));
            Assert.StartsWith("https://wa.me/593991234567?text=", wa);
            string msg = Uri.UnescapeDataString(wa.Substring(wa.IndexOf('=') + 1));
            Assert.Contains("*FECHA DE CITA:* " + cita.ToString("dd/MM/yyyy"), msg);
            Assert.Contains("*HOSPITAL:* HOSPITAL IESS QUITO SUR", msg);
            Assert.Equal("ENVIADO", Db.T("Derivaciones").Filas[d.Clave]["NOTIFICACION_WA"]);
        }

        // job 27: WhatsApp needs the appointment date and a phone number of at least 9 digits
        [Fact]
        public void Derivacion_WhatsAppSinCitaOSinTelefonoNoSeArma()
        {
            Sistema.Nuevo();
            var d = Db.T("Derivaciones").Nuevo("DER-1");
            d.Set("CEDULA", "0956781234"); d.Set("TELEFONO", "2345678");
            Assert.Equal("La derivación todavía no tiene fecha de cita.", Assert.Throws<Exception>(() => FormDerivaciones.WhatsApp(null, d)).Message);
            d.Set("FECHA_CITA", DateTime.Today);
            Assert.Equal("El paciente no tiene un número de teléfono válido.", Assert.Throws<Exception>(() => Seg.EnlaceWhatsApp(d)).Message);
        }

        // job 26: the patient's documents are listed, one is signed with the doctor's .p12 (registered
        // on the first signature) and only the one without diagnosis may go to the company
        [Fact]
        public void Expediente_DocumentoFirmadoConP12()
        {
            Persona ap = Sistema.Nuevo();
            var pa = Sistema.Trabajador("0967812345", "Vera Paz", "Marco");
            string informe;
            Accidente(pa, ap, out informe);
            // a document of another worker whose ID begins with this one's is not his
            string otro = Path.Combine(Cfg.CarpetaDocs, "Consultas", pa.Cedula + "9_CertificadoReposo.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(otro)); File.WriteAllText(otro, "%PDF-1.4");
            var docs = Expediente.Documentos(pa.Cedula);
            FirmaElectronica.P12Prueba = P12("PEREZ PRUEBA ANA MARIA", "clave123");
            FirmaElectronica.ClavePrueba = "clave123";
            try { Contestar(() => FirmaElectronica.FirmarDocumento(null, informe)); }
            finally { FirmaElectronica.P12Prueba = null; FirmaElectronica.ClavePrueba = null; FirmaElectronica.Olvidar(); }

            Assert.Equal(2, docs.Count);
            Assert.Equal(new[] { false, true }, new[] { informe, docs.Single(x => x.FullName != informe).FullName }.Select(Envios.ParaEmpresa));
            var firma = PdfFirma.Verificar(File.ReadAllBytes(informe)).Single();
            Assert.True(firma.Valida);
            Assert.Contains("PEREZ PRUEBA ANA MARIA", firma.Firmante);
            Assert.Equal("PEREZ PRUEBA ANA MARIA", FirmaElectronica.Registrado("AP")[1]);
        }

        // job 26: a wrong .p12 password registers nothing
        [Fact]
        public void FirmaP12_ClaveIncorrectaNoRegistra()
        {
            Persona ap = Sistema.Nuevo();
            FirmaElectronica.P12Prueba = P12("PEREZ PRUEBA ANA MARIA", "clave123");
            FirmaElectronica.ClavePrueba = "otra";
            try { Assert.Equal("La clave del certificado no es correcta.", Assert.ThrowsAny<Exception>(() => FirmaElectronica.Configurar(null, ap)).Message); }
            finally { FirmaElectronica.P12Prueba = null; FirmaElectronica.ClavePrueba = null; }
            Assert.Null(FirmaElectronica.Registrado("AP"));
        }
    }
}
