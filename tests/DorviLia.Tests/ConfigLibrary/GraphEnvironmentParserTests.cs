using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.Tests.ConfigLibrary;

// The certificate repositories read the stored cloud environment of each certificate through the parser.
public class GraphEnvironmentParserTests
{
    [Theory]
    [InlineData("US_GOV_L4_GRAPH", GraphEnvironment.US_GOV_L4_GRAPH)]
    [InlineData("us_gov_l5_dod_graph", GraphEnvironment.US_GOV_L5_DOD_GRAPH)]
    [InlineData(null, GraphEnvironment.GRAPH)]
    [InlineData("moon", GraphEnvironment.GRAPH)]
    [InlineData("7", GraphEnvironment.GRAPH)]
    public void Stored_value_gives_its_environment_or_the_commercial_cloud(string? stored, GraphEnvironment expected)
    {
        Assert.Equal(expected, GraphEnvironmentParser.ParseOrDefault(stored));
    }
}
