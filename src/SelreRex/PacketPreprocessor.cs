/*
 * Holds a window of the ten most recent 40-byte packets and derives new packets from them.
 * pushPacket copies each incoming packet to the end of the list and drops the front, so index 9 is
 * always the newest and index 0 the oldest. The list starts full of zero packets, so these indexes
 * exist before any push. interpolate builds in-between packets by linear interpolation of
 * big-endian 16-bit fields, and fillEEGBuffer returns a copy with cumulative offsets subtracted
 * from the two EEG values. The methods that build packets return new arrays and leave their inputs
 * unchanged.
 */
using System;
using System.Collections.Generic;

namespace SelreRex
{
    //Takes the underlying 10-packets-late input binary data, and does the required smoothing for decompressing the other packets.
    //Also is the conduit through which EEG data should travel for offset-correction purposes
    class PacketPreprocessor
    {
        /// <summary>
        /// Public, so callers can read it directly; pushPacket and Smooth lock on this list object.
        /// </summary>
        public List<byte[]> ppbuf;

        public const int OUTPUT_BUFFER_BYTES = 40;

        public const int PREPROCESSOR_BUFFER_SIZE = 10;

        private int received_packets;

        public PacketPreprocessor()
        {
            RecreatePpbuf();
        }

        public void RecreatePpbuf()
        {
            // Replaces the list with ten zero-filled packets and discards all received history.
            ppbuf = new List<byte[]>();

            for (int i = 0; i < PREPROCESSOR_BUFFER_SIZE; i++)
            {
                byte[] zero = new byte[OUTPUT_BUFFER_BYTES];

                Array.Clear(zero, 0, OUTPUT_BUFFER_BYTES);

                ppbuf.Add( zero );

            }




        }





        /// <summary>
        /// Only the first 40 bytes are kept, and a shorter buffer makes Array.Copy throw. The copy
        /// means later changes to the caller's buffer do not reach the window.
        /// </summary>
        public void pushPacket(byte[] packetBuffer)
        {

            byte[] newpacket = new byte[OUTPUT_BUFFER_BYTES];
            Array.Copy(packetBuffer, newpacket, OUTPUT_BUFFER_BYTES);

            lock (ppbuf)
            {
                // Adding before RemoveAt(0) keeps the count at exactly ten.
                ppbuf.Add(newpacket);
                ppbuf.RemoveAt(0);
            }
            received_packets++;

        }

        //a = msb
        //b = lsb
        //usesamples  3 - average last 3 adc samples, none before then.
        void Smooth(int a, int b, int usesamples)
        {
            lock (ppbuf)
            {
                int bigsum = 0;

                // Averages the 16-bit value at bytes a (high) and b (low) over the newest
                // usesamples packets and writes the result into the newest packet; 100, 110 and
                // 120 with usesamples 3 give 110. usesamples must be 1..10: 0 divides by zero, and
                // more than 10 indexes below 0. Integer division truncates.
                for (int i = PREPROCESSOR_BUFFER_SIZE - usesamples; i < PREPROCESSOR_BUFFER_SIZE; i++)
                {
                    bigsum += (ppbuf[i][a] * 256) + ppbuf[i][b];
                }

                bigsum /= usesamples;

                ppbuf[9][a] = (byte)(bigsum >> 8);
                ppbuf[9][b] = (byte)(bigsum & 0x00FF);
            }
        }

        /// <summary>
        /// True only when the list holds exactly ten entries and none is null.
        /// </summary>
        public bool isPpbufValid()
        {
            if (ppbuf.Count != PREPROCESSOR_BUFFER_SIZE)
            {
                return false;
            }

            for (int i = 0; i < ppbuf.Count; i++)
            {
                if (ppbuf[i] == null)
                {

                    return false;
                }
            }

            return true;
        }



        //get the verbatim packet from a circular buffer 10 packets ago
        public byte[] getLastPacket()
        {
            // Index 9 holds the packet most recently passed to pushPacket, the same array
            // getSmoothedPacket returns; callers get the stored array, not a copy.
            return ppbuf[9];
        }

        //Used to fill the compiled motion information for the 9 unaccounted-for motion packets between each fullsample
        public byte[] interpolate_single(byte[] orig, byte[] dest, int pos, int maxpos, int location1, int location2)
        {
            byte[] newpacket = new byte[OUTPUT_BUFFER_BYTES];
            Array.Copy(orig, newpacket, OUTPUT_BUFFER_BYTES);

            int from = orig[location1] * 256 + orig[location2];
            int to = dest[location1] * 256 + dest[location2];

            // Uses the fraction (pos+1)/maxpos, so pos = maxpos-1 yields the dest value. From 1000
            // to 2000 with pos 4 and maxpos 10 this gives 1500. The result is truncated toward
            // zero, and maxpos must not be 0.
            int newval = (int)(from + (to - from) * ((float)(pos + 1) / maxpos));

            newpacket[location1] = (byte)(newval >> 8);
            newpacket[location2] = (byte)(newval & 0x00ff);

            return newpacket;


        }



