using System;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// The master status as a node sees it. OnlyOneMasterNodeCandidate alone means the master
    /// is online; every other flag is an error or a request.
    /// </summary>
    [Flags]
    public enum MasterStatusFlags
    {
        /// <summary>
        /// Nothing has been determined yet.
        /// </summary>
        Invalid = 0,
        /// <summary>
        /// All available nodes name the same master.
        /// </summary>
        OnlyOneMasterNodeCandidate = 0x01,
        MasterNodeNotAmongAvailableNodes = 0x02,
        MasterNodeHasNewerSoftwareVersion = 0x04,
        MasterNodeHasOlderSoftwareVersion = 0x08,
        /// <summary>
        /// The nodes do not agree on one master.
        /// </summary>
        MasterNodeIsPointingToOtherMasterNode = 0x10,
        /// <summary>
        /// Set by a node in its own flags when it asks for a master selection.
        /// </summary>
        AnotherNodeIsRequestingMasterSelection = 0x20,
        /// <summary>
        /// Set when any node's flags carry AnotherNodeIsRequestingMasterSelection.
        /// </summary>
        ANodeRequestedMasterSelection = 0x40
    }
}
