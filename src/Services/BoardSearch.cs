/*
 * Filters a board's items by a free-text query: each whitespace-separated word must occur in some
 * text field or file name of the item, ignoring case and accents under the current culture, and
 * matches come ordered by ZIndex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Corkboard.ViewModels;

namespace Corkboard.Services;

internal static class BoardSearch
{
    internal static bool Matches(string query, params string?[] fields)
    {
        var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Joining with newlines means no word, being whitespace-free, can match across two fields.
        var haystack = string.Join('\n', fields.Where(field => field is not null));
        // A blank query has no words, so it matches nothing.
        return words.Length > 0 && words.All(word =>
            CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                haystack, word, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }

    internal static IEnumerable<BoardItemViewModel> Items(BoardViewModel board, string query)
        => board.Items
            .Where(item => Matches(query, item.NoteText, item.LinkTitle, item.LinkUrl,
                item.LinkHost, Path.GetFileName(item.SourceFilePath), Path.GetFileName(item.LinkedMediaPath),
                Path.GetFileName(item.LinkedVideoPath), Path.GetFileName(item.LinkedPdfPath)))
            .OrderBy(item => item.ZIndex);
}
