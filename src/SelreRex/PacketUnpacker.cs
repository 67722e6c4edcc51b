/*
 * Converts raw sensor packets into a fixed 40-byte output frame, with the byte layout of each
 * packet chosen by the counter in byte 0. UnpackBuffer and UnpackBuffer_previous both write into
 * one shared rxbuf and return that same array. Each call therefore overwrites what the previous
 * call wrote, fields this packet does not carry keep their last values, and a caller that keeps a
 * frame must copy it before the next call. Sound pressure, button states, dark level and body
 * temperature are built up across several packets through fields. UnpackEEGData separately decodes
 * twelve signed 6-bit EEG values from bytes 14..23.
 */
namespace SelreRex
{
    internal class PacketUnpacker
    {
        /// <summary>
        /// Size of the output frame; index 39, the highest written, holds temperature and button
        /// bits.
        /// </summary>
        public const int OUTPUT_BUFFER_BYTES = 40;

        /// <summary>
        /// Allocated once and reused by every unpack call.
        /// </summary>
        byte[] rxbuf = new byte[OUTPUT_BUFFER_BYTES];

        int wDacVal_ac_red;
        int wDacVal_ac_ir;

        int wOldDacVal_ac_red;
        int wOldDacVal_ac_ir;
        int wOldDacVal_nasal_r;
        int bodytemp;
        int soundpressure;
        int wDacVal_nasal_r;

        int dark_dc;
        int dark_ac;
        int dummy;

        bool button1;
        bool button2;
        bool button3;

        DACArtifactRemover R_dacArtifactRemover;
        DACArtifactRemover IR_dacArtifactRemover;
        DACArtifactRemover nasalL_dacArtifactRemover;
        DACArtifactRemover nasalR_dacArtifactRemover;

        public PacketUnpacker()
        {
            R_dacArtifactRemover    =   new DACArtifactRemover(2, 5, 15, 16);
            IR_dacArtifactRemover   =   new DACArtifactRemover(1, 4, 17, 18);
            nasalL_dacArtifactRemover = new DACArtifactRemover(1, 4, 11, 12);
            nasalR_dacArtifactRemover = new DACArtifactRemover(2, 5, 13, 14);

            button1         =   false;
            button2         =   false;
            button3         =   false;
        }

        /// <summary>
        /// Joins two bytes, keeps the top 12 bits and sign-extends. Example: 0xFF,0xF0 gives 4095,
        /// which becomes -1, and 0x80,0x00 gives 2048, which becomes -2048.
        /// </summary>
        public int Accel_fixdata_12bit(byte p, byte p2)
        {
            int p1 = p * 256 + p2;
            p1 >>= 4;
            if (p1 > 2047) p1 = -4096 + p1;
            return p1;
        }

        /// <summary>
        /// Same sign extension for a value the caller has already brought down to 12 bits: 0..2047
        /// pass unchanged and 2048..4095 map to -2048..-1.
        /// </summary>
        public int Accel_fixdata_12bit(int q1)
        {
            if (q1 > 2047) q1 = -4096 + q1;
            return q1;
        }

        /// <summary>
        /// Reads a big-endian signed 16-bit value, divides it by 8 truncating toward zero, then
        /// adds 512: 0x7F,0xFF gives 4095+512=4607, and 0xFF,0xF8 (-8) gives -1+512=511.
        /// </summary>
        public int ADS_fixdata_16bit(byte p, byte p2)
        {
            int p1 = p * 256 + p2;
            if (p1 >= 32768) p1 -= 65536;
            p1 /= 8;
            p1 += 512;
            return p1;
        }

        public bool isButton1()
        {
            return button1;
        }

        public bool isButton2()
        {
            return button2;
        }

        public bool isButton3()
        {
            return button3;
        }

