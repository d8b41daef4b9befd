/*
 * Builds a fresh system for each test and drives the pharmacy, medical equipment, company budgets,
 * holidays and working days, SST events and indicators, case follow-up, health surveillance,
 * priority group and period reports through the program's own static classes. Every test calls
 * Nuevo first, because the helpers below rely on the opened base and on the administrator that
 * Sistema.Nuevo puts in Sesion.Usuario. The helpers then write rows as the forms would, and the
 * assertions read them back through the program's queries. Tests share the base and static caches,
 * which is why parallel runs are turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calnevex;
using Xunit;

namespace Calnevex.Tests
{
    /// <summary>
    /// Jobs 30, 31, 32, 36, 38, 40–45 of JOBS.md (no missing class of their own): one test per job
    /// through the program's classes as its forms join them, then the rules those jobs rest on.
    /// </summary>
    public class TrabajosTests
    {
        /// <summary>
        /// Same text that Sistema.Trabajador writes as NOMBRE_EMPRESA. Worker rows, storerooms, SST
        /// hour keys and budget lookups compare it as an exact string, so they all line up on one
        /// company.
        /// </summary>
        const string EMPRESA = "INDUSTRIAS DEMO S.A.";

        // ── ayudas: lo que escriben los formularios ─────────────────────────────

        /// <summary>A fresh system; the holiday and SST-list caches are static, so they are reset.</summary>
        static Persona Nuevo()
        {
            // Each call makes a new temporary folder and base, and logs in the administrator with
            // initials AP.
            var admin = Sistema.Nuevo();
            // The caches are reset only after the new base is in place, so they reload from the
            // base this test writes to.
            Feriados.Refrescar(); Sst.RecargarListas();
            return admin;
        }

        /// <summary>Product as FormFarmacia.EditarProducto saves it (code from SiguienteCodigo).</summary>
        static string Producto(string nombre, double costo, string origen = "COMPRA", double minimo = 0)
        {
            // Product rows are re-read from the base before a code is chosen, so SiguienteCodigo
            // counts what earlier calls saved. This is how the second medicine gets MED-0002.
            Db.Sincronizar("FarProductos");
            // The row key is the generated code, and the method returns that key.
            var p = Farmacia.T(Farmacia.PRODUCTOS).Nuevo(Farmacia.SiguienteCodigo("MEDICAMENTO"));
            p.Set("CATEGORIA", "MEDICAMENTO"); p.Set("NOMBRE", nombre); p.Set("CONCENTRACION", "500 MG");
            p.Set("FORMA", "TABLETA"); p.Set("UNIDAD", "TABLETA"); p.Set("ORIGEN", origen);
            p.Set("COSTO_UNITARIO", costo); p.Set("STOCK_MINIMO", minimo); p.Set("ACTIVO", "SI");
            // An IESS product is marked as not for sale, and its catalogue cost is forced to zero
            // whatever costo was passed. The budget test relies on this: METFORMINA adds nothing
            // to a company's consumption.
            if (Txt.Norm(origen) == "IESS") { p.Set("PROHIBIDA_VENTA", "SI"); p.Set("COSTO_UNITARIO", 0d); }
            // The one-argument Guardar is used here, while history and payroll rows elsewhere use
            // the two-argument form.
            Db.Guardar(p);
            return p.Clave;
        }

        /// <summary>Storeroom as FormFarmacia.EditarBodega saves it.</summary>
        static void Bodega(string clave, string tipo, string empresa)
        {
            // The caller chooses the storeroom key. Tests use keys such as BOT-PLANTA or AMB-01
            // and refer to them later in transfers and alerts.
            var b = Farmacia.T(Farmacia.BODEGAS).Nuevo(clave);
            // EMPRESA is the company that consumption in this storeroom is charged to. An
            // equipment item moved here takes this company too (the equipment test expects NAVIERA
            // SUR after its TRASLADO).
            b.Set("NOMBRE", "Botiquín " + clave); b.Set("TIPO", tipo); b.Set("EMPRESA", empresa);
            b.Set("UBICACION", "PLANTA"); b.Set("ACTIVA", "SI");
            Db.Guardar(b);
        }

        /// <summary>
        /// Takes a fresh Stock snapshot on every call, so it reflects movements saved just before.
        /// </summary>
        static LoteStock Lote(string bodega, string prod, string lote)
        {
            // Returns null when no such lot exists, so an assertion on its Cantidad would then
            // throw instead of failing cleanly.
            return Farmacia.Stock().FirstOrDefault(l => l.Bodega == bodega && l.Producto == prod && l.Lote == lote);
        }

        /// <summary>A closed consultation as FormConsulta.Guardar leaves it in Historial.</summary>
        static Registro Consulta(Paciente p, DateTime fecha, string cie, string dx, int diasReposo = 0, DateTime inicio = default(DateTime),
            DateTime indicacionHasta = default(DateTime), string status = "ATENDIDO")
        {
            // Srv.NuevaCita builds the Historial row for the patient with module DM and the
            // session user. It needs Sesion.Usuario, which Nuevo sets.
            var h = Srv.NuevaCita(p, "MORBILIDAD", "DM", Sesion.Usuario, null, new Dictionary<string, object>());
            // Only the date part is stored, so comparisons with DateTime.Today and fixed dates
            // match.
            h.Set("FECHA", fecha.Date);
            h.Set("PATOLOGÍA", "GENERAL"); h.Set("DIAGNÓSTICO / DESCRIPCIÓN", dx); h.Set("CÓDIGO CIE-10", cie);
            h.Set("¿REPOSO?", diasReposo > 0 ? "SI" : "NO");
            if (diasReposo > 0)
            {
                // Leave type and the 09:00 hour are fixed. Only start, end and length vary between
                // tests.
                h.Set("TIPO REPOSO", "ENFERMEDAD DE 1 A 3 DIAS"); h.Set("INICIO REPOSO", inicio.Date);
                // The end day is inclusive: 3 days from 5 March end on 7 March, and 4 days from 14
                // June end on 17 June.
                h.Set("FIN REPOSO", inicio.Date.AddDays(diasReposo - 1)); h.Set("HORA REPOSO", new TimeSpan(9, 0, 0));
                h.Set("DÍAS REPOSO", diasReposo);
            }
            // default(DateTime) in the optional parameters means "no indication"; Seg.HayFecha is
            // what tells it apart from a real date.
            bool ind = Seg.HayFecha(indicacionHasta);
            h.Set("¿REUBICACIÓN / INDICACIÓN?", ind ? "SI" : "NO");
            // The cast to DateTime? gives the conditional one type, so null can be stored when
            // there is no indication.
            h.Set("DURACIÓN INDICACIÓN", ind ? (DateTime?)indicacionHasta.Date : null);
            // The detail text ends up as the DETALLE of a restriction case (checked in the
            // restriction test).
            h.Set("INDICACIONES MÉDICAS", ind ? "NO LEVANTAR PESO" : "");
            // The status defaults to ATENDIDO. Tests pass AGENDADO to close it later, or
            // Anulaciones.ANULADA to check that annulled consultations are left out.
            h.Set("STATUS", status); h.Set("MÉDICO", "AP");
            Db.Guardar(h, false);
            return h;
        }

        /// <summary>An SST event as FormEvento.Guardar builds it before Sst.GuardarEvento.</summary>
        static string Evento(Paciente p, string tipo, DateTime fecha, double dias, DateTime inicio, string reportado = "PENDIENTE")
        {
            // The event's id comes back from Sst.GuardarEvento below, and the tests use that id as
            // the key into Sst.TE.
            var r = Sst.TE.Nuevo("");
            r.Set("Cédula", p.Cedula); r.Set("Trabajador", p.Nombre.ToUpperInvariant()); r.Set("Sexo", p.Sexo);
            r.Set("Puesto de Trabajo", p.Puesto); r.Set("Departamento", p.Area); r.Set("Empresa", p.Empresa);
            r.Set("Tipo de Evento", tipo); r.Set("Fecha del evento", fecha.Date); r.Set("Hora del evento", "10:00");
            r.Set("Mecanismo", "CAÍDA"); r.Set("Parte Afectada", "TOBILLO"); r.Set("Diagnóstico", "S93.4 ESGUINCE");
            r.Set("Traslado en Ambulancia", "NO"); r.Set("Reportado Autoridad", reportado);
            // The absence flag uses "SÍ" with an accent and follows dias: any positive number of
            // rest days marks absence.
            r.Set("Genera Ausentismo", dias > 0 ? "SÍ" : "NO"); r.Set("Días Reposo", dias);
            // The rest end comes from Sst.FinReposo, which takes fractional days. For example, 5
            // days from 24/12/2024 end on 28/12/2024 in the working-days test.
            if (dias > 0) { r.Set("INICIO DESCANSO", inicio.Date); r.Set("FIN DESCANSO", Sst.FinReposo(inicio, dias)); }
            // With a rest start, the control date is the day after the rest ends. With
            // DateTime.MinValue as start, it is two days after the event.
            r.Set("Fecha Control", Seg.HayFecha(inicio) ? Sst.FinReposo(inicio, dias).AddDays(1) : fecha.AddDays(2));
            r.Set("Estado del Evento", "Abierto");
            // Returns the id that Ev and the SST, case and IESS calls take.
            return Sst.GuardarEvento(r, true);
        }

        /// <summary>
        /// Events are re-read from the base first, so changes made by Sst, ReposoEvento and
        /// ReporteIess show up. An unknown id makes the indexer throw.
        /// </summary>
        static Registro Ev(string id) { Db.Sincronizar("Eventos"); return Sst.TE.Filas[id]; }

        // ── 42 Farmacia: ingreso, transferencia, conteo, ajuste, kardex ─────────

        [Fact]
        public void Farmacia_ingreso_transferencia_conteo_baja_y_kardex()
        {
            // Checks receipt, transfer, count, write-off, adjustment and kardex on one product,
            // ending with the stock in both storerooms.
            Nuevo();
            // AsegurarBodegasBase creates the base storerooms; after it only FAR-DM and FAR-IESS
            // are active.
            Farmacia.Sincronizar(); Farmacia.AsegurarBodegasBase();
            string p = Producto("PARACETAMOL", 0.10);
            Bodega("BOT-PLANTA", "BOTIQUÍN ÁREA", EMPRESA);
            DateTime hoy = DateTime.Today;
            // L2 is entered before L1 but expires later, so the transfer order below cannot come
            // from insertion order.
            Farmacia.Ingreso("FAR-DM", p, "L2", hoy.AddDays(200), 20, 0.10, "FAC-1", "DISTRIBUIDORA", "");
            Farmacia.Ingreso("FAR-DM", p, "L1", hoy.AddDays(100), 10, 0.10, "FAC-1", "DISTRIBUIDORA", "");

            // Reposición del botiquín: 12 salen por FEFO, primero el lote que vence antes.
            Farmacia.Transferencia("FAR-DM", "BOT-PLANTA", new List<KeyValuePair<string, double>> { new KeyValuePair<string, double>(p, 12) }, "");
            // 12 units leave by earliest expiry: all 10 of L1, then 2 of L2.
            Assert.Equal(10, Lote("BOT-PLANTA", p, "L1").Cantidad);
            Assert.Equal(2, Lote("BOT-PLANTA", p, "L2").Cantidad);
            // The transferred lot keeps the expiry date it had in FAR-DM.
            Assert.Equal(hoy.AddDays(100), Lote("BOT-PLANTA", p, "L1").Vence);

            // El botiquín cuenta 9 de 12: la diferencia es un consumo cargado a su empresa.
            Assert.Equal(1, Farmacia.RegistrarConteo("BOT-PLANTA", new Dictionary<string, double> { { p, 9 } }, "viaje 12"));
            // Only one CONSUMO movement may exist for this storeroom, so Single fails if the count
            // split it.
            var consumo = Farmacia.Kardex(p, "BOT-PLANTA").Single(m => m["TIPO"] == Farmacia.CONSUMO);
            Assert.Equal(-3, consumo.Num("CANTIDAD"));
            // The shortfall is taken from L1, the lot that expires first.
            Assert.Equal("L1", consumo["LOTE"]);
            // The cost is charged to the storeroom's company, not to a patient.
            Assert.Equal(EMPRESA, consumo["EMPRESA_CARGO"]);

            // Una baja siempre resta, aunque se escriba en positivo.
            Farmacia.AjusteOBaja(Farmacia.BAJA, "FAR-DM", p, "L2", hoy.AddDays(200), 5, "dañado");
            // An adjustment keeps the sign it was given: +1.
            Farmacia.AjusteOBaja(Farmacia.AJUSTE, "FAR-DM", p, "L2", hoy.AddDays(200), 1, "recontado");

            var kardex = Farmacia.Kardex(p, "FAR-DM");
            // Kardex returns movements in the order they were made. The transfer shows as two rows
            // because it took from two lots.
            Assert.Equal(new[] { Farmacia.INGRESO, Farmacia.INGRESO, Farmacia.TRANSFERENCIA, Farmacia.TRANSFERENCIA, Farmacia.BAJA, Farmacia.AJUSTE },
                kardex.Select(m => m["TIPO"]).ToArray());
            // 20 + 10 − 10 − 2 − 5 + 1 = 14.
            Assert.Equal(14, kardex.Sum(m => m.Num("CANTIDAD")));
            // Stock computed from lots must equal the sum of the kardex.
            Assert.Equal(14, Farmacia.StockDe(Farmacia.Stock(), "FAR-DM", p));
            // 12 transferred minus the 3 consumed by the count.
            Assert.Equal(9, Farmacia.StockDe(Farmacia.Stock(), "BOT-PLANTA", p));
        }

        [Fact]
        public void Farmacia_despacha_primero_el_lote_que_vence_antes_y_no_toca_el_vencido()
        {
            // Checks that dispensing takes the lot that expires first and leaves the expired lot
            // alone.
            Nuevo();
            Farmacia.Sincronizar(); Farmacia.AsegurarBodegasBase();
            string p = Producto("IBUPROFENO", 0.2);
            DateTime hoy = DateTime.Today;
            // VIEJO expired yesterday, so it must not be dispensed.
            Farmacia.Ingreso("FAR-DM", p, "VIEJO", hoy.AddDays(-1), 5, 0.2, "", "", "");
            Farmacia.Ingreso("FAR-DM", p, "B", hoy.AddDays(300), 5, 0.2, "", "", "");
            Farmacia.Ingreso("FAR-DM", p, "A", hoy.AddDays(30), 5, 0.2, "", "", "");
            // Disponible leaves out the expired lot: 15 units entered, 10 usable.
            Assert.Equal(10, Farmacia.Disponible(Farmacia.Stock(), "FAR-DM", p));

            // 7 units: all 5 of A (30 days), then 2 of B (300 days). Each lot gives one movement
            // row.
            var movs = Farmacia.Consumo("FAR-DM", p, 7, "", "", "curación");
            Assert.Equal(new[] { "A:-5", "B:-2" }, movs.Select(m => m["LOTE"] + ":" + m.Num("CANTIDAD")).ToArray());
            // The expired lot still holds its 5 units.
            Assert.Equal(5, Lote("FAR-DM", p, "VIEJO").Cantidad);
            // The expired lot is reported as a VENCIDO alert for the product.
            Assert.Contains(Farmacia.Alertas(Farmacia.Stock()), a => a.Tipo == "VENCIDO" && a.Producto == p);
        }

        [Fact]
        public void Farmacia_receta_sin_stock_suficiente_sale_sin_lote_y_deja_la_alerta_negativo()
        {
            // Checks that a prescription larger than the stock is still fully dispensed, leaving
            // negative stock and an alert.
            var admin = Nuevo();
            Farmacia.Sincronizar(); Farmacia.AsegurarBodegasBase();
            string p = Producto("LORATADINA", 0.05);
            // Only 3 units exist, while the prescription asks for 5.
            Farmacia.Ingreso("FAR-DM", p, "L1", DateTime.Today.AddDays(60), 3, 0.05, "", "", "");
            var pac = Sistema.Trabajador("0912345678", "PAREDES LUNA", "JUAN CARLOS");

            var rec = Farmacia.CrearReceta(pac, null, new List<ItemReceta> { new ItemReceta { Producto = p, Nombre = "LORATADINA", Cantidad = 5, Indicacion = "1 diaria" } },
                "FAR-DM", admin, "J30", "RINITIS", "");

            // Items are read back by the prescription's key; a single line is expected.
            var item = Farmacia.ItemsDe(rec.Clave).Single();
            // The whole quantity counts as dispensed, not just what the lots held.
            Assert.Equal(5, item.Num("DESPACHADO"));
            // LOTES records where units came from: 3 from L1 and the 2 missing as SIN LOTE.
            Assert.Equal("L1:3; SIN LOTE:2", item["LOTES"]);
            // 3 − 5 leaves FAR-DM at −2 for this product.
            Assert.Equal(-2, Farmacia.StockDe(Farmacia.Stock(), "FAR-DM", p));
            // Exactly one alert is expected for the product, of type NEGATIVO, in the storeroom
            // that went below zero.
            var al = Farmacia.Alertas(Farmacia.Stock()).Single(a => a.Producto == p);
            Assert.Equal("NEGATIVO", al.Tipo);
            Assert.Equal("FAR-DM", al.Bodega);
        }

        [Fact]
        public void Farmacia_conteo_con_sobrante_ajusta_el_lote_con_mas_saldo_y_transferir_a_si_misma_falla()
        {
            // Checks that a surplus from a count is added to the lot with the larger balance, and
            // that a transfer to the same storeroom is refused.
            Nuevo();
            Farmacia.Sincronizar(); Farmacia.AsegurarBodegasBase();
            string p = Producto("OMEPRAZOL", 0.3);
            // CHICO expires first but holds less; GRANDE holds 8, so together there are 10.
            Farmacia.Ingreso("FAR-DM", p, "CHICO", DateTime.Today.AddDays(40), 2, 0.3, "", "", "");
            Farmacia.Ingreso("FAR-DM", p, "GRANDE", DateTime.Today.AddDays(400), 8, 0.3, "", "", "");

            // Counting 13 against 10 leaves 3 over, and one product changes.
            Assert.Equal(1, Farmacia.RegistrarConteo("FAR-DM", new Dictionary<string, double> { { p, 13 } }, ""));
            var aj = Farmacia.Kardex(p, "FAR-DM").Single(m => m["TIPO"] == Farmacia.AJUSTE);
            // The surplus goes to GRANDE, the lot with more stock, not to the one that expires
            // first.
            Assert.Equal("GRANDE", aj["LOTE"]);
            Assert.Equal(3, aj.Num("CANTIDAD"));
            // The same count again matches the stock, so nothing is adjusted and 0 comes back.
            Assert.Equal(0, Farmacia.RegistrarConteo("FAR-DM", new Dictionary<string, double> { { p, 13 } }, ""));

            // Assert.Throws requires exactly System.Exception, not a subclass.
            Assert.Throws<Exception>(() => Farmacia.Transferencia("FAR-DM", "FAR-DM",
                new List<KeyValuePair<string, double>> { new KeyValuePair<string, double>(p, 1) }, ""));
        }

        // ── 43 Productos, bodegas, dotación y mínimos ───────────────────────────

        [Fact]
        public void Productos_bodegas_y_dotacion_de_un_botiquin()
        {
            // Checks product codes, IESS marking, a storeroom's stock allocation and the refill
            // and minimum derived from it.
            Nuevo();
            Farmacia.Sincronizar(); Farmacia.AsegurarBodegasBase();
            // A fresh system has only the two base storerooms, in this order.
            Assert.Equal(new[] { "FAR-DM", "FAR-IESS" }, Farmacia.BodegasActivas().Select(b => b.Clave).ToArray());
            string a = Producto("DICLOFENACO", 0.08);
            string b = Producto("AMOXICILINA", 0, "IESS");
            // Medicine codes follow one sequence, starting at MED-0001.
            Assert.Equal(new[] { "MED-0001", "MED-0002" }, new[] { a, b });
            // Another category has its own prefix and counter.
            Assert.Equal("INS-0001", Farmacia.SiguienteCodigo("INSUMO"));
            // EsIess reads the product's IESS origin.
            Assert.True(Farmacia.EsIess(Farmacia.Producto(b)));

            Bodega("AMB-01", "AMBULANCIA", EMPRESA);
            // Each row holds product, target quantity and minimum. The assertions below use 12 as
            // the target and 4 as the minimum.
            Farmacia.GuardarDotacion("AMB-01", new List<string[]> { new[] { a, "10", "4" }, new[] { b, "6", "2" } });
            // La dotación guardada otra vez sin un producto lo saca de la bodega.
            Farmacia.GuardarDotacion("AMB-01", new List<string[]> { new[] { a, "12", "4" } });
            // Only the product in the latest save remains.
            Assert.Equal(new[] { a }, Farmacia.DotacionDe("AMB-01").Select(d => d["PRODUCTO"]).ToArray());

            Farmacia.Ingreso("FAR-DM", a, "L1", DateTime.Today.AddDays(300), 30, 0.08, "", "", "");
            // Only 3 reach AMB-01, which is below the allocated minimum.
            Farmacia.Transferencia("FAR-DM", "AMB-01", new List<KeyValuePair<string, double>> { new KeyValuePair<string, double>(a, 3) }, "");
            var stock = Farmacia.Stock();
            // Refill is target minus stock: 12 − 3 = 9.
            Assert.Equal(9, Farmacia.Reposicion("AMB-01", stock).Single(kv => kv.Key == a).Value);
            // The minimum comes from the allocation row, not the catalogue (which is 0 for this
            // product).
            Assert.Equal(4, Farmacia.MinimoDe("AMB-01", a));
            // 3 units under a minimum of 4 give exactly one BAJO MÍNIMO alert in the ambulance.
            var al = Farmacia.Alertas(stock).Single(x => x.Bodega == "AMB-01");
            Assert.Equal("BAJO MÍNIMO", al.Tipo);
        }

        [Fact]
        public void Minimo_del_catalogo_solo_aplica_a_la_farmacia_principal()
        {
            // Checks that the catalogue minimum applies only to the main pharmacy.
            Nuevo();
            Farmacia.Sincronizar(); Farmacia.AsegurarBodegasBase();
            // The catalogue minimum is 10.
            string p = Producto("SALBUTAMOL", 1.2, "COMPRA", 10);
            Bodega("BOT-BARCO", "BOTIQUÍN BARCO", EMPRESA);
            // FAR-DM takes the catalogue's minimum.
            Assert.Equal(10, Farmacia.MinimoDe("FAR-DM", p));
            // A first-aid kit with no allocation row has minimum 0, whatever the catalogue says.
            Assert.Equal(0, Farmacia.MinimoDe("BOT-BARCO", p));
            // Sin stock en ninguna farmacia, la principal lo marca AGOTADO; el botiquín sin dotación no.
            var al = Farmacia.Alertas(Farmacia.Stock()).Where(a => a.Producto == p).ToList();
            // Single also shows that FAR-IESS and the kit give no alert for this product.
            Assert.Equal("AGOTADO", al.Single().Tipo);
            Assert.Equal("FAR-DM", al.Single().Bodega);
        }

        // ── 44 Equipos médicos ─────────────────────────────────────────────────

        [Fact]
        public void Equipo_medico_ingreso_mantenimiento_traslado_y_baja_en_su_hoja_de_vida()
        {
            // Checks an equipment item's life record: receipt, maintenance, calibration, transfer
            // and write-off, with the alert text after each.
            Nuevo();
            Farmacia.Sincronizar(); Farmacia.AsegurarBodegasBase();
            // The ambulance belongs to a different company, so the transfer below must change the
            // equipment's company.
            Bodega("AMB-02", "AMBULANCIA", "NAVIERA SUR");
            // Como FormFarmacia.EditarEquipo: ficha nueva + evento INGRESO.
            var e = Farmacia.T(Farmacia.EQUIPOS).Nuevo(Farmacia.SiguienteEquipo());
            e.Set("NOMBRE", "TENSIÓMETRO DIGITAL"); e.Set("TIPO", "TENSIÓMETRO"); e.Set("SERIE", "TX-1");
            e.Set("BODEGA", "FAR-DM"); e.Set("ESTADO", "OPERATIVO"); e.Set("COSTO", 85d);
            // Calibration due three days ago, so the first alert reports it as overdue.
            e.Set("PROXIMA_CALIBRACION", DateTime.Today.AddDays(-3));
            Db.Guardar(e);
            // The receipt event goes into the history table with the same date and cost as the
            // record.
            Farmacia.EventoEquipo(e, "INGRESO", DateTime.Today, "Ingreso del equipo al inventario", "FAR-DM", "", 85, DateTime.MinValue, null);
            Assert.Equal("EQ-0001", e.Clave);
            // Once the record is saved, the next code moves on.
            Assert.Equal("EQ-0002", Farmacia.SiguienteEquipo());
            // The record is read again from the table, so the alert works on what was saved.
            Assert.Equal("calibración vencido hace 3 d", Farmacia.AlertaEquipo(Farmacia.T(Farmacia.EQUIPOS).Filas[e.Clave]));

            DateTime hoy = DateTime.Today;
            // The next-date argument of a MANTENIMIENTO event becomes PROXIMO_MANTENIMIENTO.
            Farmacia.EventoEquipo(e, "MANTENIMIENTO", hoy, "Limpieza", "", "TÉCNICO", 10, hoy.AddDays(20), "");
            // A CALIBRACIÓN event sets ULTIMA_CALIBRACION to its date and moves the next
            // calibration a year ahead, which removes the overdue alert.
            Farmacia.EventoEquipo(e, "CALIBRACIÓN", hoy, "Calibrado", "", "TÉCNICO", 15, hoy.AddDays(365), "");
            // A TRASLADO event moves BODEGA to AMB-02 and takes that storeroom's EMPRESA.
            Farmacia.EventoEquipo(e, "TRASLADO", hoy, "A la ambulancia", "AMB-02", "", 0, DateTime.MinValue, "");
            var eq = Farmacia.T(Farmacia.EQUIPOS).Filas[e.Clave];
            Assert.Equal(hoy.AddDays(20), eq.Fecha("PROXIMO_MANTENIMIENTO"));
            Assert.Equal(hoy, eq.Fecha("ULTIMA_CALIBRACION"));
            Assert.Equal("AMB-02", eq["BODEGA"]);
            Assert.Equal("NAVIERA SUR", eq["EMPRESA"]);
            // With calibration up to date, the maintenance due in 20 days is what remains to
            // report.
            Assert.Equal("mantenimiento en 20 d", Farmacia.AlertaEquipo(eq));

            // After the write-off, ESTADO is DE BAJA and the alert is empty.
            Farmacia.EventoEquipo(e, Farmacia.BAJA, hoy, "Irreparable", "", "", 0, DateTime.MinValue, "OPERATIVO");
            eq = Farmacia.T(Farmacia.EQUIPOS).Filas[e.Clave];
            Assert.Equal("DE BAJA", eq["ESTADO"]);
            Assert.Equal("", Farmacia.AlertaEquipo(eq));
            // Five history rows: receipt, maintenance, calibration, transfer and write-off.
            Assert.Equal(5, Farmacia.T(Farmacia.EQ_HIST).Filas.Values.Count(h => h["EQUIPO"] == e.Clave));
        }

        // ── 45 Consumo y presupuesto por empresa ───────────────────────────────

        [Fact]
        public void Consumo_por_empresa_contra_su_presupuesto()
        {
            // Checks consumption cost charged to each company against that company's yearly
            // budget.
            var admin = Nuevo();
            Farmacia.Sincronizar(); Farmacia.AsegurarBodegasBase();
            string p = Producto("NAPROXENO", 0.25);
            // This product's cost was forced to zero when it was saved as IESS.
            string iess = Producto("METFORMINA", 0, "IESS");
            Bodega("BOT-NAVE", "BOTIQUÍN ÁREA", "NAVIERA SUR");
            Farmacia.Ingreso("FAR-DM", p, "L1", DateTime.Today.AddDays(300), 40, 0.25, "", "", "");
            // The receipt gives 0.9 as cost, yet the expected consumption below leaves it out.
            Farmacia.Ingreso("FAR-DM", iess, "I1", DateTime.Today.AddDays(300), 40, 0.9, "", "", "");
            Farmacia.Transferencia("FAR-DM", "BOT-NAVE", new List<KeyValuePair<string, double>> { new KeyValuePair<string, double>(p, 10) }, "");
            // 4 × 0.25 = 1.0 is charged to NAVIERA SUR, the company of BOT-NAVE.
            Farmacia.Consumo("BOT-NAVE", p, 4, "", "", "");
            var pac = Sistema.Trabajador("0923456789", "MORA VERA", "ANA LUCIA");
            // The prescription is charged to the patient's company: 6 × 0.25 = 1.5. The 30 IESS
            // units add 0.
            Farmacia.CrearReceta(pac, null, new List<ItemReceta> {
                new ItemReceta { Producto = p, Nombre = "NAPROXENO", Cantidad = 6 },
                new ItemReceta { Producto = iess, Nombre = "METFORMINA", Cantidad = 30 } }, "FAR-DM", admin, "", "", "");
            // Una receta anulada devuelve su costo: no cuenta en el consumo.
            var anulada = Farmacia.CrearReceta(pac, null, new List<ItemReceta> { new ItemReceta { Producto = p, Nombre = "NAPROXENO", Cantidad = 2 } }, "FAR-DM", admin, "", "", "");
            // Cancelling the prescription must take its 2 units out of the consumption sum.
            Farmacia.AnularReceta(anulada, "error de digitación");

            // The second save for the same year and company replaces the first: one row, with 1.0.
            Farmacia.GuardarPresupuesto(DateTime.Today.Year, EMPRESA, 100, "");
            Farmacia.GuardarPresupuesto(DateTime.Today.Year, EMPRESA, 1.0, "ajustado");

            // Adds CostoMov over consumption movements dated this year and charged to the given
            // company.
            Func<string, double> consumo = emp => Farmacia.T(Farmacia.MOVIMIENTOS).Filas.Values
                .Where(m => Farmacia.EsConsumo(m) && m["EMPRESA_CARGO"] == emp && m.Fecha("FECHA").Year == DateTime.Today.Year)
                .Sum(m => Farmacia.CostoMov(m));
            // The fourth argument is decimal precision, so floating-point sums compare within
            // rounding.
            Assert.Equal(1.0, consumo("NAVIERA SUR"), 4);
            Assert.Equal(1.5, consumo(EMPRESA), 4);
            Assert.Equal(1.0, Farmacia.Presupuesto(DateTime.Today.Year, EMPRESA));
            Assert.Single(Farmacia.T(Farmacia.PRESUPUESTO).Filas.Values);
            // A company with no budget row gets 0.
            Assert.Equal(0, Farmacia.Presupuesto(DateTime.Today.Year, "NAVIERA SUR"));
            // 40 − 30: IESS items still leave FAR-DM stock even though they cost nothing.
            Assert.Equal(10, Farmacia.StockDe(Farmacia.Stock(), "FAR-DM", iess));
        }

        // ── 41 Feriados y días hábiles ─────────────────────────────────────────

        [Fact]
        public void Feriados_agregar_y_quitar_un_dia_cambian_los_dias_habiles()
        {
            // Checks that adding, removing and clearing a holiday changes the working-day count.
            Nuevo();
            // 14/06/2027 is a Monday and 18/06 the Friday of the same week, with no holiday in
            // between.
            var lunes = new DateTime(2027, 6, 14);
            var viernes = new DateTime(2027, 6, 18);
            // The third argument is the number of rest days. Five weekdays with no holiday count
            // 5.
            Assert.Equal(5, Sst.DiasHabiles(lunes, viernes, 5));
            // two and a half days end on the second day (FinReposo) and still count 2.5
            Assert.Equal(2.5, Sst.DiasHabiles(lunes, Sst.FinReposo(lunes, 2.5), 2.5));

            // Adding Wednesday 16/06/2027 as a holiday leaves 4 working days that week.
            Feriados.GuardarAjuste(new DateTime(2027, 6, 16), "AGREGAR", "Puente decretado");
            // An added day is listed for its year with origin AGREGADO.
            Assert.Contains(Feriados.DelAnio(2027), d => d.Fecha == new DateTime(2027, 6, 16) && d.Origen == "AGREGADO");
            Assert.Equal(4, Sst.DiasHabiles(lunes, viernes, 5));

            var navidad = new DateTime(2028, 12, 25);   // lunes
            // Christmas is a holiday, so that single day counts 0.
            Assert.Equal(0, Sst.DiasHabiles(navidad, navidad, 1));
            // QUITAR drops the holiday for that year, and the same day then counts 1.
            Feriados.GuardarAjuste(navidad, "QUITAR", "Navidad");
            Assert.DoesNotContain(Feriados.DelAnio(2028), d => d.Fecha == navidad);
            Assert.Equal(1, Sst.DiasHabiles(navidad, navidad, 1));

            // Saving with an empty action clears the earlier adjustment, and the week counts 5
            // again.
            Feriados.GuardarAjuste(new DateTime(2027, 6, 16), "", "");
            Assert.Equal(5, Sst.DiasHabiles(lunes, viernes, 5));
        }

        [Fact]
        public void Feriados_de_ley_de_un_anio_con_pascua_y_traslados()
        {
            // Checks the statutory holidays of 2024: Easter-based dates, days moved to another
            // weekday, the local holiday and decreed days.
            Nuevo();
            // Easter 2024 falls on 31/03.
            Assert.Equal(new DateTime(2024, 3, 31), Feriados.Pascua(2024));
            // ToDictionary throws if two holidays share a date, so this also checks that there are
            // no duplicates.
            var l = Feriados.DeLey(2024).ToDictionary(d => d.Fecha, d => d);
            // Móviles según la Pascua (31/03/2024).
            Assert.Equal("Carnaval", l[new DateTime(2024, 2, 12)].Nombre);
            Assert.Equal("Carnaval", l[new DateTime(2024, 2, 13)].Nombre);
            Assert.Equal("Viernes Santo", l[new DateTime(2024, 3, 29)].Nombre);
            // Traslados: miércoles 1/5 → viernes 3/5; sábado 10/8 → viernes 9/8; miércoles 9/10 → viernes 11/10.
            Assert.Equal("Día del Trabajo", l[new DateTime(2024, 5, 3)].Nombre);
            // Original keeps where the holiday fell before it was moved.
            Assert.Equal("miércoles 1 de mayo", l[new DateTime(2024, 5, 3)].Original);
            Assert.Equal("Primer Grito de Independencia", l[new DateTime(2024, 8, 9)].Nombre);
            Assert.Equal("Independencia de Guayaquil", l[new DateTime(2024, 10, 11)].Nombre);
            // 24/05/2024 is a Friday, so it stays.
            Assert.Equal("Batalla de Pichincha", l[new DateTime(2024, 5, 24)].Nombre);
            // Difuntos en sábado: viernes 1/11 y Cuenca el lunes 4/11.
            Assert.Equal("Día de los Difuntos", l[new DateTime(2024, 11, 1)].Nombre);
            // Cuenca (03/11, a Sunday) moves to Monday 04/11.
            Assert.Equal("Independencia de Cuenca", l[new DateTime(2024, 11, 4)].Nombre);
            // Feriado local del asistente (06/12, viernes: se queda).
            Assert.Equal("LOCAL", l[new DateTime(2024, 12, 6)].Origen);
            // 12 entries in all for 2024, the local one included.
            Assert.Equal(12, l.Count);
            // Los decretados solo entran en su año.
            Assert.Contains(Feriados.DelAnio(2026), d => d.Fecha == new DateTime(2026, 1, 2) && d.Origen == "DECRETO");
        }

        // ── 40 Horas trabajadas, indicadores y reporte de accidentabilidad ─────

        [Fact]
        public void Indicadores_sst_con_horas_registradas_y_estimadas()
        {
            // Checks the monthly and yearly SST indices, mixing a month with saved hours and
            // months with estimated hours.
            Nuevo();
            // Last year, so every month is in the past.
            int y = DateTime.Today.Year - 1;
            var pac = Sistema.Trabajador("0934567890", "RIOS PAZ", "LUIS ALBERTO");
            // Como FormHorasSst.Guardar: marzo con 50 trabajadores y 8000 horas.
            Guardar(y, 3);
            // The first Monday on or after 10 March. The accident three days earlier therefore
            // falls in March too.
            var lunes = new DateTime(y, 3, 10); while (lunes.DayOfWeek != DayOfWeek.Monday) lunes = lunes.AddDays(1);
            // The accident gives 3 rest days from Monday, so 3 lost workdays.
            Evento(pac, Sst.ACC, lunes.AddDays(-3), 3, lunes);
            // The incident has no rest.
            Evento(pac, Sst.INC, lunes, 0, DateTime.MinValue);
            // The commuting accident is left out: March still counts 1 accident and 3 lost days.
            Evento(pac, Sst.ITINERE, lunes, 2, lunes);

            // Index 0–11 are the months and index 12 is the year total.
            var ind = Sst.Indicadores(y, "TODAS");
            var marzo = ind[2];
            Assert.Equal("Registrado", marzo.Fuente);
            Assert.Equal(1, marzo.Acc); Assert.Equal(1, marzo.Inc); Assert.Equal(3, marzo.Jorn);
            // IF = 1 × 200000 / 8000 = 25; IG = 3 × 200000 / 8000 = 75; TR = IG / IF = 3.
            Assert.Equal(25, marzo.IF, 6); Assert.Equal(75, marzo.IG, 6); Assert.Equal(3, marzo.TR, 6);
            // 1 accident among 50 workers × 1000 = 20.
            Assert.Equal(20, marzo.Incid, 6);
            // Meses sin horas: nómina activa (1) × 8 h × 20 días.
            Assert.Equal("Estimado", ind[0].Fuente);
            // January has no saved hours, so it is estimated from the one active worker: 1 × 8 ×
            // 20 = 160.
            Assert.Equal(160, ind[0].Hht);
            var tot = ind[12];
            // 8000 saved plus eleven estimated months of 160 = 9760.
            Assert.Equal(8000 + 11 * 160, tot.Hht);
            // The year's IF uses the total hours: 200000 / 9760.
            Assert.Equal(200000.0 / 9760, tot.IF, 6);
            Assert.Equal(3, tot.TR, 6);
        }

        [Fact]
        public void Horas_trabajadas_la_empresa_se_elige_ya_en_la_primera_fila()
        {
            // First, editing column 2 of the empty new row must already open a combo box.
            Nuevo();
            using (var f = new FormHorasSst())
            {
                f.Show();
                var g = f.Controls.OfType<System.Windows.Forms.DataGridView>().Single();
                // The new row's index is NewRowIndex. This is the row a user starts typing in.
                g.CurrentCell = g.Rows[g.NewRowIndex].Cells[2];
                Assert.True(g.BeginEdit(true));
                Assert.IsAssignableFrom<System.Windows.Forms.ComboBox>(g.EditingControl);
                f.Close();
            }
            // A month saved by another user after the window opened, and a row whose month is
            // mistyped, both stay in the base.
            int y = DateTime.Today.Year - 1;
            // This month is in the base before the window loads.
            Guardar(y, 3);
            using (var f = new FormHorasSst())
            {
                f.Show();
                // Saved after the window loaded, as another user would.
                Guardar(y, 4);
                // Month 13 is invalid. Saving must neither drop the row nor delete months it did
                // not load.
                f.Controls.OfType<System.Windows.Forms.DataGridView>().Single().Rows[0].Cells[1].Value = "13";
                // Responder clicks Guardar and answers OK to the message the save shows.
                Sistema.Responder(() => f.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Guardar").PerformClick(), "OK");
            }
            Db.Sincronizar("SstHoras");
            // Keys are "year-month|company". Both months are still present.
            Assert.Equal(new[] { y + "-03|" + EMPRESA, y + "-04|" + EMPRESA }, Sst.TH.Filas.Keys.OrderBy(k => k));
        }

        static void Guardar(int y, int mes)
        {
            // For example, 2024-03|INDUSTRIAS DEMO S.A.; the two-digit month keeps the keys in
            // order as strings.
            var h = Sst.TH.Nuevo(y + "-" + mes.ToString("00") + "|" + EMPRESA);
            // Numbers are stored as double.
            h.Set("AÑO", (double)y); h.Set("MES", (double)mes); h.Set("EMPRESA", EMPRESA); h.Set("TRABAJADORES", 50d); h.Set("HORAS_HOMBRE", 8000d);
            Db.Guardar(h);
        }

        [Fact]
        public void Dias_habiles_perdidos_del_evento_sin_fin_de_semana_ni_feriado()
        {
            // Checks working days and hours lost for a rest that spans a holiday and a weekend.
            Nuevo();
            var pac = Sistema.Trabajador("0945678901", "SOLIS ROCA", "MARIA JOSE");
            // Martes 24/12/2024, 5 días: 24, 25 (Navidad), 26, 27, 28 (sábado) → 3 hábiles.
            var id = Evento(pac, Sst.ACC, new DateTime(2024, 12, 23), 5, new DateTime(2024, 12, 24));
            var ev = Ev(id);
            // Five days from 24/12 end on 28/12.
            Assert.Equal(new DateTime(2024, 12, 28), ev.Fecha("FIN DESCANSO"));
            Assert.Equal(3, ev.Num("DÍAS HÁBILES PERDIDOS"));
            // 3 working days × 8 hours.
            Assert.Equal(24, ev.Num("HORAS HÁBILESPERDIDAS"));
            // The same 3 days are the lost workdays used for IG.
            Assert.Equal(3, ev.Num("JORNADAS PARA IG"));
            // Rest hours use all 5 calendar days × 8.
            Assert.Equal(40, ev.Num("Horas de descanso"));
            // The weekday of the event date, 23/12/2024, which is a Monday.
            Assert.Equal("lunes", ev["DÍA_SEMANA"]);
        }

        // ── 38 Seguimiento, descansos enlazados y aviso al IESS ───────────────

        [Fact]
        public void Evento_seguimiento_reposo_enlazado_y_aviso_al_iess()
        {
            // Checks the event follow-up: extending the rest, linking a consultation's rest, and
            // the notice to the IESS.
            Nuevo();
            var pac = Sistema.Trabajador("0956789012", "VERA CRUZ", "PEDRO PABLO");
            // Accidente del viernes 7/6/2024, reposo del lunes 10 al miércoles 12.
            string id = Evento(pac, Sst.ACC, new DateTime(2024, 6, 7), 3, new DateTime(2024, 6, 10));
            // Saving the event creates exactly one follow-up row for it.
            Assert.Single(Sst.TS.Filas.Values.Where(s => s["ID_Evento"] == id));

            // FormSeguimientoEvento: prórroga de 2 días desde el jueves 13.
            Sst.GuardarSeguimiento(id, new DateTime(2024, 6, 12), "En Seguimiento", "", new DateTime(2024, 6, 13), 2,
                new DateTime(2024, 6, 15), "", "control", "");
            Assert.Equal(5, Ev(id).Num("Días Reposo"));
            Assert.Equal(new DateTime(2024, 6, 14), Ev(id).Fecha("FIN DESCANSO"));

            // FormReposoEvento: una consulta con reposo del 14 al 17 se enlaza; solo 15–17 son nuevos.
            var h = Consulta(pac, new DateTime(2024, 6, 14), "S93.4", "ESGUINCE", 4, new DateTime(2024, 6, 14));
            // The worker has exactly one consultation rest, so the history key is the link key.
            var rep = ReposoEvento.DelTrabajador(pac.Cedula).Single();
            Assert.Equal(h.Clave, rep.Clave);
            // Only 15, 16 and 17/06 are not yet counted by the event.
            Assert.Equal(3, ReposoEvento.DiasNoContados(Ev(id), rep.Inicio, rep.Fin).Count);
            // The returned note states how many days were added.
            string nota = ReposoEvento.Enlazar(rep, Ev(id), true);
            Assert.Contains("3 día(s)", nota);
            var ev = Ev(id);
            // 5 + 3 = 8 days, ending on 17/06.
            Assert.Equal(8, ev.Num("Días Reposo"));
            Assert.Equal(new DateTime(2024, 6, 17), ev.Fecha("FIN DESCANSO"));
            // Working days from 10 to 17/06 leaving out the weekend of 15 and 16: 6.
            Assert.Equal(6, ev.Num("DÍAS HÁBILES PERDIDOS"));
            // The consultation now points to the event.
            Assert.Equal(id, ReposoEvento.EventoDe(h.Clave));

            // FormReporteIess: aviso con número → reportado.
            Assert.NotNull(ReporteIess.Pendiente(ev, new DateTime(2024, 6, 10)));
            // Saving the notice number marks it as in progress.
            ReporteIess.Guardar(ev, new DateTime(2024, 6, 10), "AV-2024-001", ReporteIess.EN_TRAMITE, DateTime.MinValue, "");
            ev = Ev(id);
            Assert.True(ReporteIess.Reportado(ev));
            // The event's "Reportado Autoridad" field changes from PENDIENTE to SI.
            Assert.Equal("SI", ev["Reportado Autoridad"]);
            // After the notice, nothing is pending.
            Assert.Null(ReporteIess.Pendiente(ev, new DateTime(2024, 6, 10)));
            Assert.Equal("Aviso N.º AV-2024-001 del 10/06/2024, en trámite", ReporteIess.Estado(ev, new DateTime(2024, 6, 10)));
        }

        [Fact]
        public void Quitar_el_enlace_resta_del_evento_los_dias_que_sumo()
        {
            // Checks that unlinking a consultation's rest removes exactly the days the link added.
            Nuevo();
            var pac = Sistema.Trabajador("0967890123", "LEON MAZA", "ROSA ELENA");
            string id = Evento(pac, Sst.ACC, new DateTime(2024, 6, 7), 3, new DateTime(2024, 6, 10));
            // 13 and 14/06 were not counted yet: linking gives 3 + 2 = 5.
            var h = Consulta(pac, new DateTime(2024, 6, 13), "S93.4", "ESGUINCE", 2, new DateTime(2024, 6, 13));
            ReposoEvento.Enlazar(ReposoEvento.DelTrabajador(pac.Cedula).Single(), Ev(id), true);
            Assert.Equal(5, Ev(id).Num("Días Reposo"));

            // Unlinking takes the 2 days back off: 3 days, ending on 12/06, with 3 working days.
            ReposoEvento.Quitar(h.Clave, true, "desenlazado");
            var ev = Ev(id);
            Assert.Equal(3, ev.Num("Días Reposo"));
            Assert.Equal(new DateTime(2024, 6, 12), ev.Fecha("FIN DESCANSO"));
            Assert.Equal(3, ev.Num("DÍAS HÁBILES PERDIDOS"));
            // The consultation no longer points to any event.
            Assert.Equal("", ReposoEvento.EventoDe(h.Clave));
        }

        [Fact]
        public void Plazo_del_aviso_al_iess_en_dias_habiles()
        {
            // Checks the IESS notice deadline in working days, and that an incident needs no
            // notice.
            Nuevo();
            var pac = Sistema.Trabajador("0978901234", "PONCE ARIAS", "DIEGO");
            var ev = Ev(Evento(pac, Sst.ACC, new DateTime(2024, 6, 7), 0, DateTime.MinValue));
            // Viernes 7/6 + 10 hábiles = viernes 21/6.
            Assert.Equal(new DateTime(2024, 6, 21), ReporteIess.Vence(ev.Fecha("Fecha del evento")));
            // On the due date, the text says "vence HOY".
            Assert.Equal("Reportar al IESS: vence HOY", ReporteIess.Pendiente(ev, new DateTime(2024, 6, 21)).Texto);
            var a = ReporteIess.Pendiente(ev, new DateTime(2024, 6, 24));
            // Three days overdue are calendar days from 21 to 24/06. Counted in working days it
            // would be 1.
            Assert.True(a.Vencido); Assert.Equal(3, a.Dias);
            // Un incidente no lleva aviso.
            Assert.Null(ReporteIess.Pendiente(Ev(Evento(pac, Sst.INC, new DateTime(2024, 6, 7), 0, DateTime.MinValue)), new DateTime(2024, 6, 24)));
        }

        // ── 31 Casos: reposos, restricciones y altas ───────────────────────────

        [Fact]
        public void Caso_de_reposo_abierto_desde_la_consulta_prorrogado_y_dado_de_alta()
        {
            // Checks that a consultation with rest opens a case, and that the case is extended and
            // then discharged.
            var admin = Nuevo();
            var pac = Sistema.Trabajador("0989012345", "CEDEÑO MERA", "LUISA");
            DateTime hoy = DateTime.Today;
            // FormConsulta.Guardar: la consulta con reposo se cierra y abre su caso.
            var h = Consulta(pac, hoy, "J06.9", "RINOFARINGITIS", 3, hoy, default(DateTime), "AGENDADO");
            Srv.CerrarConsulta(h, admin);
            // The return date passed here becomes the case's reintegration and next assessment.
            Casos.DesdeConsulta(h, hoy.AddDays(3), DateTime.MinValue);

            var f = Casos.Lista(Casos.REPOSO, true).Single();
            // The case key is CASO-REP- followed by the history key.
            Assert.Equal("CASO-REP-" + h.Clave, f.R.Clave);
            Assert.Equal("EN REPOSO", f.Situacion);
            Assert.Equal(hoy.AddDays(3), f.Reintegro);
            Assert.Equal(hoy.AddDays(3), f.R.Fecha("PROXIMA_VALORACION"));
            // The diagnosis joins code and text.
            Assert.Equal("J06.9 RINOFARINGITIS", f.R["DIAGNOSTICO"]);

            // FormValoracion: prórroga y luego alta.
            Casos.RegistrarValoracion(f.R, hoy, "CONTINÚA - PRÓRROGA DE REPOSO", hoy.AddDays(10), "");
            var r = Db.T("Casos").Filas[f.R.Clave];
            // The case stays open while extended.
            Assert.Equal(Casos.ABIERTO, r["ESTADO"]);
            Assert.Equal(hoy.AddDays(9), r.Fecha("FECHA_FIN"));
            // FormCasos' repair: the restriction case the consultation also asks for is rebuilt,
            // and the extended leave case stays as it is.
            h.Set("¿REUBICACIÓN / INDICACIÓN?", "SI"); Db.Guardar(h, false);
            // The rebuild must not shorten the extended rest, and it adds the restriction case
            // (CASO-RES-).
            Casos.CompletarDesdeOrigenes();
            Assert.Equal(hoy.AddDays(9), Db.T("Casos").Filas[f.R.Clave].Fecha("FECHA_FIN"));
            Assert.True(Db.T("Casos").Filas.ContainsKey("CASO-RES-" + h.Clave));
            // Discharge closes the case, so it leaves the list of open rest cases.
            Casos.RegistrarValoracion(r, hoy, "ALTA - REINTEGRO NORMAL", DateTime.MinValue, "reintegra");
            r = Db.T("Casos").Filas[f.R.Clave];
            Assert.Equal(Casos.ALTA, r["ESTADO"]);
            Assert.Empty(Casos.Lista(Casos.REPOSO, true));
            // The log holds three entries separated by "|".
            Assert.Equal(3, r["BITACORA"].Split('|').Length);
        }

        [Fact]
        public void Caso_de_restriccion_desde_la_indicacion_y_guardar_otra_vez_no_lo_duplica()
        {
            // Checks that a restriction case comes from the indication and is not duplicated.
            Nuevo();
            var pac = Sistema.Trabajador("0990123456", "ALAVA RUIZ", "CARMEN");
            var h = Consulta(pac, DateTime.Today, "M54.5", "LUMBALGIA", 0, default(DateTime), DateTime.Today.AddDays(20));
            // The second call with the same consultation must still leave one case.
            Casos.DesdeConsulta(h, DateTime.MinValue, DateTime.MinValue);
            Casos.DesdeConsulta(h, DateTime.MinValue, DateTime.MinValue);
            var f = Casos.Lista(null, true).Single();
            Assert.Equal(Casos.RESTRICCION, f.R["TIPO"]);
            // The next assessment is the end date of the indication.
            Assert.Equal(DateTime.Today.AddDays(20), f.R.Fecha("PROXIMA_VALORACION"));
            Assert.Equal("NO LEVANTAR PESO", f.R["DETALLE"]);
            Assert.Equal("VIGENTE", f.Situacion);
        }

        [Fact]
        public void Reposo_vencido_sin_valoracion_y_despues_valorado()
        {
            // Checks a rest that ended with no assessment, and how it shows once a later
            // consultation exists.
            Nuevo();
            var pac = Sistema.Trabajador("0901234567", "BRAVO SANZ", "JORGE");
            DateTime hoy = DateTime.Today;
            // This rest ended 4 days ago.
            var h = Consulta(pac, hoy.AddDays(-6), "A09", "GASTROENTERITIS", 3, hoy.AddDays(-6));
            // Un reposo que terminó hace más de 90 días no se reconstruye; este sí.
            Consulta(pac, hoy.AddDays(-120), "A09", "GASTROENTERITIS", 2, hoy.AddDays(-120));
            // The return value is the number of cases rebuilt: only the recent one.
            Assert.Equal(1, Casos.CompletarDesdeOrigenes());
            Assert.Equal("DEBIÓ REINTEGRARSE - SIN VALORACIÓN", Casos.Lista(Casos.REPOSO, true).Single().Situacion);

            // Any later consultation counts as the assessment, and the case then asks for a
            // discharge.
            Consulta(pac, hoy.AddDays(-1), "Z00.0", "CONTROL", 0);
            Assert.Equal("VALORADO " + Seg.F(hoy.AddDays(-1)) + " - FALTA REGISTRAR ALTA", Casos.Lista(Casos.REPOSO, true).Single().Situacion);
        }

        [Fact]
        public void Evento_con_reposo_abre_su_caso_y_el_cierre_lo_da_de_alta()
        {
            // Checks that an event with rest opens one case, and that closing the event as
            // discharge closes it.
            Nuevo();
            var pac = Sistema.Trabajador("0911223344", "CHAVEZ LARA", "ANDRES");
            DateTime hoy = DateTime.Today;
            // 4 days from yesterday end on hoy+2.
            string id = Evento(pac, Sst.ACC, hoy.AddDays(-2), 4, hoy.AddDays(-1));
            Assert.Equal(1, Sst.CasosDesdeEventos());
            // A second run finds the case already there and creates none.
            Assert.Equal(0, Sst.CasosDesdeEventos());
            // The case key is CASO-ACC- followed by the event id.
            var c = Db.T("Casos").Filas["CASO-ACC-" + id];
            Assert.Equal("ACCIDENTE", c["ORIGEN"]);
            Assert.Equal(hoy.AddDays(2), c.Fecha("FECHA_FIN"));
            // FormSeguimientoEvento al cerrar como alta.
            Sst.GuardarSeguimiento(id, hoy, "Cerrado - Alta Médica", "SI", DateTime.MinValue, 0, DateTime.MinValue, "", "alta", "");
            // Closing the follow-up and the assessment are two separate calls, in the order a form
            // makes them.
            Casos.RegistrarValoracion(c, hoy, "ALTA - REINTEGRO NORMAL", DateTime.MinValue, "Cierre del evento " + id);
            Assert.True(Sst.Cerrado(Ev(id)));
            Assert.Equal(Casos.ALTA, Db.T("Casos").Filas["CASO-ACC-" + id]["ESTADO"]);
        }

        // ── 30 Vigilancia de la salud por programa ─────────────────────────────

        [Fact]
        public void Vigilancia_por_programa_segun_diagnostico_protocolo_y_exposicion()
        {
            // Checks the surveillance programme chosen by diagnosis, by blood-pressure protocol,
            // and by job exposure.
            Nuevo();
            DateTime hoy = DateTime.Today;
            var a = Sistema.Trabajador("0912121212", "AGUIRRE BONE", "RAUL");
            var b = Sistema.Trabajador("0913131313", "BAJAÑA CANO", "ELSA");
            var c = Sistema.Trabajador("0914141414", "CASTRO DIAZ", "IVAN");
            // Hypertension 10 days ago: cardiovascular programme, next check 6 months on, up to
            // date.
            Consulta(a, hoy.AddDays(-10), "I10", "HIPERTENSIÓN ESENCIAL");
            // Hearing loss 13 months ago: the check is overdue.
            Consulta(b, hoy.AddMonths(-13), "H90.3", "HIPOACUSIA NEUROSENSORIAL");
            // A worker who is in the blood-pressure protocol but has no consultation.
            var hta = Db.T("HtaPacientes").Nuevo(c.Cedula); hta.Set("Nombres", c.Nombre); Db.Guardar(hta);

            // false leaves job exposure out.
            var l = VigilanciaSalud.Calcular(false);
            var fa = l.Single(f => f.Cedula == a.Cedula);
            Assert.Equal("Cardiovascular y metabólico", fa.Programa);
            Assert.Equal("AL DÍA", fa.Estado);
            Assert.Equal(hoy.AddDays(-10).AddMonths(6), fa.Proximo);
            var fb = l.Single(f => f.Cedula == b.Cedula);
            Assert.Equal("Conservación auditiva", fb.Programa);
            Assert.Equal("CONTROL VENCIDO", fb.Estado);
            var fc = l.Single(f => f.Cedula == c.Cedula);
            Assert.Equal("SIN CONTROL", fc.Estado);
            Assert.Equal("En protocolo de presión arterial", fc.Diagnosticos);

            // Con la exposición del puesto (matriz de riesgos), todos los operadores entran por ruido.
            using (var cn = Db.Abrir()) Db.GuardarCatalogo(cn, "MATRIZ_RIESGOS", new List<string[]> { new[] { "OPERADOR", "", "", "riesgo_fisico_ruido" } });
            // Catalogues are reloaded, so the new matrix is seen.
            Cat.Cargar();
            var aud = VigilanciaSalud.Calcular(true).Where(f => f.Programa == "Conservación auditiva").ToList();
            Assert.Equal(3, aud.Count);
            // A worker with both a diagnosis and exposure gets the combined reason.
            Assert.Equal("Diagnóstico y exposición", aud.Single(f => f.Cedula == b.Cedula).Motivo);
            Assert.Equal("Exposición del puesto", aud.Single(f => f.Cedula == a.Cedula).Motivo);
        }

        [Fact]
        public void Vigilancia_ignora_z10_consultas_anuladas_y_trabajadores_inactivos()
        {
            // Checks that Z10 codes, annulled consultations and inactive workers give no
            // surveillance rows.
            Nuevo();
            var a = Sistema.Trabajador("0915151515", "DELGADO EGAS", "NORMA");
            var b = Sistema.Trabajador("0916161616", "ESPINOZA FLOR", "OMAR");
            // A Z10 occupational exam gives no programme.
            Consulta(a, DateTime.Today, "Z10.0", "EXAMEN OCUPACIONAL");
            // An annulled asthma consultation is ignored.
            Consulta(a, DateTime.Today, "J45", "ASMA", 0, default(DateTime), default(DateTime), Anulaciones.ANULADA);
            Consulta(b, DateTime.Today, "J45", "ASMA");
            // The payroll row is copied before it is changed, and this worker is saved as
            // inactive.
            var nb = Srv.FilaNomina(b.Cedula).Copia(); nb.Set("ESTADO", "INACTIVO"); Db.Guardar(nb, false);
            Assert.Empty(VigilanciaSalud.Calcular(false));
        }

        // ── 32 Grupo de atención prioritaria ───────────────────────────────────

        [Fact]
        public void Grupo_prioritario_sugerido_por_edad_se_confirma_y_se_cierra()
        {
            // Checks a priority-group suggestion by age, its confirmation and its closing.
            Nuevo();
            var mayor = Sistema.Trabajador("0917171717", "FARIAS GIL", "HUGO", "MASCULINO", DateTime.Today.Year - 67);
            // A worker born in 1995 gives no suggestion, so Single finds only the older one.
            Sistema.Trabajador("0918181818", "GOMEZ HARO", "INES", "FEMENINO", 1995);
            var s = Prioritario.Lista(false).Single();
            Assert.Equal("SUGERIDO", s.Estado);
            Assert.Equal("ADULTO MAYOR", s.Condicion);
            Assert.Equal("NOMINA", s.Origen);

            // FormPrioritarioEditar confirma la sugerencia.
            var r = Prioritario.Guardar(null, s.Cedula, s.Condicion, "67 AÑOS", DateTime.MinValue, DateTime.MinValue, "", "",
                "PAUSAS ACTIVAS", DateTime.Today.AddMonths(6), "VIGENTE", "", s.Origen);
            var f = Prioritario.Lista(false).Single();
            Assert.Equal("VIGENTE", f.Estado);
            Assert.Equal(mayor.Nombre, f.Nombre);
            // The saved record keeps ORIGEN NOMINA.
            Assert.Equal("NOMINA", f.R["ORIGEN"]);

            // Closing passes MANUAL as origin, yet the closed record still reports NOMINA.
            Prioritario.Guardar(r, s.Cedula, s.Condicion, "67 AÑOS", DateTime.MinValue, DateTime.MinValue, "", "",
                "", DateTime.MinValue, "CERRADO", "", "MANUAL");
            // false lists only open entries; true (below) includes closed ones.
            Assert.Empty(Prioritario.Lista(false));
            Assert.Equal("NOMINA", Prioritario.Lista(true).Single().Origen);
        }

        [Fact]
        public void Grupo_prioritario_sugerido_por_la_ultima_ficha()
        {
            // Checks the suggestion based on the most recent medical record.
            Nuevo();
            var t = Sistema.Trabajador("0919191919", "HIDALGO IZA", "JULIA", "FEMENINO", 1994);
            // Writes a minimal record: ID number, date of care and pregnancy mark.
            Func<string, DateTime, string, Registro> ficha = (id, fecha, emb) =>
            {
                var f = Db.T("Fichas").Nuevo(id);
                f.Set("datos_cedula", t.Cedula); f.Set("motivo_fecha_atencion", fecha); f.Set("datos_ap_embarazada", emb);
                Db.Guardar(f, false); return f;
            };
            ficha("F-1", DateTime.Today.AddDays(-30), "X");
            // A marked record suggests EMBARAZO.
            Assert.Equal("EMBARAZO", Prioritario.Lista(false).Single().Condicion);
            // Una ficha más nueva sin la marca la quita.
            ficha("F-2", DateTime.Today, "");
            // Only the newest record counts, and it has no mark.
            Assert.Empty(Prioritario.Lista(false));
        }

        // ── 36 Reportes del período ────────────────────────────────────────────

        [Fact]
        public void Reportes_del_periodo_ausentismo_indicaciones_y_resumen()
        {
            // Checks the reports for March 2025: rest periods, indications, outside appointments
            // and the summary.
            Nuevo();
            var a = Sistema.Trabajador("0920202020", "JARA KURI", "PAOLA");
            var b = Sistema.Trabajador("0921212121", "LOOR MERA", "TOMAS");
            DateTime d = new DateTime(2025, 3, 1), h = new DateTime(2025, 3, 31);
            Consulta(a, new DateTime(2025, 3, 5), "J06.9", "RINOFARINGITIS", 3, new DateTime(2025, 3, 5));
            Consulta(b, new DateTime(2025, 3, 20), "A09", "GASTROENTERITIS", 2, new DateTime(2025, 3, 20));
            // This rest falls in April, outside the period.
            Consulta(b, new DateTime(2025, 4, 2), "A09", "GASTROENTERITIS", 2, new DateTime(2025, 4, 2));
            // Annulled, so it is left out of every count.
            Consulta(a, new DateTime(2025, 3, 9), "A09", "GASTROENTERITIS", 1, new DateTime(2025, 3, 9), default(DateTime), Anulaciones.ANULADA);
            // The indication ends in 3 days, which makes it POR VENCER.
            Consulta(a, new DateTime(2025, 3, 10), "M54.5", "LUMBALGIA", 0, default(DateTime), DateTime.Today.AddDays(3));
            var der = Db.T("Derivaciones").Nuevo("DER-1");
            der.Set("CEDULA", b.Cedula); der.Set("NOMBRE_COMPLETO", b.Nombre); der.Set("FECHA_CITA", new DateTime(2025, 3, 12));
            // Out from 08:30 and back at 11:15: 2.75 hours.
            der.Set("ESTADO", "ATENDIDA"); der.Set("HORA_SALIDA", "08:30"); der.Set("HORA_RETORNO", "11:15");
            Db.Guardar(der, false);

            // Two rest periods in March: 3 days and 2 days.
            Assert.Equal(2, Seg.Reposos(d, h, "TODOS", "").Count);
            // The text filter matches "LOOR MERA" from the lower-case "mera".
            Assert.Single(Seg.Reposos(d, h, "TODOS", "mera"));
            var ind = Seg.Indicaciones(d, h, "TODOS", "", false).Single();
            Assert.Equal("POR VENCER", ind.Estado);
            Assert.Equal(2.75, Seg.HorasDerivacion(Seg.CitasExternas(d, h, "").Single()));

            // Rows with an empty first column are the summary lines, keyed by their label.
            var res = Seg.ResumenPeriodo(d, h, "TODOS").Where(r => r[0] == "").ToDictionary(r => r[1], r => r[2]);
            // Three March consultations that are not annulled: the 5th, 10th and 20th.
            Assert.Equal("3", res["Total registradas"]);
            Assert.Equal("2", res["Reposos médicos emitidos"]);
            Assert.Equal("5", res["Días de reposo"]);
            // 5 days × 8.
            Assert.Equal("40", res["Horas de incapacidad (días x 8)"]);
            Assert.Equal("1", res["Indicaciones / reubicaciones emitidas"]);
            // Formatted with the same pattern and current culture as the report, so the decimal
            // separator matches.
            Assert.Equal(2.75.ToString("0.##"), res["Horas por citas externas"]);
        }

        [Fact]
        public void Indicacion_con_duracion_en_dias_y_solo_vigentes_sin_periodo()
        {
            // Checks an indication whose length is given as a number of days, and the option that
            // lists only those in force.
            Nuevo();
            var a = Sistema.Trabajador("0922222222", "MACIAS NAJERA", "RUTH");
            var h = Consulta(a, DateTime.Today.AddDays(-400), "M54.5", "LUMBALGIA");
            // "500" days from a consultation 400 days ago ends 100 days from today.
            var c = h.Copia(); c.Set("¿REUBICACIÓN / INDICACIÓN?", "SI"); c.Set("DURACIÓN INDICACIÓN", "500"); c.Set("INDICACIONES MÉDICAS", "SIN ESFUERZO");
            Db.Guardar(c, false);
            // true lists indications in force today, whatever the period.
            var f = Seg.Indicaciones(DateTime.Today, DateTime.Today, "TODOS", "", true).Single();
            Assert.Equal(DateTime.Today.AddDays(100), f.Vence);
            Assert.Equal("VIGENTE", f.Estado);
            // false applies the period: a one-day period today does not include the consultation.
            Assert.Empty(Seg.Indicaciones(DateTime.Today, DateTime.Today, "TODOS", "", false));
        }
    }
}
