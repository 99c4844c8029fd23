using System;
using System.Reflection;
using Torrimex.Toolkit.ExceptionManagement;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// Invokes event handlers so that one failing handler does not keep the others from running.
    /// </summary>
    public static class DelegateHelper
    {
        /// <summary>
        /// Invokes every handler of <paramref name="handlers"/> with <paramref name="args"/>; a
        /// handler that throws is reported through the ExceptionManager.
        /// </summary>
        public static void SafeInvoke(Delegate handlers, params object[] args)
        {
            if (handlers == null)
            {
                return;
            }

            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionManager.Publish(ex.InnerException);
                }
            }
        }
    }
}
