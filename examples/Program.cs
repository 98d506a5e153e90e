namespace Examples
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.ManagementExtensions;
    using Microsoft.Azure.UtilityExtensions;
    using Microsoft.CortanaAnalyticsUtilities;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Auth;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One short use of each library on the sample stand-in root, printing what each call returns.
    /// </summary>
    class Program
    {
        static void Main()
        {
            // 008 and 002: the sample application signs in and makes a resource group with a storage account and a key vault.
            var auth = new ApplicationAuthenticator("1dc4d267-841e-49b7-9219-84bc0c52cf6b", "sample-app-key", "1646e520-430a-48c1-8278-8d513062b8c6");
            var management = new ManagementClient(auth) { SubscriptionId = "7fea12fc-6ab1-4e56-9280-37c9326523d8", ResourceGroupName = "example" };
            Console.WriteLine("Resource group: " + management.ResourceGroupOps.NewResourceGroupAync("example", "South Central US", null, true).Result.Id);
            var account = management.StorageOps.NewStorageAccountAsync("exampledata", "South Central US", null).Result;
            var key = management.StorageOps.GetStorageAccountKeysAsync(account.Name).Result.First().Value;
            Console.WriteLine("Storage account: " + account.Id);
            Console.WriteLine("Key vault: " + management.KeyVaultOps.NewKeyVaultAsync("examplevault", "South Central US").Result.Id);

            // 005: a secret kept in the new vault and read back.
            Console.WriteLine("Secret set: " + KeyVaultUtils.SetSecret(auth, "https://examplevault.vault.azure.net", "greeting", "hello").Result.Id);
            Console.WriteLine("Secret read: " + KeyVaultUtils.GetSecret(auth, "https://examplevault.vault.azure.net", "greeting").Result.Value);

            // 004: an evaluation batch job on the scoring web service, through temporary blobs in the new account.
            var container = new CloudStorageAccount(new StorageCredentials(account.Name, key), true).CreateCloudBlobClient().GetContainerReference("evaluation");
            var blobs = AzureMLBatchClient.GetTemporaryBlobsForBatchJob(container);
            blobs.InputBlockBlob.UploadText("OpportunityId,Amount\n1,1200\n2,80\n");
            var client = new AzureMLBatchClient("oppscoringws", "scoring", "scoring-api-key");
            Console.WriteLine("Batch job succeeded: " + client.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, blobs.OutputBlobLocationPairWithSasToken));
            Console.Write("Output " + blobs.OutputBlockBlob.Uri + ":\n" + blobs.OutputBlockBlob.DownloadText());

            // 004: a dictionary as a one-row table.
            var table = Utils.DictToDataTable(new Dictionary<string, string> { { "ModelName", "Opportunity Scoring Model" }, { "AUC", "0.81" } });
            Console.WriteLine("Table: " + string.Join(", ", table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName + "=" + table.Rows[0][c])));

            // 001 and 006: a PromotionInfo of each part.
            var aml = new Aml.Provision.PromotionInfo { outputPortName = "Trained model", nodeComment = "retrained", assetName = "Opportunity Scoring Model" };
            Console.WriteLine("Aml.Provision.PromotionInfo: " + aml.outputPortName + ", " + aml.nodeComment + ", " + aml.assetType + ", " + aml.assetName);
            var ml = new Microsoft.Azure.ML.Provision.PromotionInfo { outputPortName = "Trained model", nodeComment = "scoring", assetName = "Opportunity Scoring Model" };
            Console.WriteLine("Microsoft.Azure.ML.Provision.PromotionInfo: " + ml.outputPortName + ", " + ml.nodeComment + ", " + ml.assetType + ", " + ml.assetName);
        }
    }
}
