/*
 * Turns mask names into mask patterns and formats raw text against such a pattern, where 0 and 9
 * take a digit, S a letter, A a letter or digit, and every other mask character is copied as a
 * literal.
 */
namespace MIVEMEX.Core.Grid;

public static class FSGridText
{
    /// <summary>
    /// The name is trimmed, lowercased and has underscores and spaces turned into hyphens before
    /// lookup, so "Zip Code" resolves to "00000-000"; an unknown name comes back trimmed as a
    /// literal pattern, and blank input gives null.
    /// </summary>
    public static string? ResolveMask(string? mask) =>
        mask?.Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-') switch
        {
            null or "" => null,
            "cpf" => "000.000.000-00",
            "cnpj" => "00.000.000/0000-00",
            "cep" or "zipcode" or "zip-code" or "postal-code" => "00000-000",
            "tel" or "telefone" or "phone" or "mobile" or "celular" => "(00) 00000-0000",
            "fixo" or "tel-fixo" or "telefone-fixo" or "phone-fixed" => "(00) 0000-0000",
            "data" or "date" => "00/00/0000",
            "hora" or "time" => "00:00",
            _ => mask.Trim()
        };

    public static string ApplyMask(string value, string? mask)
    {
        // A mask without any placeholder returns the value unchanged.
        if (string.IsNullOrEmpty(mask) || !mask.Any(token => token is '0' or '9' or 'A' or 'S')) return value;

        var result = new System.Text.StringBuilder();
        var sourceIndex = 0;
        foreach (var token in mask)
        {
            // Output stops once the input runs out, so trailing literals are not added, e.g. "123"
            // with "(00) 0000" gives "(12) 3".
            if (sourceIndex >= value.Length) break;
            if (token is '0' or '9' or 'A' or 'S')
            {
                // Input characters that cannot fill the placeholder are skipped, so "123.456"
                // feeds its digits straight past the dot.
                while (sourceIndex < value.Length)
                {
                    var character = value[sourceIndex];
                    var matches = token is '0' or '9'
                        ? char.IsAsciiDigit(character)
                        : token == 'S'
                            ? char.IsLetter(character)
                            : char.IsLetterOrDigit(character);
                    if (matches) break;
                    sourceIndex++;
                }
                if (sourceIndex >= value.Length) break;
                result.Append(value[sourceIndex++]);
                continue;
            }

            result.Append(token);
            // An input character equal to the literal is consumed along with it, e.g. "12345-678"
            // against "00000-000" stays "12345-678".
            if (value[sourceIndex] == token) sourceIndex++;
        }
        return result.ToString();
    }
}
