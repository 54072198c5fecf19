namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

public interface IGenuineLayoutTemplateSource
{
    /// <summary>
    /// The return type is not nullable, so every jurisdiction and orientation yields a template.
    /// </summary>
    GenuineLayoutTemplate Resolve(string jurisdiction, string orientation);
}
