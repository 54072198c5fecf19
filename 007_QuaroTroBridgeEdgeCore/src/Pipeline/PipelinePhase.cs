namespace QuaroTro.Bridge.Edge.Core.Pipeline;

/// <summary>
/// Named sub-steps: MRZ recovery and waiting on the operator.
/// </summary>
public enum PipelinePhase
{
    MrzRecovery,
    OperatorWait,
}