        public byte[] UnpackBuffer(byte[] buf)
        {
            // Counter modulo 9 gives a frame number of 1..9; byte_mod3 picks which channel the
            // packet carries and byte_mod9 picks sub-fields in a nine-packet cycle. For example,
            // buf[0]=14 gives mod9 5, mod3 2 and rxbuf[0]=6.
            rxbuf[0]    = (byte)(((buf[0]) % 9) + 1);

            byte byte_mod3 = (byte)((buf[0]) % 3);
            byte byte_mod9 = (byte)((buf[0]) % 9);

            /* Ignore sampling rate for this server component. No use. */

            rxbuf[1]    =   buf[1];
            rxbuf[2]    =   buf[2];
            int ReceiveBufReadRed = (rxbuf[1] * 256 + rxbuf[2]);

            rxbuf[3]    =   buf[3];
            rxbuf[4]    =   buf[4];
            int ReceiveBufReadIR = (rxbuf[3] * 256 + rxbuf[4]);

            // Red and IR are read as signed 16-bit and offset by 32768 into unsigned form: 0xFFFF
            // (-1) becomes 0x7FFF, 0x8000 becomes 0, and 0 becomes 0x8000.
            if (ReceiveBufReadRed > 32767)
                ReceiveBufReadRed -= 65536;
            if (ReceiveBufReadIR > 32767)
                ReceiveBufReadIR -= 65536;

            ReceiveBufReadRed += 32768;
            ReceiveBufReadIR += 32768;

            rxbuf[1] = (byte)(ReceiveBufReadRed >> 8);
            rxbuf[2] = (byte)(ReceiveBufReadRed & 0xff);
            rxbuf[3] = (byte)(ReceiveBufReadIR >> 8);
            rxbuf[4] = (byte)(ReceiveBufReadIR & 0xff);

            // Three 12-bit axes are packed in bytes 5..9: X is byte 5 plus the high nibble of byte
            // 6, Y is the low nibble of byte 6 plus byte 7, and Z is byte 8 plus the high nibble
            // of byte 9.
            int ReceiveBufReadX = (buf[5] << 4) + (byte)(buf[6] >> 4);
            int ReceiveBufReadY = ((buf[6] & 0x0f) << 8) + buf[7];
            int ReceiveBufReadZ = (buf[8] << 4) + (byte)(buf[9] >> 4);
            // Sign-extended and offset by 2048, so each axis lands in 0..4095; a raw 0xFFF is -1
            // and becomes 2047.
            ReceiveBufReadX = Accel_fixdata_12bit(ReceiveBufReadX) + 2048;
            ReceiveBufReadY = Accel_fixdata_12bit(ReceiveBufReadY) + 2048;
            ReceiveBufReadZ = Accel_fixdata_12bit(ReceiveBufReadZ) + 2048;

            rxbuf[5] = (byte)(ReceiveBufReadX >> 8);
            rxbuf[6] = (byte)(ReceiveBufReadX & 255);
            rxbuf[7] = (byte)(ReceiveBufReadY >> 8);
            rxbuf[8] = (byte)(ReceiveBufReadY & 255);
            rxbuf[9] = (byte)(ReceiveBufReadZ >> 8);
            rxbuf[10] = (byte)(ReceiveBufReadZ & 255);

            switch (byte_mod3)
            {
                case 0:     // Ambient: IR
                    // Ten bits, from the low nibble of byte 9 and the top six bits of byte 10, at
                    // most 15*64+63=1023; it shares byte 9 with the Z axis.
                    int wDacVal_IR =                    (buf[9] & 0x0f) * 64         +   (buf[10] >> 2);
                    rxbuf[11]                       =   (byte)(wDacVal_IR >> 8);
                    rxbuf[12]                       =   (byte)(wDacVal_IR & 255);
                    // Ten bits: the low two bits of byte 10 above byte 11.
                    int wAcVal_IR                   =   (((buf[10] & 3) * 256) + buf[11]);
                    
                    rxbuf[27]                       =   (byte)(wAcVal_IR >> 8);
                    rxbuf[28]                       =   (byte)(wAcVal_IR & 255);
                    // sync bit 13
                    int b13val = (buf[12] * 4) + (buf[13] >> 6);
                    rxbuf[17]   =   (byte)(b13val >> 8);
                    rxbuf[18]   =   (byte)(b13val & 255);

                    switch (byte_mod9)
                    {
                        case 0: // body temperature
                            // Bits 1..5 of byte 13 go to the low five bits of rxbuf[39]; the top
                            // three bits there are set from the buttons at the end of the call.
                            int rawBTemp = ((buf[13] >> 1) & 0x1f);
                            rxbuf[39]   =   (byte)(rawBTemp & 0x1f);
                            break;
                        case 3: // hdsensor: spo2 cal constants
                            break;
                        case 6: // hdsensor: spo2 cal constants, crc
                            break;
                    }
                    break;
                case 1:     // Ambient: Red
                    int wDacVal_Red =                   (buf[9] & 0x0f) * 64     +   (buf[10] >> 2);
                    rxbuf[13]                       =   (byte)(wDacVal_Red >> 8);
                    rxbuf[14]                       =   (byte)(wDacVal_Red & 255);
                    int wAcVal_Red                  =   (((buf[10] & 3) * 256) + buf[11]);

                    rxbuf[25]                       =   (byte)(wAcVal_Red >> 8);
                    rxbuf[26]                       =   (byte)(wAcVal_Red & 255);
                    // sync bit 13
                    int b13valRed = (buf[12] * 4) + (buf[13] >> 6);
                    rxbuf[15]   =   (byte)(b13valRed >> 8);
                    rxbuf[16]   =   (byte)(b13valRed & 255);
                    // Sound pressure is a 10-bit value built over two packet kinds. Mod3-1 packets
                    // replace its upper five bits with bits 1..5 of byte 13 shifted to bits 5..9,
                    // keeping the lower five. Mod3-2 packets fill the lower five and publish it.
                    soundpressure &= 0x1f;
                    soundpressure += ((buf[13] & 0x3e) << 4);
                    break;
                case 2:     // remaining
                    switch (byte_mod9)
                    {
                        case 2: // Ambient: Nasal-L
                            // Same ten bits as the DAC values above, only computed as a whole then
                            // shifted: 0x0F,0xFF gives 4095>>2=1023.
                            int wDacVal_NasalL = ((buf[9] & 0x0f) * 256 + buf[10]) >> 2;
                            rxbuf[36]   =   (byte)(wDacVal_NasalL >> 8);
                            rxbuf[37]   =   (byte)(wDacVal_NasalL & 255);
                            break;
                        case 5: // Ambient: Red
                            int ambientRed = ((buf[9] & 0x0f) * 256 + buf[10]) >> 2;
                            rxbuf[23]   =   (byte)(ambientRed >> 8);
                            rxbuf[24]   =   (byte)(ambientRed & 255);
                            break;
                        case 8: // Ambient: IR
                            int ambientIr = ((buf[9] & 0x0f) * 256 + buf[10]) >> 2;
                            rxbuf[21]   =   (byte)(ambientIr >> 8);
                            rxbuf[22]   =   (byte)(ambientIr & 255);
                            break;
                    }
                    soundpressure &= 992; //0x3E0
                    soundpressure += ((buf[13] & 0x3e) >> 1);
                    rxbuf[19]   =   (byte)(soundpressure >> 8);
                    rxbuf[20]   =   (byte)(soundpressure & 255);
                    // Every mod3-2 packet also carries two 10-bit nasal values in bytes 10..13,
                    // whatever byte_mod9 is.
                    int wDacVal_Nasal_L = ((buf[10] & 3) * 256) + buf[11];
                    rxbuf[34]   =   (byte)(wDacVal_Nasal_L >> 8);
                    rxbuf[35]   =   (byte)(wDacVal_Nasal_L & 255);
                    int wDacVal_Nasal_R = (buf[12] * 4) + (buf[13] >> 6);
                    rxbuf[32]   =   (byte)(wDacVal_Nasal_R >> 8);
                    rxbuf[33]   =   (byte)(wDacVal_Nasal_R & 255);
                    break;
            }
            // One button is refreshed per packet in the nine-packet cycle: button n on mod9 n-1,
            // and a cleared bit 0 of byte 13 means pressed.
            switch(byte_mod9)
            {
                case 0: // button 1
                    button1 = ((buf[13] & 1) == 0);
                    break;
                case 1: // button 2
                    button2 = ((buf[13] & 1) == 0);
                    break;
                case 2: // button 3
                    button3 = ((buf[13] & 1) == 0);
                    break;
            }

            // Packets of at least 32 bytes copy bytes 29..31 straight through.
            if (buf.Length > 31)
            {
                rxbuf[29]                       =   buf[29];
                rxbuf[30]                       =   buf[30];
                rxbuf[31]                       =   buf[31];
            }

            // After other event (bodytemp) we know the button state
            rxbuf[39] &= 0x1F;
            // The top three bits carry buttons 1..3 as 128, 64 and 32; for example, temperature 10
            // with button 2 pressed gives 74.
            if (button1) rxbuf[39] += 128;
            if (button2) rxbuf[39] += 64;
            if (button3) rxbuf[39] += 32;
            return rxbuf;
        }

