using System.Collections.Generic;
using System.Net;

namespace Keysight.InstrumentServices.Common.Domain
{
    public interface IHardware
    {
        List<Connector> Connectors { get; }
    }

    public abstract class Hardware : IHardware
    {
        public List<Connector> Connectors { get; } = new List<Connector>();
    }

    public class Uxm5G : Hardware { }

    public class HeadMock : Hardware { }

    public class Propsim : Hardware { }

    public class Head(string serialNumber) : Hardware
    {
        public string SerialNumber { get; } = serialNumber;
        public IPAddress CiuAddress { get; set; }
        public CiuChannel CiuChannel { get; set; }
        public HeadMode Mode { get; set; }
    }

    public class Ciu(string serialNumber) : Hardware
    {
        public string SerialNumber { get; } = serialNumber;
        public IPAddress Address { get; set; }
        public List<LoCard> LoCards { get; } = new List<LoCard>();
        public List<ChannelCard> ChannelCards { get; } = new List<ChannelCard>();
    }

    public record CiuChannel(int Card, Channel Channel);

    public record LoCard(int Id, int Channel)
    {
        public double NominalFrequencyMhz { get; set; }
    }

    public record ChannelCard(int Id)
    {
        public double DutIF { get; set; }
        public LoCard LoSource { get; set; }
    }
}
