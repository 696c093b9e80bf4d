using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorraVan.Services;

/// <summary>Raised for any failure talking to the Apollo server.</summary>
public sealed class ApolloApiException : Exception
{
    public ApolloApiException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