        public byte[] UnpackBuffer_previous(byte[] buf)
        {
            // Older layout with a six-packet cycle: bit 7 of the counter is dropped and rxbuf[0]
            // runs 1..6, with packets 1/4, 2/5 and 3/6 each carrying their own fields.
            rxbuf[0] = (byte)(((buf[0] & 127) % 6) + 1);

            // Ten-bit values are split as two high bits in rxbuf[1] or [3] and eight low bits in
            // [2] or [4].
            rxbuf[1] = (byte)(buf[1] >> 6);
            rxbuf[2] = (byte)(((buf[1] & 63) << 2) + (buf[2] >> 6));
            rxbuf[3] = (byte)((buf[2] >> 4) & 3);
            rxbuf[4] = (byte)(((buf[2] & 15) << 4) + (buf[3] >> 4));

            // Each axis is placed left-aligned as 12 bits in a byte pair with a zero low nibble,
            // so the two-byte Accel_fixdata_12bit overload can shift it down further on.
            rxbuf[5] = (byte)(((buf[3] & 15) << 4) + (buf[4] >> 4));
            rxbuf[6] = (byte)((buf[4] & 15) << 4);

            rxbuf[7] = buf[5];
            rxbuf[8] = (byte)(buf[6] & 240);
            rxbuf[9] = (byte)(((buf[6] & 15) << 4) + (buf[7] >> 4));
            rxbuf[10] = (byte)((buf[7] & 15) << 4);

            if (rxbuf[0] == 1 || rxbuf[0] == 4)
            {
                rxbuf[11] = (byte)((buf[9] >> 4) & 3);
                rxbuf[12] = (byte)(((buf[9] & 15) << 4) + (buf[10] >> 4));

                rxbuf[19] = (byte)(buf[10] & 15);
                rxbuf[20] = buf[11];

                rxbuf[27] = (byte)(buf[12] >> 6);
                rxbuf[28] = (byte)(((buf[12] & 63) << 2) + (buf[13] >> 6));

                rxbuf[17] = (byte)((buf[13] >> 4) & 3);
                rxbuf[18] = (byte)(((buf[13] & 15) << 4) + (buf[14] >> 4));

                int wReadVal_dark_R = rxbuf[17] * 256 + rxbuf[18];
                // Subtracts the dark level from the last 3/6 packet, which is zero before any such
                // packet. A negative result is stored as its low 16 bits, so -1 becomes 0xFF,0xFF.
                wReadVal_dark_R -= dark_dc;
                rxbuf[17] = (byte)(wReadVal_dark_R >> 8);
                rxbuf[18] = (byte)(wReadVal_dark_R & 255);
            }
            if (rxbuf[0] == 2 || rxbuf[0] == 5)
            {
                rxbuf[13] = (byte)((buf[9] >> 4) & 3);
                rxbuf[14] = (byte)(((buf[9] & 15) << 4) + (buf[10] >> 4));

                rxbuf[25] = (byte)(buf[12] >> 6);
                rxbuf[26] = (byte)(((buf[12] & 63) << 2) + (buf[13] >> 6));

                rxbuf[15] = (byte)((buf[13] >> 4) & 3);
                rxbuf[16] = (byte)(((buf[13] & 15) << 4) + (buf[14] >> 4));

                int wReadVal_dark_IR = rxbuf[15] * 256 + rxbuf[16];
                wReadVal_dark_IR -= dark_dc;
                rxbuf[15] = (byte)(wReadVal_dark_IR >> 8);
                rxbuf[16] = (byte)(wReadVal_dark_IR & 255);
            }
            if (rxbuf[0] == 3 || rxbuf[0] == 6)
            {
                // Ten-bit dark level with its two high bits in rxbuf[33]; it is also kept in
                // dark_dc for the packets that follow.
                rxbuf[33] = (byte)((buf[9] >> 4) & 3);
                rxbuf[34] = (byte)(((buf[9] & 15) << 4) + (buf[10] >> 4));

                // every x packets dc val is updated as it drifts
                dark_dc = rxbuf[33] * 256 + rxbuf[34];

                rxbuf[21] = (byte)((buf[10] >> 2) & 3);
                rxbuf[22] = (byte)(((buf[10] & 3) << 6) + (buf[11] >> 2));

                // body temp is sent only in dark packet 3
                if (rxbuf[0] == 3)
                {
                    bodytemp = 0;
                    bodytemp += (byte)(buf[11] & 3) * 256;
                    bodytemp += buf[12];
                }
                else
                {
                    // Packet 6 puts the same ten bits into rxbuf[23..24] instead; bodytemp keeps
                    // its packet-3 value and is published to 37-38 on every call.
                    rxbuf[23] = (byte)(buf[11] & 3);
                    rxbuf[24] = buf[12];
                }

                // Ten-bit dark AC value from byte 13 and the top two bits of byte 14, published to
                // 35-36 on every call.
                dark_ac = (byte)(buf[13] >> 6) * 256;
                dark_ac += (byte)(((buf[13] & 63) << 2) + (buf[14] >> 6));
            }

            // Copies bytes 29..31 when the packet has them.
            if (buf.Length >= 32)
            {
                rxbuf[29] = buf[29];
                rxbuf[30] = buf[30];
                rxbuf[31] = buf[31];
            }

            wOldDacVal_ac_ir = wDacVal_ac_ir;
            wOldDacVal_ac_red = wDacVal_ac_red;
            wOldDacVal_nasal_r = wDacVal_nasal_r;

            // Shifts each left-aligned axis down to 12 bits, sign-extends it and adds 2048:
            // 0xFF,0xF0 gives -1+2048=2047, stored as 0x07,0xFF.
            int accelX = Accel_fixdata_12bit(rxbuf[5], rxbuf[6]) + 2048;
            int accelY = Accel_fixdata_12bit(rxbuf[7], rxbuf[8]) + 2048;
            int accelZ = Accel_fixdata_12bit(rxbuf[9], rxbuf[10]) + 2048;
            rxbuf[5] = (byte)(accelX >> 8);
            rxbuf[6] = (byte)(accelX & 255);
            rxbuf[7] = (byte)(accelY >> 8);
            rxbuf[8] = (byte)(accelY & 255);
            rxbuf[9] = (byte)(accelZ >> 8);
            rxbuf[10] = (byte)(accelZ & 255);

            rxbuf[35] = (byte)(dark_ac >> 8);
            rxbuf[36] = (byte)(dark_ac & 255);
            rxbuf[37] = (byte)(bodytemp >> 8);
            rxbuf[38] = (byte)(bodytemp & 255);
            return rxbuf;
        }

