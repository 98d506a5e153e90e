namespace Microsoft.Azure.ManagementExtensions
{
    /// <summary>
    /// One output of a template deployment: the { type, value } pair the service returns for it.
    /// </summary>
    public class TypeValue
    {
        public string Type { get; set; }
        public object Value { get; set; }
    }
}
