namespace GARVARIA.Domain.Models;

/// <summary>
/// A broker company from the licence list; the list carries the fields of the licence reply.
/// </summary>
public record CompanyInfo : VerifyLicenseModel;
