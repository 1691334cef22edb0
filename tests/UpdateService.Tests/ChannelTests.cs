/*
 * Checks the remoting object's Wi-Fi channel logic by timing alone. The tests set, confirm, cancel
 * and cycle channels and poll GetCurrentChannel until the expected channel appears or a time limit
 * passes. State reads the private static changeChannelState of ServerObject and its private state
 * field through reflection. Renaming either field makes State throw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace UpdateService.Tests
{
    public class ChannelTests
    {
        readonly ServerObject remote = TestHost.Remote;

        /// <summary>
        /// Polls GetCurrentChannel until it returns the given channel; false if that hasn't
        /// happened within the given seconds.
        /// </summary>
        bool ReachesChannel(uint channel, int seconds)
        {
            return TestHost.WaitUntil(() => remote.GetCurrentChannel() == channel, seconds);
        }

        static string State()
        {
            object machine = typeof(ServerObject).GetField("changeChannelState", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return machine.GetType().GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(machine).ToString();
        }

        [Fact]
        public void ChannelChangesWithFallbackConfirmationAndCancel()
        {
            // With 0 for fallback and timeout, the channel is simply set and nothing is scheduled
            // after it.
            remote.SetChannel(36, 0, 0);
            Assert.True(ReachesChannel(36, 4));

            // not confirmed: back to the fallback after its timeout
            remote.SetChannel(40, 36, 3000);
            Assert.True(ReachesChannel(40, 4));
            // The unconfirmed change falls back: 40 is reached first, and then 36 once the 3000
            // timeout has passed.
            Assert.True(ReachesChannel(36, 5));

            // confirmed in time: it stays
            remote.SetChannel(40, 36, 3000);
            Assert.True(ReachesChannel(40, 4));
            remote.ConfirmChannelChange(40);
            // Sleeps past the 3000 timeout to show that the confirmation cancelled the fallback.
            Thread.Sleep(4000);
            Assert.Equal(40u, remote.GetCurrentChannel());

            // cancel returns to the remembered fallback once, then forgets it
            remote.CancelChannelChange();
            // The cancel switches back to 36, the fallback from the last SetChannel that named
            // one.
            Assert.True(ReachesChannel(36, 4));
            remote.SetChannel(44, 0, 0);
            Assert.True(ReachesChannel(44, 4));
            remote.CancelChannelChange();
            Thread.Sleep(3000);
            // A second cancel, after a change with no fallback, leaves 44 in place.
            Assert.Equal(44u, remote.GetCurrentChannel());
        }

        [Fact]
        public void CyclingStepsOnConfirmationOrAfterTenSeconds()
        {
            // The list is cycled starting with its first channel, 1.
            remote.CycleChannels(new uint[] { 1, 6, 11 }, 500);
            Assert.True(ReachesChannel(1, 4));
            // a confirmation of another channel does not step
            remote.ConfirmChannelChange(6);
            Thread.Sleep(1000);
            Assert.Equal(1u, remote.GetCurrentChannel());
            remote.ConfirmChannelChange(1);
            // Confirming the current channel moves on to the next one in the list at once.
            Assert.True(ReachesChannel(6, 2));

            // without a confirmation the next step comes 10 s after the last
            Thread.Sleep(7000);
            Assert.Equal(6u, remote.GetCurrentChannel());
            // About 7 s after 6 was reached, 6 still holds; 11 must follow within 5 s more, and
            // then the machine is back at Idle.
            Assert.True(ReachesChannel(11, 5));
            Assert.Equal("Idle", State());
        }

        [Fact]
        public void BurstOfChangesAppliesOnlyTheLast()
        {
            foreach (uint channel in new uint[] { 100, 104, 108 })
            {
                remote.SetChannel(channel, 0, 0);
            }
            List<uint?> seen = new List<uint?>();
            // Samples the channel on every poll. Only the last of three quick changes may ever be
            // seen, so 100 and 104 must not appear among the samples.
            Assert.True(TestHost.WaitUntil(() => { seen.Add(remote.GetCurrentChannel()); return seen.Last() == 108; }, 5));
            Assert.DoesNotContain(100u, seen);
            Assert.DoesNotContain(104u, seen);
        }
    }
}
