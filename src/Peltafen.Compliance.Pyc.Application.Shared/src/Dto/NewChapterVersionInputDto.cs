using Peltafen.Compliance.Documents;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// Creates a new working version of a chapter's document.
    /// </summary>
    public class NewChapterVersionInputDto : NewDocumentVersionInputDto
    {
        public virtual long PycChapterId { get; set; }
    }
}
