/*
 * Extension checks on Evaluation entities.
 */
using System;

namespace Peltafen.Compliance.LdiModule;

public static partial class BusinessExtensions
{
    public static bool IsSearchByDocument(this Evaluation evaluation)
    {
        if (evaluation == null)
        {
            throw new ArgumentNullException(nameof(evaluation));
        }

        // Returns true when either SearchedDocument or SearchedIdTributaria holds non-blank text,
        // so a name-only search returns false.
        return !String.IsNullOrWhiteSpace(evaluation.SearchedDocument) || !String.IsNullOrWhiteSpace(evaluation.SearchedIdTributaria);
    }
}
