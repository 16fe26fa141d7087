/*
 * Turns text such as "1, 3-5" into zero-based page indexes in the order written, expanding ranges
 * in either direction and rejecting duplicates, malformed parts and numbers outside 1..pageCount.
 */
using System.Globalization;

namespace PdfG;

public static class PageSelection
{
    public static int[] Parse(string value, int pageCount)
    {
        if (pageCount < 1) throw new ArgumentOutOfRangeException(nameof(pageCount));
        if (string.IsNullOrWhiteSpace(value)) throw new FormatException("Enter pages, for example 1, 3-5.");
        var pages = new List<int>();
        var seen = new HashSet<int>();
        foreach (var part in value.Split(','))
        {
            var endpoints = part.Split('-');
            if (endpoints.Length > 2) throw new FormatException("Use commas and ranges, for example 1, 3-5.");
            // A lone number is a one-page range, so start and end are equal.
            int start = Number(endpoints[0]), end = endpoints.Length == 2 ? Number(endpoints[1]) : start;
            int step = start <= end ? 1 : -1;
            // "5-3" steps downward and adds indexes 4, 3, 2; the loop stops on reaching end, which
            // it always does because step moves toward it.
            for (int page = start; ; page += step)
            {
                // Duplicates are checked across all parts, so "2, 1-3" fails on 2.
                if (!seen.Add(page)) throw new FormatException($"Page {page} is listed more than once.");
                pages.Add(page - 1);
                if (page == end) break;
            }
        }
        return pages.ToArray();

        int Number(string token)
        {
            // NumberStyles.None rejects signs, so an empty token such as in "3-" or "1,,2" also
            // fails.
            if (!int.TryParse(token.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int number) ||
                number < 1 || number > pageCount)
                throw new FormatException($"Use page numbers from 1 to {pageCount}.");
            return number;
        }
    }
}
