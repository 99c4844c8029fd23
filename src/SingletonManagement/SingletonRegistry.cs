using System;
using System.Collections.Generic;

namespace Torrimex.Navsuite.SingletonManagement
{
    /// <summary>
    /// Records the latest instantiation state of each singleton type, so a half-built singleton
    /// can be told from a finished one.
    /// </summary>
    public static class SingletonRegistry
    {
        private static readonly Dictionary<Type, InstantiationState> _States =
            new Dictionary<Type, InstantiationState>();

        /// <summary>
        /// Records <paramref name="state"/> as the current state of <paramref name="singletonType"/>.
        /// </summary>
        public static void SetInstantiationState(Type singletonType, InstantiationState state)
        {
            lock (_States)
            {
                _States[singletonType] = state;
            }
        }
    }
}
