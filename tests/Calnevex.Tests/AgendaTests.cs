/*
 * Tests for the agenda of upcoming appointments. Each test calls Sistema.Nuevo, registers the
 * worker 0912345678, then books through the Agendar helper or through other modules (Srv, Casos,
 * Anulaciones, CitasSst). It then checks what Agenda, Expediente and the waiting room report. The
 * assertions use Single over Agenda.Todas, so every test relies on the agenda starting empty after
 * Sistema.Nuevo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calnevex;
using Xunit;

namespace Calnevex.Tests
{
    /// <summary>Agenda de próximas citas: jobs 12, 22, 23, 24 and 39 of JOBS.md.</summary>
    public class AgendaTests
    {
        /// <summary>
        /// Saves a new appointment (null record) with an empty name, fixed type and motive
        /// "Control". It returns the record with the highest Version among that cédula's
        /// appointments, which the tests treat as the one just saved.
        /// </summary>
        static Registro Agendar(string ced, DateTime fecha, string hora = "", string origen = "MANUAL", string clave = "", string obs = "")
        {
            Agenda.Guardar(null, ced, "", fecha, hora, "CONSULTAS DISPENSARIO", "Control", origen, clave, obs);
            return Agenda.Todas.Where(a => a["CEDULA"] == ced).OrderByDescending(a => a.Version).First();
        }

        /// <summary>
        /// Opens a consultation with the same person as both doctor and attending user, and no
        /// extra fields.
        /// </summary>
        static Registro Consulta(Paciente p, Persona medico)
        {
            return Srv.NuevaCita(p, "CONSULTAS DISPENSARIO", "DM", medico, medico, new Dictionary<string, object>());
        }

        // job 12: the room's banner counts today's pending appointments and the overdue ones
        [Fact]
        public void Banner_CuentaLasDeHoyYLasVencidas()
        {
            Sistema.Nuevo();
            Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            // Five appointments. Yesterday's stays pending and counts as overdue; today's and
            // tomorrow's stay pending; a second one today is cancelled, and one from two days ago
            // is attended.
            Agendar("0912345678", DateTime.Today.AddDays(-1));
            Agendar("0912345678", DateTime.Today);
            Agendar("0912345678", DateTime.Today.AddDays(1));
            Agenda.CambiarEstado(Agendar("0912345678", DateTime.Today), "CANCELADA", "no vino");
            Agenda.CambiarEstado(Agendar("0912345678", DateTime.Today.AddDays(-2)), "ATENDIDA", "");

            // Only one of the two appointments for today is still pending, and only yesterday's
            // counts as overdue: the attended one from two days ago does not count, so both
            // expected values are 1.
            Assert.Single(Agenda.PendientesDelDia(DateTime.Today));
            Assert.Equal(1, Agenda.Vencidas());
        }

        // job 24: the record shows the earliest pending appointment from today on
        [Fact]
        public void Expediente_MuestraLaProximaCitaDesdeHoy()
        {
            Sistema.Nuevo();
            Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            // Yesterday's appointment is earlier than the others but is excluded, because the next
            // appointment is searched from today on.
            Agendar("0912345678", DateTime.Today.AddDays(-1));
            Agendar("0912345678", DateTime.Today.AddDays(3));
            var hoy = Agendar("0912345678", DateTime.Today, "15:00");

            Assert.Equal(hoy.Clave, Expediente.EstadoActual("0912345678").ProximaCita.Clave);
            Agenda.CambiarEstado(hoy, "CANCELADA", "");
            // Once today's appointment is cancelled, the next pending one is the one three days
            // ahead.
            Assert.Equal(DateTime.Today.AddDays(3), Expediente.EstadoActual("0912345678").ProximaCita.Fecha("FECHA"));
            // An unknown cédula has no next appointment and gives null.
            Assert.Null(Agenda.Proxima("0999999999"));
        }

        // job 23: schedule, change the date with a note, pass to the waiting room
        [Fact]
        public void Agenda_EditarYPasarASala()
        {
            var admin = Sistema.Nuevo();
            Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            var cita = Agendar("0912345678", DateTime.Today.AddDays(7), obs: "traer exámenes");
            // The name was passed empty, yet the saved appointment carries the worker's full name,
            // surname first.
            Assert.Equal("Loor Vera Juan Carlos", cita["COLABORADOR"]);
            Assert.Equal("PRODUCCIÓN", cita["AREA"]);
            Assert.Equal("PENDIENTE", cita["ESTADO"]);

            // Passing the existing record edits it in place, as the Single on the next line shows.
            // The new note is appended after the old one with " | ".
            Agenda.Guardar(cita, cita["CEDULA"], cita["COLABORADOR"], DateTime.Today, "09:30", cita["TIPO_ATENCION"], cita["MOTIVO"], "MANUAL", "", "adelantada");
            cita = Agenda.Todas.Single();
            Assert.Equal(DateTime.Today, cita.Fecha("FECHA"));
            Assert.Equal("traer exámenes | adelantada", cita["OBSERVACIONES"]);

            // Sending the appointment to the waiting room creates a consultation. The appointment
            // becomes ATENDIDA, stores the consultation key in CITA_SALA, and the room lists it as
            // AGENDADO.
            Registro h = Agenda.PasarASala(cita, "CONSULTAS DISPENSARIO", "DM", admin, admin);
            cita = Agenda.Todas.Single();
            Assert.Equal("ATENDIDA", cita["ESTADO"]);
            Assert.Equal(h.Clave, cita["CITA_SALA"]);
            Assert.Contains(Srv.Sala(DateTime.Today, DateTime.Today, "TODOS", ""), i => i.Codigo == h.Clave && i.Estado == "AGENDADO");
        }

        // job 23: a case's next review is suggested until it is on the agenda
        [Fact]
        public void Sugerencia_DesapareceAlAgendarla()
        {
            var admin = Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            Registro h = Consulta(p, admin);
            // The rest runs from today to today+2, so the suggested review is the day after it
            // ends: today+3.
            h.Set("¿REPOSO?", "SI"); h.Set("INICIO REPOSO", DateTime.Today); h.Set("FIN REPOSO", DateTime.Today.AddDays(2));
            Casos.DesdeConsulta(h, DateTime.MinValue, DateTime.MinValue);

            Registro caso = Assert.Single(Agenda.SugerenciasDeCasos());
            Assert.Equal(DateTime.Today.AddDays(3), caso.Fecha("PROXIMA_VALORACION"));
            Assert.Equal("REINTEGRO", Txt.Norm(Agenda.TipoSugerido(caso)));
            // Booking the review with origin "CASO" and the case key links it to the case, so the
            // suggestion is dropped.
            Agenda.Guardar(null, caso["CEDULA"], caso["COLABORADOR"], caso.Fecha("PROXIMA_VALORACION"), "", Agenda.TipoSugerido(caso), "Valoración de reintegro", "CASO", caso.Clave, "");
            Assert.Empty(Agenda.SugerenciasDeCasos());
        }

        // job 22: voiding a consultation cancels the appointment it scheduled
        [Fact]
        public void Anular_CancelaLaCitaDeLaConsulta()
        {
            var admin = Sistema.Nuevo();
            var p = Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            Registro h = Consulta(p, admin);
            // The appointment is tied to the consultation through origin "CONSULTA" and the
            // consultation key.
            Agendar("0912345678", DateTime.Today.AddDays(7), origen: "CONSULTA", clave: h.Clave);

            Anulaciones.Anular(h, "registrada por error");

            Registro cita = Agenda.Todas.Single();
            Assert.Equal("CANCELADA", cita["ESTADO"]);
            Assert.Equal("consulta anulada", cita["OBSERVACIONES"]);
        }

        // job 39: an external appointment of the injured books one control visit the next working day
        [Fact]
        public void CitaDelAccidentado_AgendaUnControl()
        {
            Sistema.Nuevo();
            Sistema.Trabajador("0912345678", "Loor Vera", "Juan Carlos");
            Registro ev = Db.T("Eventos").Nuevo("EV-0001");
            ev.Set("Cédula", "0912345678"); ev.Set("Trabajador", "Loor Vera Juan Carlos");
            Registro c = CitasSst.Nueva(ev);
            // The days up to the coming Saturday (0 if today is Saturday) plus 7 give a Saturday 7
            // to 13 days ahead. For example, on a Wednesday (3): (6-3+7)%7 = 3, +7 = 10 days.
            DateTime sabado = DateTime.Today.AddDays(((int)DayOfWeek.Saturday - (int)DateTime.Today.DayOfWeek + 7) % 7 + 7);
            c.Set("FECHA_CITA", sabado); c.Set("ESPECIALIDAD", "Traumatología");

            // The save runs twice, but Assert.Single requires it to leave only one control
            // appointment.
            CitasSst.Guardar(c, false, true);
            CitasSst.Guardar(c, false, true);

            Registro control = Assert.Single(Agenda.Todas);
            Assert.Equal("ACCIDENTE", control["ORIGEN"]);
            Assert.Equal(c.Clave, control["ORIGEN_CLAVE"]);
            // Saturday+2 is the Monday, which skips the Sunday.
            Assert.Equal(sabado.AddDays(2), control.Fecha("FECHA"));
        }
    }
}
