namespace QuaroTro.Bridge.Edge.Core.Scoring.Templates;

/// <summary>
/// Template source in which every jurisdiction shares <see cref="GenuineLayoutTemplate.Generic"/>.
/// </summary>
public sealed class DefaultGenuineLayoutTemplateSource : IGenuineLayoutTemplateSource
{
    // Every jurisdiction and orientation resolves to the Generic fallback (<see cref="GenuineLayoutTemplate.Generic"/>).
    public GenuineLayoutTemplate Resolve(string jurisdiction, string orientation) => GenuineLayoutTemplate.Generic;
}
