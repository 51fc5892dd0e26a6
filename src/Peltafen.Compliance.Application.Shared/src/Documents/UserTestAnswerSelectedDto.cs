/*
 * Links one user test to the selected answer definition, both as nested objects.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Documents
{
    public class UserTestAnswerSelectedDto : EntityDto<long>
    {
        public virtual UserTestDto UserTest { get; set; }



        public virtual DocumentTestAnswerDefinitionDto AnswerSelected { get; set; }

    }
}
