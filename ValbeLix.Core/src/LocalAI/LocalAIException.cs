/*
 * Exception type raised by the local AI features, with an optional inner exception.
 */
namespace ValbeLix.Core.LocalAI;

public class LocalAIException : Exception
{
    public LocalAIException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
