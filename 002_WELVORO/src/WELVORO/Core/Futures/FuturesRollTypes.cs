using System.Runtime.CompilerServices;
using WELVORO.Core.Models;

namespace WELVORO.Core.Futures;
