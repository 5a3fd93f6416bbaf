/*
 * Two immutable data holders for settings search: a definition pairs a setting's name, category
 * key and target page type with its search terms, while a result adds the category's display name,
 * an icon glyph and a search text, keeping the key and text internal.
 */
using System;

namespace EVNOVIO.Services
{
    public sealed class SettingsSearchResult
    {
        internal SettingsSearchResult(string name, string categoryKey, string categoryName, string iconGlyph, Type pageType, string searchText)
        {
            Name = name;
            CategoryKey = categoryKey;
            CategoryName = categoryName;
            IconGlyph = iconGlyph;
            PageType = pageType;
            SearchText = searchText;
        }

        public string Name { get; }
        public string CategoryName { get; }
        public string IconGlyph { get; }
        public Type PageType { get; }
        internal string CategoryKey { get; }
        internal string SearchText { get; }
    }

    internal sealed class SettingsSearchDefinition
    {
        public SettingsSearchDefinition(string name, string categoryKey, Type pageType, params string[] searchTerms)
        {
            Name = name;
            CategoryKey = categoryKey;
            PageType = pageType;
            // A caller passing an explicit null for the params array would otherwise leave
            // SearchTerms null, so it becomes an empty array and can be enumerated without a
            // check.
            SearchTerms = searchTerms ?? new string[0];
        }

        public string Name { get; }
        public string CategoryKey { get; }
        public Type PageType { get; }
        public string[] SearchTerms { get; }
    }
}
