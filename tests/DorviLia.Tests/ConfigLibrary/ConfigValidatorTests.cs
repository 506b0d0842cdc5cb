/*
 * Feeds single config rows to ConfigValidator.ValidateConfig and checks which ones it rejects with
 * ValidationException. A row passes if the call returns without throwing. Values are given as they
 * are stored, so text is a JSON string with its quotes.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Config.Library.Utils;
using ConfigRow = DorviLia.Config.Library.Models.DatabaseModels.Config;

namespace DorviLia.Tests.ConfigLibrary;

// The rules that ConfigValidator applies to config rows before they are saved.
public class ConfigValidatorTests
{
    private readonly ConfigValidator _validator = new(null!);

    /// <summary>
    /// A number is accepted both bare and as a quoted JSON string.
    /// </summary>
    [Theory]
    [InlineData("12.5")]
    [InlineData("\"12.5\"")]
    public void Number_row_holding_a_number_passes(string value)
    {
        _validator.ValidateConfig([new ConfigRow { ConfigId = 1038, Label = "Start buffer", Type = "number", Value = value }]);
    }

    [Fact]
    public void Number_row_holding_text_fails()
    {
        var ex = Assert.Throws<ValidationException>(() =>
            _validator.ValidateConfig([new ConfigRow { ConfigId = 1038, Label = "Start buffer", Type = "number", Value = "\"twelve\"" }]));
        // The message names the label of the failing row.
        Assert.Contains("Start buffer", ex.Message);
    }

    [Fact]
    public void Text_row_over_256_characters_as_stored_fails_and_one_at_the_limit_passes()
    {
        // The limit counts the stored text including the quotes: 254 characters plus 2 quotes is
        // 256 and passes, while 255 plus 2 is 257 and fails.
        string atLimit = "\"" + new string('a', 254) + "\"";
        string overLimit = "\"" + new string('a', 255) + "\"";

        _validator.ValidateConfig([new ConfigRow { ConfigId = 1086, Label = "IVR domain", Type = "textinput", Value = atLimit }]);
        Assert.Throws<ValidationException>(() =>
            _validator.ValidateConfig([new ConfigRow { ConfigId = 1086, Label = "IVR domain", Type = "textinput", Value = overLimit }]));
    }

    [Fact]
    public void Row_without_a_value_is_not_checked()
    {
        // An empty JSON string is skipped even on a number row.
        _validator.ValidateConfig([new ConfigRow { ConfigId = 1038, Label = "Start buffer", Type = "number", Value = "\"\"" }]);
    }

    [Fact]
    public void Tag_longer_than_2048_characters_fails()
    {
        string shortTags = "[{\"uniqueId\":\"1\",\"tag\":\"Oslo\",\"tagType\":2}]";
        // The tag text is 2049 characters, one over the limit.
        string longTags = "[{\"uniqueId\":\"1\",\"tag\":\"" + new string('x', 2049) + "\",\"tagType\":2}]";

        _validator.ValidateConfig([new ConfigRow { ConfigId = 3001, Label = "Tags", Type = "tags", Value = shortTags }]);
        Assert.Throws<ValidationException>(() =>
            _validator.ValidateConfig([new ConfigRow { ConfigId = 3001, Label = "Tags", Type = "tags", Value = longTags }]));
    }
}
