/*
 * Takes CommandExecuter objects through Enqueue; implementations decide how queued commands run.
 */
namespace Terminal.Providers.Network
{
    public interface ICommandProcessor
    {
        void Enqueue(CommandExecuter command);
    }
}
