using System;

namespace forever.Goap.Authority
{
    /// <summary>
    /// An account's character roster: its live-character limit and its characters.
    /// </summary>
    public sealed class CharacterRoster
    {
        /// <summary>The account's live-character allowance.</summary>
        public int Limit { get; set; } = 5;
        /// <summary>The account's live characters.</summary>
        public forever.RuntimeSupport.CharacterSummary[] Characters { get; set; } = Array.Empty<forever.RuntimeSupport.CharacterSummary>();
    }

}
