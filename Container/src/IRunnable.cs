/*
 * A parameterless Run entry point, which the settings presenters implement.
 */
namespace Container
{
    public interface IRunnable
    {
        void Run();
    }
}
