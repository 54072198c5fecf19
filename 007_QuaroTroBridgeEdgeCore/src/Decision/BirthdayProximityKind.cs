namespace QuaroTro.Bridge.Edge.Core.Decision;

/// <summary>
/// None is the zero value; the others place a birthday one day around today.
/// </summary>
public enum BirthdayProximityKind
{
    None,
    Yesterday,
    Today,
    Tomorrow,
}
