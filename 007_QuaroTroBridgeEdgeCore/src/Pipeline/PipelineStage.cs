namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Stage a session has reached; Failed marks a session that did not finish.
/// </summary>
public enum PipelineStage
{
    Idle,
    Capturing,
    Captured,
    Oriented,
    DecodingBarcode,
    ParsingMrz,
    Decoded,
    OcrComplete,
    FaceCropped,
    ScoringFraud,
    Scored,
    EvaluatingDecision,
    Decided,
    BuildingSearchablePdf,
    Persisted,
    ResultReady,
    Uploaded,
    Failed,
}
