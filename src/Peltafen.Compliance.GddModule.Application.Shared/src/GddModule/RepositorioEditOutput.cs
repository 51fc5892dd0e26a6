using System.Collections.Generic;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A repository with its columns, for its edit screen.
    /// </summary>
    public class RepositorioEditOutput
    {
        public RepositorioEditInput Repositorio { get; set; }

        public List<RepositorioColumnaDto> Columnas { get; set; }
    }
}
