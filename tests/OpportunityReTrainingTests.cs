namespace Tests
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Xunit;

    /// <summary>The retraining job through its entry point, on the README's sample root copied into the served root.</summary>
    public class OpportunityReTrainingTests
    {
        /// <summary>
        /// Address, below the root, of the endpoint resource file that the job's patch is read back
        /// from.
        /// </summary>
        const string Scoring = "ussouthcentral.services.azureml.net/workspaces/oppscoringws/services/scoring/endpoints/retrained/resources.json";

        static int Run(out string printed, params string[] args)
        {
            int exit = 0;
            // The arguments array is wrapped in an object array so Invoke passes it as Main's
            // single string[] parameter. Exit is set inside the lambda, which is why it is
            // declared first.
            printed = MLScene.Printed(() => exit = (int)Assembly.Load("OpportunityReTraining").EntryPoint.Invoke(null, new object[] { args }));
            return exit;
        }

        /// <summary>
        /// The four required options always come first and any extra ones follow, so
        /// Arguments("-SecretName", "broken") yields ten strings.
        /// </summary>
        static string[] Arguments(params string[] more) => new[] { "-KeyVaultUrl", "https://oppscoringvault.vault.azure.net",
            "-AppClientId", "1dc4d267-841e-49b7-9219-84bc0c52cf6b", "-AppKey", "sample-app-key", "-CustomerStorageName", "contosocrmdata" }.Concat(more).ToArray();

        static StandInRoot Sample()
        {
            var root = new StandInRoot(served: true);
            var sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sample-root"));
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Cutting off the sample path and its separator leaves the relative "host/path"
                // address, so /x/sample-root/a/b.json is seeded as a/b.json.
                root.Seed(file.Substring(sample.Length + 1), File.ReadAllText(file));
            }
            return root;
        }

        [Fact]
        public void TheJobRetrainsAndPatchesTheModelWhenTheNewAucIsHigher()
        {
            using (var root = Sample())
            {
                Assert.Equal(0, Run(out var printed, Arguments()));

                Assert.Contains("The model was retrained and patched.", printed);
                var location = JObject.Parse(root.Text(Scoring))["Resources"][0]["Location"];
                Assert.Equal("https://contosocrmdata.blob.core.windows.net/", (string)location["BaseLocation"]);
                Assert.Equal("retraining/model.ilearner", (string)location["RelativeLocation"]);
                Assert.Contains("sig=", (string)location["SasBlobToken"]);
                // The assertion requires that, after retraining, the reference metric file holds
                // the same text as the input CSV.
                Assert.Equal(root.Text("contosocrmdata.blob.core.windows.net/retraining/opportunities.csv"),
                    root.Text("contosocrmdata.blob.core.windows.net/retraining/reference-metric.csv"));
            }
        }

        [Fact]
        public void AFailedTrainingJobOrAMissingSecretExitsWithOne()
        {
            using (var root = Sample())
            {
                // The sample secret is left as it is and copied under the new name "broken",
                // because the served root persists across tests. Its value is a JSON string, so it
                // is parsed, edited and serialized back.
                var secret = JObject.Parse(root.Text("oppscoringvault.vault.azure.net/secrets/oppscoringsecrets.json"));
                var settings = JObject.Parse((string)secret["value"]);
                settings["InputFile"] = "missing.csv";
                secret["value"] = settings.ToString();
                root.Seed("oppscoringvault.vault.azure.net/secrets/broken.json", secret.ToString());

                Assert.Equal(1, Run(out var printed, Arguments("-SecretName", "broken")));
                Assert.Contains("The training job failed.", printed);
                // No secret file named none is seeded, so this run reaches the not-found path.
                Assert.Equal(1, Run(out printed, Arguments("-SecretName", "none")));
                Assert.Contains("Secret not found: none", printed);
            }
        }

        [Fact]
        public void AMissingOrUnknownArgumentPrintsTheUsageAndExitsWithOne()
        {
            // Only KeyVaultUrl is given, so the usage names the missing AppClientId.
            Assert.Equal(1, Run(out var printed, "-KeyVaultUrl", "https://oppscoringvault.vault.azure.net"));
            Assert.Contains("AppClientId", printed);
            Assert.Contains("Usage:", printed);
            Assert.Equal(1, Run(out printed, Arguments("-Tenant", "t")));
            Assert.Contains("Unknown argument: -Tenant", printed);
            Assert.Contains("Usage:", printed);
        }
    }
}
