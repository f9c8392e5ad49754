/*
 * Receives the informational lines the networking classes write about their work.
 */
namespace ELRONEX.Core.Interfaces
{
    public interface ILogger
    {
        void Info(string message);
    }
}
