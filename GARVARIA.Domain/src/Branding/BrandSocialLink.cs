namespace GARVARIA.Domain.Branding;

/// <summary>
/// Lightweight descriptor for an outbound social / contact link surfaced by the
/// brand layer.
/// </summary>
public sealed record BrandSocialLink(string Label, string Url);
