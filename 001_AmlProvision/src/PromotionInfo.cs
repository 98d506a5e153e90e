/*
 * Bundles an output port name, node comment, asset type and asset name, with no behavior.
 */
using Microsoft.Azure.ML.Sdk;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;


namespace Aml.Provision
{
    /// <summary>
    /// As a struct it is copied on assignment; unset strings stay null.
    /// </summary>
    public struct PromotionInfo
    {
        public string outputPortName;
        public string nodeComment;
        public UserAssetType assetType;
        public string assetName;
    }

}
