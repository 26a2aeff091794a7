/*
 * Declares three error result codes, numbered 0 to 2, that stored procedures can report to this
 * data layer. Each one names a message key held in the resource file given on the class.
 */
using System;
using System.Resources;
using System.Runtime.InteropServices;
using Styx;
using Styx.Data;

namespace Styx.Data
{
    [ResultsClassAttribute]
    [Guid("B53568FA-AC5B-4fAA-892E-6E5A48F767F2")]
    [ResourceFileAttribute("Styx.Data.Properties.ResultCodeTexts")]
    public static class DbResults
    {
        [ResultCodeMessageAttribute("Msg_InvalidInputParameterInStoredProcedure")]
        public static ResultCode InvalidInputParameterInStoredProcedure = ResultCode.ErrorCode(0);
        [ResultCodeMessageAttribute("Msg_RequestedObjectIsAbsentInStoredProcedure")]
        public static ResultCode RequestedObjectIsAbsent = ResultCode.ErrorCode(1);
        [ResultCodeMessageAttribute("Msg_OperationHasBeenRejectedInStoredProcedure")]
        public static ResultCode OperationHasBeenRejected = ResultCode.ErrorCode(2);
    }
}
