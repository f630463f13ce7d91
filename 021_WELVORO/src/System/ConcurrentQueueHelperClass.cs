using System.Collections.Concurrent;
using System.Collections.Generic;

namespace System
{
    internal static class ConcurrentQueueHelperClass
    {

        /// Drains all available entities into a new List. The queue referenced will not have any items remaining in it upon completion. 
        /// New List filled with the drained items. 
        internal static List<T> DrainTo<T>(this ConcurrentQueue<T> poConcurrentQueue)
        {
            List<T> oList = new List<T>();
            
            T oResult;
            while (poConcurrentQueue.TryDequeue(out oResult))
            {
                oList.Add(oResult);
            }
            return oList;
        }


        /// <summary>
        /// Appends to the caller's list instead of making a new one. Items enqueued while it runs
        /// may also be taken.
        /// </summary>
        internal static void DrainTo<T>(this ConcurrentQueue<T> poConcurrentQueue, List<T> loList)
        {
            T oResult;
            while (poConcurrentQueue.TryDequeue(out oResult))
            {
                loList.Add(oResult);
            }
        }

    }
}
