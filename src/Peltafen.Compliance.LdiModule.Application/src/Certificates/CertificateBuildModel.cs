/*
 * Holds the inputs for building one certificate: the logo path, the input, the evaluation with its
 * clob data, and the match and source lists. The constructor checks them once.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using Peltafen.Compliance.LdiModule.Search;

namespace Peltafen.Compliance.LdiModule.Certificates
{
    public class CertificateBuildModel
    {
        /// <summary>
        /// Rejects a null or empty logoPath, and a null input, evaluation, matches or sources. Only
        /// evaluationClobData may be null, and its setter lets it be replaced later. The lists are
        /// kept by reference, so later changes by the caller show here.
        /// </summary>
        public CertificateBuildModel(string logoPath, CertificateInput input, Evaluation evaluation, EvaluationClobData evaluationClobData, List<EvaluationMatch> matches, List<HostSourceDto> sources)
        {
            if (string.IsNullOrEmpty(logoPath))
            {
                throw new ArgumentException("logoPath is null or empty!");
            }

            LogoPath = logoPath;
            Input = input ?? throw new ArgumentNullException(nameof(input));
            Evaluation = evaluation ?? throw new ArgumentNullException(nameof(evaluation));
            EvaluationClobData = evaluationClobData;
            Matches = matches ?? throw new ArgumentNullException(nameof(matches));
            Sources = sources ?? throw new ArgumentNullException(nameof(sources));
        }

        public string LogoPath { get; }
        public CertificateInput Input { get; }
        public Evaluation Evaluation { get; }
        public EvaluationClobData EvaluationClobData { get; set; }
        public List<EvaluationMatch> Matches { get; }
        public List<HostSourceDto> Sources { get; }

    }
}
