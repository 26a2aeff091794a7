namespace Styx.Net.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class ResultCodeTexts {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResultCodeTexts() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Styx.Net.Properties.ResultCodeTexts", typeof(ResultCodeTexts).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static string Msg_BeginMethodArgumentCannotBeRefOrOut {
            get {
                return ResourceManager.GetString("Msg_BeginMethodArgumentCannotBeRefOrOut", resourceCulture);
            }
        }
        internal static string Msg_InaccessibleGetProperty {
            get {
                return ResourceManager.GetString("Msg_InaccessibleGetProperty", resourceCulture);
            }
        }
        internal static string Msg_InaccessibleSetProperty {
            get {
                return ResourceManager.GetString("Msg_InaccessibleSetProperty", resourceCulture);
            }
        }
        internal static string Msg_InvalidContext {
            get {
                return ResourceManager.GetString("Msg_InvalidContext", resourceCulture);
            }
        }
        internal static string Msg_ServiceInstanceExists {
            get {
                return ResourceManager.GetString("Msg_ServiceInstanceExists", resourceCulture);
            }
        }
        internal static string Msg_UnknownEvent {
            get {
                return ResourceManager.GetString("Msg_UnknownEvent", resourceCulture);
            }
        }
        internal static string Msg_UnknownInterface {
            get {
                return ResourceManager.GetString("Msg_UnknownInterface", resourceCulture);
            }
        }
        internal static string Msg_UnknownMethod {
            get {
                return ResourceManager.GetString("Msg_UnknownMethod", resourceCulture);
            }
        }
        internal static string Msg_UnknownProperty {
            get {
                return ResourceManager.GetString("Msg_UnknownProperty", resourceCulture);
            }
        }
        internal static string Msg_UnknownService {
            get {
                return ResourceManager.GetString("Msg_UnknownService", resourceCulture);
            }
        }
    }
}
