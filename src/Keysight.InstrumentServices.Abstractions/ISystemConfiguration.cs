/*
 * Declares queries over a loaded system configuration: its connector paths, and paths and source
 * connectors by connector id and direction. It also offers typed hardware lookups and connector
 * searches over all hardware or one hardware type. ConfigurationChanged carries a bool, which the
 * tests expect to be false after an identical rewrite of the file.
 */
using System;
using System.Collections.Generic;
using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.InstrumentServices.Abstractions
{
    public interface ISystemConfiguration
    {
        IEnumerable<ConnectorPath> Paths { get; }

        event EventHandler<bool> ConfigurationChanged;

        ConnectorPath GetPath(ConnectorId connector, Direction direction);
        IEnumerable<ConnectorPath> GetPaths(ConnectorId connector, Direction direction);
        IEnumerable<Connector> GetSourceConnectors(ConnectorId connector, Direction direction);

        /// <summary>
        /// T may be a concrete type such as Head; the tests expect Find to return the first match
        /// when several exist.
        /// </summary>
        bool Has<T>() where T : IHardware;
        bool Has<T>(Func<T, bool> predicate) where T : IHardware;
        T Find<T>() where T : IHardware;
        T Find<T>(Func<T, bool> predicate) where T : IHardware;
        IEnumerable<T> FindAll<T>() where T : IHardware;
        IEnumerable<T> FindAll<T>(Func<T, bool> predicate) where T : IHardware;

        IEnumerable<Connector> GetConnectors();
        IEnumerable<Connector> GetConnectors<T>() where T : IHardware;
        Connector FindConnector(Func<Connector, bool> predicate);
        Connector FindConnector<T>(Func<Connector, bool> predicate) where T : IHardware;
        IEnumerable<Connector> FindConnectors(Func<Connector, bool> predicate);
        IEnumerable<Connector> FindConnectors<T>(Func<Connector, bool> predicate) where T : IHardware;
    }
}
