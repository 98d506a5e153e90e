/*
 * Declares the job's command-line options for the Ookii.CommandLine parser: four required strings,
 * for the key vault URL, app client ID and key, and customer storage name, plus an optional secret
 * name.
 */
namespace OpportunityReTraining
{
    using Ookii.CommandLine;
    /// <summary>
    /// Arguments for the job
    /// </summary>
    class Arguments
    {
        [CommandLineArgument(IsRequired = true)]
        public string KeyVaultUrl { get; set; }

        [CommandLineArgument(IsRequired = true)]
        public string AppClientId { get; set; }

        [CommandLineArgument(IsRequired = true)]
        public string AppKey { get; set; }

        /// <summary>
        /// Optional; when omitted, the parser assigns the default secret name shown here.
        /// </summary>
        [CommandLineArgument(DefaultValue = "oppscoringsecrets")]
        public string SecretName { get; set; }

        [CommandLineArgument(IsRequired = true)]
        public string CustomerStorageName { get; set; }
    }
}
