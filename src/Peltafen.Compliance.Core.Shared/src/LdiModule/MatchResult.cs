/*
 * Flag values for a search outcome, where combined results carry the SearchCompleted bit (2)
 * beside their own bit.
 */
using System;

namespace Peltafen.Compliance.LdiModule
{
    [Flags]
    public enum MatchResult
    {
        Pending = 1,

        SearchCompleted = 2,

        NoMatch = 4,
        /// <summary>
        /// NoMatch plus 2 sets both bits: 4 | 2 = 6. Likewise Posible is 8 | 2 = 10 and Positive is
        /// 16 | 2 = 18.
        /// </summary>
        Negative = NoMatch + 2,

        Found = 8,
        FoundByDocument = 16,

        Posible = Found + 2,
        Positive = FoundByDocument + 2,

        // Other names the Ldi application uses for the same results.
        Unknown = 0,
        Error = Pending,
        FoundName = Found,
        NameResults = Found,
        FoundDocument = FoundByDocument,
        DocumentResults = FoundByDocument,
        NoMatchesAfterFiltering = Negative,
        ManualNegative = Negative,
        MarkedNegative = Negative,
        ProfilesOnly = Posible,
        PotentialMatch = Posible,
        SystemPositive = Positive
    }
}
