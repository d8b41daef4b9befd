using System;
using System.Collections.Generic;
using System.Linq;

namespace Calnevex
{
    // =====================================================================
    // AGENDA DE PRÓXIMAS CITAS (tabla Agenda)
    // Controles y valoraciones agendados para otro día. ESTADO: PENDIENTE, ATENDIDA o
    // CANCELADA (VENCIDA sólo se muestra, FormAgenda.EstadoMostrado). ORIGEN: MANUAL,
    // CONSULTA, CASO o ACCIDENTE, con la clave del registro de origen en ORIGEN_CLAVE.
    // =====================================================================
    public static class Agenda
    {
        const string PENDIENTE = "PENDIENTE", ATENDIDA = "ATENDIDA";

        static Tabla T { get { return Db.T("Agenda"); } }

        public static IEnumerable<Registro> Todas { get { return T.Filas.Values; } }

        public static List<Registro> DePaciente(string ced)
        {
            ced = Txt.Cedula(ced);
            return Todas.Where(a => Txt.Cedula(a["CEDULA"]) == ced)
                .OrderBy(a => a.Fecha("FECHA")).ThenBy(a => Seg.Hora(a["HORA"])).ToList();
        }

        // la primera cita pendiente de hoy en adelante; las de días anteriores cuentan como vencidas
        public static Registro Proxima(string ced)
        {
            return DePaciente(ced).FirstOrDefault(a => a["ESTADO"] == PENDIENTE && a.Fecha("FECHA").Date >= DateTime.Today);
        }

        public static List<Registro> PendientesDelDia(DateTime dia)
        {
            return Todas.Where(a => a["ESTADO"] == PENDIENTE && a.Fecha("FECHA").Date == dia.Date).ToList();
        }

        public static int Vencidas()
        {
            return Todas.Count(a => FormAgenda.EstadoMostrado(a) == "VENCIDA");
        }

        // Nueva cita (existente == null) queda PENDIENTE; al editar, obs se agrega a las notas.
        public static void Guardar(Registro existente, string ced, string nombre, DateTime fecha, string hora, string tipo,
            string motivo, string origen, string origenClave, string obs)
        {
            Registro r;
            if (existente != null) r = existente.Copia();
            else
            {
                r = T.Nuevo(Farmacia.NuevaClave("AGE-"));
                Paciente p = Srv.Paciente(ced);
                r.Set("CEDULA", Txt.Cedula(ced));
                r.Set("COLABORADOR", p != null ? p.Nombre : nombre);
                if (p != null) { r.Set("EMPRESA", p.Empresa); r.Set("AREA", p.Area); }
                r.Set("ORIGEN", origen); r.Set("ORIGEN_CLAVE", origenClave);
                r.Set("ESTADO", PENDIENTE);
                r.Set("REGISTRADO_POR", Sesion.Usuario == null ? Db.Usuario : Sesion.Usuario.Iniciales);
                r.Set("FECHA_REGISTRO", DateTime.Now);
            }
            r.Set("FECHA", fecha.Date); r.Set("HORA", hora);
            r.Set("TIPO_ATENCION", tipo); r.Set("MOTIVO", motivo);
            Anotar(r, obs);
            Db.Guardar(r, false);
        }

        public static void CambiarEstado(Registro cita, string estado, string nota)
        {
            Registro r = cita.Copia();
            r.Set("ESTADO", estado);
            Anotar(r, nota);
            Db.Guardar(r, false);
        }

        // crea la cita en la sala de espera (sin signos: se ponen con "Editar triaje") y deja la
        // agendada ATENDIDA con la clave de esa cita en CITA_SALA
        public static Registro PasarASala(Registro cita, string tipo, string dep, Persona med, Persona enf)
        {
            Paciente p = Srv.Paciente(cita["CEDULA"]) ?? new Paciente { Cedula = Txt.Cedula(cita["CEDULA"]),
                Nombre = cita["COLABORADOR"], Area = cita["AREA"], Empresa = cita["EMPRESA"] };
            Registro h = Srv.NuevaCita(p, tipo, dep, med, enf, new Dictionary<string, object>());
            Registro a = cita.Copia();
            a.Set("CITA_SALA", h.Clave);
            CambiarEstado(a, ATENDIDA, "");
            return h;
        }

        // casos abiertos con próxima valoración que no tienen una cita pendiente en la agenda
        public static List<Registro> SugerenciasDeCasos()
        {
            HashSet<string> agendados = new HashSet<string>(Todas.Where(a => a["ORIGEN"] == "CASO" && a["ESTADO"] == PENDIENTE).Select(a => a["ORIGEN_CLAVE"]));
            return Casos.Todos.Where(c => c["ESTADO"] == Casos.ABIERTO && Seg.HayFecha(c.Fecha("PROXIMA_VALORACION")) && !agendados.Contains(c.Clave))
                .OrderBy(c => c.Fecha("PROXIMA_VALORACION")).ToList();
        }

        // Tipo de atención para la valoración de un caso: REINTEGRO tras un reposo, si no
        // CONSULTAS DISPENSARIO (con la grafía del catálogo cuando está en él).
        public static string TipoSugerido(Registro caso)
        {
            string t = caso["TIPO"] == Casos.REPOSO ? "REINTEGRO" : "CONSULTAS DISPENSARIO";
            return Cat.Tipos.FirstOrDefault(x => Txt.Norm(x) == t) ?? t;
        }

        // las notas se acumulan separadas por " | " (FormAgendarCita las muestra una por línea)
        static void Anotar(Registro r, string nota)
        {
            nota = (nota ?? "").Trim();
            if (nota != "") r.Set("OBSERVACIONES", r["OBSERVACIONES"] == "" ? nota : r["OBSERVACIONES"] + " | " + nota);
        }
    }
}
