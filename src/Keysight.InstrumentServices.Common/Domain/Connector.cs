/*
 * Defines the connector model and the paths built from it, with equality overridden so whole paths
 * compare by value. Connector compares by a tuple of its scalar settings; Range, Trigger and Cable
 * compare as records; ConnectorPath compares by its connector and cable sequences plus direction.
 */
using System.Collections.Generic;
using System.Linq;

namespace Keysight.InstrumentServices.Common.Domain
{
    public record Range<T>(T Min, T Max);

    public record Trigger
    {
        public double Delay { get; set; }
        public double SwitchTime { get; set; }
        public bool Polarity { get; set; }
        public TriggerConnector Connector { get; set; }
        public string Identifier { get; set; }
        public bool External { get; set; }
    }

    public class Connector
    {
        public ConnectorId Id { get; set; }
        public Direction Direction { get; set; }
        public ConnectorType Type { get; set; }
        public bool External { get; set; }
        public Range<double> FrequencyRange { get; set; }
        public Range<double> TxPowerRange { get; set; }
        public Range<double> RxPowerRange { get; set; }
        public Trigger TriggerInfo { get; set; }
        public bool SpectrumInversion { get; set; }
        public List<Cable> Cables { get; } = new List<Cable>();
        public List<Connector> Incompatible { get; } = new List<Connector>();

        /// <summary>
        /// Cables and Incompatible are left out, so connectors with the same settings compare equal
        /// whatever they link to. The boxed ValueTuple compares each element with its default
        /// equality, which makes Range and Trigger compare by value.
        /// </summary>
        private object Values => (Id, Direction, Type, External, FrequencyRange, TxPowerRange, RxPowerRange, TriggerInfo, SpectrumInversion);

        public override bool Equals(object obj)
        {
            return obj is Connector other && Values.Equals(other.Values);
        }

        public override int GetHashCode()
        {
            return Values.GetHashCode();
        }
    }

    public record Cable
    {
        public string CalibrationFile { get; set; }
        public Connector InConnector { get; set; }
        public Connector OutConnector { get; set; }
    }

    public class ConnectorPath
    {
        public List<Connector> Connectors { get; private set; } = new List<Connector>();
        public List<Cable> Cables { get; private set; } = new List<Cable>();
        public Direction PathDirection { get; set; }

        public ConnectorPath Clone()
        {
            // Shallow copy: the new lists hold the same Connector and Cable objects, so adding to
            // the clone's lists leaves the original alone.
            return new ConnectorPath { Connectors = Connectors.ToList(), Cables = Cables.ToList(), PathDirection = PathDirection };
        }

        public override string ToString()
        {
            // For example, the connectors RfIn1, MockIf and MockRf print as "RfIn1 -> MockIf ->
            // MockRf".
            return string.Join(" -> ", Connectors.Select(c => c.Id));
        }

        public override bool Equals(object obj)
        {
            return obj is ConnectorPath other
                   && Connectors.SequenceEqual(other.Connectors)
                   && Cables.SequenceEqual(other.Cables)
                   && PathDirection == other.PathDirection;
        }

        public override int GetHashCode()
        {
            // Only the direction is hashed; equal paths always share it, so this agrees with
            // Equals, while all paths of one direction share a bucket.
            return PathDirection.GetHashCode();
        }
    }

    public static class ConnectorExtensions
    {
        public static bool IsAndromeda(this Connector connector)
        {
            return connector.Type == ConnectorType.Andromeda;
        }
    }
}
