namespace QuaroTro.Bridge.Edge.Core.Scoring.Tamper
{
    /// <summary>
    /// Aggregate verdict of <see cref="ITamperAnalyzer"/> across an ID card scan.
    /// </summary>
    public sealed record TamperAnalysisResult
    {
        /// <summary>Overall judgement.</summary>
        public required TamperVerdict Verdict { get; init; }

        /// <summary>Composite tamper score.</summary>
        public required double TamperScore { get; init; }

        /// <summary>Face-vs-document focus inconsistency.</summary>
        public required double SharpnessAnomalyScore { get; init; }

        /// <summary>Evidence at the boundary of the photograph.</summary>
        public required double PhotoBoundaryScore { get; init; }

        /// <summary>Resampling / recompression evidence in the composite.</summary>
        public required double CompressionArtifactScore { get; init; }

        /// <summary>Text consistency evidence.</summary>
        public required double TextConsistencyScore { get; init; }

        /// <summary>
        /// Result used when no analysis could be made; every score is zero.
        /// </summary>
        public static TamperAnalysisResult Unavailable() => new()
        {
            Verdict = TamperVerdict.Unavailable,
            TamperScore = 0d,
            SharpnessAnomalyScore = 0d,
            PhotoBoundaryScore = 0d,
            CompressionArtifactScore = 0d,
            TextConsistencyScore = 0d,
        };
    }
}
