// Stand-in for the game and its companion, outside programs that are not rebuilt here. Built under
// both their file names, it only notes which one was started in started.log, then exits.
using System;
using System.IO;

internal static class Stub
{
    private static void Main()
    {
        File.AppendAllText("started.log", AppDomain.CurrentDomain.FriendlyName + Environment.NewLine);
    }
}
