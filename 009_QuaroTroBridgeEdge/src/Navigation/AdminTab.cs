namespace QuaroTro.Bridge.Edge.Views;

/// <summary>Admin view tab pages; the value is the tab page index.</summary>
public enum AdminTab
{
    Chargeback = 0,
}
