/*
 * Enumerations for connector identity and kind, signal direction, trigger pins, CIU channels and
 * head modes.
 */
using System;

namespace Keysight.InstrumentServices.Common.Domain
{
    public enum ConnectorId
    {
        None, Rfio1, Rfio2, Rfio3, RfIn1, RfOut1, CiuIf1, CiuIf2,
        Head1If, Head1Rf, Head2If, Head2Rf, MockIf, MockRf, PropsimOut1, PropsimOut2
    }

    public enum ConnectorType { None, Andromeda, IF, Rf, MmWave }

    /// <summary>
    /// Flags: RxTx is Rx | Tx, value 3.
    /// </summary>
    [Flags]
    public enum Direction { None = 0, Rx = 1, Tx = 2, RxTx = Rx | Tx }

    public enum TriggerConnector { TrigOut, TrigIn }

    public enum Channel { A, B }

    public enum HeadMode { TxRx, Tx, Rx }
}
