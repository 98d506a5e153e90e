namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.ActiveDirectory.GraphClient;

    /// <summary>
    /// What AddOrReplaceApplicationAync made: the application, its service principal and the key made
    /// for it, which signs the application in together with its AppId.
    /// </summary>
    public class ApplicationResult
    {
        public IApplication Application { get; set; }
        public IServicePrincipal ServicePrincipal { get; set; }
        public string AppKey { get; set; }
    }
}
