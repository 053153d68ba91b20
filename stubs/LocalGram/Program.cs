// Stand-in for the SpaceGram app that the setup carries: like the real tray app it keeps
// running until it is stopped, so Launch, autostart and the uninstaller's process lookup
// have something real to find.
using System.Threading;

namespace LocalGram
{
    internal static class Program
    {
        private static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
