using System;


namespace BrabeZa
{
    /// <summary>
    /// A message that is resent every retry_ms until it has been sent the number of times in
    /// retries. lastsend is null until the first send.
    /// </summary>
    public class RetriableMessage
    {
        public byte id;
        public int retries;
        public int retry_ms = 1000;
        public byte[] payload;

        public int burst;

        public DateTime? lastsend;

        public RetriableMessage()
        {
        }
    }
}
