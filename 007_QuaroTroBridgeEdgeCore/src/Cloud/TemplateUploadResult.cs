namespace QuaroTro.Bridge.Edge.Core.Cloud;

/// <summary>Outcome of uploading a fraud template to the cloud.</summary>
public sealed record TemplateUploadResult(bool Success, string? ErrorMessage);
