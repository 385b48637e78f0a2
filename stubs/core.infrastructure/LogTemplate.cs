// Stand-in for the maker's opswat.mdss.core.infrastructure package, which no registry serves:
// only the members that Mddso.Common.Logging calls.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace opswat.mdss.core.infrastructure;

/// <summary>
/// Entry text with placeholders such as {User}, filled in order by Tokens.
/// </summary>
public class LogTemplate
{
    private static readonly Regex Placeholder = new(@"\{[^{}]+\}");

    public string Template { get; set; }
    public object[] Tokens { get; set; }

    public override string ToString()
    {
        var index = 0;
        return Placeholder.Replace(Template ?? string.Empty,
            match => Tokens != null && index < Tokens.Length
                ? Convert.ToString(Tokens[index++], CultureInfo.InvariantCulture)
                : match.Value);
    }
}
