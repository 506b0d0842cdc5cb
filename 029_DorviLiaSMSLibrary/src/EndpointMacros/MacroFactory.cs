/*
 * Returns the injected macro whose MacroType matches, or null when none does; SingleOrDefault
 * throws if two registered macros share the type.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.SMS.Library.EndpointMacros;

public class MacroFactory : IMacroFactory
{
    private readonly IEnumerable<IEndpointMacro> _macros;

    public MacroFactory(IEnumerable<IEndpointMacro> macros)
    {
        _macros = macros;
    }

    public IEndpointMacro GetMacro(MacroType macroType)
    {
        return _macros.SingleOrDefault(x => x.MacroType == macroType);
    }
}
