/*
 * Builds a pooled list from a computed sequence, changes it by adding, inserting, removing and
 * sorting, then searches, sums, copies and disposes it, printing the contents after each group of
 * steps.
 */
using System;
using System.Linq;
using Pribelio.Collections.Pooled;

namespace Pribelio.Collections.Example
{
    /// <summary>
    /// Uses a pooled list as a caller would and prints what each step gives.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            PooledList<int> list = Enumerable.Range(1, 5).Select(i => i * 10).ToPooledList();
            Console.WriteLine("ToPooledList: " + string.Join(", ", list));
            list.Add(5);
            list.AddRange(new[] { 45, 25 });
            Console.WriteLine("Add, AddRange: " + string.Join(", ", list));
            list.Insert(0, 60);
            list.InsertRange(2, new[] { 15, 35 });
            Console.WriteLine("Insert, InsertRange: " + string.Join(", ", list));
            // Before these removals the list is 60, 10, 15, 35, 20, 30, 40, 50, 5, 45, 25; they
            // drop 30, then 60, then 10.
            list.Remove(30);
            list.RemoveAt(0);
            list.RemoveRange(0, 1);
            Console.WriteLine("Remove, RemoveAt, RemoveRange: " + string.Join(", ", list));
            list.Sort();
            Console.WriteLine("Sort: " + string.Join(", ", list));
            // On the sorted 5, 15, 20, 25, 35, 40, 45, 50 this prints True, 5 and 6; BinarySearch
            // relies on the Sort above.
            Console.WriteLine("Contains(25): " + list.Contains(25) + ", IndexOf(40): " + list.IndexOf(40) + ", BinarySearch(45): " + list.BinarySearch(45));
            int sum = 0;
            foreach (int item in list)
                sum += item;
            Console.WriteLine("foreach sum: " + sum + ", Count: " + list.Count + ", Capacity: " + list.Capacity);
            int[] copy = list.ToArray();
            Console.WriteLine("ToArray: " + string.Join(", ", copy));
            list.Dispose();
            Console.WriteLine("Dispose: Count " + list.Count + ", IsEmpty " + list.IsEmpty + ", copy still " + copy.Length + " long");
        }
    }
}
