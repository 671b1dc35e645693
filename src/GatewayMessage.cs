/*
 * Plain data holder for one gateway message's ID, receipt time, power reading, type and count.
 */
using System;


namespace Belvador.Mine
{
    public class GatewayMessage
    {
        public long GatewayID { get; set; }
        public DateTime ReceivedDate { get; set; }
        public int Power { get; set; }
        public int MessageType { get; set; }
        public Int32 MessageCount { get; set; }
    }
}
