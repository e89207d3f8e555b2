/*
 * Logging contract with four severity levels; Error can also take an exception.
 */
namespace MivoBex.Classes
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Error(string message, Exception ex);
    }
}
