namespace ShopSpot_FirmwareUpdater_Backend
{
    /// <summary>
    /// One queued frame: data[0] is the DMX start code, size the frame length.
    /// </summary>
    public class DataPackage
    {
        public byte[] data;
        public int size;
    }
}
