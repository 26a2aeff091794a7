namespace Styx.Net.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Styx.Net.Properties.Resources", typeof(Resources).Assembly);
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
        internal static string Msg_AnswerTimeoutCannotBeNegativeOrMoreThanOneHour {
            get {
                return ResourceManager.GetString("Msg_AnswerTimeoutCannotBeNegativeOrMoreThanOneHour", resourceCulture);
            }
        }
        internal static string Msg_AsyncRToOperationDoentCorrespond {
            get {
                return ResourceManager.GetString("Msg_AsyncRToOperationDoentCorrespond", resourceCulture);
            }
        }
        internal static string Msg_CallProviderIsInInvalidState {
            get {
                return ResourceManager.GetString("Msg_CallProviderIsInInvalidState", resourceCulture);
            }
        }
        internal static string Msg_CanNotStartSeveralReceiveOperations {
            get {
                return ResourceManager.GetString("Msg_CanNotStartSeveralReceiveOperations", resourceCulture);
            }
        }
        internal static string Msg_CanNotStartSeveralSendOperations {
            get {
                return ResourceManager.GetString("Msg_CanNotStartSeveralSendOperations", resourceCulture);
            }
        }
        internal static string Msg_CertificateError {
            get {
                return ResourceManager.GetString("Msg_CertificateError", resourceCulture);
            }
        }
        internal static string Msg_CertificateIsMissing {
            get {
                return ResourceManager.GetString("Msg_CertificateIsMissing", resourceCulture);
            }
        }
        internal static string Msg_ChannelFactoryIsMissing {
            get {
                return ResourceManager.GetString("Msg_ChannelFactoryIsMissing", resourceCulture);
            }
        }
        internal static string Msg_ChannelIsClosed {
            get {
                return ResourceManager.GetString("Msg_ChannelIsClosed", resourceCulture);
            }
        }
        internal static string Msg_ChannelIsClosingAndCanNotBeOpened {
            get {
                return ResourceManager.GetString("Msg_ChannelIsClosingAndCanNotBeOpened", resourceCulture);
            }
        }
        internal static string Msg_ChannelIsFaulted {
            get {
                return ResourceManager.GetString("Msg_ChannelIsFaulted", resourceCulture);
            }
        }
        internal static string Msg_ChannelIsNotOpened {
            get {
                return ResourceManager.GetString("Msg_ChannelIsNotOpened", resourceCulture);
            }
        }
        internal static string Msg_ChannelIsUsed {
            get {
                return ResourceManager.GetString("Msg_ChannelIsUsed", resourceCulture);
            }
        }
        internal static string Msg_ChannelMustBeOpenedFirst {
            get {
                return ResourceManager.GetString("Msg_ChannelMustBeOpenedFirst", resourceCulture);
            }
        }
        internal static string Msg_ChannelWasClosed {
            get {
                return ResourceManager.GetString("Msg_ChannelWasClosed", resourceCulture);
            }
        }
        internal static string Msg_CheckRevocationIsMissing {
            get {
                return ResourceManager.GetString("Msg_CheckRevocationIsMissing", resourceCulture);
            }
        }
        internal static string Msg_ClientAuthenticated {
            get {
                return ResourceManager.GetString("Msg_ClientAuthenticated", resourceCulture);
            }
        }
        internal static string Msg_ConfigurationDoesNotHaveCertificate {
            get {
                return ResourceManager.GetString("Msg_ConfigurationDoesNotHaveCertificate", resourceCulture);
            }
        }
        internal static string Msg_ConnectionWasBroken {
            get {
                return ResourceManager.GetString("Msg_ConnectionWasBroken", resourceCulture);
            }
        }
        internal static string Msg_ConnectionWasClosed {
            get {
                return ResourceManager.GetString("Msg_ConnectionWasClosed", resourceCulture);
            }
        }
        internal static string Msg_EventsAreNotInitialized {
            get {
                return ResourceManager.GetString("Msg_EventsAreNotInitialized", resourceCulture);
            }
        }
        internal static string Msg_ExpectedObjectOfOtherType {
            get {
                return ResourceManager.GetString("Msg_ExpectedObjectOfOtherType", resourceCulture);
            }
        }
        internal static string Msg_FewArguments {
            get {
                return ResourceManager.GetString("Msg_FewArguments", resourceCulture);
            }
        }
        internal static string Msg_HostWasClosed {
            get {
                return ResourceManager.GetString("Msg_HostWasClosed", resourceCulture);
            }
        }
        internal static string Msg_HostWasOpened {
            get {
                return ResourceManager.GetString("Msg_HostWasOpened", resourceCulture);
            }
        }
        internal static string Msg_InvalidAnswer {
            get {
                return ResourceManager.GetString("Msg_InvalidAnswer", resourceCulture);
            }
        }
        internal static string Msg_InvalidContext {
            get {
                return ResourceManager.GetString("Msg_InvalidContext", resourceCulture);
            }
        }
        internal static string Msg_InvalidEventId {
            get {
                return ResourceManager.GetString("Msg_InvalidEventId", resourceCulture);
            }
        }
        internal static string Msg_InvalidHeaderCRC {
            get {
                return ResourceManager.GetString("Msg_InvalidHeaderCRC", resourceCulture);
            }
        }
        internal static string Msg_InvalidInterfaceId {
            get {
                return ResourceManager.GetString("Msg_InvalidInterfaceId", resourceCulture);
            }
        }
        internal static string Msg_InvalidMethodId {
            get {
                return ResourceManager.GetString("Msg_InvalidMethodId", resourceCulture);
            }
        }
        internal static string Msg_InvalidPacketCRC {
            get {
                return ResourceManager.GetString("Msg_InvalidPacketCRC", resourceCulture);
            }
        }
        internal static string Msg_InvalidPacketSize {
            get {
                return ResourceManager.GetString("Msg_InvalidPacketSize", resourceCulture);
            }
        }
        internal static string Msg_InvalidProtocolVersion {
            get {
                return ResourceManager.GetString("Msg_InvalidProtocolVersion", resourceCulture);
            }
        }
        internal static string Msg_InvalidServiceId {
            get {
                return ResourceManager.GetString("Msg_InvalidServiceId", resourceCulture);
            }
        }
        internal static string Msg_InvalidState {
            get {
                return ResourceManager.GetString("Msg_InvalidState", resourceCulture);
            }
        }
        internal static string Msg_IpIsMissing {
            get {
                return ResourceManager.GetString("Msg_IpIsMissing", resourceCulture);
            }
        }
        internal static string Msg_NetworkInterfaceAddressHasBeenChanged {
            get {
                return ResourceManager.GetString("Msg_NetworkInterfaceAddressHasBeenChanged", resourceCulture);
            }
        }
        internal static string Msg_NetworkInterfaceIsDown {
            get {
                return ResourceManager.GetString("Msg_NetworkInterfaceIsDown", resourceCulture);
            }
        }
        internal static string Msg_NetworkInterfaceIsNotPresentedAnyMore {
            get {
                return ResourceManager.GetString("Msg_NetworkInterfaceIsNotPresentedAnyMore", resourceCulture);
            }
        }
        internal static string Msg_NetworkInterfaceIsUp {
            get {
                return ResourceManager.GetString("Msg_NetworkInterfaceIsUp", resourceCulture);
            }
        }
        internal static string Msg_NetworkServiceIsNotDefined {
            get {
                return ResourceManager.GetString("Msg_NetworkServiceIsNotDefined", resourceCulture);
            }
        }
        internal static string Msg_NewConnectionEstablished {
            get {
                return ResourceManager.GetString("Msg_NewConnectionEstablished", resourceCulture);
            }
        }
        internal static string Msg_ObjectIsDisposed {
            get {
                return ResourceManager.GetString("Msg_ObjectIsDisposed", resourceCulture);
            }
        }
        internal static string Msg_ObjectIsNotNetworkInterface {
            get {
                return ResourceManager.GetString("Msg_ObjectIsNotNetworkInterface", resourceCulture);
            }
        }
        internal static string Msg_ObjectStarted {
            get {
                return ResourceManager.GetString("Msg_ObjectStarted", resourceCulture);
            }
        }
        internal static string Msg_ObjectStopped {
            get {
                return ResourceManager.GetString("Msg_ObjectStopped", resourceCulture);
            }
        }
        internal static string Msg_PortIsMissing {
            get {
                return ResourceManager.GetString("Msg_PortIsMissing", resourceCulture);
            }
        }
        internal static string Msg_ProtocolFactoryIsMissing {
            get {
                return ResourceManager.GetString("Msg_ProtocolFactoryIsMissing", resourceCulture);
            }
        }
        internal static string Msg_ProtocolIsMissing {
            get {
                return ResourceManager.GetString("Msg_ProtocolIsMissing", resourceCulture);
            }
        }
        internal static string Msg_ReceiveOperationIsNotStarted {
            get {
                return ResourceManager.GetString("Msg_ReceiveOperationIsNotStarted", resourceCulture);
            }
        }
        internal static string Msg_ReopeningIsAlreadyRun {
            get {
                return ResourceManager.GetString("Msg_ReopeningIsAlreadyRun", resourceCulture);
            }
        }
        internal static string Msg_ReopenIntervalCannotBeNegativeOrMoreThanOneDay {
            get {
                return ResourceManager.GetString("Msg_ReopenIntervalCannotBeNegativeOrMoreThanOneDay", resourceCulture);
            }
        }
        internal static string Msg_ResultIsNotDefined {
            get {
                return ResourceManager.GetString("Msg_ResultIsNotDefined", resourceCulture);
            }
        }
        internal static string Msg_SendFinished {
            get {
                return ResourceManager.GetString("Msg_SendFinished", resourceCulture);
            }
        }
        internal static string Msg_SendOperationIsNotStarted {
            get {
                return ResourceManager.GetString("Msg_SendOperationIsNotStarted", resourceCulture);
            }
        }
        internal static string Msg_SendStarted {
            get {
                return ResourceManager.GetString("Msg_SendStarted", resourceCulture);
            }
        }
        internal static string Msg_ServerNameIsMissing {
            get {
                return ResourceManager.GetString("Msg_ServerNameIsMissing", resourceCulture);
            }
        }
        internal static string Msg_ServiceDoesNotSupportInterface {
            get {
                return ResourceManager.GetString("Msg_ServiceDoesNotSupportInterface", resourceCulture);
            }
        }
        internal static string Msg_ThereIsNoHandler {
            get {
                return ResourceManager.GetString("Msg_ThereIsNoHandler", resourceCulture);
            }
        }
        internal static string Msg_TooLongPacket {
            get {
                return ResourceManager.GetString("Msg_TooLongPacket", resourceCulture);
            }
        }
        internal static string Msg_UrlIsMissing {
            get {
                return ResourceManager.GetString("Msg_UrlIsMissing", resourceCulture);
            }
        }
        internal static string Msg_ValueMustBeGreaterThan1Sec {
            get {
                return ResourceManager.GetString("Msg_ValueMustBeGreaterThan1Sec", resourceCulture);
            }
        }
        internal static string Tmp_ConfigNodeDoesNotHaveChildNode {
            get {
                return ResourceManager.GetString("Tmp_ConfigNodeDoesNotHaveChildNode", resourceCulture);
            }
        }
        internal static string Tmp_ExpectedButGot {
            get {
                return ResourceManager.GetString("Tmp_ExpectedButGot", resourceCulture);
            }
        }
        internal static string Tmp_HostsInfo {
            get {
                return ResourceManager.GetString("Tmp_HostsInfo", resourceCulture);
            }
        }
        internal static string Tmp_InvalidAsyncResult {
            get {
                return ResourceManager.GetString("Tmp_InvalidAsyncResult", resourceCulture);
            }
        }
        internal static string Tmp_NetworkInterfaceDoesntHaveAnyIPv4Address {
            get {
                return ResourceManager.GetString("Tmp_NetworkInterfaceDoesntHaveAnyIPv4Address", resourceCulture);
            }
        }
        internal static string Tmp_NetworkInterfaceId {
            get {
                return ResourceManager.GetString("Tmp_NetworkInterfaceId", resourceCulture);
            }
        }
        internal static string Tmp_NetworkInterfaceInfo {
            get {
                return ResourceManager.GetString("Tmp_NetworkInterfaceInfo", resourceCulture);
            }
        }
        internal static string Tmp_ObjectDoesNotImplementInterface {
            get {
                return ResourceManager.GetString("Tmp_ObjectDoesNotImplementInterface", resourceCulture);
            }
        }
        internal static string Tmp_PropertyIsMissingDefaultValueIsApplied {
            get {
                return ResourceManager.GetString("Tmp_PropertyIsMissingDefaultValueIsApplied", resourceCulture);
            }
        }
        internal static string Tmp_ServiceDoesntSupportInterface {
            get {
                return ResourceManager.GetString("Tmp_ServiceDoesntSupportInterface", resourceCulture);
            }
        }
        internal static string Tmp_SslHostSettings {
            get {
                return ResourceManager.GetString("Tmp_SslHostSettings", resourceCulture);
            }
        }
        internal static string Tmp_TcpHostSettings {
            get {
                return ResourceManager.GetString("Tmp_TcpHostSettings", resourceCulture);
            }
        }
        internal static string Tmp_TypeIsNull {
            get {
                return ResourceManager.GetString("Tmp_TypeIsNull", resourceCulture);
            }
        }
        internal static string Tmp_UnknownNetworkInterface {
            get {
                return ResourceManager.GetString("Tmp_UnknownNetworkInterface", resourceCulture);
            }
        }
    }
}
