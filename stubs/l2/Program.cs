using System;
using System.IO;

namespace ValriRex
{
    /// <summary>
    /// Stand-in for the game client (system/l2.exe) that the launcher starts. It writes its
    /// arguments and its working folder to l2.log in that folder and to the console, then exits.
    /// </summary>
    public static class L2
    {
        public static void Main(string[] args)
        {
            string text = "args: " + string.Join(" ", args) + "\ncwd: " + Environment.CurrentDirectory + "\n";
            File.WriteAllText("l2.log", text);
            Console.Write(text);
        }
    }
}
