using System;

using V8Clock;

namespace V8ClockExample
{
    /// <summary>
    /// Calls one PigeonClock job the way a racing program does:
    /// V8ClockExample PORT check | count | info INDEX | delete ASSOCNUM | result ASSOCNUM | marked ASSOCNUM
    /// | save UID ASSOCNUM ERINGNUM ASSIGNED TEST ASSOCCODE COLOR YEAR SEX REGNUM
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            PigeonClock clock = new PigeonClock();
            if (!clock.OpenPort(args[0]))
            {
                Console.WriteLine("Cannot open " + args[0]);
                return 1;
            }

            switch (args[1])
            {
                case "check":
                    Console.WriteLine(clock.DeviceCheck());
                    break;
                case "count":
                    Console.WriteLine(clock.GetPigeonCount());
                    break;
                case "info":
                    Console.WriteLine(clock.GetPigeonInfo(int.Parse(args[2])));
                    break;
                case "save":
                    Console.WriteLine(clock.SavePigeonInfo(args[2], args[3], args[4], bool.Parse(args[5]), bool.Parse(args[6]),
                        args[7], args[8], int.Parse(args[9]), bool.Parse(args[10]), args[11]));
                    break;
                case "delete":
                    Console.WriteLine(clock.DelPigeonInfo(args[2]));
                    break;
                case "result":
                    Console.WriteLine(clock.QueryPigeonResult(args[2]));
                    break;
                case "marked":
                    Console.WriteLine(clock.QueryPigeonMarked(args[2]));
                    break;
            }

            clock.ClosePort();
            return 0;
        }
    }
}
