using System;

namespace Torrimex.Navsuite.CommandQueue
{
    /// <summary>
    /// A command with no effect, sent to a remote server to check that it answers.
    /// </summary>
    [Serializable]
    public class DoNothingCommand : ICommand
    {
        public object Execute()
        {
            return null;
        }
    }
}
