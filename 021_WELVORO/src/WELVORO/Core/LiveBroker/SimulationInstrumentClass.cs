/*
 * Declares the instrument classes a simulation can model; members are numbered from zero in order,
 * so Forex is the default value.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVORO.Core.Configuration;
using WELVORO.Core.Models;

namespace WELVORO.Core.LiveBroker;

public enum SimulationInstrumentClass
{
    Forex,
    Equity,
    Index,
    Commodity,
    Crypto,
    Generic,
    Futures,
}
