namespace Peltafen.Compliance.LdiModule
{
    // Why use a system repo name?
    // 1. Be able to access entities in multitenant host and multientity context headless tenants
    // 2. Be able to access multi tenant entities from another tenant. E.g. Check/Search functionality is shared for headless and online tenants

    // Team convention is to append "Dto" for using repository with dtos 
    public static class LdiSystemRepositoryNames
    {
        /// <summary>
        /// Names must match the registered repositories exactly; they are looked up by string.
        /// </summary>
        public const string HostSourceKind = "Ldi.HostSourceKind";

        public const string HostSource = "Ldi.HostSource";

        public const string Evaluation = "Ldi.Evaluation";

        public const string EvaluationMatch = "Ldi.Evaluation.Match";

        public const string PersonControlRecord = "Ldi.PersonControlRecord";
    }
}
