namespace Keysight.InstrumentServices.SystemConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    using Keysight.InstrumentServices.Common.Domain;
    using Keysight.InstrumentServices.SystemConfiguration.Data;
    using Keysight.Uxm.Platform.Logging;

    /// <summary>
    /// Implements methods to deserialize and transform the content of the Xml file to objects.
    /// </summary>
    public static class ConfigurationMapper
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static TraceSource Logger = TraceManager.Create("Configuration");

        /// <summary>
        /// Loads the XML.
        /// </summary>
        /// <param name="fname">The file name.</param>
        /// <returns>Configuration Object.</returns>
        /// <exception cref="System.IO.FileNotFoundException">If the file does not exists.</exception>
        /// <exception cref="System.NullReferenceException">If the file does not have the correct format.</exception>
        public static Data.Configuration LoadXml(string fname)
        {
            // Prepend application path here
            var fullFileName = Path.GetFullPath(Environment.ExpandEnvironmentVariables(fname));

            // Confirm the file exists
            if (!File.Exists(fullFileName))
            {
                throw new FileNotFoundException("The loading file: " + fullFileName + " does not exists");
            }

            // Make directory string for replacement capabilities
            var escapedDirectory = SecurityElement.Escape(Path.GetDirectoryName(fullFileName));
            // The substitution runs on raw text before parsing, so $(XmlDir) also works inside
            // entity declarations. The directory is escaped, e.g. C:\A&B becomes C:\A&amp;B.
            var xmlText = File.ReadAllText(fname).Replace("$(XmlDir)", escapedDirectory);

            Data.Configuration configFile;
            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xmlText)))
            using (var reader = new XmlTextReader(memoryStream))
            {
                // Expand entities and parse the dtd, without resolving external resources
                reader.EntityHandling = EntityHandling.ExpandEntities;
                reader.DtdProcessing = DtdProcessing.Parse;
                reader.XmlResolver = null;

                var serializer = new XmlSerializer(typeof(Data.Configuration));
                // XmlSerializer skips unknown elements and attributes and leaves missing ones at
                // their defaults. Malformed XML surfaces as InvalidOperationException.
                configFile = (Data.Configuration)serializer.Deserialize(reader);
            }

            if (configFile.Hardware.Cables != null)
            {
                // "Empty" marks a cable without calibration. Other names not found relative to the
                // current directory are only logged here.
                var files = configFile.Hardware.Cables.Where(
                            myCable => myCable.file != "Empty" && !File.Exists(myCable.file));

                foreach (var myCable in files)
                {
                    Logger.Warning("Calibration File NOT FOUND:: " + myCable.file);
                }
            }

            return configFile;
        }

        /// <summary>
        /// Parses the enum.
        /// </summary>
        /// <typeparam name="T">The enum type.</typeparam>
        /// <param name="value">The value to parse.</param>
        /// <returns>The parsed enum.</returns>
        /// <exception cref="ArgumentException">If <typeparamref name="T"/> is not an enumerable type.</exception>
        public static T ParseEnum<T>(string value)
            where T : struct
        {
            // default(T) is the enum's zero value: None for ConnectorId, Direction and
            // ConnectorType, A for Channel, TrigOut for TriggerConnector.
            return ParseEnum<T>(value, default(T));
        }

        /// <summary>
        /// Parses the enum.
        /// </summary>
        /// <typeparam name="T">The type of the enum.</typeparam>
        /// <param name="value">The value to parse.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The parsed enum.</returns>
        /// <exception cref="ArgumentException">If <typeparamref name="T"/> is not an enumerable type.</exception>
        public static T ParseEnum<T>(string value, T defaultValue)
            where T : struct
        {
            T parsedParam;
            // Matching ignores case ("rxTX" gives RxTx), and null fails like an empty string.
            // Numeric text such as "7" also parses, even where the enum names no such value.
            if (!Enum.TryParse(value ?? string.Empty, true, out parsedParam))
            {
                parsedParam = defaultValue;
            }

            return parsedParam;
        }
                
        /// <summary>
        /// Gets the dictionary of connectors.
        /// </summary>
        /// <param name="data">The configuration data.</param>
        /// <returns>Dictionary of connectors.</returns>
        public static Dictionary<ConnectorId, Connector> GetConnectorsDic(Data.Configuration data)
        {
            var connectorsDic = new Dictionary<ConnectorId, Connector>();
            try
            {
                foreach (var connector in GetConnectors(data))
                {
                    // A later connector with the same id silently replaces an earlier one. Names
                    // that do not parse all land on None.
                    connectorsDic[connector.Id] = connector;
                }
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException is wrapped. The InvalidOperationException from an
                // unmatched connector type passes through unchanged.
                throw new ArgumentException("Error parsing InversionFrequencyRange attribute. It should be None, RX, TX or TXRX.", ex);
            }

            return connectorsDic;
        }

        /// <summary>
        /// Gets the hardware.
        /// </summary>
        /// <param name="data">The configuration data.</param>
        /// <param name="connectors">The dictionary with all the possible connectors.</param>
        /// <returns>A list with the hardware.</returns>
        public static List<IHardware> GetHardware(Data.Configuration data, Dictionary<ConnectorId, Connector> connectors)
        {
            // UXM5G is required and always comes first. The HeadP2 heads follow, then the mock
            // heads, the CIU and Propsim.
            var hardware = new List<IHardware> { AddConnectors(new Uxm5G(), data.Hardware.UXM5G.Connectors, connectors) };

            if (data.Hardware.Heads != null)
            {
                foreach (var head in data.Hardware.Heads.HeadP2 ?? Enumerable.Empty<HeadSpec>())
                {
                    // All hardware draws from the shared dictionary, so it holds the same
                    // Connector instances as the dictionary.
                    hardware.Add(AddConnectors(Convert(head), head.Connectors, connectors));
                }

                foreach (var head in data.Hardware.Heads.HeadMock ?? Enumerable.Empty<HeadSpec>())
                {
                    hardware.Add(AddConnectors(new HeadMock(), head.Connectors, connectors));
                }
            }

            if (data.Hardware.Ciu != null && data.Hardware.Ciu.Finalciu != null)
            {
                // The CIU needs a parsable ipAddress; null or bad text makes IPAddress.Parse
                // throw.
                var ciu = AddConnectors(
                    new Ciu(data.Hardware.Ciu.Finalciu.sn)
                    {
                        Address = IPAddress.Parse(data.Hardware.Ciu.Finalciu.ipAddress)
                    },
                    data.Hardware.Ciu.Finalciu.Connectors,
                    connectors);

                // LoCards is required and must be filled before the channel cards, which look up
                // their source in it.
                ciu.LoCards.AddRange(data.Hardware.Ciu.Finalciu.LoCards.Select(Convert));

                foreach (var channelCard in data.Hardware.Ciu.Finalciu.ChannelCards)
                {
                    var loSourceParts = channelCard.loSourceId.Split(':');
                    var loId = int.Parse(loSourceParts.First());
                    // "3" gives LO card 3, channel 1, and "3:2" gives card 3, channel 2. With more
                    // than one colon the channel falls back to 1.
                    var loChannel = loSourceParts.Length == 2 ? int.Parse(loSourceParts[1]) : 1;

                    var ch = Convert(channelCard);
                    // When no LO card matches, LoSource is left null instead of failing.
                    ch.LoSource = ciu.LoCards.Find(lo => lo.Id == loId && lo.Channel == loChannel);
                    ciu.ChannelCards.Add(ch);
                }

                hardware.Add(ciu);
            }

            if (data.Hardware.Propsim != null)
            {
                hardware.Add(AddConnectors(
                    new Propsim(),
                    data.Hardware.Propsim.Connectors,
                    connectors));
            }

            return hardware;
        }

        /// <summary>
        /// Converts the specified head.
        /// </summary>
        /// <param name="head">The head to convert.</param>
        /// <returns>A <seealso cref="Head"/> from <seealso cref="HeadSpec"/>.</returns>
        private static Head Convert(HeadSpec head)
        {
            // An empty ciu gives a null address. A missing or unknown ciuChannel gives Channel.A,
            // and a missing or unknown mode gives TxRx.
            return new Head(head.sn)
            {
                CiuAddress = string.IsNullOrEmpty(head.ciu) ? null : IPAddress.Parse(head.ciu),
                CiuChannel = new CiuChannel(
                    head.ciuCard,
                    ParseEnum<Channel>(head.ciuChannel)),
                Mode = ParseEnum<HeadMode>(head.mode, HeadMode.TxRx)
            };
        }

        /// <summary>
        /// Converts the specified cable.
        /// </summary>
        /// <param name="cable">The cable to convert.</param>
        /// <param name="connectors">The dictionary of all the connectors.</param>
        /// <returns>A <seealso cref="Cable"/> from <seealso cref="CableSpec"/>.</returns>
        public static Cable Convert(CableSpec cable, Dictionary<ConnectorId, Connector> connectors)
        {
            // A calibration file that does not exist is stored as an empty string. An id absent
            // from the dictionary throws KeyNotFoundException.
            return new Cable
            {
                CalibrationFile = File.Exists(cable.file) ? cable.file : string.Empty,
                InConnector = connectors[ParseEnum<ConnectorId>(cable.Connector1)],
                OutConnector = connectors[ParseEnum<ConnectorId>(cable.Connector2)],
            };
        }

        /// <summary>
        /// Converts the specified connector.
        /// </summary>
        /// <param name="c">A <see cref="ConnectorSpec"/>.</param>
        /// <param name="connectorInfo">A <see cref="ConnectorInfoSpec"/></param>
        /// <param name="triggerSpec">A <see cref="TriggerSpec"/></param>
        /// <returns>A <see cref="Connector"/> from <paramref name="c"/>.</returns>
        public static Connector Convert(ConnectorSpec c, ConnectorInfoSpec connectorInfo, TriggerSpec triggerSpec)
        {
            // Connector defaults to TrigOut, while Identifier keeps the raw triggerConnector text,
            // which is null when absent. SwitchTime comes from additionalWidth.
            var trigger = triggerSpec != null
                       ? new Trigger
                       {
                           Delay = triggerSpec.delay,
                           SwitchTime = triggerSpec.additionalWidth,
                           Polarity = triggerSpec.polarity != "0_1",
                           Connector = ParseEnum<TriggerConnector>(c.triggerConnector, TriggerConnector.TrigOut),
                           Identifier = c.triggerConnector,
                           External = triggerSpec.external,
                       }
                       : null;
            
            if (trigger != null && trigger.External)
            {
                // External triggers get 60 more in the delay's own unit, e.g. 20 becomes 80. Each
                // connector has its own Trigger, so the additions do not accumulate.
                trigger.Delay += 60;
            }

            // Both power ranges come from the same minPower and maxPower, and SpectrumInversion is
            // always false here.
            return new Connector
            {
                Direction = ParseEnum<Direction>(c.direction),
                Id = ParseEnum<ConnectorId>(c.name),
                Type = ParseEnum<ConnectorType>(c.type),
                External = c.external,
                FrequencyRange = new Range<double>(connectorInfo.minFreq, connectorInfo.maxFreq),
                TxPowerRange = new Range<double>(connectorInfo.minPower, connectorInfo.maxPower),
                RxPowerRange = new Range<double>(connectorInfo.minPower, connectorInfo.maxPower),
                TriggerInfo = trigger,
                SpectrumInversion = false
            };
        }

        /// <summary>
        /// Converts the specified channelcard.
        /// </summary>
        /// <param name="channelcard">The channelcard.</param>
        /// <returns>Channelcard object.</returns>
        public static ChannelCard Convert(FinalCiuSpecChannelcard channelcard)
        {
            return new ChannelCard(channelcard.id)
            {
                DutIF = channelcard.dutIF,
            };
        }

        /// <summary>
        /// Converts the specified locard.
        /// </summary>
        /// <param name="locard">The locard.</param>
        /// <returns>Locard object.</returns>
        public static LoCard Convert(FinalCiuSpecLocard locard)
        {
            // A missing channel attribute reads as 0 and becomes 1, the same channel that a
            // loSourceId without a colon asks for.
            return new LoCard(locard.id, locard.channel != 0 ? locard.channel : 1)
            {
                NominalFrequencyMhz = locard.NominalFrequencyMhz,
            };
        }

        /// <summary>
        /// Gets all connectors.
        /// </summary>
        /// <param name="data">The configuration data.</param>
        /// <returns>A list of connector.</returns>
        private static IEnumerable<Connector> GetConnectors(Data.Configuration data)
        {
            // Every connector type needs a ConnectorInfoSpec of the same type, compared
            // case-sensitively, or First throws InvalidOperationException. A missing Triggers list
            // or an unmatched triggerType gives no trigger.
            return from c in GetAllConnectors(data)
                   let connectorInfo = data.Connectors.First(co => co.type == c.type)
                   let trigger = data.Triggers?.FirstOrDefault(co => co.type == c.triggerType)
                   select Convert(c, connectorInfo, trigger);
        }

        /// <summary>
        /// Gets all connector specs.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>A list of <seealso cref="ConnectorSpec"/>.</returns>
        private static List<ConnectorSpec> GetAllConnectors(Data.Configuration configuration)
        {
            var connectors = new List<ConnectorSpec>();
            connectors.AddRange(configuration.Hardware.UXM5G.Connectors);

            if (configuration.Hardware.Heads != null)
            {
                foreach (var head in configuration.Hardware.Heads.HeadMock ?? Enumerable.Empty<HeadSpec>())
                {
                    connectors.AddRange(head.Connectors);
                }

                foreach (var head in configuration.Hardware.Heads.HeadP2 ?? Enumerable.Empty<HeadSpec>())
                {
                    connectors.AddRange(head.Connectors);
                }
            }

            if (configuration.Hardware.Ciu != null && configuration.Hardware.Ciu.Finalciu != null)
            {
                connectors.AddRange(configuration.Hardware.Ciu.Finalciu.Connectors);
            }

            if (configuration.Hardware.Propsim != null)
            {
                connectors.AddRange(configuration.Hardware.Propsim.Connectors);
            }

            return connectors;
        }

        /// <summary>
        /// Adds the connectors.
        /// </summary>
        /// <typeparam name="T">Type of the hardware, must inherit from <see cref="IHardware"/>.</typeparam>
        /// <param name="hardware">The hardware.</param>
        /// <param name="specs">The specs.</param>
        /// <param name="connectors">The connectors.</param>
        /// <returns>The hardware with the connectors added.</returns>
        private static T AddConnectors<T>(T hardware, IEnumerable<ConnectorSpec> specs, Dictionary<ConnectorId, Connector> connectors)
            where T : IHardware
        {
            // Names go through the same parsing as the dictionary keys, so a duplicate id yields
            // the instance that won there.
            hardware.Connectors.AddRange(specs.Select(c => connectors[ParseEnum<ConnectorId>(c.name)]));
            return hardware;
        }
    }
}
