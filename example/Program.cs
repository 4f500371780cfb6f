using System;
using RepeatDllCS;

namespace Example
{
    class Program
    {
        // Prints, for each URL, the rectangle {x, y, width, height} between two repeat points.
        static void Main(string[] args)
        {
            IRepeatPointsReturn repeat = new RepeatPointsReturn();
            foreach (string url in args)
                Console.WriteLine(url + ": " + string.Join(", ", repeat.ShowRepeatPoints(url)));
        }
    }
}
