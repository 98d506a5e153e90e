namespace Microsoft.CortanaAnalyticsUtilities {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class OutputStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal OutputStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Microsoft.CortanaAnalyticsUtilities.OutputStrings", typeof(OutputStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AppendBlobFailure {
            get {
                return ResourceManager.GetString("AppendBlobFailure", resourceCulture);
            }
        }
        
        public static string ArugmentInvalid {
            get {
                return ResourceManager.GetString("ArugmentInvalid", resourceCulture);
            }
        }
        
        public static string AzureMLJobDone {
            get {
                return ResourceManager.GetString("AzureMLJobDone", resourceCulture);
            }
        }
        
        public static string AzureMLJobStarted {
            get {
                return ResourceManager.GetString("AzureMLJobStarted", resourceCulture);
            }
        }
        
        public static string BelowParAucScore {
            get {
                return ResourceManager.GetString("BelowParAucScore", resourceCulture);
            }
        }
        
        public static string BetterAucScore {
            get {
                return ResourceManager.GetString("BetterAucScore", resourceCulture);
            }
        }
        
        public static string CleanupFailure {
            get {
                return ResourceManager.GetString("CleanupFailure", resourceCulture);
            }
        }
        
        public static string CleanupSuccess {
            get {
                return ResourceManager.GetString("CleanupSuccess", resourceCulture);
            }
        }
        
        public static string EndPointSuccess {
            get {
                return ResourceManager.GetString("EndPointSuccess", resourceCulture);
            }
        }
        
        public static string EquivalentAucScore {
            get {
                return ResourceManager.GetString("EquivalentAucScore", resourceCulture);
            }
        }
        
        public static string ErrorInCurrentExperimentName {
            get {
                return ResourceManager.GetString("ErrorInCurrentExperimentName", resourceCulture);
            }
        }
        
        public static string ErrWas {
            get {
                return ResourceManager.GetString("ErrWas", resourceCulture);
            }
        }
        
        public static string ExceptionString1 {
            get {
                return ResourceManager.GetString("ExceptionString1", resourceCulture);
            }
        }
        
        public static string ExceptionString2 {
            get {
                return ResourceManager.GetString("ExceptionString2", resourceCulture);
            }
        }
        
        public static string ExpNotFound {
            get {
                return ResourceManager.GetString("ExpNotFound", resourceCulture);
            }
        }
        
        public static string ExpServiceNotExists {
            get {
                return ResourceManager.GetString("ExpServiceNotExists", resourceCulture);
            }
        }
        
        public static string FailedEndPtResponseParse {
            get {
                return ResourceManager.GetString("FailedEndPtResponseParse", resourceCulture);
            }
        }
        
        public static string FailedServiceResponseParse {
            get {
                return ResourceManager.GetString("FailedServiceResponseParse", resourceCulture);
            }
        }
        
        public static string FailedToGetService {
            get {
                return ResourceManager.GetString("FailedToGetService", resourceCulture);
            }
        }
        
        public static string FileOpenFailed {
            get {
                return ResourceManager.GetString("FileOpenFailed", resourceCulture);
            }
        }
        
        public static string FoundMultiExp {
            get {
                return ResourceManager.GetString("FoundMultiExp", resourceCulture);
            }
        }
        
        public static string GetEndPtFailed {
            get {
                return ResourceManager.GetString("GetEndPtFailed", resourceCulture);
            }
        }
        
        public static string IOException {
            get {
                return ResourceManager.GetString("IOException", resourceCulture);
            }
        }
        
        public static string MissingServiceEndpoint {
            get {
                return ResourceManager.GetString("MissingServiceEndpoint", resourceCulture);
            }
        }
        
        public static string MlEndPt {
            get {
                return ResourceManager.GetString("MlEndPt", resourceCulture);
            }
        }
        
        public static string MlEndPtConcurrency {
            get {
                return ResourceManager.GetString("MlEndPtConcurrency", resourceCulture);
            }
        }
        
        public static string MLJobComplete {
            get {
                return ResourceManager.GetString("MLJobComplete", resourceCulture);
            }
        }
        
        public static string MlSrvcFound {
            get {
                return ResourceManager.GetString("MlSrvcFound", resourceCulture);
            }
        }
        
        public static string MlSrvcId {
            get {
                return ResourceManager.GetString("MlSrvcId", resourceCulture);
            }
        }
        
        public static string ModelFailLogger {
            get {
                return ResourceManager.GetString("ModelFailLogger", resourceCulture);
            }
        }
        
        public static string ModelPatchingEnd {
            get {
                return ResourceManager.GetString("ModelPatchingEnd", resourceCulture);
            }
        }
        
        public static string ModelPatchingStarted {
            get {
                return ResourceManager.GetString("ModelPatchingStarted", resourceCulture);
            }
        }
        
        public static string ModelUnexpectedError {
            get {
                return ResourceManager.GetString("ModelUnexpectedError", resourceCulture);
            }
        }
        
        public static string NwEndPtCreationFailed {
            get {
                return ResourceManager.GetString("NwEndPtCreationFailed", resourceCulture);
            }
        }
        
        public static string OverallFailure {
            get {
                return ResourceManager.GetString("OverallFailure", resourceCulture);
            }
        }
        
        public static string RunTimeError {
            get {
                return ResourceManager.GetString("RunTimeError", resourceCulture);
            }
        }
        
        public static string SecurityException {
            get {
                return ResourceManager.GetString("SecurityException", resourceCulture);
            }
        }
        
        public static string ShowDetails {
            get {
                return ResourceManager.GetString("ShowDetails", resourceCulture);
            }
        }
        
        public static string ShowError {
            get {
                return ResourceManager.GetString("ShowError", resourceCulture);
            }
        }
        
        public static string UnableToProceed {
            get {
                return ResourceManager.GetString("UnableToProceed", resourceCulture);
            }
        }
    }
}
