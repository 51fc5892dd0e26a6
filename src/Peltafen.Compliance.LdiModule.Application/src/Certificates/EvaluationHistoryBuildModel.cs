/*
 * Holds the logo path, input and evaluations used to build an evaluation history, checking each
 * when constructed and recording the build time.
 */
using System;
using System.Collections.Generic;
using Peltafen.Compliance.LdiModule.Evaluations;

namespace Peltafen.Compliance.LdiModule.Certificates
{
    public class EvaluationHistoryBuildModel
    {
        public EvaluationHistoryBuildModel(string logoPath, EvaluationHistoryInput input, List<Evaluation> evaluations)
        {
            if (string.IsNullOrEmpty(logoPath))

            {
                throw new ArgumentException("logoPath is null or empty!");
            }

            LogoPath = logoPath;
            // The time is taken when the model is built, not from the input or evaluations.
            CreatedOnUtc = DateTime.UtcNow;
            Input = input ?? throw new ArgumentNullException(nameof(input));
            Evaluations = evaluations ?? throw new ArgumentNullException(nameof(evaluations));
        }

        public string LogoPath { get; }

        public DateTime CreatedOnUtc { get; }

        public EvaluationHistoryInput Input { get; }

        public List<Evaluation> Evaluations { get; }
    }
}
