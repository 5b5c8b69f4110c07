/*
 * Maps a login failure category, plus an optional HTTP status code for server responses, to the
 * message shown to the user. It also detects certificate failures by walking an exception's chain
 * of inner exceptions.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Cynovik.RemoteManager.Services;

public enum LoginFailureKind
{
    Tls,
    Connection,
    Timeout,
    Protocol,
    ServerResponse,
    Unexpected,
}

public static class LoginFailurePolicy
{
    /// <summary>
    /// For ServerResponse, a null status and 404 both fall to the last inner arm, 401 and 403 share
    /// one message, and 502 matches the &gt;= 500 arm.
    /// </summary>
    public static string Message(LoginFailureKind kind, int? statusCode = null)
        => kind switch
        {
            LoginFailureKind.Tls =>
                "The server identity could not be verified. Ask your administrator to check the certificate or provide an updated server connection file.",
            LoginFailureKind.Connection =>
                "The service could not be reached.",
            LoginFailureKind.Timeout =>
                "The service did not respond in time.",
            LoginFailureKind.Protocol =>
                "The service returned an invalid response. Check that the client and service versions are compatible.",
            LoginFailureKind.ServerResponse => statusCode switch
            {
                400 => "The service rejected the request.",
                401 or 403 => "The service refused authorization. Please sign in again.",
                413 => "The request was too large for the service.",
                >= 500 => "The service encountered an error. Try again later.",
                _ => "The service returned an error."
            },
            _ => "The operation could not be completed. Try again."
        };

    public static bool IsTlsFailure(HttpRequestException exception)
    {
        // Checks the exception itself and then each InnerException in turn, so an
        // AuthenticationException nested at any depth under the HttpRequestException returns true.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is AuthenticationException)
                return true;
        }
        return false;
    }
}
