/*
 * Renders the calendar card through bunit with a Graph connection and checks that its name, its
 * subtitle and its connection state reach the markup.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.ConfigV2
{
    public class CalendarExpandableCardTests : BunitContext
    {
        [Fact]
        public void Card_shows_the_connection_its_subtitle_and_whether_it_is_connected()
        {
            // Loose mode makes JS interop calls that the test did not set up return defaults
            // instead of failing the render.
            JSInterop.Mode = JSRuntimeMode.Loose;
            // Registers the open generic type, so any ILogger<T> that the card injects resolves to
            // a logger that discards its output.
            Services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
            var connection = new GraphConnection { Name = "Head office", Connected = true };

            var card = Render<CalendarExpandableCard>(ps => ps
                .Add(c => c.Config, new FullConfig())
                .Add(c => c.CalendarConnection, connection)
                .Add(c => c.SubTitle, "ClientId : abc")
                .Add(c => c.CalendarForm, (RenderFragment)(b => b.AddMarkupContent(0, "<form id=\"calendar-form\"></form>"))));

            Assert.Contains("Head office", card.Markup);
            Assert.Contains("ClientId : abc", card.Markup);
            Assert.Contains("Connected", card.Markup);
            // Contains("Connected") would also match "Not connected", so this check is what shows
            // that the connected branch was rendered.
            Assert.DoesNotContain("Not connected", card.Markup);
        }
    }
}
