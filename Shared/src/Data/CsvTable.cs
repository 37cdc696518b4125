namespace AdventureMMO.Data;

/// <summary>A minimal CSV reader: a first line naming the columns, then one row per line.</summary>
public static class CsvTable
{
    public static List<Dictionary<string, string>> Parse(string csv)
    {
        var rows = new List<Dictionary<string, string>>();
        string[]? header = null;
        foreach (string raw in csv.Split('\n'))
        {
            string line = raw.Trim();
            // a '#' heads a comment line — the notes a table carries about itself
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            // Cells are split on every comma, so a value cannot itself hold a comma, and no
            // quoting is understood.
            string[] cells = line.Split(',');
            // The first line that is neither blank nor a comment is the header.
            if (header == null)
            {
                header = cells.Select(c => c.Trim()).ToArray();
                continue;
            }

            var row = new Dictionary<string, string>();
            for (int i = 0; i < header.Length; i++)
            {
                // A short row fills its missing columns with ""; cells past the header's length
                // are dropped, and a repeated header name keeps the later cell.
                row[header[i]] = i < cells.Length ? cells[i].Trim() : "";
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// A missing column, an empty cell or a non-number all read as 0.
    /// </summary>
    public static int Int(this Dictionary<string, string> row, string column)
    {
        return row.TryGetValue(column, out string? value)
               && int.TryParse(value, out int number)
            ? number
            : 0;
    }
}
