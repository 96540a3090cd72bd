/*
 * Reports a failed Spools service call as an IOException that holds the HTTP status number and an
 * error code, which is empty when none was given.
 */
using System.Net;
using System.IO;

namespace Spools.Windows;

public sealed class ApiException(HttpStatusCode status, string code, string message) : IOException(message)
{
    public int Status { get; } = (int)status;
    public string Code { get; } = code;

    public ApiException(int status, string? code = null)
        : this((HttpStatusCode)status, code ?? "", $"The Spools service answered HTTP {status}{(code is null ? "" : " (" + code + ")")}.") { }
}
