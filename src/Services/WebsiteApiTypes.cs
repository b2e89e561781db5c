/*
 * A cookie as a plain record with fields ready for serialization, and an exception that carries a
 * numeric status code alongside its message.
 */
using System;

namespace NorvoNia.IrcClient.Services;

public sealed record SerializableCookie(
    string Name,
    string Value,
    string Path,
    string Domain,
    DateTime Expires);

public sealed class WebsiteApiException : Exception
{
    public WebsiteApiException(string message, int statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
