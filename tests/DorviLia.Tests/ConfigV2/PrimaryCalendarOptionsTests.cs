/*
 * Checks how PrimaryCalendarOptions turns a calendar choice into its stored text and back again,
 * and which choice allows join by id.
 */
using DorviLia.ConfigV2.ConfigurationSetup;

namespace DorviLia.Tests.ConfigV2
{
    public class PrimaryCalendarOptionsTests
    {
        [Fact]
        public void Stored_value_reads_back_as_the_chosen_calendar()
        {
            foreach (var option in new[] { PrimaryCalendarOption.Microsoft365, PrimaryCalendarOption.GoogleCalendar, PrimaryCalendarOption.MicrosoftExchangeEws })
            {
                // Each known option must survive ToStoredValue followed by Parse unchanged.
                Assert.Equal(option, PrimaryCalendarOptions.Parse(PrimaryCalendarOptions.ToStoredValue(option)));
            }
        }

        [Fact]
        public void Json_quoted_value_as_the_setup_table_returns_it_is_parsed()
        {
            // A value still wrapped in JSON quotes is expected to parse like the bare stored text.
            Assert.Equal(PrimaryCalendarOption.GoogleCalendar, PrimaryCalendarOptions.Parse("\"Gcal\""));
        }

        /// <summary>
        /// Matching is case-sensitive: "gcal" is Unknown, although "\"Gcal\"" parses as
        /// GoogleCalendar. Null and whitespace also give Unknown rather than an exception.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        [InlineData("gcal")]
        public void Blank_or_unknown_text_is_unknown(string? value)
        {
            Assert.Equal(PrimaryCalendarOption.Unknown, PrimaryCalendarOptions.Parse(value));
        }

        [Fact]
        public void Only_microsoft_365_supports_join_by_id_and_no_choice_does_not()
        {
            Assert.True(PrimaryCalendarOptions.SupportsJoinById(PrimaryCalendarOption.Microsoft365));
            Assert.False(PrimaryCalendarOptions.SupportsJoinById(PrimaryCalendarOption.GoogleCalendar));
            // The nullable overload treats no choice as not supporting join by id.
            Assert.False(PrimaryCalendarOptions.SupportsJoinById((PrimaryCalendarOption?)null));
        }
    }
}
