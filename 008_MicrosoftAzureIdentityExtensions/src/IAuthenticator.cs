namespace Microsoft.Azure.IdentityExtensions
{
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using System.Threading.Tasks;

    /// <summary>
    /// Signs in for a resource; callers may set the context whose authority the sign-in uses.
    /// </summary>
    public interface IAuthenticator
    {
        string TenantId { get; }
        AuthenticationContext AuthenticationContext { get; set; }
        Task<AuthenticationResult> Authenticate(string resource);
    }
}
