// Stand-in for Wifi.Library, the library that drives the unit's wireless hardware (a device).
// It keeps a channel of its own: a change switches it and reports the new channel back.
using System;

namespace Wifi.Library
{
    public static class WifiControl
    {
        private static readonly object sync = new object();
        private static uint currentChannel;

        public static void ChangeChannel(uint channel, Action<uint> done)
        {
            lock (sync)
            {
                currentChannel = channel;
            }
            done(currentChannel);
        }
    }
}
