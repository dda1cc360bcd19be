using System;
using System.Collections.Generic;

namespace PilotGoskey.Core
{
    /// <summary>
    /// Раскладка документов по заявкам Госключа (не больше 20 документов и ограниченный суммарный размер на заявку).
    /// </summary>
    public static class RequestPacker
    {
        /// <summary>Запас на служебные данные запроса.</summary>
        public const long ReservedBytes = 5L * 1024 * 1024;

        /// <summary>Полезный лимит на сумму сырых байт файлов одной заявки.</summary>
        public static long MaxDocumentBytes => GoskeyLimits.MaxRequestBytes - ReservedBytes;

        /// <summary>Раскладывает элементы по заявкам: не больше 20 на заявку и не больше <see cref="MaxDocumentBytes"/> суммарно.</summary>
        /// <param name="items">Элементы для раскладки.</param>
        /// <param name="sizeOf">Размер сырого содержимого одного элемента в байтах.</param>
        /// <param name="tooLarge">Элементы крупнее лимита — их отдают без пачек.</param>
        public static List<List<T>> Pack<T>(IEnumerable<T> items, Func<T, long> sizeOf, out List<T> tooLarge)
        {
            var result = new List<List<T>>();
            tooLarge = new List<T>();
            var current = new List<T>();
            var currentBytes = 0L;

            foreach (var item in items)
            {
                var size = sizeOf(item);
                // Anything over 99614720 bytes (104857600 minus the 5242880 reserved) can never
                // fit a request, so it is set aside and never batched.
                if (size > MaxDocumentBytes)
                {
                    tooLarge.Add(item);
                    continue;
                }

                // Close the batch before adding when it already holds 20 items or this item would
                // push it past the limit. An empty batch is never closed, since any kept item fits
                // alone.
                if (current.Count == GoskeyLimits.MaxDocumentsPerRequest || currentBytes + size > MaxDocumentBytes)
                {
                    result.Add(current);
                    current = new List<T>();
                    currentBytes = 0;
                }

                current.Add(item);
                currentBytes += size;
            }

            // Empty input yields no batches.
            if (current.Count > 0)
                result.Add(current);

            return result;
        }
    }
}
