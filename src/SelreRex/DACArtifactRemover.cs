namespace SelreRex
{
    /// <summary>
    /// State belongs to one sample location and one pair of packet types, so each channel needs its
    /// own instance.
    /// </summary>
    class DACArtifactRemover
    {
        bool glitch_on = false;

        bool was_glitch_on = false;

        int priorSampleValue = 0;
        int lastSampleValue = 0;
        int glitch_magnitude = 0;
        int packetType1, packetType2, oMSB, oLSB;

        /*
         * Used to detect and remove DAC glitches aka step artifacts
         * 
         * changed       : Detector for whether the LED state crossed a DAC threshold with the last firmware send change
         * buffer        : Pointer to the buffer that is to be processed
         * packet_type   : The firmware-reported packet type for this packet
         * 
         * packet_type_1 : The packet type that should be processed together with packet type 2
         * packet_type_2 : The packet type that should be processed together with packet type 1
         * 
         * o_MSB         : The MSB location of the 16-bit sample to be processed
         * o_LSB         : The LSB location of the 16-bit sample to be processed
         */


        public DACArtifactRemover(int _packetType1, int _packetType2, int _oMSB, int _oLSB)
        {
            packetType1 = _packetType1;
            packetType2 = _packetType2;
            oMSB = _oMSB;
            oLSB = _oLSB;

        }





        /// <summary>
        /// While DAC_changed stays true, subtracts the step measured on the first matching packet
        /// of the glitch. Example: with the last value at 1000 and a glitch packet reading 1300,
        /// the magnitude is 300 and the output is 1000, and a following 1310 outputs 1010. Other
        /// packet types only update glitch_on.
        /// </summary>
        public void RemoveArtifacts(bool DAC_changed, byte[] buf, int packet_type)
        {

            if (DAC_changed)
            {
                glitch_on = true;

                // Captured only when a glitch starts, so the reference is the last value before
                // the step.
                if (!was_glitch_on)
                {
                    priorSampleValue = lastSampleValue;
                }
            }
            else
            {
                glitch_on = false;
            }

            if (packet_type == packetType1 || packet_type == packetType2)
            {
                if (glitch_on)
                {
                    if (!was_glitch_on)
                    {
                        glitch_magnitude = (buf[oMSB] * 256 + buf[oLSB]) - priorSampleValue;
                    }

                    int sample = (buf[oMSB] * 256 + buf[oLSB]);
                    sample -= glitch_magnitude;
                    buf[oMSB] = (byte)(sample >> 8);
                    buf[oLSB] = (byte)(sample & 0x00FF);


                }

                // Updated only for matching packet types, so the step is measured on the first
                // matching packet even if the flag rose during another type.
                was_glitch_on = glitch_on;
                // Stores the corrected value, so the next glitch is measured against the cleaned
                // signal.
                lastSampleValue = buf[oMSB] * 256 + buf[oLSB];
            }

        }
    }
}
