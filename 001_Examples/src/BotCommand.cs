using System;
using System.Collections.Generic;

/// <summary>The bot profiles a client started with -botProfile may play.</summary>
public static class BotCommand
{
    static readonly string[] names = { "walk", "chat", "wood", "gather", "travel", "house", "observe", "qabuild", "qainspect", "qawalk", "qasettle" };

    public static IEnumerable<string> Profiles => names;

    public static bool IsProfile(string value) => Array.IndexOf(names, value) >= 0;
}
