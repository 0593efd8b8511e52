/*
 * An absolute loopback base URL gets DirectHttpTransport, which bypasses the system proxy. Any
 * other URL, including one that does not parse, gets UnityWebRequestTransport.
 */
using System;
using UnityEngine;

namespace Peltedex.Client.Net
{
    public static class HttpTransportFactory
    {
        public static IHttpTransport Create(string baseUrl)
        {
            bool isLoopback = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) && uri.IsLoopback;
            if (isLoopback)
            {
                return new DirectHttpTransport();
            }

            return new UnityWebRequestTransport();
        }
    }
}
