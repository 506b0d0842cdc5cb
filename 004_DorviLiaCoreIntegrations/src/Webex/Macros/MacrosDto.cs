namespace DorviLia.Core.Integrations.Macros;

/// <summary>Answer of xapi/command/macros.macro.get; inactive macros come back as null entries.</summary>
public class MacrosDto
{
    public ResultDTO Result { get; set; }

    public class ResultDTO
    {
        public List<MacroDTO> Macro { get; set; }
    }

    public class MacroDTO
    {
        public bool Active { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
    }
}
