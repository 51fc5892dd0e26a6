using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// A bulletin registered with an evaluation.
    /// </summary>
    public class EvaluationBulletinDto : EntityDto<long>
    {
        public string[] Labels { get; set; }
    }
}
