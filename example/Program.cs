using System;
using System.IO;
using SyriVik.Collections.DataCache;

namespace SyriVik.Example
{
    /// <summary>
    /// Stores the words given into a SequentialDataCache with pages of two items, closes it,
    /// reopens the file and prints the words back by index and in order.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string path = Path.GetTempFileName();
            var cache = SequentialDataCache<string>.Initialize(path, 2);
            foreach (var word in args)
                cache.Add(word);
            cache.Close();

            using (var reopened = new SequentialDataCache<string>(path, true))
            {
                Console.WriteLine("count: " + reopened.Count);
                for (int i = 0; i < reopened.Count; i++)
                    Console.WriteLine("[" + i + "] " + reopened[i]);
                Console.WriteLine("in order: " + string.Join(" ", reopened));
            }
        }
    }
}
