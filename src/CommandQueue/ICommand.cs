namespace Torrimex.Navsuite.CommandQueue
{
    /// <summary>
    /// A unit of work run by a CommandQueue, locally or on another node through remoting.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Runs the command and returns its result.
        /// </summary>
        object Execute();
    }
}
