/*
 * xUnit tests that load a sample SystemConfiguration.xml from the test output folder. They check
 * hardware and connector lookups, path building, source and incompatible connectors, load failures
 * and change events. Variants are made by string replacement on the sample text and written to a
 * fresh temp folder, so each one depends on exact substrings in that sample.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Schema;
using Keysight.InstrumentServices.Common.Domain;
using Xunit;

namespace Keysight.InstrumentServices.SystemConfiguration.Tests
{
    public class SystemConfigurationTests
    {
        private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "SystemConfiguration.xml");
        private static readonly string SampleText = File.ReadAllText(SamplePath);
        /// <summary>
        /// Loaded once and shared by the read-only tests; tests that change the text build their
        /// own instance.
        /// </summary>
        private static readonly SystemConfiguration Sample = new SystemConfiguration(SamplePath);

        private static string Write(string text)
        {
            // A new temporary subfolder per call keeps side files such as cable.csv, and the file
            // watchers of different tests, apart.
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "SystemConfiguration.xml");
            File.WriteAllText(file, text);
            return file;
        }

        private static Connector Find(ConnectorId id)
        {
            return Sample.FindConnector(c => c.Id == id);
        }

        private static ConnectorId[] Sources(ConnectorId id, Direction direction)
        {
            return Sample.GetSourceConnectors(id, direction).Select(c => c.Id).ToArray();
        }

        [Fact]
        public void LoadExpandsXmlDirAndEntities()
        {
            // The DOCTYPE defines an entity whose text holds $(XmlDir). The test expects the
            // entity to be expanded and $(XmlDir) replaced by the loaded file's folder, giving the
            // full path of cable.csv.
            var file = Write(SampleText
                .Replace("<Configuration>", "<!DOCTYPE Configuration [<!ENTITY cal \"$(XmlDir)/cable.csv\">]>\n<Configuration>")
                .Replace("file=\"Empty\" Connector1=\"RfIn1\"", "file=\"&cal;\" Connector1=\"RfIn1\""));
            var calibration = Path.Combine(Path.GetDirectoryName(file), "cable.csv");
            File.WriteAllText(calibration, "");

            var configuration = new SystemConfiguration(file);

            Assert.Equal(calibration, configuration.GetPath(ConnectorId.MockRf, Direction.Rx).Cables[0].CalibrationFile);
        }

        [Fact]
        public void LoadRejectsSchemaBreaksAndMissingFiles()
        {
            // Dropping Rfio1's name attribute, or adding an unknown Wire element to Cables, must
            // fail schema validation.
            Assert.Throws<XmlSchemaValidationException>(() => new SystemConfiguration(Write(SampleText.Replace("name=\"Rfio1\" ", ""))));
            Assert.Throws<XmlSchemaValidationException>(() => new SystemConfiguration(Write(SampleText.Replace("<Cables>", "<Cables><Wire />"))));
            Assert.Throws<FileNotFoundException>(() => new SystemConfiguration(Path.Combine(Directory.CreateTempSubdirectory().FullName, "none.xml")));
        }

        [Fact]
        public void FindsHardware()
        {
            Assert.True(Sample.Has<Uxm5G>() && Sample.Has<HeadMock>() && Sample.Has<Propsim>());
            Assert.Equal(2, Sample.FindAll<Head>().Count());
            // Two heads exist, so this expects Find to return the first one, whose mode is TxRx.
            Assert.Equal(HeadMode.TxRx, Sample.Find<Head>().Mode);

            var head = Sample.Find<Head>(h => h.SerialNumber == "MY5902");
            Assert.Equal(IPAddress.Parse("10.0.0.10"), head.CiuAddress);
            Assert.Equal(new CiuChannel(2, Channel.B), head.CiuChannel);
            Assert.Equal(HeadMode.Rx, head.Mode);

            var ciu = Sample.Find<Ciu>();
            Assert.Equal("MY5900", ciu.SerialNumber);
            Assert.Equal(1, ciu.LoCards[0].Channel);
            // Same, not Equal: LoCard records with equal values would pass Equal, so this checks
            // the reference.
            Assert.Same(ciu.LoCards[0], ciu.ChannelCards[0].LoSource);
            Assert.Same(ciu.LoCards[1], ciu.ChannelCards[1].LoSource);
        }

        [Fact]
        public void ReadsConnectorsWithTypesAndTriggers()
        {
            Assert.Equal(15, Sample.GetConnectors().Count());
            Assert.Equal(new[] { ConnectorId.PropsimOut1, ConnectorId.PropsimOut2 }, Sample.GetConnectors<Propsim>().Select(c => c.Id));

            var head = Sample.FindConnector<Head>(c => c.Id == ConnectorId.Head1Rf);
            Assert.Equal((Direction.RxTx, ConnectorType.MmWave, true), (head.Direction, head.Type, head.External));
            Assert.Equal(new Range<double>(24250, 43500), head.FrequencyRange);
            // Record equality: Connector, Identifier and External must still hold their defaults
            // for this to pass.
            Assert.Equal(new Trigger { Delay = 10, SwitchTime = 2, Polarity = true }, head.TriggerInfo);
            Assert.Equal((TriggerConnector.TrigIn, "TrigIn"), (Find(ConnectorId.Head2Rf).TriggerInfo.Connector, Find(ConnectorId.Head2Rf).TriggerInfo.Identifier));
            Assert.Equal(new Trigger { Delay = 80, SwitchTime = 5, Polarity = false, External = true }, Find(ConnectorId.PropsimOut1).TriggerInfo);
            Assert.Null(Find(ConnectorId.MockRf).TriggerInfo);

            // Parsing ignores case, and the two-argument form returns the fallback for unknown
            // text.
            Assert.Equal(Direction.RxTx, ConfigurationMapper.ParseEnum<Direction>("rxTX"));
            Assert.Equal(HeadMode.Rx, ConfigurationMapper.ParseEnum("Unknown", HeadMode.Rx));
        }

        [Fact]
        public void BuildsPathsToExternalConnectors()
        {
            // RfOut1 feeds two external connectors, so it starts two paths; Rfio3 starts none.
            Assert.Equal(
                new[] { "Rfio1 -> CiuIf1 -> Head1If -> Head1Rf", "Rfio2 -> CiuIf2 -> Head2If -> Head2Rf", "RfIn1 -> MockIf -> MockRf", "RfOut1 -> PropsimOut1", "RfOut1 -> PropsimOut2" },
                Sample.Paths.Select(p => p.ToString()));
            Assert.Equal(new[] { Direction.RxTx, Direction.RxTx, Direction.Rx, Direction.Tx, Direction.Tx }, Sample.Paths.Select(p => p.PathDirection));
            // The four connectors on the path are joined by three cables.
            Assert.Equal(3, Sample.GetPath(ConnectorId.Head1Rf, Direction.RxTx).Cables.Count);

            // the second branch of RfOut1 holds only its own cable
            Assert.Equal(ConnectorId.PropsimOut2, Assert.Single(Sample.GetPath(ConnectorId.PropsimOut2, Direction.Tx).Cables).OutConnector.Id);
        }

        [Fact]
        public void PathErrors()
        {
            // The MockRf path is Rx only, so asking for its Tx paths throws.
            Assert.Throws<ArgumentException>(() => Sample.GetPaths(ConnectorId.MockRf, Direction.Tx));
            // Cabling RfIn1 straight to PropsimOut1 instead of MockIf must make loading throw.
            Assert.Throws<InvalidOperationException>(() => new SystemConfiguration(Write(SampleText.Replace("Connector1=\"RfIn1\" Connector2=\"MockIf\"", "Connector1=\"RfIn1\" Connector2=\"PropsimOut1\""))));
        }

        [Fact]
        public void GivesSourceConnectors()
        {
            // Rfio3 lies on no path and is returned as its own source.
            Assert.Equal(new[] { ConnectorId.Rfio3 }, Sources(ConnectorId.Rfio3, Direction.Tx));
            Assert.Equal(new[] { ConnectorId.Rfio1 }, Sources(ConnectorId.Head1Rf, Direction.Rx));
            Assert.Equal(new[] { ConnectorId.Rfio1 }, Sources(ConnectorId.Head1Rf, Direction.Tx));
            Assert.Equal(new[] { ConnectorId.RfOut1 }, Sources(ConnectorId.PropsimOut2, Direction.Tx));
            // Unlike GetPaths, a direction with no path gives an empty result here, while the
            // combined RxTx throws.
            Assert.Empty(Sources(ConnectorId.MockRf, Direction.Tx));
            Assert.Throws<ArgumentOutOfRangeException>(() => Sample.GetSourceConnectors(ConnectorId.Head1Rf, Direction.RxTx));
        }

        [Fact]
        public void ListsIncompatibleConnectors()
        {
            // The two Propsim outputs list each other, each with a single entry.
            Assert.Equal(ConnectorId.PropsimOut2, Assert.Single(Find(ConnectorId.PropsimOut1).Incompatible).Id);
            Assert.Equal(ConnectorId.PropsimOut1, Assert.Single(Find(ConnectorId.PropsimOut2).Incompatible).Id);
            Assert.Empty(Find(ConnectorId.Head1Rf).Incompatible);
        }

        [Fact]
        public void WatchTellsChangedFromUnchangedFile()
        {
            var file = Write(SampleText);
            var configuration = new SystemConfiguration(file);
            // Hands events from the watcher's thread to the test thread; TryTake waits up to the
            // given number of milliseconds.
            var events = new BlockingCollection<bool>();
            configuration.ConfigurationChanged += (sender, changed) => events.Add(changed);
            bool Next()
            {
                Assert.True(events.TryTake(out var changed, 10000));
                return changed;
            }

            File.ReadAllText(file);
            // Only reading the file must raise nothing within a second.
            Assert.False(events.TryTake(out _, 1000));

            File.WriteAllText(file, SampleText);
            // Writing identical text raises the event with false.
            Assert.False(Next());

            File.WriteAllText(file, SampleText.Replace("Connector1=\"RfIn1\" Connector2=\"MockIf\"", "Connector1=\"RfIn1\" Connector2=\"MockRf\""));
            // Waits until a true event arrives, skipping any false ones that come first for the
            // same write.
            while (!Next())
            {
            }
        }
    }
}
