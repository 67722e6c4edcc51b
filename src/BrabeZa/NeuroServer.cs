/*
 * Turns each raw sensor packet into one space-separated text line of six values, and builds a
 * matching fixed-width text header for six signals in the EDF header layout. GetNeuroServerOutput
 * keeps state between calls, so packets must reach one instance in arrival order. It removes large
 * steps from the nasal and PPG values with running offsets. It keeps a 25-sample accelerometer
 * window whose summed axis ranges become one motion value. Every 13th call it pushes the PPG value
 * into a 10-sample window whose turning points increment a pulse count. GetHeaderString uses no
 * instance state and returns the same text on every call.
 */
using SelreRex;
using System;

namespace BrabeZa
{
    class NeuroServer
    {

        /// <summary>
        /// Pulse count, incremented each time the sampled PPG trend turns from rising to falling;
        /// nothing in this class resets it.
        /// </summary>
        int pulseval = 0;

        /// <summary>
        /// Sliding windows of the last 25 raw accelerometer axis values, oldest at index 0. They
        /// start as zeros, so until 25 packets have arrived those zeros take part in the min/max
        /// range.
        /// </summary>
        int[] dx, dy, dz;
        const int ACCEL_DIFF_LEN = 25;

        /// <summary>
        /// All windows start zero-filled; the PPG window holds 10 entries, and it gains one entry
        /// per 13 calls.
        /// </summary>
        public NeuroServer()
        {
            dx = new int[ACCEL_DIFF_LEN];
            dy = new int[ACCEL_DIFF_LEN];
            dz = new int[ACCEL_DIFF_LEN];
            oxy_ir_ac_buf = new int[10];
        }

        /// <param name="values">an array to slide</param>
        void Slide(ref int[] values)
        {
            // Shifts every element one place toward index 0 and drops the first. The last slot
            // keeps its old value until the caller overwrites it, so {1,2,3} becomes {2,3,3}. An
            // empty or one-element array is left unchanged.
            for (int i = 0; i < values.Length - 1; i++)
            {
                values[i] = values[i + 1];
            }
        }

        int[] oxy_ir_ac_buf;
        /// <summary>
        /// int.MinValue marks "no sample yet", so the first call only records the value instead of
        /// comparing it. Both *_last fields store the raw value, before any offset is added.
        /// </summary>
        int oxy_ir_ac_last = int.MinValue;
        int nasal_l_last = int.MinValue;
        /// <summary>
        /// Running offsets that accumulate the negated size of every detected jump; they are added
        /// to every later output value.
        /// </summary>
        int nasal_l_add = 0;
        int oxy_ir_ac_lastdir = 0;
        int oxy_ir_ac_add = 0;

        /// <summary>
        /// Cycles 1..12 and then 0, so the PPG window is updated on the 13th, 26th, 39th call and
        /// so on.
        /// </summary>
        int oxy_counter = 0;

