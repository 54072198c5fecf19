namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// What an M500 scan does once it runs over its budget.
/// </summary>
public enum M500ScanBudgetAction
{
    None,
    EmitPartial,
    DropBarcodeExpectation,
    Cancel,
}
