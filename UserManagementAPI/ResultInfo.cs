using System;

namespace UserManagementAPI
{
    /// <summary>
    /// The answer of the user-management service, read from its XML. Response carries a FaultCode
    /// value when the call could not be made.
    /// </summary>
    [Serializable]
    public class ResultInfo
    {
        public string Message { get; set; }

        public short Response { get; set; }

        public bool IsSucess { get; set; }
    }

    public enum FaultCode
    {
        UNHANDLED_APPLICATION_ERROR = 1
    }

    public static class FaultCodeExtensions
    {
        public static short ToInt16(this FaultCode code)
        {
            return (short)code;
        }
    }

    /// <summary>
    /// A fault the service reports in place of a result.
    /// </summary>
    public class WebServiceExceptionReturn : Exception
    {
        public WebServiceExceptionReturn(object faultMessage, FaultCode faultCode)
            : base(faultMessage == null ? null : faultMessage.ToString())
        {
            FaultMessage = faultMessage;
            FaultCode = faultCode;
        }

        public object FaultMessage { get; private set; }

        public FaultCode FaultCode { get; private set; }
    }
}