        /// <summary>
        /// The buffer must hold at least 29 bytes. Every 16-bit value is read high byte first.
        /// </summary>
        public string GetNeuroServerOutput(byte[] buf)
        {

            oxy_counter++;
            if (oxy_counter > 12)
            {
                oxy_counter = 0;
            }

            // The big-endian value minus 32768 maps unsigned 0..65535 onto -32768..32767, so bytes
            // 0x80, 0x00 give 0.
            int leftEEG = (buf[1] * 256) + buf[2] - 32768;
            int rightEEG = (buf[3] * 256) + buf[4] - 32768;
            int nasalT = (buf[11] * 256) + buf[12];

            // A change of more than 200 counts between consecutive raw samples is treated as a
            // jump and subtracted into nasal_l_add, so the output carries on from where it was.
            // Example: raw goes from 1000 to 1500 with offset 0, the offset becomes -500 and the
            // output stays 1000; a later raw 1510 then gives 1010. Changes of 200 or less pass
            // through unchanged.
            if (nasal_l_last > int.MinValue)
            {
                int delta = Math.Abs(nasalT - nasal_l_last);

                if (delta > 200)
                {
                    nasal_l_add -= (nasalT - nasal_l_last);
                }

                nasal_l_last = nasalT;
                nasalT += nasal_l_add;
            }
            else
            {
                nasal_l_last = nasalT;
            }





            // PPG from bytes 27-28 gets the same step removal, using its own last value and its
            // own offset.
            int PPG = (buf[27] * 256) + buf[28];

            if (oxy_ir_ac_last > int.MinValue)
            {
                int delta = Math.Abs(PPG - oxy_ir_ac_last);

                if (delta > 200)
                {
                    oxy_ir_ac_add -= (PPG - oxy_ir_ac_last);
                }

                oxy_ir_ac_last = PPG;
                PPG += oxy_ir_ac_add;
            }
            else
            {
                oxy_ir_ac_last = PPG;
            }

            // Runs only on every 13th call, so the window holds corrected PPG values spaced 13
            // packets apart.
            if (oxy_counter == 0)
            {
                Slide(ref oxy_ir_ac_buf);
                oxy_ir_ac_buf[oxy_ir_ac_buf.Length - 1] = PPG;

                // The sum of successive differences telescopes to newest minus oldest; a window
                // running from 500 up to 560 gives 60.
                int acdiffsum = 0;

                for (int i = 1; i < oxy_ir_ac_buf.Length; i++)
                {
                    int diff = oxy_ir_ac_buf[i] - oxy_ir_ac_buf[i - 1];
                    acdiffsum += diff;
                }

                // A sum above 30 counts as rising (1) and a sum below 30 as falling (-1); exactly
                // 30 leaves 0.
                int mydir = 0;

                if (acdiffsum > 30)
                {
                    mydir = 1;
                }

                if (acdiffsum < 30)
                {
                    mydir = -1;
                }


                // A change from rising straight to falling counts as one peak. A 0 in between
                // breaks the pair, because lastdir is overwritten on each update.
                if (mydir == -1 && oxy_ir_ac_lastdir == 1)
                {
                    pulseval++;
                }

                oxy_ir_ac_lastdir = mydir;
            }




            // Accelerometer axes from bytes 5-10 are stored raw, as unsigned values with no
            // centring.
            Slide(ref dx);
            Slide(ref dy);
            Slide(ref dz);

            dx[dx.Length - 1] = (buf[5] * 256) + buf[6];
            dy[dy.Length - 1] = (buf[7] * 256) + buf[8];
            dz[dz.Length - 1] = (buf[9] * 256) + buf[10];

            int min_dx = int.MaxValue;
            int max_dx = int.MinValue;
            int min_dy = int.MaxValue;
            int max_dy = int.MinValue;
            int min_dz = int.MaxValue;
            int max_dz = int.MinValue;


            for (int i = 0; i < dx.Length; i++)
            {
                min_dx = Math.Min(min_dx, dx[i]);
                max_dx = Math.Max(max_dx, dx[i]);

                min_dy = Math.Min(min_dy, dy[i]);
                max_dy = Math.Max(max_dy, dy[i]);

                min_dz = Math.Min(min_dz, dz[i]);
                max_dz = Math.Max(max_dz, dz[i]);
            }

            // Sum of the three axis ranges over the window; ranges of 40, 10 and 5 give 55. A
            // still sensor gives 0 once the window has filled.
            int dxyz = Math.Abs(max_dx - min_dx) + Math.Abs(max_dy - min_dy)
                + Math.Abs(max_dz - min_dz);


            // spo2 is passed through raw from bytes 19-20, with no step removal.
            int spo2 = (buf[19] * 256) + buf[20];


            // Builds "! ", then packet byte 0, the fixed count 6, then left EEG, right EEG,
            // corrected PPG, spo2, motion and corrected nasal value, each separated by one space.
            return "! " + buf[0] + " 6 " + leftEEG + " " + rightEEG + " " + PPG + " " + spo2 + " " + dxyz + " " + nasalT;

        }

