/*
 * Checks that picker strings follow the culture's language. English and Spanish cultures resolve,
 * while a French culture falls back to Portuguese.
 */
using System.Globalization;
using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Tests;

public class LocalizationTests
{
    [Theory]
    [InlineData("pt-BR", "Hoje")]
    [InlineData("en-GB", "Today")]
    [InlineData("es-MX", "Hoy")]
    [InlineData("fr-FR", "Hoje")]
    public void Picker_keys_follow_the_culture_language_with_portuguese_otherwise(string culture, string today) =>
        Assert.Equal(today, new FSLocalizer { Culture = new CultureInfo(culture) }.Get("picker.today", "?"));
}
