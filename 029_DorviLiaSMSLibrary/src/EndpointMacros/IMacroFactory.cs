/*
 * Contract mapping a macro type to the endpoint macro that handles it.
 */
namespace DorviLia.SMS.Library.EndpointMacros;

public interface IMacroFactory
{
    IEndpointMacro GetMacro(MacroType macroType);
}
public enum MacroType
{
    InRoomBooking,
    AutoDial,
    ConnectControl,
    JoinById,
    DualScreens,
    Go,
    JoinByIdPwd,

    // Spellings 018 uses.
    InroomBooking = InRoomBooking,
    Autodial = AutoDial
}
