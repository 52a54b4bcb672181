/*
 * Logging sink with one plain write and three leveled message methods.
 */
namespace CortexManager
{
    public interface ILog
    {
        void Write(string text);
        void Info(string text);
        void Warn(string text);
        void Error(string text);
    }
}
