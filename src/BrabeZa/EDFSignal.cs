using System;

namespace BrabeZa
{
    // EDF (European Data Format or .edf) is a simple and flexible format for the storage and exchange
    // of multichannel biological and physical signals. It was adopted as the standard data format
    // by the European Sleep Research Society. These signals are recorded in parallel.
    //
    // 256 bytes
    public class EDFSignal
    {
        public String label; /* 16 characters, i.e. "EEG Fpz-Cz " */
        public String transducer; /* 80 chars e.g. "AgAgCl electrode", */
        public String physical_dimension; /* (uV, bpm, mmHg, %, etc) */
        public String physical_minimum; /* 8 characters e.g. "-500 " or "34.5 " */
        public String physical_maximum; /* 8 characters */
        public String digital_minimum; /*  8 characters e.g. "-2048 " */
        public String digital_maximum; /* 8 characters e.g. "2047 " */
        public String prefiltering; /* 80 chars  e.g. "HP:0.1Hz LP:75Hz N:50Hz" */
        /// <summary>
        /// This is the number of samples per data record. The sample rate is this value divided by
        /// the record duration.
        /// </summary>
        public String samples_in_data_record; /* 8 chars  */

        public String reserved; // 32 chars

        public EDFSignal()
        {
        }
    }
}
