/*
 * Redacts credentials from log text with a fixed chain of regex replacements: URLs first, then
 * Authorization and cookie headers, JSON and key=value secrets, and last curl-style -u arguments.
 */
using System;
using System.Text.RegularExpressions;

public static class LogMaskHelper
{
    public static string SanitizeLogMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return message;

        message = Regex.Replace(message, @"https?:\/\/[^\s'""<>]+",
            m => MaskUrl(m.Value),
            RegexOptions.IgnoreCase);

        message = Regex.Replace(message, @"(Authorization\s*:\s*Basic\s+)[^\s]+",
            @"$1***", RegexOptions.IgnoreCase);

        message = Regex.Replace(message, @"(Authorization\s*:\s*Bearer\s+)[^\s]+",
            @"$1***", RegexOptions.IgnoreCase);

        // Matches to the end of the line. Because it also hits the Cookie inside Set-Cookie, that
        // header is already masked when the next rule runs.
        message = Regex.Replace(message, @"(Cookie\s*:\s*)(.+)",
            @"$1***", RegexOptions.IgnoreCase);

        message = Regex.Replace(message, @"(Set-Cookie\s*:\s*)(.+)",
            @"$1***", RegexOptions.IgnoreCase);

        var sensitiveKeys = new[] { "password", "passwd", "pwd", "token", "access_token", "refresh_token", "secret", "apikey", "api_key" };
        foreach (var key in sensitiveKeys)
        {
            var escaped = Regex.Escape(key);
            message = Regex.Replace(message, $@"(\""{escaped}\""\s*:\s*\"")[^\""]*(\"")",
                @"$1***$2", RegexOptions.IgnoreCase);
            // The value stops at whitespace, & or ;, e.g. token=abc&x=1 becomes token=***&x=1.
            message = Regex.Replace(message, $@"({escaped}\s*=\s*)[^\s&;]+",
                @"$1***", RegexOptions.IgnoreCase);
        }

        // For example, -u user:pass becomes -u ***.
        message = Regex.Replace(message, @"(-u\s+)[^\s]+", @"$1***", RegexOptions.IgnoreCase);

        return message;
    }

    private static string MaskUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            return uri.Scheme + "://***";
        }
        catch
        {
            return "***";
        }
    }
}
