/*
 * Tracks whether samples keep arriving and, when enabled, starts a search for the transmitter
 * after a silence. The caller stamps lastsample_datetime on each sample and calls Poll. A gap
 * longer than max_silence_ms starts a search, and Poll returns true only while a search runs and
 * no sample has arrived since it began.
 */
using System;

namespace SelreRex
{
    class FHSS
    {
        public bool enabled;
        /// <summary>
        /// The caller stamps this on each sample; its default value makes the first enabled Poll
        /// see a very large gap.
        /// </summary>
        public DateTime lastsample_datetime = new DateTime();

        public DateTime findtransmitterstart_datetime = new DateTime();
        public bool finding_transmitter = false;

        /// <summary>
        /// The test is strictly greater, so with whole-millisecond truncation a gap must reach 101
        /// ms to start a search.
        /// </summary>
        public const int max_silence_ms = 100;

        public FHSS()
        {
        }

        public void FindTransmitterStart()
        {
            finding_transmitter = true;
            findtransmitterstart_datetime = System.DateTime.Now;
        }

        public bool Poll()
        {
            DateTime t = System.DateTime.Now;
            long lastdif_ms =
                ((t.Ticks - lastsample_datetime.Ticks) / TimeSpan.TicksPerMillisecond);
            // is FHSS enabled?
            if (enabled == true)
            {
                if (finding_transmitter == true)
                {
                    // found it?
                    if (lastsample_datetime.Ticks > findtransmitterstart_datetime.Ticks)
                    {
                        // A sample stamped after the search began ends the search, but this call
                        // still returns false.
                        finding_transmitter = false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    // regular res fix...
                    if (lastdif_ms > max_silence_ms)
                    {
                        FindTransmitterStart();
                    }
                }
            }
            return false;
        }
    }
}
