using System;

namespace Torrimex.Navsuite.EventMediator
{
    /// <summary>
    /// Thrown when a subscriber's event handler does not fit the event it handles.
    /// </summary>
    [Serializable]
    public class EventMediatorException : ApplicationException
    {
        public EventMediatorException(string message) : base(message)
        {
        }
    }
}
