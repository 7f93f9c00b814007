/*
 * Exception for smart card failures. FromResult appends the native result code as eight hex digits
 * and its system message, so -2146435060 prints as 0x8010000C.
 */
using System.ComponentModel;

internal sealed class SmartCardException : Exception
{
    public SmartCardException(string message)
        : base(message)
    {
    }

    public static SmartCardException FromResult(string message, int result)
    {
        var reason = new Win32Exception(result).Message;
        return new SmartCardException($"{message} (0x{result:X8}: {reason})");
    }
}
