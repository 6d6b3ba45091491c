// Stand-in for the host game (not the game's code): localization (namespace Mafi.Localization) and Mafi.Core.Tr.
using System.Collections.Generic;

namespace Mafi.Localization
{
    /// <summary>A localized string with its id.</summary>
    public readonly partial struct LocStr : System.IEquatable<LocStr>
    {
        public readonly string Id;
        public readonly string TranslatedString;
        public LocStr(string id, string translatedString) { Id = id; TranslatedString = translatedString; }
        public LocStrFormatted AsFormatted => new LocStrFormatted(TranslatedString);
        public LocStrFormatted AppendColon() => new LocStrFormatted(TranslatedString + ":");
        public LocStrFormatted Format(params object[] args) => new LocStrFormatted(string.Format(TranslatedString ?? "", args));
        public static implicit operator LocStrFormatted(LocStr s) => s.AsFormatted;
        public bool Equals(LocStr o) => Id == o.Id && TranslatedString == o.TranslatedString;
        public override bool Equals(object? o) => o is LocStr s && Equals(s);
        public override int GetHashCode() => (Id ?? "").GetHashCode();
        public override string ToString() => TranslatedString ?? "";
    }

    /// <summary>A formatted localized text, ready to show.</summary>
    public readonly partial struct LocStrFormatted : System.IEquatable<LocStrFormatted>
    {
        public readonly string Value;
        public LocStrFormatted(string value) { Value = value; }
        public static readonly LocStrFormatted Empty = new LocStrFormatted("");
        public bool IsEmpty => string.IsNullOrEmpty(Value);
        public bool IsNotEmpty => !IsEmpty;
        public bool Equals(LocStrFormatted o) => Value == o.Value;
        public override bool Equals(object? o) => o is LocStrFormatted s && Equals(s);
        public override int GetHashCode() => (Value ?? "").GetHashCode();
        public override string ToString() => Value ?? "";
    }

    public static partial class LocalizationManager
    {
        private static readonly Dictionary<string, LocStr> s_strings = new Dictionary<string, LocStr>();
        public static LocStr CreateAlreadyLocalizedStr(string id, string translatedText)
        {
            var s = new LocStr(id, translatedText);
            s_strings[id] = s;
            return s;
        }
        public static LocStr Loc(string id, string enText) => CreateAlreadyLocalizedStr(id, enText);
        public static bool TryGetStr(string id, out LocStr str) => s_strings.TryGetValue(id, out str);
    }
}

namespace Mafi.Core
{
    using Mafi.Localization;

    /// <summary>Shared translations of the game's UI.</summary>
    public static partial class Tr
    {
        public static readonly LocStr OverwriteSave__Action = LocalizationManager.CreateAlreadyLocalizedStr("OverwriteSave__Action", "Overwrite");
        public static readonly LocStr Continue = LocalizationManager.CreateAlreadyLocalizedStr("Continue", "Continue");
        public static readonly LocStr BattleScore = LocalizationManager.CreateAlreadyLocalizedStr("BattleScore", "Battle score");
    }
}
