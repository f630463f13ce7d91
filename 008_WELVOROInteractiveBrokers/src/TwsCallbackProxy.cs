/*
 * Forwards every call on the proxied interface to Callback as method name plus arguments,
 * returning null.
 */
using System;
using System.Reflection;

namespace WELVORO.InteractiveBrokers;

public class TwsCallbackProxy : DispatchProxy
{
	internal Action<string, object[]>? Callback;

	protected override object? Invoke(System.Reflection.MethodInfo targetMethod, object[]? args)
	{
		Callback?.Invoke(targetMethod.Name, args ?? [ ]);
		return null;
	}
}
