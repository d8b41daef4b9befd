/*
 * Keeps an in-memory copy of many business tables that live in one shared Access file, and writes
 * changes back to that file. Each physical table holds one row per key, a rising VERSION number
 * and a BORRADO flag for soft deletes, with the logical columns packed into the DATOS memo by
 * Codec. The logical column names come from the Catalogo table or from built-in defaults.
 * Inicializar must run first, because it creates missing tables and fills Tablas, which T,
 * Sincronizar, Guardar and GuardarVarios all rely on. Sincronizar pulls rows versioned above what
 * this process last saw, and each write is stamped MAX(VERSION)+1 so other PCs pick it up.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;

namespace Calnevex
{
    /// <summary>
    /// Base compartida en Access (.accdb). Se abre y se cierra en cada operación, para que dos
    /// personas en dos PCs distintas puedan estar guardando sin pisarse.
    /// Cada fila lleva VERSION y BORRADO para ir trayendo solo los cambios ("sincronizar").
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Defaults to the Windows account name. Guardar and GuardarVarios write it together with
        /// the machine name into USUARIO, cut to 100 characters.
        /// </summary>
        public static string Usuario = Environment.UserName;

        /// <summary>
        /// When true, Abrir opens the shared file with no password and never calls ClaveBase.
        /// </summary>
        public static bool SinContrasena;

        /// <summary>Margen de seguridad: al sincronizar se vuelven a leer hasta 25 versiones
        /// anteriores a la última vista por este PC, para no perder cambios que otro PC
        /// grabó al mismo tiempo.</summary>
        private const int SOLAPE = 25;

        /// <summary>
        /// Inicializar fills this with one Tabla per entry of Claves. Lookups ignore case, so
        /// T("nomina") and T("Nomina") return the same object.
        /// </summary>
        public static Dictionary<string, Tabla> Tablas = new Dictionary<string, Tabla>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Logical column names per table, used whenever the catalog holds no usable stored list
        /// for that table. For the tables Inicializar treats as fixed, these columns are also
        /// mandatory, and any that a stored list lacks are appended to it.
        /// </summary>
        static readonly Dictionary<string, string[]> ColsDefecto = new Dictionary<string, string[]>
        {
            { "Historial", new[] { "FECHA","HORA","CÉDULA","COLABORADOR","PUESTO","ÁREA","EDAD","SEXO",
              "TIPO DE ATENCIÓN","ENF.","FC","FR","TAS","TAD","T°","SATURACIÓN","PESO","TALLA","IMC",
              "IESS / DM","STATUS","MÉDICO","PATOLOGÍA","DIAGNÓSTICO / DESCRIPCIÓN","¿REPOSO?",
              "TIPO REPOSO","INICIO REPOSO","FIN REPOSO","HORA REPOSO","DÍAS REPOSO","¿REUBICACIÓN / INDICACIÓN?",
              "DURACIÓN INDICACIÓN","OBSERVACIONES MÉDICAS","ID CONSULTA","INDICACIONES MÉDICAS","CÓDIGO CIE-10" } },
            { "Nomina", new[] { "CEDULA","NOMBRE COMPLETO","APELLIDO_1","APELLIDO_2","NOMBRE_1","NOMBRE_2",
              "FECHA_NACIMIENTO","EDAD","SEXO","PUESTO_TRABAJO","DEPARTAMENTO","NOMBRE_EMPRESA",
              "FECHA_INGRESO","FECHA_SALIDA","datos_numero_archivo","TELEFONO","CORREO","ESTADO" } },
            { "PreChequeo", new[] { "FECHA","CÉDULA","APELLIDO_1","APELLIDO_2","NOMBRE_1","NOMBRE_2","COLABORADOR",
              "PUESTO_APLICA","FC","FR","TAS","TAD","T°","SATURACIÓN","PESO","TALLA","IMC","ESTADO",
              "OBSERVACIONES","FECHA_RETORNO","CODIGO" } },
            { "OrdenesSalida", new[] { "FECHA","HORA","CLAVE","CEDULA","COLABORADOR","EMPRESA","AREA","MOTIVO",
              "DETALLE","DESDE","HASTA","DIAS","HORA_SALIDA","MEDICO","ARCHIVO_PDF","REGISTRADO_POR" } },
            { "NoAptos", new[] { "FECHA","CÉDULA","APELLIDO_1","APELLIDO_2","NOMBRE_1","NOMBRE_2","COLABORADOR",
              "PUESTO_APLICA","FC","FR","TAS","TAD","T°","SATURACIÓN","PESO","TALLA","IMC","ESTADO",
              "MOTIVO_RECHAZO","OBSERVACIONES","CLAVE" } },
            { "Fichas", new[] { "id_consulta" } },
            { "Derivaciones", new[] { "FECHA_SOLICITUD","CEDULA","NOMBRE_COMPLETO","FECHA_NACIMIENTO","MOTIVO_SALIDA",
              "ESPECIALIDAD","DIAGNOSTICO","DIRECCION","TELEFONO","OPERADORA","CORREO","FECHA_CITA","HORA_SALIDA",
              "HORA_RETORNO","HORAS_AUSENTISMO","ESTADO","HOSPITAL_ASIGNADO","DIRECCION_HOSPITAL","LINK_MAPA",
              "NOTIFICACION_WA","HORA_CITA","CLAVE" } },
            { "Hospitales", new[] { "HOSPITAL","DIRECCION","MAPA" } },
            { "Brigadistas", new[] { "id_consulta" } },
            { "Eventos", new[] { "ID_Evento","Fecha Registro","Registrado Por","Cédula","Trabajador","Sexo","Puesto de Trabajo",
              "Departamento","Empresa","Tipo de Evento","Fecha del evento","Hora del evento","Lugar / Área del suceso","Mecanismo",
              "Parte Afectada","Descripción del incidente","Examen Físico","Diagnóstico","Procedimientos Realizados",
              "Indicaciones Médicas","Traslado en Ambulancia","Referido a Unidad Mayor Complejidad","Genera Ausentismo",
              "Reportado Autoridad","Días Reposo","Fecha Control","Estado del Evento","Horas de descanso","DÍA_SEMANA",
              "Nombre_Corto","CAUSA EXTERNA CIE-10.","INICIO DESCANSO","FIN DESCANSO","DÍAS HÁBILES PERDIDOS","HORAS HÁBILESPERDIDAS",
              "INCAPACIDAD PERMANENTE INICIAL","INCAPACIDAD PERM. SEGUIMIENTO","JORNADA EQUIVALENTE POR SECUELA","JORNADAS PARA IG",
              "INCAPACIDAD PERMANENTE" } },
            { "EventoSeguimientos", new[] { "ID_Seguimiento","ID_Evento","Fecha Seguimiento","Cédula","Fase / Estado",
              "Reportado Autoridad","Inicio de descanso","Fin de descanso","Dias de reposo","Total descanso en horas","Secuelas",
              "Observaciones","Próximo Control","Secuela Permanente / Baremo" } },
            { "SstHoras", new[] { "AÑO","MES","EMPRESA","TRABAJADORES","HORAS_HOMBRE","CLAVE" } },
            { "Casos", new[] { "CLAVE","CEDULA","COLABORADOR","EMPRESA","AREA","PUESTO","TIPO","ORIGEN",
              "ORIGEN_CLAVE","FECHA_INICIO","FECHA_FIN","DETALLE","DIAGNOSTICO","PROXIMA_VALORACION","ULTIMA_VALORACION","ESTADO",
              "FECHA_ALTA","RESULTADO","MEDICO","OBSERVACIONES","BITACORA" } },
            { "GrupoPrioritario", new[] { "CLAVE","CEDULA","COLABORADOR","EMPRESA","AREA","PUESTO",
              "CONDICION","DETALLE","FECHA_INICIO","FECHA_FIN","PORCENTAJE","CARNET","MEDIDAS","PROXIMA_VALORACION",
              "ESTADO","ORIGEN","OBSERVACIONES","MODIFICADO_POR" } },
            { "HtaPacientes", new[] { "ID_Paciente","Nombres","Sexo","Edad","Peso","Talla","IMC","APP","Medicacion",
              "DPI_Sys_Izq","DPI_Dias_Izq","DPI_Sys_Der","DPI_Dias_Der" } },
            { "HtaSeguimiento", new[] { "ID_Paciente","Fecha","Hora","Turno","SYS","DIAS","FC","Observaciones","CLAVE" } },
            { "FarProductos", new[] { "CLAVE","NOMBRE","PRINCIPIO_ACTIVO","CONCENTRACION","FORMA","PRESENTACION","UNIDAD",
              "CATEGORIA","GRUPO_TERAPEUTICO","ORIGEN","PROHIBIDA_VENTA","COSTO_UNITARIO","STOCK_MINIMO","REQUIERE_RECETA","CONTROLADO",
              "CODIGO_BARRAS","ACTIVO","OBSERVACIONES" } },
            { "FarBodegas", new[] { "CLAVE","NOMBRE","TIPO","EMPRESA","UBICACION","RESPONSABLE","ACTIVA","OBSERVACIONES" } },
            { "FarDotacion", new[] { "CLAVE","BODEGA","PRODUCTO","DOTACION","MINIMO","OBSERVACIONES" } },
            { "FarMovimientos", new[] { "CLAVE","FECHA","TIPO","PRODUCTO","LOTE","VENCIMIENTO","CANTIDAD","BODEGA",
              "COSTO_UNITARIO","EMPRESA_CARGO","AREA","CEDULA","PACIENTE","RECETA","ID_CONSULTA","DOCUMENTO","PROVEEDOR",
              "GRUPO","USUARIO","OBSERVACIONES" } },
            { "FarRecetas", new[] { "CLAVE","FECHA","ID_CONSULTA","CEDULA","PACIENTE","EMPRESA","AREA","MEDICO",
              "CIE10","DIAGNOSTICO","BODEGA","ESTADO","COSTO_TOTAL","OBSERVACIONES" } },
            { "FarRecetaItems", new[] { "CLAVE","RECETA","N","PRODUCTO","NOMBRE","INDICACION","CANTIDAD","DESPACHADO",
              "LOTES","COSTO" } },
            { "FarEquipos", new[] { "CLAVE","NOMBRE","TIPO","MARCA","MODELO","SERIE","BODEGA","EMPRESA","ESTADO","FECHA_ADQUISICION",
              "PROVEEDOR","COSTO","ULTIMO_MANTENIMIENTO","PROXIMO_MANTENIMIENTO","ULTIMA_CALIBRACION","PROXIMA_CALIBRACION",
              "RESPONSABLE","OBSERVACIONES" } },
            { "FarEquipoHistorial", new[] { "CLAVE","EQUIPO","FECHA","TIPO","DETALLE","BODEGA_DESTINO","PROVEEDOR","COSTO",
              "PROXIMA_FECHA","USUARIO" } },
            { "FarPresupuesto", new[] { "CLAVE","AÑO","EMPRESA","MONTO","OBSERVACIONES" } },
            { "Anulaciones", new[] { "CLAVE","FECHA","CEDULA","PACIENTE","TIPO_ATENCION","FECHA_CONSULTA","STATUS_ANTERIOR",
              "MOTIVO","USUARIO","RECETA" } },
            { "CertificadosExternos", new[] { "CLAVE","FECHA_RECEPCION","CEDULA","COLABORADOR","EMPRESA","AREA","PUESTO","EMISOR",
              "INSTITUCION","MEDICO_EMISOR","FECHA_INICIO","FECHA_FIN","DIAS","CIE10","DIAGNOSTICO","CONTINGENCIA","VALIDADO",
              "VALIDADO_POR","ARCHIVO","ESTADO","OBSERVACIONES","REGISTRADO_POR" } },
            { "DocumentosEmitidos", new[] { "CLAVE","TIPO","CLAVE_DOC","CEDULA","NOMBRE","FECHA_EMISION","RESUMEN","FIRMA",
              "EMITIDO_POR","ESTADO","ARCHIVO" } },
            { "PruebasDeteccion", new[] { "CLAVE","TIPO","FECHA","HORA","CEDULA","COLABORADOR","PUESTO","AREA","EMPRESA","MOTIVO",
              "RESULTADO","SUSTANCIAS","VALOR","NIVEL","KIT_EQUIPO","CONFIRMATORIA","DERIVADO","FECHA_DERIVACION","REINSERTADO",
              "FECHA_REINSERCION","TESTIGO","OBSERVACIONES","REALIZADO_POR","ORIGEN","CONSENTIMIENTO","MEDICAMENTOS",
              "CONDICIONES_PREVIAS","SUSPENSION","CONDUCTAS" } },
            { "PatActividades", new[] { "CLAVE","AÑO","ID_TAREA","EMPRESA","CATEGORIA","PROGRAMA","TIPO_ACTIVIDAD","ACTIVIDAD",
              "RESPONSABLE","PUBLICO","MES_PLAN","MES_REPROG","ESTADO","FECHA_INICIO","FECHA_FIN","OBSERVACIONES","REQUISITO",
              "RECURSOS","PRESUPUESTO","COSTO_REAL","PROGRAMADOS","HOMBRES","MUJERES","EVALUADOS","FALLARON_PRE","APROBARON_POST",
              "BITACORA","OBJETIVO","DURACION_MIN","ARIPE_ACTIVACION","ARIPE_REFLEXION","ARIPE_INFORMACION","ARIPE_PRACTICA",
              "ARIPE_EVALUACION","INDICADOR_MDT" } },
            { "PatEvidencias", new[] { "CLAVE","ACTIVIDAD","TIPO","ARCHIVO","NOMBRE_ORIGINAL","FECHA","USUARIO",
              "OBSERVACIONES" } },
            { "CitasAccidente", new[] { "CLAVE", "ID_EVENTO", "CEDULA", "TRABAJADOR", "FECHA_CITA", "HORA",
              "INSTITUCION", "LUGAR", "ESPECIALIDAD", "TIPO", "MEDICO", "MOTIVO", "ESTADO", "NOTA", "INDICACIONES",
              "DIAS_REPOSO", "INICIO_REPOSO", "PROXIMA_CITA", "PROXIMA_HORA", "PROXIMA_ESPECIALIDAD",
              "ARCHIVO", "SEGUIMIENTO", "CITA_ANTERIOR", "REGISTRADO_POR", "FECHA_REGISTRO" } },
            { "ReposoEvento", new[] { "CLAVE", "TIPO_ORIGEN", "ID_EVENTO", "CEDULA", "INICIO", "FIN",
              "DIAS", "SEGUIMIENTO", "CONTADO", "FECHA", "USUARIO" } },
            { "EventoIess", new[] { "CLAVE", "FECHA_AVISO", "NUMERO_AVISO", "CALIFICACION", "FECHA_CALIFICACION",
              "OBSERVACION", "USUARIO", "FECHA_REGISTRO" } },
            { "CambiosBarco", new[] { "CLAVE", "CEDULA", "TRABAJADOR", "EMPRESA", "FECHA", "DE", "A", "MOVIMIENTO",
              "USUARIO", "ESTADO", "FECHA_ESTADO", "ENVIADO", "OBSERVACION" } },
            { "Embarques", new[] { "CLAVE", "CEDULA", "TRABAJADOR", "BARCO", "MOVIMIENTO", "FECHA", "ORIGEN",
              "RESULTADO", "ID_CONSULTA", "OBSERVACION", "REGISTRADO_POR", "FECHA_REGISTRO" } },
            { "Agenda", new[] { "CLAVE", "CEDULA", "COLABORADOR", "EMPRESA", "AREA", "FECHA", "HORA", "TIPO_ATENCION",
              "MOTIVO", "ORIGEN", "ORIGEN_CLAVE", "ESTADO", "OBSERVACIONES", "CITA_SALA", "REGISTRADO_POR", "FECHA_REGISTRO" } },
            { "DescansosReportados", new[] { "CLAVE", "ORIGEN", "CEDULA", "COLABORADOR", "EMPRESA", "RESUMEN", "FIRMA",
              "ESTADO", "FECHA_REPORTE", "ENVIO" } },
            { "ReportesDescansos", new[] { "CLAVE", "FECHA", "EMPRESA", "DESCANSOS", "CAMBIOS", "PARA", "CC", "ASUNTO",
              "ESTADO", "DETALLE", "ARCHIVO", "USUARIO", "EQUIPO", "CLAVES", "CUERPO", "TURNO" } },
            { "IndicadoresHistoricos", new[] { "CLAVE","EMPRESA","AÑO","CODIGO","NUMERADOR","DENOMINADOR","PORCENTAJE","FUENTE","DOCUMENTO","OBSERVACIONES","USUARIO","FECHA" } },
            { "Inmunizaciones", new[] { "CLAVE","FECHA","CEDULA","COLABORADOR","EMPRESA","AREA","VACUNA","DOSIS","LOTE","CAMPANA","PROXIMA_DOSIS","OBSERVACIONES","REGISTRADO_POR" } },
            { "InmunizacionCampanas", new[] { "CLAVE","AÑO","EMPRESA","VACUNA","DOSIS","NOMBRE","FECHA_INICIO","FECHA_FIN","META","PUBLICO","ESTADO","OBSERVACIONES" } },
            { "PatAsistencia", new[] { "CLAVE","ACTIVIDAD","CEDULA","COLABORADOR","EMPRESA","AREA","SEXO","FECHA","ORIGEN","REGISTRADO_POR" } },
            { "Tamizajes", new[] { "CLAVE","TIPO","INSTRUMENTO","AÑO","FECHA","CEDULA","COLABORADOR","EMPRESA","AREA","PUNTAJE","NIVEL","AGREGADO","EVALUADOS","RIESGO_ALTO","RIESGO_MEDIO","RIESGO_BAJO","OBSERVACIONES","REGISTRADO_POR" } },
            { "TratamientoConsumo", new[] { "CLAVE","CEDULA","COLABORADOR","EMPRESA","AREA","PRUEBA","ORIGEN","FECHA_DERIVACION","INSTITUCION","ESTADO","FECHA_INICIO","FECHA_FIN","FECHA_REINSERCION","ULTIMO_MONITOREO","MONITOREOS","OBSERVACIONES","BITACORA" } },
            { "RequisitosMdt", new[] { "CLAVE","PROGRAMA","NUMERO","CODIGO","TEXTO","INDICADOR","MEDIDA","VIGENCIA","VERIFICABLE","ACTIVO" } },
            { "EvalPsicosocial", new[] { "CLAVE","AÑO","FECHA","EMPRESA","AREA","SEXO","EDAD","ORIGEN","LOTE","RESPUESTAS","GLOBAL","NIVEL","COMPLETADAS","OBSERVACIONES" } },
            { "EncuestaParticipacion", new[] { "CLAVE","TIPO","AÑO","CEDULA","FECHA","ORIGEN" } },
            { "TamizajeImportaciones", new[] { "CLAVE","TIPO","AÑO","EMPRESA","FECHA","ARCHIVO","ORIGINAL","HASH","FILAS","IMPORTADAS","USUARIO","DETALLE" } },
            { "DiagConsumo", new[] { "CLAVE","AÑO","FECHA","CEDULA","EMPRESA","AREA","CARGO","SEXO","ANIO_NAC",
              "DROGA_PRINCIPAL","OTRAS_DROGAS","FRECUENCIA","RECONOCE","FACTOR","TRATAMIENTO","SENSIBILIZADO",
              "INSTRUMENTO","PUNTAJE","NIVEL","ORIGEN","LOTE","EDAD" } },
            { "PermisosEspeciales", new[] { "CLAVE","TIPO","CEDULA","TRABAJADOR","EMPRESA","AREA","PUESTO",
              "MOTIVO","DETALLE","ORIGEN","RECETA","ID_CONSULTA","ARCHIVO","DESDE","HASTA","ESTADO",
              "FECHA_FINALIZADO","REGISTRADO_POR","FECHA_REGISTRO","CORREO_ENVIADO","DOCUMENTO","OBSERVACIONES","BITACORA" } }
        };

        /// <summary>
        /// Maps each table name to its key column. Its entries decide which physical tables
        /// Inicializar creates and loads. Every name here therefore needs an entry in ColsDefecto,
        /// or Inicializar throws KeyNotFoundException on ColsDefecto[kv.Key].
        /// </summary>
        static readonly Dictionary<string, string> Claves = new Dictionary<string, string>
        {
            { "Historial", "ID CONSULTA" }, { "Nomina", "CEDULA" }, { "PreChequeo", "CODIGO" },
            { "OrdenesSalida", "CLAVE" }, { "NoAptos", "CLAVE" }, { "Fichas", "id_consulta" },
            { "Derivaciones", "CLAVE" }, { "Hospitales", "HOSPITAL" }, { "Brigadistas", "id_consulta" },
            { "Casos", "CLAVE" }, { "GrupoPrioritario", "CLAVE" }, { "Eventos", "ID_Evento" }, { "EventoSeguimientos", "ID_Seguimiento" },
            { "SstHoras", "CLAVE" },
            { "HtaPacientes", "ID_Paciente" }, { "HtaSeguimiento", "CLAVE" },
            { "Agenda", "CLAVE" },
            { "Anulaciones", "CLAVE" }, { "CertificadosExternos", "CLAVE" }, { "DocumentosEmitidos", "CLAVE" },
            { "PruebasDeteccion", "CLAVE" }, { "PatActividades", "CLAVE" }, { "PatEvidencias", "CLAVE" },
            { "CitasAccidente", "CLAVE" }, { "ReposoEvento", "CLAVE" }, { "DescansosReportados", "CLAVE" },
            { "ReportesDescansos", "CLAVE" }, { "IndicadoresHistoricos", "CLAVE" },
            { "Inmunizaciones", "CLAVE" }, { "InmunizacionCampanas", "CLAVE" }, { "PatAsistencia", "CLAVE" },
            { "Tamizajes", "CLAVE" }, { "TratamientoConsumo", "CLAVE" }, { "RequisitosMdt", "CLAVE" },
            { "EvalPsicosocial", "CLAVE" }, { "EncuestaParticipacion", "CLAVE" }, { "TamizajeImportaciones", "CLAVE" },
            { "DiagConsumo", "CLAVE" }, { "EventoIess", "CLAVE" }, { "Embarques", "CLAVE" }, { "CambiosBarco", "CLAVE" },
            { "PermisosEspeciales", "CLAVE" },
            { "FarProductos", "CLAVE" }, { "FarBodegas", "CLAVE" }, { "FarDotacion", "CLAVE" }, { "FarMovimientos", "CLAVE" },
            { "FarRecetas", "CLAVE" }, { "FarRecetaItems", "CLAVE" },
            { "FarEquipos", "CLAVE" }, { "FarEquipoHistorial", "CLAVE" }, { "FarPresupuesto", "CLAVE" }
        };

        // Proveedores ACE, del más nuevo al más viejo.
        static readonly string[] Proveedores = { "Microsoft.ACE.OLEDB.16.0", "Microsoft.ACE.OLEDB.12.0" };
        /// <summary>
        /// The provider that opened a connection most recently. Once it is set, AbrirRuta tries
        /// only this one.
        /// </summary>
        static string proveedor;

        /// <summary>Abre una base Access probando los proveedores disponibles; se recuerda
        /// el que funcionó para las siguientes aperturas.</summary>
        public static OleDbConnection AbrirRuta(string ruta, string clave, bool exclusivo = false)
        {
            // Keeps the last failure so the final exception can carry its message and inner
            // exception.
            Exception ultimo = null;
            // The first call tries 16.0 and then 12.0. After a success only the cached provider is
            // tried, so a later failure is reported without falling back to the other provider.
            foreach (string pv in proveedor != null ? new[] { proveedor } : Proveedores)
            {
                try
                {
                    // Exclusive mode is used by Proteger. The password part is left out entirely
                    // when clave is null, which is how a file without a password is opened.
                    string cs = "Provider=" + pv + ";Data Source=" + ruta + ";" +
                        (exclusivo ? "Mode=Share Exclusive;" : "") +
                        (clave != null ? "Jet OLEDB:Database Password=" + clave + ";" : "");
                    var c = new OleDbConnection(cs);
                    c.Open();
                    // The provider is cached only after Open succeeds, so a provider that is
                    // installed but cannot open the file is never remembered.
                    proveedor = pv;
                    // The caller owns the open connection and must dispose it.
                    return c;
                }
                catch (Exception ex) { ultimo = ex; }
            }
            // Reached only when every provider that was tried has failed.
            throw new Exception("No se pudo abrir la base: " + (ultimo != null ? ultimo.Message : ""), ultimo);
        }

        /// <summary>Pone contraseña a una base ya creada, abriéndola en exclusiva.</summary>
        public static void Proteger(string ruta, string clave)
        {
            // The file is opened without a password, and the statement names NULL as the old
            // password, so this applies to a file that has none yet. The open uses exclusive mode,
            // so it fails while another connection holds the file.
            using (var cn = AbrirRuta(ruta, null, true))
            using (var cmd = new OleDbCommand("ALTER DATABASE PASSWORD [" + clave + "] NULL", cn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The existence check runs first, so a missing file gives a FileNotFoundException that
        /// names the path instead of a provider error.
        /// </summary>
        public static OleDbConnection Abrir()
        {
            if (!File.Exists(Cfg.RutaBase))
                throw new FileNotFoundException("No se encuentra la base compartida:\n" + Cfg.RutaBase);
            if (SinContrasena)
                return AbrirRuta(Cfg.RutaBase, null);
            // A null from ClaveBase.Leer means no password is available. It is reported as
            // ClaveBase.FaltaException before any open is attempted.
            string clave = ClaveBase.Leer();
            if (clave == null) throw new ClaveBase.FaltaException();
            return AbrirRuta(Cfg.RutaBase, clave);
        }

        /// <summary>Crea una base Access nueva, sin tablas de negocio, solo con Config y Catalogo.
        /// Se crea con ADOX, probando los proveedores ACE instalados.</summary>
        public static void CrearBase(string ruta)
        {
            // Creates the target folder first. An existing file is refused rather than
            // overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            if (File.Exists(ruta))
                throw new IOException("Ya existe una base en " + ruta);
            // Each provider gets one attempt at creating the file. On success ultimo is reset to
            // null and the loop stops, so a non-null value after the loop means every attempt
            // failed.
            Exception ultimo = null;
            foreach (string pv in Proveedores)
            {
                // cat is released in the finally block after every attempt, whether it succeeded
                // or failed, so no COM reference is carried into the next attempt.
                object cat = null;
                try
                {
                    // ADOX is bound late. The type is looked up by name and, failing that, by its
                    // COM ProgID, so compiling needs no reference to an ADOX interop assembly.
                    Type tipo = Type.GetType("ADOX.Catalog") ?? Type.GetTypeFromProgID("ADOX.Catalog");
                    if (tipo == null)
                        throw new Exception("No está instalado el motor de base de datos de Access (ACE).");
                    cat = Activator.CreateInstance(tipo);
                    string cs = "Provider=" + pv + ";Data Source=" + ruta + ";";
                    // Catalog.Create builds the empty file and returns an open ADO connection.
                    // That connection is closed at once so the file is not held when AbrirRuta
                    // opens it below. Errors from Close are ignored.
                    object conexion = tipo.InvokeMember("Create",
                        System.Reflection.BindingFlags.InvokeMethod, null, cat, new object[] { cs });
                    try { conexion.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, conexion, null); }
                    catch { }
                    ultimo = null;
                    break;
                }
                catch (Exception ex)
                {
                    // Reflection wraps COM errors in TargetInvocationException. Unwrapping it
                    // keeps the engine's own message for the final exception.
                    ultimo = ex is System.Reflection.TargetInvocationException && ex.InnerException != null
                        ? ex.InnerException : ex;
                }
                finally { if (cat != null && System.Runtime.InteropServices.Marshal.IsComObject(cat)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cat); }
            }
            // Only the error from the last provider tried is reported.
            if (ultimo != null)
                throw new Exception("No se pudo crear la base: " + ultimo.Message, ultimo);
            // The new file has no password yet, hence null.
            using (var cn = AbrirRuta(ruta, null))
            {
                // Config holds single text values of up to 255 characters. GuardarConfig moves
                // longer values into Catalogo.
                using (var cmd = new OleDbCommand(
                    "CREATE TABLE Config (CLAVE TEXT(150) NOT NULL PRIMARY KEY, VALOR TEXT(255))", cn))
                    cmd.ExecuteNonQuery();
                // Catalogo is created here so that LeerCatalogo and GuardarCatalogo work on a
                // fresh base.
                AsegurarTablaCatalogo(cn);
            }
        }

        /// <summary>Crea las tablas que falten y carga las columnas de cada una.</summary>
        public static void Inicializar()
        {
            // The first pass uses one connection to make sure Catalogo and every table listed in
            // Claves exist.
            using (var cn = Abrir())
            {
                AsegurarTablaCatalogo(cn);
                foreach (var kv in Claves) AsegurarTabla(cn, kv.Key);
            }
            // The second pass builds the in-memory Tabla for each table. LeerCatalogo opens its
            // own connection for each table.
            foreach (var kv in Claves)
            {
                var raw = LeerCatalogo("COLS_" + kv.Key);
                // A stored list, taken from row 0 of catalog "COLS_<table>", is used only if it
                // has at least three names and includes the key column, compared ignoring case.
                // Otherwise the default array itself is used. Example: a stored {"CLAVE","NOMBRE"}
                // for FarBodegas has only two names, so the defaults win.
                string[] cols = raw.Count > 0 && raw[0].Length >= 3 && raw[0].Contains(kv.Value, StringComparer.OrdinalIgnoreCase)
                    ? raw[0] : ColsDefecto[kv.Key];
                // The fixed tables are those whose names start with "Far", plus this list. Only
                // these tables get mandatory columns merged in and their column list written back.
                bool fijo = kv.Key.StartsWith("Far") || new[] { "Agenda", "Casos", "GrupoPrioritario", "Anulaciones", "CertificadosExternos",
                    "DocumentosEmitidos", "PruebasDeteccion", "PatActividades", "PatEvidencias", "CitasAccidente",
                    "ReposoEvento", "DescansosReportados",
                    "ReportesDescansos", "IndicadoresHistoricos", "Inmunizaciones", "InmunizacionCampanas", "PatAsistencia", "Tamizajes", "TratamientoConsumo", "RequisitosMdt", "EvalPsicosocial", "EncuestaParticipacion", "TamizajeImportaciones", "DiagConsumo", "EventoIess", "Embarques", "CambiosBarco", "PermisosEspeciales" }.Contains(kv.Key);
                bool agregado = false;
                // This is a reference comparison. It is false when the defaults were chosen above,
                // so merging happens only on a stored list that passed the check. A stored list
                // that failed the check is neither merged nor rewritten, because raw.Count is
                // above zero.
                if (fijo && raw.Count > 0 && cols != ColsDefecto[kv.Key])
                {
                    // Missing default columns are added after the stored ones, keeping the
                    // existing order. Example: a stored {"CLAVE","NOMBRE","TIPO"} for FarBodegas
                    // gains EMPRESA, UBICACION, RESPONSABLE, ACTIVA and OBSERVACIONES at the end.
                    var obligatorias = ColsDefecto[kv.Key].Where(c => !cols.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray();
                    if (obligatorias.Length > 0) { cols = cols.Concat(obligatorias).ToArray(); agregado = true; }
                }
                // A new Tabla replaces any earlier one, so calling Inicializar again leaves rows
                // held by the previous object unreachable through Tablas.
                Tablas[kv.Key] = new Tabla { Nombre = kv.Key, ColClave = kv.Value, Columnas = cols };
                // The catalog is written when nothing was stored or when columns were added. A
                // failure there is ignored, and the in-memory columns still apply for this run.
                if (fijo && (raw.Count == 0 || agregado))
                    try { using (var cn = Abrir()) GuardarCatalogo(cn, "COLS_" + kv.Key, new List<string[]> { cols }); }
                    catch { }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that is not in Claves, or when Inicializar has
        /// not run yet. The name is matched ignoring case.
        /// </summary>
        public static Tabla T(string nombre) { return Tablas[nombre]; }

        /// <summary>
        /// Any failure of the probe query is taken to mean the table is missing. Every business
        /// table has the same physical shape: CLAVE as primary key, ORDEN and VERSION as numbers,
        /// MODIFICADO, USUARIO, BORRADO, and the logical row packed into DATOS.
        /// </summary>
        static void AsegurarTabla(OleDbConnection cn, string nombre)
        {
            try
            {
                using (var cmd = new OleDbCommand("SELECT TOP 1 CLAVE FROM " + nombre, cn)) { cmd.ExecuteScalar(); return; }
            }
            catch
            {
                using (var cmd = new OleDbCommand(
                    "CREATE TABLE " + nombre +
                    " (CLAVE TEXT(150) NOT NULL PRIMARY KEY, ORDEN DOUBLE, VERSION DOUBLE, MODIFICADO DATETIME, USUARIO TEXT(100), BORRADO INTEGER, DATOS MEMO)", cn))
                    cmd.ExecuteNonQuery();
                // The VERSION index serves the range scan in Sincronizar and the MAX(VERSION) read
                // in Guardar and GuardarVarios.
                using (var cmd = new OleDbCommand("CREATE INDEX idx_" + nombre + "_ver ON " + nombre + " (VERSION)", cn))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Trae solo lo cambiado (o creado) en esas tablas desde la última vez.
        /// Devuelve true si ALGO cambió en alguna.</summary>
        public static bool Sincronizar(params string[] tablas)
        {
            // One connection serves all the requested tables.
            bool cambio = false;
            using (var cn = Abrir())
            {
                foreach (string nombre in tablas)
                {
                    // Throws KeyNotFoundException for a name that Inicializar did not load.
                    var tabla = Tablas[nombre];
                    using (var cmd = new OleDbCommand(
                        "SELECT CLAVE, VERSION, BORRADO, DATOS FROM " + tabla.Nombre +
                        " WHERE VERSION > ? ORDER BY VERSION", cn))
                    {
                        // Reads back SOLAPE versions before the highest one already seen. Example:
                        // with UltimaVersion 100 the query asks for VERSION > 75. Rows between 76
                        // and 100 that are already held with an equal or newer version are then
                        // skipped below.
                        cmd.Parameters.Add("@v", OleDbType.Double).Value = tabla.UltimaVersion - SOLAPE;
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                string clave = rd.GetString(0);
                                double version = Convert.ToDouble(rd.GetValue(1));
                                // BORRADO may be NULL. Only a non-zero value counts as deleted.
                                bool borrado = !rd.IsDBNull(2) && Convert.ToInt32(rd.GetValue(2)) != 0;
                                // La página de seguridad vuelve a traer filas de antes; no se aplican
                                // si no son más nuevas que lo que ya hay (si no se reviven borrados).
                                Registro previo;
                                if (tabla.Filas.TryGetValue(clave, out previo) && previo.Version >= version) continue;
                                // A tombstone for a key this process does not hold still sets
                                // cambio to true, even though nothing is removed.
                                cambio = true;
                                if (borrado)
                                    tabla.Filas.Remove(clave);
                                else
                                    tabla.Filas[clave] = new Registro
                                    {
                                        Clave = clave, Version = version, T = tabla,
                                        Raw = Codec.Separar(rd.IsDBNull(3) ? "" : rd.GetString(3))
                                    };
                                // Rows arrive in VERSION order, so UltimaVersion ends at the
                                // highest version applied. Skipped rows do not move it.
                                if (version > tabla.UltimaVersion) tabla.UltimaVersion = version;
                            }
                        }
                    }
                }
            }
            // Returns false when nothing newer than the local copy was found, which includes the
            // case where no table names were passed.
            return cambio;
        }

        /// <summary>Guarda (o actualiza) una fila, o la borra, en la base compartida.</summary>
        public static void Guardar(Registro r, bool borrar = false)
        {
            using (var cn = Abrir())
            {
                double version;
                // The new version is one above the highest in the table, or 1 for an empty table.
                // Example: with MAX(VERSION) 57, this write gets 58.
                using (var cmd = new OleDbCommand("SELECT MAX(VERSION) FROM " + r.T.Nombre, cn))
                {
                    object o = cmd.ExecuteScalar();
                    version = o == null || o is DBNull ? 1 : Convert.ToDouble(o) + 1;
                }
                // A delete is soft. The row stays, with BORRADO=1 and DATOS NULL under a new
                // version, and that is what lets Sincronizar on other PCs see the removal.
                string datos = borrar ? null : Codec.Unir(r.Raw);
                int n;
                // The update runs first. If no row has this key, n is 0 and the row is inserted
                // instead.
                using (var cmd = new OleDbCommand(
                    "UPDATE " + r.T.Nombre + " SET VERSION=?, MODIFICADO=?, USUARIO=?, BORRADO=?, DATOS=? WHERE CLAVE=?", cn))
                {
                    // OleDb binds ? placeholders by position, so parameters must be added in the
                    // order the ? marks appear. The parameter names play no part in matching.
                    cmd.Parameters.Add("@1", OleDbType.Double).Value = version;
                    cmd.Parameters.Add("@2", OleDbType.Date).Value = DateTime.Now;
                    cmd.Parameters.Add("@3", OleDbType.VarWChar).Value = Recortar(Usuario + " @" + Environment.MachineName, 100);
                    // 1 marks a soft delete. Sincronizar treats any non-zero value as deleted.
                    cmd.Parameters.Add("@4", OleDbType.Integer).Value = borrar ? 1 : 0;
                    // A null string is sent as DBNull.Value because ADO.NET does not accept a
                    // plain null as a parameter value.
                    cmd.Parameters.Add("@5", OleDbType.LongVarWChar).Value = (object)datos ?? DBNull.Value;
                    cmd.Parameters.Add("@6", OleDbType.VarWChar).Value = r.Clave;
                    n = cmd.ExecuteNonQuery();
                }
                // This is the insert path. ORDEN gets the version of the first write and later
                // updates never change it, so it keeps the creation order. Deleting a key that is
                // not yet in the table also lands here and stores a tombstone row.
                if (n == 0)
                    using (var cmd = new OleDbCommand(
                        "INSERT INTO " + r.T.Nombre + " (CLAVE, ORDEN, VERSION, MODIFICADO, USUARIO, BORRADO, DATOS) VALUES (?,?,?,?,?,?,?)", cn))
                    {
                        cmd.Parameters.Add("@1", OleDbType.VarWChar).Value = r.Clave;
                        cmd.Parameters.Add("@2", OleDbType.Double).Value = version;
                        cmd.Parameters.Add("@3", OleDbType.Double).Value = version;
                        cmd.Parameters.Add("@4", OleDbType.Date).Value = DateTime.Now;
                        cmd.Parameters.Add("@5", OleDbType.VarWChar).Value = Recortar(Usuario + " @" + Environment.MachineName, 100);
                        cmd.Parameters.Add("@6", OleDbType.Integer).Value = borrar ? 1 : 0;
                        cmd.Parameters.Add("@7", OleDbType.LongVarWChar).Value = (object)datos ?? DBNull.Value;
                        cmd.ExecuteNonQuery();
                    }
                // The in-memory table changes only after the database write has succeeded. An
                // exception above leaves Filas as it was.
                r.Version = version;
                // The same Registro instance is stored, so later changes to r are visible through
                // Filas.
                if (borrar) r.T.Filas.Remove(r.Clave); else r.T.Filas[r.Clave] = r;
            }
        }

        /// <summary>Guarda varias filas en UNA sola conexión y en UNA sola pasada (mucho más
        /// rápido que llamar a Guardar fila por fila). Respeta los números de versión creciente
        /// en el orden de la lista, para que otro puesto las reciba en el mismo orden.</summary>
        public static void GuardarVarios(Tabla t, List<Registro> filas)
        {
            // An empty list returns without opening a connection.
            if (filas.Count == 0) return;
            using (var cn = Abrir())
            {
                double version;
                // There is one MAX(VERSION) read for the whole batch. Versions then rise by one
                // per row, in list order. Example: with MAX 40 and three rows, the rows get 41, 42
                // and 43.
                using (var cmd = new OleDbCommand("SELECT MAX(VERSION) FROM " + t.Nombre, cn))
                {
                    object o = cmd.ExecuteScalar();
                    version = o == null || o is DBNull ? 1 : Convert.ToDouble(o) + 1;
                }
                // Computed once, since the same user and machine stamp applies to every row.
                string usuario = Recortar(Usuario + " @" + Environment.MachineName, 100);
                // All updates and inserts share one transaction. Either every row is written, or,
                // if anything throws before Commit, the transaction is disposed without committing
                // and none are.
                using (var tr = cn.BeginTransaction())
                {
                    foreach (var r in filas)
                    {
                        string datos = Codec.Unir(r.Raw);
                        int n;
                        // BORRADO is forced to 0, so a row that was soft-deleted comes back with
                        // this data.
                        using (var cmd = new OleDbCommand(
                            "UPDATE " + t.Nombre + " SET VERSION=?, MODIFICADO=?, USUARIO=?, BORRADO=0, DATOS=? WHERE CLAVE=?", cn, tr))
                        {
                            cmd.Parameters.Add("@1", OleDbType.Double).Value = version;
                            cmd.Parameters.Add("@2", OleDbType.Date).Value = DateTime.Now;
                            cmd.Parameters.Add("@3", OleDbType.VarWChar).Value = usuario;
                            cmd.Parameters.Add("@4", OleDbType.LongVarWChar).Value = datos;
                            cmd.Parameters.Add("@5", OleDbType.VarWChar).Value = r.Clave;
                            n = cmd.ExecuteNonQuery();
                        }
                        // Inserts when the key is new. ORDEN takes the row's own version.
                        if (n == 0)
                            using (var cmd = new OleDbCommand(
                                "INSERT INTO " + t.Nombre + " (CLAVE, ORDEN, VERSION, MODIFICADO, USUARIO, BORRADO, DATOS) VALUES (?,?,?,?,?,0,?)", cn, tr))
                            {
                                cmd.Parameters.Add("@1", OleDbType.VarWChar).Value = r.Clave;
                                cmd.Parameters.Add("@2", OleDbType.Double).Value = version;
                                cmd.Parameters.Add("@3", OleDbType.Double).Value = version;
                                cmd.Parameters.Add("@4", OleDbType.Date).Value = DateTime.Now;
                                cmd.Parameters.Add("@5", OleDbType.VarWChar).Value = usuario;
                                cmd.Parameters.Add("@6", OleDbType.LongVarWChar).Value = datos;
                                cmd.ExecuteNonQuery();
                            }
                        // The version is assigned to the Registro as soon as its row is written,
                        // before the commit.
                        r.Version = version;
                        version++;
                    }
                    tr.Commit();
                }
                // Filas is updated only after Commit. If a key repeats in the list, the last
                // Registro ends up stored, carrying the highest version.
                foreach (var r in filas) t.Filas[r.Clave] = r;
            }
        }

        /// <summary>La columna USUARIO admite 100 caracteres, y el nombre de la PC puede
        /// pasarse de largo. Se ajusta para que no falle.</summary>
        static string Recortar(string s, int n) { return s.Length <= n ? s : s.Substring(0, n); }

        // ----- Config -----

        public static string LeerConfig(OleDbConnection cn, string clave)
        {
            using (var cmd = new OleDbCommand("SELECT VALOR FROM Config WHERE CLAVE=?", cn))
            {
                cmd.Parameters.Add("@c", OleDbType.VarWChar).Value = clave;
                object o = cmd.ExecuteScalar();
                // A missing key and a NULL value both read as an empty string.
                string v = o == null || o is DBNull ? "" : o.ToString();
                // "@CATALOGO" marks a value too long for VALOR. The real text is in Catalogo under
                // "CFG_" plus the key. ExecuteScalar takes the first row, FILA 0, which
                // GuardarConfig writes as a single field.
                if (v == "@CATALOGO")
                    using (var cmd2 = new OleDbCommand("SELECT DATOS FROM Catalogo WHERE CATALOGO=? ORDER BY FILA", cn))
                    {
                        cmd2.Parameters.Add("@n", OleDbType.VarWChar).Value = "CFG_" + clave;
                        object d = cmd2.ExecuteScalar();
                        return d == null || d is DBNull ? "" : d.ToString();
                    }
                return v;
            }
        }
        /// <summary>
        /// These convenience overloads open and dispose one connection per call.
        /// </summary>
        public static string LeerConfig(string clave) { using (var cn = Abrir()) return LeerConfig(cn, clave); }
        public static void GuardarConfig(string clave, string valor) { using (var cn = Abrir()) GuardarConfig(cn, clave, valor); }
        public static void GuardarConfig(OleDbConnection cn, string clave, string valor)
        {
            // VALOR is TEXT(255), so longer values go to Catalogo and VALOR holds only the marker.
            // Example: a 300-character value becomes row 0 of catalog "CFG_<key>", and VALOR
            // becomes "@CATALOGO". valor must not be null, since its Length is read.
            if (valor.Length > 255)
            {
                GuardarCatalogo(cn, "CFG_" + clave, new List<string[]> { new[] { valor } });
                valor = "@CATALOGO";
            }
            // The update runs first, and the insert runs only when no row matched. A later short
            // value overwrites the marker, and the old catalog entry stays in place but is no
            // longer read.
            using (var cmd = new OleDbCommand("UPDATE Config SET VALOR=? WHERE CLAVE=?", cn))
            {
                cmd.Parameters.Add("@v", OleDbType.VarWChar).Value = valor;
                cmd.Parameters.Add("@c", OleDbType.VarWChar).Value = clave;
                // A positive count means the key existed and was updated.
                if (cmd.ExecuteNonQuery() > 0) return;
            }
            using (var cmd = new OleDbCommand("INSERT INTO Config (CLAVE, VALOR) VALUES (?,?)", cn))
            {
                cmd.Parameters.Add("@c", OleDbType.VarWChar).Value = clave;
                cmd.Parameters.Add("@v", OleDbType.VarWChar).Value = valor;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes only the Config row. A "CFG_" catalog entry for the same key stays. A missing
        /// key does nothing.
        /// </summary>
        public static void BorrarConfig(string clave)
        {
            using (var cn = Abrir())
            using (var cmd = new OleDbCommand("DELETE FROM Config WHERE CLAVE=?", cn))
            { cmd.Parameters.Add("@c", OleDbType.VarWChar).Value = clave; cmd.ExecuteNonQuery(); }
        }

        /// <summary>Crea la tabla Catalogo si la base aún no la tiene.</summary>
        public static void AsegurarTablaCatalogo(OleDbConnection cn)
        {
            // Any error from the probe is taken to mean the Catalogo table is missing.
            try { using (var cmd = new OleDbCommand("SELECT TOP 1 CATALOGO FROM Catalogo", cn)) { cmd.ExecuteScalar(); return; } }
            catch
            {
                // Catalogo has no primary key. A named list is the set of rows that share a
                // CATALOGO value, ordered by FILA.
                using (var cmd = new OleDbCommand("CREATE TABLE Catalogo (CATALOGO TEXT(60), FILA INTEGER, DATOS MEMO)", cn))
                    cmd.ExecuteNonQuery();
                using (var cmd = new OleDbCommand("CREATE INDEX idx_cat ON Catalogo (CATALOGO)", cn))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces the whole named list. All its rows are deleted, then each entry of filas is
        /// inserted with FILA equal to its index. An empty filas leaves the name with no rows.
        /// </summary>
        public static void GuardarCatalogo(OleDbConnection cn, string nombre, List<string[]> filas)
        {
            using (var tr = cn.BeginTransaction())
            {
                // The delete and the inserts share one transaction, so a failure leaves the
                // previous rows of the named list in place.
                using (var cmd = new OleDbCommand("DELETE FROM Catalogo WHERE CATALOGO=?", cn, tr))
                { cmd.Parameters.Add("@n", OleDbType.VarWChar).Value = nombre; cmd.ExecuteNonQuery(); }
                for (int i = 0; i < filas.Count; i++)
                    using (var cmd = new OleDbCommand("INSERT INTO Catalogo (CATALOGO, FILA, DATOS) VALUES (?,?,?)", cn, tr))
                    {
                        cmd.Parameters.Add("@n", OleDbType.VarWChar).Value = nombre;
                        cmd.Parameters.Add("@f", OleDbType.Integer).Value = i;
                        // Fields are joined with the 0x1E character. Any 0x1E inside a field
                        // becomes a space, and a null field becomes empty. Example: {"A", null,
                        // "B"} is stored as A, then an empty field, then B, separated by 0x1E.
                        cmd.Parameters.Add("@d", OleDbType.LongVarWChar).Value =
                            string.Join(((char)0x1E).ToString(), filas[i].Select(x => (x ?? "").Replace((char)0x1E, ' ')));
                        cmd.ExecuteNonQuery();
                    }
                tr.Commit();
            }
        }

        /// <summary>
        /// Opens its own connection. Returns an empty list when the name has no rows.
        /// </summary>
        public static List<string[]> LeerCatalogo(string nombre)
        {
            var r = new List<string[]>();
            using (var cn = Abrir())
            using (var cmd = new OleDbCommand("SELECT DATOS FROM Catalogo WHERE CATALOGO=? ORDER BY FILA", cn))
            {
                cmd.Parameters.Add("@n", OleDbType.VarWChar).Value = nombre;
                // Each stored row is split back on 0x1E. A NULL or empty DATOS yields a
                // one-element array holding an empty string, not an empty array.
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        r.Add((rd.IsDBNull(0) ? "" : rd.GetString(0)).Split((char)0x1E));
            }
            return r;
        }

        /// <summary>
        /// Shared by all callers of NuevaClave and only touched under lock(azar).
        /// </summary>
        static readonly Random azar = new Random();
        /// <summary>
        /// The second, formatted "yyMMdd-HHmmss", whose keys are in clavesEmitidas. A new second
        /// clears the set, so it holds at most 1000 keys.
        /// </summary>
        static string segundoClaves;
        static readonly HashSet<string> clavesEmitidas = new HashSet<string>();

        /// <summary>
        /// The prefix is used exactly as given, with no separator before the timestamp.
        /// </summary>
        public static string NuevaClave(string prefijo)
        {
            int n;
            // Random is not thread-safe, so the lock keeps concurrent callers from corrupting its
            // state.
            // The key combines the prefix, the local time to the second and a random 000 to 999
            // suffix, for example "OS" + "240105-143012-047". Keys already issued by this process
            // in the same second are not repeated; keys from another PC can still collide.
            lock (azar)
                while (true)
                {
                    string s = DateTime.Now.ToString("yyMMdd-HHmmss");
                    if (s != segundoClaves) { segundoClaves = s; clavesEmitidas.Clear(); }
                    // If all 1000 suffixes are taken within one second, the loop keeps drawing
                    // until the clock reaches the next second and the set is cleared.
                    n = azar.Next(0, 1000);
                    string k = prefijo + s + "-" + n.ToString("000");
                    if (clavesEmitidas.Add(k)) return k;
                }
        }
    }
}
