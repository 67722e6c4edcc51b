/// <summary>
/// Holds one asynchronous read result from the dongle together with its hardware timestamp and
/// signal strength.
/// </summary>
public class TimedAsyncObject
{
    public ulong hardwareTime;
    public byte[] readData;
    public byte rssi;

    public TimedAsyncObject()
    {
    }
}
