/*
 * Defines the network layer's error result codes as static ResultCode fields, numbered 0x00 to
 * 0x09, each tagged with a message key from the ResultCodeTexts resource named below.
 */
namespace Styx.Net {
	[ResultsClass]
    [System.Runtime.InteropServices.Guid("111CFD8D-86B4-4c94-8885-70413FA925B8")]
    [ResourceFile("Styx.Net.Properties.ResultCodeTexts")]
    public static class NetResults {
        /// <summary>
        /// Each message key matches a property name in ResultCodeTexts, so renaming either side
        /// alone leaves the code without a matching text.
        /// </summary>
        [ResultCodeMessage("Msg_UnknownService")]
        public static ResultCode UnknownService = ResultCode.ErrorCode(0x00);

        [ResultCodeMessage("Msg_UnknownInterface")]
        public static ResultCode UnknownInterface = ResultCode.ErrorCode(0x01);

        [ResultCodeMessage("Msg_UnknownMethod")]
        public static ResultCode UnknownMethod = ResultCode.ErrorCode(0x02);

        [ResultCodeMessage("Msg_UnknownProperty")]
        public static ResultCode UnknownProperty = ResultCode.ErrorCode(0x03);

        [ResultCodeMessage("Msg_UnknownEvent")]
        public static ResultCode UnknownEvent = ResultCode.ErrorCode(0x04);

        [ResultCodeMessage("Msg_InaccessibleGetProperty")]
        public static ResultCode InaccessibleGetProperty = ResultCode.ErrorCode(0x05);

        [ResultCodeMessage("Msg_InaccessibleSetProperty")]
        public static ResultCode InaccessibleSetProperty = ResultCode.ErrorCode(0x06);

        [ResultCodeMessage("Msg_ServiceInstanceExists")]
        public static ResultCode ServiceInstanceExists = ResultCode.ErrorCode(0x07);

        [ResultCodeMessage("Msg_InvalidContext")]
        public static ResultCode InvalidContext = ResultCode.ErrorCode(0x08);

        /// <summary>
        /// This is the highest number in use, so a new code would take 0x0A to stay distinct from
        /// the ten above, plus its own ResultCodeTexts entry.
        /// </summary>
        [ResultCodeMessage("Msg_BeginMethodArgumentCannotBeRefOrOut")]
        public static ResultCode BeginMethodArgumentCannotBeRefOrOut = ResultCode.ErrorCode(0x09);
    }
}