        //
        // Unpack 6bit EEG words
        //
        internal int[,] UnpackEEGData(byte[] buf)
        {
            // Reads bytes 14..23, so buf needs at least 24 bytes. Even offsets feed column 0 and
            // odd offsets column 1, interleaving the two channels byte by byte.
            byte[,] mbuf = new byte[5, 2];			// momentary 6bit word buffer: [word number][temporary byte]

            mbuf[0, 0] = buf[0 + 14];
            mbuf[0, 1] = buf[1 + 14];

            mbuf[1, 0] = buf[2 + 14];
            mbuf[1, 1] = buf[3 + 14];

            mbuf[2, 0] = buf[4 + 14];
            mbuf[2, 1] = buf[5 + 14];

            mbuf[3, 0] = buf[6 + 14];
            mbuf[3, 1] = buf[7 + 14];

            mbuf[4, 0] = buf[8 + 14];
            mbuf[4, 1] = buf[9 + 14];

            // re-arrange data according to firmware v3
            byte[,] newdata = new byte[6, 2];
            int[,] signeddata = new int[6, 2];
            for (int i = 0; i < 2; i++)
            {
                // Five bytes (40 bits) per column yield six 6-bit words (36 bits); the low four
                // bits of the fifth byte are not used.
                newdata[0, i] = (byte)(mbuf[0, i] >> 2);
                newdata[1, i] = (byte)(((mbuf[0, i] & 3) << 4) + (mbuf[1, i] >> 4));
                newdata[2, i] = (byte)(((mbuf[1, i] & 0x0F) << 2) + (mbuf[2, i] >> 6));
                newdata[3, i] = (byte)(mbuf[2, i] & 0x3F);
                newdata[4, i] = (byte)(mbuf[3, i] >> 2);
                newdata[5, i] = (byte)(((mbuf[3, i] & 3) << 4) + (mbuf[4, i] >> 4));
                for (int k = 0; k < 6; k++)
                {
                    // remove signed bit
                    if ((newdata[k, i] & (1 << (6 - 1))) > 0)
                    {
                        signeddata[k, i] = -(newdata[k, i] & ((1 << (6 - 1)) - 1));// signed value
                    }
                    else
                    {
                        signeddata[k, i] = newdata[k, i];
                    }
                }
            }

            return signeddata;
        }

    }
}
