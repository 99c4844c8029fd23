namespace Torrimex.Navsuite.SingletonManagement
{
    /// <summary>
    /// The stages a singleton reports to the SingletonRegistry while it is created, runs and is
    /// torn down. Each singleton uses its own pair of names around its construction.
    /// </summary>
    public enum InstantiationState
    {
        Uninstantiated,
        Instantiating,
        Instantiated,
        Creating,
        Created,
        PartiallyInstantiated,
        FullyInstantiated,
        BeginningInstantiation,
        CompletedInstantiation,
        InstantiationInProgress,
        InstanceInitialised,
        InSingletonConstructor,
        NormalOperation,
        InSingletonDestructor,
        Disposing,
        ShuttingDown
    }
}
