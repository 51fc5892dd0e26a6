/*
 * Registers the AutoMapper type maps that convert search-engine responses, detail records,
 * CheckOne entities and batch-control records into one another. LDISAS detail records go through
 * two maps: a detail class first becomes a CheckOne entity through the LDISAS maps, and that
 * entity becomes its DTO through the convention maps in the CheckOne region. Register these maps
 * before the mapper is built from the configuration. Any map asked for later that was not
 * registered here is unknown to the mapper. The class keeps no state, so the only order that
 * matters is registration before building.
 */
using AutoMapper;
using Peltafen.Compliance.ChoModule.Entities;
using Peltafen.Compliance.ChoModule.SearchEngines;
using Peltafen.Compliance.ChoModule.Batch;
using System;

namespace Peltafen.Compliance.ChoModule
{
    /// <summary>
    /// Holds no fields or instances; its single static method only adds maps to the configuration
    /// expression it is given, so it can be called from whatever module or profile sets up the
    /// mapper.
    /// </summary>
    internal static class ChoDtoManager
    {
        /// <summary>
        /// Adds every map to the given configuration in one pass. For a destination member with no
        /// ForMember, AutoMapper falls back to name matching, so only renamed or converted members
        /// are listed. Calling it twice on the same configuration registers the same
        /// source/destination pairs again.
        /// </summary>
        public static void CreateMappings(IMapperConfigurationExpression configuration)
        {
            //Motor de busqueda
            configuration.CreateMap<CMIReponse, CheckOneIngresoComprDTO>()
                .ForMember(dto => dto.CMI, c => c.MapFrom(source => source.cmi))
                .ForMember(dto => dto.Cat, c => c.MapFrom(source => source.categoria))
                .ForMember(dto => dto.Max, c => c.MapFrom(source => source.maximo))
                .ForMember(dto => dto.Min, c => c.MapFrom(source => source.minimo))
                .ForMember(dto => dto.Sel, c => c.MapFrom(source => source.seleccionado == 1 ? true : false))
            ;

            // Same pattern as the CMI map above: predictor, maximo and minimo are renamed to Pred,
            // Max and Min, and the integer flag becomes a bool.
            configuration.CreateMap<PredictorReponse, CheckOnePredictorIngresoDTO>()
                .ForMember(dto => dto.Pred, c => c.MapFrom(source => source.predictor))
                .ForMember(dto => dto.Max, c => c.MapFrom(source => source.maximo))
                .ForMember(dto => dto.Min, c => c.MapFrom(source => source.minimo))
                .ForMember(dto => dto.Sel, c => c.MapFrom(source => source.seleccionado == 1 ? true : false))
            ;

            // Maps the situation response; Sit and Descr come from situacion and descripcion, and
            // Sel follows the same 1-means-true rule as the two maps above.
            configuration.CreateMap<SituacionBCRAReponse, CheckOneSitBCRADTO>()
                .ForMember(dto => dto.Sit, c => c.MapFrom(source => source.situacion))
                .ForMember(dto => dto.Descr, c => c.MapFrom(source => source.descripcion))
                .ForMember(dto => dto.Sel, c => c.MapFrom(source => source.seleccionado == 1 ? true : false));

            #region DTOs CheckOne



          #region CheckOne
          // These CheckOne-to-DTO maps have no member options, so each DTO property is filled only
          // from a same-named entity property; renaming a member on one side without the other
          // leaves the DTO property at its default with no error here.
          configuration.CreateMap <CheckOne, CheckOneDto>();/* Map CToDtoStmt CheckOne */
          configuration.CreateMap <CheckOneActividades, CheckOneActividadesDto>();/* Map CToDtoStmt CheckOneActividades */
          configuration.CreateMap <CheckOneBancos, CheckOneBancosDto>();/* Map CToDtoStmt CheckOneBancos */
          configuration.CreateMap <CheckOneBoletines, CheckOneBoletinesDto>();/* Map CToDtoStmt CheckOneBoletines */
          configuration.CreateMap <CheckOneChqRechazados, CheckOneChqRechazadosDto>();/* Map CToDtoStmt CheckOneChqRechazados */
          configuration.CreateMap <CheckOneDomicilios, CheckOneDomiciliosDto>();/* Map CToDtoStmt CheckOneDomicilios */
          configuration.CreateMap <CheckOneDomicilioFiscal, CheckOneDomicilioFiscalDto>();/* Map CToDtoStmt CheckOneDomicilioFiscal */
          configuration.CreateMap <CheckOneImpuestos, CheckOneImpuestosDto>();/* Map CToDtoStmt CheckOneImpuestos */
          configuration.CreateMap <CheckOneLegales, CheckOneLegalesDto>();/* Map CToDtoStmt CheckOneLegales */
          configuration.CreateMap <CheckOneMarcas, CheckOneMarcasDto>();/* Map CToDtoStmt CheckOneMarcas */
          configuration.CreateMap <CheckOneNoticiasAdversas, CheckOneNoticiasAdversasDto>();/* Map CToDtoStmt CheckOneNoticiasAdversas */
          configuration.CreateMap <CheckOnePEP, CheckOnePEPDto>();/* Map CToDtoStmt CheckOnePEP */
          configuration.CreateMap <CheckOneQuiebras, CheckOneQuiebrasDto>();/* Map CToDtoStmt CheckOneQuiebras */
          configuration.CreateMap <CheckOneRelaciones, CheckOneRelacionesDto>();/* Map CToDtoStmt CheckOneRelaciones */
          configuration.CreateMap <CheckOneRelConocidos, CheckOneRelConocidosDto>();/* Map CToDtoStmt CheckOneRelConocidos */
          configuration.CreateMap <CheckOneRelFamiliares, CheckOneRelFamiliaresDto>();/* Map CToDtoStmt CheckOneRelFamiliares */
          configuration.CreateMap <CheckOneRelSociedades, CheckOneRelSociedadesDto>();/* Map CToDtoStmt CheckOneRelSociedades */
          configuration.CreateMap <CheckOneSancionado, CheckOneSancionadoDto>();/* Map CToDtoStmt CheckOneSancionado */
          configuration.CreateMap <CheckOneLicitaciones, CheckOneLicitacionesDto>();/* Map CToDtoStmt CheckOneLicitaciones */
          configuration.CreateMap <CheckOneSeguros, CheckOneSegurosDto>();/* Map CToDtoStmt CheckOneSeguros */
          configuration.CreateMap <CheckOneSujetoObligado, CheckOneSujetoObligadoDto>();/* Map CToDtoStmt CheckOneSujetoObligado */
          configuration.CreateMap <CheckOneTelefonos, CheckOneTelefonosDto>();/* Map CToDtoStmt CheckOneTelefonos */
          configuration.CreateMap <CheckOneTerrorismo, CheckOneTerrorismoDto>();/* Map CToDtoStmt CheckOneTerrorismo */

          #endregion

          #region LDISAS

          // Turns a raw detail record into a CheckOnePEP entity. fNoved is parsed strictly as
          // "yyyy-MM-dd": null, empty or whitespace gives a null FechaNovedad, "2021-03-15" gives
          // 15 March 2021 at midnight, and any other shape such as "15/03/2021" makes
          // DateTime.ParseExact throw, failing the whole mapping call. The null format provider
          // means the current culture's format information is used.
          configuration.CreateMap<LDISASPEP_MNT_Det, CheckOnePEP>().ForMember(dto => dto.FechaNovedad, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fNoved)? (DateTime?)null :  DateTime.ParseExact(source.fNoved, "yyyy-MM-dd", null))).ForMember(dto => dto.Precision, c => c.MapFrom(source => source.precision)).ForMember(dto => dto.Url, c => c.MapFrom(source => source.url)).ForMember(dto => dto.Cargo, c => c.MapFrom(source => source.cargo)).ForMember(dto => dto.Fuente, c => c.MapFrom(source => source.fuente));
          // Same conversion as the PEP map, targeting CheckOneTerrorismo; the same strict date
          // rule applies to fNoved.
          configuration.CreateMap<LDISASTER_MNT_Det, CheckOneTerrorismo>().ForMember(dto => dto.FechaNovedad, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fNoved) ? (DateTime?)null : DateTime.ParseExact(source.fNoved, "yyyy-MM-dd", null))).ForMember(dto => dto.Precision, c => c.MapFrom(source => source.precision)).ForMember(dto => dto.Url, c => c.MapFrom(source => source.url)).ForMember(dto => dto.Cargo, c => c.MapFrom(source => source.cargo)).ForMember(dto => dto.Fuente, c => c.MapFrom(source => source.fuente));
          // Same field set and date rule as the PEP map, targeting CheckOneSujetoObligado.
          configuration.CreateMap<LDISASSOB_MNT_Det, CheckOneSujetoObligado>().ForMember(dto => dto.FechaNovedad, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fNoved) ? (DateTime?)null : DateTime.ParseExact(source.fNoved, "yyyy-MM-dd", null))).ForMember(dto => dto.Precision, c => c.MapFrom(source => source.precision)).ForMember(dto => dto.Url, c => c.MapFrom(source => source.url)).ForMember(dto => dto.Cargo, c => c.MapFrom(source => source.cargo)).ForMember(dto => dto.Fuente, c => c.MapFrom(source => source.fuente));
          // Same field set and date rule as the PEP map, targeting CheckOneSancionado.
          configuration.CreateMap<LDISASSAN_MNT_Det, CheckOneSancionado>().ForMember(dto => dto.FechaNovedad, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fNoved) ? (DateTime?)null : DateTime.ParseExact(source.fNoved, "yyyy-MM-dd", null))).ForMember(dto => dto.Precision, c => c.MapFrom(source => source.precision)).ForMember(dto => dto.Url, c => c.MapFrom(source => source.url)).ForMember(dto => dto.Cargo, c => c.MapFrom(source => source.cargo)).ForMember(dto => dto.Fuente, c => c.MapFrom(source => source.fuente));
          // Like the PEP map but with no explicit Cargo mapping; any Cargo-named member is left to
          // name matching.
          configuration.CreateMap<LDISASLIC_MNT_Det, CheckOneLicitaciones>().ForMember(dto => dto.FechaNovedad, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fNoved) ? (DateTime?)null : DateTime.ParseExact(source.fNoved, "yyyy-MM-dd", null))).ForMember(dto => dto.Precision, c => c.MapFrom(source => source.precision)).ForMember(dto => dto.Url, c => c.MapFrom(source => source.url)).ForMember(dto => dto.Fuente, c => c.MapFrom(source => source.fuente));
          // Check records carry no fNoved; the date comes from fRech in "yyyy-MM-dd", with blank
          // giving null and a malformed value throwing. perAct is renamed to PeriodoActualizacion,
          // and the two law-article flags are copied as they stand.
          configuration.CreateMap<LDISASCHR_MNT_Det, CheckOneChqRechazados>().ForMember(dto => dto.PagoMulta, c => c.MapFrom(source => source.pagoMulta)).ForMember(dto => dto.Causal, c => c.MapFrom(source => source.causal)).ForMember(dto => dto.NroCheque, c => c.MapFrom(source => source.nroCheque)).ForMember(dto => dto.FechaRechazo, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fRech) ? (DateTime?)null : DateTime.ParseExact(source.fRech, "yyyy-MM-dd", null))).ForMember(dto => dto.Ley25326Art38Inc3, c => c.MapFrom(source => source.ley25326Art38Inc3)).ForMember(dto => dto.Ley25326Art16Inc6, c => c.MapFrom(source => source.ley25326Art16Inc6)).ForMember(dto => dto.Monto, c => c.MapFrom(source => source.monto)).ForMember(dto => dto.PeriodoActualizacion, c => c.MapFrom(source => source.perAct)).ForMember(dto => dto.Precision, c => c.MapFrom(source => source.precision));
          configuration.CreateMap<LDISASNDV_MNT_Det, CheckOneNoticiasAdversas>().ForMember(dto => dto.FechaNovedad, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fNoved) ? (DateTime?)null : DateTime.ParseExact(source.fNoved, "yyyy-MM-dd", null))).ForMember(dto => dto.Precision, c => c.MapFrom(source => source.precision)).ForMember(dto => dto.Url, c => c.MapFrom(source => source.url)).ForMember(dto => dto.Cargo, c => c.MapFrom(source => source.cargo)).ForMember(dto => dto.Fuente, c => c.MapFrom(source => source.fuente));
          // Periodo is a year-month string parsed with "yyyyMM": "202103" becomes 1 March 2021,
          // because the day defaults to the first of the month. Blank gives null, and a value with
          // a day or separator, such as "2021-03", throws.
          configuration.CreateMap<LDISASCEN_MNT_Det, CheckOneBancos>().ForMember(dto => dto.CodigoEntidad, c => c.MapFrom(source => source.codEnt)).ForMember(dto => dto.DiasAtraso, c => c.MapFrom(source => source.diasAtraso)).ForMember(dto => dto.Monto, c => c.MapFrom(source => source.monto)).ForMember(dto => dto.NombreEntidad, c => c.MapFrom(source => source.nomEnt)).ForMember(dto => dto.Periodo, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.periodo) ? (DateTime?)null : DateTime.ParseExact(source.periodo, "yyyyMM", null))).ForMember(dto => dto.Situacion, c => c.MapFrom(source => source.sit));
          // A second source type feeding the same CheckOneBancos entity with identical member
          // rules, so entities from either source look alike once mapped.
          configuration.CreateMap<LDISASCRP_MNT_Det, CheckOneBancos>().ForMember(dto => dto.CodigoEntidad, c => c.MapFrom(source => source.codEnt)).ForMember(dto => dto.DiasAtraso, c => c.MapFrom(source => source.diasAtraso)).ForMember(dto => dto.Monto, c => c.MapFrom(source => source.monto)).ForMember(dto => dto.NombreEntidad, c => c.MapFrom(source => source.nomEnt)).ForMember(dto => dto.Periodo, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.periodo) ? (DateTime?)null : DateTime.ParseExact(source.periodo, "yyyyMM", null))).ForMember(dto => dto.Situacion, c => c.MapFrom(source => source.sit));
          // fInicioAct uses the full "yyyy-MM-dd" date; desc becomes Descripcion and principal is
          // copied to the lowercase destination member of the same name.
          configuration.CreateMap<LDISASACT_MNT_Det, CheckOneActividades>().ForMember(dto => dto.FechaInicio, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fInicioAct) ? (DateTime?)null : DateTime.ParseExact(source.fInicioAct, "yyyy-MM-dd", null))).ForMember(dto => dto.Descripcion, c => c.MapFrom(source => source.desc)).ForMember(dto => dto.CodClae, c => c.MapFrom(source => source.codClae)).ForMember(dto => dto.principal, c => c.MapFrom(source => source.principal));
          // perInscrip is a year-month value ("yyyyMM"), so FechaInscripcion always falls on the
          // first day of that month; blank gives null.
          configuration.CreateMap<LDISASIMP_MNT_Det, CheckOneImpuestos>().ForMember(dto => dto.FechaInscripcion, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.perInscrip) ? (DateTime?)null : DateTime.ParseExact(source.perInscrip, "yyyyMM", null))).ForMember(dto => dto.NombreImpuesto, c => c.MapFrom(source => source.nombImp)).ForMember(dto => dto.CodigoImpuesto, c => c.MapFrom(source => source.codImp)).ForMember(dto => dto.Estado, c => c.MapFrom(source => source.estado));
          // Plain renames only; no conversions, so each value keeps its source type unless
          // AutoMapper has to convert between differing member types.
          configuration.CreateMap<LDISASMAR_MNT_Det, CheckOneMarcas>().ForMember(dto => dto.NumeroActa, c => c.MapFrom(source => source.numActa)).ForMember(dto => dto.Tipo, c => c.MapFrom(source => source.tipo)).ForMember(dto => dto.Marca, c => c.MapFrom(source => source.marca)).ForMember(dto => dto.Clase, c => c.MapFrom(source => source.clase));
          // Only the two name fields are renamed; other CheckOneSeguros members rely on name
          // matching.
          configuration.CreateMap<LDISASSEG_MNT_Det, CheckOneSeguros>().ForMember(dto => dto.NombreRiesgo, c => c.MapFrom(source => source.nombRie)).ForMember(dto => dto.NombreSeguro, c => c.MapFrom(source => source.nombSeg));
          // fCausa parses as "yyyy-MM-dd" with the usual blank-to-null rule; secret feeds the
          // Secreto member and exped feeds Expediente.
          configuration.CreateMap<LDISASLEG_MNT_Det, CheckOneLegales>().ForMember(dto => dto.FechaCausa, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fCausa) ? (DateTime?)null : DateTime.ParseExact(source.fCausa, "yyyy-MM-dd", null))).ForMember(dto => dto.NombreCausa, c => c.MapFrom(source => source.nombCausa)).ForMember(dto => dto.CUIT, c => c.MapFrom(source => source.cuit)).ForMember(dto => dto.Nombre, c => c.MapFrom(source => source.nombre)).ForMember(dto => dto.Expediente, c => c.MapFrom(source => source.exped)).ForMember(dto => dto.Juzgado, c => c.MapFrom(source => source.juzgado)).ForMember(dto => dto.Secreto, c => c.MapFrom(source => source.secret));
          configuration.CreateMap<LDISASTEL_MNT_Det, CheckOneTelefonos>().ForMember(dto => dto.Telefono, c => c.MapFrom(source => source.telefono)).ForMember(dto => dto.Tipo, c => c.MapFrom(source => source.tipo));
          // Address fields are renamed one for one; this and the fiscal-address map below use the
          // same source member names but different destination types.
          configuration.CreateMap<LDISASDOM_MNT_Det, CheckOneDomicilios>().ForMember(dto => dto.Domicilio, c => c.MapFrom(source => source.domic)).ForMember(dto => dto.Provincia, c => c.MapFrom(source => source.prov)).ForMember(dto => dto.Localidad, c => c.MapFrom(source => source.local)).ForMember(dto => dto.Pais, c => c.MapFrom(source => source.pais)).ForMember(dto => dto.CodigoPostal, c => c.MapFrom(source => source.cp));
          configuration.CreateMap<LDISASDOF_MNT_Det, CheckOneDomicilioFiscal>().ForMember(dto => dto.Domicilio, c => c.MapFrom(source => source.domic)).ForMember(dto => dto.Provincia, c => c.MapFrom(source => source.prov)).ForMember(dto => dto.Localidad, c => c.MapFrom(source => source.local)).ForMember(dto => dto.Pais, c => c.MapFrom(source => source.pais)).ForMember(dto => dto.CodigoPostal, c => c.MapFrom(source => source.cp));
          // The source link becomes UrlDocumento; anio is copied as is, with no date parsing.
          configuration.CreateMap<LDISASBOL_MNT_Det, CheckOneBoletines>().ForMember(dto => dto.Anio, c => c.MapFrom(source => source.anio)).ForMember(dto => dto.Pais, c => c.MapFrom(source => source.pais)).ForMember(dto => dto.Provincia, c => c.MapFrom(source => source.prov)).ForMember(dto => dto.UrlDocumento, c => c.MapFrom(source => source.link)).ForMember(dto => dto.Extracto, c => c.MapFrom(source => source.extracto));
          // Only this relation map carries a date (fecha, "yyyy-MM-dd", blank to null); the
          // society, family and acquaintance maps below map identifier, name and relation only.
          configuration.CreateMap<LDISASRPC_MNT_Det, CheckOneRelaciones>().ForMember(dto => dto.Identificador, c => c.MapFrom(source => source.ident)).ForMember(dto => dto.Nombre, c => c.MapFrom(source => source.nombre)).ForMember(dto => dto.Fecha, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fecha) ? (DateTime?)null : DateTime.ParseExact(source.fecha, "yyyy-MM-dd", null))).ForMember(dto => dto.Relacion, c => c.MapFrom(source => source.rel));
          configuration.CreateMap<LDISASRSC_MNT_Det, CheckOneRelSociedades>().ForMember(dto => dto.Identificador, c => c.MapFrom(source => source.ident)).ForMember(dto => dto.Nombre, c => c.MapFrom(source => source.nombre)).ForMember(dto => dto.Relacion, c => c.MapFrom(source => source.rel));
          configuration.CreateMap<LDISASRFA_MNT_Det, CheckOneRelFamiliares>().ForMember(dto => dto.Identificador, c => c.MapFrom(source => source.ident)).ForMember(dto => dto.Nombre, c => c.MapFrom(source => source.nombre)).ForMember(dto => dto.Relacion, c => c.MapFrom(source => source.rel));
          configuration.CreateMap<LDISASRCO_MNT_Det, CheckOneRelConocidos>().ForMember(dto => dto.Identificador, c => c.MapFrom(source => source.ident)).ForMember(dto => dto.Nombre, c => c.MapFrom(source => source.nombre)).ForMember(dto => dto.Relacion, c => c.MapFrom(source => source.rel));
          // fecha parses with the same strict "yyyy-MM-dd" rule; prov becomes Provincia.
          configuration.CreateMap<LDISASQUI_MNT_Det, CheckOneQuiebras>().ForMember(dto => dto.Fecha, c => c.MapFrom(source => string.IsNullOrWhiteSpace(source.fecha) ? (DateTime?)null : DateTime.ParseExact(source.fecha, "yyyy-MM-dd", null))).ForMember(dto => dto.Provincia, c => c.MapFrom(source => source.prov)).ForMember(dto => dto.Rol, c => c.MapFrom(source => source.rol)).ForMember(dto => dto.Texto, c => c.MapFrom(source => source.texto));

          #endregion


          #region Control Batch

          // ReverseMap also registers the DTO-to-entity direction, so a DTO can be mapped back
          // onto an entity, and every same-named member is then copied both ways.
          configuration.CreateMap<CheckOneBatchControlConfig, CheckOneBatchControlConfigDto>().ReverseMap();
          // The edit input maps in both directions as well, so the same input type can be built
          // from an entity and applied back onto one.
          configuration.CreateMap<CheckOneBatchControlConfig, CheckOneBatchControlConfigEditInput>().ReverseMap();
          configuration.CreateMap<CheckOneBatchControlRecord, CheckOneBatchControlRecordDto>().ReverseMap();
          configuration.CreateMap<CheckOneBatchControlRecord, CheckOneBatchControlRecordListDto>();
          // This registration adds ControlName, taken from the name of the related Control, for
          // the same pair as the line above. Every other list DTO member still comes from name
          // matching.
          configuration.CreateMap<CheckOneBatchControlRecord, CheckOneBatchControlRecordListDto>()
              .ForMember(dto => dto.ControlName, c => c.MapFrom(source => source.Control.Name));
          configuration.CreateMap<CheckOnePersonBatchControlRecord, CheckOnePersonBatchControlRecordDto>();
          // Adds the person's display data to the same pair registered on the line above;
          // PersonName is read through the related Person.
          configuration.CreateMap<CheckOnePersonBatchControlRecord, CheckOnePersonBatchControlRecordDto>()
              .ForMember(dto => dto.PersonName, c => c.MapFrom(source => source.Person.Name))
              .ForMember(dto => dto.PersonIdentification, c => c.MapFrom(source => string.IsNullOrEmpty(source.Person.IdTributaria) ? source.Person.Identification : source.Person.IdTributaria)); ;

          // The grid row also maps both ways through ReverseMap, with no member options, so only
          // same-named members are copied in either direction.
          configuration.CreateMap<CheckOneBatchControlConfigGrid, CheckOneBatchControlConfigGridDto>().ReverseMap();

          #endregion




  #endregion
        }
    }    
}
