/*
 * Splits a sequence into consecutive lists of at most size elements, keeping order.
 */
using System.Collections.Generic;

namespace Alsano.CommonUtils.Misc
{
    public static class CollectionsUtils
    {
        public static List<List<T>> Split<T>(this IEnumerable<T> collection, int size)
        {
            var chunks = new List<List<T>>();
            var chunkCounter = 0;
            var chunk = new List<T>();

            foreach (var e in collection)
            {
                // The count is tested before incrementing, so with size 2 and five items the
                // chunks have 2, 2 and 1 elements.
                if (chunkCounter++ == size)
                {
                    chunks.Add(chunk);
                    chunk = new List<T>();
                    chunkCounter = 1;
                }

                chunk.Add(e);
            }

            // The last chunk is always added, so an empty input gives one empty list.
            chunks.Add(chunk);

            return chunks;
        }
    }
}
