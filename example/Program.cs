using System;
using System.Xml.Linq;
using StandInHost;

namespace Example
{
    /// <summary>
    /// Plays the cashier at the stand-in host: loads the plug-in, then reads the commands from standard
    /// input. Usage: mono Example.exe orders.xml
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var host = new Host(XElement.Load(args[0]), Console.In, Console.Out);
            host.Load("Brarovo.Front.Api.FixedPriceMeal");
            host.Run();
        }
    }
}
