namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// An authority of a company, as held in the corporate registry index.
    /// </summary>
    public class IgjAutoridad
    {
        public string NumeroCorrelativo { get; set; }

        public string TipoDocumento { get; set; }

        public string DescripcionTipoDocumento { get; set; }

        public string NumeroDocumento { get; set; }

        public string ApellidoNombre { get; set; }

        public string TipoAdministrador { get; set; }

        public string DescripcionTipoAdministrador { get; set; }
    }
}
