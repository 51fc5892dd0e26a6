/*
 * Holds one match of a sources search as a plain set of properties with no logic of its own. The
 * evaluation service copies the score, the document flag, the source's id and kind, and the name,
 * document and tax id into a stored match row. It then serializes the whole hit beside that row,
 * so every public property here ends up in the stored JSON.
 */
using System;

namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// One match returned by the sources search engine, with the source it came from.
    /// </summary>
    public class Hit
    {
        /// <summary>
        /// The evaluation service reads Fuente.Id and Fuente.KindId without a null check, so every
        /// hit that reaches it must carry its source.
        /// </summary>
        public HostSourceDto Fuente { get; set; }

        public string Id { get; set; }

        public string Nombre { get; set; }

        public string Documento { get; set; }

        public string IdTributaria { get; set; }

        /// <summary>
        /// Copied unchanged into the stored match row's IsDocumentMatch.
        /// </summary>
        public bool IsDocumentMatch { get; set; }

        /// <summary>
        /// Copied into the stored match row, and read as a percentage by
        /// ApiEntityMatch.CalculateMatchScore.
        /// </summary>
        public int Score { get; set; }

        public DateTime? FechaNovedad { get; set; }

        public string SdnId { get; set; }

        public string Cargo { get; set; }

        public string Domicilio { get; set; }

        public string Institucion { get; set; }

        public string Pais { get; set; }

        public string Relacion { get; set; }

        public string Residencia { get; set; }

        public string Url { get; set; }

        public string UrlOrigen { get; set; }

        public string Observaciones { get; set; }

        public string IdGrupo { get; set; }

        // Descriptive fields of some sources' documents (bulletins, notices, images, snippets).
        public string Recordatorio { get; set; }

        public string Cedula { get; set; }

        public string Recurso { get; set; }

        public string Image { get; set; }

        public string Image1 { get; set; }

        public string Image2 { get; set; }

        public string Image3 { get; set; }

        public string Boletin { get; set; }

        public string Boletin2 { get; set; }

        public string Titulo { get; set; }

        public string Notificacion { get; set; }

        public string Firmantes { get; set; }

        public string Acto { get; set; }

        public string TituloSeccion { get; set; }

        public string ExternalSource { get; set; }

        public string SnippetFull { get; set; }

        public string SnippetPartial { get; set; }
    }
}
