namespace GARVARIA.Domain.Models;

/// <summary>
/// A broker company from the licence list; the list carries the fields of the licence reply and
/// the company's copyright line (used in the footer of the history report).
/// </summary>
public record CompanyInfo : VerifyLicenseModel
{
    public string? Copyrights { get; set; }
}