        public byte[] interpolate(byte[] orig, byte[] dest, int pos, int maxpos)
        {
            byte[] newpacket = new byte[OUTPUT_BUFFER_BYTES];
            Array.Copy(orig, newpacket, OUTPUT_BUFFER_BYTES);

            // Each call copies the previous result and replaces one field, so all listed pairs end
            // up interpolated, while bytes 29-30 and 33-39 keep their orig values.
            newpacket = interpolate_single(orig, dest, pos, maxpos, 1, 2);//EEG L
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 3, 4);//EEG R
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 5, 6);//X
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 7, 8);//Y

            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 9, 10);//Z

            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 11, 12);//NASAL
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 13, 14);//NOISE
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 15, 16);//Material Displacement
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 17, 18);//Body Impedance
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 19, 20);
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 21, 22);
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 23, 24);
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 25, 26);
            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 27, 28);


            newpacket = interpolate_single(newpacket, dest, pos, maxpos, 31, 32);




            // Byte 0 marks every generated packet as type 10.
            newpacket[0] = 10;

            return newpacket;
        }


        public byte[] getSmoothedPacket()
        {
            return ppbuf[9];

        }
        //NASAL - UNSMOOTHED (MECHANICAL)
        //NOISE - UNSMOOTHED (MECHANICAL)
        //OX_RED COME FROM ADC - UNSMOOTHED
        //PPG COMES FROM ADC - UNSMOOTHED
        //BODY IMPEDANCE IS SMOOTHED - MECH
        //material displacement is unsmooothed mech

        //naSAL: 11, 12
        //noise: 13, 14
        //ox_red: 23,24
        //ppg: 27,28

        //smooth_impedance: 17,18
        //mech_disp: 15,16

        internal byte[] fillEEGBuffer(byte[] rxbuf, int p, int[,] EEGOffsets)
        {

            byte[] newpacket = new byte[rxbuf.Length];
            Array.Copy(rxbuf, newpacket, rxbuf.Length);

            int leftEEG = rxbuf[1] * 256 + rxbuf[2];
            int rightEEG = rxbuf[3] * 256 + rxbuf[4];


            int right_offset = 0;
            int left_offset = 0;


            // Marks the copy as packet type 7.
            newpacket[0] = 0x07;

            // p selects how many rows of EEGOffsets are subtracted: p = 5 uses row 0, each lower p
            // adds one more row, and p = 0 uses rows 0..5; any other p leaves the values
            // unchanged. Column 0 is left and column 1 is right. Example: p = 4 with left offsets
            // 10 and 20 turns a left value of 1000 into 970.
            if (p == 5)
            {
                left_offset -= EEGOffsets[0, 0];
                right_offset -= EEGOffsets[0, 1];
            }

            if (p == 4)
            {
                left_offset -= EEGOffsets[0, 0];
                right_offset -= EEGOffsets[0, 1];

                left_offset -= EEGOffsets[1, 0];
                right_offset -= EEGOffsets[1, 1];
            }

            if (p == 3)
            {
                left_offset -= EEGOffsets[0, 0];
                right_offset -= EEGOffsets[0, 1];

                left_offset -= EEGOffsets[1, 0];
                right_offset -= EEGOffsets[1, 1];

                left_offset -= EEGOffsets[2, 0];
                right_offset -= EEGOffsets[2, 1];
            }

            if (p == 2)
            {
                left_offset -= EEGOffsets[0, 0];
                right_offset -= EEGOffsets[0, 1];

                left_offset -= EEGOffsets[1, 0];
                right_offset -= EEGOffsets[1, 1];

                left_offset -= EEGOffsets[2, 0];
                right_offset -= EEGOffsets[2, 1];

                left_offset -= EEGOffsets[3, 0];
                right_offset -= EEGOffsets[3, 1];
            }

            if (p == 1)
            {
                left_offset -= EEGOffsets[0, 0];
                right_offset -= EEGOffsets[0, 1];

                left_offset -= EEGOffsets[1, 0];
                right_offset -= EEGOffsets[1, 1];

                left_offset -= EEGOffsets[2, 0];
                right_offset -= EEGOffsets[2, 1];

                left_offset -= EEGOffsets[3, 0];
                right_offset -= EEGOffsets[3, 1];

                left_offset -= EEGOffsets[4, 0];
                right_offset -= EEGOffsets[4, 1];
            }


            if (p == 0)
            {
                left_offset -= EEGOffsets[0, 0];
                right_offset -= EEGOffsets[0, 1];

                left_offset -= EEGOffsets[1, 0];
                right_offset -= EEGOffsets[1, 1];

                left_offset -= EEGOffsets[2, 0];
                right_offset -= EEGOffsets[2, 1];

                left_offset -= EEGOffsets[3, 0];
                right_offset -= EEGOffsets[3, 1];

                left_offset -= EEGOffsets[4, 0];
                right_offset -= EEGOffsets[4, 1];

                left_offset -= EEGOffsets[5, 0];
                right_offset -= EEGOffsets[5, 1];
            }



            int rr = rightEEG + right_offset;
            int ll = leftEEG + left_offset;


            // Written back high byte first. Values outside 0..65535 wrap in the byte casts, so -5
            // becomes 0xFF, 0xFB.
            newpacket[1] = (byte)(ll >> 8);
            newpacket[2] = (byte)(ll & 0x00FF);
            newpacket[3] = (byte)(rr >> 8);
            newpacket[4] = (byte)(rr & 0x00FF);

            return newpacket;
        }
    }
}
