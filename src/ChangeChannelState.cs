/*
 * Moves the Wi-Fi link between channels through a lock-guarded state machine driven by callers and
 * by three System.Timers timers. SetChannel, CycleChannels and Cancel each arm the one-shot 2000
 * ms changeChannelTimer. When it fires, the timer re-enters channelEvent as SetChannelTimer, and
 * the current state decides which request completes. Each switch runs on a new thread through
 * WifiControl.ChangeChannel, and its callback writes currentChannel under the same lock, so
 * CurrentChannel reads null while a switch is pending. ConfirmChannelChange, FallbackTimer and
 * CycleChannelsTimer then keep, revert or advance the switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Net.NetworkInformation;
using Lleap.Simulator.Update.Common;
using Wifi.Library;
using Timer = System.Timers.Timer;

namespace UpdateService
{
    class ChangeChannelState
    {
        public enum ChannelEvent
        {
            SetChannel,
            SetChannelTimer,
            FallbackTimer,
            ConfirmChannelChange,
            CycleChannels,
            CycleChannelsTimer,
            Cancel
        };

        private enum ChannelState
        {
            Idle,
            DelayedSetChannel,
            DelayedFallback,
            DelayedCycleChannels,
            DelayedCancel,
            CycleChannels
        };

        private ChannelState? state;

        private Timer changeChannelTimer;
        /// <summary>
        /// These are staged by SetChannel and read when changeChannelTimer fires. The timeout is in
        /// milliseconds because it becomes fallbackTimer.Interval.
        /// </summary>
        private uint changeChannel;
        private uint changeChannelFallbackChannel;
        private double changeChannelFallbackTimeout;

        private Timer fallbackTimer;
        /// <summary>
        /// This is the channel to return to when a tentative switch is not confirmed in time or
        /// when a Cancel completes; 0 means none.
        /// </summary>
        private uint fallbackChannel;
        
        private Timer cycleChannelsTimer;
        /// <summary>
        /// Channels still to visit, in order. It is set to null when a cycle ends or is superseded
        /// by SetChannel or Cancel.
        /// </summary>
        private Queue<uint> cycleChannels;
        private DateTime cycleChannelsLastChange = DateTime.MinValue;

        private object changeChannelSync = new object();
        /// <summary>
        /// Last channel WifiControl reported as reached. It is set to null when a switch starts and
        /// filled in by OnChangeChannelDone.
        /// </summary>
        private uint? currentChannel;
        public uint? CurrentChannel
        {
            get
            {
                lock (changeChannelSync)
                {
                    return currentChannel;
                }
            }
        }



        public ChangeChannelState()
        {
            state = ChannelState.Idle;

            changeChannelTimer = new Timer();
            changeChannelTimer.AutoReset = false;
            changeChannelTimer.Interval = 2000;
            changeChannelTimer.Enabled = false;
            changeChannelTimer.Elapsed += new ElapsedEventHandler(changeChannelTimer_Elapsed);

            fallbackTimer = new Timer();
            fallbackTimer.AutoReset = false;
            fallbackTimer.Enabled = false;
            fallbackTimer.Elapsed += new ElapsedEventHandler(fallbackTimer_Elapsed);

            cycleChannelsTimer = new Timer();
            cycleChannelsTimer.AutoReset = true;
            cycleChannelsTimer.Enabled = false;
            cycleChannelsTimer.Elapsed += new ElapsedEventHandler(cycleChannelsTimer_Elapsed);         
        }


        /// <summary>
        /// Arguments must be boxed as the exact types cast below: uint, uint and double for
        /// SetChannel; uint[] and double for CycleChannels; uint for ConfirmChannelChange. Unboxing
        /// any other numeric type throws InvalidCastException. The lock makes caller events and
        /// timer callbacks, which arrive on thread-pool threads, run one at a time.
        /// </summary>
        public void channelEvent(ChannelEvent channelEvent, params object[] list)
        {
            lock (changeChannelSync)
            {
                switch (channelEvent)
                {
                    default:
                        break;

                    case ChannelEvent.SetChannel:
                        {
                            // A new request supersedes any pending delay, fallback or cycle, so
                            // all three timers stop and the queue is dropped before the new values
                            // are staged. A second SetChannel within 2 s restarts the wait with
                            // its own values.
                            changeChannelTimer.Stop();
                            fallbackTimer.Stop();

                            cycleChannels = null;
                            cycleChannelsTimer.Stop();

                            changeChannel = (uint)list[0];
                            changeChannelFallbackChannel = (uint)list[1];
                            changeChannelFallbackTimeout = (double)list[2];

                            changeChannelTimer.Start();

                            state = ChannelState.DelayedSetChannel;
                        }
                        break;
                    case ChannelEvent.SetChannelTimer:
                        if(state == ChannelState.DelayedSetChannel)
                        {
                            // With a fallback channel the switch is tentative. fallbackTimer is
                            // armed before switching, and only a ConfirmChannelChange before it
                            // expires keeps the new channel. The timeout must be positive, because
                            // Timer.Interval rejects zero or negative values.
                            if (changeChannelFallbackChannel > 0)
                            {
                                fallbackChannel = changeChannelFallbackChannel;
                                fallbackTimer.Interval = changeChannelFallbackTimeout;
                                fallbackTimer.Start();

                                InternalChangeChannel(changeChannel);
                                state = ChannelState.DelayedFallback;
                            }
                            else
                            {
                                InternalChangeChannel(changeChannel);
                                state = ChannelState.Idle;
                            }
                        }
                        else if (state == ChannelState.DelayedCycleChannels)
                        {
                            // After the delay, the cycle's first channel is taken at once and the
                            // periodic timer starts. The last channel of the list, stored by the
                            // CycleChannels event, becomes the fallback that a later Cancel
                            // returns to.
                            if (cycleChannels != null)
                            {
                                if (changeChannelFallbackChannel > 0)
                                {
                                    fallbackChannel = changeChannelFallbackChannel;
                                }
                                
                                state = ChannelState.CycleChannels;
                                cycleChannelsTimer.Start();

                                CycleChannelsNext();
                            }
                            else
                            {
                                state = ChannelState.Idle;
                            }
                        }
                        else if (state == ChannelState.DelayedCancel)
                        {
                            // Completes a Cancel. After the 2 s delay the link returns to the
                            // remembered fallback channel, if any, and the fallback is then
                            // cleared so it cannot be reused.
                            if (fallbackChannel > 0)
                            { 
                                InternalChangeChannel(fallbackChannel);
                            }

                            fallbackChannel = 0;
                            state = ChannelState.Idle;
                        }
                        break;
                    case ChannelEvent.ConfirmChannelChange:
                        // In DelayedFallback any confirmation keeps the new channel, whatever
                        // channel it names.
                        if(state == ChannelState.DelayedFallback)
                        {
                            fallbackTimer.Stop();
                            state = ChannelState.Idle;
                        }
                        else if (state == ChannelState.CycleChannels)
                        {
                            if(cycleChannels != null)
                            {
                                // While cycling, a confirmation advances the cycle only if it
                                // names the channel last reported as reached. While a switch is
                                // still pending, currentChannel is null and the comparison fails,
                                // so early or stale confirmations are ignored. Restarting the
                                // timer around the advance gives the new channel a full interval.
                                if ((uint)list[0] != currentChannel)
                                {
                                    break;
                                }
                                
                                cycleChannelsTimer.Stop();
                                CycleChannelsNext();
                                cycleChannelsTimer.Start();
                            }
                            else
                            {
                                state = ChannelState.Idle;
                            }                            
                        }
                        break;

                    case ChannelEvent.FallbackTimer:
                        if (state != ChannelState.DelayedFallback)
                        {
                            break;
                        }

                        if (fallbackChannel > 0)
                        {
                            InternalChangeChannel(fallbackChannel);
                        }
                        state = ChannelState.Idle;

                        break;


                    case ChannelEvent.CycleChannels:
                        // Clearing fallbackChannel means a Cancel that arrives before the cycle
                        // starts switches nowhere. The cycle's own fallback is set only when the 2
                        // s delay ends.
                        changeChannel = 0;
                        fallbackChannel = 0;

                        changeChannelTimer.Stop();
                        fallbackTimer.Stop();
                        cycleChannelsTimer.Stop();

                        cycleChannelsTimer.Interval = (double)list[1];

                        uint[] channels = (uint[])list[0];

                        if(channels.Length == 0)
                        {
                            state = ChannelState.Idle;
                        }
                        else
                        {

                            // Example: channels {1, 6, 11} are queued in that order and 11 is kept
                            // as the fallback. After 2 s the link moves to 1, then on each
                            // matching confirmation or accepted tick to 6 and then 11. Taking 11
                            // empties the queue and returns the machine to Idle.
                            changeChannelFallbackChannel = channels[channels.Length - 1];

                            cycleChannels = new Queue<uint>(channels.Length);
                            foreach (uint channel in channels)
                            {
                                cycleChannels.Enqueue(channel);
                            }

                            changeChannelTimer.Start();
                            state = ChannelState.DelayedCycleChannels;
                        }                        
                        break;
                    case ChannelEvent.CycleChannelsTimer:
                        if(state != ChannelState.CycleChannels)
                        {
                            break;
                        }
                        // Ticks less than 10 s after the last switch are dropped, not deferred.
                        // With a 3000 ms interval, the ticks at 3, 6 and 9 s are skipped and the
                        // 12 s tick advances. Confirmations bypass this limit.
                        if (cycleChannels != null)
                        {
                            // Only cycle if the previous cycle was done more than 10 seconds ago
                            if ((DateTime.Now - cycleChannelsLastChange).TotalMilliseconds < 1000 * 10)
                            {
                                break;
                            }

                            CycleChannelsNext();
                        }
                        else
                        {
                            state = ChannelState.Idle;
                        }                        
                        break;

                    case ChannelEvent.Cancel:
                        // changeChannel is cleared but fallbackChannel is left in place, because
                        // the DelayedCancel branch reads it once the delay ends.
                        changeChannel = 0;

                        changeChannelTimer.Stop();
                        fallbackTimer.Stop();
                        cycleChannels = null;
                        cycleChannelsTimer.Stop();

                        changeChannelTimer.Start();
                        state = ChannelState.DelayedCancel;

                        break;
                }
            }
        }

        /// <summary>
        /// Returns immediately, since the switch runs on a new thread. Every caller already holds
        /// changeChannelSync, so setting currentChannel to null needs no separate lock.
        /// </summary>
        private void InternalChangeChannel(uint channel)
        {
            currentChannel = null;

            Thread thread = new Thread(delegate ()
            {
                WifiControl.ChangeChannel(channel, OnChangeChannelDone);
            });
            thread.Start();
        }
        
        /// <summary>
        /// Runs on the thread WifiControl calls back on, so it takes the lock before publishing the
        /// channel.
        /// </summary>
        private void OnChangeChannelDone(uint channel)
        {
            lock(changeChannelSync)
            {
                currentChannel = channel;
            }
        }

        /// <summary>
        /// Each Elapsed handler only turns its timer into an event, so all state changes pass
        /// through the lock in channelEvent.
        /// </summary>
        private void changeChannelTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            channelEvent(ChannelEvent.SetChannelTimer);
        }
        private void fallbackTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            channelEvent(ChannelEvent.FallbackTimer);
        }

        private void cycleChannelsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            channelEvent(ChannelEvent.CycleChannelsTimer);
        }

        /// <summary>
        /// Every caller holds the lock and has a non-empty queue. It dequeues and switches, stamps
        /// the time used by the 10 s limit, and ends the cycle once the last channel has been
        /// taken.
        /// </summary>
        private void CycleChannelsNext()
        {
            uint cycleChannel = cycleChannels.Dequeue();
            InternalChangeChannel(cycleChannel);
            cycleChannelsLastChange = DateTime.Now;

            if (cycleChannels.Count <= 0)
            {
                cycleChannelsTimer.Stop();
                cycleChannels = null;
                state = ChannelState.Idle;
            }
        }
    }
}
