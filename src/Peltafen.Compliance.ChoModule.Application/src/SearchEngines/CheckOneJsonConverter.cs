/*
 * Fills an existing CheckOne entity from a JSON search-engine response when the converter is used
 * during Newtonsoft deserialization. The converter is built around one mapper and one target
 * entity, and ReadJson writes into that entity instead of creating a new one. The response body is
 * turned into an APIMainResponse, and each block under res.bloques is checked in turn. Blocks with
 * a positive res copy a count, a scalar value or a list mapped through the object mapper onto the
 * entity. A PDF block's URL is exposed through DocumentUrl for the caller to read after
 * deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.ObjectMapping;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peltafen.Compliance.ChoModule.Entities;

namespace Peltafen.Compliance.ChoModule.SearchEngines
{
    /// <summary>
    /// Read-only converter that ignores the existingValue Newtonsoft passes in and always populates
    /// the entity given to the constructor. Entity properties are only assigned when their block is
    /// present with a positive res, with two exceptions in the method body. A second read into the
    /// same instance therefore keeps any value the later response does not supply.
    /// </summary>
    internal class CheckOneJsonConverter : JsonConverter<CheckOne>
    {
        // Mapper for objects

        private readonly IObjectMapper _objectMapper;

        /// <summary>
        /// Target of every ReadJson call on this converter and the object it returns. The caller
        /// shares this instance, so changes are visible to the caller even if the return value is
        /// ignored.
        /// </summary>
        private readonly CheckOne _entity;

        /// <summary>
        /// Binds one converter to one entity, so a separate converter is needed for each CheckOne
        /// being filled.
        /// </summary>
        public CheckOneJsonConverter(IObjectMapper objectMapper, CheckOne entity)
        {
            _objectMapper = objectMapper;
            _entity = entity;
        }

        /// <summary>
        /// Holds the URL from the LDISASPDF_MNT block of the last read, or null when that read had
        /// none. It lives on the converter because CheckOne has no field for it.
        /// </summary>
        public string DocumentUrl { get; private set; }

        public override bool CanRead => true;

        /// <summary>
        /// With CanWrite false, the serializer does not route CheckOne writes through this
        /// converter, so WriteJson is not reached during normal serialization.
        /// </summary>
        public override bool CanWrite => false;

        public override CheckOne ReadJson(JsonReader reader, Type objectType, CheckOne existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Cleared first so that a response without a PDF block, or with a null res, does not
            // report the URL from an earlier read.
            DocumentUrl = null;

            // JObject.Load needs the reader to be positioned on a JSON object and consumes that
            // whole object. The object is serialized back to text and parsed again into the
            // response model.
            var apiResponse = JsonConvert.DeserializeObject<APIMainResponse>(JObject.Load(reader).ToString());

            // When res is null the method returns null without touching the entity; only
            // DocumentUrl has been cleared.
            if (apiResponse.res != null)
            {
                APIResponse apiR = apiResponse.res;
                _entity.Nombre = apiR.nombre;
                // Each block test uses null-conditional access, so a missing bloques, a missing
                // block or a null res makes the comparison false and skips the block. A list
                // mapped from info replaces the entity's previous navigation list rather than
                // adding to it.
                if (apiR.bloques?.LDISASPEP_MNT?.res > 0)
                {
                    _entity.PEPCant = apiR.bloques.LDISASPEP_MNT.cantRes;
                    _entity.PEPNavigation = _objectMapper.Map<List<CheckOnePEP>>(apiR.bloques.LDISASPEP_MNT.info);
                }
                if (apiR.bloques?.LDISASTER_MNT?.res > 0)
                {
                    _entity.TerrorismoCant = apiR.bloques.LDISASTER_MNT.cantRes;
                    _entity.TerrorismoNavigation = _objectMapper.Map<List<CheckOneTerrorismo>>(apiR.bloques.LDISASTER_MNT.info);
                }
                if (apiR.bloques?.LDISASSOB_MNT?.res > 0)
                {
                    _entity.SujetoObligadoCant = apiR.bloques?.LDISASSOB_MNT?.cantRes;
                    _entity.SujetoObligadoNavigation = _objectMapper.Map<List<CheckOneSujetoObligado>>(apiR.bloques.LDISASSOB_MNT.info);
                }
                if (apiR.bloques?.LDISASSAN_MNT?.res > 0)
                {
                    _entity.SancionadoCant = apiR.bloques?.LDISASSAN_MNT?.cantRes;
                    _entity.SancionadoNavigation = _objectMapper.Map<List<CheckOneSancionado>>(apiR.bloques.LDISASSAN_MNT.info);
                }
                if (apiR.bloques?.LDISASLIC_MNT?.res > 0)
                {
                    _entity.LicitacionesCant = apiR.bloques?.LDISASLIC_MNT?.cantRes;
                    _entity.LicitacionesNavigation = _objectMapper.Map<List<CheckOneLicitaciones>>(apiR.bloques.LDISASLIC_MNT.info);
                }
                if (apiR.bloques?.LDISASCHR_MNT?.res > 0)
                {
                    _entity.ChequesRechazadosCant = apiR.bloques?.LDISASCHR_MNT?.cantRes;
                    _entity.ChqRechazadosNavigation = _objectMapper.Map<List<CheckOneChqRechazados>>(apiR.bloques.LDISASCHR_MNT.info);
                }
                // Unlike the other blocks, this one also applies when res is zero. The count falls
                // back to res when cantRes is null. For example, res 0 with no cantRes stores 0,
                // and res 3 with cantRes 5 stores 5.
                if (apiR.bloques?.LDISASFAP_MNT?.res >= 0)
                {
                    _entity.FacturasApocrifasCant = apiR.bloques?.LDISASFAP_MNT?.cantRes ?? apiR.bloques?.LDISASFAP_MNT?.res;
                }
                if (apiR.bloques?.LDISASNDV_MNT?.res > 0)
                {
                    _entity.NoticiasAdversasCant = apiR.bloques?.LDISASNDV_MNT?.cantRes;
                    _entity.NoticiasAdversasNavigation = _objectMapper.Map<List<CheckOneNoticiasAdversas>>(apiR.bloques.LDISASNDV_MNT.info);
                }
                // Only sets the flag to true; a response without this block leaves an earlier true
                // in place.
                if (apiR.bloques?.LDISASCOM_MNT?.res > 0)
                {
                    _entity.TieneCompras = true;
                }
                if (apiR.bloques?.LDISASCEN_MNT?.res > 0)
                {
                    _entity.CendeuCant = apiR.bloques?.LDISASCEN_MNT?.cantRes;
                    _entity.BancosNavigation = _objectMapper.Map<List<CheckOneBancos>>(apiR.bloques.LDISASCEN_MNT.info);
                }
                // CreditoPromedio is taken from valorD. This block's info becomes the bank list
                // only when the LDISASCEN_MNT step above left BancosNavigation null or empty. For
                // example, if that block mapped two banks, this info is ignored; if the list is
                // empty, it is mapped from here.
                if (apiR.bloques?.LDISASCRP_MNT?.res > 0)
                {
                    _entity.CreditoPromedio = apiR.bloques?.LDISASCRP_MNT?.valorD;
                    if ((_entity.BancosNavigation?.Count ?? 0) == 0)
                    {
                        _entity.BancosNavigation = _objectMapper.Map<List<CheckOneBancos>>(apiR.bloques.LDISASCRP_MNT.info);
                    }
                }
                if (apiR.bloques?.LDISASACT_MNT?.res > 0)
                {
                    _entity.ActividadCant = apiR.bloques?.LDISASACT_MNT?.cantRes;
                    _entity.ActividadesNavigation = _objectMapper.Map<List<CheckOneActividades>>(apiR.bloques.LDISASACT_MNT.info);
                    // Uses the first mapped activity in the order of the response's info list; it
                    // stays null when the list is empty.
                    _entity.Actividad = _entity.ActividadesNavigation?.FirstOrDefault()?.Descripcion;
                }
                if (apiR.bloques?.LDISASIMP_MNT?.res > 0)
                {
                    _entity.ImpuestosCant = apiR.bloques?.LDISASIMP_MNT?.cantRes;
                    _entity.ImpuestosNavigation = _objectMapper.Map<List<CheckOneImpuestos>>(apiR.bloques.LDISASIMP_MNT.info);
                    // Picks the tax name with the greatest FechaInscripcion. OrderByDescending is
                    // stable, so on a tie the entry that comes first in info wins.
                    _entity.Impuestos = _entity.ImpuestosNavigation.OrderByDescending(t => t.FechaInscripcion).FirstOrDefault()?.NombreImpuesto;
                }
                if (apiR.bloques?.LDISASMAR_MNT?.res > 0)
                {
                    _entity.MarcasCant = apiR.bloques?.LDISASMAR_MNT?.cantRes;
                    _entity.MarcasNavigation = _objectMapper.Map<List<CheckOneMarcas>>(apiR.bloques.LDISASMAR_MNT.info);
                }
                if (apiR.bloques?.LDISASFNA_MNT?.res > 0)
                {
                    // A present res with a null valorS leaves FechaNacimiento unchanged.
                    if (apiR.bloques?.LDISASFNA_MNT?.valorS != null)
                    {
                        // The formats are tried in order, so a value whose middle part could be a
                        // month is read as year-month-day. Only a middle part above 12, which
                        // fails the first format, is read as the day through the second format.
                        string[] formats = {"yyyy-MM-dd", "yyyy-dd-MM"};

                        // A null provider means the current culture. A value matching neither
                        // format leaves the previous FechaNacimiento unchanged.
                        if (DateTime.TryParseExact(apiR.bloques?.LDISASFNA_MNT?.valorS, formats, null, System.Globalization.DateTimeStyles.None, out var birthDate))
                        {
                            _entity.FechaNacimiento = birthDate;
                        }
                    }
                }
                if (apiR.bloques?.LDISASCLA_MNT?.res > 0)
                {
                    // The numeric cast truncates toward zero, so valorD 3.9 is stored as 3. A null
                    // valorD keeps the entity's current ClasePersona instead of clearing it.
                    _entity.ClasePersona = (int?)apiR.bloques?.LDISASCLA_MNT?.valorD ?? _entity.ClasePersona;
                }
                if (apiR.bloques?.LDISASEDA_MNT?.res > 0)
                {
                    // Same truncation and fallback as ClasePersona; valorD 41.7 gives EdadPersona
                    // 41.
                    _entity.EdadPersona = (int?)apiR.bloques?.LDISASEDA_MNT?.valorD ?? _entity.EdadPersona;
                }
                if (apiR.bloques?.LDISASTIP_MNT?.res > 0)
                {
                    _entity.Tipo = apiR.bloques?.LDISASTIP_MNT?.valorS;
                }
                if (apiR.bloques?.LDISASGEN_MNT?.res > 0)
                {
                    _entity.Genero = apiR.bloques?.LDISASGEN_MNT?.valorS;
                }
                if (apiR.bloques?.LDISASIMC_MNT?.res > 0)
                {
                    _entity.MontoImportaciones = apiR.bloques?.LDISASIMC_MNT?.valorD;
                }
                if (apiR.bloques?.LDISASEXP_MNT?.res > 0)
                {
                    _entity.MontoExportaciones = apiR.bloques?.LDISASEXP_MNT?.valorD;
                }
                if (apiR.bloques?.LDISASMAR_MNT?.res > 0)
                {
                    _entity.MarcasCant = apiR.bloques?.LDISASMAR_MNT?.cantRes;
                    _entity.MarcasNavigation = _objectMapper.Map<List<CheckOneMarcas>>(apiR.bloques.LDISASMAR_MNT.info);
                }
                if (apiR.bloques?.LDISASSEG_MNT?.res > 0)
                {
                    _entity.SegurosCant = apiR.bloques?.LDISASSEG_MNT?.cantRes;
                    _entity.SegurosNavigation = _objectMapper.Map<List<CheckOneSeguros>>(apiR.bloques.LDISASSEG_MNT.info);
                }
                // The else branch makes LegalesCant the only count reset to 0 when its block is
                // absent or not positive. LegalesNavigation is not cleared there and keeps any
                // earlier list.
                if (apiR.bloques?.LDISASLEG_MNT?.res > 0)
                {
                    _entity.LegalesCant = apiR.bloques?.LDISASLEG_MNT?.cantRes;
                    _entity.LegalesNavigation = _objectMapper.Map<List<CheckOneLegales>>(apiR.bloques.LDISASLEG_MNT.info);
                }
                else
                {
                    _entity.LegalesCant = 0;
                }
                // Like TieneCompras, this only ever sets true and never resets the flag.
                if (apiR.bloques?.LDISASDEF_MNT?.res > 0)
                {
                    _entity.DefuncionReportada = true;
                }
                if (apiR.bloques?.LDISASTEL_MNT?.res > 0)
                {
                    _entity.TelefonosCant = apiR.bloques?.LDISASTEL_MNT?.cantRes;
                    _entity.TelefonosNavigation = _objectMapper.Map<List<CheckOneTelefonos>>(apiR.bloques.LDISASTEL_MNT.info);
                }
                if (apiR.bloques?.LDISASPRO_MNT?.res > 0)
                {
                    _entity.Profesion = apiR.bloques?.LDISASPRO_MNT?.valorS;
                }
                if (apiR.bloques?.LDISASCIV_MNT?.res > 0)
                {
                    _entity.EstadoCivil = apiR.bloques?.LDISASCIV_MNT?.valorS;
                }
                if (apiR.bloques?.LDISASDOM_MNT?.res > 0)
                {
                    _entity.DomiciliosCant = apiR.bloques?.LDISASDOM_MNT?.cantRes;
                    _entity.DomiciliosNavigation = _objectMapper.Map<List<CheckOneDomicilios>>(apiR.bloques.LDISASDOM_MNT.info);
                }
                if (apiR.bloques?.LDISASLNA_MNT?.res > 0)
                {
                    _entity.LugarNacimiento = apiR.bloques?.LDISASLNA_MNT?.valorS;
                }
                if (apiR.bloques?.LDISASNAC_MNT?.res > 0)
                {
                    _entity.Nacionalidad = apiR.bloques?.LDISASNAC_MNT?.valorS;
                }
                if (apiR.bloques?.LDISASBOL_MNT?.res > 0)
                {
                    _entity.BoletinesCant = apiR.bloques?.LDISASBOL_MNT?.cantRes;
                    _entity.BoletinesNavigation = _objectMapper.Map<List<CheckOneBoletines>>(apiR.bloques.LDISASBOL_MNT.info);
                }
                if (apiR.bloques?.LDISASRCO_MNT?.res > 0)
                {
                    _entity.RelConocidosCant = apiR.bloques?.LDISASRCO_MNT?.cantRes;
                    _entity.RelConocidosNavigation = _objectMapper.Map<List<CheckOneRelConocidos>>(apiR.bloques.LDISASRCO_MNT.info);
                }
                if (apiR.bloques?.LDISASRFA_MNT?.res > 0)
                {
                    _entity.RelFamiliaresCant = apiR.bloques?.LDISASRFA_MNT?.cantRes;
                    _entity.RelFamiliaresNavigation = _objectMapper.Map<List<CheckOneRelFamiliares>>(apiR.bloques.LDISASRFA_MNT.info);
                }
                if (apiR.bloques?.LDISASRSC_MNT?.res > 0)
                {
                    _entity.RelSociedadesCant = apiR.bloques?.LDISASRSC_MNT?.cantRes;
                    _entity.RelSociedadesNavigation = _objectMapper.Map<List<CheckOneRelSociedades>>(apiR.bloques.LDISASRSC_MNT.info);
                }
                if (apiR.bloques?.LDISASQUI_MNT?.res > 0)
                {
                    _entity.QuiebrasCant = apiR.bloques?.LDISASQUI_MNT?.cantRes;
                    _entity.QuiebrasNavigation = _objectMapper.Map<List<CheckOneQuiebras>>(apiR.bloques.LDISASQUI_MNT.info);
                }
                // The class text comes from valorS, while the bounds come from the nested valor
                // object. Either bound is null when valor is missing.
                if (apiR.bloques?.LDISASNSE_MNT?.res > 0)
                {
                    _entity.NSEClase = apiR.bloques?.LDISASNSE_MNT?.valorS;
                    _entity.NSEMinimo = apiR.bloques?.LDISASNSE_MNT?.valor?.minimo;
                    _entity.NSEMaximo = apiR.bloques?.LDISASNSE_MNT?.valor?.maximo;
                }
                // Stored on the converter, not the entity; see DocumentUrl.
                if (apiR.bloques?.LDISASPDF_MNT?.res > 0)
                {
                    DocumentUrl = apiR.bloques.LDISASPDF_MNT.valorS;
                }
                if (apiR.bloques?.LDISASCMI_MNT?.res > 0)
                {
                    _entity.CompromisoMensualDifer = apiR.bloques.LDISASCMI_MNT.valorD;
                }
                // These count blocks carry their number in valorD rather than cantRes and are
                // truncated to int by the cast.
                if (apiR.bloques?.LDISASCCQ_MNT?.res > 0)
                {
                    _entity.CantConcQuiebras = (int?)apiR.bloques.LDISASCCQ_MNT.valorD;
                }
                if (apiR.bloques?.LDISASCCR_MNT?.res > 0)
                {
                    _entity.CantChequesRechazados = (int?)apiR.bloques.LDISASCCR_MNT.valorD;
                }
                if (apiR.bloques?.LDISASCJE_MNT?.res > 0)
                {
                    _entity.CantJuiciosEjecutivos = (int?)apiR.bloques.LDISASCJE_MNT.valorD;
                }
                if (apiR.bloques?.LDISASCOT_MNT?.res > 0)
                {
                    _entity.CantidadConsTotales = (int?)apiR.bloques.LDISASCOT_MNT.valorD;
                }
                if (apiR.bloques?.LDISASDOF_MNT?.res > 0)
                {
                    _entity.DomicilioFiscalCant = apiR.bloques.LDISASDOF_MNT.cantRes;
                    _entity.DomicilioFiscalNavigation = _objectMapper.Map<List<CheckOneDomicilioFiscal>>(apiR.bloques.LDISASDOF_MNT.info);
                }
                // Uses the same two-format rule as the birth date. A null or unparseable valorS
                // leaves FechaInicioActAFIP unchanged, because TryParseExact fails on null input.
                if (apiR.bloques?.LDISASFIA_MNT?.res > 0)
                {
                    string[] formats = {"yyyy-MM-dd", "yyyy-dd-MM"};
                    if (DateTime.TryParseExact(apiR.bloques?.LDISASFIA_MNT?.valorS, formats, null, System.Globalization.DateTimeStyles.None, out var f))
                    {
                        _entity.FechaInicioActAFIP = f;
                    }
                }
                if (apiR.bloques?.LDISASPOB_MNT?.res > 0)
                {
                    _entity.TipoPoblacion = apiR.bloques?.LDISASPOB_MNT?.valorS;
                }
                if (apiR.bloques?.LDISASPRI_MNT?.res > 0)
                {
                    _entity.PredictorIngr = apiR.bloques?.LDISASPRI_MNT?.valorS;
                }
                // The value is truncated to an int like the other valorD counts.
                if (apiR.bloques?.LDISASPSB_MNT?.res > 0)
                {
                    _entity.PeorSitBCRA = (int?)apiR.bloques.LDISASPSB_MNT.valorD;
                }
                if (apiR.bloques?.LDISASRPC_MNT?.res > 0)
                {
                    _entity.RelacionesCant = apiR.bloques.LDISASRPC_MNT.cantRes;
                    _entity.RelacionesNavigation = _objectMapper.Map<List<CheckOneRelaciones>>(apiR.bloques.LDISASRPC_MNT.info);
                }
                if (apiR.bloques?.LDISASSCV_MNT?.res > 0)
                {
                    _entity.ScoreVeraz = (int?)apiR.bloques.LDISASSCV_MNT.valorD;
                }
                if (apiR.bloques?.LDISASSIB_MNT?.res > 0)
                {
                    _entity.SituacionBCRA = (int?)apiR.bloques.LDISASSIB_MNT.valorD;
                }
                if (apiR.bloques?.LDISASSMB_MNT?.res > 0)
                {
                    _entity.SumaMontosBCRA = apiR.bloques.LDISASSMB_MNT.valorD;
                }
                if (apiR.bloques?.LDISASTIN_MNT?.res > 0)
                {
                    _entity.TipoIngreso = apiR.bloques?.LDISASTIN_MNT?.valorS;
                }
                // Returns the same instance held in _entity, already modified in place.
                return _entity;
            }

            // A null result here means the response had no res object; the entity is left
            // untouched.
            return null;
        }

        /// <summary>
        /// Throws if called directly, because this converter only supports reading.
        /// </summary>
        public override void WriteJson(JsonWriter writer, CheckOne value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
