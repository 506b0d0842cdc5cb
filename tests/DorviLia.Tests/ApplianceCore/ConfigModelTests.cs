/*
 * Checks the video system and advanced configuration models. A Cisco video system read from JSON
 * is mapped to a connectivity type from its endpoint type and dial option, and its password is
 * masked. An advanced key's value reads as a true/yes flag that is left out when serialized, and
 * ListOfStringMaxLengthAttribute enforces its limits.
 */
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Validation;
using Newtonsoft.Json;

namespace DorviLia.Tests.ApplianceCore;

public class ConfigModelTests
{
    [Fact]
    public void Video_system_read_from_config_json_gives_its_connectivity()
    {
        // EndpointType goes into the JSON as a number, while Type and DialOption go in as strings.
        var json = "{\"Type\":\"" + VideoSystemTypes.Cisco + "\",\"EndpointType\":" + (int)EndpointTypes.C_Series_CE + ",\"DialOption\":\"" + DialOutOptions.One_Button_to_Push + "\",\"Password\":\"secret12\"}";

        var videoSystem = JsonConvert.DeserializeObject<VideoSystemViewModel>(json)!;

        Assert.Equal(VideoSystemConnectivityType.ClickToJoin, VideoSystemConnectivityMapper.FromConfiguration(videoSystem));
    }

    [Fact]
    public void Unknown_dial_option_gives_no_connectivity()
    {
        // A Cisco endpoint with Poly one-touch dial has no mapping, so FromConfiguration gives
        // null.
        var videoSystem = new VideoSystemViewModel { Type = VideoSystemTypes.Cisco, EndpointType = EndpointTypes.C_Series_TC, DialOption = DialOutOptions.Poly_One_Touch_Dial };

        Assert.Null(VideoSystemConnectivityMapper.FromConfiguration(videoSystem));
    }

    [Fact]
    public void Password_is_masked_with_one_star_per_character()
    {
        var videoSystem = new VideoSystemViewModel { Password = "secret12" };

        videoSystem.ObfuscatePass();

        Assert.Equal("********", videoSystem.Password);
    }

    [Theory]
    [InlineData("true", true)]
    [InlineData(" YES ", true)]
    [InlineData("no", false)]
    [InlineData(null, false)]
    public void Advanced_key_reads_true_or_yes(string? value, bool expected)
    {
        // Case and surrounding spaces are ignored, and a JSON null, like any value other than true
        // or yes, reads as false.
        var item = JsonConvert.DeserializeObject<List<AdvancedconfigItem>>("[{\"Id\":\"suite.offlinelicense\",\"Name\":" + JsonConvert.SerializeObject(value) + "}]")!.Single();

        Assert.Equal(expected, item.isName_trueYes);
        Assert.DoesNotContain("isName_trueYes", JsonConvert.SerializeObject(item));
    }

    [Fact]
    public void List_of_strings_longer_than_allowed_is_rejected()
    {
        // The two cases below show 2 as the most items and 5 as the most characters per item: two
        // items of up to five characters pass, while a six-character item or a third item fails.
        var attribute = new ListOfStringMaxLengthAttribute(2, 5);
        var context = new ValidationContext(new object()) { DisplayName = "Aliases" };

        Assert.Equal(ValidationResult.Success, attribute.GetValidationResult(new List<string> { "abc", "abcde" }, context));
        Assert.NotNull(attribute.GetValidationResult(new List<string> { "abcdef" }, context));
        Assert.NotNull(attribute.GetValidationResult(new List<string> { "a", "b", "c" }, context));
    }
}
