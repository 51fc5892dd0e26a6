/*
 * Holds string constants under Descriptives, each valued People.<Name>, where the constant name is
 * that value with its dot turned into an underscore.
 */
namespace Peltafen.Compliance.Commons
{
    public static class CommonsConsts
    {
        /// <summary>
        /// Because these are const, their values are copied into compiled callers, so a changed
        /// value only reaches assemblies rebuilt against it; keep name and value in step when
        /// adding one, as the existing entries do.
        /// </summary>
        public static class Descriptives
        {
            public const string People_Actividad = "People.Actividad";
            public const string People_CanalOperacion = "People.CanalOperacion";
            public const string People_CondicionFiscal = "People.CondicionFiscal";
            public const string People_CondicionLaboral = "People.CondicionLaboral";
            public const string People_DocumentType = "People.DocumentType";
            public const string People_EstadoCivil = "People.EstadoCivil";
            public const string People_FormaJuridica = "People.FormaJuridica";
            public const string People_Ocupacion = "People.Ocupacion";
            public const string People_PerfilInversor = "People.PerfilInversor";
            public const string People_Sexo = "People.Sexo";
            public const string People_TipoNomina = "People.TipoNomina";
            public const string People_TipoPersonaControlante = "People.TipoPersonaControlante";
            public const string People_TipoRelacion = "People.TipoRelacion";
            public const string People_TipoSociedad = "People.TipoSociedad";
            public const string People_TipoSocio = "People.TipoSocio";
            public const string People_TipoSujetoObligado = "People.TipoSujetoObligado";
        }
    }
}
