/*
 * Carries the id of a fired timer and when it fired.
 */
using System;

namespace WELVORO.Engine.Native;

public readonly record struct NativeTimerFire(int TimerId, DateTime FireTime);
