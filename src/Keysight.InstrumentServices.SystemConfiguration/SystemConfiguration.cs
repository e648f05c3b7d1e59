/*
 * Loads a hardware configuration from an XML file, checks it against a schema embedded in the
 * assembly, and turns it into hardware objects, cabled connectors and connector paths. The
 * constructor first runs Load. Load parses the file, maps the hardware, builds paths by walking
 * cables out from each Uxm5G connector, and marks external connectors as incompatible when their
 * paths share internal connectors. The constructor then runs Translate, which indexes the
 * Andromeda ports each external connector reaches, per direction. Path, hardware and connector
 * queries read this state, which is set only during construction. A file watcher reloads the file
 * into a second instance when it changes and raises ConfigurationChanged with whether the content
 * now differs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Linq;
using System.IO;

using Keysight.InstrumentServices.Abstractions;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.SystemConfiguration.Data;
using Keysight.Uxm.Platform.Logging;

namespace Keysight.InstrumentServices.SystemConfiguration
{
    public class SystemConfiguration : ISystemConfiguration, IEquatable<SystemConfiguration>
    {
        private readonly FileSystemWatcher configFileWatcher;
        private readonly string configurationFile;
        /// <summary>
        /// Set once by Load. Every hardware and connector query below enumerates this list lazily,
        /// in the order the mapper returned it.
        /// </summary>
        private List<IHardware> hardware;
        private bool dataChanged;

        /// <summary>
        /// Maps an external connector id to the connectors it reaches for receive or transmit.
        /// Filled by Translate and read through GetSourceConnectors.
        /// </summary>
        internal Dictionary<ConnectorId, List<Connector>> translateRx { get; }
        internal Dictionary<ConnectorId, List<Connector>> translateTx { get; }

        public SystemConfiguration(string filePath)
            : this(filePath, true)
        { }

        /// <summary>
        /// watchFile is false for the temporary instances built by the change handler, so they load
        /// and compare without raising events of their own.
        /// </summary>
        private SystemConfiguration(string filePath, bool watchFile)
        {
            configurationFile = filePath;
            // Load runs first because it fills hardware and Paths, which Translate needs below.
            // Parsing or validation errors propagate out of the constructor.
            Load(configurationFile);

            // watcher
            configFileWatcher = new FileSystemWatcher
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName |
                               NotifyFilters.DirectoryName |
                               NotifyFilters.Attributes |
                               NotifyFilters.Size |
                               NotifyFilters.LastWrite |
                               NotifyFilters.CreationTime |
                               NotifyFilters.Security,
                Path = Path.GetDirectoryName(configurationFile),
                Filter = Path.GetFileName(configurationFile)
            };
            configFileWatcher.Changed += ConfigFileWatcher_Changed;
            configFileWatcher.Created += ConfigFileWatcher_Changed;
            // Changed and Created both go to the same handler, so replacing the file by deleting
            // and recreating it is also caught.
            configFileWatcher.EnableRaisingEvents = watchFile;

            // mapping
            translateTx = new Dictionary<ConnectorId, List<Connector>>();
            translateRx = new Dictionary<ConnectorId, List<Connector>>();
            // The two dictionaries must exist before Translate fills them.
            Translate(Paths);
        }

        public IEnumerable<ConnectorPath> Paths { get; private set; }

        public event EventHandler<bool> ConfigurationChanged;

        #region Path Methods
        public ConnectorPath GetPath(ConnectorId connector, Direction direction)
        {
            // When several paths match, the first one in Paths order is returned.
            return GetPaths(connector, direction).First();
        }

        public IEnumerable<ConnectorPath> GetPaths(ConnectorId connector, Direction direction)
        {
            // Keeps paths that contain an external connector, contain the requested id, and whose
            // direction is a flag subset of the requested one. When RxTx combines both bits,
            // asking for Rx skips RxTx paths, while asking for RxTx returns Rx, Tx and RxTx paths.
            var subpaths = Paths.Where(p => p.Connectors.Any(c => c.External
                                                               && p.Connectors.Any(c2 => c2.Id == connector)
                                                               && direction.HasFlag(p.PathDirection)));
            // An empty result throws, so GetPath never returns null. The message lists all known
            // paths.
            if (!subpaths.Any())
            {
                throw new ArgumentException($"No path where found for {connector} {direction}. Current paths are:\n{String.Join("\n\t", Paths)}");
            }
            return subpaths;
        }

        public IEnumerable<Connector> GetSourceConnectors(ConnectorId connector, Direction direction)
        {
            // Only Rx and Tx have their own tables. RxTx or any other value throws.
            switch (direction)
            {
                case Direction.Rx: return GetSourceConnectors(connector, translateRx);
                case Direction.Tx: return GetSourceConnectors(connector, translateTx);
                default: throw new ArgumentOutOfRangeException("direction");
            }
        }
        #endregion

        #region Hardware Methods
        public bool Has<T>() where T : IHardware
        {
            return hardware.OfType<T>().Any();
        }

        public bool Has<T>(Func<T, bool> predicate) where T : IHardware
        {
            return hardware.OfType<T>().Any(predicate);
        }

        /// <summary>
        /// Returns default, which is null for reference types, when no hardware of type T exists.
        /// </summary>
        public T Find<T>() where T : IHardware
        {
            return hardware.OfType<T>().FirstOrDefault();
        }

        public T Find<T>(Func<T, bool> predicate) where T : IHardware
        {
            return hardware.OfType<T>().FirstOrDefault(predicate);
        }

        /// <summary>
        /// The result is deferred and is evaluated only when enumerated.
        /// </summary>
        public IEnumerable<T> FindAll<T>() where T : IHardware
        {
            return hardware.OfType<T>();
        }

        public IEnumerable<T> FindAll<T>(Func<T, bool> predicate) where T : IHardware
        {
            return hardware.OfType<T>().Where(predicate);
        }

        public IEnumerable<Connector> GetConnectors()
        {
            return hardware.SelectMany(h => h.Connectors);
        }

        public IEnumerable<Connector> GetConnectors<T>() where T : IHardware
        {
            return hardware.OfType<T>().SelectMany(h => h.Connectors);
        }

        public Connector FindConnector(Func<Connector, bool> predicate)
        {
            return hardware.SelectMany(h => h.Connectors).FirstOrDefault(predicate);
        }

        public Connector FindConnector<T>(Func<Connector, bool> predicate) where T : IHardware
        {
            return hardware.OfType<T>().SelectMany(h => h.Connectors).FirstOrDefault(predicate);
        }

        public IEnumerable<Connector> FindConnectors(Func<Connector, bool> predicate)
        {
            return hardware.SelectMany(h => h.Connectors).Where(predicate);
        }

        public IEnumerable<Connector> FindConnectors<T>(Func<Connector, bool> predicate) where T : IHardware
        {
            return hardware.OfType<T>().SelectMany(h => h.Connectors).Where(predicate);
        }
        #endregion

        public override bool Equals(object obj)
        {
            return Equals(obj as SystemConfiguration);
        }

        public bool Equals(SystemConfiguration other)
        {
            // Both comparisons are order-sensitive and rely on the element types' own Equals. The
            // change handler uses this to decide whether a reload changed anything.
            return other != null
                   && Paths.SequenceEqual(other.Paths)
                   && hardware.SequenceEqual(other.hardware);
        }

        // Note: Buggy wrapper that calls ConfigurationChanged multiple times when file was changed !!
        private void ConfigFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Wait until file is ready, then load changed config in temp object and check equality
            Utilities.WaitFileReady(configurationFile);
            // This instance is never reloaded here. Handlers learn only whether the file now
            // differs (true) or not (false) and must build a new configuration themselves.
            try
            {
                var changeConfig = new SystemConfiguration(configurationFile, false);
                if (!Equals(changeConfig)) {
                    ConfigurationChanged?.Invoke(this, true);
                }
                else {
                    ConfigurationChanged?.Invoke(this, false);
                }
            }
            catch (XmlSchemaValidationException xmlEx)
            {
                // A schema failure or any other load error is reported as a change, so listeners
                // are told even when the new file cannot be read.
                Logger.Warning(xmlEx.Message);
                ConfigurationChanged?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                ConfigurationChanged?.Invoke(this, true);
            }
        }

        private void Load(string file)
        {
            // Order matters. Connectors are mapped first and shared by hardware and cables.
            // Hardware must be set before InitPaths walks GetConnectors, and both incompatibility
            // passes read Paths.
            Configuration data = ParseXml(file);
            var connectors = ConfigurationMapper.GetConnectorsDic(data);
            hardware = ConfigurationMapper.GetHardware(data, connectors);
            InitPaths(data, connectors);
            IncompatibleList(Direction.Tx, connectors);
            IncompatibleList(Direction.Rx, connectors);
        }

        private Configuration ParseXml(string file)
        {
            // analyze xml file
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The schema is embedded as a manifest resource in this assembly.
            Stream dataStream = assembly.GetManifestResourceStream("Keysight.InstrumentServices.SystemConfiguration.Configuration.xsd");
            XmlSchema schema = XmlSchema.Read(dataStream, null);
            XmlSchemaSet xmlSchemaSet = new XmlSchemaSet();
            xmlSchemaSet.Add(schema);

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XDocument doc2 = XDocument.Load(new XmlNodeReader(doc));
            // With a null handler, Validate throws XmlSchemaValidationException at the first
            // error, which stops loading before any mapping happens.
            doc2.Validate(xmlSchemaSet, null);
            // The mapper reads the file from disk again; the validated document is used only for
            // checking.
            return ConfigurationMapper.LoadXml(file);
        }

        private void InitPaths(Configuration data, Dictionary<ConnectorId, Connector> connectors)
        {
            // Without a cables section there are no paths, and Translate then only adds each
            // external connector under its own id.
            if (data.Hardware.Cables == null) {
                Paths = new List<ConnectorPath>();
                return;
            }
            var cables = data.Hardware.Cables.Select(c => ConfigurationMapper.Convert(c, connectors)).ToList();
            foreach (var connector in GetConnectors())
            {
                // Each cable is attached to the connector that is its InConnector, giving the
                // outgoing edges that BuildPathsRecursive walks.
                connector.Cables.AddRange(cables.Where(c => c.InConnector == connector));
            }
            // Every Uxm5G connector is a starting point for path building.
            Paths = GetConnectors<Uxm5G>().SelectMany(BuildPaths).ToList();
        }

        private static List<ConnectorPath> BuildPaths(Connector connector)
        {
            var firstPath = new ConnectorPath();
            var paths = new List<ConnectorPath> { firstPath };
            BuildPathsRecursive(connector, firstPath, paths);
            // A connector with no cables yields a path of one connector, which is dropped here.
            paths = paths.Where(p => p.Connectors.Count > 1).ToList();
            foreach (var path in paths)
            {
                path.PathDirection = Direction.RxTx;
                foreach (var con in path.Connectors)
                {
                    // Path direction is the intersection of all connector directions. For example,
                    // RxTx, RxTx and Rx give Rx, while a Tx connector cabled to an Rx one gives
                    // None and throws.
                    path.PathDirection &= con.Direction;
                    if (path.PathDirection == Direction.None)
                    {
                        throw new InvalidOperationException($"Invalid Path direction in [{path}]");
                    }
                }
            }
            return paths;
        }

        private static void BuildPathsRecursive(Connector connector, ConnectorPath path, List<ConnectorPath> paths)
        {
            path.Connectors.Add(connector);
            // The walk stops at an external connector or at one with no outgoing cables.
            if (!connector.External && connector.Cables.Any())
            {
                // At a branch, the current path, already in the list, continues along the first
                // cable. Each further cable starts from a clone of the path as it stood before
                // that first cable, is added to the list, and is walked on its own. For example,
                // internal A cabled to B and C yields [A,B] and [A,C].
                var oldPath = path.Clone();
                path.Cables.Add(connector.Cables.First());
                BuildPathsRecursive(connector.Cables.First().OutConnector, path, paths);
                foreach (var cable in connector.Cables.Skip(1))
                {
                    path = oldPath.Clone();
                    path.Cables.Add(cable);
                    paths.Add(path);
                    BuildPathsRecursive(cable.OutConnector, path, paths);
                }
            }
        }

        private void IncompatibleList(Direction direction, Dictionary<ConnectorId, Connector> connectors)
        {
            // For each external connector, finds same-direction paths that use it, then marks as
            // incompatible the external connector of any other path sharing a connector id with
            // them. For example, [U1,M,E1] and [U2,M,E2] share M, so E1 gets E2, and in its own
            // pass E2 gets E1.
            foreach (var extConnector in connectors.Values.Where(c => c.External))
            {
                // This is exact equality, so RxTx paths take part in neither the Tx pass nor the
                // Rx pass.
                var extConnPaths = Paths.Where(p => p.PathDirection == direction).ToList();
                var usedPaths = extConnPaths.Where(cp => cp.Connectors.Contains(extConnector)).ToList();
                var unUsedPaths = extConnPaths.Where(cp => !cp.Connectors.Contains(extConnector)).ToList();

                var usedConnectors = usedPaths.SelectMany(cp => cp.Connectors).Distinct().ToList();
                foreach (var mixerPath in unUsedPaths)
                {
                    if (mixerPath.Connectors.Any(c => usedConnectors.Any(c2 => c2.Id == c.Id)))
                    {
                        var paired = mixerPath.Connectors.FirstOrDefault(c => c.External);
                        if (paired != null) {
                            extConnector.Incompatible.Add(paired);
                        }
                    }
                }
            } 
        }

        private void Translate(IEnumerable<ConnectorPath> paths)
        {
            // init self 
            foreach (var connector in FindConnectors<Uxm5G>(c => c.External))
            {
                AddTranslation(connector);
            }

            // mapping external - internal
            foreach (var p in paths)
            {
                // Single throws unless the path holds exactly one external connector.
                var key = p.Connectors.Single(c => c.External).Id;
                foreach (var port in p.Connectors.Where(ConnectorExtensions.IsAndromeda))
                {
                    // Andromeda ports on the path are recorded under that external id. An RxTx
                    // path fills both tables.
                    AddTranslation(key, port, p.PathDirection);
                }
            }
        }

        private void AddTranslation(Connector connector)
        {
            AddTranslation(connector.Id, connector, connector.Direction);
        }

        private void AddTranslation(ConnectorId key, Connector connector, Direction direction)
        {
            switch (direction)
            {
                case Direction.Rx:
                    if (!translateRx.ContainsKey(key)) {
                        translateRx.Add(key, new List<Connector>());
                    }
                    translateRx[key].Add(connector);
                    break;

                case Direction.Tx:
                    if (!translateTx.ContainsKey(key)) {
                        translateTx.Add(key, new List<Connector>());
                    }
                    translateTx[key].Add(connector);
                    break;

                case Direction.RxTx:
                    if (!translateTx.ContainsKey(key)) {
                        translateTx.Add(key, new List<Connector>());
                    }
                    translateTx[key].Add(connector);
                    if (!translateRx.ContainsKey(key)) {
                        translateRx.Add(key, new List<Connector>());
                    }
                    translateRx[key].Add(connector);
                    break;

                // None, or any value outside Rx, Tx and RxTx, throws.
                default: throw new ArgumentException();
            }
        }

        private List<Connector> GetSourceConnectors(ConnectorId connector, Dictionary<ConnectorId, List<Connector>> dic)
        {
            List<Connector> result;
            // Returns the stored list itself when present, so callers share it. A missing key
            // gives a fresh empty list.
            if (!dic.TryGetValue(connector, out result))
            {
                result = new List<Connector>();
            }
            return result;
        }

        /// <summary>
        /// One trace source is shared by all instances.
        /// </summary>
        protected static TraceSource Logger = TraceManager.Create("Configuration");
    }
}