        /// <summary>
        /// The per-signal part is grouped by field, not by signal: all labels first, then all
        /// transducers, and so on, as the EDF header needs. PadRight only pads, so a value longer
        /// than its width would shift every later field.
        /// </summary>
        public string GetHeaderString()
        {
            var signals = new EDFSignal[6];
            for (int i = 0; i < signals.Length; i++)
            {
                signals[i] = new EDFSignal();
            }


            // Field widths used are label 16, transducer 80, dimension, limits and sample count 8
            // each, prefiltering 80 and reserved 32.
            signals[0].label = "EEG L".PadRight(16, ' ');
            signals[0].transducer = "Ag/AgCl Electrode".PadRight(80, ' ');
            signals[0].physical_dimension = "uV".PadRight(8, ' ');
            signals[0].physical_minimum = "-494".PadRight(8, ' ');
            signals[0].physical_maximum = "494".PadRight(8, ' ');
            signals[0].digital_minimum = "-8192".PadRight(8, ' ');
            signals[0].digital_maximum = "8192".PadRight(8, ' ');
            signals[0].prefiltering = "HP:0.1Hz LP:75Hz".PadRight(80, ' ');
            signals[0].samples_in_data_record = "256".PadRight(8, ' ');
            signals[0].reserved = "".PadRight(32, ' ');


            // EEG R reuses every field of EEG L except the label. Signals 3 to 5 below likewise
            // copy everything but label and transducer from signal 2, which is 0..1023 with 256
            // samples per record.
            signals[1].label = "EEG R".PadRight(16, ' ');
            signals[1].transducer = signals[0].transducer;
            signals[1].physical_dimension = signals[0].physical_dimension;
            signals[1].physical_minimum = signals[0].physical_minimum;
            signals[1].physical_maximum = signals[0].physical_maximum;
            signals[1].digital_minimum = signals[0].digital_minimum;
            signals[1].digital_maximum = signals[0].digital_maximum;
            signals[1].prefiltering = signals[0].prefiltering;
            signals[1].samples_in_data_record = signals[0].samples_in_data_record;
            signals[1].reserved = signals[0].reserved;

            signals[2].label = "Pulse".PadRight(16, ' ');
            signals[2].transducer = "PPG".PadRight(80, ' ');
            signals[2].physical_dimension = "none".PadRight(8, ' ');
            signals[2].physical_minimum = "0".PadRight(8, ' ');
            signals[2].physical_maximum = "1023".PadRight(8, ' ');
            signals[2].digital_minimum = "0".PadRight(8, ' ');
            signals[2].digital_maximum = "1023".PadRight(8, ' ');
            signals[2].prefiltering = "none".PadRight(80, ' ');
            signals[2].samples_in_data_record = "256".PadRight(8, ' ');
            signals[2].reserved = "".PadRight(32, ' ');

            signals[3].label = "NOISE".PadRight(16, ' ');
            signals[3].transducer = "Sound sensor".PadRight(80, ' ');                        
            signals[3].physical_dimension = signals[2].physical_dimension;
            signals[3].physical_minimum = signals[2].physical_minimum;
            signals[3].physical_maximum = signals[2].physical_maximum;
            signals[3].digital_minimum = signals[2].digital_minimum;
            signals[3].digital_maximum = signals[2].digital_maximum;
            signals[3].prefiltering = signals[2].prefiltering;
            signals[3].samples_in_data_record = signals[2].samples_in_data_record;
            signals[3].reserved = signals[2].reserved;


            signals[4].label = "dXYZ".PadRight(16, ' ');
            signals[4].transducer = "Accelerometer".PadRight(80, ' ');
            signals[4].physical_dimension = signals[2].physical_dimension;
            signals[4].physical_minimum = signals[2].physical_minimum;
            signals[4].physical_maximum = signals[2].physical_maximum;
            signals[4].digital_minimum = signals[2].digital_minimum;
            signals[4].digital_maximum = signals[2].digital_maximum;
            signals[4].prefiltering = signals[2].prefiltering;
            signals[4].samples_in_data_record = signals[2].samples_in_data_record;
            signals[4].reserved = signals[2].reserved;


            signals[5].label = "Nasal".PadRight(16, ' ');
            signals[5].transducer = "Thermistors".PadRight(80, ' ');
            signals[5].physical_dimension = signals[2].physical_dimension;
            signals[5].physical_minimum = signals[2].physical_minimum;
            signals[5].physical_maximum = signals[2].physical_maximum;
            signals[5].digital_minimum = signals[2].digital_minimum;
            signals[5].digital_maximum = signals[2].digital_maximum;
            signals[5].prefiltering = signals[2].prefiltering;
            signals[5].samples_in_data_record = signals[2].samples_in_data_record;
            signals[5].reserved = signals[2].reserved;


            // The fixed leading block is followed by the signal count, padded to four characters.
            string s = "0       58/12/2018 10:58:14                                                             Startdate 12-Jan-2018 [SeldaRel]                                                12.01.1810.58.15512                                                 -1      1       " + signals.Length.ToString().PadRight(4, ' ');

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].label;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].transducer;
            }


            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].physical_dimension;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].physical_minimum;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].physical_maximum;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].digital_minimum;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].digital_maximum;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].prefiltering;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].samples_in_data_record;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                s += signals[i].reserved;
            }






            return s;
        }
    }
}
