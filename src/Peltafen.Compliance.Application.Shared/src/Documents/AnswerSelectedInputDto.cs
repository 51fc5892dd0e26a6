/*
 * Input pairing a UserTestId with an AnswerSelectedId, both plain long values.
 */
namespace Peltafen.Compliance.Documents
{
    public class AnswerSelectedInputDto
    {

        public virtual long UserTestId { get; set; }
        public virtual long AnswerSelectedId { get; set; }

    }
}
