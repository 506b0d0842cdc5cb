namespace DorviLia.Appliance.Core.Library.Models.Core;

public enum CalendarOriginEnum
{
    /// <summary>
    /// 0 means no origin set. Real calendar sources start at 1.
    /// </summary>
    NOT_SET = 0,
    Google = 1,
    ExchangeEws = 2,
    ExchangeGraph = 3,

    // Other names that 029's calendar back ends use.
    Googlecalendar = Google,
    Exchange = ExchangeEws,
    MicrosoftExchange = ExchangeGraph,
}
