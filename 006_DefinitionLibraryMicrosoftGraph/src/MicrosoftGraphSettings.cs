/*
 * Where the Microsoft Graph requests and the sign-in requests go. Every request builds its URL from
 * these two; they default to the real hosts (or to the environment variables named below when set).
 */
using System;

namespace DefinitionLibrary.MicrosoftGraph
{
    public static class MicrosoftGraphSettings
    {
        public static string GraphBaseUrl { get; set; } =
            Environment.GetEnvironmentVariable("DEFINITIONLIBRARY_GRAPH_BASE_URL") ?? "https://graph.microsoft.com/v1.0";

        public static string SignInBaseUrl { get; set; } =
            Environment.GetEnvironmentVariable("DEFINITIONLIBRARY_SIGNIN_BASE_URL") ?? "https://login.microsoftonline.com";
    }
}
