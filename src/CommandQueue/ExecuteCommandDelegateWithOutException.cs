using System;

namespace Torrimex.Navsuite.CommandQueue
{
    /// <summary>
    /// Runs a command and reports its failure through <paramref name="exceptionThrown"/> instead
    /// of throwing; invoked asynchronously so a hung remote call can be abandoned.
    /// </summary>
    public delegate object ExecuteCommandDelegateWithOutException(ICommand command, out Exception exceptionThrown);
}
