/*
 * Renders the end page, the join-choice page and the header through bunit, and checks their text,
 * links and visible elements through data-testid selectors.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using DorviLia.ConnectWebSites.Components.CustomComponents;
using DorviLia.ConnectWebSites.Components.Pages;

namespace DorviLia.Tests.ConnectWebSites;

// The pages that 025's join flow navigates to, rendered through bunit.
public class QuickConnectPagesTests : BunitContext
{
    [Fact]
    public void End_page_says_the_meeting_ended_or_that_the_call_is_unknown()
    {
        var ended = Render<End>(ps => ps.Add(p => p.CallId, "call-1").Add(p => p.TenantId, "tenant-1"));
        Assert.Equal("The meeting has ended.", ended.Find("[data-testid=end-text]").TextContent);

        // The second render is expected to read the current URI. Navigating the bunit navigation
        // manager to a URI with unknown=true switches the page to the unknown-call text.
        Services.GetRequiredService<NavigationManager>().NavigateTo("/end/call-1/tenant-1?unknown=true");
        var unknown = Render<End>(ps => ps.Add(p => p.CallId, "call-1").Add(p => p.TenantId, "tenant-1"));
        Assert.Equal("The call is no longer available.", unknown.Find("[data-testid=end-text]").TextContent);
    }

    [Fact]
    public void Join_choose_links_to_the_calendar_and_the_manual_join_of_the_call()
    {
        var cut = Render<JoinChoose>(ps => ps.Add(p => p.CallId, "call-1").Add(p => p.TenantId, "tenant-1"));

        Assert.Equal("/join/call-1/tenant-1", cut.Find("[data-testid=choose-calendar]").GetAttribute("href"));
        Assert.Equal("/manual-join/call-1/tenant-1", cut.Find("[data-testid=choose-manual]").GetAttribute("href"));

        // Without a tenant, the manual link drops the tenant segment: "call-2" gives
        // "/manual-join/call-2".
        var withoutTenant = Render<JoinChoose>(ps => ps.Add(p => p.CallId, "call-2"));
        Assert.Equal("/manual-join/call-2", withoutTenant.Find("[data-testid=choose-manual]").GetAttribute("href"));
    }

    [Fact]
    public void Header_shows_the_theme_logo_and_hides_what_it_is_told_to()
    {
        // The logo override is placed unchanged after a data URL prefix. Hiding the sign-out icon
        // removes its element entirely.
        var cut = Render<VeldelorHeader>(ps => ps.Add(p => p.LogoOverride, "AAAA").Add(p => p.ShouldHideSignOutIcon, true));
        Assert.Equal("data:application/octet-stream;base64,AAAA", cut.Find("[data-testid=header-logo]").GetAttribute("src"));
        Assert.Empty(cut.FindAll("[data-testid=sign-out]"));

        // With only the logo container hidden, the logo element is gone and exactly one sign-out
        // element remains.
        var plain = Render<VeldelorHeader>(ps => ps.Add(p => p.ShouldHideLogoContainer, true));
        Assert.Empty(plain.FindAll("[data-testid=header-logo]"));
        Assert.Single(plain.FindAll("[data-testid=sign-out]"));
    }
}
