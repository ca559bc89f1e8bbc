using System;

namespace forever.RuntimeSupport;

/// <summary>
/// Gives a typed "/give …" chat command its own request id, so a resend of the same packet is
/// one gift while typing the command again is a new one.
/// </summary>
public static class ChatRequestIdentity
{
    /// <summary>The message with " &lt;guid&gt;" appended when it is a /give without an id; otherwise unchanged.</summary>
    public static string PrepareGive(string message, string playerName)
    {
        if (string.IsNullOrEmpty(message)) return message;
        string text = message;
        // The chat line may carry the sender prefix "name: ".
        if (!string.IsNullOrEmpty(playerName) && text.StartsWith(playerName + ": ", StringComparison.Ordinal))
            text = text.Substring(playerName.Length + 2);
        var tokens = text.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 4 || !string.Equals(tokens[0], "/give", StringComparison.OrdinalIgnoreCase)
            || Guid.TryParse(tokens[tokens.Length - 1], out _))
            return message;
        return message.TrimEnd() + " " + Guid.NewGuid().ToString("D");
    }
}
