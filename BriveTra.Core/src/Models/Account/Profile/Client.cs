using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Models.Account.Profile;

/// <summary>
/// A client (the signed-in user) and the contact details the server holds for them.
/// </summary>
public class Client
{
    public ClientId Id { get; set; }
    public ClientId ParentId { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? FirstName { get; set; }
    public string? SecondName { get; set; }
    public string? ThirdName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Fax { get; set; }
    public string? Pob { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    public bool ReadOnly { get; set; }
    public bool ForceChangePassword { get; set; }
}

/// <summary>
/// The v2 wire form of a client (GET /api/v2/client/...); the same fields as Client.
/// </summary>
public class ClientDTO : Client
{
}
