/*
 * Pairs the message and any inner exception with an optional HTTP status code, so callers can tell
 * HTTP failures apart by testing StatusCode for null.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using WELVORO.Core.Models;
using WELVORO.Massive.Models;

namespace WELVORO.Massive;

public sealed class MassiveFlatFileException : Exception
{
	private readonly HttpStatusCode? statusCode;

	public HttpStatusCode? StatusCode => statusCode;

	/// <summary>
	/// Omitting statusCode leaves StatusCode null.
	/// </summary>
	public MassiveFlatFileException(string message, HttpStatusCode? statusCode = null, Exception innerException = null)
		: base(message, innerException)
	{
		this.statusCode = statusCode;
	}
}
