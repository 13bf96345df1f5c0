using System;

namespace MidgardPlus.Lodge.Example
{
    /// <summary>
    /// dotnet run --project example -- &lt;config folder&gt; : loads the Lodge, opens a world and reads
    /// typed lines from standard input until `!quit` or the end of the input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = args.Length > 0 ? args[0] : System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            Host.Start(config);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                try
                {
                    if (!Host.Line(line)) break;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("[host] " + ex.Message);
                }
            }
            ValheimHost.CloseWorld();
            return 0;
        }
    }
}
