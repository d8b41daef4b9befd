/*
 * Produces the getting-started guide as a PDF and opens it for the user. Generar fills a
 * DocFormato with an introductory section and eight numbered sections of fixed Spanish text, then
 * saves it to the given path and returns whatever Guardar returns. Abrir keeps a single copy in
 * the documents folder and rebuilds it through Generar when needed before handing it to the shell
 * to open. Failures while generating or opening are shown to the user rather than thrown to the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Calnevex {
  // Guía de inicio en PDF: instalación, licencia, primer arranque, consulta, documentos, respaldos y soporte.
  public static class Guia {
    public static string Generar(string ruta, string empresa) {
      // A null company name becomes empty text.
      DocFormato d = new DocFormato("GUIA_INICIO", "Guía de inicio de CALNEVEX", empresa ?? "", "");
      // This plain paragraph helper is used for the introduction, and every paragraph uses the
      // same 9.5 point size and the false flag.
      Action<string> par = t => d.Parrafo(t, 9.5f, false);
      // Writes a section heading followed by its items numbered from 1. The counter restarts for
      // each section, so item numbers are independent of the number already in the section title.
      Action<string, string[]> pasos = (titulo, items) => {
        d.Seccion(titulo);
        int n = 0;
        // The pre-increment makes the first item 1 rather than 0.
        foreach (string it in items) d.Parrafo((++n) + ". " + it, 9.5f, false);
      };
      d.Seccion("Qué es CALNEVEX");
      par("CALNEVEX es el sistema del servicio médico ocupacional: sala de espera, triaje, consulta con CIE-10, certificados de reposo, órdenes de salida, indicaciones, ficha ocupacional, accidentes, vigilancia de la salud, farmacia, indicadores e informes. Todos los datos quedan en la base de su empresa, protegida con una clave propia de su instalación.");
      pasos("1. Instalar", new[] {
        "Descomprima el paquete y haga doble clic en Instalar_CALNEVEX.cmd (o en CALNEVEX_instalador.exe).",
        "El instalador revisa Windows, .NET Framework 4.8 y el motor de Access (ACE). Si falta el motor, muestra el enlace oficial de Microsoft y qué versión instalar.",
        "Elija la carpeta del sistema: local (C:\\CALNEVEX) para una computadora, o una carpeta compartida de red (\\\\SERVIDOR\\CALNEVEX) para varias.",
        "El instalador crea la base vacía con su clave propia, el acceso directo CALNEVEX en el escritorio y abre CALNEVEX.",
        "En cada computadora adicional ejecute el mismo instalador con la misma carpeta compartida: no borra nada. CALNEVEX pedirá una vez la clave de la base (ver punto 7)." });
      pasos("2. Activar la licencia", new[] {
        "Al abrir CALNEVEX aparece la ventana Licencia y activación con el CÓDIGO DE EQUIPO (16 caracteres).",
        "Envíe ese código a su proveedor por WhatsApp o correo (botón Copiar).",
        "Pegue el CÓDIGO DE ACTIVACIÓN que le respondan y pulse Activar. No necesita internet.",
        "Mientras tanto puede usar CALNEVEX en modo demostración durante " + 15 + " días.",
        "El código vale para su empresa y su instalación: si cambia el nombre de la empresa o reinstala en otra carpeta, pida un código nuevo." });
      pasos("3. Crear la empresa y el administrador", new[] {
        "El asistente de primer arranque pide: nombre y RUC de la empresa, logo, ciudad donde se emiten los documentos y feriado local.",
        "Luego el médico administrador: apellidos y nombres, iniciales, registro MSP, correo y PIN de 4 a 6 dígitos.",
        "Por último los correos de Talento Humano, garita y servicio médico (para enviar reposos y órdenes de salida).",
        "Todo se puede cambiar después en Herramientas > Administración." });
      pasos("4. Usuarios y nómina", new[] {
        "Administración > Personal: agregue médicos y enfermería (nombre, cargo, iniciales). Cada uno crea su PIN la primera vez que ingresa.",
        "Herramientas > Importar nómina desde Excel: use Plantillas\\Plantilla_Nomina.xlsx (cédula, nombres, puesto, área, empresa, fechas, correo).",
        "Sin nómina también se puede atender: la cédula se escribe al agendar." });
      pasos("5. Atender la primera consulta", new[] {
        "Ingrese con su usuario y PIN, en el módulo Dispensario Médico.",
        "Agendar: busque al trabajador por cédula o apellido, elija el tipo de atención y registre los signos vitales (triaje).",
        "En la sala de espera, doble clic en el paciente > Atender.",
        "Escriba el diagnóstico (busca el CIE-10 por código o por nombre), las indicaciones y, si corresponde, el reposo.",
        "Guardar: CALNEVEX genera los PDF (certificado de reposo, indicaciones, orden de salida) y prepara los correos en Outlook para que los revise y envíe." });
      pasos("6. Ficha ocupacional y documentos", new[] {
        "Para ingreso, periódico, reintegro o retiro, el tipo de atención abre la ficha ocupacional (formulario del MSP), que se llena por pestañas.",
        "Al guardar, CALNEVEX llena la plantilla de Excel y genera la ficha y el certificado de aptitud en PDF (requiere Excel).",
        "Todos los documentos quedan en la carpeta Documentos, por fecha y cédula, y en Expediente del paciente > Documentos.",
        "Cada documento lleva un código QR de verificación (Herramientas > Verificar documento)." });
      pasos("7. Copias de seguridad y clave de la base", new[] {
        "CALNEVEX hace una copia diaria automática en Datos\\Respaldos (30 días). Herramientas > Hacer copia de seguridad ahora.",
        "Copie la carpeta Datos a un disco externo o a la nube al menos una vez por semana.",
        "Herramientas > Clave de la base para otra computadora (solo el administrador, con su PIN): anótela en un lugar seguro. Sin ella no se puede abrir la base en otra computadora ni recuperar los datos si se daña este equipo." });
      pasos("8. Ayuda y soporte", new[] {
        "Esta guía se abre en Herramientas > Ayuda: guía de inicio.",
        "Soporte a distancia: su proveedor le puede ayudar por videollamada y con Asistencia rápida de Windows (Quick Assist), que ya viene con Windows. Usted da el código de 6 dígitos y autoriza cada sesión.",
        "Nunca comparta su PIN ni la clave de la base en el chat ni en la videollamada." });
      // Guardar writes the assembled document to the path, and its result is passed back
      // unchanged.
      return d.Guardar(ruta);
    }

    // Regenera la guía si falta o si el programa es más nuevo, y la abre.
    public static void Abrir(IWin32Window owner) {
      try {
        // The file name is fixed, so every call reuses and overwrites the same guide.
        string p = Path.Combine(Cfg.CarpetaDocs, "Guia_de_inicio_CALNEVEX.pdf");
        // Makes sure the folder exists before the timestamp checks and a possible write.
        Directory.CreateDirectory(Cfg.CarpetaDocs);
        // Because the check compares against the executable's write time, a newer program build
        // regenerates the guide the next time it is opened.
        if (!File.Exists(p) || File.GetLastWriteTime(p) < File.GetLastWriteTime(Application.ExecutablePath))
          Generar(p, Cat.Empresas.Count > 0 ? Cat.G(Cat.Empresas[0], 0) : "");
        // Opens the PDF with whatever program the system associates with that file type.
        Process.Start(p);
      } catch (Exception ex) {
        // Any exception from the steps above, whether from generation, file checks or launching,
        // ends here, and its message is shown over the owner window.
        Tema.Error(owner, "No se pudo abrir la guía: " + ex.Message);
      }
    }
  }
}
