using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    /// <summary>
    /// Keep track of the nodes that are available
    /// </summary>
    public class AvailableNodeRegister
    {
        /// <summary>
        /// Process-wide shared array with no locking; readers get the same array instance that was
        /// set.
        /// </summary>
        static private string[] _AvailableNodes;

        /// <summary>
        /// Nodes that are available for use
        /// </summary>
        static public string[] AvailableNodes
        {
            get
            {
                return _AvailableNodes;
            }
            set
            {
                _AvailableNodes = value;
            }
        }
    }
}
