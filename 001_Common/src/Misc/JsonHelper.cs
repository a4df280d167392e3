/*
 * Builds a JArray from a sequence of IJsonifiable items by calling ToJSON with the same args on
 * each item. With one thread it does this in a single pass; with more, pool tasks convert
 * consecutive segments and each writes into its own slots of a preallocated array, so element
 * order matches the input.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public static class JsonHelper
    {
        public static JArray ToJArray(IEnumerable<IJsonifiable> data, int nrThreads = 1, int segmentSize = 0, params object[] args)
        {
            if (data == null) throw new ArgumentNullException("The parameter is null: data");

            if (nrThreads <= 1)
            {
                return new JArray(data.Select(x => x.ToJSON(args)));
            }

            //Construct JArray with parallel threads

            if (segmentSize <= 0) segmentSize = 50;

            // The sequence is enumerated again for every count and by every task, so it must yield
            // the same items in the same order each time.
            JObject[] jObjects = new JObject[data.Count()];
            List<Task> tasks = new List<Task>();

            int nPosition = 0;
            for (; ; )
            {
                int nLength = data.Count() - nPosition;
                if (nLength == 0) break;
                if (nLength > segmentSize) nLength = segmentSize;
                // Copied on each iteration so every task keeps its own start. With 120 items and
                // segments of 50, the tasks cover 0–49, 50–99 and 100–119.
                int nStart = nPosition;

                Task task = Task.Run
                (
                    () =>
                    {
                        int nIndex = nStart;
                        foreach (JObject jObj in data.SkipWhile((x, i) => i < nStart).Take(nLength).Select(x => x.ToJSON(args)))
                            jObjects[nIndex++] = jObj;
                    }
                );

                tasks.Add(task);

                // At most nrThreads segments run at once; reaching that cap blocks until one of
                // them finishes.
                if (tasks.Count >= nrThreads)
                {
                    Task.WaitAny(tasks.ToArray());
                    tasks.RemoveAll(x => x.IsCompleted && x.Wait(0)); // Wait throws the exception of a faulted segment
                }

                nPosition += nLength;
            }

            Task.WaitAll(tasks.ToArray());

            return new JArray(jObjects);
        }
    }
}
