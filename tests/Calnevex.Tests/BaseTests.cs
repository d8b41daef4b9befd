/*
 * Tests that build a base from the seed folder, protect it with a key, back it up, and fill it
 * from spreadsheets the test writes itself. Xlsx writes a minimal OpenXML package by hand: the
 * content types, the package relationship, the workbook, its relationships and one worksheet part
 * per sheet, all numbered by the sheet's position. Strings become inline-string cells and doubles
 * become number cells, so each test chooses whether a cédula or date arrives as text or as a
 * number. The tests pass no path to Db, Cat, Cfg or Respaldo after CrearBaseVacia or
 * Sistema.Nuevo, so each one works on the system that its setup call left in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Calnevex;
using Xunit;

namespace Calnevex.Tests
{
    /// <summary>The base and its data: jobs 1, 4 (base key), 65, 66 and 70 of JOBS.md.</summary>
    public class BaseTests
    {
        /// <summary>
        /// The folder name carries eight hex characters of a new GUID, so each test gets a folder
        /// with no base in it; CrearBaseVacia throws IOException if a base is already there.
        /// </summary>
        static string Carpeta() { return Path.Combine(Path.GetTempPath(), "CALNEVEX_PRUEBA_" + Guid.NewGuid().ToString("N").Substring(0, 8)); }

        static string Semilla { get { return Path.Combine(Sistema.Raiz, "semilla"); } }

        /// <summary>An .xlsx (several sheets, inline strings; a double is written as a number cell),
        /// as a spreadsheet program saves it.</summary>
        internal static string Xlsx(string ext, params KeyValuePair<string, object[][]>[] hojas)
        {
            // The extension only changes the file name, so callers can ask for ".xlsm" and still
            // get the same package contents.
            string f = Path.Combine(Path.GetTempPath(), "base_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
            // This is the relationships namespace, used both for the r: prefix in workbook.xml and
            // as the base of the officeDocument and worksheet relationship types.
            const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // Returns the rest of a <c> element after its r attribute. A double is written with
            // the invariant culture, so 33007.0 becomes <v>33007</v> and never takes a decimal
            // comma. Anything else is escaped text, so the string "0912345678" keeps its leading
            // zero.
            Func<object, string> celda = v => v is double ? "><v>" + ((double)v).ToString(System.Globalization.CultureInfo.InvariantCulture) + "</v>"
                : " t=\"inlineStr\"><is><t>" + System.Security.SecurityElement.Escape(Convert.ToString(v)) + "</t></is>";
            // Sheet k is named sheetk+1.xml and linked as rIdk+1, and the workbook and both
            // relationship lists are built from the same index, so these names stay in step.
            var partes = new List<string[]>
            {
                new[] { "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    string.Concat(hojas.Select((h, k) => "<Override PartName=\"/xl/worksheets/sheet" + (k + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>" },
                new[] { "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + R + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>" },
                new[] { "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + R + "\"><sheets>" +
                    string.Concat(hojas.Select((h, k) => "<sheet name=\"" + h.Key + "\" sheetId=\"" + (k + 1) + "\" r:id=\"rId" + (k + 1) + "\"/>")) + "</sheets></workbook>" },
                new[] { "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    string.Concat(hojas.Select((h, k) => "<Relationship Id=\"rId" + (k + 1) + "\" Type=\"" + R + "/worksheet\" Target=\"worksheets/sheet" + (k + 1) + ".xml\"/>")) + "</Relationships>" }
            };
            // Row i is written as r=i+1, and cell j takes its reference from Cat.ColLetra(j+1)
            // plus the row. A null cell writes nothing but does not shift the cells after it, and
            // an empty row still writes its <row>.
            for (int k = 0; k < hojas.Length; k++)
                partes.Add(new[] { "xl/worksheets/sheet" + (k + 1) + ".xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" +
                    string.Concat(hojas[k].Value.Select((fila, i) => "<row r=\"" + (i + 1) + "\">" + string.Concat(fila.Select((v, j) => v == null ? "" :
                        "<c r=\"" + Cat.ColLetra(j + 1) + (i + 1) + "\"" + celda(v) + "</c>")) + "</row>")) + "</sheetData></worksheet>" });
            // Each entry's writer is disposed before the next entry is created, and the archive is
            // disposed before the path is returned, so the file is complete when a reader opens
            // it.
            using (var z = ZipFile.Open(f, ZipArchiveMode.Create))
                foreach (var p in partes)
                    using (var w = new StreamWriter(z.CreateEntry(p[0]).Open())) w.Write(p[1]);
            return f;
        }

        static KeyValuePair<string, object[][]> Hoja(string nombre, params object[][] filas) { return new KeyValuePair<string, object[][]>(nombre, filas); }

        // job 1: --crear-base-vacia builds a base from semilla/ whose catalogues load
        [Fact]
        public void CrearBaseVacia_CargaLosCatalogosDeLaSemilla()
        {
            string dir = Carpeta();
            string resumen = Instalacion.CrearBaseVacia(dir, Semilla);
            // The summary reports the number of CIE10 codes taken from the seed.
            Assert.Contains("CIE10: 6", resumen);
            Assert.True(File.Exists(Path.Combine(dir, "Datos", "calnevex_datos.accdb")));
            // The order matters: the key is prepared before Db.Inicializar opens the base, and
            // Cat.Cargar reads the catalogues from it.
            Assert.True(ClaveBase.Preparar(null));
            Db.Inicializar();
            Cat.Cargar();
            Assert.Contains("CONSULTAS DISPENSARIO", Cat.Tipos);
            Assert.Equal("M54.5", Cat.Cie10PorDiag["LUMBAGO NO ESPECIFICADO"]);
            Assert.Contains(Cat.Dependencias, d => d == "IESS");
            Assert.Empty(Db.T("Historial").Filas);
            // an existing base is never overwritten
            Assert.Throws<IOException>(() => Instalacion.CrearBaseVacia(dir, Semilla));
        }

        // job 4: Preparar protects a new base with its own key; a backup copy keeps the password
        [Fact]
        public void Preparar_ProtegeLaBaseYUnaCopiaGuardaLaClave()
        {
            // The summary is ignored here; Cfg.RutaBase is read next, so the test depends on this
            // call having pointed it at the new base.
            Instalacion.CrearBaseVacia(Carpeta(), Semilla);
            string ruta = Cfg.RutaBase;
            Assert.True(ClaveBase.SinClave(ruta));
            // a key file that cannot be written leaves the base without a password
            string archivo = (string)typeof(ClaveBase).GetMethod("Archivo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { ruta });
            // A directory at that path makes writing the key fail.
            Directory.CreateDirectory(archivo);
            Assert.ThrowsAny<Exception>(() => ClaveBase.Preparar(null));
            // After the failure, the base must still open without a password, so a key that was
            // never saved cannot lock it.
            Assert.True(ClaveBase.SinClave(ruta));
            Directory.Delete(archivo);
            Assert.True(ClaveBase.Preparar(null));
            string clave = ClaveBase.Leer();
            Assert.Equal(ClaveBase.Largo, clave.Length);
            Assert.False(ClaveBase.SinClave(ruta));
            // The saved key opens the base and a newly generated one does not, so the password
            // really is the saved key.
            Assert.True(ClaveBase.Abre(ruta, clave));
            Assert.False(ClaveBase.Abre(ruta, ClaveBase.Generar()));
            // Respaldo.Hacer copies the protected file, so the copy opens with the same key.
            string copia = Respaldo.Hacer("prueba");
            Assert.False(ClaveBase.SinClave(copia));
            Assert.True(ClaveBase.Abre(copia, clave));
            // with the key saved, a second start does not protect it again
            Assert.True(ClaveBase.Preparar(null));
            Assert.Equal(clave, ClaveBase.Leer());
        }

        // job 66: the daily backup goes to Datos/Respaldos once a day
        [Fact]
        public void Respaldo_CopiaDiariaEnDatosRespaldos()
        {
            Instalacion.CrearBaseVacia(Carpeta(), Semilla);
            string hecho = Respaldo.HacerSiFalta();
            // The backup is named after today's date, e.g. calnevex_datos_2026-05-14.accdb, and it
            // has the same size as the base it copies.
            Assert.Equal(Path.Combine(Cfg.CarpetaSistema, "Datos", "Respaldos", "calnevex_datos_" + DateTime.Today.ToString("yyyy-MM-dd") + ".accdb"), hecho);
            Assert.Equal(new FileInfo(Cfg.RutaBase).Length, new FileInfo(hecho).Length);
            // On the same day a second call finds that backup and returns null.
            Assert.Null(Respaldo.HacerSiFalta());
        }

        // job 65: payroll import from Excel: new, updated and no-longer-listed workers
        [Fact]
        public void ImportNomina_NuevosActualizadosEInactivados()
        {
            Sistema.Nuevo();
            Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            Sistema.Trabajador("1712345678", "Mora Paz", "Ana Lucía");
            // A title row comes before the header, so the header is at zero-based row 1. The first
            // birth date is an Excel serial number and the second is text, while the second cédula
            // arrives as a number.
            string f = Xlsx(".xlsx", Hoja("Nomina",
                new object[] { "NÓMINA DE PERSONAL" },
                new object[] { "CÉDULA", "APELLIDOS Y NOMBRES", "CARGO", "EMPRESA", "FECHA DE NACIMIENTO" },
                new object[] { "0912345678", "LOOR VERA JUAN CARLOS", "SUPERVISOR", "INDUSTRIAS DEMO S.A.", 33007.0 },
                new object[] { 1798765432.0, "CEDEÑO RUIZ MARÍA JOSÉ", "ANALISTA", "INDUSTRIAS DEMO S.A.", "14/05/1995" }));
            Assert.Equal(new List<string> { "Nomina" }, ImportNomina.Hojas(f));
            var h = ImportNomina.Leer(f, "Nomina");
            Assert.Equal(1, h.FilaEncabezado);
            var mapa = ImportNomina.Proponer(h.Encabezados);

            // 0912345678 is updated, 1798765432 is new, and 1712345678 is missing from the sheet
            // and is expected to become INACTIVO.
            var r = ImportNomina.Importar(h, mapa, "", true);

            Assert.Equal(new[] { 1, 1, 1 }, new[] { r.Nuevos, r.Actualizados, r.Inactivados });
            Assert.True(File.Exists(r.Respaldo));
            var n = Db.T("Nomina").Filas;
            Assert.Equal("SUPERVISOR", n["0912345678"]["PUESTO_TRABAJO"]);
            Assert.Equal(new DateTime(1990, 5, 14), n["0912345678"].Fecha("FECHA_NACIMIENTO"));
            // The surname is split out of the single "APELLIDOS Y NOMBRES" column.
            Assert.Equal("CEDEÑO", n["1798765432"]["APELLIDO_1"]);
            Assert.Equal(new DateTime(1995, 5, 14), n["1798765432"].Fecha("FECHA_NACIMIENTO"));
            Assert.Equal("INACTIVO", n["1712345678"]["ESTADO"]);
        }

        // job 65: a sheet without a cédula column gives no column to import by, and no row goes in
        [Fact]
        public void ImportNomina_SinColumnaDeCedulaNoImporta()
        {
            Sistema.Nuevo();
            string f = Xlsx(".xlsx", Hoja("Hoja1",
                new object[] { "NOMBRE", "EMPRESA" },
                new object[] { "LOOR VERA JUAN CARLOS", "INDUSTRIAS DEMO S.A." }));
            var h = ImportNomina.Leer(f, "Hoja1");
            var mapa = ImportNomina.Proponer(h.Encabezados);
            // -1 marks a field for which no column was found.
            Assert.Equal(-1, mapa["CEDULA"]);
            var r = ImportNomina.Importar(h, mapa, "", false);
            // The one data row has no cédula to key on, so it is counted as omitted and the table
            // stays empty.
            Assert.Equal(new[] { 0, 1 }, new[] { r.Nuevos, r.Omitidos });
            Assert.Empty(Db.T("Nomina").Filas);
        }

        // job 65: the payroll template that the start-up guide names: each of its columns is
        // recognised, and the template with one row filled in imports
        [Fact]
        public void ImportNomina_PlantillaDeLaGuia()
        {
            Sistema.Nuevo();
            string plantilla = Path.Combine(Sistema.Raiz, "Plantillas", "Plantilla_Nomina.xlsx");
            string[] cab = ImportNomina.Leer(plantilla, ImportNomina.Hojas(plantilla).Single()).Encabezados;
            var mapa = ImportNomina.Proponer(cab);
            // Every header in the template must map to some column, so this count matches the
            // number of headers.
            Assert.Equal(cab.Length, mapa.Values.Count(i => i >= 0));
            // The template's own header becomes row 1 and one worker fills row 2, with the
            // surnames in separate columns.
            string f = Xlsx(".xlsx", Hoja("Nomina", cab, new object[] { "0912345678", "LOOR VERA", "JUAN CARLOS", "OPERADOR", "PRODUCCIÓN",
                "INDUSTRIAS DEMO S.A.", "14/05/1990", "02/01/2024", "", "JLOOR@demo.example" }));
            Assert.Equal(1, ImportNomina.Importar(ImportNomina.Leer(f, "Nomina"), mapa, "", false).Nuevos);
            var n = Db.T("Nomina").Filas["0912345678"];
            // The email is expected in lower case even though the sheet has it partly in capitals.
            Assert.Equal(new[] { "VERA", "OPERADOR", "jloor@demo.example" }, new[] { n["APELLIDO_2"], n["PUESTO_TRABAJO"], n["CORREO"] });
        }

        // job 70: catalogues and column lists imported from CALNEVEX.xlsm
        [Fact]
        public void CatImportar_CargaCatalogosYColumnas()
        {
            Sistema.Nuevo();
            // PARAMETROS is read by fixed column positions. Row 0 is left empty, and row 1 fills
            // the doctor, company, type, logo mode and SST columns; row 2 adds a second type.
            var parametros = new object[4][];
            for (int i = 0; i < 4; i++) parametros[i] = new object[34];
            parametros[1][6] = "PÉREZ PRUEBA ANA MARÍA"; parametros[1][7] = "MEDICO OCUPACIONAL"; parametros[1][8] = "AP";
            parametros[1][13] = "INDUSTRIAS DEMO S.A."; parametros[1][14] = "CONSULTAS DISPENSARIO"; parametros[2][14] = "PERIODICO";
            parametros[1][15] = "DM"; parametros[1][17] = "RESPIRATORIA"; parametros[1][22] = "ENFERMEDAD PROFESIONAL";
            // "grupo" is written in lower case and is expected back from MODO_LOGO as "GRUPO".
            parametros[1][33] = "grupo";
            string f = Xlsx(".xlsm",
                Hoja("PARAMETROS", parametros),
                Hoja("Lista_Empresas", new object[] { "EMPRESA" }, new object[] { "INDUSTRIAS DEMO S.A.", "1790000000001" }),
                Hoja("Config_Correos", new object[] { "EMPRESA" }, new object[] { "INDUSTRIAS DEMO S.A.", "GARITA", "garita@demo.example" }),
                Hoja("BASE_CORREOS", new object[] { "EMPRESA" }),
                Hoja("BASE_PLANTILLAS", new object[] { "CLAVE" }, new object[] { "P1", "Control", "Acudir a control." }),
                Hoja("Lista_CIE10", new object[] { "CODIGO", "DESCRIPCION" }, new object[] { "J00", "RINOFARINGITIS AGUDA" }, new object[] { "M54.5", "LUMBAGO NO ESPECIFICADO" }),
                Hoja("Nomina_Personal", new object[] { "CEDULA", "NOMBRE COMPLETO", "ESTADO", "CORREO" }));

            // The workbook has no LISTAS_SST sheet, and the import log is expected to report that
            // rather than throw.
            string log = Cat.Importar(f);
            Cat.Cargar();

            Assert.Contains("LISTAS_SST: no está en el archivo", log);
            Assert.Equal(new[] { "CONSULTAS DISPENSARIO", "PERIODICO" }, Cat.Tipos);
            Assert.Equal("AP", Cat.PorIniciales("AP").Iniciales);
            Assert.Equal(2, Cat.Cie10.Count);
            Assert.Equal("GRUPO", Db.LeerConfig("MODO_LOGO"));
            // The header of Nomina_Personal is kept as the first row of the COLS_Nomina catalogue.
            Assert.Equal(new[] { "CEDULA", "NOMBRE COMPLETO", "ESTADO", "CORREO" }, Db.LeerCatalogo("COLS_Nomina")[0]);
        }
    }
}
