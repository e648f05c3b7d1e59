/*
 * Models hardware items that each own a connector list. Equals compares the exact runtime type and
 * then an ordered Values sequence, which subclasses extend with their own settings ahead of the
 * connectors.
 */
using System.Collections.Generic;
using System.Linq;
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

        protected virtual IEnumerable<object> Values => Connectors;

        public override bool Equals(object obj)
        {
            // A Head never equals a Ciu or another subtype even with equal values; the cast is
            // reached only after the types match.
            return obj?.GetType() == GetType() && Values.SequenceEqual(((Hardware)obj).Values);
        }

        public override int GetHashCode()
        {
            // Hashes only the type, so all items of one type share a hash, which still agrees with
            // Equals.
            return GetType().GetHashCode();
        }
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

        protected override IEnumerable<object> Values => new object[] { SerialNumber, CiuAddress, CiuChannel, Mode }.Concat(Connectors);
    }

    public class Ciu(string serialNumber) : Hardware
    {
        public string SerialNumber { get; } = serialNumber;
        public IPAddress Address { get; set; }
        public List<LoCard> LoCards { get; } = new List<LoCard>();
        public List<ChannelCard> ChannelCards { get; } = new List<ChannelCard>();

        protected override IEnumerable<object> Values => new object[] { SerialNumber, Address }.Concat(LoCards).Concat(ChannelCards).Concat(Connectors);
    }

    public record CiuChannel(int Card, Channel Channel);

    public record LoCard(int Id, int Channel)
    {
        public double NominalFrequencyMhz { get; set; }
    }

    public record ChannelCard(int Id)
    {
        public double DutIF { get; set; }
        /// <summary>
        /// The tests expect this to be the very LoCard instance in the owning Ciu's LoCards, not an
        /// equal copy.
        /// </summary>
        public LoCard LoSource { get; set; }
    }
}
