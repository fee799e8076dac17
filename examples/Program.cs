using System;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("TelraRa " + TelraRa.TelraRa.Version());
        }
    }
}
