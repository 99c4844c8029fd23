namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// Reads the meaning of a set of master status flags.
    /// </summary>
    public static class MasterStatusHelper
    {
        /// <summary>
        /// Online when all nodes agree on one master and no error flag is set.
        /// </summary>
        public static bool IsOnline(this MasterStatusFlags masterStatusFlags)
        {
            return masterStatusFlags == MasterStatusFlags.OnlyOneMasterNodeCandidate;
        }

        /// <summary>
        /// Indeterminate when nothing is determined yet or the nodes do not agree on one master.
        /// </summary>
        public static bool IsMasterStatusIndeterminate(this MasterStatusFlags masterStatusFlags)
        {
            return !IsSingleMaster(masterStatusFlags);
        }

        public static bool IsSingleMaster(MasterStatusFlags masterStatusFlags)
        {
            return IsSet(masterStatusFlags, MasterStatusFlags.OnlyOneMasterNodeCandidate) &&
                !IsSet(masterStatusFlags, MasterStatusFlags.MasterNodeIsPointingToOtherMasterNode);
        }

        public static bool IsMasterSelectionRequired(MasterStatusFlags masterStatusFlags)
        {
            return IsSet(masterStatusFlags, MasterStatusFlags.MasterNodeIsPointingToOtherMasterNode);
        }

        public static bool IsMasterSelectionRequestedByAnyNode(MasterStatusFlags masterStatusFlags)
        {
            return IsSet(masterStatusFlags, MasterStatusFlags.ANodeRequestedMasterSelection);
        }

        public static bool IsMasterSelectionRequestedByThisNode(MasterStatusFlags masterStatusFlags)
        {
            return IsSet(masterStatusFlags, MasterStatusFlags.AnotherNodeIsRequestingMasterSelection);
        }

        public static bool IsMasterUnvailable(MasterStatusFlags masterStatusFlags)
        {
            return IsSet(masterStatusFlags, MasterStatusFlags.MasterNodeNotAmongAvailableNodes);
        }

        /// <summary>
        /// This node's software is older than the master's.
        /// </summary>
        public static bool IsSoftwareTooOld(MasterStatusFlags masterStatusFlags)
        {
            return IsSet(masterStatusFlags, MasterStatusFlags.MasterNodeHasNewerSoftwareVersion);
        }

        /// <summary>
        /// This node's software is newer than the master's.
        /// </summary>
        public static bool IsSoftwareTooNew(MasterStatusFlags masterStatusFlags)
        {
            return IsSet(masterStatusFlags, MasterStatusFlags.MasterNodeHasOlderSoftwareVersion);
        }

        private static bool IsSet(MasterStatusFlags masterStatusFlags, MasterStatusFlags flag)
        {
            return (masterStatusFlags & flag) == flag;
        }
    }
}
