/*
 * Converts the native message-error struct to HandleMessagesResult, reading any nonzero
 * networkErrorHappened as true.
 */
using QualeDex;
using JalteNix.Facade;

namespace Zenlavo.Facade
{
    public static class ConversionMethods
    {
        public static HandleMessagesResult ToManaged(this tres_message_errors_t errorsF)
        {
			return new HandleMessagesResult
			{
				NetworkErrorHappened = (errorsF.networkErrorHappened != 0)
			};
        }
    }
}
