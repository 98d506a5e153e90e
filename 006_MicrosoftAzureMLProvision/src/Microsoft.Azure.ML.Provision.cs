/*
 * Bundles three strings and a UserAssetType into a mutable struct with no behavior; assignment
 * copies all four values.
 */
using Microsoft.Azure.ML.Sdk;

namespace Microsoft.Azure.ML.Provision
{
    public struct PromotionInfo
    {
        public string outputPortName;
        public string nodeComment;
        public UserAssetType assetType;
        public string assetName;
    }
}
