/*
 * Builds the two printable documents for a rapid alcohol or drug screening test from one Registro:
 * the informed-consent form and the result certificate. Each method creates a DocFormato whose
 * code depends on the test type, fills it through the shared helpers Tipo, Colaborador and
 * SeccionConducta, adds a QR block and saves it under "PruebasDeteccion" with a name built from
 * CEDULA and the test key. Certificados calls Certificado twice: once for the full original and
 * once for the Talento Humano copy, which returns early with only the result and conduct. Drug
 * certificates read the kit from pharmacy movements, and alcohol certificates read the
 * breathalyzer through Pruebas.EquipoDe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Calnevex
{
    /// <summary>Pruebas de detección rápida (alcohol y drogas) como documento:
    ///   — Consentimiento informado con derechos y datos de salud protegida → archivo médico.
    ///   — Certificado original al archivo médico y COPIA a Talento Humano con SOLO resultado + conducta.</summary>
    public static partial class PruebasDocs
    {
        /// <summary>
        /// Each pair is the label printed on the form, then the value stored in MOTIVO. For
        /// example, the "Ingreso" box is checked when MOTIVO is "INGRESO / PREEMPLEO".
        /// </summary>
        static readonly string[][] Motivos = new string[][] {
            new string[] {"Aleatoria","ALEATORIA"}, new string[] {"Ingreso","INGRESO / PREEMPLEO"},
            new string[] {"Periódica","PERIÓDICA"}, new string[] {"Embarque","EMBARQUE"},
            new string[] {"Post accidente / incidente","POST ACCIDENTE / INCIDENTE"},
            new string[] {"Sospecha razonable","SOSPECHA RAZONABLE"}, new string[] {"Seguimiento","SEGUIMIENTO / REINSERCIÓN"},
            new string[] {"Otro","OTRO"}};

        const string RAYA = "________________________";
        /// <summary>
        /// Returns the placeholder when the value is null, empty or whitespace, so the printed form
        /// keeps a blank to fill by hand. Callers pass shorter placeholders such as "—" or "______"
        /// where a full line does not fit.
        /// </summary>
        static string V(string s, string vacio = RAYA) { return string.IsNullOrWhiteSpace(s) ? vacio : s; }

        static string FechaHora(Registro r)
        {
            // HORA is added after two spaces only when it is non-empty, so a record with no time
            // prints just the date.
            return Seg.F(r.Fecha("FECHA")) + (r["HORA"] != "" ? "  " + r["HORA"] : "");
        }

        /// <summary>
        /// Only this exact TIPO text counts as alcohol. Any other value, including empty, is
        /// treated as a drug test everywhere in this class.
        /// </summary>
        static bool Alc(Registro r) { return r["TIPO"] == "ALCOHOL EN AIRE ESPIRADO"; }

        static void Tipo(DocFormato d, Registro r, bool numero)
        {
            // The predicate is true for "Alcohol…" exactly when the record is alcohol, so exactly
            // one of the two boxes is checked.
            d.Opciones("Prueba:", new string[] { "Drogas en orina", "Alcohol en aire espirado" }, delegate (string x) { return x.StartsWith("Alcohol") == Alc(r); });
            // The consent form passes false because it prints its own date and time row. Only the
            // certificate shows the test number.
            if (numero) { d.Fila("N.º de prueba:", r.Clave, "Fecha y hora:", FechaHora(r)); }
        }

        static void Colaborador(DocFormato d, Registro r, string etq, string val)
        {
            // Name and C.I. share one cell because this row has no right-hand column.
            d.Fila("Nombres y apellidos:", r["COLABORADOR"] + "      C.I.: " + r["CEDULA"], null, null);
            d.Fila("Empresa:", r["EMPRESA"], "Cargo:", V(r["PUESTO"]));
            // The right-hand column is supplied by the caller: the consent form puts date and time
            // here, and the certificate puts the motive.
            d.Fila("Área:", V(r["AREA"]), etq, val);
        }

        // --- Consentimiento informado ---

        public static string Consentimiento(Registro r)
        {
            bool alc = Alc(r);
            string cod = alc ? "CONSENT_ALCOHOL" : "CONSENT_DROGAS";
            DocFormato d = new DocFormato(cod, "Consentimiento informado para prueba de tamizaje", r["EMPRESA"], r["CEDULA"]);
            Tipo(d, r, false);
            d.Seccion("Datos del colaborador");
            // With no date, the form prints blank date lines, and a missing HORA becomes "______".
            // The form can therefore be printed before the test and completed by hand.
            Colaborador(d, r, "Fecha y hora:", (Seg.HayFecha(r.Fecha("FECHA")) ? Seg.F(r.Fecha("FECHA")) : "____/____/______") + "   " + V(r["HORA"], "______"));
            // The boxes show the first element of each pair. The predicate maps a label back to
            // its stored value with First and compares it to MOTIVO. First always finds a match
            // because the labels come from Motivos itself. When MOTIVO matches no stored value, no
            // box is checked.
            d.Opciones("Motivo:", System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Select<string[], string>(Motivos, delegate (string[] m) { return m[0]; })), delegate (string x) { return System.Linq.Enumerable.First<string[]>(Motivos, delegate (string[] m) { return m[0] == x; })[1] == r["MOTIVO"]; });
            d.Seccion("1. Información recibida");
            d.Parrafo("Declaro que el personal del Servicio Médico Ocupacional me explicó, en forma clara y comprensible, que: a) esta prueba forma parte del Programa de Prevención Integral del Uso y Consumo de Alcohol, Tabaco y otras Drogas de la empresa; b) el motivo de la prueba es el señalado arriba; c) el procedimiento consiste en " +
                (alc ? "soplar en una boquilla desechable nueva de un alcoholímetro con calibración vigente" : "recolectar una muestra de orina en un recipiente nuevo y sellado, respetando mi intimidad") +
                "; d) se trata de una prueba de tamizaje: un resultado positivo es preliminar y puede requerir una prueba confirmatoria de laboratorio; e) pude hacer preguntas y me fueron respondidas.");
            d.Seccion("2. Medicamentos y otras condiciones");
            d.Parrafo("Declaro que en los últimos 7 días he usado estos medicamentos o productos que podrían alterar el resultado (o escribo \"ninguno\"):  " + V(r["MEDICAMENTOS"], "__________________________________________"));
            if (alc)
            {
                // CONDICIONES_PREVIAS is a comma-separated list, so "A, B" is split and trimmed
                // into "A" and "B" before the exact Contains match against
                // Pruebas.CondicionesAlcohol.
                string[] t = r["CONDICIONES_PREVIAS"].Split(',');
                List<string> m = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Select<string, string>(t, delegate (string x) { return x.Trim(); }));
                d.Opciones("Últimos 15 min:", Pruebas.CondicionesAlcohol, m.Contains);
            }
            d.Seccion("3. Voluntariedad y negativa");
            d.Parrafo("Entiendo que puedo aceptar o no realizar la prueba. Si no la acepto, mi negativa quedará registrada en este documento con la firma de un testigo, y se aplicará lo que establecen el Reglamento Interno de Trabajo y el Programa de Prevención de la empresa.");
            d.Seccion("4. Confidencialidad y protección de mis datos");
            d.Parrafo("Entiendo que el resultado es un dato de salud y que será tratado de forma confidencial por el Servicio Médico Ocupacional, conforme a la Ley Orgánica de Protección de Datos Personales y a la normativa de salud. El detalle clínico (sustancias detectadas, valores, medicamentos declarados) se archiva en mi historia clínica ocupacional. A Talento Humano solo se comunicará el resultado (positivo, negativo o negativa a realizarla) y las acciones del programa (por ejemplo, prueba confirmatoria o derivación). Esta información no se usará para fines distintos al programa de prevención. Puedo solicitar acceso a mis resultados, su corrección, y una copia de este documento.");
            d.Seccion("5. Si el resultado es positivo");
            d.Parrafo("Entiendo que el enfoque del programa es preventivo y de salud: se me podrá pedir una prueba confirmatoria y se me ofrecerá orientación, seguimiento o derivación a tratamiento. Por seguridad, podrá suspenderse de inmediato mi participación en actividades de riesgo mientras se aclara el resultado.");
            // Each label maps to "NO ACEPTO" or "ACEPTO" and is compared with CONSENTIMIENTO. When
            // the field is empty, neither box is checked, which fits the QR text "(se marca a
            // mano)".
            d.Opciones("Mi decisión:", new string[] { "ACEPTO realizar la prueba", "NO ACEPTO realizar la prueba" }, delegate (string x) { return (x.StartsWith("NO") ? "NO ACEPTO" : "ACEPTO") == r["CONSENTIMIENTO"]; });
            // The signing professional is looked up from the initials in REALIZADO_POR. When that
            // lookup gives null, the logged-in session user is used instead.
            Persona rel = Cat.PorIniciales(r["REALIZADO_POR"]) ?? Sesion.Usuario;
            // A missing witness prints the generic caption "Testigo", leaving room for a
            // handwritten name.
            d.FirmasTres(new string[][] {
                new string[] {r["COLABORADOR"], "C.I. " + r["CEDULA"], "Firma del colaborador"},
                new string[] {r["TESTIGO"] != "" ? r["TESTIGO"] : "Testigo", "Nombre, C.I. y firma del testigo"},
                DocFormato.Medico(rel)}, 30f);
            d.CodigoQr(cod, r.Clave, r["COLABORADOR"], new string[] { "N.º prueba: " + r.Clave, "Colaborador: " + r["COLABORADOR"], "CI: " + r["CEDULA"], "Fecha: " + Seg.F(r.Fecha("FECHA")), "Decisión: " + V(r["CONSENTIMIENTO"], "(se marca a mano)") });
            // The file name is "<CEDULA>_<key>_consentimiento". The certificate uses other
            // suffixes, so all documents for one test can coexist in the same folder.
            return d.Guardar(Docs.Ruta("PruebasDeteccion", r["CEDULA"] + "_" + r.Clave + "_consentimiento"));
        }

        // --- Certificado de resultado: original + copia simplificada a Talento Humano ---

        static string[] Kit(Registro r)
        {
            // Any synchronization failure is swallowed, so the certificate is still built from
            // whatever pharmacy data is already loaded. The method returns three strings: kit
            // description, lot and expiry.
            try { Farmacia.Sincronizar(); } catch { }
            // The kit consumed for this test is the first pharmacy movement of type CONSUMO whose
            // DOCUMENTO equals the test key.
            Registro mov = System.Linq.Enumerable.FirstOrDefault<Registro>(System.Linq.Enumerable.Cast<Registro>(Farmacia.T("FarMovimientos").Filas.Values), delegate (Registro x) { return x["DOCUMENTO"] == r.Clave && x["TIPO"] == "CONSUMO"; });
            if (mov == null)
            {
                // With no movement, a KIT_EQUIPO such as "LOTE 123" is read as a lot only and
                // gives {"", "123", ""}. Any other text becomes the kit name, with an empty lot
                // and expiry.
                return new string[] { r["KIT_EQUIPO"].StartsWith("LOTE ") ? "" : r["KIT_EQUIPO"], r["KIT_EQUIPO"].StartsWith("LOTE ") ? r["KIT_EQUIPO"].Substring(5) : "", "" };
            }
            Registro p = Farmacia.Producto(mov["PRODUCTO"]);
            // The catalog description is used when the product is found, otherwise the raw product
            // code. Expiry stays empty when the movement has no valid date.
            return new string[] { p != null ? Farmacia.Descripcion(p) : mov["PRODUCTO"], mov["LOTE"], Seg.HayFecha(mov.Fecha("VENCIMIENTO")) ? Seg.F(mov.Fecha("VENCIMIENTO")) : "" };
        }

        public static string ResultadoSimple(Registro r)
        {
            // The order of checks matters: refusal wins over everything, then an invalid sample
            // (normalized RESULTADO starting with "NO VALIDA"). Any remaining record that
            // Pruebas.Positiva rejects reads as "NEGATIVO".
            if (Pruebas.Denegada(r)) { return "NEGATIVA A REALIZARSE LA PRUEBA"; }
            if (Txt.Norm(r["RESULTADO"]).StartsWith("NO VALIDA")) { return "MUESTRA NO VÁLIDA (se repite la prueba)"; }
            if (!Pruebas.Positiva(r)) { return "NEGATIVO"; }
            return "POSITIVO (resultado preliminar de tamizaje)";
        }

        static void SeccionConducta(DocFormato d, Registro r, bool detalle)
        {
            d.Seccion("Conducta");
            List<string> marcadas = Conducta(r);
            // Four fixed options are listed first, followed by Pruebas.Conductas. A box is checked
            // when its exact text is in the list that Conducta returns.
            d.Opciones("", System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Concat<string>(new string[] { "Ninguna", "Prueba confirmatoria en laboratorio", "Derivación al programa / tratamiento", "Suspensión de actividad de riesgo" }, Pruebas.Conductas)), marcadas.Contains);
            // The confirmatory detail is printed only on the original (detalle true). The Talento
            // Humano copy omits it.
            if (detalle && r["CONFIRMATORIA"] != "") { d.Fila("Confirmatoria:", r["CONFIRMATORIA"], null, null); }
            // The referral row appears only when DERIVADO is affirmative and a referral date
            // exists. Reinstatement prints "SÍ (date)", "SÍ" without a date, or "NO".
            if (Farmacia.Si(r["DERIVADO"]) && Seg.HayFecha(r.Fecha("FECHA_DERIVACION")))
            {
                d.Fila("Fecha de derivación:", Seg.F(r.Fecha("FECHA_DERIVACION")), "Reinsertado:", Farmacia.Si(r["REINSERTADO"]) ? "SÍ" + (Seg.HayFecha(r.Fecha("FECHA_REINSERCION")) ? " (" + Seg.F(r.Fecha("FECHA_REINSERCION")) + ")" : "") : "NO");
            }
        }

        /// <summary>Certificado de resultado: SIEMPRE emite dos documentos — el original
        ///  (carpeta del colaborador) y la copia para Talento Humano (solo resultado y conducta).</summary>
        public static List<string> Certificados(Registro r)
        {
            // The original is generated first and the copy second. The list holds the two saved
            // paths in that order.
            return new List<string> { Certificado(r, false), Certificado(r, true) };
        }

        public static string Certificado(Registro r, bool copiaTthh)
        {
            bool alc = Alc(r);
            bool den = Pruebas.Denegada(r);
            string cod = alc ? "CERT_RES_ALCOHOL" : "CERT_RES_DROGAS";
            DocFormato d = new DocFormato(cod, "Certificado de resultado de prueba de tamizaje", r["EMPRESA"], r["CEDULA"]);
            // The band goes in before any other content so that it heads the copy.
            if (copiaTthh) { d.Banda("COPIA PARA TALENTO HUMANO · SOLO RESULTADO Y CONDUCTA"); }

            Tipo(d, r, true);
            d.Seccion("Datos del colaborador");
            Colaborador(d, r, "Motivo:", r["MOTIVO"]);

            Persona rel = Cat.PorIniciales(r["REALIZADO_POR"]) ?? Sesion.Usuario;

            // The copy branch returns early. Method, kit, values, substances, medications,
            // previous conditions and observations are therefore never written to it.
            if (copiaTthh)
            {
                d.Seccion("Resultado");
                d.Fila("Resultado:", PruebasDocs.ResultadoSimple(r), null, null);
                PruebasDocs.SeccionConducta(d, r, false);
                d.Espacio(4f);
                d.Parrafo("Por confidencialidad (Ley Orgánica de Protección de Datos Personales y normativa de salud), esta copia no incluye el detalle clínico (sustancias, valores ni medicamentos), que se archiva en la historia clínica ocupacional del colaborador. Un resultado positivo de tamizaje es preliminar hasta su confirmación. Su uso se limita al Programa de Prevención de la empresa.", 8.5f);
                d.FirmasPar(DocFormato.Medico(rel),
                    new string[] { "Recibido por Talento Humano", "Nombre, firma y fecha" }, 46f);
                // Unlike the original, this QR shows the simplified result and no measured value.
                d.CodigoQr(cod, r.Clave, r["COLABORADOR"], new string[] { "Copia Talento Humano", "N.º prueba: " + r.Clave, "Colaborador: " + r["COLABORADOR"], "CI: " + r["CEDULA"], "Fecha: " + Seg.F(r.Fecha("FECHA")), "Resultado: " + PruebasDocs.ResultadoSimple(r), "Conducta: " + string.Join(", ", PruebasDocs.Conducta(r)) });
                return d.Guardar(Docs.Ruta("PruebasDeteccion", r["CEDULA"] + "_" + r.Clave + "_certificado_copia_TTHH"));
            }

            // --- Original (archivo médico) ---
            d.Seccion("Método y material utilizado");
            if (alc)
            {
                // The breathalyzer is looked up by the KIT_EQUIPO text. When it is not found, that
                // raw text is printed as the equipment.
                Registro eq = Pruebas.EquipoDe(r["KIT_EQUIPO"]);
                d.Fila("Método:", "Alcoholímetro de aire espirado", null, null);
                if (eq != null)
                {
                    // Brand and model are joined and trimmed, so one missing part leaves no stray
                    // space, and both missing falls back to the placeholder line.
                    d.Fila("Marca / modelo:", V((eq["MARCA"] + " " + eq["MODELO"]).Trim()), "Serie:", V(eq["SERIE"]));
                    d.Fila("Última calibración:", Seg.HayFecha(eq.Fecha("ULTIMA_CALIBRACION")) ? Seg.F(eq.Fecha("ULTIMA_CALIBRACION")) : "—", "Próxima calibración:", Seg.HayFecha(eq.Fecha("PROXIMA_CALIBRACION")) ? Seg.F(eq.Fecha("PROXIMA_CALIBRACION")) : "—");
                }
                else { d.Fila("Equipo:", V(r["KIT_EQUIPO"]), null, null); }
            }
            else
            {
                // Kit returns the description, lot and expiry; an empty lot or expiry prints "—".
                string[] kit = Kit(r);
                d.Fila("Método:", "Prueba rápida de tamizaje en orina (inmunoensayo)", null, null);
                d.Fila("Kit:", V(kit[0]), "Lote:", V(kit[1], "—"));
                d.Fila("Vence:", V(kit[2], "—"), "Panel:", "THC, COC, OPI/MOR, AMP, MET, MDMA, BZO, BAR, K2 (según el kit)");
            }

            d.Seccion("Resultado");
            if (alc)
            {
                // A refusal shows a single box whose predicate is always true, so it always prints
                // checked, and no value is shown.
                if (den) { d.Opciones("", new string[] { "El colaborador no aceptó la prueba" }, delegate (string x) { return true; }); }
                else
                {
                    // VALOR is printed with three decimals in the current culture's format. For
                    // example, 0.25 prints as "0.250" or "0,250".
                    d.Fila("Valor:", r.Num("VALOR").ToString("0.000") + " mg/L (miligramos por litro de aire espirado)", "Resultado:", r["RESULTADO"]);
                    d.Fila("Interpretación:", r["NIVEL"], null, null);
                }
                d.Parrafo("Escala (mg/L de aire espirado): 0,00 único nivel seguro · más de 0,00 aliento alcohólico, disminución mínima de los sentidos · 0,24 disminución significativa de los sentidos (interrumpir actividad de riesgo) · 0,38 ebriedad completa · 0,48 intoxicación · 1,50 pérdida de conciencia.");
            }
            else
            {
                string res = Txt.Norm(r["RESULTADO"]);
                // Each label is tested against the normalized RESULTADO. The refusal option falls
                // to the last branch and is checked only when the test was refused.
                d.Opciones("", new string[] { "NEGATIVO para todas las sustancias del panel", "POSITIVO", "Muestra no válida", "El colaborador no aceptó la prueba" }, delegate (string x) { return x.StartsWith("NEGATIVO") ? res == "NEGATIVO" : x == "POSITIVO" ? res == "POSITIVO" : x.StartsWith("Muestra") ? res.StartsWith("NO VALIDA") : den; });
                // Substances are listed only when Pruebas.Positiva is true, whatever RESULTADO
                // says.
                if (Pruebas.Positiva(r)) { d.Fila("Positivo para:", V(r["SUSTANCIAS"]), null, null); }
            }
            if (r["MEDICAMENTOS"] != "") { d.Fila("Medicamentos declarados:", r["MEDICAMENTOS"], null, null); }
            // Previous conditions apply only to alcohol tests, matching the section shown on the
            // consent form.
            if (alc && r["CONDICIONES_PREVIAS"] != "") { d.Fila("Últimos 15 minutos:", r["CONDICIONES_PREVIAS"], null, null); }

            SeccionConducta(d, r, true);
            if (r["OBSERVACIONES"] != "") { d.Fila("Observaciones:", r["OBSERVACIONES"], null, null); }

            d.Espacio(4f);
            d.Parrafo("Este es un resultado de tamizaje. Un resultado positivo es preliminar hasta su confirmación. Documento confidencial: su uso se limita al Programa de Prevención de la empresa.", 8.5f);
            d.FirmasPar(DocFormato.Medico(rel),
                new string[] { "Recibí copia: " + r["COLABORADOR"], "C.I. " + r["CEDULA"] + "  ·  Firma del colaborador" }, 34f);
            d.Parrafo("Distribución: original en la carpeta del colaborador (Servicio Médico) · copia a Talento Humano solo con el resultado y la conducta.", 7.5f);
            // The mg/L value is added to the QR result only for alcohol tests that were not
            // refused.
            d.CodigoQr(cod, r.Clave, r["COLABORADOR"], new string[] { "N.º prueba: " + r.Clave, "Colaborador: " + r["COLABORADOR"], "CI: " + r["CEDULA"], "Fecha: " + FechaHora(r), "Resultado: " + r["RESULTADO"] + (alc && !den ? " (" + r.Num("VALOR").ToString("0.000") + " mg/L)" : ""), "Conducta: " + string.Join(", ", PruebasDocs.Conducta(r)) });
            return d.Guardar(Docs.Ruta("PruebasDeteccion", r["CEDULA"] + "_" + r.Clave + "_certificado"));
        }
    }
}
