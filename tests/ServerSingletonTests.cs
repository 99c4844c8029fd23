/*
 * Runs commands on the data cache and model server queues. The tests check that each command
 * executes on the queue's named thread and that a command nested on that thread runs inline rather
 * than being queued behind itself. They also check that a failure comes back as
 * SerializableException, keeping the original message and type name, and that BeginExecuteCommand
 * returns while its command is still blocked.
 */
using System;
using System.Threading;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DataCacheServer;
using Torrimex.Navsuite.ModelServer;
using Torrimex.Navsuite.ServerCommon;
using Xunit;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// Commands run on one node's server queues.
    /// </summary>
    public class ServerSingletonTests
    {
        private class ThreadNameCommand : ICommand
        {
            public object Execute()
            {
                // A command that runs another one from the queue's own thread must not wait on itself.
                return Thread.CurrentThread.Name + "/" + DataCacheServerSingleton.Instance.ExecuteCommand(new InnerCommand());
            }
        }

        private class InnerCommand : ICommand
        {
            public object Execute()
            {
                return Thread.CurrentThread.Name;
            }
        }

        /// <summary>
        /// The class is not marked Serializable, so it cannot cross a remoting boundary as it is.
        /// This is what makes the servers wrap it.
        /// </summary>
        private class UnserializableException : Exception
        {
            public UnserializableException() : base("not for remoting") { }
        }

        private class FailingCommand : ICommand
        {
            public object Execute()
            {
                throw new UnserializableException();
            }
        }

        private class BlockingCommand : ICommand
        {
            public readonly ManualResetEvent Release = new ManualResetEvent(false);
            public readonly ManualResetEvent Done = new ManualResetEvent(false);

            public object Execute()
            {
                Release.WaitOne();
                Done.Set();
                return null;
            }
        }

        [Fact]
        public void CommandsRunOnTheQueueThreadAndNestedCommandsRunInline()
        {
            // Both halves name the same thread, which shows that the inner command ran on the
            // queue thread within the outer command.
            Assert.Equal("DataCacheServerThread/DataCacheServerThread", DataCacheServerSingleton.Instance.ExecuteCommand(new ThreadNameCommand()));
            Assert.Equal("ModelServer", ModelServerSingleton.Instance.ExecuteCommand(new InnerCommand()));
        }

        [Fact]
        public void FailuresAreMadeSerializableAndTryExecuteReportsThem()
        {
            // ExecuteCommand throws the wrapper type, and the original message survives the
            // wrapping.
            SerializableException thrown = Assert.Throws<SerializableException>(() => ModelServerSingleton.Instance.ExecuteCommand(new FailingCommand()));
            Assert.Equal("not for remoting", thrown.Message);

            Exception exceptionThrown;
            Assert.Null(DataCacheServerSingleton.Instance.TryExecuteCommand(new FailingCommand(), out exceptionThrown));
            Assert.IsType<SerializableException>(exceptionThrown);
            // The wrapper's text still carries the full name of the original exception type.
            Assert.Contains(typeof(UnserializableException).FullName, exceptionThrown.ToString());
        }

        [Fact]
        public void BeginExecuteCommandDoesNotWait()
        {
            BlockingCommand command = new BlockingCommand();
            ModelServerSingleton.Instance.BeginExecuteCommand(command);
            // WaitOne(0) only tests the event, without waiting. The command is held on Release, so
            // Done is still unset even though BeginExecuteCommand has returned.
            Assert.False(command.Done.WaitOne(0));

            command.Release.Set();
            // Once released, the queue thread finishes the command, and Done is expected to be set
            // within 5 seconds.
            Assert.True(command.Done.WaitOne(5000));
        }
    }
}
