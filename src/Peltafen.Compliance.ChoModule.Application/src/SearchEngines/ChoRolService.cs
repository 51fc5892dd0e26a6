/*
 * Defines internal data-only types with no behaviour: every member is an auto-property.
 * APIMainResponse holds an APIResponse in res, which carries four strings and an APIBlock in
 * bloques. Each LDISAS*_MNT type derives from ResponseApiField, which adds valorD and valorS to
 * the res, cantRes and cantMos counters of ResponseApiFieldBase. Many of these types also add an
 * info list of a matching _Det type. Some _Det types inherit ResponseSourceAPIBase and so carry
 * the same counters on each item, while others declare only their own fields.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.ChoModule.SearchEngines;
/// <summary>
/// The three numeric values are nullable ints, so an absent value stays null instead of becoming 0.
/// </summary>
internal class PredictorReponse
{
    public string predictor { get; set; }
    public int? minimo { get; set; }
    public int? maximo { get; set; }
    public int? seleccionado { get; set; }
}
/// <summary>
/// Has the same three nullable ints as PredictorReponse (minimo, maximo and seleccionado), plus the
/// strings cmi and categoria.
/// </summary>
internal class CMIReponse
{
    public string cmi { get; set; }
    public string categoria { get; set; }
    public int? minimo { get; set; }
    public int? maximo { get; set; }
    public int? seleccionado { get; set; }
}

/// <summary>
/// Only seleccionado is numeric, and it is nullable; this type has no minimo or maximo pair.
/// </summary>
internal class SituacionBCRAReponse
{
    public string situacion { get; set; }
    public string descripcion { get; set; }
    public int? seleccionado { get; set; }
}

internal class APIResponse
{
    public string idtributaria { get; set; }
    public string documento { get; set; }
    public string nombre { get; set; }
    public string plan { get; set; }
    public APIBlock bloques { get; set; }
}
internal class APIMainResponse
{
    public APIResponse res { get; set; }
}
internal class ResponseApiFieldBase
{
    /// <summary>
    /// res is a non-nullable int, so it reads as 0 when it is not set. cantRes and cantMos are
    /// nullable and stay null instead.
    /// </summary>
    public int res { get; set; }
    public int? cantRes { get; set; }
    public int? cantMos { get; set; }

}
/// <summary>
/// This is the base of every LDISAS*_MNT type. Both value slots are nullable, so a type without an
/// info list can still hold a decimal or a string result.
/// </summary>
internal class ResponseApiField : ResponseApiFieldBase
{
    public decimal? valorD { get; set; }
    public string valorS { get; set; }
}
/// <summary>
/// Derives from ResponseApiFieldBase rather than ResponseApiField, so detail items built on it get
/// the counters but no valorD or valorS. Here precision is a string.
/// </summary>
internal class ResponseSourceAPIBase : ResponseApiFieldBase
{
    public string fuente { get; set; }
    public string url { get; set; }
    public string fNoved { get; set; }
    public string precision { get; set; }
    public string descrip { get; set; }
    public string cargo { get; set; }

}





/// <summary>
/// Like the TER, SOB, SAN, NDV and LIC detail types below, this type adds no members. All six share
/// the shape of ResponseSourceAPIBase and differ only in the list type that holds them.
/// </summary>
internal class LDISASPEP_MNT_Det : ResponseSourceAPIBase
{

}

internal class LDISASPEP_MNT : ResponseApiField
{

    public List<LDISASPEP_MNT_Det> info { get; set; }
}

internal class LDISASTER_MNT_Det : ResponseSourceAPIBase
{
}

internal class LDISASTER_MNT : ResponseApiField
{

    public List<LDISASTER_MNT_Det> info { get; set; }
}
internal class LDISASSOB_MNT_Det : ResponseSourceAPIBase
{
}
internal class LDISASSOB_MNT : ResponseApiField
{

    public List<LDISASSOB_MNT_Det> info { get; set; }
}

internal class LDISASSAN_MNT_Det : ResponseSourceAPIBase
{

}
internal class LDISASSAN_MNT : ResponseApiField
{

    public List<LDISASSAN_MNT_Det> info { get; set; }
}

/// <summary>
/// This detail type stands alone rather than deriving from ResponseSourceAPIBase, so it has no res
/// counters. Here precision is a nullable decimal instead of a string.
/// </summary>
internal class LDISASCHR_MNT_Det
{
    public string ley25326Art38Inc3 { get; set; }
    public string ley25326Art16Inc6 { get; set; }
    public string pagoMulta { get; set; }
    public decimal? monto { get; set; }
    public string causal { get; set; }
    public string fRech { get; set; }
    public string nroCheque { get; set; }
    public string perAct { get; set; }
    public decimal? precision { get; set; }
}

internal class LDISASCHR_MNT : ResponseApiField
{

    public List<LDISASCHR_MNT_Det> info { get; set; }
}
/// <summary>
/// Has no members, so the items in this list carry no properties; LDISASCOM_MNT_Det below is the
/// same.
/// </summary>
internal class LDISASFAP_MNT_Det
{

}

internal class LDISASFAP_MNT : ResponseApiField
{

    public List<LDISASFAP_MNT_Det> info { get; set; }
}

internal class LDISASNDV_MNT_Det : ResponseSourceAPIBase
{

}

internal class LDISASNDV_MNT : ResponseApiField
{

    public List<LDISASNDV_MNT_Det> info { get; set; }
}


internal class LDISASLIC_MNT_Det : ResponseSourceAPIBase
{

}

internal class LDISASLIC_MNT : ResponseApiField
{

    public List<LDISASLIC_MNT_Det> info { get; set; }
}
internal class LDISASCOM_MNT_Det
{

}

internal class LDISASCOM_MNT : ResponseApiField
{

    public List<LDISASCOM_MNT_Det> info { get; set; }
}

/// <summary>
/// monto is a non-nullable decimal, so a missing amount reads as 0. LDISASCRP_MNT_Det repeats this
/// exact shape but is a separate type.
/// </summary>
internal class LDISASCEN_MNT_Det
{
    public string codEnt { get; set; }
    public string nomEnt { get; set; }
    public string periodo { get; set; }
    public string sit { get; set; }
    public decimal monto { get; set; }
    public string diasAtraso { get; set; }
}

internal class LDISASCEN_MNT : ResponseApiField
{

    public List<LDISASCEN_MNT_Det> info { get; set; }
}
internal class LDISASCRP_MNT_Det
{
    public string codEnt { get; set; }
    public string nomEnt { get; set; }
    public string periodo { get; set; }
    public string sit { get; set; }
    public decimal monto { get; set; }
    public string diasAtraso { get; set; }
}

internal class LDISASCRP_MNT : ResponseApiField
{

    public List<LDISASCRP_MNT_Det> info { get; set; }
}


/// <summary>
/// Types like this one, which have no info list, expose only the inherited value slots and
/// counters. LDISASFNA, EDA, TIP, GEN, IMC, EXP, DEF, PRO, CIV, LNA, NAC and CLA follow the same
/// pattern.
/// </summary>
internal class LDISASEFI_MNT : ResponseApiField
{

}
internal class LDISASACT_MNT_Det
{
    public string codClae { get; set; }
    public string desc { get; set; }
    public string fInicioAct { get; set; }
    public string principal { get; set; }
}

internal class LDISASACT_MNT : ResponseApiField
{

    public List<LDISASACT_MNT_Det> info { get; set; }
}
internal class LDISASIMP_MNT_Det
{
    public string codImp { get; set; }
    public string nombImp { get; set; }
    public string perInscrip { get; set; }
    public string estado { get; set; }
}

internal class LDISASIMP_MNT : ResponseApiField
{

    public List<LDISASIMP_MNT_Det> info { get; set; }
}
internal class LDISASMAR_MNT_Det
{
    public string numActa { get; set; }
    public string tipo { get; set; }
    public string marca { get; set; }
    public string clase { get; set; }
}

internal class LDISASMAR_MNT : ResponseApiField
{

    public List<LDISASMAR_MNT_Det> info { get; set; }
}
internal  class LDISASFNA_MNT : ResponseApiField
{

}
internal class LDISASEDA_MNT : ResponseApiField
{

}
internal class LDISASTIP_MNT : ResponseApiField
{

}
internal class LDISASGEN_MNT : ResponseApiField
{

}

internal class LDISASIMC_MNT : ResponseApiField
{

}

internal class LDISASEXP_MNT : ResponseApiField
{

}

internal class LDISASSEG_MNT_Det
{
    public string nombSeg { get; set; }
    public string nombRie { get; set; }
}

internal class LDISASSEG_MNT : ResponseApiField
{

    public List<LDISASSEG_MNT_Det> info { get; set; }
}

/// <summary>
/// All seven fields are plain strings, so any parsing or formatting is left to whoever reads them.
/// </summary>
internal class LDISASLEG_MNT_Det
{
    public string fCausa { get; set; }
    public string nombCausa { get; set; }
    public string cuit { get; set; }
    public string nombre { get; set; }

    public string exped { get; set; }
    public string juzgado { get; set; }
    public string secret { get; set; }

}

internal class LDISASLEG_MNT : ResponseApiField
{

    public List<LDISASLEG_MNT_Det> info { get; set; }
}

internal class LDISASDEF_MNT : ResponseApiField
{

}
internal class LDISASTEL_MNT_Det
{
    public string telefono { get; set; }
    public string tipo { get; set; }
}

internal class LDISASTEL_MNT : ResponseApiField
{

    public List<LDISASTEL_MNT_Det> info { get; set; }
}
internal class LDISASPRO_MNT : ResponseApiField
{

}
internal class LDISASCIV_MNT : ResponseApiField
{

}
internal class LDISASDOM_MNT_Det
{
    public string domic { get; set; }
    public string prov { get; set; }
    public string local { get; set; }
    public string pais { get; set; }
    public string cp { get; set; }
}

internal class LDISASDOM_MNT : ResponseApiField
{

    public List<LDISASDOM_MNT_Det> info { get; set; }
}
internal class LDISASLNA_MNT : ResponseApiField
{

}
internal class LDISASNAC_MNT : ResponseApiField
{

}
internal class LDISASCLA_MNT : ResponseApiField
{

}
internal class LDISASBOL_MNT_Det
{
    public string anio { get; set; }
    public string pais { get; set; }
    public string prov { get; set; }
    public string link { get; set; }
    public string extracto { get; set; }
}

internal class LDISASBOL_MNT : ResponseApiField
{

    public List<LDISASBOL_MNT_Det> info { get; set; }
}
internal class LDISASRSC_MNT_Det
{
    public string ident { get; set; }
    public string nombre { get; set; }
    public string rel { get; set; }
}

internal class LDISASRSC_MNT : ResponseApiField
{

    public List<LDISASRSC_MNT_Det> info { get; set; }
}
/// <summary>
/// Has the same three strings as LDISASRSC_MNT_Det but is a distinct type, so one list cannot be
/// assigned to the other.
/// </summary>
internal class LDISASRFA_MNT_Det
{
    public string ident { get; set; }
    public string nombre { get; set; }
    public string rel { get; set; }
}

internal class LDISASRFA_MNT : ResponseApiField
{

    public List<LDISASRFA_MNT_Det> info { get; set; }
}
