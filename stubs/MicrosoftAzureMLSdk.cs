// Stand-in for the Machine Learning studio SDK (Microsoft.Azure.ML.Sdk): only the type the PromotionInfo parts use.
namespace Microsoft.Azure.ML.Sdk
{
    public enum UserAssetType
    {
    }
}
