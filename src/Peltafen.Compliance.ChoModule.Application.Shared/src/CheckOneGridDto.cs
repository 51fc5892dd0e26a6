/*
 * Compact row for the CheckOne grid whose short member names also appear as column keys in
 * ChoTenantPlanSettings.PreparePlan. Because of the JsonObject attribute, Newtonsoft.Json leaves
 * null members out when it serializes a row, so a row carries only the columns that hold values.
 * CheckOneGridResult wraps an array of these rows.
 */
using Abp.Application.Services.Dto;
using Newtonsoft.Json;
using System;
using System.Data.SqlTypes;

namespace Peltafen.Compliance.ChoModule
{
    /// <summary>
    /// ItemNullValueHandling.Ignore applies to every member here; a null string, int?, decimal?,
    /// bool? or DateTime? produces no key at all, not a null key.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class CheckOneGridDto : EntityDto<long>
    {
        /// <summary>
        /// No JsonProperty attributes rename members, so each name is written as its own key, and
        /// renaming a member changes that key.
        /// </summary>
        public string ic { get; set; }
        public string n { get; set; }
        public DateTime? fn { get; set; }

        public int? e { get; set; }
        /// <summary>
        /// a and a_ and ip and ip_ each pair a string with an int?, while d and d_ are both int?;
        /// each is a separate member serialized under its own key.
        /// </summary>
        public int? d_ { get; set; }
        public string dm { get; set; }
        public string p { get; set; }
        public string lo { get; set; }
        public string pi { get; set; }
        public string cp { get; set; }
        public string lu { get; set; }
        public string na { get; set; }
        public string a { get; set; }
        public int? a_ { get; set; }
        public string ip { get; set; }
        public int? ip_ { get; set; }
        public int? c { get; set; }
        public decimal? cd { get; set; }
        public int? cr { get; set; }
        public int? f { get; set; }
        public int? li { get; set; }
        public bool? cm { get; set; }
        public string ef { get; set; }
        public int? m { get; set; }
        public string g { get; set; }
        public decimal? im { get; set; }
        public decimal? ex { get; set; }
        public int? se { get; set; }
        public int? l { get; set; }
        public int? d { get; set; }
        public string pr { get; set; }
        public string ec { get; set; }
        public int? cl { get; set; }
        public int? rs { get; set; }
        public int? rf { get; set; }
        public int? r { get; set; }
        public int? q { get; set; }
        public int? b { get; set; }
        public int? pe { get; set; }
        public int? tl { get; set; }
        public int? t { get; set; }
        public int? s { get; set; }
        public int? sn { get; set; }
        public int? nd { get; set; }
        public string x { get; set; }
        public decimal? xx { get; set; }
        public decimal? xn { get; set; }
        public decimal? sm { get; set; }
        public int? cq { get; set; }
        public int? hr { get; set; }
        public int? je { get; set; }
        public int? ct { get; set; }
        public int? df { get; set; }
        public DateTime? fi { get; set; }
        public string tp { get; set; }
        public string pn { get; set; }
        public int? ps { get; set; }
        public int? sv { get; set; }
        public int? sb { get; set; }
        public decimal? mb { get; set; }
        public string ti { get; set; }
        public string ts { get; set; }
        public DateTime? fr { get; set; }
        /// <summary>
        /// Apart from Id, em is the only non-nullable member, so it is always written, as 0 when
        /// unset; with default settings an empty row serializes as {"Id":0,"em":0}.
        /// </summary>
        public int em { get; set; }
        public int? rt { get; set; }
        public string dmf { get; set; }
        public string pf { get; set; }
        public string lof { get; set; }
        public string pif { get; set; }
        public string cpf { get; set; }
        public string fj { get; set; }
    }
}
