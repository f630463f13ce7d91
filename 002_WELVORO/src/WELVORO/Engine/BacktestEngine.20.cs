using System.Buffers;
using WELVORO.Core;
using WELVORO.Core.Events;
using WELVORO.Core.Exceptions;
using WELVORO.Core.Execution;
using WELVORO.Core.Fees;
using WELVORO.Core.Logging;
using WELVORO.Core.Models;
using WELVORO.Engine.Execution;
using Microsoft.Extensions.Logging;

namespace WELVORO.Engine;

public sealed partial class BacktestEngine : IAlgorithmExecutionContext
{
}
