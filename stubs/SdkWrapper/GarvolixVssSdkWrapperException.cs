// Stand-in for the wrapper assembly SdkWrapper: the exceptions its calls throw, carrying the
// vendor's error number.
namespace SdkWrapper
{
    using System;

    public class GarvolixVssSdkWrapperException : Exception
    {
        public GarvolixVssSdkWrapperException(string message, int errorNumber)
            : base(message)
        {
            ErrorNumber = errorNumber;
        }

        public int ErrorNumber { get; private set; }
    }

    /// <summary>The device refused the account (wrong user or password, or a locked account).</summary>
    public class GarvolixVssSdkWrapperAuthenticationException : GarvolixVssSdkWrapperException
    {
        public GarvolixVssSdkWrapperAuthenticationException(string message, int errorNumber)
            : base(message, errorNumber)
        {
        }
    }

    /// <summary>Nothing answers at the address and port.</summary>
    public class GarvolixVssSdkWrapperNetworkException : GarvolixVssSdkWrapperException
    {
        public GarvolixVssSdkWrapperNetworkException(string message, int errorNumber)
            : base(message, errorNumber)
        {
        }
    }
}
