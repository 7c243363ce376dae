/*
 * Runs a function on the control's owning thread through Invoke when needed, and directly
 * otherwise or for a null control.
 */
using System;
using System.ComponentModel;

namespace Syvidor.Daltavia.Stubble
{
    static class FormsExtensions
    {
        public static TResult InvokeIfRequired<TControl, TResult>(this TControl that, Func<TResult> action)
            where TControl : ISynchronizeInvoke
        {
            return that != null && that.InvokeRequired
                ? (TResult)that.Invoke(action, null)
                : action();
        }
    }
}
